/*
 * Checks DockUnlockRouter.Route, which maps sign-in and subscription state to the step that
 * follows an unlock tap.
 */
namespace DORDEDOR.Tests;

public class DockUnlockRouterTests
{
    /// <summary>
    /// A signed-out user goes through sign-in before the paywall, and a subscriber gets Nothing.
    /// </summary>
    [Theory]
    [InlineData(false, true, DORDEDOR.Views.DockUnlockRoute.SignInThenPaywall)]
    [InlineData(true, false, DORDEDOR.Views.DockUnlockRoute.Paywall)]
    [InlineData(true, true, DORDEDOR.Views.DockUnlockRoute.Nothing)]
    public void Signed_out_users_sign_in_first_and_subscribers_get_nothing(bool signedIn, bool subscribed, DORDEDOR.Views.DockUnlockRoute expected)
        => Assert.Equal(expected, DORDEDOR.Views.DockUnlockRouter.Route(signedIn, subscribed));
}

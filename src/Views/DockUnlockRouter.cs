namespace DORDEDOR.Views;

/// <summary>
/// Decides how to unlock from a locked state: sign-in then the paywall for a
/// signed-out user, the paywall for a signed-in user without a subscription,
/// and nothing for a subscriber.
/// </summary>
public static class DockUnlockRouter
{
    public static DockUnlockRoute Route(bool isSignedIn, bool isSubscribed)
    {
        // Sign-in is checked first. A signed-out user is routed to sign in whatever the
        // subscription flag says.
        if (!isSignedIn)
        {
            return DockUnlockRoute.SignInThenPaywall;
        }
        if (!isSubscribed)
        {
            return DockUnlockRoute.Paywall;
        }
        return DockUnlockRoute.Nothing;
    }
}

/// <summary>What an unlock opens.</summary>
public enum DockUnlockRoute { SignInThenPaywall, Paywall, Nothing }

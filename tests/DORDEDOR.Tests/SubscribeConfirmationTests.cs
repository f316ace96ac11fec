/*
 * Checks SubscribeConfirmation. ShouldConfirm takes a parsed link and whether the user was already
 * subscribed. Card maps a phase and an optional wallpaper name to the card's title, buttons and
 * list of benefits.
 */
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

public class SubscribeConfirmationTests
{
    [Theory]
    [InlineData("dordedor://checkout?status=success", false, true)]
    [InlineData("dordedor://checkout?status=success", true, false)]
    [InlineData("dordedor://checkout?status=cancel", false, false)]
    public void Only_a_successful_checkout_by_a_non_subscriber_is_confirmed(string url, bool wasSubscribed, bool expected)
        => Assert.Equal(expected, SubscribeConfirmation.ShouldConfirm(ProtocolLink.Parse(url)!, wasSubscribed));

    /// <summary>
    /// With a wallpaper, the active card offers to set it and moves Browse to second place; without
    /// one, Browse is the only button. Only the active card lists benefits.
    /// </summary>
    [Theory]
    [InlineData(SubscribePhase.Confirming, null, "Confirming your subscription", null, null, false)]
    [InlineData(SubscribePhase.Active, "Dusk", "You're subscribed", "Set Dusk", SubscribeConfirmation.Browse, true)]
    [InlineData(SubscribePhase.Active, null, "You're subscribed", SubscribeConfirmation.Browse, null, true)]
    [InlineData(SubscribePhase.Delayed, "Dusk", "Still confirming", "Check again", "Close", false)]
    public void Each_phase_has_its_card(SubscribePhase phase, string? wallpaper, string title,
        string? primary, string? secondary, bool benefits)
    {
        var card = SubscribeConfirmation.Card(phase, wallpaper);
        Assert.Equal((title, primary, secondary), (card.Title, card.Primary, card.Secondary));
        Assert.Equal(benefits, card.Benefits.Count > 0);
    }
}

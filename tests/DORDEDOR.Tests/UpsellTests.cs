/*
 * Checks when upsell prompts may appear. EvaluateOnLaunch stamps a first-seen time once per user
 * id, and both SubscriptionNudge and SubscriptionReminder measure their delay from that stamp.
 * SignInSubscribePitch.Decide turns a pending interactive sign-in, a confirmed status and full
 * access into None, Cancel or Show.
 */
using DORDEDOR.Services;
using Decision = DORDEDOR.Services.SignInSubscribePitch.Decision;

namespace DORDEDOR.Tests;

public class UpsellTests
{
    [Fact]
    public void The_first_signed_in_launch_stamps_the_day_that_the_nudge_and_the_reminder_count_from()
    {
        // A fresh id per run means no stamp exists for it yet.
        var uid = "upsell-" + Guid.NewGuid().ToString("N");
        SubscriptionNudge.EvaluateOnLaunch(uid, subscribed: false, hasFullAccess: false);
        var firstSeen = SubscriptionNudge.GetFirstSeenUtc(uid);
        Assert.NotNull(firstSeen);
        // A second launch must keep the first stamp rather than move it forward.
        SubscriptionNudge.EvaluateOnLaunch(uid, subscribed: false, hasFullAccess: false);
        Assert.Equal(firstSeen, SubscriptionNudge.GetFirstSeenUtc(uid));

        // Neither prompt shows at 13.9 days; both show once NudgeAfterDays have passed since the
        // stamp.
        var early = firstSeen.Value.AddDays(13.9);
        var due = firstSeen.Value.AddDays(SubscriptionNudge.NudgeAfterDays);
        Assert.False(SubscriptionNudge.ShouldShow(firstSeen.Value, early, hasFullAccess: false, alreadySeen: false));
        Assert.True(SubscriptionNudge.ShouldShow(firstSeen.Value, due, hasFullAccess: false, alreadySeen: false));
        Assert.False(SubscriptionReminder.ShouldShow(true, false, 0, null, firstSeen, early));
        Assert.True(SubscriptionReminder.ShouldShow(true, false, 0, null, firstSeen, due));
    }

    [Theory]
    [InlineData(false, true, false, Decision.None)]   // no interactive sign-in
    [InlineData(true, false, false, Decision.None)]   // status not confirmed: stays armed
    [InlineData(true, true, true, Decision.Cancel)]   // full access: disarmed, nothing shown
    [InlineData(true, true, false, Decision.Show)]
    public void The_sign_in_pitch_waits_for_a_confirmed_status_and_spares_full_access(bool pending, bool confirmed,
        bool fullAccess, Decision expected)
        => Assert.Equal(expected, SignInSubscribePitch.Decide(pending, confirmed, fullAccess));
}

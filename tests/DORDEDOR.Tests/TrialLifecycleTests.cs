using DORDEDOR.Services;
using static DORDEDOR.Services.TrialLifecycle;

namespace DORDEDOR.Tests;

public class TrialLifecycleTests
{
    [Theory]
    [InlineData(true, false, false, true, null, "k1", Prompt.Ended)]   // a trial seen here has ended
    [InlineData(true, false, false, true, "k1", "k1", Prompt.None)]    // already announced for this entitlement
    [InlineData(true, false, false, false, null, "k1", Prompt.None)]   // never on a trial here
    [InlineData(true, false, true, true, null, "k1", Prompt.None)]     // subscribed after the trial
    [InlineData(true, true, true, true, null, "k1", Prompt.None)]      // still on the trial
    [InlineData(false, false, false, true, null, "none", Prompt.None)] // signed out
    public void The_end_of_a_trial_seen_here_is_announced_once_per_entitlement(bool signedIn, bool trialActive,
        bool fullAccess, bool seen, string? acknowledged, string current, Prompt expected)
        => Assert.Equal(expected, Decide(new State(signedIn, trialActive, fullAccess, seen, acknowledged, current)));
}

using DORDEDOR.Services;
using Kind = DORDEDOR.Services.AccountStatus.Kind;

namespace DORDEDOR.Tests;

public class AccountStatusTests
{
    [Theory]
    [InlineData(false, true, true, Kind.SignedOut)]
    [InlineData(true, true, true, Kind.FullAccess)]
    [InlineData(true, false, true, Kind.Trial)]
    [InlineData(true, false, false, Kind.Free)]
    public void Signed_out_wins_then_paying_then_the_trial(bool signedIn, bool paying, bool trial, Kind expected)
    {
        var ends = new DateTimeOffset(2026, 6, 12, 0, 0, 0, TimeSpan.Zero);
        var status = AccountStatus.Resolve(signedIn, paying, trial, ends);
        Assert.Equal(expected, status.Kind);
        // Only the trial carries its end date.
        Assert.Equal(expected == Kind.Trial ? ends : null, status.TrialEndsAt);
    }
}

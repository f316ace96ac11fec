/*
 * Checks AccountStatus.Resolve's precedence among the signed-in, paying and trial flags, and the
 * tray and Settings wording built from a Status. Each row of the first theory pins one branch of
 * that precedence, and the second theory passes hand-built Status values straight to the two
 * wording methods.
 */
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
        // The rows trace the order: signed out gives SignedOut even with paying and trial both
        // true, and signed in and paying gives FullAccess even with trial true.
        var status = AccountStatus.Resolve(signedIn, paying, trial, ends);
        Assert.Equal(expected, status.Kind);
        // Only the trial carries its end date.
        Assert.Equal(expected == Kind.Trial ? ends : null, status.TrialEndsAt);
    }

    // The tray's account row and the Settings status line word the same status; signed out shows neither.
    [Theory]
    [InlineData(Kind.SignedOut, null, null)]
    [InlineData(Kind.FullAccess, "Account: Full Access", "Status: Full Access")]
    [InlineData(Kind.Trial, "Account: Free Trial", "Status: Free Trial")]
    public void The_tray_row_and_the_settings_line_name_the_status(Kind kind, string? trayRow, string? settingsLine)
    {
        var status = new AccountStatus.Status(kind, null);
        Assert.Equal(trayRow, AccountStatus.TrayLine(status));
        Assert.Equal(settingsLine, AccountStatus.SettingsLine(status));
    }
}

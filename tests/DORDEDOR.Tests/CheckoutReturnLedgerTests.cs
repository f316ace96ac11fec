/*
 * Drives CheckoutReturnLedger through dictionary delegates for read, write and remove, so the test
 * sees exactly which preference keys the ledger stores and clears. A noted return is consumed at
 * most once, per account and only within a day, and a value it cannot parse is dropped.
 */
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

public class CheckoutReturnLedgerTests
{
    private static readonly DateTimeOffset Returned = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly Dictionary<string, string> _prefs = new();
    private readonly List<string> _removed = new();

    private CheckoutReturnLedger Ledger() => new(
        k => _prefs.GetValueOrDefault(k), (k, v) => _prefs[k] = v, k => { _removed.Add(k); _prefs.Remove(k); });

    [Theory]
    [InlineData(86_399, true)]
    [InlineData(86_400, false)]
    public void A_return_counts_once_and_only_within_a_day(int secondsLater, bool expected)
    {
        var ledger = Ledger();
        ledger.NoteReturn("u1", Returned);

        // 86,399 s after the return still counts and 86,400 s does not; either way the entry is
        // consumed, so the repeat call is false and no preference is left.
        Assert.Equal(expected, ledger.ConsumeOnActive("u1", Returned.AddSeconds(secondsLater)));
        Assert.False(ledger.ConsumeOnActive("u1", Returned.AddSeconds(secondsLater)));
        Assert.Empty(_prefs);
    }

    [Fact]
    public void Returns_are_kept_per_account()
    {
        var ledger = Ledger();
        ledger.NoteReturn("u1", Returned);

        // Asking for another account neither counts nor removes u1's entry, which still counts
        // afterwards.
        Assert.False(ledger.ConsumeOnActive("u2", Returned));
        Assert.Empty(_removed);
        Assert.True(ledger.ConsumeOnActive("u1", Returned));
    }

    [Fact]
    public void A_wrong_format_value_is_refused_and_cleared()
    {
        var ledger = Ledger();
        ledger.NoteReturn("u1", Returned);
        _prefs[_prefs.Keys.Single()] = "soon";

        Assert.False(ledger.ConsumeOnActive("u1", Returned));
        Assert.Empty(_prefs);
    }
}

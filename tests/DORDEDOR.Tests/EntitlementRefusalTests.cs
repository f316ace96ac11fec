/*
 * Checks what the shared EntitlementManager exposes after a refresh is refused while signed in:
 * one StateChanged event, no current entitlement, no subscription, the reconnect message, and
 * playback allowed for free loops only.
 */
using DORDEDOR.Models;
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

/// <summary>
/// Tests in the same xUnit collection do not run in parallel with each other, and the manager used
/// here is a shared instance.
/// </summary>
[Collection("StandIn")]
public class EntitlementRefusalTests
{
    private static Loop Loop(string id, bool free) => new(id, id, "", free, Array.Empty<string>(), 0);

    [Fact]
    public async Task A_refused_entitlement_is_reported_and_verifies_nothing_so_only_free_loops_play()
    {
        await StandInFixture.SignInSharedAsync();
        var entitlement = EntitlementManager.Shared;
        var raised = 0;
        void OnChanged() => raised++;
        // The handler is removed in finally, so the shared instance keeps no handler from this
        // test even if the refresh throws.
        entitlement.StateChanged += OnChanged;
        try { await entitlement.RefreshAsync(); }
        finally { entitlement.StateChanged -= OnChanged; }

        Assert.Equal(1, raised);
        // Nothing verified: the playback sweep has nothing to act on, and the notice asks to reconnect.
        Assert.Null(entitlement.Current);
        Assert.False(entitlement.HasActiveSubscription);
        Assert.Equal(EntitlementManager.ConnectivityLockedMessage, entitlement.PlaybackBlockedMessage());
        Assert.True(entitlement.IsPlaybackAllowed(Loop("standin-free-dawn", free: true)));
        Assert.False(entitlement.IsPlaybackAllowed(Loop("standin-paid-aurora", free: false)));
    }
}

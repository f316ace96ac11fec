using System.Linq;
using System.Threading.Tasks;
using DORDEDOR.Cache;
using DORDEDOR.Engine;
using DORDEDOR.Models;
using DORDEDOR.Utilities;

namespace DORDEDOR.Services;

/// <summary>
/// Re-fetches any loop whose cached file predates display-resolution delivery, so old
/// downloads pick up the larger resolution. Runs once per launch.
/// </summary>
public static class ResolutionUpgrade
{
    /// <summary>
    /// Cleared in the finally block, so a throw during the sweep still lets a later call run.
    /// </summary>
    private static bool _running;

    public static async Task CheckAsync()
    {
        // Only one check runs at a time.
        if (_running) return;
        _running = true;
        try
        {
            // Taken once for the sweep; every loop is judged against the tallest display, not the
            // one it plays on.
            var maxDisplayHeight = DisplayInfo.MaxPixelHeight();
            // Displays grouped by the loop each one is playing.
            var displaysByLoop = DisplayInfo.Enumerate()
                .Select(d => (deviceId: d.DeviceId, loopId: App.Engine.GetLoopIdForDisplay(d.DeviceId)))
                .Where(x => !string.IsNullOrEmpty(x.loopId))
                .GroupBy(x => x.loopId!);

            // One fetch per loop; every display playing that loop is repointed from the same
            // decrypted copy.
            foreach (var group in displaysByLoop)
            {
                // Edit pipeline outputs live in the loop library but are not catalog
                // entries and have no wallpaper.json to re-fetch.
                if (LoopEditLibrary.IsEngineEditId(group.Key)) continue;
                var loop = LoopCatalog.Shared.LoopById(group.Key);
                if (loop is null) continue;

                // Record the variant the file was fetched at before the outdated check
                // runs, so a file from an older build still gets upgraded.
                await CacheManager.Shared.EnsureVariantRecordedAsync(loop.Id);

                // Already at display resolution: no fetch and no repoint.
                if (CacheManager.Shared.IsCachedAtDisplayResolution(loop.Id))
                {
                    continue;
                }

                // What this version would fetch, judged as the display it feeds rather
                // than as a standalone download.
                var variant = loop.VariantForLargestDisplay(maxDisplayHeight);

                StartupDiagnostics.Trace(
                    $"[upgrade] {loop.Id} is below the {maxDisplayHeight}px display, " +
                    $"fetching {variant ?? "master"}");
                await CacheManager.Shared.DownloadAsync(
                    loop.Id, loop.Name, loop.Version, loop.DownloadSourceUrl, variant);

                // Whatever was cached is now at display resolution, either the variant or
                // master. Only repoint the display if the fetch actually produced the
                // variant; otherwise there is nothing better to switch to.
                if (CacheManager.Shared.NeedsVariantUpgrade(loop.Id, variant))
                {
                    // The fetch did not leave the wanted variant in the cache, so the displays
                    // keep the file they have.
                    continue;
                }
                // A running playlist owns the displays, so this loop is not repointed.
                if (PlaylistEngine.Shared.IsActive) continue;
                // A loop the account may no longer play is fetched but not pushed back onto a
                // display.
                if (!EntitlementManager.Shared.IsPlaybackAllowed(loop)) continue;
                foreach (var item in group)
                {
                    // A paused render never draws the replacement, and resuming it later
                    // replays the outdated file it holds.
                    if (App.Engine.IsFrozen(item.deviceId)) continue;
                    // The loop that was playing moved off while this sweep was running,
                    // and this would replay the old one over it.
                    if (App.Engine.GetLoopIdForDisplay(item.deviceId) != loop.Id) continue;
                    // Decrypted once per display, after the freeze and loop-id checks, so a
                    // skipped display costs no decrypt.
                    var decryptedPath = await CacheManager.Shared.DecryptForPlaybackAsync(loop.Id);
                    // Repoints this display to the higher resolution copy of the loop it
                    // was already playing, using the same path as a manual repick.
                    App.MarkNextPlaySource("resolution_upgrade");
                    App.Engine.PlayOnDisplay(item.deviceId, decryptedPath, loop.Id);
                    // Cleared straight after the play call so the "resolution_upgrade" source tags
                    // only this one play.
                    App.ClearNextPlaySource();
                    // Stored after the play call, so the display's recorded path matches the file
                    // now showing.
                    App.Engine.SetDecryptedPathForDisplay(item.deviceId, decryptedPath);
                }
                StartupDiagnostics.Trace($"[upgrade] {loop.Id} now plays {variant ?? "master"}");
            }
        }
        catch (System.Exception ex)
        {
            // A failure ends the whole sweep for this launch; loops after the failing one are not
            // checked.
            StartupDiagnostics.Trace($"[upgrade] {ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            _running = false;
        }
    }
}

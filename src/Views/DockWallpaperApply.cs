using DORDEDOR.Auth;
using DORDEDOR.Cache;
using DORDEDOR.Engine;
using DORDEDOR.Models;
using DORDEDOR.Services;
using DORDEDOR.Utilities;

namespace DORDEDOR.Views;

// The result of a dock preview apply action; a failure carries a user-facing message.
public sealed record DockApplyResult(bool Succeeded, string? Error = null)
{
    public static readonly DockApplyResult Ok = new(true);

    public static DockApplyResult Failed(string error) => new(false, error);
}

public static class DockWallpaperApply
{
    // Set on all displays: stop the playlist rotation, switch every display, persist,
    // and clear any uploaded-video wallpaper state.
    public static async Task<DockApplyResult> SetOnAllAsync(Loop loop, ProgressHandler onProgress)
    {
        // Playlist rotation stops before the download, so it can't change the wallpaper while this
        // one is being fetched.
        PlaylistEngine.Shared.StopForManualOverride();

        // A null result means the loop is cached and the apply goes on; any non-null result is a
        // failure to return.
        DockApplyResult cached = await EnsureCachedAsync(loop, onProgress);
        if (cached is not null)
        {
            return cached;
        }

        string decrypted;
        try
        {
            decrypted = await CacheManager.Shared.DecryptForPlaybackAsync(loop.Id);
        }
        catch (Exception ex)
        {
            return DockApplyResult.Failed(DescribeDecryptError(ex));
        }

        // Passing null clears freezes on every display, the all-displays counterpart of the
        // per-device call below.
        App.Engine.ClearFreezesForUserPlay(null);
        // The play source is marked only around the play call and is cleared on both the failure
        // and success paths, so it can't tag a later play.
        App.MarkNextPlaySource("dock_preview");
        string? playError = App.TryPlayLoop(decrypted, loop);

        if (playError is not null)
        {
            App.ClearNextPlaySource();
            return DockApplyResult.Failed(playError);
        }

        // The displays now play the decrypted temp; the engine hands it back when they change or stop.
        App.Engine.SetDecryptedPath(decrypted);
        // The path and lastLoopId are written only after a successful play, so a failed apply
        // leaves the stored wallpaper as it was.
        CacheManager.Shared.WriteCurrentLoopPath(decrypted);
        App.ClearNextPlaySource();
        Preferences.Set("lastLoopId", loop.Id);
        // Every display now shows this loop, so no older per-display pick comes back at restore.
        DisplayAssignments.Shared.ClearAll();
        // A catalogue loop replaces any uploaded video, so the custom-wallpaper pair is cleared.
        Preferences.Remove("customWallpaperVideoId");
        Preferences.Remove("customWallpaperName");

        return DockApplyResult.Ok;
    }

    // Set on display: one device; lastLoopId is written only for the primary display,
    // and uploaded-video state is left alone.
    public static async Task<DockApplyResult> SetOnDisplayAsync(
        Loop loop, string deviceId, bool isPrimary, ProgressHandler onProgress)
    {
        // A manual pick stops the playlist rotation before the assignment lands.
        PlaylistEngine.Shared.StopForManualOverride();

        DockApplyResult cached = await EnsureCachedAsync(loop, onProgress);
        if (cached is not null)
        {
            return cached;
        }

        string decrypted;
        try
        {
            decrypted = await CacheManager.Shared.DecryptForPlaybackAsync(loop.Id);
        }
        catch (Exception ex)
        {
            return DockApplyResult.Failed(DescribeDecryptError(ex));
        }

        // A locked wallpaper never reaches the engine.
        if (!EntitlementManager.Shared.IsPlaybackAllowed(loop))
        {
            return DockApplyResult.Failed(EntitlementManager.Shared.PlaybackBlockedMessage());
        }

        App.Engine.ClearFreezesForUserPlay(new Optional<string>(deviceId));
        App.MarkNextPlaySource("dock_preview_per_display");
        App.Engine.PlayOnDisplay(deviceId, decrypted, loop.Id);
        App.ClearNextPlaySource();
        // The decrypted path is recorded for this device only; other displays keep theirs.
        App.Engine.SetDecryptedPathForDisplay(deviceId, decrypted);
        CacheManager.Shared.WriteCurrentLoopPath(decrypted);
        DisplayAssignments.Shared.Set(deviceId, loop.Id);

        if (isPrimary)
        {
            Preferences.Set("lastLoopId", loop.Id);
        }

        return DockApplyResult.Ok;
    }

    // Remove: every display stops its wallpaper and the stored wallpaper identity is cleared.
    public static void RemoveFromAll()
    {
        // Only displays that are currently enumerated are stopped, while ClearAll drops every
        // stored assignment.
        foreach (DisplayDescriptor display in DisplayInfo.Enumerate())
        {
            App.Engine.StopOnDisplay(display.DeviceId, "removed");
        }

        DisplayAssignments.Shared.ClearAll();
        Preferences.Remove("lastLoopId");
        Preferences.Remove("customWallpaperVideoId");
        Preferences.Remove("customWallpaperName");
    }

    public static void RemoveFromDisplay(string deviceId)
    {
        App.Engine.StopOnDisplay(deviceId, "removed");
        DisplayAssignments.Shared.Clear(deviceId);
    }

    // Buy: open the hosted Stripe checkout in the browser and poll until the purchase
    // lands (refresh entitlements, record it), up to 100 attempts three seconds apart,
    // each attempt's error swallowed so a flaky network never aborts. Cancelled through
    // the poll token.
    public static async Task<DockApplyResult> BuyAsync(Loop loop, CancellationToken pollToken)
    {
        try
        {
            Uri url = await CloudFunctions.CreatePurchaseCheckoutAsync(loop.Id);

            // Only an https URL on a stripe.com subdomain is opened in the browser; anything else
            // fails as a generic checkout error.
            if (url.Scheme != "https" || !url.Host.EndsWith(".stripe.com"))
            {
                throw new Exception("Invalid checkout URL");
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url.ToString(),
                UseShellExecute = true,
            });
        }
        catch (CloudFunctionsUnavailableException ex)
        {
            Console.Error.WriteLine($"[DockWallpaperApply] purchase checkout error: {ex.Kind}: {ex.Message}");
            return DockApplyResult.Failed(ex.Message);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[DockWallpaperApply] purchase checkout error: " + ex.Message);
            return DockApplyResult.Failed("Could not open checkout. Try again.");
        }

        // The result is Ok once the browser opens, even if polling later times out or is
        // cancelled.
        await PollForPurchaseAsync(loop.Id, pollToken);
        return DockApplyResult.Ok;
    }

    // SetImport: play the user's own video on every display and persist the custom
    // wallpaper pair as the last-wallpaper identity; the raw path is never stored as a
    // loop id.
    public static void SetImport(UserVideo video)
    {
        PlaylistEngine.Shared.StopForManualOverride();
        App.Engine.ClearFreezesForUserPlay(null);
        // The upload plays from its own file path, and null records no loop id for it.
        App.Engine.Play(video.FilePath, null);
        // No decrypted path is recorded because the upload plays from its own unencrypted file.
        App.Engine.SetDecryptedPath(null);
        Preferences.Set("customWallpaperVideoId", video.Id);
        Preferences.Set("customWallpaperName", video.FileName);
        Preferences.Remove("lastLoopId");
        DisplayAssignments.Shared.ClearAll();
        CacheManager.Shared.WriteCurrentLoopPath(video.FilePath);
    }

    // SetEdit: decrypt the edit's own cached video and play it on every display under the
    // edit's namespaced engine id. Clears the uploaded-video identity and lastLoopId.
    public static async Task<DockApplyResult> SetEditAsync(LoopEdit edit)
    {
        string? decrypted;
        try
        {
            decrypted = await LoopEditLibrary.Shared.DecryptForPlaybackAsync(edit.Id);
        }
        catch (Exception ex)
        {
            return DockApplyResult.Failed(DescribeDecryptError(ex));
        }

        // A null from the edit library is treated as a failure just like an exception.
        if (decrypted is null)
        {
            return DockApplyResult.Failed("Couldn't set this wallpaper. Try again.");
        }

        // The namespaced id is what IsShowingEdit compares against, so both must come from
        // EngineIdFor.
        string engineId = Models.LoopEditLibrary.EngineIdFor(edit.Id);
        PlaylistEngine.Shared.StopForManualOverride();
        App.Engine.ClearFreezesForUserPlay(null);
        App.Engine.PlayAll(decrypted, engineId);
        App.Engine.SetDecryptedPath(decrypted);
        CacheManager.Shared.WriteCurrentLoopPath(decrypted);
        Preferences.Remove("customWallpaperVideoId");
        Preferences.Remove("customWallpaperName");
        Preferences.Remove("lastLoopId");
        DisplayAssignments.Shared.ClearAll();

        return DockApplyResult.Ok;
    }

    // True when any display is currently rendering the upload's own file.
    public static bool IsShowingImport(UserVideo video) =>
        DisplayInfo.Enumerate().Any(display =>
            string.Equals(
                App.Engine.GetFilePathForDisplay(display.DeviceId),
                video.FilePath,
                StringComparison.OrdinalIgnoreCase));

    // True when any display is currently rendering the edit by its own namespaced
    // engine id.
    public static bool IsShowingEdit(LoopEdit edit) =>
        DisplayInfo.Enumerate().Any(display =>
            string.Equals(
                App.Engine.GetLoopIdForDisplay(display.DeviceId),
                Models.LoopEditLibrary.EngineIdFor(edit.Id),
                StringComparison.Ordinal));

    // The names of every display currently on loopId.
    public static IReadOnlyList<string> DisplaysShowing(string loopId) =>
        DisplayInfo.Enumerate()
            .Where(d => string.Equals(
                App.Engine.GetLoopIdForDisplay(d.DeviceId), loopId, StringComparison.Ordinal))
            .Select(d => d.FriendlyName)
            .ToList();

    private static async Task<DockApplyResult> EnsureCachedAsync(
        Loop loop, ProgressHandler onProgress)
    {
        // Already cached at display resolution: no download and no progress events.
        if (CacheManager.Shared.IsCachedAtDisplayResolution(loop.Id))
        {
            return null!;
        }

        // The progress event is shared across all downloads, so only this loop's progress is
        // forwarded.
        void handler(string loopId, double progress)
        {
            if (string.Equals(loopId, loop.Id, StringComparison.Ordinal))
            {
                onProgress?.Invoke(progress);
            }
        }

        // The handler is unsubscribed in finally, so it never outlives this call.
        CacheManager.Shared.ProgressChanged += handler;

        try
        {
            // The variant is chosen for the tallest attached display, so one download serves every
            // screen.
            string variant = loop.VariantForLargestDisplay(DisplayInfo.MaxPixelHeight());

            await CacheManager.Shared.DownloadAsync(
                loop.Id,
                loop.Name,
                loop.Version,
                loop.DownloadSourceUrl,
                variant);
        }
        catch (Exception ex)
        {
            StartupDiagnostics.Trace($"[dock] download failed: {ex.GetType().FullName}: {ex.Message}");
            return DockApplyResult.Failed(DockApplyErrors.Describe(ex));
        }
        finally
        {
            CacheManager.Shared.ProgressChanged -= handler;
        }

        return null!;
    }

    private static string DescribeDecryptError(Exception ex)
    {
        StartupDiagnostics.Trace($"[dock] decrypt failed: {ex.GetType().FullName}: {ex.Message}");
        return DockApplyErrors.Describe(ex);
    }

    // Up to 100 checks, one every three seconds; each check's error is caught and traced
    // so one failure never aborts polling. Cancellation stops silently; never throws.
    private static async Task PollForPurchaseAsync(string loopId, CancellationToken ct)
    {
        try
        {
            // 100 attempts three seconds apart gives about five minutes of polling.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                await Task.Delay(3000, ct);

                try
                {
                    if (await AuthManager.Shared.CheckPurchaseAsync(loopId))
                    {
                        await EntitlementManager.Shared.RefreshAsync();
                        AuthManager.Shared.AddPurchasedLoop(loopId);
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer handler ends the loop instead of it
                    // being traced as a failed tick.
                    throw;
                }
                catch (Exception ex)
                {
                    StartupDiagnostics.Trace($"[dock] purchase poll tick {attempt} failed, still polling: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public delegate void ProgressHandler(double fraction);
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;

namespace DORDEDOR.Cache;

/// <summary>
/// Persisted first-frame stills for the local library's thumbnails, keyed by the edit's id
/// and wiped on sign-out. <see cref="Root"/> is %APPDATA%\DORDEDOR\edit-stills; stills live at
/// {uid}\{editId}.jpg under it.
/// </summary>
public static class EditStillCache
{
    static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORDEDOR", "edit-stills");

    /// <summary>Bumped by WipeAll at every sign-out - a save still in flight from the user
    /// who just signed out must not land its still into the NEXT signed-in user's directory.</summary>
    static int _generation;
    /// <summary>
    /// Callers capture this before starting ExtractAsync and pass it back; a mismatch then drops
    /// the result.
    /// </summary>
    public static int Generation => Volatile.Read(ref _generation);

    /// <summary>Minimum decoded width for a hero still. Anything narrower on disk
    /// is a legacy thumbnail.</summary>
    public const int MinHeroWidth = 1600;

    static string UidDir(string uid) => Path.Combine(Root, uid);

    /// <summary>
    /// Null when nobody is signed in or no still exists for this edit.
    /// </summary>
    public static string? PathFor(string editId)
    {
        var uid = DORDEDOR.Auth.AuthManager.Shared.Uid;
        if (string.IsNullOrEmpty(uid)) return null;
        var p = Path.Combine(UidDir(uid), editId + ".jpg");
        return File.Exists(p) ? p : null;
    }

    /// <summary>True when the on-disk still is hero-quality (width >= <see cref="MinHeroWidth"/>).</summary>
    public static bool IsHeroQuality(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // Only the first frame's width is read; a missing or undecodable file counts as not
            // hero quality.
            var frame = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
            return frame.PixelWidth >= MinHeroWidth;
        }
        catch { return false; }
    }

    /// <summary>Extracts the first frame of <paramref name="renderedPath"/> with ffmpeg into the
    /// user's still directory. The result is dropped if the cache was wiped or the signed-in user
    /// changed meanwhile. The process wait is cancelled by <paramref name="cancellationToken"/>.</summary>
    public static async System.Threading.Tasks.Task ExtractAsync(string renderedPath, string editId, string uid, int generation,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Without a verified ffmpeg the still is skipped with no error.
        var ffmpeg = DORDEDOR.Media.FfmpegBinary.ResolveVerifiedFfmpeg();
        if (ffmpeg is null) return;
        var dir = UidDir(uid);
        // Extracting into a unique temp outside the cache means a partial or rejected still never
        // appears under the user's directory.
        var temp = Path.Combine(Path.GetTempPath(), $"dordedor-still-{Guid.NewGuid():N}.jpg");
        try
        {
            var psi = new ProcessStartInfo(ffmpeg) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { "-nostdin", "-y", "-i", renderedPath, "-frames:v", "1", "-q:v", "3", temp }) { psi.ArgumentList.Add(a); }

            using var proc = Process.Start(psi);
            if (proc is null) return;

            // stderr is drained concurrently so ffmpeg cannot block on a full pipe before exiting.
            var stderr = proc.StandardError.ReadToEndAsync(cancellationToken);
            // A cancelled wait ends ffmpeg too, so the finally below can delete its temp output.
            try { await proc.WaitForExitAsync(cancellationToken); }
            catch (OperationCanceledException) { try { proc.Kill(); proc.WaitForExit(1500); } catch { } throw; }
            await stderr;

            if (proc.ExitCode != 0 || !File.Exists(temp)) return;
            // Both checks run after ffmpeg finishes, so a sign-out or user switch during
            // extraction discards the still.
            if (generation != Generation) return;
            if (!string.Equals(DORDEDOR.Auth.AuthManager.Shared.Uid, uid, StringComparison.Ordinal)) return;

            Directory.CreateDirectory(dir);
            // Overwrite replaces an earlier still for the same edit.
            File.Move(temp, Path.Combine(dir, editId + ".jpg"), true);
        }
        catch (Exception ex)
        {
            System.Console.Error.WriteLine($"[EditStillCache] extract failed for {editId}: {ex.Message}");
        }
        finally
        {
            // Runs on every path; after a successful move the temp no longer exists.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    public static void WipeAll()
    {
        // Bumping before deleting makes an extract that checks after this point discard its still.
        System.Threading.Interlocked.Increment(ref _generation);
        try { if (Directory.Exists(Root)) Directory.Delete(Root, true); }
        catch (Exception ex) { System.Console.Error.WriteLine($"[EditStillCache] wipe failed: {ex.Message}"); }
    }

    /// <summary>Drops one edit's still for the signed-in user.</summary>
    public static void Delete(string editId)
    {
        var uid = DORDEDOR.Auth.AuthManager.Shared.Uid;
        if (string.IsNullOrEmpty(uid)) return;
        try { File.Delete(Path.Combine(UidDir(uid), editId + ".jpg")); }
        catch (Exception ex) { System.Console.Error.WriteLine($"[EditStillCache] delete failed for {editId}: {ex.Message}"); }
    }

    public static void PruneToLiveEdits(System.Collections.Generic.IReadOnlyCollection<string> liveEditIds)
    {
        var uid = DORDEDOR.Auth.AuthManager.Shared.Uid;
        if (string.IsNullOrEmpty(uid)) return;
        var dir = UidDir(uid);
        if (!Directory.Exists(dir)) return;
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*.jpg"))
            {
                var id = Path.GetFileNameWithoutExtension(f);
                // Contains uses default equality here, so the id match is case-sensitive. A single
                // failed delete is skipped so the rest still prune.
                if (!System.Linq.Enumerable.Contains(liveEditIds, id))
                {
                    try { File.Delete(f); } catch { }
                }
            }
        }
        catch (Exception ex) { System.Console.Error.WriteLine($"[EditStillCache] prune failed: {ex.Message}"); }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace DORDEDOR.Media;

/// <summary>
/// Resolves the bundled ffmpeg binary by path and verifies its integrity hash before use.
/// </summary>
public static class FfmpegBinary
{
    /// <summary>SHA256 (uppercase hex) of the bundled ffmpeg.exe that the app may execute.</summary>
    public const string ExpectedFfmpegHash = "227AF0691433B703FFC5725E47F7D06EEFC34B4A72E7870E73D30E2CDA483ECF";

    private static readonly object _verifyGate = new();
    private static volatile string? _verifiedFfmpegPath;
    private static int _ffmpegVerifyFailed;

    /// <summary>
    /// Resolves the app-bundled ffmpeg (never PATH) and verifies its SHA256 before callers may
    /// execute it. Returns null if missing or integrity fails. Success is cached; a mismatch is
    /// terminal for the process (no retry loop against a tampered binary).
    /// </summary>
    public static string? ResolveVerifiedFfmpeg()
    {
        // Fast path without the lock; the volatile field makes a path published by another thread
        // visible here.
        var cached = _verifiedFfmpegPath;
        if (cached is not null) return cached;
        // Once any check fails, every later call returns null for the rest of the process.
        if (Volatile.Read(ref _ffmpegVerifyFailed) != 0) return null;
        lock (_verifyGate)
        {
            // Checked again under the lock because another thread may have finished verifying
            // while this one waited.
            if (_verifiedFfmpegPath is not null) return _verifiedFfmpegPath;
            if (_ffmpegVerifyFailed != 0) return null;
            if (string.IsNullOrEmpty(ExpectedFfmpegHash))
            {
                Console.Error.WriteLine("[FfmpegBinary] ffmpeg.exe hash is not pinned; refusing to run.");
                _ffmpegVerifyFailed = 1;
                return null;
            }
            var appDir = AppContext.BaseDirectory;
            var path = Path.Combine(appDir, "ffmpeg.exe");
            // Looks next to the executable first, then in Assets; PATH is never searched.
            if (!File.Exists(path)) path = Path.Combine(appDir, "Assets", "ffmpeg.exe");
            if (!File.Exists(path))
            {
                Console.Error.WriteLine("[FfmpegBinary] ffmpeg.exe not found");
                _ffmpegVerifyFailed = 1;
                return null;
            }
            using var fs = File.OpenRead(path);
            // ToHexString yields uppercase hex, and the comparison ignores case anyway.
            var hashHex = Convert.ToHexString(SHA256.HashData(fs));
            if (!string.Equals(hashHex, ExpectedFfmpegHash, StringComparison.OrdinalIgnoreCase))
            {
                Console.Error.WriteLine(
                    $"[FfmpegBinary] ffmpeg.exe integrity check failed. Expected: {ExpectedFfmpegHash}, got: {hashHex}");
                _ffmpegVerifyFailed = 1;
                return null;
            }
            // Published only after the hash matches, so the fast path never returns an unverified
            // path.
            _verifiedFfmpegPath = path;
            return path;
        }
    }
}

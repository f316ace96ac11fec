using System.IO;
using System.Threading.Tasks;

namespace DORDEDOR.Cache;

/// <summary>
/// Invariant: a plaintext video temp must never outlive the work that
/// produced it. Every path that decrypts to a playback temp is wrapped in
/// RunAsync(path, work) - the delete runs whether the work succeeds, throws
/// or is cancelled.
/// </summary>
public static class PlaintextGuard
{
    public static async Task RunAsync(string plaintextPath, System.Func<Task> work)
    {
        try
        {
            await work();
        }
        finally
        {
            // A failing delete is swallowed so it never replaces the work's own exception or
            // result.
            try { File.Delete(plaintextPath); } catch { }
        }
    }
}

/*
 * Writes chosen fields of the signed-in user's Firestore document users/{uid} through the REST
 * API. NoteSignedIn and NoteWallpaperChanged wrap each value as a Firestore typed value, such as
 * timestampValue or stringValue, and pass it to Patch. Patch sends one PATCH on the thread pool
 * and only logs a failure, so callers never wait and never see an error.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using DORDEDOR.Auth;
using DORDEDOR.Models;

namespace DORDEDOR.Services;

public static partial class UserStateSync
{
    private const string DocsBase = "https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents";
    private static readonly HttpClient Http = new();

    /// <summary>Fire-and-forget: stamps users/{uid}.lastSignInAt.</summary>
    public static void NoteSignedIn()
    {
        // Gives UTC in RFC 3339 form with milliseconds, as timestampValue takes it; the invariant
        // culture keeps the digits and separators fixed.
        var now = DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        Patch(new Dictionary<string, object> { ["lastSignInAt"] = new { timestampValue = now } });
    }

    /// <summary>Fire-and-forget: stores the wallpaper the user is on (see <see cref="NormalizeForSync"/>).</summary>
    public static void NoteWallpaperChanged(string normalizedId, string loopName)
    {
        Patch(new Dictionary<string, object>
        {
            ["currentWallpaperId"] = new { stringValue = normalizedId },
            ["currentWallpaperName"] = new { stringValue = loopName },
        });
    }

    /// <summary>
    /// Only an engine edit id is looked up; an edit not in the library gives null, and
    /// NormalizeForSync then stores "" as the name.
    /// </summary>
    private static partial string? EditName(string loopId) =>
        LoopEditLibrary.IsEngineEditId(loopId) ? LoopEditLibrary.Shared.ById(LoopEditLibrary.EditIdFrom(loopId))?.Name : null;

    // Writes only the given fields of the signed-in user's document; signed out, nothing is sent.
    private static void Patch(Dictionary<string, object> fields)
    {
        // The uid is read now, so the write goes to the account signed in at the time of the call.
        var uid = AuthManager.Shared.Uid;
        if (!AuthManager.Shared.IsSignedIn || string.IsNullOrEmpty(uid)) return;
        _ = Task.Run(async () =>
        {
            try
            {
                // Each key becomes one mask entry, so two keys give
                // "updateMask.fieldPaths=currentWallpaperId&updateMask.fieldPaths=currentWallpaperName";
                // Firestore then writes only those fields.
                var mask = string.Join("&", fields.Keys.Select(k => "updateMask.fieldPaths=" + k));
                var req = new HttpRequestMessage(HttpMethod.Patch, BackendUrl.Resolve($"{DocsBase}/users/{uid}?{mask}"))
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { fields }), System.Text.Encoding.UTF8, "application/json"),
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AuthManager.Shared.GetIdTokenAsync());
                using var res = await Http.SendAsync(req);
                if (!res.IsSuccessStatusCode)
                    Console.Error.WriteLine($"[UserStateSync] PATCH {string.Join(",", fields.Keys)} failed: {(int)res.StatusCode}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[UserStateSync] PATCH failed: {ex.Message}");
            }
        });
    }
}

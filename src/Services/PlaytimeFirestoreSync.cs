using System.Net.Http.Headers;
using System.Text.Json;
using DORDEDOR.Auth;
using DORDEDOR.Utilities;

namespace DORDEDOR.Services;

/// <summary>Client mirror of finished play segments: RecordPlaySeconds adds to the current
/// user's users/{uid}.playSecondsByDay map under today's local day-key and stamps
/// lastPlayingAt on the same document.</summary>
public static class PlaytimeFirestoreSync
{
    private static readonly HttpClient Http = new();
    private static readonly string DocsBase = BackendUrl.Resolve("https://firestore.googleapis.com/v1/projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents");
    private const string DocPath = "projects/YOUR_FIREBASE_PROJECT_ID/databases/(default)/documents/users/";
    private const string PruneDateKey = "playtime_last_pruned_local_date";

    /// <summary>Fire-and-forget: bump today's play-seconds for the signed-in user.
    /// Once per local day (ClaimPruneForToday) the map is first pruned to the last
    /// 35 local days so it stays bounded. Non-positive durations are ignored.</summary>
    public static void RecordPlaySeconds(int playSeconds)
    {
        if (playSeconds <= 0)
        {
            return;
        }
        var uid = AuthManager.Shared.Uid;
        if (!AuthManager.Shared.IsSignedIn || string.IsNullOrEmpty(uid))
        {
            return;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                var token = await AuthManager.Shared.GetIdTokenAsync();
                // Day-keys use local time with the invariant culture, so they match the yyyy-MM-dd
                // keys parsed back during pruning.
                var today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                // One write at a time on this device, so a prune's wholesale rewrite can't land
                // over an increment made after its read.
                await _writeGate.WaitAsync();
                try
                {
                    // Prune fires once per local day, not per write: it costs a read and a rewrite.
                    if (ClaimPruneForToday(today))
                    {
                        await PruneAsync(uid, today, token);
                    }
                    // The prune runs first and is awaited, so its wholesale rewrite cannot drop the
                    // increment made here. Another device writing at the same time is not covered.
                    await IncrementAsync(uid, today, playSeconds, token);
                }
                finally
                {
                    _writeGate.Release();
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Trace($"[PlaytimeFirestoreSync] {ex.GetType().Name}: {ex.Message}");
            }
        });
    }

    private static readonly object _pruneGate = new();
    private static readonly SemaphoreSlim _writeGate = new(1, 1);

    /// <summary>The once-per-day housekeeping gate: true the first time it's asked
    /// with a given local day-key. The claimed day-key is stored in Preferences, so
    /// a restart on the same day doesn't prune again.</summary>
    internal static bool ClaimPruneForToday(string today)
    {
        // The lock makes check-then-set atomic across concurrent Task.Run writers, so only one of
        // them prunes per day.
        lock (_pruneGate)
        {
            if (Preferences.Get(PruneDateKey) == today)
            {
                return false;
            }
            Preferences.Set(PruneDateKey, today);
            return true;
        }
    }

    /// <summary>Prune the playSecondsByDay map to the last 35 local day-keys and drop anything older:
    /// fetch the current map, keep keys within the window, write back. Runs at most once per local day
    /// (see ClaimPruneForToday).</summary>
    private static async Task PruneAsync(string uid, string today, string token)
    {
        var get = new HttpRequestMessage(HttpMethod.Get, $"{DocsBase}/users/{uid}?mask.fieldPaths=playSecondsByDay");
        get.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage getRes = await Http.SendAsync(get);
        if (!getRes.IsSuccessStatusCode)
        {
            // A failed read skips the rewrite, since writing back an empty map would erase every
            // kept day.
            return; // doc missing or unreadable — nothing to prune this tick
        }
        // day-key -> cumulative play-seconds for the days we keep.
        var keep = new Dictionary<string, long>();
        using (JsonDocument doc = JsonDocument.Parse(await getRes.Content.ReadAsStringAsync()))
        {
            if (doc.RootElement.TryGetProperty("fields", out JsonElement fields) &&
                fields.TryGetProperty("playSecondsByDay", out JsonElement spdField) &&
                spdField.TryGetProperty("mapValue", out JsonElement mapValue) &&
                mapValue.TryGetProperty("fields", out JsonElement dayFields))
            {
                // Keys dated before today minus 35 days are dropped. For example, on 2000-02-10
                // the cutoff is 2000-01-06: a key for 01-06 is kept and one for 01-05 is dropped.
                var cutoff = DateTime.Now.Date.AddDays(-35);
                foreach (JsonProperty p in dayFields.EnumerateObject())
                {
                    // Keys that fail to parse as dates are dropped as well, not kept.
                    if (!DateTime.TryParse(p.Name, System.Globalization.CultureInfo.InvariantCulture,
                                           System.Globalization.DateTimeStyles.None, out DateTime dt) || dt.Date < cutoff)
                    {
                        continue;
                    }
                    long v = 0;
                    // Firestore's REST format sends integers as JSON strings, so a missing or
                    // non-numeric value is kept as 0.
                    if (p.Value.TryGetProperty("integerValue", out JsonElement s))
                    {
                        long.TryParse(s.GetString(), out v);
                    }
                    keep[p.Name] = v;
                }
            }
        }
        // TryAdd leaves an existing count for today untouched.
        keep.TryAdd(today, 0); // keep today's row even when nothing's played yet today.

        // Rewrite the field wholesale so dropped days go.
        var patch = JsonSerializer.Serialize(new
        {
            fields = new
            {
                playSecondsByDay = new { mapValue = new { fields = keep.ToDictionary(kv => kv.Key, kv => (object)new { integerValue = kv.Value.ToString() }) } },
            },
        });
        var req = new HttpRequestMessage(HttpMethod.Patch,
            $"{DocsBase}/users/{uid}?updateMask.fieldPaths=playSecondsByDay")
        {
            Content = new StringContent(patch, System.Text.Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage patchRes = await Http.SendAsync(req);
        StartupDiagnostics.Trace(patchRes.IsSuccessStatusCode
            ? $"[PlaytimeFirestoreSync] pruned playSecondsByDay to {keep.Count} day(s)"
            : $"[PlaytimeFirestoreSync] prune failed: {(int)patchRes.StatusCode}");
    }

    private static async Task IncrementAsync(string uid, string today, int playSeconds, string token)
    {
        var doc = DocPath + uid;
        var now = DateTimeOffset.UtcNow.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
        // One commit applies both writes together: the lastPlayingAt update and a server-side
        // increment. The increment adds to the stored value instead of overwriting it, so
        // concurrent segments all count.
        var body = JsonSerializer.Serialize(new
        {
            writes = new object[]
            {
                // Stamp the time of the latest play on the user's doc.
                new
                {
                    update = new { name = doc, fields = new { lastPlayingAt = new { timestampValue = now } } },
                    updateMask = new { fieldPaths = new[] { "lastPlayingAt" } },
                },
                new
                {
                    transform = new
                    {
                        document = doc,
                        fieldTransforms = new object[]
                        {
                            // add this segment to today's cumulative play-seconds
                            new { fieldPath = DayFieldPath(today), increment = new { integerValue = playSeconds.ToString() } },
                        },
                    },
                },
            },
        });
        var req = new HttpRequestMessage(HttpMethod.Post, $"{DocsBase}:commit")
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        HttpResponseMessage res = await Http.SendAsync(req);
        var suffix = res.IsSuccessStatusCode
            ? $"+{playSeconds}s day={today}"
            : $"commit failed: {(int)res.StatusCode} {ErrorStatus(await res.Content.ReadAsStringAsync())}";
        StartupDiagnostics.Trace($"[PlaytimeFirestoreSync] {suffix}");
    }

    /// <summary>The google.rpc status name (e.g. "PERMISSION_DENIED") from a Firestore / Google API JSON error body,
    /// or "" when there isn't one. Used by IncrementAsync to log why a commit failed.</summary>
    internal static string ErrorStatus(string body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement statusElement = doc.RootElement.GetProperty("error").GetProperty("status");
            return statusElement.GetString() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>Field path for one day-key in the playSecondsByDay map — backtick-quoted because day-keys contain dashes.</summary>
    internal static string DayFieldPath(string day) => $"playSecondsByDay.`{day}`";
}

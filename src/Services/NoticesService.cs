using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using DORDEDOR.Auth;
using DORDEDOR.Utilities;
using DORDEDOR.Views;

namespace DORDEDOR.Services;

/// <summary>
/// In-app operator notices.
///
/// Fetches the small public bulletin and shows any notice the operator has
/// published that this install hasn't seen, as a one-time dialog.
/// <b>Nothing on the device changes</b> and every step is inert if the fetch
/// fails or the JSON is malformed, so the worst case is "a notice didn't show
/// this session".
///
/// <para>
/// <b>Operator workflow:</b> append an entry to <c>notices.json</c> with a
/// fresh, unique <c>id</c>. Each install remembers which ids it has shown
/// (under <c>notice.seen.{id}</c> in the preferences), so a notice is
/// shown <b>exactly once per device per id</b>. To show a different notice
/// later, just use a new id — existing ones never re-fire.
/// </para>
///
/// <para>
/// Schema (all except <c>id</c> optional; unknown top-level and per-notice
/// keys are ignored):
/// <code>
/// {
///   "notices": [
///     {
///       "id":          "2026-02-oldclient-reinstall",   // REQUIRED, unique, never reused
///       "title":       "Action needed: update your app",
///       "body":        "Older DORDEDOR app versions can't connect to our servers now. Please reinstall…",
///       "url":         "https://…",                     // optional https:// — the primary button
///       "urlLabel":    "Get the latest",               // optional button label, default "Learn more"
///       "dismissible": true                           // reserved; current dialogs are always dismissible
///     }
///   ]
/// }
/// </code>
/// A notice with no <c>url</c> renders with only the dismiss button. A missing
/// <c>id</c> skips that entry (nothing to key "already seen" on). With no
/// <c>notices</c> array — or an empty one — this is a complete no-op.
/// </para>
/// </summary>
public static class NoticesService
{
    private static readonly string NoticesUrl = BackendUrl.Resolve("https://notices.example/dordedor/notices.json");
    // Preference keys are single-flag writes (set "1").
    // Presence of the key == "already shown on this device for this id".
    private static string SeenKey(string id) => "notice.seen." + id;

    // No credentials — a private client, so a stuck notices fetch can't
    // affect any other request.
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Fetch notices, show any unseen one as a dialog, then remember it so
    /// it never shows again. Fire-and-forget from app startup; <b>never
    /// throws</b> — every failure path degrades to "nothing shown this
    /// session".
    /// </summary>
    public static async Task CheckAsync()
    {
        try
        {
            // Throws on HTTP errors and on invalid JSON; both end in the catch below.
            var doc = await Http.GetFromJsonAsync<JsonElement>(NoticesUrl);

            // Malformed / missing "notices" key → treat exactly like an
            // empty array: no dialog, no error, retried next launch.
            if (!doc.TryGetProperty("notices", out var notices)
                || notices.ValueKind != JsonValueKind.Array)
                return;

            // Collect every unshown entry first so all of this fetch's new
            // notices reach the UI as ONE dispatched batch.
            var pending = new List<(string id, string title, string body,
                                    string? url, string? urlLabel)>();
            foreach (var item in notices.EnumerateArray())
            {
                var id = Str(item, "id");
                if (string.IsNullOrEmpty(id)) continue;                       // no key → can't "already seen"
                // Ids are compared exactly as given; two ids differing only in case are different
                // notices.
                if (Preferences.Get(SeenKey(id)) == "1") continue;            // already shown on this device

                var title = Str(item, "title") ?? "";
                var body = Str(item, "body") ?? "";
                // A notice with only a title or only a body still shows; only one missing both is
                // skipped.
                if (title.Length == 0 && body.Length == 0) continue;          // nothing to render

                pending.Add((id, title, body, Str(item, "url"), Str(item, "urlLabel")));
            }
            if (pending.Count == 0) return;

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // No dispatcher means nothing is marked seen, so these notices are retried on a later
            // launch.
            if (dispatcher is null) return;                                   // headless / no UI

            // Show on the UI thread.
            dispatcher.BeginInvoke(() =>
            {
                // Shown one after another in file order inside a single dispatched callback.
                foreach (var n in pending)
                    ShowNotice(n);
            });
        }
        catch
        {
            // Not found / network down / malformed JSON → nothing shown;
            // retry next launch.
        }
    }

    private static void ShowNotice(
        (string id, string title, string body, string? url, string? urlLabel) notice)
    {
        // A small dismissible modal. Each notice is marked seen only as the
        // user dismisses it, so any notice not yet dismissed simply shows
        // once more next launch.
        var hasAction = !string.IsNullOrEmpty(notice.url);
        string? primaryText = hasAction
            ? (string.IsNullOrEmpty(notice.urlLabel) ? "Learn more" : notice.urlLabel)
            : null;

        try
        {
            NoticeDialog.Show(notice.title, notice.body, primaryText, "Dismiss",
                clickedPrimary =>
                {
                    // Marked seen on either button, so choosing the action also counts as
                    // dismissing.
                    Preferences.Set(SeenKey(notice.id), "1");                 // once per device, forever
                    if (clickedPrimary && hasAction) OpenUrl(notice.url!);    // hand off to the browser
                }, false);
        }
        catch (Exception ex)
        {
            // No modal could be shown. Record and skip — the notice stays
            // unseen and simply reappears next launch.
            StartupDiagnostics.Trace($"[NoticesService] dialog show failed: {ex.Message}");
        }
    }

    private static string? Str(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        // Only JSON strings count; a numeric id or title is treated as absent.
        return v.GetString();
    }

    /// <summary>https:// only, so a malformed or non-https url can't launch
    /// anything but a plain web page.</summary>
    private static void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps) return;
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = uri.ToString(),
                UseShellExecute = true,   // hand the URL to the default browser
            });
        }
        catch { /* nothing to show without a browser handoff */ }
    }
}

using System.Diagnostics;
using System.Windows;
using DORDEDOR.Views;

namespace DORDEDOR.Services;

public sealed partial class UpdateChecker
{
    /// <summary>
    /// Checks the feed against this build. A newer release opens the update dialog, whose
    /// Download opens the release's https link in the browser. Silent checks (launch, daily) say
    /// nothing else; the tray's check also reports "up to date" or the error. Never throws.
    /// </summary>
    public async Task CheckAsync(bool silent)
    {
        var current = typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0);
        try
        {
            var release = await FetchNewerAsync(current);
            if (release is { } r)
                OnUiThread(() => Offer(r.Version, r.Notes, r.Url));
            else if (!silent)
                OnUiThread(() => NoticeDialog.Show("You're up to date", $"DORDEDOR {current} is the latest version."));
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[UpdateChecker] check failed: {ex.Message}");
            if (!silent)
                OnUiThread(() => NoticeDialog.Show("Couldn't check for updates", ex.Message));
        }
    }

    private static void Offer(string version, string notes, string url)
    {
        var dialog = new UpdateAvailableDialog(version, notes);
        dialog.ShowDialog();
        // Only an https link is opened: the feed's url goes straight to the shell.
        if (!dialog.DownloadRequested
            || !Uri.TryCreate(url, UriKind.Absolute, out var link) || link.Scheme != Uri.UriSchemeHttps)
            return;
        try { Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Console.Error.WriteLine($"[UpdateChecker] opening the download failed: {ex.Message}"); }
    }

    private static void OnUiThread(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);
}

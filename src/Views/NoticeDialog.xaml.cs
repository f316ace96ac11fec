/*
 * Shows topmost, modeless notice windows one at a time. Show presents a dialog at once when none
 * is open and otherwise queues it in Waiting. The static _current and Waiting are shared by every
 * dialog. When the open dialog closes, it passes to its callback whether the primary button was
 * pressed. It then presents the next queued dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DORDEDOR.Views;

public partial class NoticeDialog : Window
{
    /// <summary>
    /// Holds the dialog on screen. While it is non-null, new dialogs wait in the queue.
    /// </summary>
    private static NoticeDialog? _current;
    private static readonly Queue<NoticeDialog> Waiting = new();

    private readonly Action<bool>? _onResult;
    private bool _primaryClicked;
    private bool _reported;

    private NoticeDialog(string title, string body, string primaryText, string secondaryText,
        Action<bool>? onResult, bool branded)
    {
        InitializeComponent();
        _onResult = onResult;
        TitleText.Text = title;
        BodyText.Text = body;
        SecondaryText.Text = secondaryText;
        if (branded)
        {
            Wordmark.Visibility = System.Windows.Visibility.Visible;
            TitleText.TextAlignment = System.Windows.TextAlignment.Center;
            BodyText.TextAlignment = System.Windows.TextAlignment.Center;
            BodyText.FontSize = 13;
        }
        if (string.IsNullOrEmpty(primaryText))
        {
            PrimaryBtn.Visibility = System.Windows.Visibility.Collapsed;
        }
        else
        {
            PrimaryText.Text = primaryText;
        }
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        // _current is cleared before ShowWaiting runs. Otherwise ShowWaiting would see the closing
        // dialog as still open, return early, and leave the queue stuck.
        Closed += (_, _) =>
        {
            if (ReferenceEquals(_current, this)) _current = null;
            Report();
            ShowWaiting();
        };
    }

    /// <summary>
    /// The window is built here even when it is queued, so a queued notice later shows with the
    /// texts it was given now.
    /// </summary>
    public static void Show(string title, string body, string primaryText, string secondaryText,
        Action<bool>? onResult = null, bool branded = false)
    {
        var dialog = new NoticeDialog(title, body, primaryText, secondaryText, onResult, branded);
        if (_current != null)
        {
            Waiting.Enqueue(dialog);
            return;
        }
        Present(dialog);
    }

    /// <summary>A notice with only a dismiss button.</summary>
    public static void Show(string title, string detail) => Show(title, detail, "", "OK");

    private static void Present(NoticeDialog dialog)
    {
        dialog.Show();
        dialog.Activate();
        // _current is set only after Show succeeds. If Show throws, the ShowWaiting loop moves on
        // to the next queued dialog.
        _current = dialog;
    }

    private static void ShowWaiting()
    {
        if (_current != null) return;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no dispatcher, or one shutting down, the queued dialogs are dropped unshown. Their
        // windows never close, so their callbacks never run.
        if (dispatcher == null || dispatcher.HasShutdownStarted)
        {
            Waiting.Clear();
            return;
        }
        while (Waiting.TryDequeue(out var next))
        {
            try { Present(next); break; }
            catch (Exception ex) { Utilities.StartupDiagnostics.Trace($"[NoticeDialog] queued show failed: {ex.Message}"); }
        }
    }

    private void Report()
    {
        // The flag limits the callback to one call. Closing from the title bar leaves
        // _primaryClicked false, so it reports false.
        if (_reported) return;
        _reported = true;
        _onResult?.Invoke(_primaryClicked);
    }

    private void Primary_Click(object sender, System.Windows.RoutedEventArgs e) { _primaryClicked = true; Close(); }

    private void Secondary_Click(object sender, System.Windows.RoutedEventArgs e) { _primaryClicked = false; Close(); }
}

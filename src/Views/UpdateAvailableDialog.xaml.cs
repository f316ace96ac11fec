/*
 * Shows the update version in the header, reveals the notes only when they have text, and records
 * in DownloadRequested whether the user chose to download before the window closes.
 */
using System.Windows;

namespace DORDEDOR.Views;

public partial class UpdateAvailableDialog : Window
{
    /// <summary>True when the user asked to download; false for "Later".</summary>
    public bool DownloadRequested { get; private set; }

    public UpdateAvailableDialog(string version, string notes)
    {
        InitializeComponent();
        HeaderText.Text = $"DORDEDOR {version} is available";
        if (!string.IsNullOrWhiteSpace(notes))
        {
            NotesText.Text = notes;
            NotesText.Visibility = Visibility.Visible;
        }
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        // Set before Close so that a caller reading the flag after the window closes sees true;
        // Later leaves it false.
        DownloadRequested = true;
        Close();
    }

    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}

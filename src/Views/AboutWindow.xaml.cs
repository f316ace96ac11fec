/*
 * Code-behind for a WPF about window that fills its text lines when built, opens the site through
 * the shell on one click and closes on another.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace DORDEDOR.Views
{
    /// <summary>
    /// Small "About" popup. Shows the version, a copyright line and a link to the website.
    /// </summary>
    public partial class AboutWindow : Window
    {
        private const string SiteUrl = "https://vendor.example";

        public AboutWindow()
        {
            InitializeComponent();

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // A missing version prints "Version ..", since null interpolates as empty.
            VersionLine.Text = $"Version {version?.Major}.{version?.Minor}.{version?.Build}";
            CopyrightLine.Text = "© 2026 Example Studio";
        }

        private void OpenSite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Shell execution hands the URL to its registered handler instead of running it as
                // a program.
                Process.Start(new ProcessStartInfo { FileName = SiteUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the window stays open and shows nothing.
                Console.Error.WriteLine($"[AboutWindow] could not open {SiteUrl}: {ex.Message}");
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e) => Close();
    }
}

/*
 * Collects a feedback message and submits it through CloudFunctions.SendFeedbackAsync, with the
 * system mail handler as an alternative. Sending checks the trimmed text, clears earlier status,
 * and disables the button while awaiting. Success locks the form; failure shows the exception
 * message and re-enables sending.
 */
using System;
using System.Windows;
using System.Diagnostics;
using DORDEDOR.Services;

namespace DORDEDOR.Views;

public partial class FeedbackWindow : Window
{
    public FeedbackWindow()
    {
        InitializeComponent();
    }

    private void EmailSupport_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the OS hand the mailto URI to the default mail handler instead
            // of running it as an executable.
            var psi = new ProcessStartInfo("mailto:support@feedback-desk.example") { UseShellExecute = true };
            Process.Start(psi);
        }
        catch (Exception ex)
        {
            ErrorText.Text = "Couldn't open email client: " + ex.Message;
            ErrorText.Visibility = Visibility.Visible;
        }
    }

    private async void Send_Click(object s, RoutedEventArgs e)
    {
        string message = MessageTextBox.Text?.Trim();
        // After trimming, whitespace-only input counts as empty, and the ?. keeps a null Text from
        // throwing.
        if (string.IsNullOrEmpty(message))
        {
            ErrorText.Text = "Please enter a message.";
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        ErrorText.Visibility = Visibility.Collapsed;
        SuccessText.Visibility = Visibility.Collapsed;
        // Disabling during the await stops a second click from sending the message twice.
        SendBtn.IsEnabled = false;

        try
        {
            await CloudFunctions.SendFeedbackAsync(message);
            SuccessText.Visibility = Visibility.Visible;
            // After success the box and button are locked, so each window sends at most once.
            MessageTextBox.IsEnabled = false;
            SendBtn.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ErrorText.Text = ex.Message;
            ErrorText.Visibility = Visibility.Visible;
            SendBtn.IsEnabled = true;
        }
    }

    private void Cancel_Click(object s, RoutedEventArgs e)
    {
        Close();
    }
}

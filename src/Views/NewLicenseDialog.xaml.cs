/*
 * Code-behind of the license dialog. The Activate handler sends the typed key to a new
 * KeyAuthService and closes the dialog with the result "license_activated" on success. Otherwise
 * it shows the server's message or the exception's message and turns the button back on for
 * another try.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;
using YouTubeDownloader.Services;

namespace YouTubeDownloader.Views
{
    public partial class NewLicenseDialog : UserControl
    {
        public NewLicenseDialog()
        {
            InitializeComponent();
        }

        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            string key = LicenseKeyBox.Text.Trim();
            // A blank key is rejected here without contacting the server.
            if (string.IsNullOrEmpty(key))
            {
                MessageText.Text = "Please enter a license key.";
                return;
            }

            // Turned off while the request runs, so a second click cannot start another
            // activation.
            ActivateButton.IsEnabled = false;
            MessageText.Text = "Checking license...";
            try
            {
                using var keyAuthService = new KeyAuthService();
                var (success, message) = await keyAuthService.ActivateLicenseAsync(key);
                if (success)
                {
                    // Whoever awaits DialogHost.Show for this dialog receives "license_activated".
                    // The early return skips turning the button back on, because the dialog is
                    // closing.
                    DialogHost.CloseDialogCommand.Execute("license_activated", this);
                    return;
                }
                MessageText.Text = message;
            }
            catch (Exception ex)
            {
                MessageText.Text = $"License check failed: {ex.Message}";
            }
            ActivateButton.IsEnabled = true;
        }
    }
}

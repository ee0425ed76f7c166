/*
 * Collects an activation code for this machine. On load it fills the machine-id box from
 * MachineIdService and the code box with any code ActivationService has stored. On activation it
 * passes the trimmed code to ActivationService.TryActivate. Success closes the window with
 * DialogResult true; on failure the returned message goes to StatusText and the window stays open.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Zensalix.Services;

namespace Zensalix.Views
{
    public partial class ActivationWindow : Window
    {
        public ActivationWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            MachineIdBox.Text = MachineIdService.GetMachineId();
            ActivationCodeBox.Text = ActivationService.GetStoredCode();
        }

        private void OpenTelvoroWebsite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute makes the address open through the shell's default handler
                // instead of being run as an executable; any failure only sets a status message.
                Process.Start(new ProcessStartInfo("https://www.vendor-site.example") { UseShellExecute = true });
            }
            catch
            {
                StatusText.Text = "تعذّر فتح موقع حصة.";
            }
        }

        private void CopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(MachineIdBox.Text ?? string.Empty);
                StatusText.Text = "تم نسخ رقم الحاسوب.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "تعذّر النسخ: " + ex.Message;
            }
        }

        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            // Null or whitespace-only input trims to empty and is rejected before any activation
            // attempt.
            string code = ActivationCodeBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(code))
            {
                StatusText.Text = "أدخل رمز التفعيل.";
                return;
            }

            bool ok = ActivationService.TryActivate(code, "alpha", out string msg);
            if (!ok)
            {
                StatusText.Text = msg;
                return;
            }

            DialogResult = true;
            Close();
        }
    }
}

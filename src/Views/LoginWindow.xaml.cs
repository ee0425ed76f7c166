/*
 * Guards entry behind one password read from AppSettingsService. TryLogin runs from the button or
 * the Return key and compares the entered text with the stored password. A match closes the window
 * with DialogResult true; otherwise it warns, clears the box and refocuses it. On load a hint is
 * shown when the stored password equals the literal default or when reading it throws. If the
 * forgot-password dialog reports a reset, the hint is hidden and the box cleared.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Zensalix.Services;
using Zensalix.Windows;

namespace Zensalix.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                bool isDefault = string.Equals(AppSettingsService.GetLoginPassword(), "1234", StringComparison.Ordinal);
                DefaultPasswordHint.Visibility = isDefault ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                DefaultPasswordHint.Visibility = Visibility.Visible;
            }
            PasswordBox.Focus();
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            TryLogin();
        }

        private void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Handled is set so this Return press is not processed further after the login
                // attempt.
                e.Handled = true;
                TryLogin();
            }
        }

        private void ForgotPasswordLink_Click(object sender, RoutedEventArgs e)
        {
            ForgotPasswordDialog dialog = new ForgotPasswordDialog
            {
                Owner = this
            };

            bool? accepted = dialog.ShowDialog();
            if (accepted == true && dialog.PasswordWasReset)
            {
                DefaultPasswordHint.Visibility = Visibility.Collapsed;
                ZensalixDialog.Show(
                    "تم تعيين كلمة مرور جديدة للبرنامج. يمكنك الدخول الآن.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                PasswordBox.Password = string.Empty;
                PasswordBox.Focus();
            }
        }

        private void TryLogin()
        {
            // GetEnteredPassword turns a null or failing read into an empty string, so the
            // comparison never receives null from the box.
            if (GetEnteredPassword() == AppSettingsService.GetLoginPassword())
            {
                DialogResult = true;
                Close();
                return;
            }

            ZensalixDialog.Show("كلمة المرور غير صحيحة", "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            PasswordBox.Password = string.Empty;
            PasswordBox.Focus();
        }

        private string GetEnteredPassword()
        {
            try
            {
                return PasswordBox.Password ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}

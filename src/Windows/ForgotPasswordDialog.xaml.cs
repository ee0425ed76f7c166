/*
 * Runs a two-step password reset. First it checks the entered email and password against the
 * website account by calling TelvoroWebsiteService.RecoverLocalPassword on a background thread.
 * Only after that succeeds does it swap panels and let the user choose a new local login password,
 * which AppSettingsService.SetLoginPassword stores. The _verified flag decides what the primary
 * button and the Enter keys do. Callers read PasswordWasReset after the modal dialog closes.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Windows
{
    /// <summary>
    /// «نسيت كلمة السر؟» — التحقق من حساب موقع حصة أولاً، ثم تعيين كلمة سر جديدة للبرنامج.
    /// </summary>
    public partial class ForgotPasswordDialog : Window
    {
        /// <summary>
        /// Set only after a successful check and never cleared, so once true the dialog stays in
        /// the reset step.
        /// </summary>
        private bool _verified;

        /// <summary>
        /// True only after SaveNewPassword stores a password. Cancel and Escape leave it false.
        /// </summary>
        public bool PasswordWasReset { get; private set; }

        public ForgotPasswordDialog()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Prefills the email from saved settings, trimmed. A blank or whitespace-only saved
            // email leaves the box as it is.
            var saved = TelvoroWebsiteService.LoadSettings();
            if (!string.IsNullOrWhiteSpace(saved.Email))
            {
                EmailBox.Text = saved.Email.Trim();
            }

            EmailBox.Focus();
        }

        /// <summary>
        /// Also invoked directly from WebsitePasswordBox_KeyDown, so the Enter key and the button
        /// follow the same path.
        /// </summary>
        private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            if (!_verified)
            {
                await VerifyWebsiteAccountAsync();
                return;
            }

            SaveNewPassword();
        }

        private async Task VerifyWebsiteAccountAsync()
        {
            HideVerifyError();

            // Built fresh on every attempt with a fixed base address. A null email box reads as
            // empty.
            var settings = new TelvoroWebsiteSettings
            {
                ApiBaseUrl = "https://timetable.example",
                Email = (EmailBox.Text ?? "").Trim(),
                Password = GetWebsitePassword()
            };

            // Only requires an '@' that is not the first character: "a@b" passes, while "@b" and
            // "ab" fail. Nothing after the '@' is checked.
            if (settings.Email.Length == 0 || settings.Email.IndexOf('@') <= 0)
            {
                ShowVerifyError("أدخل بريداً إلكترونياً صالحاً.");
                EmailBox.Focus();
                return;
            }

            // Only an empty password is rejected here. A whitespace-only password still goes to
            // the service.
            if (string.IsNullOrEmpty(settings.Password))
            {
                ShowVerifyError("أدخل كلمة سر الموقع.");
                WebsitePasswordBox.Focus();
                return;
            }

            // Disables the button and both inputs so a second click or Enter cannot start another
            // check while this one runs.
            SetBusy(true, "جاري التحقق...");
            TelvoroSyncResult result;
            try
            {
                result = await Task.Run(() => TelvoroWebsiteService.RecoverLocalPassword(settings));
            }
            finally
            {
                // Re-enables the inputs even if RecoverLocalPassword throws. Such an exception is
                // not caught here.
                SetBusy(false, "تحقق");
            }

            // A null result and a failed result are treated alike. The service's message is shown
            // when it has one, otherwise a generic message.
            if (result == null || !result.Success)
            {
                ShowVerifyError(result != null && !string.IsNullOrWhiteSpace(result.Message)
                    ? result.Message
                    : "تعذّر التحقق من الحساب.");
                WebsitePasswordBox.Focus();
                return;
            }

            _verified = true;
            // The settings, including the entered password, are handed to SaveSettings only after
            // a successful check.
            TelvoroWebsiteService.SaveSettings(settings);
            VerifyPanel.Visibility = Visibility.Collapsed;
            ResetPanel.Visibility = Visibility.Visible;
            // Runs after the finally block's SetBusy, so this label replaces the one SetBusy set.
            PrimaryButton.Content = "حفظ";
            VerifiedHintText.Text = "تم التحقق من حساب «" + settings.Email + "». اختر كلمة مرور جديدة للبرنامج.";
            NewPasswordBox.Focus();
        }

        private void SaveNewPassword()
        {
            HideResetError();

            var password = NewPasswordBox.Password ?? "";
            var confirm = ConfirmPasswordBox.Password ?? "";

            // Needs at least 4 characters that are not all whitespace: "abc" fails, "ab c" passes.
            if (string.IsNullOrWhiteSpace(password) || password.Length < 4)
            {
                ShowResetError("كلمة المرور الجديدة يجب أن تكون 4 أحرف على الأقل.");
                NewPasswordBox.Focus();
                return;
            }

            // Exact, case-sensitive comparison.
            if (password != confirm)
            {
                ShowResetError("تأكيد كلمة المرور غير متطابق.");
                ConfirmPasswordBox.Focus();
                return;
            }

            AppSettingsService.SetLoginPassword(password);
            PasswordWasReset = true;
            // Setting DialogResult closes the modal dialog.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void WebsitePasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the website password box starts verification only during the first step.
            if (e.Key == Key.Enter && !_verified)
            {
                e.Handled = true;
                PrimaryButton_Click(sender, e);
            }
        }

        private void ConfirmPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the confirm box saves only after verification.
            if (e.Key == Key.Enter && _verified)
            {
                e.Handled = true;
                SaveNewPassword();
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes with a false result in either step. Because this is the window-level
            // preview event, it runs before the focused control sees the key.
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// The caller supplies the label so restoring the button does not depend on the current
        /// step.
        /// </summary>
        private void SetBusy(bool busy, string primaryLabel)
        {
            PrimaryButton.IsEnabled = !busy;
            PrimaryButton.Content = primaryLabel;
            EmailBox.IsEnabled = !busy;
            WebsitePasswordBox.IsEnabled = !busy;
        }

        /// <summary>
        /// Any exception while reading the box becomes an empty string, which then triggers the
        /// "enter password" message.
        /// </summary>
        private string GetWebsitePassword()
        {
            try
            {
                return WebsitePasswordBox.Password ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Each Show/Hide pair drives one error text block: the first for the verification step,
        /// the second for the reset step.
        /// </summary>
        private void ShowVerifyError(string message)
        {
            VerifyErrorText.Text = message;
            VerifyErrorText.Visibility = Visibility.Visible;
        }

        private void HideVerifyError()
        {
            VerifyErrorText.Visibility = Visibility.Collapsed;
            VerifyErrorText.Text = string.Empty;
        }

        private void ShowResetError(string message)
        {
            ResetErrorText.Text = message;
            ResetErrorText.Visibility = Visibility.Visible;
        }

        private void HideResetError()
        {
            ResetErrorText.Visibility = Visibility.Collapsed;
            ResetErrorText.Text = string.Empty;
        }
    }
}

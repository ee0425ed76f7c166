/*
 * Lets the user edit teachers' email and phone numbers in a grid, save them, and ask the linked
 * website to sync all data and mail each teacher their timetable. Each visit reloads the teachers
 * and shows whether the website link is configured. Sending passes a chain of checks (busy flag,
 * activation, plus edition, saved edits, configured link, at least one email, user confirmation)
 * before the work runs on a background task. Progress messages return to the UI thread to update
 * the status line and log. The _busy flag is shared by navigation and sending, so the list is not
 * reloaded while a send is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;

namespace Zensalix.Pages
{
    public partial class MailPage : PageBase
    {
        public override string PageTitle => "إرسال بالبريد";
        public override string PageSubtitle => "مزامنة مع موقع حصة ثم إرسال جداول الأساتذة عبر الموقع";

        private bool _busy;
        /// <summary>
        /// This list is bound to the grid, so edits in the grid change these Teacher objects
        /// directly, and those objects are what gets saved.
        /// </summary>
        private List<Teacher> _teachers = new List<Teacher>();

        public MailPage()
        {
            InitializeComponent();
        }

        public override void OnNavigatedTo()
        {
            // A send in progress is still using _teachers, so reloading now would swap the grid's
            // list mid-operation.
            if (_busy)
            {
                return;
            }

            _teachers = SchoolDataService.LoadTeachers();
            // Clearing ItemsSource first makes the grid rebuild its rows from the freshly loaded
            // list.
            ContactsGrid.ItemsSource = null;
            ContactsGrid.ItemsSource = _teachers;
            UpdateContactsStats();
            RefreshWebsiteLinkStatus();
        }

        private void RefreshWebsiteLinkStatus()
        {
            // Settings are reloaded on every call so changes made on the settings page show up on
            // return; Send_Click also calls this after each attempt.
            var settings = TelvoroWebsiteService.LoadSettings();
            if (settings.IsConfigured())
            {
                WebsiteLinkStatusText.Text =
                    $"الربط بالموقع جاهز («{settings.Email}»). عند الإرسال ستتم المزامنة ثم طلب إرسال البريد من الموقع.";
                WebsiteStatusChip.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(240, 253, 250));
                WebsiteStatusChip.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(153, 246, 228));
                WebsiteLinkStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(15, 118, 110));
                StatusText.Text = "جاهز للمزامنة والإرسال عبر الموقع.";
            }
            else
            {
                WebsiteLinkStatusText.Text = "لم يُضبط الربط بالموقع بعد. افتح الإعدادات ← الربط مع موقع حصة وأدخل البريد وكلمة السر.";
                WebsiteStatusChip.Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 247, 237));
                WebsiteStatusChip.BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(253, 186, 116));
                WebsiteLinkStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(154, 52, 18));
                StatusText.Text = "أكمل إعدادات الموقع قبل الإرسال.";
            }
        }

        private void SaveContacts_Click(object sender, RoutedEventArgs e)
        {
            // Cell then row: a value still being typed is pushed into its Teacher before the trim
            // and save below; otherwise the last edit would be lost.
            ContactsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ContactsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            foreach (var t in _teachers)
            {
                t.Email = (t.Email ?? "").Trim();
                t.Phone = (t.Phone ?? "").Trim();
            }

            SchoolDataService.SaveTeachers(_teachers);
            UpdateContactsStats();
            ZensalixDialog.Show(
                "تم حفظ البريد وأرقام الهاتف للأساتذة.",
                "حصة",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void OpenSettings_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow gives null when the page is not hosted, and the pattern match then skips
            // navigation, as it does for any host other than MainWindow.
            if (Window.GetWindow(this) is MainWindow main)
            {
                main.Navigate("Settings");
            }
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            // The callback offered to EnsureActivated opens the settings page; sending continues
            // only when EnsureActivated returns true.
            if (!ActivationService.EnsureActivated("إرسال الجداول عبر البريد", () =>
                {
                    if (Window.GetWindow(this) is MainWindow main)
                    {
                        main.Navigate("Settings");
                    }
                    return true;
                }))
            {
                return;
            }

            if (!ActivationService.HasPlusFeatures())
            {
                ZensalixDialog.Show(
                    $"إرسال الجداول عبر الموقع متوفر في النسخة ألفا + بلوس أو بيتا + بلوس فقط.{Environment.NewLine}فعّل إحدى هاتين النسختين من الإعدادات.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // Edits are committed, trimmed and saved before the link is checked, so contacts
            // persist even if sending stops at a later check.
            ContactsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            ContactsGrid.CommitEdit(DataGridEditingUnit.Row, true);

            foreach (var t in _teachers)
            {
                t.Email = (t.Email ?? "").Trim();
                t.Phone = (t.Phone ?? "").Trim();
            }

            SchoolDataService.SaveTeachers(_teachers);
            UpdateContactsStats();

            var website = TelvoroWebsiteService.LoadSettings();
            if (!website.IsConfigured())
            {
                ZensalixDialog.Show(
                    "أكمل إعدادات الربط بالموقع أولاً من صفحة الإعدادات.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // This counts non-blank emails after trimming. For example, 10 teachers with 7 emails
            // gives 7 in the confirmation text, and 0 stops here.
            var emailCount = _teachers.Count(t => !string.IsNullOrWhiteSpace(t.Email));
            if (emailCount == 0)
            {
                ZensalixDialog.Show(
                    "لا يوجد أساتذة لديهم بريد إلكتروني.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var confirm = ZensalixDialog.Show(
                $"سيتم:\n1) مزامنة كل المعلومات مع الموقع\n2) طلب الموقع إرسال البريد لـ {emailCount} أستاذ\n\nالمتابعة؟",
                "حصة",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // From here on, every path reaches the finally block, which clears the busy state.
            SetBusy(true);
            LogBox.Text = "";
            StatusText.Text = "جاري المزامنة ثم طلب الإرسال من الموقع...";

            // Progress<string> is created on the UI thread, so this callback runs there even
            // though Report is called from the worker. Every message updates the status line, but
            // only non-blank ones are added to the log.
            var progress = new Progress<string>(msg =>
            {
                StatusText.Text = msg;
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    LogBox.Text += msg + Environment.NewLine;
                }
            });

            try
            {
                // Task.Run keeps the sync and mail request off the UI thread. The lambda adapts
                // the progress reporter to the callback shape the service expects.
                var result = await Task.Run(() =>
                    TelvoroWebsiteService.SyncAndSendTeachersMail(
                        website,
                        "",
                        "",
                        msg => ((IProgress<string>)progress).Report(msg)));

                // A null message becomes empty. On success, counts are added only when positive:
                // SentCount 5 with SkippedCount 0 adds only the sent line.
                var summary = result.Message ?? "";
                if (result.Success)
                {
                    if (result.SentCount > 0)
                    {
                        summary += Environment.NewLine + "أُرسل: " + result.SentCount;
                    }
                    if (result.SkippedCount > 0)
                    {
                        summary += Environment.NewLine + "تم التخطي: " + result.SkippedCount;
                    }
                    if (result.TeachersCount > 0)
                    {
                        summary += Environment.NewLine + "أساتذة متزامنون: " + result.TeachersCount;
                    }
                    if (result.TimetableCellsCount > 0)
                    {
                        summary += Environment.NewLine + "خلايا الجدول: " + result.TimetableCellsCount;
                    }
                }

                LogBox.Text += summary;
                StatusText.Text = result.Success
                    ? "اكتملت المزامنة وطلب الإرسال من الموقع."
                    : "تعذّرت العملية.";

                ZensalixDialog.Show(
                    summary,
                    "حصة",
                    MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                StatusText.Text = "خطأ أثناء العملية.";
                // The log is replaced, not appended to, so earlier progress lines are cleared and
                // only the exception text remains.
                LogBox.Text = ex.Message;
                ZensalixDialog.Show(
                    "تعذّر الإرسال عبر الموقع: " + ex.Message,
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                SetBusy(false);
                // RefreshWebsiteLinkStatus also rewrites StatusText, so the outcome text set above
                // is replaced by the readiness text; the result stays in the log and the dialog.
                RefreshWebsiteLinkStatus();
            }
        }

        /// <summary>
        /// The grid and both buttons are disabled together, so contacts cannot change and Send
        /// cannot be clicked again while a request runs.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            SendButton.IsEnabled = !busy;
            OpenSettingsButton.IsEnabled = !busy;
            ContactsGrid.IsEnabled = !busy;
        }

        private void UpdateContactsStats()
        {
            var withEmail = _teachers.Count(t => !string.IsNullOrWhiteSpace(t.Email));
            var withPhone = _teachers.Count(t => !string.IsNullOrWhiteSpace(t.Phone));
            // Totals use the same non-blank rule as Send_Click, so the email figure here matches
            // the count in the confirmation.
            ContactsStatsText.Text = _teachers.Count + " أستاذ  •  " + withEmail + " ببريد إلكتروني  •  " + withPhone + " برقم هاتف";
        }
    }
}

/*
 * Shows the home screen: an institution header, a live date and clock, shortcut and website links,
 * and a check for a newer release. Loading the page starts the fade-in, the clock and the update
 * check. Navigating back to the page refreshes the header and repeats those steps, and each step
 * has its own guard so a repeat adds nothing. The update check runs on a worker thread and then
 * shows a banner on the UI thread, plus a Yes/No prompt once per process that can lead to the
 * update settings page.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;

namespace Zensalix.Pages
{
    public partial class HomePage : PageBase
    {
        /// <summary>
        /// Per instance: the fade runs only the first time this page object is shown.
        /// </summary>
        private bool _introPlayed;
        private DispatcherTimer? _clockTimer;
        /// <summary>
        /// Static, so these hold for the whole process: a new HomePage instance will not check
        /// again or prompt again.
        /// </summary>
        private static bool _startupUpdateChecked;
        private static bool _startupUpdatePromptShown;

        public override string PageTitle => "الصفحة الرئيسية";
        public override string PageSubtitle => string.Empty;

        public HomePage()
        {
            InitializeComponent();
            // Loaded can fire after OnNavigatedTo on the first visit, so both paths start the same
            // three steps; the guard inside each makes the second call do nothing extra.
            Loaded += (_, _) =>
            {
                PlayIntro();
                StartClock();
                BeginStartupUpdateCheck();
            };
            // Stopping on unload keeps the timer from ticking for a page that is off screen;
            // StartClock builds a new timer when the page loads again.
            Unloaded += (_, _) => StopClock();
        }

        public override void OnNavigatedTo()
        {
            RefreshHeader();
            RefreshClock();
            if (IsLoaded)
            {
                PlayIntro();
                StartClock();
                BeginStartupUpdateCheck();
            }
        }

        private void RefreshHeader()
        {
            var inst = InstitutionService.Load();
            // Example: Name "X" with a blank Wilaya gives "X", and with Wilaya "Y" gives "X — Y";
            // a blank Name falls back to the product description.
            InstitutionLine.Text = string.IsNullOrWhiteSpace(inst.Name)
                ? SchoolCycleService.Current.ProductDescription
                : inst.Name + (string.IsNullOrWhiteSpace(inst.Wilaya) ? string.Empty : " — " + inst.Wilaya);

            VersionText.Text = AppVersionService.GetDisplayVersion() + " — " + SchoolCycleService.Current.LabelPlural;
            WebsiteText.Text = "WWW.school-timetable.example";
        }

        private void RefreshClock()
        {
            var now = DateTime.Now;
            // GetCultureInfo throws if the culture is not available on the machine, so the catch
            // falls back to a numeric date that needs no culture.
            try
            {
                var culture = System.Globalization.CultureInfo.GetCultureInfo("ar-DZ");
                DateText.Text = now.ToString("dddd، d MMMM yyyy", culture);
            }
            catch
            {
                DateText.Text = now.ToString("yyyy/MM/dd");
            }

            TimeText.Text = now.ToString("HH:mm:ss");
        }

        private void StartClock()
        {
            // Returns early if a timer already exists, so repeated calls from Loaded and
            // OnNavigatedTo never stack timers.
            if (_clockTimer != null)
                return;

            _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _clockTimer.Tick += (_, _) => RefreshClock();
            _clockTimer.Start();
            // Fills the text at once instead of leaving it stale until the first tick a second
            // later.
            RefreshClock();
        }

        private void StopClock()
        {
            if (_clockTimer == null)
                return;

            _clockTimer.Stop();
            // Clearing the field lets a later StartClock create a fresh timer.
            _clockTimer = null;
        }

        private void PlayIntro()
        {
            // Later visits only make sure the page is fully visible, with no fade.
            if (_introPlayed)
            {
                Opacity = 1;
                return;
            }

            _introPlayed = true;
            var anim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            BeginAnimation(OpacityProperty, anim);
        }

        private void BeginStartupUpdateCheck()
        {
            if (_startupUpdateChecked)
                return;

            // The flag is set before the check starts, so a failed or slow check is never retried
            // in this process.
            _startupUpdateChecked = true;
            // Fire and forget: the task is discarded, and CheckStartupUpdateAsync catches its own
            // failures.
            _ = CheckStartupUpdateAsync();
        }

        private async System.Threading.Tasks.Task CheckStartupUpdateAsync()
        {
            TelvoroUpdateCheckResult? result;
            try
            {
                // Runs the check on a thread-pool thread so the UI stays responsive; any exception
                // ends the check silently.
                result = await System.Threading.Tasks.Task.Run(TelvoroWebsiteService.CheckForUpdate);
            }
            catch
            {
                return;
            }

            if (result == null || !result.Success)
                return;

            // An update counts if the service reports one, or if LatestVersion compares greater
            // than CurrentVersion, e.g. latest 2.1 against current 2.0 gives a positive
            // comparison.
            bool hasUpdate = result.UpdateAvailable ||
                (!string.IsNullOrWhiteSpace(result.LatestVersion) &&
                 AppVersionService.CompareVersions(result.LatestVersion!, result.CurrentVersion) > 0);

            if (!hasUpdate)
                return;

            // ShowAvailableUpdate goes through the page's Dispatcher, which runs it on the UI
            // thread that owns the banner controls.
            await Dispatcher.InvokeAsync(() => ShowAvailableUpdate(result));
        }

        private void ShowAvailableUpdate(TelvoroUpdateCheckResult result)
        {
            var latest = string.IsNullOrWhiteSpace(result.LatestVersion) ? string.Empty : " (" + result.LatestVersion + ")";
            UpdateBannerTitle.Text = "يتوفر تحديث جديد" + latest;
            UpdateBannerText.Text = "يُوصى بتحديث البرنامج. لن تضيع البيانات الموجودة.";
            // The banner appears on every call; only the dialog below is limited to once per
            // process by the static flag.
            UpdateBanner.Visibility = Visibility.Visible;

            if (_startupUpdatePromptShown)
                return;

            _startupUpdatePromptShown = true;

            var answer = ZensalixDialog.Show(
                "يتوفر تحديث جديد. يُوصى بتحديث البرنامج." + Environment.NewLine + Environment.NewLine +
                "لن تضيع البيانات الموجودة." + Environment.NewLine + Environment.NewLine +
                "اضغط «نعم» للانتقال إلى التحديث.",
                "حصة — تحديث متوفر",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (answer == MessageBoxResult.Yes)
                OpenUpdateSettings();
        }

        private void UpdateBanner_Click(object sender, MouseButtonEventArgs e)
        {
            OpenUpdateSettings();
        }

        private void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            // Marks the routed Click as handled so it stops routing further up the element tree.
            e.Handled = true;
            OpenUpdateSettings();
        }

        /// <summary>
        /// Does nothing when the page is not hosted in a MainWindow.
        /// </summary>
        private void OpenUpdateSettings()
        {
            (Window.GetWindow(this) as MainWindow)?.Navigate("SettingsUpdate");
        }

        private void Shortcut_Click(object sender, RoutedEventArgs e)
        {
            // Each shortcut stores its target page key in Tag; a sender that is not an element, or
            // a blank or non-string tag, is ignored.
            if (sender is not FrameworkElement el)
                return;
            if (el.Tag is not string tag || string.IsNullOrWhiteSpace(tag))
                return;

            (Window.GetWindow(this) as MainWindow)?.Navigate(tag);
        }

        private void Website_Click(object sender, MouseButtonEventArgs e) => OpenWebsite();

        private static void OpenWebsite()
        {
            try
            {
                // UseShellExecute lets the shell open the address with the default browser instead
                // of trying to start it as a program.
                Process.Start(new ProcessStartInfo("https://www.school-timetable.example") { UseShellExecute = true });
            }
            catch
            {
                ZensalixDialog.Show("تعذّر فتح الموقع.", "حصة", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }
    }
}

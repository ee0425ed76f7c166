/*
 * Hosts the shell: sidebar buttons map string keys to pages that are created lazily once and then
 * cached. Navigate turns alias keys into a page plus a sub-mode and sends the timetable page
 * through ActivationService. It then places the page in PageHost, sets the header texts and
 * highlights the menu. It calls OnNavigatedTo only when the database revision or the file at
 * AppPaths.CurrentFet has changed since that page last loaded. The window also runs an hourly
 * backup on a worker thread and a backup on close. It has a product selector that always snaps
 * back to its first item and a toggle that collapses the header and sidebar.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Zensalix.Pages;
using Zensalix.Services;

namespace Zensalix.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only keys registered here can be opened. Navigate ignores any other key.
        /// </summary>
        private readonly Dictionary<string, Func<PageBase>> _pageFactories = new();
        /// <summary>
        /// Each page is created once and kept, so its state survives leaving and returning.
        /// </summary>
        private readonly Dictionary<string, PageBase> _pages = new();
        /// <summary>
        /// Uses the same keys as the factories. Clicks map a button back to its key, and
        /// highlighting walks this map.
        /// </summary>
        private readonly Dictionary<string, Button> _menuButtons = new();
        /// <summary>
        /// Holds each page's data signature after its last successful OnNavigatedTo. An equal
        /// signature skips the reload.
        /// </summary>
        private readonly Dictionary<string, string> _pageDataSignatures = new();
        private string _activeKey = string.Empty;
        private bool _workspaceFullscreen;
        /// <summary>
        /// Set while code resets the product selection, so the SelectionChanged event that the
        /// reset raises is ignored.
        /// </summary>
        private bool _suppressProductChange;

        public MainWindow()
        {
            // Named elements exist only after InitializeComponent, and both maps must be filled
            // before the first Navigate.
            InitializeComponent();
            ApplySchoolCycleBranding();
            RegisterPageFactories();
            RegisterMenuButtons();
            Navigate("Home");
            StartAutoBackupTimer();
        }

        private void StartAutoBackupTimer()
        {
            // The first tick comes one hour after start. The tick runs on the UI thread, so the
            // backup is handed to the thread pool to keep the window responsive, and its errors
            // are swallowed.
            var t = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
            t.Tick += (_, _) =>
            {
                Task.Run(() =>
                {
                    try { DatabaseBackupService.RunAutoBackupIfDue(); }
                    catch { }
                });
            };
            t.Start();
        }

        private void ApplySchoolCycleBranding()
        {
            var info = SchoolCycleService.Current;
            Title = info.WindowTitle;
            // The named element is checked for null before use.
            if (SchoolPhaseText != null)
                SchoolPhaseText.Text = info.PhaseLabel;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Runs synchronously before the base handler, even when the close is later cancelled.
            DatabaseBackupService.RunBackupOnExitIfNeeded();
            base.OnClosing(e);
        }

        private void RegisterPageFactories()
        {
            _pageFactories["Home"] = () => new HomePage();
            _pageFactories["Institution"] = () => new InstitutionPage();
            _pageFactories["Curriculum"] = () => new CurriculumPage();
            _pageFactories["Teachers"] = () => new TeachersPage();
            _pageFactories["Assignments"] = () => new AssignmentsPage();
            _pageFactories["Rooms"] = () => new RoomsPage();
            _pageFactories["Schedule"] = () => new SchedulePage();
            _pageFactories["TeacherConstraints"] = () => new TeacherConstraintsPage();
            _pageFactories["ExtraConstraints"] = () => new ExtraConstraintsPage();
            _pageFactories["Timetable"] = () => new TimetablePage();
            _pageFactories["Mail"] = () => new MailPage();
            _pageFactories["About"] = () => new AboutPage();
            _pageFactories["Settings"] = () => new SettingsPage();
        }

        private PageBase? GetOrCreatePage(string key)
        {
            // Unknown keys return null. A factory exception reaches Navigate, and nothing is
            // cached for that key.
            if (_pages.TryGetValue(key, out var existing))
                return existing;
            if (!_pageFactories.TryGetValue(key, out var factory))
                return null;
            var page = factory();
            _pages[key] = page;
            return page;
        }

        private void RegisterMenuButtons()
        {
            _menuButtons["Home"] = MenuHome;
            _menuButtons["Institution"] = MenuInstitution;
            _menuButtons["Curriculum"] = MenuCurriculum;
            _menuButtons["Teachers"] = MenuTeachers;
            _menuButtons["Assignments"] = MenuAssignments;
            _menuButtons["Rooms"] = MenuRooms;
            _menuButtons["Schedule"] = MenuSchedule;
            _menuButtons["TeacherConstraints"] = MenuTeacherConstraints;
            _menuButtons["ExtraConstraints"] = MenuExtraConstraints;
            _menuButtons["Timetable"] = MenuTimetable;
            _menuButtons["Mail"] = MenuMail;
            _menuButtons["About"] = MenuAbout;
            _menuButtons["Settings"] = MenuSettings;
        }

        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            // Finds the key by reference comparison over the menu map. A button missing from the
            // map does nothing.
            if (sender is not Button btn)
                return;
            foreach (var pair in _menuButtons)
            {
                if (ReferenceEquals(pair.Value, btn))
                {
                    Navigate(pair.Key);
                    return;
                }
            }
        }

        private void HighlightMenu(string key)
        {
            // FindResource throws if the brush is missing. Every button gets its key as Tag, and
            // only the matching button gets the active brush.
            var active = (Brush)FindResource("ZensalixSidebarActiveBrush");
            foreach (var pair in _menuButtons)
            {
                pair.Value.Tag = pair.Key;
                pair.Value.Background = pair.Key == key ? active : Brushes.Transparent;
            }
            _activeKey = key;
        }

        public void Navigate(string key)
        {
            // Alias keys open a real page and remember which sub-mode to show. For example,
            // "StudyTimes" opens Schedule and then calls ShowTimesMode.
            bool openGroups = key == "GroupRooms";
            if (openGroups)
                key = "Rooms";

            bool openStudyTimes = key == "StudyTimes";
            if (openStudyTimes)
                key = "Schedule";

            bool openTefwij = key == "Tefwij";
            if (openTefwij)
                key = "Curriculum";

            bool openGroupsPage = key == "Groups";
            if (openGroupsPage)
                key = "Institution";

            bool openSettingsUpdate = key == "SettingsUpdate";
            if (openSettingsUpdate)
                key = "Settings";

            // If access is refused, the callback may already have navigated to Settings. Either
            // way, this call stops without showing the timetable.
            if (key == "Timetable" && !ActivationService.EnsureTimetablePageAccess(() =>
            {
                Navigate("Settings");
                return true;
            }))
                return;

            PageBase? page;
            try
            {
                // Load errors are reported in a dialog, and the current page stays shown.
                page = GetOrCreatePage(key);
            }
            catch (Exception ex)
            {
                ZensalixDialog.Show($"تعذّر تحميل الصفحة «{key}»:\n{ex.Message}", "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (page == null)
                return;

            // Runs on every visit, before the signature check, so the activation state shown is
            // always current.
            if (page is TimetablePage timetablePage)
                timetablePage.RefreshActivationUi();

            PageHost.Content = page;
            PageTitleText.Text = page.PageTitle;
            PageSubtitleText.Text = page.PageSubtitle;
            HighlightMenu(key);

            // Sub-mode switches also run on every visit, even when the reload is skipped below.
            if (openGroups && page is RoomsPage roomsPage)
                roomsPage.ShowAssignMode();

            if (openStudyTimes && page is SchedulePage schedulePage)
                schedulePage.ShowTimesMode();

            if (openTefwij && page is CurriculumPage curriculumPage)
                curriculumPage.ShowTefwijMode();

            if (openGroupsPage && page is InstitutionPage institutionPage)
                institutionPage.ShowGroupsMode();

            // A signature looks like revision "|" ticks ":" length, for example
            // "42|638000000000000000:1024". If it is unchanged, OnNavigatedTo is skipped, but the
            // update tab is still shown for SettingsUpdate.
            var dataSignature = CurrentDataSignature();
            if (_pageDataSignatures.TryGetValue(key, out var previousSignature) && previousSignature == dataSignature)
            {
                // لا معنى لإعادة تحميل مئات الدروس أو إعداد الصفوف عند كل فتح/غلق نافذة.
                if (openSettingsUpdate && page is SettingsPage)
                    ((SettingsPage)page).ShowUpdateTab();
                return;
            }

            try
            {
                page.OnNavigatedTo();
                // The signature is read again after loading, so changes made during OnNavigatedTo
                // count as already seen. If the call throws, nothing is stored and the next visit
                // reloads.
                _pageDataSignatures[key] = CurrentDataSignature();
            }
            catch (Exception ex)
            {
                ZensalixDialog.Show($"خطأ أثناء عرض الصفحة:\n{ex.Message}", "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            if (openSettingsUpdate && page is SettingsPage settingsPage)
                settingsPage.ShowUpdateTab();
        }

        private static string CurrentDataSignature()
        {
            var dbSignature = Zensalix.Services.Access.AccessDb.DataRevision.ToString();
            // The fet file counts as well as the database, so the page reloads when either
            // changes.
            var fetSignature = FileSignature(AppPaths.CurrentFet);
            return dbSignature + "|" + fetSignature;
        }

        private static string FileSignature(string path)
        {
            try
            {
                // A missing file gives "0", so the file appearing later changes the signature.
                if (!System.IO.File.Exists(path))
                    return "0";
                var info = new System.IO.FileInfo(path);
                return info.LastWriteTimeUtc.Ticks + ":" + info.Length;
            }
            catch
            {
                // A new GUID each time never matches the stored one, so a failing file check
                // forces a reload.
                return Guid.NewGuid().ToString("N");
            }
        }

        private void ProductCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The IsLoaded check ignores selection changes made while the window is still loading.
            if (_suppressProductChange || ProductCombo == null || !ProductCombo.IsLoaded)
                return;

            if (ProductCombo.SelectedItem is not ComboBoxItem item)
                return;

            // A null Tag is treated as "timetable", which is the only choice that stays selected.
            var tag = Convert.ToString(item.Tag) ?? "timetable";
            if (string.Equals(tag, "timetable", StringComparison.OrdinalIgnoreCase))
                return;

            // Users without beta features are told to activate a beta edition. Users who have them
            // get an availability notice instead.
            if (!ActivationService.HasBetaFeatures())
            {
                ZensalixDialog.Show(
                    "برامج الغيابات والامتحانات متوفرة في النسخة بيتا أو بيتا + بلوس." + Environment.NewLine +
                    "فعّل إحدى هاتين النسختين من الإعدادات.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                ZensalixDialog.Show(
                    "هذا البرنامج سيكون متوفراً ابتداءً من 21 سبتمبر بحول الله.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // The reset raises SelectionChanged again, and the flag makes that nested call return
            // at once. The finally block clears the flag even if the assignment throws.
            _suppressProductChange = true;
            try
            {
                ProductCombo.SelectedIndex = 0;
            }
            finally
            {
                _suppressProductChange = false;
            }
        }

        private void ToggleWorkspaceFullscreen_Click(object sender, RoutedEventArgs e)
        {
            // Hiding uses zero header-row height and zero sidebar-column width. Restoring uses
            // Auto and 168, and the glyph, tooltip and padding change with it.
            _workspaceFullscreen = !_workspaceFullscreen;

            if (_workspaceFullscreen)
            {
                HeaderBar.Visibility = Visibility.Collapsed;
                HeaderRow.Height = new GridLength(0);
                SidebarBar.Visibility = Visibility.Collapsed;
                SidebarColumn.Width = new GridLength(0);
                FullscreenGlyph.Text = "\uE73F";
                ToggleWorkspaceFullscreenButton.ToolTip = "استعادة العرض العادي";
                WorkScroll.Padding = new Thickness(12, 4, 12, 8);
            }
            else
            {
                HeaderBar.Visibility = Visibility.Visible;
                HeaderRow.Height = GridLength.Auto;
                SidebarBar.Visibility = Visibility.Visible;
                SidebarColumn.Width = new GridLength(168);
                FullscreenGlyph.Text = "\uE740";
                ToggleWorkspaceFullscreenButton.ToolTip = "توسيع شاشة العمل";
                WorkScroll.Padding = new Thickness(16, 4, 16, 12);
            }
        }
    }
}

/*
 * Shows four lists of mapping rows (groups, subjects, days and hours), one panel at a time, with
 * days and hours sharing one panel. The lists are the caller's own objects, bound to the hosts, so
 * edits made through bindings land in those lists, and the caller reads them after DialogResult
 * turns true. Ok checks the lists in a fixed order, and the first failure switches to the matching
 * tab and shows a warning. Escape and Cancel both end the dialog with false.
 */
#pragma warning disable 1591

using System.Linq;

namespace Zensalix.Windows {
    
    
    /// <summary>
    /// FetImportGroupMapDialog
    /// </summary>
    public partial class FetImportGroupMapDialog : System.Windows.Window {
        
        
        /// <summary>
        /// The value is assigned once in the constructor. When the caller passes a list, this
        /// property holds that same list, not a copy.
        /// </summary>
        public System.Collections.Generic.IList<Zensalix.Models.FetGroupMapRow> Rows { get; }
        
        public System.Collections.Generic.IList<Zensalix.Models.FetSubjectMapRow> SubjectRows { get; }
        
        public System.Collections.Generic.IList<Zensalix.Models.FetDayMapRow> DayRows { get; }
        
        public System.Collections.Generic.IList<Zensalix.Models.FetHourMapRow> HourRows { get; }
        
        public FetImportGroupMapDialog(System.Collections.Generic.IList<Zensalix.Models.FetGroupMapRow> rows, System.Collections.Generic.IList<Zensalix.Models.FetSubjectMapRow> subjectRows = null, System.Collections.Generic.IList<Zensalix.Models.FetDayMapRow> dayRows = null, System.Collections.Generic.IList<Zensalix.Models.FetHourMapRow> hourRows = null) {
            this.InitializeComponent();
            // A null list becomes an empty one, so later Count and Where calls never meet null.
            // With no group rows at all, though, Ok always stops at the "at least one group"
            // check.
            Rows = rows ?? new System.Collections.Generic.List<Zensalix.Models.FetGroupMapRow>();
            SubjectRows = subjectRows ?? new System.Collections.Generic.List<Zensalix.Models.FetSubjectMapRow>();
            DayRows = dayRows ?? new System.Collections.Generic.List<Zensalix.Models.FetDayMapRow>();
            HourRows = hourRows ?? new System.Collections.Generic.List<Zensalix.Models.FetHourMapRow>();
            // The host controls exist only after InitializeComponent, so ItemsSource has to be set
            // after it.
            RowsHost.ItemsSource = Rows;
            SubjectsHost.ItemsSource = SubjectRows;
            DaysHost.ItemsSource = DayRows;
            HoursHost.ItemsSource = HourRows;
            // The counts are read once and do not change later. The days badge adds two lists: 5
            // day rows and 8 hour rows show 13.
            GroupsCountText.Text = Rows.Count.ToString();
            SubjectsCountText.Text = SubjectRows.Count.ToString();
            DaysCountText.Text = (DayRows.Count + HourRows.Count).ToString();
            ShowGroupsTab();
        }
        
        /// <summary>
        /// DragMove works only while the left button is held down. This lets the user move the
        /// window by dragging anywhere on its surface.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) {
                DragMove();
            }
        }
        
        /// <summary>
        /// PreviewKeyDown is a tunnelling event, so Escape is caught before the focused control
        /// sees it. Setting DialogResult closes a dialog opened with ShowDialog.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            if (e.Key == System.Windows.Input.Key.Escape) {
                DialogResult = false;
                e.Handled = true;
            }
        }
        
        private void GroupsTab_Click(object sender, System.Windows.RoutedEventArgs e) {
            ShowGroupsTab();
        }
        
        private void SubjectsTab_Click(object sender, System.Windows.RoutedEventArgs e) {
            ShowSubjectsTab();
        }
        
        private void DaysTab_Click(object sender, System.Windows.RoutedEventArgs e) {
            ShowDaysTab();
        }
        
        /// <summary>
        /// Each Show*Tab method sets all three panels and all three tab styles, so any tab can
        /// follow any other. Only the active flag changes between them, and each tab keeps its own
        /// accent colour.
        /// </summary>
        private void ShowGroupsTab() {
            GroupsPanel.Visibility = System.Windows.Visibility.Visible;
            SubjectsPanel.Visibility = System.Windows.Visibility.Collapsed;
            DaysPanel.Visibility = System.Windows.Visibility.Collapsed;
            StyleTab(GroupsTabButton, GroupsCountBadge, true, System.Windows.Media.Color.FromRgb(47, 111, 237));
            StyleTab(SubjectsTabButton, SubjectsCountBadge, false, System.Windows.Media.Color.FromRgb(26, 166, 160));
            StyleTab(DaysTabButton, DaysCountBadge, false, System.Windows.Media.Color.FromRgb(230, 126, 34));
            FooterHint.Text = "أكّد المستوى ورقم كل فوج. القسمان أ/ب يُحفظان تلقائياً.";
        }
        
        private void ShowSubjectsTab() {
            GroupsPanel.Visibility = System.Windows.Visibility.Collapsed;
            SubjectsPanel.Visibility = System.Windows.Visibility.Visible;
            DaysPanel.Visibility = System.Windows.Visibility.Collapsed;
            StyleTab(GroupsTabButton, GroupsCountBadge, false, System.Windows.Media.Color.FromRgb(47, 111, 237));
            StyleTab(SubjectsTabButton, SubjectsCountBadge, true, System.Windows.Media.Color.FromRgb(26, 166, 160));
            StyleTab(DaysTabButton, DaysCountBadge, false, System.Windows.Media.Color.FromRgb(230, 126, 34));
            FooterHint.Text = "إن تشابهت الحروف اختر الاقتراح الأقرب، مثل فيزياء → الفيزياء.";
        }
        
        private void ShowDaysTab() {
            GroupsPanel.Visibility = System.Windows.Visibility.Collapsed;
            SubjectsPanel.Visibility = System.Windows.Visibility.Collapsed;
            DaysPanel.Visibility = System.Windows.Visibility.Visible;
            StyleTab(GroupsTabButton, GroupsCountBadge, false, System.Windows.Media.Color.FromRgb(47, 111, 237));
            StyleTab(SubjectsTabButton, SubjectsCountBadge, false, System.Windows.Media.Color.FromRgb(26, 166, 160));
            StyleTab(DaysTabButton, DaysCountBadge, true, System.Windows.Media.Color.FromRgb(230, 126, 34));
            FooterHint.Text = "الأحد2 تعني مساء الأحد. الحصة 1 صباحاً غير الحصة 1 مساءً.";
        }
        
        /// <summary>
        /// The active tab gets a white background with dark text, and inactive tabs get white at
        /// alpha 40 of 255 with light text. The badge always takes the tab's accent, whether the
        /// tab is active or not.
        /// </summary>
        private static void StyleTab(System.Windows.Controls.Button button, System.Windows.Controls.Border badge, bool active, System.Windows.Media.Color accent) {
            if (button == null) {
                return;
            }
            button.Background = active
                ? System.Windows.Media.Brushes.White
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 255, 255, 255));
            button.Foreground = active
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 35, 86))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(226, 232, 255));
            if (badge != null) {
                badge.Background = new System.Windows.Media.SolidColorBrush(accent);
            }
        }
        
        /// <summary>
        /// The button's Tag carries the suggested subject name. The row it belongs to is found
        /// through the visual tree, and SubjectIndex is set to the first name that matches without
        /// regard to case. With no match, or no row found, the row is left unchanged.
        /// </summary>
        private void SuggestSubject_Click(object sender, System.Windows.RoutedEventArgs e) {
            System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
            string suggestion = button != null ? button.Tag as string : null;
            if (string.IsNullOrWhiteSpace(suggestion)) {
                return;
            }
            Zensalix.Models.FetSubjectMapRow row = FindParentSubject(button);
            if (row == null) {
                return;
            }
            for (int index = 0; index < Zensalix.Models.SchoolConstants.SubjectCount; index++) {
                if (string.Equals(Zensalix.Models.SchoolConstants.SubjectNames[index], suggestion, System.StringComparison.OrdinalIgnoreCase)) {
                    row.SubjectIndex = index;
                    return;
                }
            }
        }
        
        /// <summary>
        /// The walk starts at the element itself and moves up through visual parents. It returns
        /// the first DataContext that is a FetSubjectMapRow, or null once it passes the root.
        /// </summary>
        private static Zensalix.Models.FetSubjectMapRow FindParentSubject(System.Windows.DependencyObject start) {
            for (System.Windows.DependencyObject current = start; current != null; current = System.Windows.Media.VisualTreeHelper.GetParent(current)) {
                Zensalix.Models.FetSubjectMapRow row = (current as System.Windows.FrameworkElement)?.DataContext as Zensalix.Models.FetSubjectMapRow;
                if (row != null) {
                    return row;
                }
            }
            return null;
        }
        
        private void Ok_Click(object sender, System.Windows.RoutedEventArgs e) {
            // A row blocks the import only when it is used in the timetable and still unmapped.
            // Null rows are skipped.
            var unmappedGroups = Rows.Where(r => r != null && r.UsedInTimetable && !r.IsMapped).ToList();
            if (unmappedGroups.Count > 0) {
                ShowGroupsTab();
                Warn("مطابقة الأفواج", "هناك أفواج مستعملة لم تُطابق:", unmappedGroups.Select(r => r.FetName));
                return;
            }
            // This check applies even when no group is used: at least one group must be mapped, or
            // the dialog stays open.
            if (!Rows.Any(r => r != null && r.IsMapped)) {
                ShowGroupsTab();
                Zensalix.Services.ZensalixDialog.Show("يجب مطابقة فوج واحد على الأقل.", "حصة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }
            var unmappedSubjects = SubjectRows.Where(r => r != null && r.UsedInTimetable && !r.IsMapped).ToList();
            if (unmappedSubjects.Count > 0) {
                ShowSubjectsTab();
                Warn("مطابقة المواد", "هناك مواد مستعملة لم تُطابق:", unmappedSubjects.Select(r => r.FetName));
                return;
            }
            var unmappedDays = DayRows.Where(r => r != null && r.UsedInTimetable && !r.IsMapped).ToList();
            if (unmappedDays.Count > 0) {
                ShowDaysTab();
                Warn("مطابقة الأيام", "هناك أيام مستعملة لم تُطابق:", unmappedDays.Select(r => r.FetName));
                return;
            }
            // Hour rows have no tab of their own, so a problem with them also switches to the days
            // tab.
            var unmappedHours = HourRows.Where(r => r != null && r.UsedInTimetable && !r.IsMapped).ToList();
            if (unmappedHours.Count > 0) {
                ShowDaysTab();
                Warn("مطابقة الحصص", "هناك ساعات مستعملة لم تُطابق:", unmappedHours.Select(r => r.FetName));
                return;
            }
            // This line is reached only after every check above has passed, and setting it closes
            // the dialog with true.
            DialogResult = true;
        }
        
        /// <summary>
        /// At most 8 names are listed, and any beyond that are dropped without a count: 12 unmapped
        /// groups show the first 8.
        /// </summary>
        private static void Warn(string title, string head, System.Collections.Generic.IEnumerable<string> names) {
            var shown = names.Take(8).ToList();
            string nl = System.Environment.NewLine;
            string message = head + nl + string.Join(nl, shown.Select(n => "• " + n)) + nl + nl + "أكمل المطابقة أو ألغِ الاستيراد.";
            Zensalix.Services.ZensalixDialog.Show(message, "حصة — " + title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        
        /// <summary>
        /// This closes the dialog with false, like Escape. Edits already made through bindings stay
        /// in the caller's lists.
        /// </summary>
        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) {
            DialogResult = false;
        }
    }
}

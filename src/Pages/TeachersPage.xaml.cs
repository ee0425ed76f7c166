/*
 * Shows the school's teachers in a filterable grid and lets the user add, edit, delete,
 * bulk-create and print them. Each navigation reloads teachers, assignments and the curriculum,
 * rebuilds the filter combo boxes, and then rebuilds the grid rows. Rows are flattened TeacherRow
 * objects whose group list and weekly hours come from an index of assignments keyed by teacher id.
 * Filtering happens through a predicate on the grid's collection view, rebuilt on every filter
 * change. Each edit writes the teacher list back through SchoolDataService and then calls
 * RefreshGrid, so the rows are never updated in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;
using Zensalix.Windows;

namespace Zensalix.Pages
{
    public partial class TeachersPage : PageBase
    {
        /// <summary>
        /// Indexed as [level, subject]; SubjectWeeklyHours reads ScheduleUnits from it, and it
        /// stays null until the first navigation.
        /// </summary>
        private CurriculumEntry[,] _curriculum;
        private List<Teacher> _teachers = new List<Teacher>();
        private List<Assignment> _assignments = new List<Assignment>();
        /// <summary>
        /// Shared by every teacher with no assignments, so callers of GetTeacherAssignments must
        /// treat the returned list as read-only.
        /// </summary>
        private static readonly List<Assignment> EmptyAssignments = new List<Assignment>();
        private List<TeacherRow> _rows = new List<TeacherRow>();
        private ICollectionView _gridView;
        /// <summary>
        /// False while the combo boxes are being cleared and refilled, so the selection-changed
        /// events raised meanwhile do not filter against half-built item lists.
        /// </summary>
        private bool _filtersReady;
        private System.Windows.Threading.DispatcherTimer _filterDebounceTimer;
        /// <summary>
        /// Maps a TeacherId to all of that teacher's assignments; it is rebuilt from _assignments
        /// on every RefreshGrid.
        /// </summary>
        private Dictionary<int, List<Assignment>> _assignmentsByTeacher = new Dictionary<int, List<Assignment>>();

        public override string PageTitle => "الأساتذة";
        public override string PageSubtitle => "إدارة قائمة الأساتذة وموادهم والأفواج المسندة";

        public TeachersPage()
        {
            InitializeComponent();
            // Name typing is debounced: each keystroke restarts this 220 ms timer, and the tick
            // stops it so the filter runs once per pause rather than repeatedly.
            _filterDebounceTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            _filterDebounceTimer.Tick += delegate { _filterDebounceTimer.Stop(); ApplyFilter(); };
        }

        public override void OnNavigatedTo()
        {
            // Everything is reloaded on each visit. The filter options are built before the grid
            // because ApplyFilter reads the combo selections.
            _teachers = SchoolDataService.LoadTeachers();
            _assignments = SchoolDataService.LoadAssignments();
            _curriculum = CurriculumService.Load();
            RebuildFilterOptions();
            RefreshGrid();
        }

        private void RebuildFilterOptions()
        {
            _filtersReady = false;
            // The subject selection is restored by position, because the subject list does not
            // change between rebuilds; an index now out of range falls back to "all".
            int selSubj = FilterSubjectBox.SelectedIndex;
            FilterSubjectBox.Items.Clear();
            FilterSubjectBox.Items.Add("كل المواد");
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (SchoolConstants.SubjectShowsInTeacherCounts(i))
                    FilterSubjectBox.Items.Add(SchoolConstants.TeacherCountDisplayName(i));
            }
            FilterSubjectBox.SelectedIndex = selSubj >= 0 && selSubj < FilterSubjectBox.Items.Count ? selSubj : 0;

            // The group selection is restored by text rather than index, because the group list
            // depends on the current assignments and positions can shift after a deletion.
            string selGroup = FilterGroupBox.SelectedItem as string;
            FilterGroupBox.Items.Clear();
            FilterGroupBox.Items.Add("كل الأفواج");
            // Only groups that actually appear in some assignment are offered, each once and
            // sorted by code.
            foreach (string gc in _assignments.Select(a => SchoolConstants.GroupCode(a.LevelIndex, a.GroupNum)).Distinct().OrderBy(c => c))
                FilterGroupBox.Items.Add(gc);
            if (!string.IsNullOrEmpty(selGroup) && FilterGroupBox.Items.Contains(selGroup))
                FilterGroupBox.SelectedItem = selGroup;
            else
                FilterGroupBox.SelectedIndex = 0;

            _filtersReady = true;
        }

        private void RefreshGrid()
        {
            // The index must be rebuilt first so GetTeacherAssignments sees the current
            // _assignments, including any change made by a cascade delete.
            RebuildAssignmentIndex();
            _rows = new List<TeacherRow>(_teachers.Count);
            foreach (var t in _teachers)
            {
                var ta = GetTeacherAssignments(t.Id);
                _rows.Add(new TeacherRow
                {
                    Teacher = t,
                    Id = t.Id,
                    Name = string.IsNullOrWhiteSpace(t.Name) ? "بدون اسم" : t.Name,
                    Email = t.Email ?? "",
                    Phone = t.Phone ?? "",
                    SubjectsText = t.SubjectsText(),
                    GroupsText = BuildGroupsText(ta),
                    AssignedHours = TeacherAssignedHours(ta)
                });
            }
            // A fresh default view is taken for the new row list; the filter previously set on the
            // old view is lost, so ApplyFilter re-attaches it.
            _gridView = System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
            Grid.ItemsSource = _gridView;
            ApplyFilter();
            TotalText.Text = String.Format("عدد الأساتذة: {0}  |  إسنادات: {1}", _teachers.Count, _assignments.Count);
        }

        private void RebuildAssignmentIndex()
        {
            _assignmentsByTeacher = new Dictionary<int, List<Assignment>>();
            foreach (var a in _assignments)
            {
                if (!_assignmentsByTeacher.TryGetValue(a.TeacherId, out var list))
                {
                    list = new List<Assignment>();
                    _assignmentsByTeacher[a.TeacherId] = list;
                }
                list.Add(a);
            }
        }

        private List<Assignment> GetTeacherAssignments(int teacherId)
        {
            return _assignmentsByTeacher.TryGetValue(teacherId, out var list) ? list : EmptyAssignments;
        }

        private void ApplyFilter()
        {
            // Called from the debounce timer and from RefreshGrid, so it can run before any grid
            // exists.
            if (_gridView == null) return;
            if (!_filtersReady)
            {
                _gridView.Filter = null;
                return;
            }
            string nameQ = (FilterNameBox.Text ?? "").Trim();
            int subjectIndex = SelectedFilterSubjectIndex();
            // Index 0 is the "all groups" entry, so only a real selection yields a group code.
            string groupCode = FilterGroupBox.SelectedIndex <= 0 ? null : FilterGroupBox.SelectedItem as string;
            // فهرس مصاحبات: أساتذة يدرّسون فوجاً معيّناً.
            HashSet<int> teacherIdsForGroup = null;
            if (!string.IsNullOrEmpty(groupCode))
            {
                teacherIdsForGroup = new HashSet<int>();
                foreach (var a in _assignments)
                    if (SchoolConstants.GroupCode(a.LevelIndex, a.GroupNum) == groupCode)
                        teacherIdsForGroup.Add(a.TeacherId);
            }
            // A row passes only if it meets every active criterion: a case-insensitive name
            // substring, the selected subject, and membership in the selected group.
            _gridView.Filter = obj => {
                var row = obj as TeacherRow;
                if (row == null) return false;
                if (nameQ.Length > 0 && (row.Name ?? "").IndexOf(nameQ, StringComparison.OrdinalIgnoreCase) < 0) return false;
                if (subjectIndex >= 0 && (row.Teacher == null || !SchoolConstants.TeacherCanTeach(row.Teacher, subjectIndex))) return false;
                if (teacherIdsForGroup != null && !teacherIdsForGroup.Contains(row.Id)) return false;
                return true;
            };
            // Enumerating the filtered view counts only the rows that pass, which gives the shown
            // figure.
            int shown = _gridView.Cast<object>().Count();
            TotalText.Text = String.Format("المعروض: {0} من {1}  |  إسنادات: {2}", shown, _teachers.Count, _assignments.Count);
        }

        /// <summary>
        /// The combo lists only subjects that pass SubjectShowsInTeacherCounts, so its position is
        /// not the subject index. If subject 2 is hidden, item 3 is subject 3, so the display name
        /// is matched back to the subject loop to get the right index.
        /// </summary>
        private int SelectedFilterSubjectIndex()
        {
            if (FilterSubjectBox.SelectedIndex <= 0) return -1;
            var disp = FilterSubjectBox.SelectedItem as string;
            if (string.IsNullOrEmpty(disp)) return -1;
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
                if (SchoolConstants.SubjectShowsInTeacherCounts(i) && SchoolConstants.TeacherCountDisplayName(i) == disp)
                    return i;
            return -1;
        }

        private void Filter_Changed(object sender, EventArgs e)
        {
            // Ignored while the combos are being rebuilt or before the grid exists.
            if (!_filtersReady || _gridView == null) return;
            // Only the name box is debounced; combo changes apply at once.
            if (ReferenceEquals(sender, FilterNameBox))
            {
                _filterDebounceTimer.Stop();
                _filterDebounceTimer.Start();
                return;
            }
            ApplyFilter();
        }

        private void FilterCombo_DropDownOpened(object sender, EventArgs e)
        {
            if (!(sender is ComboBox combo)) return;
            // Deferred to Loaded priority so the drop-down's template and popup content exist by
            // the time the scroll bars are searched for.
            combo.Dispatcher.BeginInvoke(new Action(() => WidenDropdownScrollBars(combo)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Makes the scroll bars inside an open drop-down 18 pixels thick and always visible.
        /// Turning off CanContentScroll switches the list to pixel-based rather than item-based
        /// scrolling.
        /// </summary>
        private static void WidenDropdownScrollBars(ComboBox combo)
        {
            foreach (var sb in FindVisualChildren<System.Windows.Controls.Primitives.ScrollBar>(combo))
            {
                // Scroll bars that belong to the combo itself rather than to its drop-down are
                // left unchanged.
                if (!IsInsideComboPopup(sb, combo)) continue;
                if (sb.Orientation == Orientation.Vertical)
                {
                    sb.Width = 18;
                    sb.MinWidth = 18;
                    sb.Opacity = 1;
                    sb.Visibility = Visibility.Visible;
                }
                else
                {
                    sb.Height = 18;
                    sb.MinHeight = 18;
                }
            }
            foreach (var sv in FindVisualChildren<System.Windows.Controls.ScrollViewer>(combo))
            {
                if (!IsInsideComboPopup(sv, combo)) continue;
                sv.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
                sv.CanContentScroll = false;
            }
        }

        /// <summary>
        /// Walks upward, preferring the logical parent and then the visual one. Reaching the combo
        /// first means the element is part of the combo's own body; reaching a Popup, or any type
        /// whose name contains "Popup", means it is in the drop-down.
        /// </summary>
        private static bool IsInsideComboPopup(System.Windows.DependencyObject element, ComboBox combo)
        {
            var cur = element;
            while (cur != null)
            {
                if (ReferenceEquals(cur, combo)) return false;
                if (cur is System.Windows.Controls.Primitives.Popup || cur.GetType().Name.IndexOf("Popup", StringComparison.Ordinal) >= 0)
                    return true;
                cur = LogicalTreeHelper.GetParent(cur) ?? VisualTreeHelper.GetParent(cur);
            }
            return false;
        }

        /// <summary>
        /// Depth-first search that yields every descendant of type T.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
        {
            if (root == null) yield break;
            // مهم: في DataGrid قد يوجد مسارات بصرية/منطقية يعود منها GetParent للجذر،
            // ما يسبب حلقة لا نهائية ويُعلّق الواجهة. لذلك نمسح باستخدام VisualTreeHelper فقط.
            if (root is ComboBox cb && cb.Template != null)
            {
                // Popup content is not reached by walking the combo's visual children, so for a
                // ComboBox root the template's popup child is searched first, under either part
                // name.
                var popup =
                    cb.Template.FindName("PART_Popup", cb) as System.Windows.Controls.Primitives.Popup ??
                    cb.Template.FindName("Popup", cb) as System.Windows.Controls.Primitives.Popup;
                var popupRoot = popup?.Child as System.Windows.DependencyObject;
                if (popupRoot != null)
                {
                    foreach (var x in FindVisualChildren<T>(popupRoot))
                        yield return x;
                }
            }
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var ch = VisualTreeHelper.GetChild(root, i);
                if (ch is T t0) yield return t0;
                foreach (var x in FindVisualChildren<T>(ch))
                    yield return x;
            }
        }

        /// <summary>
        /// Distinct group codes are sorted and capped at eight. With eleven codes, the first eight
        /// are joined and then "… (+3)" is appended. A teacher with no assignments gets a
        /// placeholder instead.
        /// </summary>
        private static string BuildGroupsText(IList<Assignment> teacherAssignments)
        {
            if (teacherAssignments == null || teacherAssignments.Count == 0)
                return "— غير مُسنَد —";
            var codes = new HashSet<string>();
            foreach (Assignment a in teacherAssignments)
                codes.Add(SchoolConstants.GroupCode(a.LevelIndex, a.GroupNum));
            var sorted = codes.OrderBy(c => c).ToList();
            if (sorted.Count <= 8)
                return string.Join("، ", sorted);
            return string.Join("، ", sorted.Take(8)) + " … (+" + (sorted.Count - 8) + ")";
        }

        /// <summary>
        /// Sums curriculum schedule units over each assignment, so assignments worth 3 and 2 units
        /// give 5. Each assignment entry counts separately.
        /// </summary>
        private int TeacherAssignedHours(IList<Assignment> teacherAssignments)
        {
            if (teacherAssignments == null || teacherAssignments.Count == 0) return 0;
            int hours = 0;
            foreach (Assignment a in teacherAssignments)
                hours += SubjectWeeklyHours(a.LevelIndex, a.SubjectIndex);
            return hours;
        }

        /// <summary>
        /// Returns 0 when the curriculum is not loaded, when either index falls outside the
        /// curriculum bounds, or when there is no entry for that level and subject.
        /// </summary>
        private int SubjectWeeklyHours(int level, int subject)
        {
            if (_curriculum == null) return 0;
            if (level < 0 || level >= SchoolConstants.LevelCount || subject < 0 || subject >= SchoolConstants.SubjectCount)
                return 0;
            var e = _curriculum[level, subject];
            return e != null ? e.ScheduleUnits : 0;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            SchoolDataService.SaveTeachers(_teachers);
            ZensalixDialog.Show("تم حفظ الأساتذة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
            // Saving writes only the teacher list; the refresh rebuilds the rows from the
            // in-memory data.
            RefreshGrid();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new TeacherEditDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            var t = dlg.ResultTeacher;
            // Ids are normalised before the next one is chosen. A new teacher without an id gets
            // max + 1, so existing ids 1, 2 and 5 give 6, and an empty list gives 1.
            SchoolDataService.EnsureTeacherIds(_teachers);
            if (t.Id <= 0) t.Id = _teachers.Count == 0 ? 1 : _teachers.Max(x => x.Id) + 1;
            _teachers.Add(t);
            SchoolDataService.SaveTeachers(_teachers);
            RefreshGrid();
        }

        private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Grid.SelectedItem is TeacherRow row)
                EditTeacher(row.Teacher);
        }

        private void EditRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is TeacherRow row)
                EditTeacher(row.Teacher);
        }

        /// <summary>
        /// Printing first requires activation; the callback passed to EnsureActivated navigates to
        /// the Settings page.
        /// </summary>
        private void PrintRow_Click(object sender, RoutedEventArgs e)
        {
            if (!ActivationService.EnsureActivated("جداول الأساتذة", () =>
            {
                (Window.GetWindow(this) as MainWindow)?.Navigate("Settings");
                return true;
            })) return;
            if (!(sender is Button btn) || !(btn.Tag is TeacherRow row)) return;
            string name = (row.Name ?? string.Empty).Trim();
            // The timetable dialog is given the teacher's name rather than the id, so a blank name
            // cannot be looked up.
            if (string.IsNullOrWhiteSpace(name))
            {
                ZensalixDialog.Show("لا يمكن عرض الجدول بدون اسم الأستاذ.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            List<TimetableCell> grid;
            // A failed or null timetable load still opens the dialog, with an empty grid.
            try { grid = TimetableService.Load() ?? new List<TimetableCell>(); }
            catch { grid = new List<TimetableCell>(); }
            new TeacherTimetableDialog(grid, name) { Owner = Window.GetWindow(this) }.ShowDialog();
        }

        private void DeleteRow_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn) || !(btn.Tag is TeacherRow row)) return;
            string label = string.IsNullOrWhiteSpace(row.Name) ? "#" + row.Id : row.Name;
            // The reference check runs before the confirmation prompt, so a blocked delete never
            // asks the user.
            if (!ReferentialIntegrity.CanDeleteTeacher(row.Id, row.Name, _assignments, out string refMsg))
            {
                ZensalixDialog.Show(refMsg, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var r = ZensalixDialog.Show("حذف الأستاذ «" + label + "»؟", "حصة", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
            try
            {
                // The cascade may remove assignments as well. The group filter is rebuilt because
                // some group codes may no longer occur.
                ReferentialIntegrity.DeleteTeacherCascade(row.Id, row.Name, _teachers, _assignments);
                RebuildFilterOptions();
                RefreshGrid();
            }
            catch (InvalidOperationException ex)
            {
                ZensalixDialog.Show(ex.Message, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The edited values are copied onto the existing Teacher instance, which keeps its Id and
        /// the same object in _teachers.
        /// </summary>
        private void EditTeacher(Teacher t)
        {
            string oldName = t.Name;
            var dlg = new TeacherEditDialog(t) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            t.Name = dlg.ResultTeacher.Name;
            t.Email = dlg.ResultTeacher.Email;
            t.Phone = dlg.ResultTeacher.Phone;
            t.Subjects = dlg.ResultTeacher.Subjects;
            SchoolDataService.SaveTeachers(_teachers);
            // The rename is propagated only when the name actually changed under ordinal
            // comparison; a null name is treated as empty. This runs after the teacher list has
            // been saved.
            if (!string.Equals(oldName ?? "", t.Name ?? "", StringComparison.Ordinal))
                ReferentialIntegrity.RenameTeacher(t.Id, oldName, t.Name);
            RefreshGrid();
        }

        private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
        {
            if (_teachers == null || _teachers.Count == 0)
            {
                ZensalixDialog.Show("لا يوجد أساتذة لحذفهم.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Bulk deletion is refused outright while any timetable exists.
            if (ReferentialIntegrity.HasAnyTimetable())
            {
                ZensalixDialog.Show(
                    "لا يمكن حذف الأساتذة لأن هناك جداول توقيت.\nاحذف جداول التوقيت أولاً من صفحة جدول التوقيت ثم أعد المحاولة.",
                    "حصة",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
            // The confirmation mentions how many assignments will also go, but only when there are
            // some.
            string extra = _assignments != null && _assignments.Count > 0
                ? "\nسيتم أيضاً حذف كل الإسنادات الحالية (" + _assignments.Count + ")."
                : "";
            var ok = ZensalixDialog.Show(
                "حذف كل الأساتذة؟" + "\n(" + _teachers.Count + " أستاذ)" + extra + "\n\nلا يمكن التراجع عن هذا الإجراء.",
                "حصة",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (ok != MessageBoxResult.Yes) return;
            try
            {
                ReferentialIntegrity.DeleteAllTeachers(_teachers, _assignments);
                RebuildFilterOptions();
                RefreshGrid();
                ZensalixDialog.Show("تم حذف كل الأساتذة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (InvalidOperationException ex)
            {
                ZensalixDialog.Show(ex.Message, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CountsButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new TeacherCountsDialog { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            // The counts dialog result produces a new teacher list, which replaces _teachers. Both
            // the counts and the teachers are then saved, and the filters and grid are rebuilt.
            SchoolDataService.CreateTeachersFromCounts(dlg.Counts, _teachers, out List<Teacher> updated);
            _teachers = updated;
            SchoolDataService.SaveTeacherCounts(dlg.Counts);
            SchoolDataService.SaveTeachers(_teachers);
            RebuildFilterOptions();
            RefreshGrid();
            ZensalixDialog.Show("تم إنشاء/تحديث الأساتذة حسب العدد المطلوب.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// One flattened grid row per teacher. It keeps the Teacher itself for the subject filter
        /// and for editing, and holds precomputed display text and hours so bindings do no lookups.
        /// </summary>
        private sealed class TeacherRow
        {
            public Teacher Teacher { get; set; }
            public int Id { get; set; }
            public string Name { get; set; }
            public string Email { get; set; }
            public string Phone { get; set; }
            public string SubjectsText { get; set; }
            public string GroupsText { get; set; }
            public int AssignedHours { get; set; }
        }
    }
}

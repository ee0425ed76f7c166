/*
 * Runs a WPF page that assigns teachers to (level, group, subject) slots. It offers three views
 * over one shared in-memory assignment list: per-teacher checkbox cards, a subject-by-group matrix
 * of combo boxes, and a subject view where a chosen teacher claims group cards by clicking them.
 * OnNavigatedTo reloads teachers, groups, assignments and the curriculum, prunes assignments that
 * no longer fit, fills the pickers and then builds the active view. Every editing path first asks
 * ReferentialIntegrity whether assignments may change. Matrix and subject-view edits are saved at
 * once, while teacher-view checkboxes, select-all and clear only change memory until a save. A
 * shared _updatingControls flag lets the code set control values without their change handlers
 * treating them as user edits.
 */
using Zensalix.Services;
using Zensalix.Views;
using Zensalix.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zensalix.Models;

namespace Zensalix.Pages
{
    public partial class AssignmentsPage : PageBase
    {
        /// <summary>
        /// Curriculum entries indexed as [level, subject]. This stays null until OnNavigatedTo
        /// loads it. While it is null, IsSubjectActive reports every subject as inactive and
        /// SubjectWeeklyHours returns zero hours.
        /// </summary>
        private CurriculumEntry[,]? _curriculum;
        public override string PageTitle => "إسناد الأساتذة";
        public override string PageSubtitle => "";

        /// <summary>
        /// Selects which of the three panels is shown. RefreshActiveMode rebuilds only the panel
        /// for the current value, and Teacher is its default branch.
        /// </summary>
        private enum AssignMode { Teacher, Grid, Subject }
        private AssignMode _mode = AssignMode.Teacher;
        /// <summary>
        /// Raised while code fills or reverts controls, so that the SelectionChanged, Checked and
        /// Unchecked handlers return early instead of acting on a change the code made itself.
        /// Every place that sets it clears it again in a finally block.
        /// </summary>
        private bool _updatingControls;

        // الألوان
        private readonly System.Windows.Media.Brush _navyBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(27, 42, 107));
        /// <summary>
        /// Header fill for the group columns in the matrix and for even-indexed level cards in
        /// teacher mode; the navy brush covers odd levels and the subject-name headers.
        /// </summary>
        private readonly System.Windows.Media.Brush _headerBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(47, 111, 237));
        /// <summary>
        /// Background for checkboxes whose slot currently belongs to the teacher being shown;
        /// SlotCheckChanged switches between this and white as boxes toggle.
        /// </summary>
        private readonly System.Windows.Media.Brush _softBlueBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(232, 240, 255));
        /// <summary>
        /// Fill for matrix cells whose subject is not active for that group's level, drawn in place
        /// of a combo box.
        /// </summary>
        private readonly System.Windows.Media.Brush _inactiveBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(241, 244, 249));
        private readonly System.Windows.Media.Brush _borderBrush = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(217, 226, 242));

        /// <summary>
        /// Working copies that are reloaded on every navigation. All three modes edit _assignments
        /// in place, and it is the list passed to SaveAssignments.
        /// </summary>
        private List<Teacher> _teachers = new();
        private List<SchoolGroup> _groups = new();
        private List<Assignment> _assignments = new();

        public AssignmentsPage()
        {
            InitializeComponent();
            // The matrix height follows the window, so it is recomputed once the page sits in a
            // window and again on every resize of the page.
            Loaded += (_, _) => UpdateMatrixScrollHeight();
            SizeChanged += (_, _) => UpdateMatrixScrollHeight();
        }

        /// <summary>
        /// Sizes the matrix scroller to the window height minus 150, with a floor of 280. A
        /// 700-pixel window gives 550, and a 400-pixel window gives max(280, 250) = 280. It returns
        /// early while the page is not yet hosted in a window or the scroller does not exist.
        /// </summary>
        private void UpdateMatrixScrollHeight()
        {
            var win = Window.GetWindow(this);
            if (win is null || MatrixScroll is null) return;
            // Clears any maximum-size limits so that the explicit Height set next decides the
            // scroll area alone.
            MatrixScroll.ClearValue(FrameworkElement.MaxHeightProperty);
            MatrixScroll.ClearValue(FrameworkElement.MaxWidthProperty);
            MatrixScroll.Height = Math.Max(280, win.ActualHeight - 150);
            MatrixScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            MatrixScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }

        // ================================================================
        // تحميل البيانات
        // ================================================================

        public override void OnNavigatedTo()
        {
            // Read before the combo is repopulated, so the teacher shown before the reload can be
            // selected again afterwards. It is 0 when nothing was selected.
            var preferredTeacherId = CurrentTeacherId();
            _teachers = SchoolDataService.LoadTeachers();
            // Groups are derived from stored per-level counts rather than loaded as a list.
            _groups = SchoolDataService.BuildGroups(SchoolDataService.LoadGroupCounts());
            _assignments = SchoolDataService.LoadAssignments();
            _curriculum = CurriculumService.Load();
            // Pruning has to follow all four loads because it checks each assignment against
            // teachers, groups and the curriculum together.
            RemoveInvalidAssignments();

            // The pickers are filled before the view is built because the builders read
            // TeacherCombo and the level filters.
            FillTeacherCombo(preferredTeacherId);
            FillLevelFilter();
            UpdateAssignmentStats();
            ApplyModeChrome();
            UpdateMatrixScrollHeight();
            // Builds only the view for the current mode; the other panels stay collapsed and are
            // rebuilt when the user switches to them.
            RefreshActiveMode();
        }

        /// <summary>
        /// Binds the teacher list and picks preferredId if that teacher still exists, otherwise the
        /// first teacher, otherwise nothing. The guard flag keeps TeacherCombo_SelectionChanged
        /// from rebuilding here, because OnNavigatedTo rebuilds afterwards anyway.
        /// </summary>
        private void FillTeacherCombo(int preferredId)
        {
            _updatingControls = true;
            try
            {
                TeacherCombo.ItemsSource = _teachers;
                TeacherCombo.DisplayMemberPath = "Name";
                // With Id as the value path, SelectedValue can be set straight from a teacher id,
                // as the next lines do.
                TeacherCombo.SelectedValuePath = "Id";
                if (preferredId > 0 && _teachers.Any(t => t.Id == preferredId))
                    TeacherCombo.SelectedValue = preferredId;
                else if (_teachers.Count > 0)
                    TeacherCombo.SelectedIndex = 0;
                else
                    TeacherCombo.SelectedIndex = -1;
                // Called inside the guarded block because the selection handler, which normally
                // updates these buttons, is suppressed here.
                UpdateTeacherNavButtons();
            }
            finally { _updatingControls = false; }
        }

        /// <summary>
        /// Fills both level pickers with an all-levels entry followed by each level name. Index 0
        /// means all levels and index k means level k-1.
        /// </summary>
        private void FillLevelFilter()
        {
            // Each picker is filled only while it is empty, so a level the user chose survives
            // later navigations.
            if (LevelFilterCombo.Items.Count > 0 && GridLevelFilterCombo.Items.Count > 0)
                return;

            _updatingControls = true;
            try
            {
                if (LevelFilterCombo.Items.Count == 0)
                {
                    LevelFilterCombo.Items.Add("كل المستويات");
                    for (var i = 0; i < SchoolConstants.LevelCount; i++) LevelFilterCombo.Items.Add(SchoolConstants.LevelNames[i]);
                    LevelFilterCombo.SelectedIndex = 0;
                }

                if (GridLevelFilterCombo.Items.Count == 0)
                {
                    GridLevelFilterCombo.Items.Add("كل المستويات");
                    for (var i = 0; i < SchoolConstants.LevelCount; i++) GridLevelFilterCombo.Items.Add(SchoolConstants.LevelNames[i]);
                    GridLevelFilterCombo.SelectedIndex = 0;
                }
            }
            finally { _updatingControls = false; }
        }

        /// <summary>
        /// Grid mode has its own level filter, separate from the teacher-mode one, and rebuilds the
        /// whole matrix when it changes.
        /// </summary>
        private void GridLevelFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingControls) return;
            BuildGridMode();
        }

        /// <summary>
        /// Maps the picker index to a level. Index 0 or no selection (-1) gives -1 for all levels,
        /// and index 3 gives level 2. When no level is chosen it returns the _groups list itself
        /// rather than a copy.
        /// </summary>
        private List<SchoolGroup> GridFilteredGroups()
        {
            var selectedLevel = GridLevelFilterCombo.SelectedIndex <= 0
                ? -1
                : GridLevelFilterCombo.SelectedIndex - 1;
            if (selectedLevel >= 0)
                return _groups.Where(g => g.LevelIndex == selectedLevel).ToList();
            return _groups;
        }

        /// <summary>
        /// Drops in-memory assignments that no longer fit the loaded data. That covers an unknown
        /// teacher, a level or subject out of range, a non-positive group number, a group that does
        /// not exist, a subject inactive for the level, or a subject the teacher cannot teach.
        /// Nothing is saved here; the pruned list is persisted only when a later action saves.
        /// </summary>
        private void RemoveInvalidAssignments()
        {
            // Teacher ids must be unique, because ToDictionary throws on a duplicate key.
            var teachersById = _teachers.ToDictionary(t => t.Id);
            _assignments.RemoveAll(a =>
            {
                if (!teachersById.TryGetValue(a.TeacherId, out var teacher)) return true;
                // Range checks come before the group and curriculum lookups, so the later tests
                // only see indices that are in bounds.
                if (a.LevelIndex is < 0 or >= SchoolConstants.LevelCount || a.SubjectIndex is < 0 or >= SchoolConstants.SubjectCount || a.GroupNum <= 0)
                    return true;
                // A group is matched on both level and group number, because group numbers repeat
                // across levels.
                if (!_groups.Any(g => g.LevelIndex == a.LevelIndex && g.GroupNum == a.GroupNum))
                    return true;
                if (!IsSubjectActive(a.LevelIndex, a.SubjectIndex))
                    return true;
                return teacher is null || !SchoolConstants.TeacherCanTeach(teacher, a.SubjectIndex);
            });
        }

        // ================================================================
        // أوضاع العرض
        // ================================================================

        private void ModeTeacherBtn_Click(object sender, RoutedEventArgs e) => SetMode(AssignMode.Teacher);
        private void ModeSubjectBtn_Click(object sender, RoutedEventArgs e) => SetMode(AssignMode.Subject);
        private void ModeGridBtn_Click(object sender, RoutedEventArgs e) => SetMode(AssignMode.Grid);

        /// <summary>
        /// Switches the visible panel, recolours the three mode buttons, updates the shared toolbar
        /// and rebuilds the content of the new mode.
        /// </summary>
        private void SetMode(AssignMode mode)
        {
            _mode = mode;
            TeacherModePanel.Visibility = mode == AssignMode.Teacher
                ? Visibility.Visible : Visibility.Collapsed;
            GridModePanel.Visibility = mode == AssignMode.Grid
                ? Visibility.Visible : Visibility.Collapsed;
            SubjectModePanel.Visibility = mode == AssignMode.Subject
                ? Visibility.Visible : Visibility.Collapsed;

            var mutedBrush  = (System.Windows.Media.Brush)FindResource("ZensalixTextMutedBrush");
            var accentBrush = (System.Windows.Media.Brush)FindResource("ZensalixAccentBrush");
            // The subject button has its own fixed active colour, while the teacher and grid
            // buttons use the accent resource.
            var subjectBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 118, 110));
            ModeTeacherBtn.Background = mode == AssignMode.Teacher ? accentBrush : mutedBrush;
            ModeSubjectBtn.Background = mode == AssignMode.Subject ? subjectBrush : mutedBrush;
            ModeGridBtn.Background = mode == AssignMode.Grid ? accentBrush : mutedBrush;

            ApplyModeChrome();
            // Only grid mode needs the scroll height refreshed here, since the matrix scroller is
            // sized to the window.
            if (mode == AssignMode.Grid) UpdateMatrixScrollHeight();
            RefreshActiveMode();
        }

        private void RefreshActiveMode()
        {
            // Called after every reload or save so that only the visible mode is rebuilt from
            // _assignments.
            switch (_mode)
            {
                case AssignMode.Grid:    BuildGridMode(); break;
                case AssignMode.Subject: BuildSubjectMode(); break;
                default:                 RefreshTeacherMode(); break;
            }
        }

        /// <summary>
        /// Shows each toolbar control only in the modes it serves. The teacher picker and badges
        /// appear in teacher mode only. The level label is shared by teacher and grid modes, but
        /// each has its own combo. The tools row is hidden only in subject mode.
        /// </summary>
        private void ApplyModeChrome()
        {
            var teacherMode = _mode == AssignMode.Teacher;
            var gridMode = _mode == AssignMode.Grid;
            var subjectMode = _mode == AssignMode.Subject;

            TeacherPickLabel.Visibility = teacherMode ? Visibility.Visible : Visibility.Collapsed;
            TeacherCombo.Visibility = teacherMode ? Visibility.Visible : Visibility.Collapsed;
            LevelPickLabel.Visibility = teacherMode || gridMode ? Visibility.Visible : Visibility.Collapsed;
            LevelFilterCombo.Visibility = teacherMode ? Visibility.Visible : Visibility.Collapsed;
            GridLevelFilterCombo.Visibility = gridMode ? Visibility.Visible : Visibility.Collapsed;
            TeacherSubjectsBadge.Visibility = teacherMode ? Visibility.Visible : Visibility.Collapsed;
            TeacherAssignedBadge.Visibility = teacherMode ? Visibility.Visible : Visibility.Collapsed;
            TeacherAvailableBadge.Visibility = teacherMode ? Visibility.Visible : Visibility.Collapsed;
            TeacherToolsRow.Visibility = subjectMode ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// A teacher change made by the user refreshes the Prev/Next buttons and rebuilds the slot
        /// cards; changes made while FillTeacherCombo runs are ignored through the guard.
        /// </summary>
        private void TeacherCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingControls) return;
            UpdateTeacherNavButtons();
            RefreshTeacherMode();
        }

        private void PrevTeacherButton_Click(object sender, RoutedEventArgs e) => StepTeacherCombo(-1);
        private void NextTeacherButton_Click(object sender, RoutedEventArgs e) => StepTeacherCombo(1);

        /// <summary>
        /// Moves the selection by delta and wraps around the ends. C# remainder keeps the sign of
        /// the dividend, so adding count keeps the index non-negative. With 5 teachers at index 0
        /// and delta -1, (-1 % 5 + 5) % 5 = 4, the last teacher. Setting SelectedIndex raises
        /// TeacherCombo_SelectionChanged, which rebuilds the view.
        /// </summary>
        private void StepTeacherCombo(int delta)
        {
            if (TeacherCombo is null || TeacherCombo.Items.Count <= 1) return;
            var count = TeacherCombo.Items.Count;
            var currentIndex = TeacherCombo.SelectedIndex;
            // No selection is treated as index 0, so Next then goes to index 1.
            if (currentIndex < 0) currentIndex = 0;
            TeacherCombo.SelectedIndex = ((currentIndex + delta) % count + count) % count;
        }

        private void UpdateTeacherNavButtons()
        {
            // Stepping needs at least two teachers; with one or none both buttons are disabled.
            var hasTeachers = TeacherCombo is not null && TeacherCombo.Items.Count > 1;
            if (PrevTeacherButton is not null) PrevTeacherButton.IsEnabled = hasTeachers;
            if (NextTeacherButton is not null) NextTeacherButton.IsEnabled = hasTeachers;
        }

        /// <summary>
        /// The teacher-mode level filter only narrows which cards are built and which slots Save
        /// syncs; changing it does not alter assignments.
        /// </summary>
        private void LevelFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingControls) return;
            RefreshTeacherMode();
        }

        /// <summary>
        /// Returns 0 when nothing is selected, which FillTeacherCombo treats as having no preferred
        /// teacher.
        /// </summary>
        private int CurrentTeacherId() => (TeacherCombo.SelectedItem as Teacher)?.Id ?? 0;

        // ================================================================
        // وضع 1: خانات الأستاذ المختار
        // ================================================================

        private void RefreshTeacherMode()
        {
            // Rebuilds teacher mode from scratch. For each level that passes the filter, it lists
            // every group and subject pair the teacher can teach that is active in the curriculum
            // and not held by another teacher. A pair is checked when the teacher already holds
            // it.
            SlotsPanel.Children.Clear();
            var teacher = TeacherCombo.SelectedItem as Teacher;
            // With no teacher selected, the badges are zeroed and a hint replaces the cards.
            if (teacher is null)
            {
                TeacherSubjectsText.Text = "لا يوجد أساتذة";
                TeacherAssignedCountText.Text = "0";
                TeacherAvailableCountText.Text = "0";
                AddEmptyMessage(SlotsPanel, "أضف الأساتذة أولاً من صفحة الأساتذة.");
                return;
            }

            TeacherSubjectsText.Text = teacher.SubjectsText();
            // Same index-to-level mapping as the grid filter: 0 means all levels, otherwise index
            // minus one.
            var selectedLevel = LevelFilterCombo.SelectedIndex <= 0
                ? -1
                : LevelFilterCombo.SelectedIndex - 1;

            // Sum of hours over every listed slot, both the free ones and the ones this teacher
            // already holds; slots held by other teachers are never counted.
            var availableHours = 0;
            for (var level = 0; level < SchoolConstants.LevelCount; level++)
            {
                if (selectedLevel >= 0 && level != selectedLevel) continue;

                var slots = new List<SlotView>();
                foreach (var group in _groups.Where(g => g.LevelIndex == level))
                {
                    for (var subject = 0; subject < SchoolConstants.SubjectCount; subject++)
                    {
                        if (!SchoolConstants.TeacherCanTeach(teacher, subject)) continue;
                        if (!IsSubjectActive(group.LevelIndex, subject)) continue;

                        var current = SchoolDataService.GetAssignmentTeacherId(
                            _assignments, group.LevelIndex, group.GroupNum, subject);
                        // Slots owned by someone else are hidden, so this view cannot take a slot
                        // away from another teacher.
                        if (current > 0 && current != teacher.Id) continue;

                        // The slot label ends with its weekly hours in brackets, taken from the
                        // curriculum entry for that level and subject.
                        var hours = SubjectWeeklyHours(group.LevelIndex, subject);
                        slots.Add(new SlotView
                        {
                            Tag = new SlotTag
                            {
                                Level = group.LevelIndex,
                                Group = group.GroupNum,
                                Subject = subject,
                                TeacherId = teacher.Id
                            },
                            Label = $"{group.Code} · {SchoolConstants.SubjectNames[subject]} ({hours})",
                            IsAssigned = current == teacher.Id
                        });
                        availableHours += hours;
                    }
                }

                // A level with no eligible slot gets no card at all.
                if (slots.Count == 0) continue;
                // Recomputes this card's hours from the slot tags. It matches what this level
                // added to availableHours.
                var levelHours = slots.Sum(s => SubjectWeeklyHours(s.Tag.Level, s.Tag.Subject));
                SlotsPanel.Children.Add(CreateLevelSection(level, slots, levelHours));
            }

            // Assigned hours cover all of the teacher's active assignments whatever the level
            // filter, while the available hours respect the filter.
            TeacherAssignedCountText.Text = TeacherAssignedHours(teacher.Id).ToString();
            TeacherAvailableCountText.Text = availableHours.ToString();
            if (SlotsPanel.Children.Count == 0)
                AddEmptyMessage(SlotsPanel, "لا توجد خانات متاحة لهذا الأستاذ ضمن المستوى المحدد.");
        }

        private FrameworkElement CreateLevelSection(int level, IList<SlotView> slots, int levelHours)
        {
            // Builds one fixed-width card per level: a coloured header with the level name, total
            // hours and slot count, then one checkbox per slot carrying its SlotTag.
            // CollectCheckedSlots walks exactly this Border, StackPanel, Panel, CheckBox nesting,
            // so changing the nesting here changes what Save collects.
            var card = new Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = _borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 6, 6),
                Width = 210,
                VerticalAlignment = VerticalAlignment.Top
            };

            var stack = new StackPanel();
            var headerBorder = new Border
            {
                Background = level % 2 == 0 ? _headerBrush : _navyBrush,
                CornerRadius = new CornerRadius(8, 8, 0, 0),
                Padding = new Thickness(8, 4, 8, 4)
            };
            headerBorder.Child = new TextBlock
            {
                Text = $"{SchoolConstants.LevelNames[level]} · {levelHours}س · {slots.Count}",
                Foreground = System.Windows.Media.Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            stack.Children.Add(headerBorder);

            // This inner StackPanel is the Panel that CollectCheckedSlots looks inside for
            // checkboxes; the header above it is a Border and is skipped.
            var rows = new StackPanel { Margin = new Thickness(4) };
            foreach (var slot in slots)
            {
                var check = new CheckBox
                {
                    Content = slot.Label,
                    IsChecked = slot.IsAssigned,
                    Tag = slot.Tag,
                    Margin = new Thickness(1),
                    Padding = new Thickness(4, 2, 4, 2),
                    FontFamily = (FontFamily)FindResource("ZensalixFontUi"),
                    FontSize = 10,
                    Background = slot.IsAssigned ? _softBlueBrush : System.Windows.Media.Brushes.White,
                    BorderBrush = _borderBrush,
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Both states share one handler, which reads IsChecked to decide between assigning
                // and releasing.
                check.Checked += SlotCheckChanged;
                check.Unchecked += SlotCheckChanged;
                rows.Children.Add(check);
            }

            stack.Children.Add(rows);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Applies one checkbox toggle to the in-memory list without saving. It is persisted by
        /// Save or by any later action that saves the list.
        /// </summary>
        private void SlotCheckChanged(object sender, RoutedEventArgs e)
        {
            if (_updatingControls) return;
            if (sender is not CheckBox cb) return;
            if (cb.Tag is not SlotTag tag) return;
            // When assignments are locked, the toggle is undone. The revert runs under the guard
            // because setting IsChecked raises Checked or Unchecked again, which would otherwise
            // re-enter this handler.
            if (!ReferentialIntegrity.CanModifyAssignments(out var lockReason))
            {
                _updatingControls = true;
                try { cb.IsChecked = !(cb.IsChecked ?? false); }
                finally { _updatingControls = false; }
                ZensalixDialog.Show(lockReason, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (cb.IsChecked == true)
            {
                // Checking assigns the slot to the teacher in the tag, the one whose cards were
                // built.
                SchoolDataService.SetAssignment(_assignments, tag.Level, tag.Group, tag.Subject, tag.TeacherId);
                cb.Background = _softBlueBrush;
            }
            else
            {
                // Unchecking clears the slot only while this teacher still owns it, so an
                // assignment held by someone else is left as it is.
                var owner = SchoolDataService.GetAssignmentTeacherId(_assignments, tag.Level, tag.Group, tag.Subject);
                if (owner == tag.TeacherId)
                {
                    SchoolDataService.SetAssignment(_assignments, tag.Level, tag.Group, tag.Subject, 0);
                    cb.Background = System.Windows.Media.Brushes.White;
                }
            }
            UpdateAssignmentStats();
            // Only the assigned-hours badge is refreshed; the available-hours badge and the cards
            // are not rebuilt for a single toggle.
            TeacherAssignedCountText.Text = TeacherAssignedHours(tag.TeacherId).ToString();
        }

        /// <summary>
        /// Gives the selected teacher every empty, active, teachable slot within the level filter.
        /// Slots already owned by anyone, this teacher included, are skipped, so added counts only
        /// new assignments. The changes stay in memory until a save.
        /// </summary>
        private void SelectAllAvailable_Click(object sender, RoutedEventArgs e)
        {
            // The lock is checked before the teacher, so a locked state is reported even when no
            // teacher is selected.
            if (!ReferentialIntegrity.CanModifyAssignments(out var lockReason))
            {
                ZensalixDialog.Show(lockReason, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (TeacherCombo.SelectedItem is not Teacher teacher) return;
            var selectedLevel = LevelFilterCombo.SelectedIndex <= 0
                ? -1
                : LevelFilterCombo.SelectedIndex - 1;
            var added = 0;
            foreach (var group in _groups)
            {
                if (selectedLevel >= 0 && group.LevelIndex != selectedLevel) continue;
                for (var subject = 0; subject < SchoolConstants.SubjectCount; subject++)
                {
                    if (!SchoolConstants.TeacherCanTeach(teacher, subject)) continue;
                    if (!IsSubjectActive(group.LevelIndex, subject)) continue;
                    var current = SchoolDataService.GetAssignmentTeacherId(
                        _assignments, group.LevelIndex, group.GroupNum, subject);
                    // Only a zero owner counts as empty; this is what keeps a slot held by another
                    // teacher from being overwritten.
                    if (current != 0) continue;
                    SchoolDataService.SetAssignment(_assignments, group.LevelIndex, group.GroupNum, subject, teacher.Id);
                    added++;
                }
            }
            // The cards are rebuilt so the new assignments show up as checked boxes.
            RefreshTeacherMode();
            UpdateAssignmentStats();
            if (added == 0)
                ZensalixDialog.Show("لا توجد خانات فارغة متاحة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Removes every assignment of the selected teacher across all levels, ignoring the level
        /// filter, after a confirmation that shows the count. Nothing happens when the teacher has
        /// none. The removal is not saved here.
        /// </summary>
        private void ClearTeacherAssignments_Click(object sender, RoutedEventArgs e)
        {
            if (!ReferentialIntegrity.CanModifyAssignments(out var lockReason))
            {
                ZensalixDialog.Show(lockReason, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (TeacherCombo.SelectedItem is not Teacher teacher) return;
            var count = _assignments.Count(a => a.TeacherId == teacher.Id);
            if (count == 0) return;
            if (ZensalixDialog.Show($"مسح {count} إسناد للأستاذ «{teacher.Name}»؟",
                "حصة", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            _assignments.RemoveAll(a => a.TeacherId == teacher.Id);
            RefreshTeacherMode();
            UpdateAssignmentStats();
        }

        // ================================================================
        // وضع 2: المصفوفة
        // ================================================================

        private void BuildGridMode()
        {
            // Rebuilds the matrix completely. Column 0 holds subject names, and each filtered
            // group gets a column. Each subject active in at least one shown group gets a row, so
            // subjects inactive in every shown group get none.
            MatrixGrid.Children.Clear();
            MatrixGrid.RowDefinitions.Clear();
            MatrixGrid.ColumnDefinitions.Clear();

            var gridGroups = GridFilteredGroups();
            var visibleSubjects = Enumerable.Range(0, SchoolConstants.SubjectCount)
                .Where(s => gridGroups.Any(g => IsSubjectActive(g.LevelIndex, s)))
                .ToList();

            // The name column has a fixed width, while group columns share the rest equally and
            // never shrink below 112.
            MatrixGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130), MinWidth = 110 });
            foreach (var _ in gridGroups)
                MatrixGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 112 });

            // Row 0 is the header row of group codes, and subject rows follow from row 1.
            MatrixGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            foreach (var _ in visibleSubjects)
                MatrixGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(34) });

            AddMatrixHeader(0, 0, "المادة", _navyBrush);
            for (var c = 0; c < gridGroups.Count; c++)
                AddMatrixHeader(c + 1, 0, gridGroups[c].Code, _headerBrush);

            // Combos are created and given their SelectedValue under the guard, so the initial
            // selection does not reach MatrixCombo_SelectionChanged and trigger a save for each
            // cell.
            _updatingControls = true;
            try
            {
                for (var r = 0; r < visibleSubjects.Count; r++)
                {
                    var subject = visibleSubjects[r];
                    AddMatrixHeader(0, r + 1, SchoolConstants.SubjectNames[subject], _navyBrush);

                    for (var c = 0; c < gridGroups.Count; c++)
                    {
                        var group = gridGroups[c];
                        // A subject that is active for some shown groups but not for this group's
                        // level gets a placeholder cell instead of a combo.
                        if (!IsSubjectActive(group.LevelIndex, subject))
                        {
                            AddInactiveMatrixCell(c + 1, r + 1);
                            continue;
                        }

                        // A new choice list is built for every cell, so no two combos share an
                        // ItemsSource.
                        var choices = BuildTeacherChoices(subject);
                        var combo = new ComboBox
                        {
                            ItemsSource = choices,
                            DisplayMemberPath = "Name",
                            SelectedValuePath = "Id",
                            Tag = new SlotTag
                            {
                                Level = group.LevelIndex,
                                Group = group.GroupNum,
                                Subject = subject
                            },
                            Margin = new Thickness(2),
                            MinHeight = 26,
                            Padding = new Thickness(3, 1, 3, 1),
                            Background = System.Windows.Media.Brushes.White,
                            BorderBrush = _borderBrush,
                            FontSize = 11,
                            FontFamily = (FontFamily)FindResource("ZensalixFontUi")
                        };
                        var assigned = SchoolDataService.GetAssignmentTeacherId(
                            _assignments, group.LevelIndex, group.GroupNum, subject);
                        // The selection is made by teacher id; an id of 0 matches the unassigned
                        // entry at the top of the list.
                        combo.SelectedValue = assigned;
                        combo.SelectionChanged += MatrixCombo_SelectionChanged;
                        Grid.SetColumn(combo, c + 1);
                        Grid.SetRow(combo, r + 1);
                        MatrixGrid.Children.Add(combo);
                    }
                }
            }
            finally { _updatingControls = false; }

            // The message tells apart having no groups at all from a level filter that matches
            // none.
            if (gridGroups.Count == 0)
                AddEmptyMessage(MatrixGrid, _groups.Count == 0
                    ? "لا توجد أفواج. عيّن الأفواج أولاً." : "لا توجد أفواج ضمن المستوى المحدد.");
        }

        /// <summary>
        /// Choice list for one matrix cell: an unassigned entry with Id 0 first, then every teacher
        /// able to teach the subject, sorted by name.
        /// </summary>
        private List<TeacherChoice> BuildTeacherChoices(int subject)
        {
            var choices = new List<TeacherChoice> { new() { Id = 0, Name = "— غير مُسنَد —" } };
            choices.AddRange(_teachers.Where(t => SchoolConstants.TeacherCanTeach(t, subject))
                .OrderBy(t => t.Name)
                .Select(t => new TeacherChoice { Id = t.Id, Name = t.Name }));
            return choices;
        }

        /// <summary>
        /// Each change in the matrix is written to the list and saved immediately, unlike edits in
        /// teacher mode.
        /// </summary>
        private void MatrixCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingControls) return;
            if (sender is not ComboBox cb) return;
            if (cb.Tag is not SlotTag tag) return;
            if (!ReferentialIntegrity.CanModifyAssignments(out var lockReason))
            {
                // Reverts to the previously selected teacher taken from RemovedItems, or to 0 when
                // nothing was selected before. The guard keeps the revert from re-entering this
                // handler.
                var previousId = 0;
                if (e.RemovedItems.Count > 0 && e.RemovedItems[0] is TeacherChoice removed)
                    previousId = removed.Id;
                _updatingControls = true;
                try { cb.SelectedValue = previousId; }
                finally { _updatingControls = false; }
                ZensalixDialog.Show(lockReason, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Falls back to 0 when SelectedValue is not an int, for example when the selection is
            // cleared.
            var teacherId = cb.SelectedValue is int value ? value : 0;
            // Grid-mode tags carry no teacher id, so the teacher always comes from the combo.
            SchoolDataService.SetAssignment(_assignments, tag.Level, tag.Group, tag.Subject, teacherId);
            SchoolDataService.SaveAssignments(_assignments);
            UpdateAssignmentStats();
        }

        /// <summary>
        /// Adds a header cell with white text at the given grid position. It is used for the
        /// corner, the group codes along row 0 and the subject names down column 0.
        /// </summary>
        private void AddMatrixHeader(int column, int row, string text, System.Windows.Media.Brush background)
        {
            var border = new Border
            {
                Background = background,
                BorderBrush = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(0.5),
                Padding = new Thickness(3),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 10,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    LineHeight = 13
                }
            };
            Grid.SetColumn(border, column);
            Grid.SetRow(border, row);
            MatrixGrid.Children.Add(border);
        }

        /// <summary>
        /// Draws the placeholder for a subject that does not apply to this group's level.
        /// </summary>
        private void AddInactiveMatrixCell(int column, int row)
        {
            var border = new Border
            {
                Background = _inactiveBrush,
                BorderBrush = _borderBrush,
                BorderThickness = new Thickness(0.5),
                Child = new TextBlock
                {
                    Text = "—",
                    Foreground = (System.Windows.Media.Brush)FindResource("ZensalixTextMutedBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(border, column);
            Grid.SetRow(border, row);
            MatrixGrid.Children.Add(border);
        }

        /// <summary>المادة موجودة في المنهج الحالي (نشطة).</summary>
        private bool IsSubjectActive(int level, int subject)
        {
            // All four conditions must hold. The bounds are checked before indexing, so
            // out-of-range values read as inactive instead of throwing, and a missing entry also
            // reads as inactive.
            return _curriculum is not null
                   && level is >= 0 and < SchoolConstants.LevelCount
                   && subject is >= 0 and < SchoolConstants.SubjectCount
                   && _curriculum[level, subject] is { IsActive: true };
        }

        // ================================================================
        // وضع 3: إسناد حسب المادة
        // ================================================================

        private int _subjectModeSubject = -1;
        /// <summary>
        /// Subject-mode selection, next to the subject index just above it. A subject of -1 means
        /// none is chosen, and a teacher id of 0 means no teacher is chosen. Both survive mode
        /// switches and are corrected by EnsureSubjectSelection and RebuildSubjectTeachers.
        /// </summary>
        private int _subjectModeTeacherId;

        /// <summary>
        /// The order matters. The selection is validated first, the teacher cards then fill the
        /// colour map, and the group cards read those colours last.
        /// </summary>
        private void BuildSubjectMode()
        {
            EnsureSubjectSelection();
            RebuildSubjectChips();
            RebuildSubjectTeachers();
            RebuildSubjectGroups();
        }

        /// <summary>
        /// Keeps the chosen subject if it is still listed; otherwise it falls back to the first
        /// listed subject and clears the chosen teacher. When no subject is listed, both values are
        /// reset.
        /// </summary>
        private void EnsureSubjectSelection()
        {
            var active = SubjectModeSubjects();
            if (active.Count == 0)
            {
                _subjectModeSubject = -1;
                _subjectModeTeacherId = 0;
                return;
            }
            if (!active.Contains(_subjectModeSubject))
            {
                _subjectModeSubject = active[0];
                _subjectModeTeacherId = 0;
            }
        }

        /// <summary>
        /// Lists subjects for the chips: those SchoolConstants marks for teacher counts that are
        /// also active at the level of at least one existing group.
        /// </summary>
        private List<int> SubjectModeSubjects()
        {
            var list = new List<int>();
            for (var s = 0; s < SchoolConstants.SubjectCount; s++)
            {
                if (!SchoolConstants.SubjectShowsInTeacherCounts(s)) continue;
                if (!_groups.Any(g => IsSubjectActive(g.LevelIndex, s))) continue;
                list.Add(s);
            }
            return list;
        }

        /// <summary>الأساتذة الذين يمكنهم التدريس في هذه المادة مرتبين بالاسم.</summary>
        private List<Teacher> TeachersForSubject(int subject)
        {
            // Sorting by name keeps the palette position, and so each teacher's colour, the same
            // across rebuilds while the teacher list is unchanged.
            return _teachers
                .Where(t => SchoolConstants.TeacherCanTeach(t, subject))
                .OrderBy(t => t.Name)
                .ToList();
        }

        // ---------------- الألوان ----------------

        /// <summary>ألوان متنوعة وعصرية (مشبعة لكنها مريحة للعين) للأساتذة.</summary>
        private static readonly System.Windows.Media.Color[] TeacherPalette =
        {
            System.Windows.Media.Color.FromRgb(56, 189, 248),   // سماوي
            System.Windows.Media.Color.FromRgb(251, 146, 60),   // برتقالي
            System.Windows.Media.Color.FromRgb(52, 211, 153),   // أخضر زمردي
            System.Windows.Media.Color.FromRgb(244, 114, 182),  // وردي
            System.Windows.Media.Color.FromRgb(167, 139, 250),  // بنفسجي
            System.Windows.Media.Color.FromRgb(250, 204, 21),   // ذهبي
            System.Windows.Media.Color.FromRgb(45, 212, 191),   // فيروزي
            System.Windows.Media.Color.FromRgb(248, 113, 113),  // أحمر لطيف
            System.Windows.Media.Color.FromRgb(96, 165, 250),   // أزرق
            System.Windows.Media.Color.FromRgb(163, 230, 53),   // ليموني
            System.Windows.Media.Color.FromRgb(251, 113, 133),  // كرزي
            System.Windows.Media.Color.FromRgb(125, 211, 252)   // سماوي فاتح
        };

        /// <summary>
        /// Maps a teacher id to a palette colour for the subject currently shown; it is cleared and
        /// refilled by every RebuildSubjectTeachers.
        /// </summary>
        private readonly Dictionary<int, System.Windows.Media.Color> _subjectTeacherColors = new();

        /// <summary>يلوّن كل أستاذ يدرّس هذه المادة بلونه الخاص (مرة واحدة قبل الرسم).</summary>
        private void AssignTeacherColors(IList<Teacher> teachers)
        {
            // Colours cycle through the 12-entry palette by position. The thirteenth teacher, at
            // index 12, gets 12 % 12 = 0 and reuses the first colour.
            _subjectTeacherColors.Clear();
            for (var i = 0; i < teachers.Count; i++)
                _subjectTeacherColors[teachers[i].Id] = TeacherPalette[i % TeacherPalette.Length];
        }

        private System.Windows.Media.Color ColorForTeacher(int teacherId)
        {
            // An id missing from the map, such as an owner outside the current teacher list, gets
            // a neutral grey.
            return _subjectTeacherColors.TryGetValue(teacherId, out var c)
                ? c
                : System.Windows.Media.Color.FromRgb(148, 163, 184); // رمادي افتراضي لغير مُسنَد
        }

        // ================= دوال الألوان العصرية =================

        private static System.Windows.Media.Color Lighten(System.Windows.Media.Color c, double amount)
        {
            // The amount is clamped to 0..1, and each channel moves that fraction of the way to
            // 255, truncated by the byte cast. Red 56 at 0.28 becomes 56 + 199 × 0.28 = 111.72,
            // which is stored as 111.
            amount = Math.Max(0, Math.Min(1, amount));
            return System.Windows.Media.Color.FromRgb(
                (byte)(c.R + (255 - c.R) * amount),
                (byte)(c.G + (255 - c.G) * amount),
                (byte)(c.B + (255 - c.B) * amount));
        }

        private static System.Windows.Media.Color Darken(System.Windows.Media.Color c, double amount)
        {
            // Each channel is scaled down toward 0 by the clamped amount and truncated. 248 at
            // 0.06 becomes 233.12, which is stored as 233.
            amount = Math.Max(0, Math.Min(1, amount));
            return System.Windows.Media.Color.FromRgb(
                (byte)(c.R * (1 - amount)),
                (byte)(c.G * (1 - amount)),
                (byte)(c.B * (1 - amount)));
        }

        /// <summary>فرشاة شفافة عصرية بدل الألوان الصارخة.</summary>
        private static System.Windows.Media.Brush SoftFill(System.Windows.Media.Color color, double opacity)
        {
            // Alpha is the opacity scaled to 0..255 and rounded, so 0.85 gives 216.75, stored as
            // 217. The opacity is not clamped here; every caller passes a value between 0.15 and
            // 1.
            return new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb((byte)Math.Round(255 * opacity), color.R, color.G, color.B));
        }

        /// <summary>تدرّج لوني عصري من فاتح إلى لون أعمق (للحالة المختارة).</summary>
        private static System.Windows.Media.Brush GradientFill(System.Windows.Media.Color color, bool vivid)
        {
            // تدرّج أنعم: فاتح جداً → لون الأستاذ → لون متوسط (مريح للعين)
            var start = vivid ? Lighten(color, 0.28) : Lighten(color, 0.55);
            // In vivid mode the stops are a lighter start, the colour itself at the middle and a
            // slightly darker end. In soft mode all three stops are lightened tints, palest at the
            // start.
            var mid = vivid ? color : Lighten(color, 0.22);
            var end = vivid ? Darken(color, 0.06) : Lighten(color, 0.08);
            var brush = new System.Windows.Media.LinearGradientBrush();
            brush.GradientStops.Add(new System.Windows.Media.GradientStop(start, 0));
            brush.GradientStops.Add(new System.Windows.Media.GradientStop(mid, 0.5));
            brush.GradientStops.Add(new System.Windows.Media.GradientStop(end, 1));
            // The gradient runs diagonally from the top-left to the bottom-right of the element.
            brush.StartPoint = new System.Windows.Point(0, 0);
            brush.EndPoint = new System.Windows.Point(1, 1);
            return brush;
        }

        // ---------------- المواد (الشرائح العلوية) ----------------

        private void RebuildSubjectChips()
        {
            // Rebuilds one chip per listed subject, and the selected chip gets a vivid fill, a
            // thicker border and a shadow. Clicking the label selects the subject, while the
            // button on each chip starts the automatic distribution for that subject.
            SubjectChipsPanel.Children.Clear();
            var subjects = SubjectModeSubjects();
            if (subjects.Count == 0)
            {
                SubjectChipsPanel.Children.Add(new TextBlock
                {
                    Text = "لا توجد مواد نشطة في المنهج.",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)),
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                return;
            }

            // زر/حاوية لكل مادة: الضغط على الاسم يختار المادة، وزر «توزيع آلي»
            // يوزّع أفواجها تلقائياً بالعدل.
            foreach (var subject in subjects)
            {
                // The chip and button colours invert for the selected subject, so its auto button
                // turns white with dark text.
                var selected = subject == _subjectModeSubject;

                var chip = new Border
                {
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(8, 6, 8, 6),
                    Margin = new Thickness(0, 0, 8, 6)
                };
                chip.Background = selected
                    ? GradientFill(System.Windows.Media.Color.FromRgb(56, 189, 248), vivid: true)
                    : SoftFill(System.Windows.Media.Colors.White, 0.85);
                chip.BorderBrush = selected
                    ? SoftFill(System.Windows.Media.Color.FromRgb(14, 165, 233), 0.9)
                    : SoftFill(System.Windows.Media.Color.FromRgb(125, 211, 252), 0.8);
                chip.BorderThickness = new Thickness(selected ? 2 : 1);
                chip.Effect = selected
                    ? new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = 10, ShadowDepth = 1, Opacity = 0.18,
                        Color = System.Windows.Media.Color.FromRgb(56, 189, 248)
                    }
                    : null;

                var stack = new StackPanel { Orientation = Orientation.Horizontal };

                // The subject index travels in Tag so that the shared click handlers can read it
                // back.
                var label = new Border
                {
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = subject,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Padding = new Thickness(6, 2, 8, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = SchoolConstants.TeacherCountDisplayName(subject),
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        Foreground = selected
                            ? System.Windows.Media.Brushes.White
                            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(3, 105, 161)),
                        FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                label.MouseLeftButtonUp += SubjectChip_Click;

                var autoBtn = new Button
                {
                    Content = "توزيع آلي",
                    Tag = subject,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Margin = new Thickness(4, 0, 0, 0),
                    Padding = new Thickness(10, 4, 10, 4),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                    Foreground = selected
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(3, 105, 161))
                        : System.Windows.Media.Brushes.White,
                    Background = selected
                        ? System.Windows.Media.Brushes.White
                        : GradientFill(System.Windows.Media.Color.FromRgb(251, 146, 60), vivid: true),
                    BorderThickness = new Thickness(0),
                    ToolTip = "توزيع أفواج هذه المادة تلقائياً على أساتذتها",
                    Template = CreatePillButtonTemplate()
                };
                autoBtn.Click += SubjectDistribute_Click;

                stack.Children.Add(label);
                stack.Children.Add(autoBtn);
                chip.Child = stack;

                SubjectChipsPanel.Children.Add(chip);
            }
        }

        /// <summary>
        /// Choosing the subject already shown does nothing. A new subject clears the chosen
        /// teacher, so RebuildSubjectTeachers selects that subject's first teacher.
        /// </summary>
        private void SubjectChip_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement el || el.Tag is not int subject) return;
            if (_subjectModeSubject == subject) return;
            _subjectModeSubject = subject;
            _subjectModeTeacherId = 0;
            RebuildSubjectChips();
            RebuildSubjectTeachers();
            RebuildSubjectGroups();
            e.Handled = true; // تجنب تمرير النقر إلى العناصر الأب
        }

        /// <summary>يوزّع أفواج المادة المختارة تلقائياً على أساتذتها بالعدل.</summary>
        private void SubjectDistribute_Click(object sender, RoutedEventArgs e)
        {
            // Replaces the assignments of one subject through AssignmentAutoService after
            // confirmation. It refuses when assignments are locked or when no teacher can teach
            // the subject.
            if (sender is not Button btn || btn.Tag is not int subject) return;

            if (!ReferentialIntegrity.CanModifyAssignments(out var lockReason))
            {
                ZensalixDialog.Show(lockReason, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var subjectName = SchoolConstants.TeacherCountDisplayName(subject);
            var teacherCount = TeachersForSubject(subject).Count;
            if (teacherCount == 0)
            {
                ZensalixDialog.Show($"لا يوجد أساتذة لمادة «{subjectName}».",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = ZensalixDialog.Show(
                $"توزيع أفواج «{subjectName}» تلقائياً على {teacherCount} أستاذ؟\n" +
                "سيتم استبدال إسنادات هذه المادة فقط.",
                "حصة", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Captured by the lambda, so the result computed inside the progress dialog is still
            // available afterwards.
            AssignmentAutoService.Result? result = null;
            try
            {
                // The distribution and the save both run inside the dialog's callback. An
                // exception from either is shown, and the method returns without rebuilding the
                // views.
                WaitProgressDialog.Run(Window.GetWindow(this), "توزيع المادة...", () =>
                {
                    result = AssignmentAutoService.AutoAssignSubject(
                        _assignments, _teachers, _groups, _curriculum, subject);
                    SchoolDataService.SaveAssignments(_assignments);
                });
            }
            catch (System.Exception ex)
            {
                ZensalixDialog.Show($"تعذّر التوزيع الآلي:\n{ex.Message}", "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Focuses the view on the subject just distributed and clears the teacher, so the
            // first teacher is picked again.
            _subjectModeSubject = subject;
            _subjectModeTeacherId = 0;
            UpdateAssignmentStats();
            BuildSubjectMode();

            // Message() is reached only when the callback set a result; otherwise the line after
            // the title is empty.
            ZensalixDialog.Show(
                $"تم توزيع «{subjectName}».\n\n{result?.Message()}",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---------------- بطاقات الأساتذة ----------------

        private void RebuildSubjectTeachers()
        {
            // Rebuilds the teacher cards for the chosen subject and also refills the colour map
            // that RebuildSubjectGroups reads, so it must run before that method.
            SubjectTeachersPanel.Children.Clear();
            if (_subjectModeSubject < 0)
            {
                SubjectModeHintText.Text = "اختر مادة أولاً";
                return;
            }

            // The list covers teachers of the chosen subject only, not of its grouped parts, and
            // its order decides the colours.
            var teachers = TeachersForSubject(_subjectModeSubject);
            AssignTeacherColors(teachers);

            // تحقق أن الأستاذ المختار لا يزال يدرّس المادة
            if (_subjectModeTeacherId > 0
                && teachers.All(t => t.Id != _subjectModeTeacherId))
                _subjectModeTeacherId = 0;

            // اختيار تلقائي إن لم يُختر أحد
            if (_subjectModeTeacherId <= 0 && teachers.Count > 0)
                _subjectModeTeacherId = teachers[0].Id;

            // With no teacher for the subject, the panel shows a hint and no card, and the chosen
            // teacher stays 0.
            if (teachers.Count == 0)
            {
                SubjectModeHintText.Text = "لا يوجد أساتذة لهذه المادة";
                SubjectTeachersPanel.Children.Add(new TextBlock
                {
                    Text = "أضف أساتذة يدرّسون هذه المادة من صفحة الأساتذة.",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                    Margin = new Thickness(0, 4, 0, 0)
                });
                return;
            }

            SubjectModeHintText.Text = "اضغط أستاذاً ثم اختر الأفواج لتلوينها بلونه";

            foreach (var teacher in teachers)
            {
                var color = ColorForTeacher(teacher.Id);
                // The selected card gets a vivid gradient, a thicker border and a stronger shadow
                // in the teacher's own colour.
                var selected = teacher.Id == _subjectModeTeacherId;

                var assignedForTeacher = TeacherAssignedHours(teacher.Id);
                // The caption shows the teacher's hours in this subject, counting its grouped
                // parts, then their total assigned hours in brackets. For example, 6 subject hours
                // out of 18 in all reads as 6س (18).
                var subjectAssigned = TeacherSubjectAssignedHours(teacher.Id, _subjectModeSubject);

                var card = new Border
                {
                    CornerRadius = new CornerRadius(16),
                    Padding = new Thickness(12, 9, 12, 9),
                    Margin = new Thickness(0, 0, 8, 6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = teacher.Id,
                    Background = GradientFill(color, selected),
                    BorderBrush = SoftFill(Darken(color, selected ? 0.05 : 0), 0.85),
                    BorderThickness = new Thickness(selected ? 2.4 : 1.2),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = selected ? 14 : 8,
                        ShadowDepth = 2,
                        Opacity = selected ? 0.22 : 0.12,
                        Color = color
                    }
                };

                // نص واضح: أبيض على الألوان الداكنة، وأسود واضح على الفاتحة
                var nameBrush = (selected && IsDarkEnough(color))
                    ? System.Windows.Media.Brushes.White
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
                // White text is used only on the selected card, and only when its colour passes
                // IsDarkEnough; unselected cards always use dark text over their paler gradient.
                var metaBrush = (selected && IsDarkEnough(color))
                    ? SoftFill(System.Windows.Media.Colors.White, 0.95)
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85));

                var stack = new StackPanel();
                stack.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(teacher.Name) ? $"#{teacher.Id}" : teacher.Name,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = nameBrush,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontTitle")
                });

                stack.Children.Add(new TextBlock
                {
                    Text = $"{subjectAssigned}س ({assignedForTeacher})",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 4, 0, 0),
                    Foreground = metaBrush,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi")
                });

                card.Child = stack;
                // The card's Tag holds the teacher id, which the click handler reads back.
                card.MouseLeftButtonUp += SubjectTeacherCard_Click;
                SubjectTeachersPanel.Children.Add(card);
            }
        }

        /// <summary>هل اللون داكن بما يكفي لنص أبيض واضح؟</summary>
        private static bool IsDarkEnough(System.Windows.Media.Color c)
        {
            // Perceived brightness from standard luma weights, scaled to 0..1. For (56, 189, 248)
            // it is 16.744 + 110.943 + 28.272 = 155.959, divided by 255 gives about 0.61, which is
            // below 0.72, so white text is chosen.
            var lum = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
            return lum < 0.72;
        }

        /// <summary>قالب زر عصري بزوايا دائرية بالكامل.</summary>
        private static System.Windows.Controls.ControlTemplate CreatePillButtonTemplate()
        {
            // Replaces the button's visuals with a rounded border whose Background and Padding are
            // bound from the button itself. The button's BorderBrush and BorderThickness are not
            // used. The template has no triggers, so hovering or pressing does not change its
            // look.
            var template = new System.Windows.Controls.ControlTemplate(typeof(Button));
            var borderFactory = new System.Windows.FrameworkElementFactory(typeof(Border));
            borderFactory.SetBinding(Border.BackgroundProperty,
                new System.Windows.Data.Binding("Background") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            borderFactory.SetBinding(Border.PaddingProperty,
                new System.Windows.Data.Binding("Padding") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            var contentFactory = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            contentFactory.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentFactory.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            borderFactory.AppendChild(contentFactory);
            template.VisualTree = borderFactory;
            return template;
        }

        /// <summary>
        /// Choosing a teacher changes only what a later group click will do. Both card sets are
        /// rebuilt to show the new selection, the owner highlights and the cursors.
        /// </summary>
        private void SubjectTeacherCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Border border || border.Tag is not int teacherId) return;
            _subjectModeTeacherId = teacherId;
            RebuildSubjectTeachers();
            RebuildSubjectGroups();
            e.Handled = true;
        }

        // ---------------- بطاقات الأفواج ----------------

        private void RebuildSubjectGroups()
        {
            // Builds one card per group where any part of the subject is active, ordered by level
            // and then by group number. Each card shows the group code, the combined weekly hours
            // and the owner, coloured in the owner's palette colour. The loop also counts assigned
            // groups and total hours for the summary line.
            SubjectGroupsPanel.Children.Clear();
            if (_subjectModeSubject < 0)
            {
                SubjectGroupsSummaryText.Text = "";
                return;
            }

            var groups = _groups
                .Where(g => IsSubjectModeGroupActive(g.LevelIndex, _subjectModeSubject))
                .OrderBy(g => g.LevelIndex).ThenBy(g => g.GroupNum)
                .ToList();

            var assignedCount = 0;
            var totalHours = 0;

            foreach (var group in groups)
            {
                // Hours add up across all parts of the unit, so a grouped subject shows its
                // combined load.
                var hours = SubjectModeWeeklyHours(group.LevelIndex, _subjectModeSubject);
                totalHours += hours;
                var ownerId = GetSubjectModeOwner(group.LevelIndex, group.GroupNum, _subjectModeSubject);
                // A group counts as assigned when any of its parts has an owner.
                if (ownerId > 0) assignedCount++;

                // If the owner id is not among the loaded teachers, the card keeps the colour fill
                // but shows the unassigned text.
                var owner = ownerId > 0
                    ? _teachers.FirstOrDefault(t => t.Id == ownerId)
                    : null;
                var color = ownerId > 0
                    ? ColorForTeacher(ownerId)
                    : System.Windows.Media.Color.FromRgb(226, 232, 240); // رمادي شفاف لغير مُسنَد

                // Only groups owned by the chosen teacher get the thicker border.
                var isSelectedOwner = ownerId > 0 && ownerId == _subjectModeTeacherId;
                // Cards show a hand cursor only once a teacher is chosen. Clicks are still handled
                // without one and lead to a prompt.
                var clickable = _subjectModeTeacherId > 0;

                // نص واضح فوق الألوان الشفافة
                var needsLightText = ownerId > 0 && (isSelectedOwner || IsDarkEnough(color));
                // Light text is used on every owned card whose colour is dark enough and on any
                // card of the chosen teacher; unowned cards always get dark text.
                var mainTextBrush = needsLightText
                    ? System.Windows.Media.Brushes.White
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 23, 42));
                var softTextBrush = needsLightText
                    ? SoftFill(System.Windows.Media.Colors.White, 0.95)
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));

                var card = new Border
                {
                    Width = 136,
                    MinHeight = 96,
                    CornerRadius = new CornerRadius(18),
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 10, 10),
                    Cursor = clickable ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                    Tag = group,
                    Background = ownerId > 0
                        ? GradientFill(color, vivid: true)
                        : SoftFill(System.Windows.Media.Colors.White, 1.0),
                    BorderBrush = ownerId > 0
                        ? SoftFill(Darken(color, 0.05), 0.9)
                        : SoftFill(System.Windows.Media.Color.FromRgb(186, 230, 253), 1.0),
                    BorderThickness = new Thickness(isSelectedOwner ? 2.6 : 1.3),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        BlurRadius = ownerId > 0 ? 12 : 8,
                        ShadowDepth = 2,
                        Opacity = ownerId > 0 ? 0.18 : 0.08,
                        Color = ownerId > 0 ? color : System.Windows.Media.Colors.Black
                    }
                };

                var content = new StackPanel();
                content.Children.Add(new TextBlock
                {
                    Text = group.Code,
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = mainTextBrush,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontTitle")
                });
                content.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Background = ownerId > 0
                        ? SoftFill(System.Windows.Media.Colors.White, 0.28)
                        : SoftFill(System.Windows.Media.Color.FromRgb(56, 189, 248), 0.15),
                    Child = new TextBlock
                    {
                        Text = $"{hours} ساعات",
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = needsLightText
                            ? System.Windows.Media.Brushes.White
                            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(3, 105, 161)),
                        FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi")
                    }
                });
                content.Children.Add(new TextBlock
                {
                    Text = owner is not null
                        ? (string.IsNullOrWhiteSpace(owner.Name) ? $"#{owner.Id}" : owner.Name)
                        : "غير مُسنَد",
                    FontSize = 10,
                    Margin = new Thickness(0, 8, 0, 0),
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = softTextBrush,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi")
                });

                card.Child = content;
                // The click handler reads the group from the card's Tag.
                card.MouseLeftButtonUp += SubjectGroupCard_Click;
                SubjectGroupsPanel.Children.Add(card);
            }

            // The summary reads like assigned 3 / 5 groups with the week's total hours, or a
            // no-groups note when the list is empty.
            SubjectGroupsSummaryText.Text = groups.Count == 0
                ? "لا أفواج لهذه المادة"
                : $"مُسنَد: {assignedCount} / {groups.Count} فوج  ·  {totalHours} ساعة أسبوعياً";

            if (groups.Count == 0)
                SubjectGroupsPanel.Children.Add(new TextBlock
                {
                    Text = "لا توجد أفواج تحتاج هذه المادة في المنهج الحالي.",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                    Margin = new Thickness(4)
                });
        }

        /// <summary>
        /// Writes the chosen teacher onto a group for the whole subject unit, replacing any other
        /// owner, or clears the group when that teacher already owns it. The change is saved right
        /// away. Both teacher and group cards are then rebuilt, because hours and colours change.
        /// </summary>
        private void SubjectGroupCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Border border || border.Tag is not SchoolGroup group) return;
            if (_subjectModeSubject < 0) return;

            // Without a chosen teacher, a click only prompts the user to pick one.
            if (_subjectModeTeacherId <= 0)
            {
                ZensalixDialog.Show("اختر أستاذاً أولاً ثم اضغط على الفوج.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!ReferentialIntegrity.CanModifyAssignments(out var lockReason))
            {
                ZensalixDialog.Show(lockReason, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The current owner is the first owner found among the unit's parts.
            var currentOwnerId = GetSubjectModeOwner(group.LevelIndex, group.GroupNum, _subjectModeSubject);
            var newOwnerId = currentOwnerId == _subjectModeTeacherId
                ? 0  // الضغط مرة أخرى على الفوج نفسه = إلغاء إسناده
                : _subjectModeTeacherId;

            SetSubjectModeAssignment(group.LevelIndex, group.GroupNum, _subjectModeSubject, newOwnerId);
            SchoolDataService.SaveAssignments(_assignments);

            UpdateAssignmentStats();
            // The teacher cards come first so the colour map is current before the group cards are
            // drawn.
            RebuildSubjectTeachers();
            RebuildSubjectGroups();
            e.Handled = true;
        }

        // ================================================================
        // دوال مساعدة لوضع المادة (تتعامل مع مادة 7 وأجزائها الثلاثة معاً)
        // ================================================================

        private static int[] SubjectModeParts(int subject)
            => subject == 7 ? new[] { 7, 8, 10 } : new[] { subject };

        /// <summary>
        /// Subject 7 is handled together with subjects 8 and 10 throughout subject mode, and the
        /// group counts for that unit when any of those parts is active at its level.
        /// </summary>
        private bool IsSubjectModeGroupActive(int level, int subject)
        {
            foreach (var part in SubjectModeParts(subject))
                if (IsSubjectActive(level, part)) return true;
            return false;
        }

        /// <summary>
        /// Sums hours over all parts. There is no activity check here, and SubjectWeeklyHours
        /// returns an entry's units whether or not the entry is active.
        /// </summary>
        private int SubjectModeWeeklyHours(int level, int subject)
        {
            var hours = 0;
            foreach (var part in SubjectModeParts(subject))
                hours += SubjectWeeklyHours(level, part);
            return hours;
        }

        /// <summary>
        /// Checks the parts in the order 7, 8, 10 and returns the first positive owner. If the
        /// parts have different owners, only the first one found is reported.
        /// </summary>
        private int GetSubjectModeOwner(int level, int group, int subject)
        {
            foreach (var part in SubjectModeParts(subject))
            {
                var owner = SchoolDataService.GetAssignmentTeacherId(_assignments, level, group, part);
                if (owner > 0) return owner;
            }
            return 0;
        }

        /// <summary>
        /// Writes the same teacher to every part that is active at the level and leaves inactive
        /// parts untouched; the toggle passes 0 here when it clears a group.
        /// </summary>
        private void SetSubjectModeAssignment(int level, int group, int subject, int teacherId)
        {
            foreach (var part in SubjectModeParts(subject))
            {
                if (!IsSubjectActive(level, part)) continue;
                SchoolDataService.SetAssignment(_assignments, level, group, part, teacherId);
            }
        }

        /// <summary>
        /// Adds up the teacher's active assignments whose subject is one of the unit's parts.
        /// Array.IndexOf returns -1 for any subject outside the unit.
        /// </summary>
        private int TeacherSubjectAssignedHours(int teacherId, int subject)
        {
            var parts = SubjectModeParts(subject);
            var hours = 0;
            foreach (var a in _assignments)
            {
                if (a.TeacherId != teacherId) continue;
                if (Array.IndexOf(parts, a.SubjectIndex) < 0) continue;
                if (!IsSubjectActive(a.LevelIndex, a.SubjectIndex)) continue;
                hours += SubjectWeeklyHours(a.LevelIndex, a.SubjectIndex);
            }
            return hours;
        }

        /// <summary>
        /// Recomputes the page-wide line. Required hours sum every group's active subjects, and
        /// assigned hours sum active assignments whose group exists. Two groups each needing
        /// subjects of 4 and 3 hours give 14 required. One group fully assigned gives 7 assigned
        /// and 7 remaining, and the remaining figure never drops below 0.
        /// </summary>
        private void UpdateAssignmentStats()
        {
            var required = 0;
            foreach (var g in _groups)
                for (var s = 0; s < SchoolConstants.SubjectCount; s++)
                    if (IsSubjectActive(g.LevelIndex, s))
                        required += SubjectWeeklyHours(g.LevelIndex, s);

            var assigned = 0;
            foreach (var a in _assignments)
            {
                if (!IsSubjectActive(a.LevelIndex, a.SubjectIndex)) continue;
                // Assignments for groups that no longer exist add nothing to the assigned total.
                var exists = _groups.Any(g => g.LevelIndex == a.LevelIndex && g.GroupNum == a.GroupNum);
                if (exists) assigned += SubjectWeeklyHours(a.LevelIndex, a.SubjectIndex);
            }

            AssignmentStatsText.Text = $"الحصص المسندة: {assigned} من {required}  |  المتبقي: {Math.Max(0, required - assigned)}";
        }

        /// <summary>
        /// Totals a teacher's active assignments across all levels and subjects. Unlike the stats
        /// line, it does not check that the group exists.
        /// </summary>
        private int TeacherAssignedHours(int teacherId)
        {
            var hours = 0;
            foreach (var a in _assignments)
            {
                if (a.TeacherId != teacherId) continue;
                if (!IsSubjectActive(a.LevelIndex, a.SubjectIndex)) continue;
                hours += SubjectWeeklyHours(a.LevelIndex, a.SubjectIndex);
            }
            return hours;
        }

        /// <summary>عدد الساعات الأسبوعية للمادة في مستواها حسب المنهج.</summary>
        private int SubjectWeeklyHours(int level, int subject)
        {
            // Out-of-range indices or a missing curriculum give 0 instead of throwing.
            if (_curriculum == null || level < 0 || level >= SchoolConstants.LevelCount || subject < 0 || subject >= SchoolConstants.SubjectCount)
                return 0;
            var e = _curriculum[level, subject];
            // A missing entry also gives 0, and the entry's active flag is not consulted.
            return e?.ScheduleUnits ?? 0;
        }

        /// <summary>
        /// Adds a centred, wrapping message to any panel; it is used for the empty states of the
        /// slot cards and the matrix.
        /// </summary>
        private static void AddEmptyMessage(Panel host, string message)
        {
            host.Children.Add(new Border
            {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(247, 249, 252)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10),
                Margin = new Thickness(4),
                Child = new TextBlock
                {
                    Text = message,
                    FontSize = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 122, 153)),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                }
            });
        }
        // ================================================================
        // حفظ / تعبئة / مسح
        // ================================================================

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Subject mode already saves on each click, so here it checks the lock, saves again,
            // recomputes the stats and rebuilds.
            if (_mode == AssignMode.Subject)
            {
                if (!ReferentialIntegrity.CanModifyAssignments(out var subjLock))
                {
                    ZensalixDialog.Show(subjLock, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                SchoolDataService.SaveAssignments(_assignments);
                UpdateAssignmentStats();
                BuildSubjectMode(); // إعادة بناء الألوان والبطاقات
                ZensalixDialog.Show("تم حفظ إسناد المادة بنجاح.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!ReferentialIntegrity.CanModifyAssignments(out var assignLock))
            {
                ZensalixDialog.Show(assignLock, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // In teacher mode the checkboxes currently built are what gets stored. They are passed
            // with the level filter (-1 for all levels) to SyncAssignmentsForTeacher before
            // saving. Grid mode has nothing to collect because each cell already wrote its change.
            if (_mode == AssignMode.Teacher)
            {
                if (TeacherCombo.SelectedItem is not Teacher teacher)
                {
                    ZensalixDialog.Show("يرجى اختيار أستاذ.",
                        "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // Same index-to-level mapping as the filter combos: 0 means all levels, otherwise
                // index minus one.
                var selectedLevel = LevelFilterCombo.SelectedIndex <= 0
                    ? -1
                    : LevelFilterCombo.SelectedIndex - 1;
                var slots = CollectCheckedSlots(teacher.Id);
                SchoolDataService.SyncAssignmentsForTeacher(_assignments, teacher.Id, slots, selectedLevel);
            }

            SchoolDataService.SaveAssignments(_assignments);
            UpdateAssignmentStats();
            // Rebuilding after the save shows the stored state in whichever mode is active.
            RefreshActiveMode();
            ZensalixDialog.Show(_mode == AssignMode.Teacher
                    ? "تم حفظ إسناد الأستاذ بنجاح."
                    : "تم حفظ إسناد الأساتذة بنجاح.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void PrintAssignments_Click(object sender, RoutedEventArgs e)
        {
            // Printing requires activation first. The callback passed to the check navigates the
            // main window to Settings and returns true.
            if (!ActivationService.EnsureActivatedForPrint(() =>
                {
                    (Window.GetWindow(this) as MainWindow)?.Navigate("Settings");
                    return true;
                }))
                return;
            try
            {
                // Saves the in-memory list before the print service runs; Print takes no
                // assignment data from this page.
                SchoolDataService.SaveAssignments(_assignments);
                AssignmentPrintExportService.Print();
            }
            catch (System.Exception ex)
            {
                ZensalixDialog.Show($"تعذّرت طباعة الإسناد:\n{ex.Message}", "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportAssignmentsExcel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Saves first, because the export likewise receives no assignment list from this
                // page.
                SchoolDataService.SaveAssignments(_assignments);
                var path = AssignmentPrintExportService.ExportExcel(null);
                // Opens the exported file, then shows its path; any failure in these steps is
                // shown in the error dialog below.
                AssignmentPrintExportService.OpenFile(path);
                ZensalixDialog.Show($"تم تصدير ملف Excel:\n{path}", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                ZensalixDialog.Show($"تعذّر تصدير Excel:\n{ex.Message}", "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Unlike the other edits, this refuses whenever any timetable exists rather than asking
        /// CanModifyAssignments. After confirmation the list is emptied and saved immediately.
        /// </summary>
        private void ClearAllAssignments_Click(object sender, RoutedEventArgs e)
        {
            if (_assignments == null || _assignments.Count == 0)
            {
                ZensalixDialog.Show("لا يوجد إسناد حالي لحذفه.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (ReferentialIntegrity.HasAnyTimetable())
            {
                ZensalixDialog.Show(
                    "لا يمكن حذف الإسناد لأن هناك جداول توقيت.\n" +
                    "احذف جداول التوقيت أولاً من صفحة جدول التوقيت ثم أعد المحاولة.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The confirmation shows how many assignments will be removed.
            var confirm = ZensalixDialog.Show(
                $"حذف كل الإسنادات الحالية؟\n({_assignments.Count} إسناد)\n\n" +
                "لا يمكن التراجع عن هذا الإجراء.",
                "حصة", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            _assignments.Clear();
            SchoolDataService.SaveAssignments(_assignments);
            UpdateAssignmentStats();
            RefreshActiveMode();
            ZensalixDialog.Show("تم حذف الإسناد الحالي.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Auto assignment for the whole school. It checks the lock and that teachers and groups
        /// exist, then asks for confirmation before AssignmentAutoService rewrites _assignments.
        /// The rewrite and the save both run inside the progress dialog.
        /// </summary>
        private void AutoAssign_Click(object sender, RoutedEventArgs e)
        {
            if (!ReferentialIntegrity.CanModifyAssignments(out var lockReason))
            {
                ZensalixDialog.Show(lockReason, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_teachers == null || _teachers.Count == 0)
            {
                ZensalixDialog.Show("لا يوجد أساتذة. عرّفهم أولاً من تبويب الأساتذة.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (_groups == null || _groups.Count == 0)
            {
                ZensalixDialog.Show("لا توجد أفواج.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = ZensalixDialog.Show(
                "سيتم مسح كل الإسنادات الحالية وإعادة توزيع الأفواج تلقائياً:\n" +
                "• توزيع متقارب بين أساتذة نفس المادة\n" +
                "• كل أستاذ يدرّس مستويين مختلفين أو أكثر عند الإمكان\n" +
                "• أستاذ واحد فقط لكل فوج في المادة\n\nمتابعة؟",
                "حصة", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            AssignmentAutoService.Result? result = null;
            try
            {
                // An exception from the assignment or the save is shown, and the method returns
                // without rebuilding the views.
                WaitProgressDialog.Run(Window.GetWindow(this), "انتظر من فضلك", () =>
                {
                    result = AssignmentAutoService.AutoAssign(_assignments, _teachers, _groups, _curriculum);
                    SchoolDataService.SaveAssignments(_assignments);
                });
            }
            catch (System.Exception ex)
            {
                ZensalixDialog.Show($"تعذّر الإسناد الآلي:\n{ex.Message}",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Stats and the active view are refreshed only after a successful run.
            UpdateAssignmentStats();
            RefreshActiveMode();
            ZensalixDialog.Show($"انتهى الإسناد الآلي.\n\n{result?.Message()}",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads the checked boxes back from the visual tree built by CreateLevelSection. Each card
        /// Border holds a StackPanel, and the Panel children of that StackPanel hold the
        /// checkboxes. The header Border is skipped by OfType&lt;Panel&gt;, and the empty-state
        /// Border is skipped because its child is not a StackPanel. Only the cards currently built,
        /// the levels passing the filter, contribute.
        /// </summary>
        private List<Assignment> CollectCheckedSlots(int teacherId)
        {
            var slots = new List<Assignment>();
            foreach (var border in SlotsPanel.Children.OfType<Border>())
            {
                if (border.Child is not StackPanel stack) continue;
                foreach (var panel in stack.Children.OfType<Panel>())
                {
                    foreach (var check in panel.Children.OfType<CheckBox>())
                    {
                        if (check.IsChecked != true) continue;
                        // The slot comes from the tag, and teacherId is passed in, so the tag's
                        // own TeacherId is not read here.
                        if (check.Tag is not SlotTag tag) continue;
                        slots.Add(new Assignment
                        {
                            TeacherId = teacherId,
                            LevelIndex = tag.Level,
                            GroupNum = tag.Group,
                            SubjectIndex = tag.Subject
                        });
                    }
                }
            }
            return slots;
        }

        /// <summary>
        /// Identifies one slot on a checkbox or a matrix combo. TeacherId is set only in teacher
        /// mode and stays 0 on matrix combos.
        /// </summary>
        private sealed class SlotTag
        {
            public int Level;
            public int Group;
            public int Subject;
            public int TeacherId;
        }

        /// <summary>
        /// Data for one teacher-mode checkbox before CreateLevelSection turns it into a control.
        /// IsAssigned sets both its checked state and its background.
        /// </summary>
        private sealed class SlotView
        {
            public SlotTag Tag = null!;
            public string Label = "";
            public bool IsAssigned;
        }

        /// <summary>
        /// Item in a matrix combo. Id 0 stands for the unassigned entry, and Name is the text the
        /// combo displays.
        /// </summary>
        private sealed class TeacherChoice
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
        }
    }
}

/*
 * Edits teachers' unavailable time slots and the rattrapage scheduling settings on one WPF page
 * that switches between three modes. OnNavigatedTo reloads the configuration, teachers,
 * assignments, curriculum, stored constraints and study blocks. The current mode then decides what
 * the shared morning and evening grids show: one teacher's slots in Single mode, or the union of
 * slots of every teacher matching the selected subject badges in Group mode. In Rattrapage mode an
 * info panel replaces the grids. Grid edits go into _currentSlots, and disk writes happen only
 * through Save and the bulk actions, each after checking that allowed hours still cover assigned
 * hours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zensalix.Helpers;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;
using Zensalix.Windows;

namespace Zensalix.Pages
{
    public partial class TeacherConstraintsPage : PageBase
    {
        public override string PageTitle { get { return "القيود الزمنية"; } }
        public override string PageSubtitle { get { return "قيود الأساتذة والاستدراك — فردي أو جماعي أو أوقات الاستدراك"; } }

        /// <summary>
        /// Teachers in combo order; the combo's SelectedIndex is used directly as an index into
        /// this list.
        /// </summary>
        private List<Teacher> _teachers = new List<Teacher>();
        /// <summary>
        /// Every stored teacher–slot pair. Single mode mutates this list in memory, and
        /// SaveTeacherNA writes the whole list out.
        /// </summary>
        private List<TeacherTimeSlot> _items = new List<TeacherTimeSlot>();
        /// <summary>
        /// Working set behind both grids: the edited teacher's blocked slots in Single mode, or the
        /// editable union for the selected subjects in Group mode.
        /// </summary>
        private List<TimeSlot> _currentSlots = new List<TimeSlot>();
        private List<Assignment> _assignments = new List<Assignment>();
        /// <summary>
        /// Indexed [level, subject]; TeacherAssignedHours reads ScheduleUnits from it.
        /// </summary>
        private CurriculumEntry[,] _curriculum;
        private List<string> _days = new List<string>();
        private List<ScheduleHour> _morning = new List<ScheduleHour>();
        private List<ScheduleHour> _evening = new List<ScheduleHour>();
        /// <summary>
        /// Study-time blocks that decide which cells can be blocked; slots outside allowed study
        /// time are filtered out of _currentSlots before display and before saving.
        /// </summary>
        private List<TimeSlot> _studyBlocks = new List<TimeSlot>();
        private ScheduleConfig _cfg;

        private enum TcMode { Single, Group, Rattrapage }
        private TcMode _mode = TcMode.Single;
        /// <summary>
        /// Set while the teacher combo is repopulated, so its SelectionChanged handler does not
        /// load a teacher mid-update.
        /// </summary>
        private bool _updating;
        /// <summary>
        /// Suppresses the rattrapage radio handlers while radios are set from code, so loading
        /// settings does not trigger the change logic.
        /// </summary>
        private bool _rattrapageUiUpdating;
        /// <summary>
        /// Per-subject selection for Group mode. It is only changed through badge clicks, so
        /// subjects without a badge stay false.
        /// </summary>
        private readonly bool[] _selectedSubjects = new bool[SchoolConstants.SubjectCount];
        /// <summary>
        /// Badge per subject index; the entries for skipped subjects remain null, which is why
        /// every use checks for null.
        /// </summary>
        private readonly Border[] _subjectBadges = new Border[SchoolConstants.SubjectCount];

        public TeacherConstraintsPage()
        {
            InitializeComponent();
            // Badges are built once here; later visits only restyle them.
            BuildSubjectBadges();
            ApplyModeUi();
        }

        public override void OnNavigatedTo()
        {
            // Everything is reloaded on each visit, so edits made on other pages are picked up.
            _cfg = ScheduleService.Load();
            _teachers = SchoolDataService.LoadTeachers();
            _assignments = SchoolDataService.LoadAssignments() ?? new List<Assignment>();
            _curriculum = CurriculumService.Load();
            _items = TimeConstraintsService.LoadTeacherNA();
            _days = TimeConstraintsService.ActiveDayNames(_cfg);
            _morning = TimeConstraintsService.ActiveHours(_cfg, "صباحية");
            _evening = TimeConstraintsService.ActiveHours(_cfg, "مسائية");
            _studyBlocks = TimeConstraintsService.LoadStudyBlocks();

            // Guards the combo rebuild so SelectionChanged ignores the reset; the mode branch
            // below performs the single explicit load.
            _updating = true;
            TeacherCombo.ItemsSource = _teachers.Select(t => t.Name + " (#" + t.Id + ")").ToList();
            // Picks the first teacher only when nothing is selected. With no teachers the index
            // stays -1 and CurrentTeacherId yields 0, which leaves an empty grid.
            if (_teachers.Count > 0 && TeacherCombo.SelectedIndex < 0)
                TeacherCombo.SelectedIndex = 0;
            UpdateTeacherNavButtons();
            _updating = false;

            // Group mode restyles badges from _selectedSubjects, which survives navigation, and
            // rebuilds the union from the freshly loaded _items.
            if (_mode == TcMode.Single) LoadCurrentTeacher();
            else if (_mode == TcMode.Group)
            {
                RefreshSubjectBadgeStyles();
                LoadGroupSlotsFromSelection();
                UpdateGroupSummary();
            }
            else
            {
                EnterRattrapageMode(reloadData: true);
            }
        }

        private void ModeSingleBtn_Click(object sender, RoutedEventArgs e) { SetMode(TcMode.Single); }
        private void ModeGroupBtn_Click(object sender, RoutedEventArgs e) { SetMode(TcMode.Group); }
        private void ModeRattrapageBtn_Click(object sender, RoutedEventArgs e) { SetMode(TcMode.Rattrapage); }

        /// <summary>
        /// Reloads _items from storage before showing the new mode, so in-memory edits that were
        /// never saved are dropped and the grids reflect saved constraints.
        /// </summary>
        private void SetMode(TcMode mode)
        {
            _mode = mode;
            ApplyModeUi();
            _items = TimeConstraintsService.LoadTeacherNA();
            if (_mode == TcMode.Single)
                LoadCurrentTeacher();
            else if (_mode == TcMode.Group)
            {
                LoadGroupSlotsFromSelection();
                UpdateGroupSummary();
            }
            else
                EnterRattrapageMode(reloadData: true);
        }

        /// <summary>
        /// Restyles the three mode buttons, shows only the active mode's toolbar and sets the title
        /// and hint text; new brushes are created on each call.
        /// </summary>
        private void ApplyModeUi()
        {
            var singleBg = new SolidColorBrush(Color.FromRgb(0xC7, 0xD2, 0xFE));
            var singleFg = new SolidColorBrush(Color.FromRgb(0x31, 0x2E, 0x81));
            var idleBg = new SolidColorBrush(Color.FromRgb(0xA5, 0xB4, 0xFC));
            var idleFg = new SolidColorBrush(Color.FromRgb(0x31, 0x2E, 0x81));
            var rattBg = new SolidColorBrush(Color.FromRgb(0xFD, 0xE6, 0x8A));
            var rattFg = new SolidColorBrush(Color.FromRgb(0x92, 0x40, 0x0E));

            ModeSingleBtn.Background = _mode == TcMode.Single ? singleBg : idleBg;
            ModeSingleBtn.Foreground = _mode == TcMode.Single ? singleFg : idleFg;
            ModeGroupBtn.Background = _mode == TcMode.Group ? singleBg : idleBg;
            ModeGroupBtn.Foreground = _mode == TcMode.Group ? singleFg : idleFg;
            ModeRattrapageBtn.Background = _mode == TcMode.Rattrapage ? rattBg : idleBg;
            ModeRattrapageBtn.Foreground = _mode == TcMode.Rattrapage ? rattFg : idleFg;

            SingleToolbar.Visibility = _mode == TcMode.Single ? Visibility.Visible : Visibility.Collapsed;
            GroupToolbar.Visibility = _mode == TcMode.Group ? Visibility.Visible : Visibility.Collapsed;
            RattrapageToolbar.Visibility = _mode == TcMode.Rattrapage ? Visibility.Visible : Visibility.Collapsed;
            // The slot grids are shared by Single and Group modes; only Rattrapage hides them.
            SlotGridsHost.Visibility = _mode == TcMode.Rattrapage ? Visibility.Collapsed : Visibility.Visible;
            RattrapageInfoHost.Visibility = _mode == TcMode.Rattrapage ? Visibility.Visible : Visibility.Collapsed;

            if (_mode == TcMode.Single)
            {
                ModeTitleText.Text = "قيد زمني لأستاذ";
                ModeHintText.Text = "اختر أستاذاً وحدّد حصص عدم التوفر";
            }
            else if (_mode == TcMode.Group)
            {
                ModeTitleText.Text = "قيود جماعية حسب المواد";
                ModeHintText.Text = "اختر مادة لعرض قيودها، عدّل الشبكة ثم احفظ وطبّق";
            }
            else
            {
                ModeTitleText.Text = "حصص الاستدراك";
                ModeHintText.Text = "خصائص الجمع ووضع برمجة حصص الاستدراك للتوليد";
            }
        }

        /// <summary>
        /// Creates one clickable badge per subject and tags each with its subject index, so the
        /// click handler can map it back.
        /// </summary>
        private void BuildSubjectBadges()
        {
            SubjectsBadgesPanel.Children.Clear();
            for (int si = 0; si < SchoolConstants.SubjectCount; si++)
            {
                // Subjects 8 and 10 get no badge; TeacherMatchesAnySubject still counts teachers
                // of those subjects when a selected subject passes IsSocialStudiesSubject.
                if (si == 8 || si == 10)
                    continue;

                int subject = si;
                // Subject 7 uses a fixed label instead of its SubjectNames entry.
                string name = si == 7 ? "الاجتماعيات" : SchoolConstants.SubjectNames[si];
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = subject,
                    BorderThickness = new Thickness(1.5),
                    ToolTip = name
                };
                badge.Child = new TextBlock
                {
                    Text = name,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                badge.MouseLeftButtonUp += SubjectBadge_Click;
                _subjectBadges[si] = badge;
                SubjectsBadgesPanel.Children.Add(badge);
                // Every badge starts unselected; RefreshSubjectBadgeStyles later reapplies the
                // stored selection.
                ApplyBadgeStyle(badge, subject, selected: false);
            }
        }

        /// <summary>
        /// Toggles one subject, then rebuilds the group grid from stored constraints. Any unsaved
        /// group edits in the grid are replaced by the new union.
        /// </summary>
        private void SubjectBadge_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var badge = sender as Border;
            if (badge == null || !(badge.Tag is int)) return;
            int subject = (int)badge.Tag;
            bool newSelected = !_selectedSubjects[subject];
            SetSubjectSelection(subject, newSelected);
            LoadGroupSlotsFromSelection();
            UpdateGroupSummary();
            e.Handled = true;
        }

        private void SetSubjectSelection(int subject, bool on)
        {
            _selectedSubjects[subject] = on;
            if (_subjectBadges[subject] != null)
                ApplyBadgeStyle(_subjectBadges[subject], subject, on);
        }

        private void RefreshSubjectBadgeStyles()
        {
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (_subjectBadges[i] != null)
                    ApplyBadgeStyle(_subjectBadges[i], i, _selectedSubjects[i]);
            }
        }

        /// <summary>
        /// Selected badges get a solid accent fill and white text; unselected ones get a
        /// translucent fill and border with darker text. The accent is picked by subject index
        /// modulo the palette length, so indices past the palette wrap around.
        /// </summary>
        private void ApplyBadgeStyle(Border badge, int subject, bool selected)
        {
            Color accent = SubjectColors[subject % SubjectColors.Length];
            if (selected)
            {
                badge.Background = new SolidColorBrush(accent);
                badge.BorderBrush = new SolidColorBrush(accent);
                if (badge.Child is TextBlock tb)
                    tb.Foreground = Brushes.White;
            }
            else
            {
                badge.Background = SoftBrush(accent, 0.14);
                badge.BorderBrush = SoftBrush(accent, 0.45);
                if (badge.Child is TextBlock tb)
                    tb.Foreground = new SolidColorBrush(Darken(accent, 0.15));
            }
        }

        private List<int> SelectedSubjectIndices()
        {
            var result = new List<int>();
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
                if (_selectedSubjects[i]) result.Add(i);
            return result;
        }

        /// <summary>
        /// An empty selection yields no teachers rather than all of them.
        /// </summary>
        private List<Teacher> TeachersForSelectedSubjects()
        {
            var subjects = SelectedSubjectIndices();
            if (subjects.Count == 0)
                return new List<Teacher>();

            return _teachers.Where(t => TeacherMatchesAnySubject(t, subjects)).ToList();
        }

        /// <summary>
        /// A teacher matches when they teach any selected subject, and indices outside the
        /// teacher's Subjects array are skipped. For a selected subject that IsSocialStudiesSubject
        /// accepts, teaching subject 7, 8 or 10 also counts, so a teacher flagged only for 10
        /// matches such a selection.
        /// </summary>
        private static bool TeacherMatchesAnySubject(Teacher t, IList<int> subjects)
        {
            if (t == null || t.Subjects == null)
                return false;
            foreach (int s in subjects)
            {
                if (s < 0 || s >= t.Subjects.Length)
                    continue;
                if (t.Subjects[s])
                    return true;
                if (SchoolConstants.IsSocialStudiesSubject(s) &&
                    (t.Subjects[7] ||
                     t.Subjects[8] ||
                     t.Subjects[10]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the group grid from the stored slots of every matching teacher, adding each
        /// through AddTimeSlot, then filters the result to study-allowed times. With no matching
        /// teachers the grid is empty.
        /// </summary>
        private void LoadGroupSlotsFromSelection()
        {
            var teachers = TeachersForSelectedSubjects();
            _currentSlots = new List<TimeSlot>();
            if (teachers.Count > 0)
            {
                foreach (var t in teachers)
                {
                    var slots = TimeConstraintsService.GetTeacherSlots(_items, t.Id);
                    foreach (var s in slots)
                        TimeConstraintsService.AddTimeSlot(_currentSlots, s.DayName, s.HourName);
                }
                _currentSlots = TimeConstraintsService.KeepStudyAllowedSlots(_currentSlots, _studyBlocks);
            }
            RebuildGroupGrid();
        }

        /// <summary>
        /// Shows teacher and slot counts and names at most eight teachers; for example, 11 matches
        /// list eight names followed by "… +3".
        /// </summary>
        private void UpdateGroupSummary()
        {
            var subjects = SelectedSubjectIndices();
            var teachers = TeachersForSelectedSubjects();
            GroupCountText.Text = teachers.Count + " أستاذ · " + _currentSlots.Count + " حصة";
            if (subjects.Count == 0)
            {
                GroupTeachersHint.Text = "انقر على بادجات المواد لاختيارها (يمكن اختيار أكثر من مادة).";
                return;
            }
            var names = teachers.Take(8).Select(t => t.Name).ToList();
            string extra = teachers.Count > 8 ? " … +" + (teachers.Count - 8) : "";
            GroupTeachersHint.Text = teachers.Count == 0
                ? "لا يوجد أساتذة يدرّسون المواد المختارة."
                : "سيُطبَّق على: " + string.Join("، ", names) + extra;
        }

        /// <summary>
        /// Single mode reads the selected teacher's slots from _items and drops any outside study
        /// time. It then rebuilds the grids with persist-on-toggle, so each click writes back to
        /// _items.
        /// </summary>
        private void LoadCurrentTeacher()
        {
            int teacherId = CurrentTeacherId();
            _currentSlots = teacherId > 0
                ? TimeConstraintsService.KeepStudyAllowedSlots(TimeConstraintsService.GetTeacherSlots(_items, teacherId), _studyBlocks)
                : new List<TimeSlot>();
            RebuildGrids(persistOnToggle: true);
            UpdateCount();
        }

        /// <summary>
        /// Group grids never persist on toggle; changes reach storage only through ApplyToGroup.
        /// </summary>
        private void RebuildGroupGrid()
        {
            RebuildGrids(persistOnToggle: false);
        }

        /// <summary>
        /// Both grids share _currentSlots and the same click logic. The first lambda gives a cell's
        /// blocked state, and the second runs when the cell is clicked.
        /// </summary>
        private void RebuildGrids(bool persistOnToggle)
        {
            TimeSlotGridBuilder.Build(MorningGrid, _days, _morning,
                (d, h) => TimeConstraintsService.HasTimeSlot(_currentSlots, d, h),
                (d, h) =>
                {
                    // Cells outside study time stay unchanged even if the builder raises a click
                    // for them.
                    if (IsStudyUnavailable(d, h)) return;
                    TimeConstraintsService.ToggleTimeSlot(_currentSlots, d, h);
                    // Writes into _items only, not to disk; Save_Click performs the disk write.
                    if (persistOnToggle && _mode == TcMode.Single) PersistCurrent();
                    // Refreshes the counter that belongs to the active mode.
                    if (_mode == TcMode.Single) UpdateCount(); else UpdateGroupSummary();
                }, showFreeLabel: false,
                onDayToggleRequested: day => InvertDayColumn(day, _morning, persistOnToggle),
                isCellUnavailable: IsStudyUnavailable);
            // The evening grid repeats the morning grid's logic with the evening hour list.
            TimeSlotGridBuilder.Build(EveningGrid, _days, _evening,
                (d, h) => TimeConstraintsService.HasTimeSlot(_currentSlots, d, h),
                (d, h) =>
                {
                    if (IsStudyUnavailable(d, h)) return;
                    TimeConstraintsService.ToggleTimeSlot(_currentSlots, d, h);
                    if (persistOnToggle && _mode == TcMode.Single) PersistCurrent();
                    if (_mode == TcMode.Single) UpdateCount(); else UpdateGroupSummary();
                }, showFreeLabel: false,
                onDayToggleRequested: day => InvertDayColumn(day, _evening, persistOnToggle),
                isCellUnavailable: IsStudyUnavailable);
        }

        /// <summary>
        /// True when the study blocks do not allow this day and hour.
        /// </summary>
        private bool IsStudyUnavailable(string day, string hour)
        {
            return !TimeConstraintsService.IsStudyTimeAllowed(_studyBlocks, day, hour, null);
        }

        /// <summary>
        /// Inverts rather than sets: each allowed hour of the day is toggled, so a column with two
        /// of four hours blocked ends with the other two blocked. Null hours and hours outside
        /// study time are left alone.
        /// </summary>
        private void InvertDayColumn(string day, IList<ScheduleHour> hours, bool persistOnToggle)
        {
            if (hours == null) return;
            foreach (var hour in hours)
            {
                if (hour == null) continue;
                if (IsStudyUnavailable(day, hour.Name)) continue;
                TimeConstraintsService.ToggleTimeSlot(_currentSlots, day, hour.Name);
            }
            if (persistOnToggle && _mode == TcMode.Single) PersistCurrent();
            // Full rebuild, because several cells changed at once.
            RebuildGrids(persistOnToggle);
            if (_mode == TcMode.Single) UpdateCount(); else UpdateGroupSummary();
        }

        /// <summary>
        /// Ignored during the combo rebuild and outside Single mode. The previous teacher's edits
        /// are already in _items through PersistCurrent, so switching teachers keeps them until a
        /// mode switch or a page reload.
        /// </summary>
        private void TeacherCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_updating || _mode != TcMode.Single) return;
            UpdateTeacherNavButtons();
            LoadCurrentTeacher();
        }

        private void PrevTeacherButton_Click(object sender, RoutedEventArgs e) { StepTeacherCombo(-1); }
        private void NextTeacherButton_Click(object sender, RoutedEventArgs e) { StepTeacherCombo(1); }

        /// <summary>
        /// Cycles through teachers with wrap-around. The double modulo keeps the result
        /// non-negative: with 5 items at index 0 and delta -1, ((0-1)%5+5)%5 = 4. Setting
        /// SelectedIndex raises SelectionChanged, which loads the teacher.
        /// </summary>
        private void StepTeacherCombo(int delta)
        {
            // With one item or none there is nothing to step to.
            if (TeacherCombo == null || TeacherCombo.Items.Count <= 1) return;
            int count = TeacherCombo.Items.Count;
            int idx = TeacherCombo.SelectedIndex;
            if (idx < 0) idx = 0;
            TeacherCombo.SelectedIndex = ((idx + delta) % count + count) % count;
        }

        private void UpdateTeacherNavButtons()
        {
            bool canStep = TeacherCombo != null && TeacherCombo.Items.Count > 1;
            if (PrevTeacherButton != null) PrevTeacherButton.IsEnabled = canStep;
            if (NextTeacherButton != null) NextTeacherButton.IsEnabled = canStep;
        }

        /// <summary>
        /// Relies on the combo items being built from _teachers in the same order.
        /// </summary>
        private Teacher CurrentTeacher()
        {
            int idx = TeacherCombo.SelectedIndex;
            if (idx < 0 || idx >= _teachers.Count) return null;
            return _teachers[idx];
        }

        /// <summary>
        /// Returns 0 when nothing valid is selected; callers treat ids of 0 or below as no teacher.
        /// </summary>
        private int CurrentTeacherId()
        {
            int idx = TeacherCombo.SelectedIndex;
            if (idx < 0 || idx >= _teachers.Count) return 0;
            return _teachers[idx].Id;
        }

        /// <summary>
        /// Trims _currentSlots to study-allowed times and replaces the teacher's entries in _items
        /// with it; storage is untouched.
        /// </summary>
        private void PersistCurrent()
        {
            int id = CurrentTeacherId();
            if (id <= 0) return;
            _currentSlots = TimeConstraintsService.KeepStudyAllowedSlots(_currentSlots, _studyBlocks);
            TimeConstraintsService.SetTeacherSlots(_items, id, _currentSlots);
        }

        /// <summary>
        /// Shows the allowed hours left after the current blocks, the hours owed by assignments,
        /// and the number of blocked slots.
        /// </summary>
        private void UpdateCount()
        {
            int id = CurrentTeacherId();
            int assigned = TeacherAssignedHours(id);
            int allowed = CountAllowedHours(id, _currentSlots);
            CountText.Text = "مسموح: " + allowed + " · مسند: " + assigned + " · محظور: " + _currentSlots.Count;
        }

        /// <summary>
        /// Sums curriculum ScheduleUnits over each of the teacher's assignments, skipping null
        /// assignments, out-of-range indices and null curriculum entries. For example, two
        /// assignments whose entries hold 3 and 4 units give 7. Returns 0 for no teacher or absent
        /// data.
        /// </summary>
        private int TeacherAssignedHours(int teacherId)
        {
            if (_assignments == null || _curriculum == null || teacherId <= 0)
                return 0;
            int sum = 0;
            foreach (Assignment a in _assignments)
            {
                if (a == null || a.TeacherId != teacherId) continue;
                if (a.LevelIndex < 0 || a.SubjectIndex < 0 ||
                    a.LevelIndex >= SchoolConstants.LevelCount ||
                    a.SubjectIndex >= SchoolConstants.SubjectCount)
                    continue;
                var entry = _curriculum[a.LevelIndex, a.SubjectIndex];
                if (entry != null) sum += entry.ScheduleUnits;
            }
            return sum;
        }

        /// <summary>
        /// Distinct in-range level indices the teacher is assigned to, in first-seen order; they
        /// are passed to the allowed-slot count.
        /// </summary>
        private List<int> TeacherAssignedLevels(int teacherId)
        {
            var levels = new List<int>();
            if (_assignments == null)
                return levels;
            foreach (Assignment a in _assignments)
            {
                if (a == null || a.TeacherId != teacherId) continue;
                if (a.LevelIndex < 0 || a.LevelIndex >= SchoolConstants.LevelCount) continue;
                if (!levels.Contains(a.LevelIndex))
                    levels.Add(a.LevelIndex);
            }
            return levels;
        }

        /// <summary>
        /// Counts the slots still open to the teacher from the schedule config, the study blocks,
        /// the unavailable list and the teacher's levels.
        /// </summary>
        private int CountAllowedHours(int teacherId, IList<TimeSlot> unavailable)
        {
            var levels = TeacherAssignedLevels(teacherId);
            return TimeConstraintsService.CountTeacherAllowedSlots(_cfg, _studyBlocks, unavailable, levels);
        }

        /// <summary>
        /// Fails only when the teacher has assigned hours and the allowed count falls below them,
        /// for example 20 allowed against 22 assigned. A null teacher or zero assigned hours
        /// passes. On failure the message names the teacher, or uses a generic label if the name is
        /// null.
        /// </summary>
        private bool TryValidateTeacherHours(Teacher teacher, IList<TimeSlot> unavailable, out string message)
        {
            message = null;
            if (teacher == null) return true;
            int assigned = TeacherAssignedHours(teacher.Id);
            if (assigned <= 0) return true;
            int allowed = CountAllowedHours(teacher.Id, unavailable);
            if (allowed >= assigned) return true;
            message = (teacher.Name ?? "أستاذ") + ": الساعات المسموحة (" + allowed + ") أقل من الساعات المسندة (" + assigned + ").";
            return false;
        }

        /// <summary>
        /// Checks one unavailable list against every teacher, since a group apply gives them all
        /// the same grid. The message lists at most eight problems after an explanatory header,
        /// then "… +N" for the rest; for example, 11 failures show 8 lines and "… +3".
        /// </summary>
        private bool TryValidateTeachers(IList<Teacher> teachers, IList<TimeSlot> unavailable, out string message)
        {
            message = null;
            if (teachers == null || teachers.Count == 0) return true;
            var problems = new List<string>();
            foreach (var teacher in teachers)
            {
                string msg;
                if (!TryValidateTeacherHours(teacher, unavailable, out msg) && !string.IsNullOrWhiteSpace(msg))
                    problems.Add(msg);
            }
            if (problems.Count == 0) return true;
            var shown = problems.Take(8).ToList();
            message = "لا يمكن الحفظ: عدد الحصص المسموحة يجب أن يكون أكبر من أو يساوي الساعات المسندة، والحصص المتاحة هي أوقات الدراسة المسموحة فقط."
                + Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, shown);
            if (problems.Count > shown.Count)
                message += Environment.NewLine + "… +" + (problems.Count - shown.Count);
            return false;
        }

        /// <summary>
        /// Checks each teacher against their own slots in _items, which is how bulk changes to
        /// _items are verified before saving. The message holds only the problem lines; callers add
        /// their own header.
        /// </summary>
        private bool TryValidateTeachersFromItems(IEnumerable<Teacher> teachers, out string message)
        {
            message = null;
            if (teachers == null) return true;
            var problems = new List<string>();
            foreach (var teacher in teachers)
            {
                var unavailable = TimeConstraintsService.GetTeacherSlots(_items, teacher.Id);
                string msg;
                if (!TryValidateTeacherHours(teacher, unavailable, out msg) && !string.IsNullOrWhiteSpace(msg))
                    problems.Add(msg);
            }
            if (problems.Count == 0) return true;
            var shown = problems.Take(8).ToList();
            message = string.Join(Environment.NewLine, shown);
            if (problems.Count > shown.Count)
                message += Environment.NewLine + "… +" + (problems.Count - shown.Count);
            return false;
        }

        /// <summary>
        /// After confirmation, clears this teacher and writes the whole _items list to disk at
        /// once, including other teachers' unsaved in-memory edits.
        /// </summary>
        private void ClearTeacher_Click(object sender, RoutedEventArgs e)
        {
            int id = CurrentTeacherId();
            if (id <= 0) return;
            if (ZensalixDialog.Show("مسح كل قيود هذا الأستاذ؟", "حصة", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            TimeConstraintsService.ClearTeacherSlots(_items, id);
            _currentSlots.Clear();
            TimeConstraintsService.SaveTeacherNA(_items);
            LoadCurrentTeacher();
        }

        /// <summary>
        /// Clears only the group grid in memory; nothing is stored until ApplyToGroup.
        /// </summary>
        private void ClearGroupGrid_Click(object sender, RoutedEventArgs e)
        {
            _currentSlots.Clear();
            RebuildGroupGrid();
            UpdateGroupSummary();
        }

        /// <summary>
        /// Reloads from storage first so the counts in the prompt reflect saved data, then empties
        /// the whole list and saves it.
        /// </summary>
        private void ClearAllTeachersConstraints_Click(object sender, RoutedEventArgs e)
        {
            _items = TimeConstraintsService.LoadTeacherNA();
            if (_items.Count == 0)
            {
                ZensalixDialog.Show("لا توجد قيود أساتذة لإلغائها.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Distinct teacher ids give the teacher count shown in the confirmation.
            int teacherCount = _items.Select(i => i.TeacherId).Distinct().Count();
            if (ZensalixDialog.Show(
                    "إلغاء كل القيود الزمنية لجميع الأساتذة؟\n(" + teacherCount + " أستاذ · " + _items.Count + " حصة محظورة)"
                    + "\n\nلا يمكن التراجع عن هذا الإجراء.",
                    "حصة", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            _items.Clear();
            TimeConstraintsService.SaveTeacherNA(_items);
            _currentSlots.Clear();
            // Rebuilds the group view from the now empty list.
            LoadGroupSlotsFromSelection();
            UpdateGroupSummary();
            ZensalixDialog.Show("تم إلغاء كل قيود الأساتذة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Group save trims the grid to study-allowed slots and validates every matching teacher
        /// against it. After confirmation, it overwrites each teacher's slots with the grid and
        /// saves. An empty grid clears those teachers, which the prompt states.
        /// </summary>
        private void ApplyToGroup()
        {
            var teachers = TeachersForSelectedSubjects();
            if (teachers.Count == 0)
            {
                ZensalixDialog.Show("اختر مادة واحدة على الأقل لها أساتذة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _currentSlots = TimeConstraintsService.KeepStudyAllowedSlots(_currentSlots, _studyBlocks);
            string validationMsg;
            if (!TryValidateTeachers(teachers, _currentSlots, out validationMsg))
            {
                ZensalixDialog.Show(validationMsg, "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string confirm = _currentSlots.Count == 0
                ? "مسح كل القيود الزمنية لـ " + teachers.Count + " أستاذ؟"
                : "حفظ وتطبيق القيود لـ " + teachers.Count + " أستاذ (" + _currentSlots.Count + " حصة)؟" +
                  "\nستظهر بعدها في الوضع الفردي لكل أستاذ.";
            if (ZensalixDialog.Show(confirm, "حصة", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // Fresh TimeSlot objects, so the stored entries do not share instances with
            // _currentSlots, which the grid keeps editing.
            var slotsCopy = _currentSlots.Select(s => new TimeSlot { DayName = s.DayName, HourName = s.HourName }).ToList();
            var ids = teachers.Select(t => t.Id).ToList();
            // Reloaded from storage so the write starts from the saved state.
            _items = TimeConstraintsService.LoadTeacherNA();
            // replaceMode: true makes each selected teacher's slots equal to the grid. Because the
            // grid started as the union of all their slots, saving it unchanged gives every
            // selected teacher that whole union.
            TimeConstraintsService.ApplySlotsToTeachers(_items, ids, slotsCopy, replaceMode: true);
            TimeConstraintsService.SaveTeacherNA(_items);
            UpdateGroupSummary();
            ZensalixDialog.Show("تم حفظ وتطبيق القيود لـ " + teachers.Count + " أستاذ.\nافتح الوضع «فردي» للتحقق من ظهورها.",
                "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void ApplyHalfPedagogical_Click(object sender, RoutedEventArgs e)
        {
            ApplyPedagogicalToAllTeachers(fullDay: false);
        }

        private void ApplyFullPedagogical_Click(object sender, RoutedEventArgs e)
        {
            ApplyPedagogicalToAllTeachers(fullDay: true);
        }

        /// <summary>
        /// After confirmation, applies the standard pedagogical days to _items for all teachers;
        /// ApplyStandardPedagogicalDays returns how many teachers it changed. Every teacher is then
        /// validated from _items, and any failure discards the change by reloading from storage, so
        /// nothing partial is saved.
        /// </summary>
        private void ApplyPedagogicalToAllTeachers(bool fullDay)
        {
            string kind = fullDay ? "يوم كامل بيداغوجي" : "نصف يوم بيداغوجي";
            string detail = fullDay
                ? "صباحاً ومساءً لكل يوم محظور."
                : "صباحاً فقط (الأحد: اجتماعيات · الإثنين: عربية · الثلاثاء: فرنسية/إنجليزية/إعلام/فنية/بدنية · الأربعاء: فيزياء/علوم · الخميس: رياضيات).";
            if (ZensalixDialog.Show(
                    "تطبيق " + kind + " على كل الأساتذة حسب موادهم؟\n"
                    + detail + "\n\nستُستبدَل قيود كل أستاذ معني بالكامل.",
                    "حصة", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // Starts from the saved list so unsaved in-memory edits are not written along with the
            // bulk change.
            _items = TimeConstraintsService.LoadTeacherNA();
            int applied = TimeConstraintsService.ApplyStandardPedagogicalDays(_items, _teachers, _cfg, fullDay);
            string validationMsg;
            if (!TryValidateTeachersFromItems(_teachers, out validationMsg))
            {
                _items = TimeConstraintsService.LoadTeacherNA();
                LoadGroupSlotsFromSelection();
                UpdateGroupSummary();
                ZensalixDialog.Show(
                    "تعذّر تطبيق " + kind + " لأن عدد الحصص المسموحة أصبح أقل من الساعات المسندة لبعض الأساتذة."
                    + Environment.NewLine + Environment.NewLine + validationMsg,
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            TimeConstraintsService.SaveTeacherNA(_items);
            LoadGroupSlotsFromSelection();
            UpdateGroupSummary();
            // The list has already been saved; a zero count is reported as a warning that points
            // to the configured day names and morning hours.
            if (applied == 0)
            {
                ZensalixDialog.Show(
                    "لم يُطبَّق شيء. تحقق من أسماء أيام الأسبوع النشطة والساعات الصباحية في جدول الساعات.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                ZensalixDialog.Show(
                    "تم تطبيق " + kind + " على " + applied + " أستاذ.\nافتح الوضع «فردي» للتحقق.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Dispatches by mode; Group and Rattrapage have their own save paths.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_mode == TcMode.Group)
            {
                ApplyToGroup();
                return;
            }
            if (_mode == TcMode.Rattrapage)
            {
                SaveRattrapageSettings();
                return;
            }
            // Single save writes the grid into _items first, and the validation below gates only
            // the disk write.
            PersistCurrent();
            var teacher = CurrentTeacher();
            string validationMsg;
            if (!TryValidateTeacherHours(teacher, _currentSlots, out validationMsg))
            {
                ZensalixDialog.Show(
                    validationMsg + Environment.NewLine + Environment.NewLine
                    + "قلّل الحصص المحظورة أو راجع أوقات الدراسة والإسناد.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            TimeConstraintsService.SaveTeacherNA(_items);
            ZensalixDialog.Show("تم حفظ القيود الزمنية.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// With reloadData the stored settings are read into the radios; otherwise only panel
        /// visibility is refreshed. Either way the hint text is recomputed from the radios.
        /// </summary>
        private void EnterRattrapageMode(bool reloadData)
        {
            if (reloadData)
                LoadRattrapageSettingsUi();
            else
                RefreshRattrapageModePanels();
            UpdateRattrapageHints();
        }

        /// <summary>
        /// The try/finally resets the guard even if setting a radio throws, so later user changes
        /// are not ignored.
        /// </summary>
        private void LoadRattrapageSettingsUi()
        {
            var cfg = RattrapageSettingsService.Load();
            _rattrapageUiUpdating = true;
            try
            {
                RatGroupYesRadio.IsChecked = cfg.GroupSameHour;
                RatGroupAnyRadio.IsChecked = !cfg.GroupSameHour;
                ApplyScheduleModeToRadios(cfg.ScheduleMode);
            }
            finally
            {
                _rattrapageUiUpdating = false;
            }
            RefreshRattrapageModePanels();
        }

        /// <summary>
        /// Checks only the radio matching the mode. A value matching none leaves all five
        /// unchecked, which ReadRattrapageSettingsFromUi reads back as LastEvening.
        /// </summary>
        private void ApplyScheduleModeToRadios(RattrapageScheduleMode mode)
        {
            RatModeLastEveningRadio.IsChecked = mode == RattrapageScheduleMode.LastEvening;
            RatModeLastMorningRadio.IsChecked = mode == RattrapageScheduleMode.LastMorning;
            RatModeLastMorningOrEveningRadio.IsChecked = mode == RattrapageScheduleMode.LastMorningOrLastEvening;
            RatModeLastMorningOrFirstOrLastEveningRadio.IsChecked = mode == RattrapageScheduleMode.LastMorningOrFirstOrLastEvening;
            RatModeManualRadio.IsChecked = mode == RattrapageScheduleMode.Manual;
        }

        /// <summary>
        /// Rebuilds settings from the radios, with LastEvening as the fallback when none of the
        /// other mode radios is checked. Normalize runs on the result before it is shown or saved.
        /// </summary>
        private RattrapageSettings ReadRattrapageSettingsFromUi()
        {
            var cfg = new RattrapageSettings
            {
                GroupSameHour = RatGroupYesRadio.IsChecked == true,
                ScheduleMode = RattrapageScheduleMode.LastEvening
            };
            if (RatModeLastMorningRadio.IsChecked == true)
                cfg.ScheduleMode = RattrapageScheduleMode.LastMorning;
            else if (RatModeLastMorningOrEveningRadio.IsChecked == true)
                cfg.ScheduleMode = RattrapageScheduleMode.LastMorningOrLastEvening;
            else if (RatModeLastMorningOrFirstOrLastEveningRadio.IsChecked == true)
                cfg.ScheduleMode = RattrapageScheduleMode.LastMorningOrFirstOrLastEvening;
            else if (RatModeManualRadio.IsChecked == true)
                cfg.ScheduleMode = RattrapageScheduleMode.Manual;
            RattrapageSettingsService.Normalize(cfg);
            return cfg;
        }

        /// <summary>
        /// Manual mode is offered only when grouping is on. Turning grouping off while Manual is
        /// checked moves the choice to LastEvening, and the guard keeps RatScheduleMode_Changed
        /// from reacting to that switch.
        /// </summary>
        private void RatGroupSameHour_Changed(object sender, RoutedEventArgs e)
        {
            if (_rattrapageUiUpdating || _mode != TcMode.Rattrapage) return;
            if (RatGroupYesRadio.IsChecked != true && RatModeManualRadio.IsChecked == true)
            {
                _rattrapageUiUpdating = true;
                try { RatModeLastEveningRadio.IsChecked = true; }
                finally { _rattrapageUiUpdating = false; }
            }
            RefreshRattrapageModePanels();
            UpdateRattrapageHints();
        }

        private void RatScheduleMode_Changed(object sender, RoutedEventArgs e)
        {
            if (_rattrapageUiUpdating || _mode != TcMode.Rattrapage) return;
            RefreshRattrapageModePanels();
            UpdateRattrapageHints();
        }

        /// <summary>
        /// The manual-mode panel shows only with grouping on, and the button that opens the manual
        /// dialog shows only when Manual is also checked.
        /// </summary>
        private void RefreshRattrapageModePanels()
        {
            bool groupYes = RatGroupYesRadio.IsChecked == true;
            RatManualModePanel.Visibility = groupYes ? Visibility.Visible : Visibility.Collapsed;
            OpenManualRattrapageBtn.Visibility = groupYes && RatModeManualRadio.IsChecked == true
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds the toolbar hint and the info panel text from the current radios, not from stored
        /// settings, so both reflect unsaved choices.
        /// </summary>
        private void UpdateRattrapageHints()
        {
            var cfg = ReadRattrapageSettingsFromUi();
            string groupLabel = cfg.GroupSameHour
                ? "نعم — يُجمع أساتذة نفس المادة في نفس الساعة"
                : "لا يهم — لا يُفرض الجمع في نفس الساعة";
            string modeLabel = ModeLabel(cfg.ScheduleMode);
            RattrapageHint.Text = "الجمع: " + groupLabel + "\nالوضع: " + modeLabel;
            RattrapageInfoText.Text =
                "خاصية الجمع: " + groupLabel + "\n\n"
                + "وضع البرمجة: " + modeLabel + "\n\n"
                + (cfg.ScheduleMode == RattrapageScheduleMode.Manual
                    ? "افتح نافذة التعيين لتعيين حصة واحدة لكل مادة استدراك، ثم احفظ الإعدادات."
                    : "عند التوليد تُفضَّل حصص الاستدراك وفق الوضع المختار أعلاه.");
        }

        /// <summary>
        /// Display label per mode; LastEvening and any unlisted value share the default branch.
        /// </summary>
        private static string ModeLabel(RattrapageScheduleMode mode)
        {
            switch (mode)
            {
                case RattrapageScheduleMode.LastMorning:
                    return "آخر الحصص الصباحية";
                case RattrapageScheduleMode.LastMorningOrLastEvening:
                    return "آخر الحصص الصباحية أو آخر الحصص المسائية";
                case RattrapageScheduleMode.LastMorningOrFirstOrLastEvening:
                    return "آخر الحصص الصباحية أو أول أو آخر الحصص المسائية";
                case RattrapageScheduleMode.Manual:
                    return "البرمجة اليدوية لحصص الاستدراك";
                default:
                    return "آخر الحصص المسائية";
            }
        }

        /// <summary>
        /// The dialog is owned by this page's window; a true result shows a confirmation and
        /// refreshes the hints.
        /// </summary>
        private void OpenManualRattrapage_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new RattrapageManualDialog
            {
                Owner = Window.GetWindow(this)
            };
            if (dlg.ShowDialog() == true)
            {
                ZensalixDialog.Show("تم حفظ أوقات حصص الاستدراك.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                UpdateRattrapageHints();
            }
        }

        /// <summary>
        /// Manual mode is saved only when every subject with rattrapage in the freshly loaded
        /// curriculum has a stored slot with both a day and an hour; otherwise the unassigned
        /// subjects are listed by name. Other modes save directly.
        /// </summary>
        private void SaveRattrapageSettings()
        {
            var cfg = ReadRattrapageSettingsFromUi();
            if (cfg.ScheduleMode == RattrapageScheduleMode.Manual)
            {
                var required = RattrapageSlotsService.SubjectsWithRattrapage(CurriculumService.Load());
                var slots = RattrapageSlotsService.LoadBySubject();
                var missing = required
                    .Where(s => !slots.ContainsKey(s) || string.IsNullOrWhiteSpace(slots[s].DayName) || string.IsNullOrWhiteSpace(slots[s].HourName))
                    .Select(s => SchoolConstants.SubjectNames[s])
                    .ToList();
                if (missing.Count > 0)
                {
                    ZensalixDialog.Show(
                        "الوضع اليدوي يتطلب تعيين حصة لكل مادة استدراك.\nافتح نافذة التعيين وأكمل المواد التالية:\n• " + string.Join("\n• ", missing),
                        "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }
            RattrapageSettingsService.Save(cfg);
            UpdateRattrapageHints();
            ZensalixDialog.Show("تم حفظ إعدادات حصص الاستدراك.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Badge accents, indexed by subject modulo the array length.
        /// </summary>
        private static readonly Color[] SubjectColors = new Color[]
        {
            Color.FromRgb(0x25, 0x63, 0xEB), Color.FromRgb(0x08, 0x91, 0xB2), Color.FromRgb(0x0D, 0x94, 0x88), Color.FromRgb(0x16, 0xA3, 0x4A),
            Color.FromRgb(0xCA, 0x8A, 0x04), Color.FromRgb(0xEA, 0x58, 0x0C), Color.FromRgb(0xE1, 0x1D, 0x48), Color.FromRgb(0xBE, 0x18, 0x5D),
            Color.FromRgb(0x7C, 0x3A, 0xED), Color.FromRgb(0x4F, 0x46, 0xE5), Color.FromRgb(0x43, 0x38, 0xCA), Color.FromRgb(0x0E, 0x74, 0x90),
            Color.FromRgb(0xB4, 0x53, 0x09), Color.FromRgb(0x15, 0x80, 0x3D)
        };

        /// <summary>
        /// Scales each channel toward black by the clamped amount; for example, a channel of 200
        /// with amount 0.15 becomes 170. FromRgb makes the result opaque.
        /// </summary>
        private static Color Darken(Color color, double amount)
        {
            amount = Math.Max(0, Math.Min(1, amount));
            return Color.FromRgb(
                (byte)(color.R * (1 - amount)),
                (byte)(color.G * (1 - amount)),
                (byte)(color.B * (1 - amount)));
        }

        /// <summary>
        /// Same color with an alpha taken from a 0..1 fraction and clamped to a byte; 0.14 gives
        /// (int)35.7 = 35.
        /// </summary>
        private static SolidColorBrush SoftBrush(Color color, double alpha)
        {
            return new SolidColorBrush(Color.FromArgb((byte)Math.Max(0, Math.Min(255, (int)(alpha * 255))), color.R, color.G, color.B));
        }
    }
}

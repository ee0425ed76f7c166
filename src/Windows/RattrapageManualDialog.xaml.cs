/*
 * Lets the user pin each subject that has rattrapage enabled in the curriculum to one day/hour
 * cell, then saves those choices. The constructor loads the schedule, study blocks, curriculum and
 * saved picks, then runs the refresh chain that also follows every edit: RefreshBadgeStyles,
 * RebuildGrids, UpdateSummary. Badges choose the current subject, and grid cells call back into
 * GetCellState to draw themselves and OnCellClick to assign, move or clear that subject's slot.
 * Edits stay in _slots until Save_Click checks that each subject has its own distinct slot and
 * writes the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zensalix.Helpers;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Windows
{
    public partial class RattrapageManualDialog : Window
    {
        /// <summary>
        /// Subject indices shown in the dialog, in the order SubjectsWithRattrapage returns them;
        /// this order sets the badge order, the summary count and the order of the saved list.
        /// </summary>
        private readonly List<int> _subjects = new List<int>();
        /// <summary>
        /// Holds at most one slot per subject index, so assigning a new cell to a subject replaces
        /// its old one; a subject with no entry counts as unassigned.
        /// </summary>
        private readonly Dictionary<int, TimeSlot> _slots = new Dictionary<int, TimeSlot>();
        /// <summary>
        /// Indexed by subject index rather than by position in _subjects, so entries for subjects
        /// without rattrapage stay null.
        /// </summary>
        private readonly Border[] _badges = new Border[SchoolConstants.SubjectCount];
        /// <summary>
        /// Stays -1 only when _subjects is empty, because the constructor preselects the first
        /// subject and badge clicks always set a real index.
        /// </summary>
        private int _selectedSubject = -1;

        private readonly List<string> _days;
        private readonly List<ScheduleHour> _morning;
        private readonly List<ScheduleHour> _evening;
        /// <summary>
        /// Any cell that HasTimeSlotForLevels matches for all levels counts as blocked: it is drawn
        /// grey and disabled, and OnCellClick ignores it.
        /// </summary>
        private readonly List<TimeSlot> _studyBlocks;

        public RattrapageManualDialog()
        {
            InitializeComponent();

            var schedule = ScheduleService.Load();
            _days = TimeConstraintsService.ActiveDayNames(schedule);
            _morning = TimeConstraintsService.ActiveHours(schedule, "صباحية");
            _evening = TimeConstraintsService.ActiveHours(schedule, "مسائية");
            _studyBlocks = TimeConstraintsService.LoadStudyBlocks();

            var curriculum = CurriculumService.Load();
            _subjects.AddRange(RattrapageSlotsService.SubjectsWithRattrapage(curriculum));

            // Saved picks for subjects outside the current rattrapage list are dropped, and so are
            // picks with a blank day or hour; the rest are trimmed before FindOwner compares them
            // with grid names.
            foreach (var kv in RattrapageSlotsService.LoadBySubject())
            {
                if (!_subjects.Contains(kv.Key)) continue;
                var p = kv.Value;
                if (string.IsNullOrWhiteSpace(p.DayName) || string.IsNullOrWhiteSpace(p.HourName)) continue;
                _slots[kv.Key] = new TimeSlot { DayName = p.DayName.Trim(), HourName = p.HourName.Trim() };
            }

            // Preselecting the first subject lets a cell click work at once without choosing a
            // badge.
            if (_subjects.Count > 0)
                _selectedSubject = _subjects[0];

            // BuildBadges must run before RefreshBadgeStyles, which styles the Border objects that
            // BuildBadges stores in _badges.
            BuildBadges();
            RefreshBadgeStyles();
            RebuildGrids();
            UpdateSummary();
        }

        private void BuildBadges()
        {
            // Clears both the panel and the index table so that a rebuild leaves no stale badges
            // behind.
            BadgesPanel.Children.Clear();
            for (int i = 0; i < _badges.Length; i++)
                _badges[i] = null;

            // With no subjects, a single note replaces the badges.
            if (_subjects.Count == 0)
            {
                BadgesPanel.Children.Add(new TextBlock
                {
                    Text = "لا توجد مواد مفعّل لها الاستدراك في المقرر.",
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("ZensalixFontUi")
                });
                return;
            }

            foreach (int s in _subjects)
            {
                string name = SchoolConstants.SubjectNames[s];
                var badge = new Border
                {
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = Cursors.Hand,
                    Tag = s,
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
                // Badge_Click reads the subject index back from the Tag set above.
                badge.MouseLeftButtonUp += Badge_Click;
                _badges[s] = badge;
                BadgesPanel.Children.Add(badge);
            }
        }

        private void Badge_Click(object sender, MouseButtonEventArgs e)
        {
            // Ignores events whose sender is not a Border tagged with an int subject index.
            if (!(sender is Border b) || !(b.Tag is int s)) return;
            _selectedSubject = s;
            RefreshBadgeStyles();
            RebuildGrids();
            UpdateSummary();
            e.Handled = true;
        }

        /// <summary>
        /// The selected badge gets a solid fill and white text; the others get a 0.18-alpha tint
        /// with text darkened by 0.15. A leading dot marks subjects that already have a slot.
        /// Colors cycle by subject index modulo 14, so subject 15 shares subject 1's color.
        /// </summary>
        private void RefreshBadgeStyles()
        {
            foreach (int s in _subjects)
            {
                var badge = _badges[s];
                if (badge == null) continue;

                bool selected = s == _selectedSubject;
                var c = SubjectColors[s % SubjectColors.Length];

                badge.Background = selected ? new SolidColorBrush(c) : SoftBrush(c, 0.18);
                badge.BorderBrush = new SolidColorBrush(c);
                if (badge.Child is TextBlock tb)
                {
                    tb.Foreground = selected ? Brushes.White : new SolidColorBrush(Darken(c, 0.15));
                    string mark = _slots.ContainsKey(s) ? "● " : "";
                    tb.Text = mark + SchoolConstants.SubjectNames[s];
                }
            }
        }

        /// <summary>
        /// Rebuilds both period grids with the same day list, state callback and click handler; it
        /// is called after every change so the cells reflect _slots and the current selection.
        /// </summary>
        private void RebuildGrids()
        {
            TimeSlotGridBuilder.BuildCustom(MorningGrid, _days, _morning, GetCellState, OnCellClick, wideGrid: true);
            TimeSlotGridBuilder.BuildCustom(EveningGrid, _days, _evening, GetCellState, OnCellClick, wideGrid: true);
        }

        /// <summary>
        /// Decides each cell in three steps. Blocked study time comes first and is disabled. An
        /// unowned cell uses the shared empty state. An owned cell is tinted with its owner's color
        /// and shows a check mark for the selected subject, or the owner's code otherwise.
        /// </summary>
        private SlotCellState GetCellState(string day, string hour)
        {
            if (TimeConstraintsService.HasTimeSlotForLevels(
                    _studyBlocks, day, hour, TimeConstraintsService.AllLevelIndices()))
            {
                return new SlotCellState
                {
                    Content = "—",
                    Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    Enabled = false,
                    FontSize = 18,
                    ToolTip = "وقت استراحة / محظور في جدول الدراسة"
                };
            }

            // Cells owned by another subject stay enabled, so a click still reaches OnCellClick,
            // which explains the conflict.
            int owner = FindOwner(day, hour);
            if (owner < 0)
                return SlotCellState.EmptyLarge;

            var color = SubjectColors[owner % SubjectColors.Length];
            bool selected = owner == _selectedSubject;
            string code = SchoolConstants.SubjectCodes[owner];

            return new SlotCellState
            {
                Content = selected ? "✓" : code,
                Background = selected ? new SolidColorBrush(color) : SoftBrush(color, 0.35),
                Foreground = selected ? Brushes.White : new SolidColorBrush(Darken(color, 0.2)),
                FontSize = selected ? 16 : 12,
                ToolTip = selected
                    ? "استدراك «" + SchoolConstants.SubjectNames[owner] + "» — انقر لإلغاء التعيين"
                    : "محجوز لاستدراك «" + SchoolConstants.SubjectNames[owner] + "»",
                Enabled = true
            };
        }

        /// <summary>
        /// Returns the first subject whose slot matches the day and hour ignoring case, or -1; if
        /// saved data gave two subjects the same slot, the winner depends on dictionary enumeration
        /// order.
        /// </summary>
        private int FindOwner(string day, string hour)
        {
            foreach (var kv in _slots)
            {
                if (string.Equals(kv.Value.DayName, day, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(kv.Value.HourName, hour, StringComparison.OrdinalIgnoreCase))
                    return kv.Key;
            }
            return -1;
        }

        /// <summary>
        /// Clicking a free cell assigns it to the selected subject and moves any earlier slot.
        /// Clicking the selected subject's own cell unassigns it. A cell owned by another subject
        /// is refused with a warning.
        /// </summary>
        private void OnCellClick(string day, string hour)
        {
            if (_selectedSubject < 0)
            {
                ZensalixDialog.Show("اختر مادة استدراك أولاً من البادجات.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // GetCellState already disables blocked cells; this check also stops a click from
            // assigning one.
            if (TimeConstraintsService.HasTimeSlotForLevels(
                    _studyBlocks, day, hour, TimeConstraintsService.AllLevelIndices()))
                return;

            int owner = FindOwner(day, hour);
            if (owner >= 0 && owner != _selectedSubject)
            {
                ZensalixDialog.Show(
                    "هذه الحصة معيّنة لاستدراك «" + SchoolConstants.SubjectNames[owner] + "».\n" +
                    "اختر حصة أخرى أو ألغِ تعيين تلك المادة أولاً.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Example: subject 3 owns Monday/H1 and is selected. Clicking Monday/H1 removes the
            // entry, while clicking Tuesday/H2 overwrites it and thereby frees Monday/H1.
            if (owner == _selectedSubject)
                _slots.Remove(_selectedSubject);
            else
                _slots[_selectedSubject] = new TimeSlot { DayName = day, HourName = hour };

            RefreshBadgeStyles();
            RebuildGrids();
            UpdateSummary();
        }

        private void UpdateSummary()
        {
            // Example: five subjects, three of which have an entry in _slots, show "3 / 5".
            int assigned = _subjects.Count(s => _slots.ContainsKey(s));
            CountText.Text = assigned + " / " + _subjects.Count + " معيّن";

            if (_subjects.Count == 0)
            {
                HintText.Text = "فعّل الاستدراك للمواد من تبويب المقرر أولاً.";
                return;
            }
            if (_selectedSubject < 0)
            {
                HintText.Text = "اختر مادة من البادجات ثم انقر خانة في الجدول.";
                return;
            }

            string name = SchoolConstants.SubjectNames[_selectedSubject];
            if (_slots.TryGetValue(_selectedSubject, out var s))
                HintText.Text = "المادة المختارة: «" + name + "» — معيّنة على " + s.DayName + " / " + s.HourName +
                                ". انقر خانة أخرى لنقلها أو نفس الخانة لإلغائها.";
            else
                HintText.Text = "المادة المختارة: «" + name + "» — انقر خانة واحدة في الجدول لتعيين حصة استدراكها.";
        }

        /// <summary>
        /// Removes the selected subject's slot; removing an absent key does nothing, and the
        /// refresh chain still runs.
        /// </summary>
        private void ClearSubject_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedSubject < 0)
            {
                ZensalixDialog.Show("اختر مادة أولاً.", "حصة",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _slots.Remove(_selectedSubject);
            RefreshBadgeStyles();
            RebuildGrids();
            UpdateSummary();
        }

        /// <summary>
        /// Checks run in order: no subjects, then any subject without a slot (all missing names are
        /// listed together), then two subjects sharing a cell. Only when all of them pass is the
        /// list saved and the dialog closed with true.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_subjects.Count == 0)
            {
                ZensalixDialog.Show("لا توجد مواد استدراك للحفظ.",
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var missing = _subjects.Where(s => !_slots.ContainsKey(s))
                                   .Select(s => SchoolConstants.SubjectNames[s])
                                   .ToList();
            if (missing.Count > 0)
            {
                ZensalixDialog.Show(
                    "عيّن حصة استدراك لكل مادة قبل الحفظ:\n• " + string.Join("\n• ", missing),
                    "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The key joins day and hour with '|' and ignores case, matching FindOwner's
            // comparison; it catches duplicates that arrived from saved data, since OnCellClick
            // itself refuses shared cells.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (int s in _subjects)
            {
                var slot = _slots[s];
                string key = slot.DayName + "|" + slot.HourName;
                if (!seen.Add(key))
                {
                    ZensalixDialog.Show(
                        "لا يمكن مشاركة نفس الحصة بين مادتين.\nراجع التعيينات على الجدول.",
                        "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            var list = _subjects.Select(s => new RattrapagePreferredSlot
            {
                SubjectIndex = s,
                DayName = _slots[s].DayName,
                HourName = _slots[s].HourName
            }).ToList();

            RattrapageSlotsService.Save(list);
            // Setting DialogResult closes a window shown with ShowDialog and hands this value back
            // to the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Escape closes the dialog as cancelled, the same as Cancel_Click.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Palette indexed by subject index modulo its 14 entries.
        /// </summary>
        private static readonly Color[] SubjectColors =
        {
            Color.FromRgb( 37,  99, 235), Color.FromRgb(  8, 145, 178), Color.FromRgb( 13, 148, 136),
            Color.FromRgb( 22, 163,  74), Color.FromRgb(202, 138,   4), Color.FromRgb(234,  88,  12),
            Color.FromRgb(225,  29,  72), Color.FromRgb(190,  24,  93), Color.FromRgb(124,  58, 237),
            Color.FromRgb( 79,  70, 229), Color.FromRgb( 67,  56, 202), Color.FromRgb( 14, 116, 144),
            Color.FromRgb(180,  83,   9), Color.FromRgb( 21, 128,  61)
        };

        /// <summary>
        /// Clamps amount to 0–1, then scales each channel toward black and truncates to a byte; for
        /// example, channel 37 with 0.15 gives 37 × 0.85 = 31.45, stored as 31.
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
        /// Keeps the color's RGB and sets alpha to alpha × 255, truncated and clamped to 0–255; for
        /// example, 0.18 gives 45 and 0.35 gives 89.
        /// </summary>
        private static SolidColorBrush SoftBrush(Color color, double alpha)
        {
            return new SolidColorBrush(Color.FromArgb(
                (byte)Math.Max(0, Math.Min(255, (int)(alpha * 255))),
                color.R, color.G, color.B));
        }
    }
}

/*
 * Shows one teacher's lessons as a read-only timetable grid, with an option to print it. The
 * constructor first cleans the incoming cells and refreshes their linked names. It then finds the
 * teacher, either by name among the saved teachers or through the id carried by a matching cell.
 * It filters and de-duplicates that teacher's lessons into _cells and finally calls BuildGrid.
 * BuildGrid reads the schedule's active days and hours and fills TimetableGrid through AddHeader,
 * AddHourCell and AddLessonCell, which use FormatCells and SubjectColorIndex for each cell's text
 * and colors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Windows
{
    /// <summary>
    /// A read-only, styled timetable for one specific teacher: the full grid is
    /// projected onto the teacher's own lessons, so every other cell stays empty.
    /// </summary>
    public partial class TeacherTimetableDialog : Window
    {
        /// <summary>
        /// Every non-null cell passed in, after the name refresh; this full list is what gets
        /// handed to the print service.
        /// </summary>
        private readonly List<TimetableCell> _allCells;
        /// <summary>
        /// The teacher's lessons only, with one row per day, hour, subject and student group;
        /// BuildGrid reads from this list, and the empty and print checks use its count.
        /// </summary>
        private readonly List<TimetableCell> _cells;
        /// <summary>
        /// The teacher entity's trimmed stored name when one was resolved, otherwise the trimmed
        /// requested name; it can be empty.
        /// </summary>
        private readonly string _teacherName;

        public TeacherTimetableDialog(IList<TimetableCell> allCells, string teacherName)
        {
            // Must run before the named controls (TitleText, SubtitleText, PrintButton,
            // TimetableGrid) are touched below.
            InitializeComponent();

            // Refresh linked names first: a teacher/class/subject/room entity may have
            // been renamed after those cells were created.
            string requested = (teacherName ?? string.Empty).Trim();
            // A null list becomes empty and null entries are dropped, so the later lambdas can
            // read cell members without null checks.
            _allCells = (allCells ?? Array.Empty<TimetableCell>()).Where(c => c != null).ToList();
            ReferentialIntegrity.RefreshLinkedNames(_allCells);

            // Resolve the live teacher entity by the requested name first, and only
            // then fall back to matching the cells themselves, so the right lessons
            // survive a rename of the teacher.
            var teachers = SchoolDataService.LoadTeachers() ?? new List<Teacher>();
            // The name match trims the stored name and ignores case, so " Ali " saved on the
            // entity still matches a requested "ali".
            var entity = teachers.FirstOrDefault(t =>
                string.Equals((t.Name ?? string.Empty).Trim(), requested,
                    StringComparison.OrdinalIgnoreCase));
            if (entity == null)
            {
                // Fallback used only when no saved teacher carries the requested name: the first
                // cell whose teacher key or own Name equals the requested name supplies an id.
                TimetableCell sample = _allCells.FirstOrDefault(c =>
                    string.Equals(TimetableEditService.TeacherKey(c), requested,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals((c.Name ?? string.Empty).Trim(), requested,
                        StringComparison.OrdinalIgnoreCase));
                // TeacherId wins when positive; otherwise EntityTeacherId is used, and 0 means
                // there is no id to look up.
                int sampleId = sample == null ? 0 : (sample.TeacherId > 0 ? sample.TeacherId : sample.EntityTeacherId);
                if (sampleId > 0)
                {
                    entity = teachers.FirstOrDefault(t => t.Id == sampleId);
                }
            }

            // 0 means no entity was resolved; CellBelongsToTeacher then skips the id test and
            // matches by name only.
            int teacherId = entity != null ? entity.Id : 0;
            _teacherName = entity != null && !string.IsNullOrWhiteSpace(entity.Name)
                ? entity.Name.Trim()
                : requested;

            // Cells without a subject are dropped. The rest are grouped on trimmed, lower-cased
            // day|hour|subject|students, so two rows such as "Sun|08:00|Math|G1" from different
            // timetable kinds collapse into one lesson.
            _cells = _allCells
                .Where(c => !string.IsNullOrWhiteSpace(c.Subject)
                            && CellBelongsToTeacher(c, _teacherName, teacherId))
                .GroupBy(c => (c.DayName ?? string.Empty).Trim().ToLowerInvariant() + "|"
                              + (c.HourName ?? string.Empty).Trim().ToLowerInvariant() + "|"
                              + (c.Subject ?? string.Empty).Trim().ToLowerInvariant() + "|"
                              + (c.Students ?? string.Empty).Trim().ToLowerInvariant())
                // Prefer the Teacher-kind row for a given lesson if one exists.
                .Select(g => g.FirstOrDefault(c => c.Kind == TimetableKind.Teacher) ?? g.First())
                .ToList();

            // The title carries the teacher name only when one is known.
            TitleText.Text = string.IsNullOrWhiteSpace(_teacherName)
                ? "جدول الأستاذ"
                : "جدول الأستاذ: " + _teacherName;

            // With no lessons a message replaces the subtitle; otherwise the subtitle is cleared
            // and collapsed so it takes no space.
            if (_cells.Count == 0)
            {
                SubtitleText.Text = "لا توجد حصص مسجّلة لهذا الأستاذ في الجدول الحالي.";
                SubtitleText.Visibility = Visibility.Visible;
            }
            else
            {
                SubtitleText.Text = string.Empty;
                SubtitleText.Visibility = Visibility.Collapsed;
            }

            // Printing is disabled while there is nothing to print; Print_Click still repeats the
            // check itself.
            if (PrintButton != null)
            {
                PrintButton.IsEnabled = _cells.Count > 0;
            }

            // Runs last because it reads _cells, which must already be filtered.
            BuildGrid();
        }

        /// <summary>
        /// True when the given cell belongs to the requested teacher — either by the
        /// teacher-id link, or by the teacher name (entity match goes through TimetableService).
        /// </summary>
        private static bool CellBelongsToTeacher(TimetableCell c, string teacherName, int teacherId)
        {
            // The id test runs first and short-circuits. Name matching is the fallback, and it is
            // skipped when the name is blank so an empty name cannot match unnamed cells.
            if (c == null)
            {
                return false;
            }

            // A non-positive id disables the id test, so a cell whose ids are both 0 is never
            // matched through teacherId 0.
            if (teacherId > 0)
            {
                if (c.TeacherId == teacherId || c.EntityTeacherId == teacherId)
                {
                    return true;
                }
            }

            if (string.IsNullOrWhiteSpace(teacherName))
            {
                return false;
            }

            // Either the shared entity matcher for the Teacher kind or a case-insensitive
            // comparison with the cell's teacher key is enough.
            return TimetableService.EntityMatches(c, TimetableKind.Teacher, teacherName)
                   || string.Equals(TimetableEditService.TeacherKey(c), teacherName,
                       StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Start colors of the lesson gradients, paired by index with SubjectColorsDeep; both
        /// arrays hold 14 entries, and SubjectColorIndex takes its modulus from this array's
        /// length.
        /// </summary>
        private static readonly Color[] SubjectColorsLight =
        {
            Color.FromRgb(147, 197, 253),
            Color.FromRgb(94, 234, 212),
            Color.FromRgb(134, 239, 172),
            Color.FromRgb(252, 211, 77),
            Color.FromRgb(253, 186, 116),
            Color.FromRgb(253, 164, 175),
            Color.FromRgb(196, 181, 253),
            Color.FromRgb(165, 180, 252),
            Color.FromRgb(103, 232, 249),
            Color.FromRgb(190, 242, 100),
            Color.FromRgb(249, 168, 212),
            Color.FromRgb(252, 165, 165),
            Color.FromRgb(148, 163, 184),
            Color.FromRgb(110, 231, 183),
        };

        /// <summary>
        /// End colors of the lesson gradients, used at the same index as SubjectColorsLight.
        /// </summary>
        private static readonly Color[] SubjectColorsDeep =
        {
            Color.FromRgb(59, 130, 246),
            Color.FromRgb(20, 184, 166),
            Color.FromRgb(34, 197, 94),
            Color.FromRgb(245, 158, 11),
            Color.FromRgb(249, 115, 22),
            Color.FromRgb(244, 63, 94),
            Color.FromRgb(139, 92, 246),
            Color.FromRgb(99, 102, 241),
            Color.FromRgb(6, 182, 212),
            Color.FromRgb(132, 204, 22),
            Color.FromRgb(236, 72, 153),
            Color.FromRgb(239, 68, 68),
            Color.FromRgb(100, 116, 139),
            Color.FromRgb(16, 185, 129),
        };

        /// <summary>
        /// Renders the timetable grid: the schedule's active days across the top and
        /// active hours down the side, with a thin spacer row between periods. Each
        /// subject gets its own stable color.
        /// </summary>
        private void BuildGrid()
        {
            // Rows, columns and children are all cleared first, so the grid is rebuilt from
            // scratch each time.
            TimetableGrid.Children.Clear();
            TimetableGrid.RowDefinitions.Clear();
            TimetableGrid.ColumnDefinitions.Clear();

            ScheduleConfig schedule = ScheduleService.Load();
            // Only the first DayCount days and HourCount hours are considered, and any inactive or
            // unnamed entries are skipped. The column and row indexes therefore follow the
            // filtered lists, not the schedule positions.
            List<ScheduleDay> days = Enumerable.Range(0, schedule.DayCount)
                .Select(i => schedule.Days[i])
                .Where(d => d != null && d.Active && !string.IsNullOrWhiteSpace(d.Name))
                .ToList();
            List<ScheduleHour> hours = Enumerable.Range(0, schedule.HourCount)
                .Select(i => schedule.Hours[i])
                .Where(h => h != null && h.Active && !string.IsNullOrWhiteSpace(h.Name))
                .ToList();

            // Without at least one active day and one active hour the grid is left empty, with no
            // headers drawn.
            if (days.Count == 0 || hours.Count == 0)
            {
                return;
            }

            // Column 0 is a fixed 78-wide hour-label column, and each day then gets a star column
            // of at least 110. Day d therefore lands in column d + 1.
            TimetableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            foreach (ScheduleDay _ in days)
            {
                TimetableGrid.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 110 });
            }

            // Row 0 holds the corner header and the day names.
            TimetableGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
            AddHeader("الساعة \\ اليوم", 0, 0);
            for (int d = 0; d < days.Count; d++)
            {
                AddHeader(days[d].Name, 0, d + 1);
            }

            // gridRow is tracked separately from the hour index because spacer rows add extra
            // rows. For example, with hours in periods A, A and B, the hours land on rows 1 and 2,
            // a spacer takes row 3, and the third hour takes row 4.
            string lastPeriod = null;
            int gridRow = 1;
            foreach (ScheduleHour hour in hours)
            {
                // The first hour never gets a spacer, because lastPeriod starts null and
                // IsPeriodBreak returns false for a blank value.
                if (IsPeriodBreak(lastPeriod, hour.Period))
                {
                    TimetableGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(6) });
                    var spacer = new Border
                    {
                        Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                        Margin = new Thickness(0, 1, 0, 1),
                    };
                    Grid.SetRow(spacer, gridRow);
                    Grid.SetColumn(spacer, 0);
                    // The spacer spans the hour column and every day column.
                    Grid.SetColumnSpan(spacer, days.Count + 1);
                    TimetableGrid.Children.Add(spacer);
                    gridRow++;
                }

                TimetableGrid.RowDefinitions.Add(
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 52 });
                AddHourCell(hour.Name, hour.EndName, gridRow, 0);

                for (int d = 0; d < days.Count; d++)
                {
                    // Cells are matched on day and hour name ignoring case. They are sorted by
                    // subject so the first one, which sets the cell color in AddLessonCell, is
                    // picked the same way each time.
                    List<TimetableCell> cellsAt = _cells
                        .Where(c => string.Equals(c.DayName, days[d].Name, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(c.HourName, hour.Name, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(c => c.Subject)
                        .ToList();
                    AddLessonCell(cellsAt, gridRow, d + 1);
                }

                // lastPeriod is updated after the row is placed, so the next hour is compared with
                // this one.
                lastPeriod = hour.Period;
                gridRow++;
            }
        }

        /// <summary>
        /// Places a dark header cell with centered text at the given grid position.
        /// </summary>
        private void AddHeader(string text, int row, int column)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(1.5),
                Child = new TextBlock
                {
                    Text = text,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                },
            };
            Grid.SetRow(border, row);
            Grid.SetColumn(border, column);
            TimetableGrid.Children.Add(border);
        }

        /// <summary>
        /// Shows the start label in bold and, only when an end label exists, a smaller end label
        /// below it. Both are forced left-to-right whatever the surrounding flow direction.
        /// </summary>
        private void AddHourCell(string start, string end, int row, int column)
        {
            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            panel.Children.Add(new TextBlock
            {
                Text = start,
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                FlowDirection = FlowDirection.LeftToRight,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            if (!string.IsNullOrWhiteSpace(end))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = end,
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    FlowDirection = FlowDirection.LeftToRight,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            }

            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(1.5),
                Child = panel,
            };
            Grid.SetRow(border, row);
            Grid.SetColumn(border, column);
            TimetableGrid.Children.Add(border);
        }

        /// <summary>
        /// One lesson cell. The lesson text wraps instead of being clipped, and the
        /// full text is also shown as a tooltip.
        /// </summary>
        private void AddLessonCell(IList<TimetableCell> cells, int row, int column)
        {
            // An empty or null list gives an empty cell with a neutral gradient, no text and no
            // tooltip.
            bool hasLesson = cells != null && cells.Count > 0;
            string subject = hasLesson ? (cells[0].Subject ?? string.Empty).Trim() : null;
            // Only the first cell's subject picks the color, so a slot holding several subjects
            // uses the color of the one that sorts first.
            int colorIndex = SubjectColorIndex(subject);
            Color c1 = SubjectColorsLight[colorIndex % SubjectColorsLight.Length];
            Color c2 = SubjectColorsDeep[colorIndex % SubjectColorsDeep.Length];

            Brush background = hasLesson
                ? new LinearGradientBrush(c1, c2, new Point(0, 0), new Point(1, 1))
                : new LinearGradientBrush(Color.FromRgb(248, 250, 252), Color.FromRgb(241, 245, 249), new Point(0, 0), new Point(1, 1));

            string text = hasLesson ? FormatCells(cells) : string.Empty;
            var border = new Border
            {
                Background = background,
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(1.5),
                Padding = new Thickness(4, 3, 4, 3),
                ToolTip = string.IsNullOrWhiteSpace(text) ? null : text,
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    LineHeight = 14,
                },
            };
            Grid.SetRow(border, row);
            Grid.SetColumn(border, column);
            TimetableGrid.Children.Add(border);
        }

        /// <summary>
        /// Each merged subject contributes a shortened subject line, followed by a "students ·
        /// room" line when either value is present. The entries are joined with newlines.
        /// </summary>
        private static string FormatCells(IList<TimetableCell> cells)
        {
            // Cells are merged by trimmed subject, ignoring case. Only one cell's students and
            // room appear for a subject: the Teacher-kind row if one exists, else the first cell.
            List<TimetableCell> unique = cells
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Subject))
                .GroupBy(c => c.Subject.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.FirstOrDefault(c => c.Kind == TimetableKind.Teacher) ?? g.First())
                .ToList();

            return string.Join(Environment.NewLine, unique.Select(c =>
            {
                string subject = Shorten(c.Subject);
                string second = Combine(c.Students, c.Room);
                if (!string.IsNullOrWhiteSpace(second))
                {
                    subject += Environment.NewLine + second;
                }
                return subject;
            }));
        }

        /// <summary>
        /// Trims both values and joins them with " · " only when both are non-empty. For example,
        /// ("G1", "R2") gives "G1 · R2", while ("", "R2") gives "R2".
        /// </summary>
        private static string Combine(string a, string b)
        {
            a = (a ?? string.Empty).Trim();
            b = (b ?? string.Empty).Trim();
            if (a.Length == 0) return b;
            if (b.Length == 0) return a;
            return a + " · " + b;
        }

        /// <summary>
        /// Shortens long Arabic lesson-type prefixes into 2-letter abbreviations
        /// ("أ م" / "أ ت") so they fit the cell width.
        /// </summary>
        private static string Shorten(string subject)
        {
            // Null becomes empty. The four replacements run in order, and once one fires the text
            // starts with a short label, so the later prefixes no longer match.
            string s = (subject ?? string.Empty).Trim();
            s = ReplacePrefix(s, "أعمال موجهة", "أ م");
            s = ReplacePrefix(s, "اعمال موجهة", "أ م");
            s = ReplacePrefix(s, "أعمال تطبيقية", "أ ت");
            s = ReplacePrefix(s, "اعمال تطبيقية", "أ ت");
            return s;
        }

        private static string ReplacePrefix(string text, string prefix, string shortLabel)
        {
            // The prefix check ignores case. The rest of the text keeps its wording after leading
            // spaces are trimmed. For example, prefix + "  X" becomes label + " X", and the bare
            // prefix becomes the label alone.
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                string rest = text.Substring(prefix.Length).TrimStart();
                return string.IsNullOrEmpty(rest) ? shortLabel : shortLabel + " " + rest;
            }
            return text;
        }

        /// <summary>
        /// Stable color index for a subject name, so the same subject always
        /// shows up with the same color and gradient pair.
        /// </summary>
        private static int SubjectColorIndex(string subject)
        {
            // Blank subjects map to 0; empty lesson cells do not use that color because they get a
            // neutral background.
            if (string.IsNullOrWhiteSpace(subject))
            {
                return 0;
            }
            // The multiply-and-add is allowed to wrap around. For example, "a" gives 17 * 31 + 97
            // = 624, and 624 % 14 = 8.
            unchecked
            {
                int hash = 17;
                // Trimming and lower-casing make "Math " and "math" share a color.
                string key = subject.Trim().ToLowerInvariant();
                foreach (char c in key)
                {
                    hash = hash * 31 + c;
                }
                return Math.Abs(hash) % SubjectColorsLight.Length;
            }
        }

        private static bool IsPeriodBreak(string previous, string current)
        {
            // A blank period on either side never counts as a break, so hours without a period are
            // never separated by spacers.
            if (string.IsNullOrWhiteSpace(previous) || string.IsNullOrWhiteSpace(current))
            {
                return false;
            }
            return !string.Equals(previous.Trim(), current.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            // Printing stops when the activation check returns false; GoToActivationSettings is
            // passed as its callback.
            if (!ActivationService.EnsureActivatedForPrint((Func<bool>)GoToActivationSettings))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(_teacherName))
            {
                ZensalixDialog.Show("لا يمكن طباعة الجدول بدون اسم الأستاذ.", "حصة",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (_cells.Count == 0)
            {
                ZensalixDialog.Show("لا توجد حصص مسجّلة لهذا الأستاذ في الجدول الحالي.", "حصة",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The full cell list is passed together with the Teacher kind and the resolved
                // name, not the filtered _cells.
                HtmlDirectPrintService.PrintTimetable(
                    _allCells,
                    TimetableKind.Teacher,
                    _teacherName,
                    PrintSettingsService.CurrentTableLayout());
            }
            catch (Exception ex)
            {
                // Any failure while printing is reported with its message instead of escaping the
                // click handler.
                ZensalixDialog.Show("تعذرت الطباعة: " + ex.Message, "حصة",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the window when it was opened with ShowDialog.
            DialogResult = true;
        }

        /// <summary>
        /// Sends the main window (the owner, or else the application's main window)
        /// to the settings page.
        /// </summary>
        private bool GoToActivationSettings()
        {
            // The owner is tried first, then the application's main window; if neither is a
            // MainWindow, nothing navigates.
            var main = Owner as Views.MainWindow ?? Application.Current?.MainWindow as Views.MainWindow;
            if (main != null)
            {
                main.Navigate("Settings");
            }
            // It returns true even when no navigation took place.
            return true;
        }
    }
}

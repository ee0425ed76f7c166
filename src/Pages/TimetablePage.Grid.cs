/*
 * Builds the timetable grid for the entity selected in EntityCombo and handles the first stage of
 * mouse interaction on its slots. RefreshEntities reloads the combo for CurrentKind and then calls
 * RefreshGrid, which clears all per-grid state and lays out one column per active day and one row
 * per active hour, plus break rows. Each slot is a Border whose Tag is a LessonCellInfo; every
 * slot goes into _slotBorders and occupied ones also into _lessonBorders. A left-button press
 * either records a tagged action icon in _pendingCellAction or arms a drag through _dragPending,
 * _dragSeed and _dragStartPoint, and LessonCell_MouseMove turns an armed press into a WPF drag
 * once the pointer moves far enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Views;

namespace Zensalix.Pages
{
    public partial class TimetablePage : PageBase
    {
        /// <summary>
        /// Advances to the following entity through StepEntity, wrapping from the last entry to the
        /// first.
        /// </summary>
        private void NextEntityButton_Click(object sender, RoutedEventArgs e)
        {
            StepEntity(1);
        }

        /// <summary>
        /// Moves the combo selection by delta with wraparound. It does nothing when the combo is
        /// missing or holds fewer than two items.
        /// </summary>
        private void StepEntity(int delta)
        {
            if (EntityCombo == null || EntityCombo.Items.Count <= 1) return;
            int count = EntityCombo.Items.Count;
            int index = EntityCombo.SelectedIndex;
            // With no selection (-1), stepping starts from the first item, so a step of +1 selects
            // index 1.
            if (index < 0) index = 0;
            // C# % keeps the sign of the dividend, so delta % count stays above -count, and adding
            // count makes the sum non-negative before the final modulo. For example, with count 5,
            // index 0 and delta -1: (0 + -1) + 5 = 4, and 4 % 5 = 4, so stepping back from the
            // first item lands on the last.
            index = ((index + (delta % count)) + count) % count;
            EntityCombo.SelectedIndex = index;
        }

        private void UpdateEntityNavButtons()
        {
            // Stepping is disabled while _busy or when there is nothing to step to. The null
            // checks let this run before the buttons exist.
            bool canStep = !_busy && EntityCombo != null && EntityCombo.Items.Count > 1;
            if (PrevEntityButton != null) PrevEntityButton.IsEnabled = canStep;
            if (NextEntityButton != null) NextEntityButton.IsEnabled = canStep;
        }

        /// <summary>
        /// Reloads the entity names for CurrentKind from _cells, keeps the previous selection when
        /// that name still exists, then redraws.
        /// </summary>
        private void RefreshEntities()
        {
            if (EntityCombo == null) return;
            // The selection is read before ItemsSource is replaced, because swapping the source
            // can clear it.
            string selected = EntityCombo.SelectedItem as string;
            // A null result becomes an empty list, so the code below never sees null.
            List<string> names = TimetableService.CollectEntityNames(_cells, CurrentKind) ?? new List<string>();
            // _suppressEntityRefresh stays raised while the source and selection change. The
            // finally block lowers it even if an assignment throws, and the grid is then redrawn
            // once, explicitly, at the end.
            _suppressEntityRefresh = true;
            try
            {
                EntityCombo.ItemsSource = names;
                // The old name is kept only if it is still listed. Otherwise the first name is
                // selected, or -1 when the list is empty.
                if (!string.IsNullOrWhiteSpace(selected) && names.Contains(selected))
                    EntityCombo.SelectedItem = selected;
                else
                    EntityCombo.SelectedIndex = names.Count > 0 ? 0 : -1;
            }
            finally
            {
                _suppressEntityRefresh = false;
            }

            UpdateEntityNavButtons();
            RefreshGrid();
        }

        /// <summary>
        /// Rebuilds the whole grid for the selected entity. It reads the week layout from
        /// ScheduleService on every call and places each matching lesson into its day/hour slot.
        /// </summary>
        private void RefreshGrid()
        {
            if (TimetableGrid == null) return;

            // The old borders are discarded, so every list and every selection, swap or
            // pending-action field that could refer to them is reset here first.
            TimetableGrid.Children.Clear();
            TimetableGrid.RowDefinitions.Clear();
            TimetableGrid.ColumnDefinitions.Clear();
            _lessonBorders.Clear();
            _slotBorders.Clear();
            _highlightedSubject = null;
            _swapSource = null;
            _swapEmptySlot = null;
            _selectedCell = null;
            _pendingCellAction = null;

            string selectedEntity = EntityCombo.SelectedItem as string;
            // There are three early exits, each showing the empty panel with its own message: no
            // lessons at all, no selected entity, and no active day or hour.
            if (_cells.Count == 0)
            {
                ShowEmpty("لا توجد جداول محفوظة", "اضغط «توليد» لإنشاء جدول جديد.");
                return;
            }
            if (string.IsNullOrWhiteSpace(selectedEntity))
            {
                ShowEmpty("لا توجد عناصر لهذا العرض", "جرّب نوع عرض آخر أو أعد توليد الجدول.");
                return;
            }

            ScheduleConfig config = ScheduleService.Load();
            // Only the first DayCount entries of config.Days are read. An entry is kept when it is
            // non-null, active and named, and the surviving order becomes the column order. Hours
            // are filtered the same way and give the row order.
            List<ScheduleDay> days = Enumerable.Range(0, config.DayCount)
                .Select(i => config.Days[i])
                .Where(d => d != null && d.Active && !string.IsNullOrWhiteSpace(d.Name))
                .ToList();
            List<ScheduleHour> hours = Enumerable.Range(0, config.HourCount)
                .Select(i => config.Hours[i])
                .Where(h => h != null && h.Active && !string.IsNullOrWhiteSpace(h.Name))
                .ToList();

            if (days.Count == 0 || hours.Count == 0)
            {
                ShowEmpty("إعدادات الأسبوع غير مكتملة", "فعّل أيام العمل والحصص من صفحة «الحصص والأوقات».");
                return;
            }

            EmptyPanel.Visibility = Visibility.Collapsed;
            // In Group view the progress bar is left as it is here and handled by
            // RefreshGroupProgressFooter after the rows are built.
            if (GroupProgressBar != null && CurrentKind != TimetableKind.Group)
                GroupProgressBar.Visibility = Visibility.Collapsed;
            // Completion info exists only for Group view; in other views GroupHasMissing receives
            // null. _groupHasMissing must be set before the cell loop, because AddLessonCell reads
            // it to decide whether empty slots get an insert button.
            GroupCompletionInfo groupInfo = CurrentKind == TimetableKind.Group
                ? UnplacedLessonService.ForGroup(_unplacedReport, selectedEntity, _cells)
                : null;
            _groupHasMissing = GroupHasMissing(groupInfo);
            ApplyTimetableFrame(_groupHasMissing);
            QueueUnplacedRebuild();
            TimetableGrid.Visibility = Visibility.Visible;

            // Column 0 is a fixed 78-pixel hour column. Each active day gets an equal star-sized
            // column, so day d sits in column d + 1.
            TimetableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            foreach (ScheduleDay day in days)
                TimetableGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Row 0 is a 32-pixel header: a corner label in column 0, then one header cell per
            // day.
            AddFixedGridRow(32);
            AddHeaderCell("الساعة \\ اليوم", 0, 0);
            for (int d = 0; d < days.Count; d++)
                AddHeaderCell(days[d].Name, 0, d + 1);

            List<string> morning;
            List<string> evening;
            // The morning and evening name lists are passed to FindCells for matching lessons to
            // painted slots.
            SplitPaintedHours(hours, out morning, out evening);

            // Break rows use up a row index too, so a grid row is not the hour's index. For
            // example, with hours A and B in one period and C in another, where IsPeriodBreak
            // reports a change before C: A is row 1, B row 2, the break row 3 and C row 4.
            string prevPeriod = null;
            int row = 1;
            int placedInGrid = 0;
            foreach (ScheduleHour hour in hours)
            {
                if (IsPeriodBreak(prevPeriod, hour.Period))
                {
                    AddFixedGridRow(6);
                    AddBreakRow(row, days.Count + 1);
                    row++;
                }

                AddStarGridRow();
                AddHourCell(hour.Name, hour.EndName, row, 0);
                for (int d = 0; d < days.Count; d++)
                {
                    // One slot can receive several cells, such as half-class lessons. All of them
                    // are drawn in one border and counted toward placedInGrid.
                    List<TimetableCell> found = FindCells(selectedEntity, days[d].Name, hour.Name, morning, evening);
                    if (found.Count > 0) placedInGrid += found.Count;
                    AddLessonCell(found, days[d].Name, hour.Name, row, d + 1);
                }
                prevPeriod = hour.Period;
                row++;
            }

            RefreshGroupProgressFooter(selectedEntity);

            // placedInGrid counts only the cells drawn for this entity. When it is zero although
            // lessons are loaded, an error status reports the loaded count and says the stored
            // day/hour names do not match the grid rows.
            if (placedInGrid == 0 && _cells.Count > 0)
                SetStatus("حُمّلت " + _cells.Count.ToString() + " حصة لكن أسماء الأيام/الساعات لا تطابق صف الشبكة. أعد الاستيراد إن لزم.", true);
        }

        /// <summary>
        /// Sorts trimmed hour names into morning and evening by their Period, skipping null,
        /// unnamed and break hours. If either list ends up empty, it falls back to splitting the
        /// same non-break hours in order at the middle.
        /// </summary>
        private static void SplitPaintedHours(
            IList<ScheduleHour> hours,
            out List<string> morning,
            out List<string> evening)
        {
            morning = new List<string>();
            evening = new List<string>();
            // The out lists are assigned before this check, so null input still yields two empty
            // lists.
            if (hours == null) return;

            foreach (ScheduleHour h in hours)
            {
                if (h == null || string.IsNullOrWhiteSpace(h.Name)) continue;
                if (FetTimeMap.IsBreakPeriod(h.Period, h.Name)) continue;
                if (FetTimeMap.IsEveningPeriod(h.Period))
                    evening.Add(h.Name.Trim());
                else
                    morning.Add(h.Name.Trim());
            }

            // Both halves are already populated, so the positional fallback is not needed.
            if (morning.Count > 0 && evening.Count > 0) return;

            List<string> ordered = hours
                .Where(h => h != null && !string.IsNullOrWhiteSpace(h.Name)
                            && !FetTimeMap.IsBreakPeriod(h.Period, h.Name))
                .Select(h => h.Name.Trim())
                .ToList();
            // For 7 hours, half is 3, giving 3 morning names and 4 evening names. For a single
            // hour, half is 0 and is raised to 1, so everything is morning and evening is empty.
            // For no hours, both lists are empty.
            int half = ordered.Count / 2;
            if (half < 1) half = ordered.Count;
            morning = ordered.Take(half).ToList();
            evening = ordered.Skip(half).ToList();
        }

        /// <summary>
        /// Returns the lessons of this entity for CurrentKind that carry a subject or a teacher and
        /// whose stored day/hour hit this painted slot. They are ordered by the half label of their
        /// name and then by subject, so several lessons in one slot list in a stable order.
        /// </summary>
        private List<TimetableCell> FindCells(string entity, string day, string hour,
            IList<string> morning, IList<string> evening)
        {
            return _cells
                .Where(c => TimetableService.EntityMatches(c, CurrentKind, entity)
                            && LessonHasText(c)
                            && FetImportSlotAlign.HitsPaintedSlot(c.DayName, c.HourName, day, hour, morning, evening))
                .OrderBy(c => TimetableService.HalfLabel(c.Name))
                .ThenBy(c => c.Subject)
                .ToList();
        }

        /// <summary>
        /// A cell counts as a lesson only when it is non-null and its subject or its teacher is
        /// non-blank.
        /// </summary>
        private static bool LessonHasText(TimetableCell cell)
        {
            return cell != null
                && (!string.IsNullOrWhiteSpace(cell.Subject) || !string.IsNullOrWhiteSpace(cell.Teacher));
        }

        /// <summary>
        /// Builds one slot border. An occupied slot shows a colored label, a hidden dashed frame,
        /// an optional unsaved-lesson remove button and an action bar. An empty slot may show an
        /// insert button for missing Group lessons. Either way, the border's Tag is a
        /// LessonCellInfo describing the slot.
        /// </summary>
        private void AddLessonCell(IList<TimetableCell> cells, string dayName, string hourName, int row, int column)
        {
            bool hasLesson = cells != null && cells.Count > 0;
            // Subjects are trimmed and de-duplicated case-insensitively. The first one picks the
            // color, so a slot whose cells have only a teacher still counts as a lesson but passes
            // null to SubjectColorIndex.
            string[] subjects = hasLesson
                ? cells.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Subject))
                    .Select(c => c.Subject.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : Array.Empty<string>();
            int colorIndex = SubjectColorIndex(subjects.Length > 0 ? subjects[0] : null);
            Brush bg = hasLesson
                ? CreateSubjectGradient(colorIndex)
                : CreateEmptyCellGradient();
            Color accent = hasLesson
                ? SubjectAccentColors[colorIndex]
                : Color.FromRgb(203, 213, 225);

            Border border = CreateCellBorder(bg);
            border.Padding = new Thickness(0);
            border.Cursor = hasLesson ? Cursors.Hand : Cursors.Arrow;
            border.CornerRadius = new CornerRadius(8);
            border.Margin = new Thickness(1.5);
            // The border is the accent color at alpha 90 of 255, a faint tint of the accent bar.
            border.BorderBrush = new SolidColorBrush(Color.FromArgb(90, accent.R, accent.G, accent.B));
            border.BorderThickness = new Thickness(1);
            // Drag, drop and right-click handlers are attached only when lessons are editable. The
            // left-button handlers are always attached, and the press handler clears drag state
            // itself when editing is off.
            border.AllowDrop = CanEditLessons;
            if (CanEditLessons)
            {
                border.DragOver += LessonCell_DragOver;
                border.DragLeave += LessonCell_DragLeave;
                border.Drop += LessonCell_Drop;
                border.MouseMove += LessonCell_MouseMove;
                border.MouseRightButtonUp += LessonCell_MouseRightButtonUp;
            }
            border.PreviewMouseLeftButtonDown += LessonCell_PreviewMouseLeftButtonDown;
            border.MouseLeftButtonUp += LessonCell_MouseLeftButtonUp;

            // The base brush and thickness recorded here are overwritten below when the slot holds
            // unsaved lessons, so the stored base always matches what the border finally shows.
            LessonCellInfo info = new LessonCellInfo
            {
                Subjects = subjects,
                DayName = dayName,
                HourName = hourName,
                Seed = hasLesson ? cells[0] : null,
                BaseBorderBrush = border.BorderBrush,
                BaseBorderThickness = border.BorderThickness
            };
            border.Tag = info;

            if (hasLesson)
            {
                string label = FormatCellsText(cells);
                border.ToolTip = CanEditLessons
                    ? label + Environment.NewLine + "نقرة: تعيين الخلية  ·  اسحب للنقل/التبادل  ·  يمين: تعديل"
                    : label;

                // The accent bar is docked to the right and the text fills the rest. The
                // decorations are not hit-testable, so presses resolve to the border or to tagged
                // icons.
                DockPanel cellContent = new DockPanel { LastChildFill = true };
                Border accentBar = new Border
                {
                    Width = 4,
                    Background = new LinearGradientBrush(accent, Color.FromArgb(220, accent.R, accent.G, accent.B),
                        new Point(0, 0), new Point(0, 1)),
                    CornerRadius = new CornerRadius(8, 0, 0, 8),
                    Margin = new Thickness(0),
                    IsHitTestVisible = false
                };
                DockPanel.SetDock(accentBar, Dock.Right);
                cellContent.Children.Add(accentBar);
                cellContent.Children.Add(new TextBlock
                {
                    Text = label,
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                    FontSize = 10,
                    FontWeight = FontWeights.SemiBold,
                    LineHeight = 13,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(3, 2, 5, 2),
                    IsHitTestVisible = false
                });

                // The dashed frame starts collapsed and is kept in info.DashFrame, so it can be
                // shown later without rebuilding the cell.
                Rectangle dashFrame = new Rectangle
                {
                    Stroke = _highlightCellBorder,
                    StrokeThickness = 2.5,
                    StrokeDashArray = new DoubleCollection { 4, 2 },
                    RadiusX = 7,
                    RadiusY = 7,
                    Fill = Brushes.Transparent,
                    IsHitTestVisible = false,
                    Visibility = Visibility.Collapsed
                };

                // This Grid overlays the content, the dash frame, the optional remove button and
                // the action bar in one cell. Children added later draw on top.
                var stack = new Grid { IsHitTestVisible = true };
                stack.Children.Add(cellContent);
                stack.Children.Add(dashFrame);

                // Unsaved lessons get a thicker frame and a remove button only when editing is
                // allowed. The ids are stored on info for TryRemoveUnsaved.
                var unsavedIds = CollectUnsavedIds(cells);
                if (CanEditLessons && unsavedIds.Count > 0)
                {
                    info.UnsavedActivityIds = unsavedIds;
                    // إطار أحمر زاهٍ حول الخانة
                    border.BorderBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    border.BorderThickness = new Thickness(2);
                    info.BaseBorderBrush = border.BorderBrush;
                    info.BaseBorderThickness = border.BorderThickness;

                    Border removeBtn = new Border
                    {
                        Width = 20, Height = 20, CornerRadius = new CornerRadius(5),
                        Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(3, 3, 0, 0),
                        Cursor = Cursors.Hand,
                        ToolTip = "حذف الحصة المضافة (قبل الحفظ)"
                    };
                    removeBtn.Child = new TextBlock
                    {
                        Text = "×",
                        Foreground = Brushes.White,
                        FontWeight = FontWeights.Bold,
                        FontSize = 14,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Handled stops the click here, so the border's own left-button-up handler
                    // does not also process it.
                    removeBtn.MouseLeftButtonUp += (s, e) =>
                    {
                        TryRemoveUnsaved(info);
                        e.Handled = true;
                    };
                    stack.Children.Add(removeBtn);
                }

                if (CanEditLessons)
                {
                    // The action bar starts collapsed. Each icon's Tag carries a "CellAction:"
                    // prefix, which GetCellAction looks for when the left button is pressed.
                    StackPanel actionBar = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(3, 3, 0, 0),
                        Visibility = Visibility.Collapsed
                    };
                    actionBar.Children.Add(CreateCellActionIcon(
                        "Swap", "⇄", "إظهار المواضع الممكنة — انقل أو بدّل بالسحب والإفلات",
                        Color.FromRgb(15, 118, 110)));
                    actionBar.Children.Add(CreateCellActionIcon(
                        "Room", "\uE825", "تغيير القاعة — القاعات الشاغرة في هذه الحصة",
                        Color.FromRgb(180, 83, 9), useMdl2: true));
                    actionBar.Children.Add(CreateCellActionIcon(
                        "Teacher", "\uE77B", "عرض جدول توقيت الأستاذ",
                        Color.FromRgb(37, 99, 235), useMdl2: true));
                    stack.Children.Add(actionBar);
                    info.ActionBar = actionBar;
                }

                border.Child = stack;
                info.DashFrame = dashFrame;
                _lessonBorders.Add(border);
            }
            else
            {
                // For empty slots, the hand cursor and drop hint appear only when editing is
                // allowed.
                border.Cursor = CanEditLessons ? Cursors.Hand : Cursors.Arrow;
                border.ToolTip = CanEditLessons
                    ? "نقرة: تعيين الخانة  ·  ⇄ لإظهار الحصص التي يمكن نقلها هنا  ·  أفلت حصة للنقل إلى " + dayName + " / " + hourName
                    : null;

                FrameworkElement emptyTop = null;
                // An insert button appears only in editable Group view, while not busy, and when
                // the group has missing lessons. PlaceableAt lists the unplaced activities that
                // fit this day and hour, and the list is kept in info.Placeable for
                // TryInsertMissing.
                if (CanEditLessons && !_busy && CurrentKind == TimetableKind.Group && _groupHasMissing)
                {
                    string entity = EntityCombo.SelectedItem as string;
                    List<UnplacedActivity> placeable = UnplacedLessonService.PlaceableAt(
                        _cells,
                        _unplacedReport == null ? null : _unplacedReport.Activities,
                        entity, dayName, hourName);
                    info.Placeable = placeable;
                    border.ToolTip = (placeable.Count > 0
                        ? placeable.Count.ToString() + " حصة ناقصة يمكن إضافتها هنا"
                        : "إضافة حصة ناقصة — قد لا يتوفر الأستاذ أو القاعة في هذا الوقت")
                        + Environment.NewLine + "⇄ لإظهار الحصص التي يمكن نقلها إلى هذه الخانة";
                    // The button is added even when nothing fits. In that case it is faded to 0.55
                    // opacity and its tooltip changes, but clicks still reach TryInsertMissing.
                    bool canInsert = placeable.Count > 0;
                    Border insertButton = new Border
                    {
                        Width = 22,
                        Height = 22,
                        CornerRadius = new CornerRadius(6),
                        Background = new SolidColorBrush(canInsert
                            ? Color.FromRgb(16, 185, 129)
                            : Color.FromRgb(248, 113, 113)),
                        Opacity = canInsert ? 1 : 0.55,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Cursor = Cursors.Hand,
                        ToolTip = canInsert
                            ? "إضافة حصة ناقصة"
                            : "لا يمكن الإضافة هنا حالياً"
                    };
                    insertButton.Child = new TextBlock
                    {
                        Text = "+",
                        Foreground = Brushes.White,
                        FontWeight = FontWeights.Bold,
                        FontSize = 16,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    insertButton.MouseLeftButtonUp += (s, e) =>
                    {
                        TryInsertMissing(info);
                        e.Handled = true;
                    };
                    emptyTop = insertButton;
                }

                // Editable empty slots get a Grid holding the optional insert button and a
                // collapsed action bar with only the swap icon.
                if (CanEditLessons)
                {
                    Grid emptyStack = new Grid { IsHitTestVisible = true };
                    if (emptyTop != null)
                        emptyStack.Children.Add(emptyTop);
                    StackPanel emptyActions = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(3, 3, 0, 0),
                        Visibility = Visibility.Collapsed
                    };
                    emptyActions.Children.Add(CreateCellActionIcon(
                        "Swap", "⇄", "إظهار الحصص التي يمكن نقلها إلى هذه الخانة الفارغة",
                        Color.FromRgb(15, 118, 110)));
                    emptyStack.Children.Add(emptyActions);
                    info.ActionBar = emptyActions;
                    border.Child = emptyStack;
                }
                else if (emptyTop != null)
                    border.Child = emptyTop;
            }

            // Every slot, occupied or empty, is tracked in _slotBorders and then placed at its row
            // and column.
            _slotBorders.Add(border);
            Place(border, row, column);
        }

        /// <summary>
        /// Creates an 18-pixel action badge whose Tag is "CellAction:" plus the action name;
        /// GetCellAction relies on this prefix. With useMdl2, the glyph is drawn in the Segoe MDL2
        /// Assets icon font, otherwise in Segoe UI. The glyph itself is not hit-testable, so the
        /// tagged border receives the press.
        /// </summary>
        private static Border CreateCellActionIcon(string action, string glyph, string tip,
            Color color, bool useMdl2 = false)
        {
            return new Border
            {
                Tag = "CellAction:" + action,
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.FromArgb(235, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
                ToolTip = tip,
                Child = new TextBlock
                {
                    Text = glyph,
                    FontSize = useMdl2 ? 11 : 11,
                    FontFamily = useMdl2
                        ? new FontFamily("Segoe MDL2 Assets")
                        : new FontFamily("Segoe UI"),
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(color),
                    IsHitTestVisible = false
                }
            };
        }

        /// <summary>
        /// Builds the slot label from cells with a subject, keeping the first cell for each subject
        /// compared case-insensitively. Cells that have only a teacher contribute nothing. For
        /// example, "Math" and "math " collapse into one line.
        /// </summary>
        private string FormatCellsText(IList<TimetableCell> cells)
        {
            if (cells == null || cells.Count == 0) return string.Empty;

            var distinct = cells
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Subject))
                .GroupBy(c => c.Subject.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            if (distinct.Count == 0) return string.Empty;
            // A single subject uses the full per-cell format, whatever the view.
            if (distinct.Count == 1) return FormatCellText(distinct[0]);

            // In Group view, each line is a shortened subject plus " — " and the teacher/room text
            // when that text is non-blank. Other views join the full per-cell format line by line.
            if (CurrentKind == TimetableKind.Group)
            {
                return string.Join(Environment.NewLine,
                    distinct.Select(c =>
                    {
                        string line = ShortenSubjectLabel(c.Subject);
                        string loc = CombineInline(c.Teacher, c.Room);
                        if (!string.IsNullOrWhiteSpace(loc))
                            line = line + " — " + loc;
                        return line;
                    }));
            }

            return string.Join(Environment.NewLine, distinct.Select(FormatCellText));
        }

        /// <summary>
        /// A tunneling preview event, so the border sees the press before any child does. A press
        /// on a tagged action icon is recorded in _pendingCellAction and cancels any drag. A press
        /// on an occupied slot arms a drag with its seed. Every other case clears the drag fields.
        /// </summary>
        private void LessonCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_busy) return;
            Border border = sender as Border;
            if (border == null)
            {
                _dragPending = false;
                _dragSeed = null;
                _pendingCellAction = null;
                return;
            }
            LessonCellInfo info = border.Tag as LessonCellInfo;
            if (info == null)
            {
                _dragPending = false;
                _dragSeed = null;
                _pendingCellAction = null;
                return;
            }
            if (!CanEditLessons)
            {
                _dragPending = false;
                _dragSeed = null;
                _pendingCellAction = null;
                return;
            }

            string actionTag = GetCellAction(e.OriginalSource as DependencyObject);
            if (actionTag != null)
            {
                // Marking the press handled keeps it from reaching other handlers. With
                // _dragPending false, a later mouse move cannot start a drag from this press.
                e.Handled = true;
                _dragPending = false;
                _dragSeed = null;
                _pendingCellAction = actionTag;
                return;
            }

            _pendingCellAction = null;
            // An empty slot has no seed, so there is nothing to drag.
            if (info.Seed == null)
            {
                _dragPending = false;
                _dragSeed = null;
                return;
            }
            _dragPending = true;
            _dragStarted = false;
            // The start point is relative to the window root (null), the same reference
            // LessonCell_MouseMove uses, so the two positions are comparable.
            _dragStartPoint = e.GetPosition(null);
            _dragSeed = info.Seed;
        }

        /// <summary>
        /// Walks the visual tree upward from the pressed element and returns the suffix of the
        /// first FrameworkElement Tag string with the "CellAction:" prefix, such as "Room" for
        /// "CellAction:Room". Elements with non-string tags, including a slot border's
        /// LessonCellInfo, are passed over. It returns null when no ancestor matches.
        /// </summary>
        private static string GetCellAction(DependencyObject source)
        {
            for (DependencyObject cur = source; cur != null; cur = VisualTreeHelper.GetParent(cur))
            {
                FrameworkElement fe = cur as FrameworkElement;
                if (fe == null) continue;
                string tag = fe.Tag as string;
                if (tag != null && tag.StartsWith("CellAction:", StringComparison.Ordinal))
                    return tag.Substring("CellAction:".Length);
            }
            return null;
        }

        /// <summary>
        /// Starts a drag only when one is armed, the left button is still down, and the pointer has
        /// moved at least 8 pixels on one axis. For a press at (100,100), a move to (105,107) does
        /// nothing, while a move to (109,100) starts the drag.
        /// </summary>
        private void LessonCell_MouseMove(object sender, MouseEventArgs e)
        {
            if (_busy || !_dragPending || _dragSeed == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            Border border = sender as Border;
            if (border == null) return;

            Point pos = e.GetPosition(null);
            if (Math.Abs(pos.X - _dragStartPoint.X) < 8 && Math.Abs(pos.Y - _dragStartPoint.Y) < 8)
                return;

            // The drag is disarmed before DoDragDrop, which runs synchronously until the drop
            // ends, so later moves cannot start a second drag.
            _dragPending = false;
            _dragStarted = true;
            ClearSwapMode();
            border.Opacity = 0.55;
            try
            {
                // The data object carries only a "TimetableLesson" marker. The lesson itself stays
                // in _dragSeed throughout DoDragDrop and is cleared only in the finally block.
                DataObject data = new DataObject("TimetableLesson", "move");
                DragDrop.DoDragDrop(border, data, DragDropEffects.Move);
            }
            finally
            {
                // After the drop, or a failure, the source border's opacity is restored, the seed
                // and drop highlights are cleared, and the subject highlight is reapplied when a
                // cell is still selected and no swap mode is active.
                border.Opacity = 1.0;
                _dragSeed = null;
                _dragStarted = false;
                ClearDropHighlights();
                if (_selectedCell != null && !string.IsNullOrWhiteSpace(_highlightedSubject)
                    && _swapSource == null && _swapEmptySlot == null)
                    ApplySubjectHighlight(_highlightedSubject, true);
            }
        }
    }
}

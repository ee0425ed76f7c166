using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Zensalix.Models;

namespace Zensalix.Helpers
{
    /// <summary>
    /// Draws a day-by-hour grid of clickable cells into a WPF Grid: one column per day (its header
    /// is the day name) and one row per hour (its header is the start and end time). Cells are
    /// keyed by the day name and the hour's Name, exactly as passed, and the callbacks receive
    /// those same strings. The grid holds no state of its own; it asks the caller for every cell's
    /// state.
    /// </summary>
    public static class TimeSlotGridBuilder
    {
        private static readonly Color ActiveBack = Color.FromRgb(254, 226, 226);
        private static readonly Color ActiveFore = Color.FromRgb(185, 28, 28);
        private static readonly Color FreeBack = Color.FromRgb(240, 253, 244);
        private static readonly Color FreeFore = Color.FromRgb(21, 128, 61);
        private static readonly Color BlockedBack = Color.FromRgb(226, 232, 240);
        private static readonly Color BlockedFore = Color.FromRgb(100, 116, 139);
        private static readonly Color HeaderBack = Color.FromRgb(241, 245, 249);
        private static readonly Color HeaderFore = Color.FromRgb(30, 41, 59);
        private static readonly Color CellBorder = Color.FromRgb(203, 213, 225);

        /// <summary>
        /// On/off grid. isActive(day, hour) gives a cell's state, shown as "محظور"; a click calls
        /// onToggle(day, hour) and then redraws that cell from isActive, so the caller only has to
        /// change its own list. Free cells show "مسموح" when showFreeLabel is true and stay blank
        /// otherwise. A click on a day header calls onDayToggleRequested(day) when given; the
        /// caller rebuilds the grid after it. Cells for which isCellUnavailable(day, hour) is
        /// true are greyed and take no clicks.
        /// </summary>
        public static void Build(Grid grid, IList<string> days, IList<ScheduleHour> hours,
            Func<string, string, bool> isActive, Action<string, string> onToggle,
            bool showFreeLabel = true, Action<string> onDayToggleRequested = null,
            Func<string, string, bool> isCellUnavailable = null)
        {
            Func<string, string, SlotCellState> getState = (d, h) =>
            {
                if (isCellUnavailable != null && isCellUnavailable(d, h))
                {
                    return new SlotCellState
                    {
                        Content = "—",
                        Background = new SolidColorBrush(BlockedBack),
                        Foreground = new SolidColorBrush(BlockedFore),
                        Enabled = false,
                        FontSize = 14,
                        ToolTip = "خارج أوقات الدراسة"
                    };
                }
                bool active = isActive != null && isActive(d, h);
                return new SlotCellState
                {
                    Content = active ? "محظور" : (showFreeLabel ? "مسموح" : string.Empty),
                    Background = new SolidColorBrush(active ? ActiveBack : FreeBack),
                    Foreground = new SolidColorBrush(active ? ActiveFore : FreeFore),
                    Enabled = true,
                    FontSize = 11,
                    ToolTip = d + " — " + h + (active ? " · محظور" : " · مسموح")
                };
            };

            Draw(grid, days, hours, getState, (d, h, cell) =>
            {
                onToggle?.Invoke(d, h);
                // The page changed its own data only, so this cell is redrawn from it.
                Apply(cell, getState(d, h));
            }, onDayToggleRequested, wide: false);
        }

        /// <summary>
        /// Grid whose cells the caller draws in full: getState(day, hour) gives each cell's look and
        /// onClick(day, hour) is called for enabled cells. The caller rebuilds the grid after a
        /// click. wideGrid gives larger cells with fixed heights, for grids inside a scroll view.
        /// </summary>
        public static void BuildCustom(Grid grid, IList<string> days, IList<ScheduleHour> hours,
            Func<string, string, SlotCellState> getState, Action<string, string> onClick,
            bool wideGrid = false)
        {
            Draw(grid, days, hours, getState, (d, h, cell) => onClick?.Invoke(d, h), null, wideGrid);
        }

        private static void Draw(Grid grid, IList<string> days, IList<ScheduleHour> hours,
            Func<string, string, SlotCellState> getState, Action<string, string, Border> onCellClick,
            Action<string> onDayClick, bool wide)
        {
            if (grid == null) return;
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();

            var dayList = (days ?? new List<string>()).ToList();
            var hourList = (hours ?? new List<ScheduleHour>()).Where(h => h != null).ToList();
            if (dayList.Count == 0 || hourList.Count == 0) return;

            double cellHeight = wide ? 46 : 30;
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            foreach (var _ in dayList)
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1, GridUnitType.Star),
                    MinWidth = wide ? 90 : 48
                });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            foreach (var _ in hourList)
                grid.RowDefinitions.Add(wide
                    ? new RowDefinition { Height = new GridLength(cellHeight) }
                    : new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = cellHeight });

            AddHeader(grid, 0, 0, string.Empty, null, null);

            for (int c = 0; c < dayList.Count; c++)
            {
                string day = dayList[c];
                Action click = null;
                if (onDayClick != null)
                    click = () => onDayClick(day);
                AddHeader(grid, 0, c + 1, day, click,
                    click != null ? "انقر لعكس حالة كل حصص " + day : null);
            }

            for (int r = 0; r < hourList.Count; r++)
            {
                var hour = hourList[r];
                string label = hour.Name ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(hour.EndName) && hour.EndName != hour.Name)
                    label += "\n" + hour.EndName;
                AddHeader(grid, r + 1, 0, label, null, null);

                for (int c = 0; c < dayList.Count; c++)
                {
                    string day = dayList[c];
                    string hourName = hour.Name;
                    var cell = new Border
                    {
                        BorderBrush = new SolidColorBrush(CellBorder),
                        BorderThickness = new Thickness(0.5),
                        CornerRadius = new CornerRadius(4),
                        Margin = new Thickness(1),
                        Child = new TextBlock
                        {
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                            TextAlignment = TextAlignment.Center,
                            FontWeight = FontWeights.SemiBold
                        }
                    };
                    Apply(cell, getState != null ? getState(day, hourName) : SlotCellState.EmptyLarge);
                    cell.MouseLeftButtonUp += (s, e) =>
                    {
                        // The enabled flag is kept in Tag by Apply, so a redrawn cell's latest
                        // state decides.
                        if (!(cell.Tag is bool enabled) || !enabled) return;
                        e.Handled = true;
                        onCellClick?.Invoke(day, hourName, cell);
                    };
                    Grid.SetRow(cell, r + 1);
                    Grid.SetColumn(cell, c + 1);
                    grid.Children.Add(cell);
                }
            }
        }

        private static void Apply(Border cell, SlotCellState state)
        {
            if (state == null) state = SlotCellState.EmptyLarge;
            cell.Background = state.Background ?? Brushes.White;
            cell.Tag = state.Enabled;
            cell.Cursor = state.Enabled ? Cursors.Hand : Cursors.Arrow;
            cell.ToolTip = string.IsNullOrEmpty(state.ToolTip) ? null : state.ToolTip;
            cell.Opacity = state.Enabled ? 1.0 : 0.85;
            if (cell.Child is TextBlock tb)
            {
                tb.Text = state.Content ?? string.Empty;
                tb.Foreground = state.Foreground ?? Brushes.Black;
                tb.FontSize = state.FontSize > 0 ? state.FontSize : 12;
            }
        }

        private static void AddHeader(Grid grid, int row, int column, string text, Action onClick, string toolTip)
        {
            var header = new Border
            {
                Background = new SolidColorBrush(HeaderBack),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(1),
                Padding = new Thickness(6, 3, 6, 3),
                ToolTip = toolTip,
                Child = new TextBlock
                {
                    Text = text ?? string.Empty,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(HeaderFore),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextAlignment = TextAlignment.Center
                }
            };
            if (onClick != null)
            {
                header.Cursor = Cursors.Hand;
                header.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    onClick();
                };
            }
            Grid.SetRow(header, row);
            Grid.SetColumn(header, column);
            grid.Children.Add(header);
        }
    }
}

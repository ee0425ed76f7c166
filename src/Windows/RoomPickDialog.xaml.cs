/*
 * Shows one card per room-change part of a timetable lesson, each with a combo of available rooms,
 * and applies the chosen rooms when the user confirms. The constructor asks TimetableEditService
 * for the parts around the seed cell and builds the cards. BuildPartCard records each part with
 * its combo in _rows. Apply_Click walks _rows, calls ChangeRoom for every part whose room changed,
 * and counts the successes in ChangedCount.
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
    public partial class RoomPickDialog : Window
    {
        /// <summary>
        /// Reset at the start of each Apply and incremented once per part whose room change
        /// succeeded.
        /// </summary>
        public int ChangedCount { get; private set; }

        private readonly List<TimetableCell> _cells;
        private readonly List<PartRow> _rows = new List<PartRow>();

        public RoomPickDialog(
            IList<TimetableCell> cells,
            TimetableCell seed)
        {
            InitializeComponent();

            // Null cells become an empty list and a null seed becomes a blank cell, so the service
            // calls below always receive non-null arguments.
            _cells = (cells ?? Array.Empty<TimetableCell>()).ToList();
            var pickSeed = seed ?? new TimetableCell();

            var parts = TimetableEditService.GetRoomChangeParts(_cells, pickSeed);
            // With no parts, no cards are added, and Apply then closes the dialog with false.
            if (parts.Count == 0)
            {
                SummaryText.Text = "لا توجد حصص لتغيير القاعة.";
                return;
            }

            // Several parts get a text asking for a room for each one; a single part's text adds a
            // note when GetBlockDuration is above 1.
            SummaryText.Text = parts.Count > 1
                ? "القسمان في قاعتين مختلفتين — اختر قاعة شاغرة لكل قسم/مادة."
                : "اختر قاعة شاغرة لهذه الحصة" +
                  (TimetableEditService.GetBlockDuration(_cells, pickSeed) > 1
                      ? " (تُطبَّق على ساعات الكتلة لنفس القاعة)."
                      : ".");

            foreach (var part in parts)
                PartsHost.Children.Add(BuildPartCard(part));
        }

        private Border BuildPartCard(TimetableEditService.LessonRoomPart part)
        {
            var combo = new ComboBox
            {
                MinHeight = 36,
                DisplayMemberPath = "Name",
                ItemsSource = part.AvailableRooms ?? new List<Room>(),
                Margin = new Thickness(0, 4, 0, 0)
            };

            // Preselects the room whose name matches the current one ignoring case, otherwise the
            // first available room; nothing is selected when the list is null or empty.
            combo.SelectedItem = part.AvailableRooms?
                                     .FirstOrDefault(r => string.Equals(r.Name, part.CurrentRoom, StringComparison.OrdinalIgnoreCase))
                                 ?? part.AvailableRooms?.FirstOrDefault();

            _rows.Add(new PartRow { Part = part, Combo = combo });

            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = part.Label,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = "القاعة الحالية: " + (string.IsNullOrWhiteSpace(part.CurrentRoom) ? "—" : part.CurrentRoom),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
            });
            stack.Children.Add(new TextBlock
            {
                Text = "القاعة الجديدة",
                FontSize = 11,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85))
            });
            stack.Children.Add(combo);

            return new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = stack
            };
        }

        /// <summary>
        /// Rows are applied one at a time with no rollback: if a later row has no room or
        /// ChangeRoom returns an error, earlier rows stay changed and the dialog stays open.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_rows.Count == 0)
            {
                DialogResult = false;
                return;
            }

            ChangedCount = 0;
            foreach (var row in _rows)
            {
                var room = row.Combo.SelectedItem as Room;
                if (room == null || string.IsNullOrWhiteSpace(room.Name))
                {
                    MessageBox.Show("اختر قاعة لكل مادة معروضة.", "حصة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // A row whose pick equals its current room is skipped and not counted.
                if (string.Equals(room.Name, row.Part.CurrentRoom, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Uses the part's own cell list when present; otherwise it searches _cells
                // starting from the part's seed.
                var cellsToChange = row.Part.RelatedCells ?? TimetableEditService.FindPartCells(_cells, row.Part.Seed);
                var err = TimetableEditService.ChangeRoom(
                    _cells,
                    cellsToChange,
                    row.Part.Seed?.DayName,
                    row.Part.Label,
                    room);

                if (!string.IsNullOrEmpty(err))
                {
                    MessageBox.Show(err + Environment.NewLine + row.Part.Label, "حصة",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ChangedCount++;
                // Recording the new room makes a repeated Apply skip this row, so retrying after
                // an error does not change it twice.
                row.Part.CurrentRoom = room.Name.Trim();
            }

            // If every row kept its room, an info message is shown and the dialog stays open.
            if (ChangedCount == 0)
            {
                MessageBox.Show("لم يُغيَّر شيء — القاعات كما هي.", "حصة", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

        /// <summary>
        /// Pairs a part with the combo that holds its chosen room.
        /// </summary>
        private sealed class PartRow
        {
            public TimetableEditService.LessonRoomPart Part;
            public ComboBox Combo;
        }
    }
}

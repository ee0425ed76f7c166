/*
 * Runs a modal dialog that moves one timetable lesson to another day and hour, or only changes its
 * room. The constructor finds the lesson's block of cells through TimetableEditService, writes a
 * summary, and preselects the lesson's current slot. RefreshRooms then fills the room list for
 * whichever slot is chosen, and it runs again whenever the day or hour changes. Apply hands the
 * shared cell list to ChangeRoom or MoveLesson. On success the dialog closes with DialogResult
 * true, and the caller reads SelectedDay, SelectedHour, SelectedRoom and RoomOnly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Windows
{
    public partial class LessonEditDialog : Window
    {
        /// <summary>
        /// The caller's cell list, used by every service call; a null list is replaced by an empty
        /// one.
        /// </summary>
        private readonly List<TimetableCell> _cells;
        private readonly TimetableCell _seed;
        /// <summary>
        /// The cells of the seed's lesson block, passed to GetAvailableRooms; it always holds at
        /// least the seed.
        /// </summary>
        private readonly List<TimetableCell> _related;
        /// <summary>
        /// Set while the constructor fills the day and hour combos so Slot_Changed skips
        /// RefreshRooms until both are set; the constructor then calls RefreshRooms once itself.
        /// </summary>
        private bool _suppress;

        public string SelectedDay { get; private set; }
        public string SelectedHour { get; private set; }
        public Room SelectedRoom { get; private set; }
        public bool RoomOnly { get; private set; }

        public LessonEditDialog(
            List<TimetableCell> cells,
            TimetableCell seed,
            IList<string> days,
            IList<string> hours)
        {
            InitializeComponent();
            _cells = cells ?? new List<TimetableCell>();
            _seed = seed ?? new TimetableCell();
            _related = TimetableEditService.FindLessonBlock(_cells, _seed);
            // If the block search finds nothing, the seed alone stands for the lesson.
            if (_related.Count == 0)
                _related.Add(_seed);

            // A duration above 1 picks the plural wording: 2 gives "2 ساعات متتالية", while 1
            // gives "1 ساعة".
            var duration = TimetableEditService.GetBlockDuration(_cells, _seed);
            SummaryText.Text =
                "المادة: " + (_seed.Subject ?? "—") + Environment.NewLine +
                "الأستاذ: " + (TimetableEditService.TeacherKey(_seed) ?? "—") + Environment.NewLine +
                "الفوج: " + (TimetableEditService.GroupKey(_seed) ?? "—") + Environment.NewLine +
                "المدة: " + duration + (duration > 1 ? " ساعات متتالية" : " ساعة") + Environment.NewLine +
                "الوقت الحالي: " + _seed.DayName + " / " + _seed.HourName +
                " — القاعة: " + (TimetableEditService.RoomKey(_seed) ?? "—");

            _suppress = true;
            DayCombo.ItemsSource = days ?? Array.Empty<string>();
            HourCombo.ItemsSource = hours ?? Array.Empty<string>();
            // Matches the seed's day ignoring case and falls back to the first day; with a null
            // list the selection stays null.
            DayCombo.SelectedItem = days?.FirstOrDefault(d =>
                                        string.Equals(d, _seed.DayName, StringComparison.OrdinalIgnoreCase))
                                    ?? days?.FirstOrDefault();
            HourCombo.SelectedItem = hours?.FirstOrDefault(h =>
                                         string.Equals(h, _seed.HourName, StringComparison.OrdinalIgnoreCase))
                                     ?? hours?.FirstOrDefault();
            _suppress = false;
            RefreshRooms();
        }

        private void Slot_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            RefreshRooms();
        }

        private void RefreshRooms()
        {
            // An empty combo falls back to the seed's own slot.
            var day = DayCombo.SelectedItem as string ?? _seed.DayName;
            var hour = HourCombo.SelectedItem as string ?? _seed.HourName;
            var current = TimetableEditService.RoomKey(_seed);
            var rooms = TimetableEditService.GetAvailableRooms(_cells, day, hour, _related, current);
            // The selection is kept across slot changes: first the previously chosen room by name,
            // then the seed's current room, then the first room, and null if the list is empty.
            var previous = RoomCombo.SelectedItem as Room;
            RoomCombo.ItemsSource = rooms;
            RoomCombo.SelectedItem = rooms.FirstOrDefault(r => previous != null &&
                string.Equals(r.Name, previous.Name, StringComparison.OrdinalIgnoreCase))
                ?? rooms.FirstOrDefault(r => string.Equals(r.Name, current, StringComparison.OrdinalIgnoreCase))
                ?? rooms.FirstOrDefault();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            SelectedDay = DayCombo.SelectedItem as string;
            SelectedHour = HourCombo.SelectedItem as string;
            SelectedRoom = RoomCombo.SelectedItem as Room;
            // A missing or blank room keeps the dialog open with a warning.
            if (SelectedRoom == null || string.IsNullOrWhiteSpace(SelectedRoom.Name))
            {
                System.Windows.MessageBox.Show("اختر قاعة متاحة.", "حصة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            // Only when both day and hour equal the seed's slot, ignoring case, is just the room
            // changed; any other slot goes through MoveLesson.
            RoomOnly = string.Equals(SelectedDay, _seed.DayName, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(SelectedHour, _seed.HourName, StringComparison.OrdinalIgnoreCase);

            string error;
            if (RoomOnly)
            {
                error = TimetableEditService.ChangeRoom(_cells, _seed, SelectedRoom);
                // A non-empty string is an error: it is shown, and the dialog stays open with the
                // Selected properties already set.
                if (!string.IsNullOrEmpty(error))
                {
                    System.Windows.MessageBox.Show(error, "حصة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }
            else
            {
                error = TimetableEditService.MoveLesson(_cells, _seed, SelectedDay, SelectedHour, SelectedRoom);
                if (!string.IsNullOrEmpty(error))
                {
                    System.Windows.MessageBox.Show(error, "حصة", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }

            // Setting DialogResult closes the window and signals success to the caller.
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}

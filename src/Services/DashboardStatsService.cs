/*
 * Builds a dashboard snapshot of counts, per-teacher, per-group, per-room and per-subject rows,
 * averages and workload extremes, reloading every data source on each call. Build picks one source
 * for the teacher, group and subject rows. If any group-kind timetable cell has a subject, the
 * rows come from timetable cells. Otherwise they come from scheduler assignments weighted by
 * curriculum schedule units. Room rows are built from timetable cells in both cases and turned
 * into occupancy percentages against a weekly slot capacity. Each row builder sorts its rows and
 * numbers them from 1, and subject rows get a colour from a fixed palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>
    /// Computes live statistics from existing data: timetable cells first,
    /// then scheduler assignments as a fallback.
    /// </summary>
    public static class DashboardStatsService
    {
        /// <summary>
        /// Row lists must be filled before the KPI section below, because every average and extreme
        /// is derived from the finished rows rather than from the raw data.
        /// </summary>
        public static DashboardSnapshot Build()
        {
            var teachers = SchoolDataService.LoadTeachers();
            var groups = SchoolDataService.BuildGroups(SchoolDataService.LoadGroupCounts());
            var rooms = FacilityService.LoadRooms();
            var assignments = SchoolDataService.LoadAssignments();
            var curriculum = CurriculumService.Load();
            // A null timetable is treated as an empty one, which leaves hasTimetable false and
            // sends Build down the assignment path.
            var timetableCells = TimetableService.Load() ?? new List<TimetableCell>();
            var schedule = ScheduleService.Load();

            // Cells with a blank subject are dropped so empty slots neither count as lessons nor
            // make a timetable look present.
            var groupCells = timetableCells
                .Where(c => c.Kind == TimetableKind.Group && !string.IsNullOrWhiteSpace(c.Subject))
                .ToList();
            var teacherCells = timetableCells
                .Where(c => c.Kind == TimetableKind.Teacher && !string.IsNullOrWhiteSpace(c.Subject))
                .ToList();
            var roomCells = timetableCells
                .Where(c => c.Kind == TimetableKind.Room && !string.IsNullOrWhiteSpace(c.Subject))
                .ToList();

            // Only group-kind cells decide the mode; a timetable holding just teacher or room
            // cells still uses the assignment path for teacher, group and subject rows.
            bool hasTimetable = groupCells.Count > 0;
            // The capacity is used only as the denominator for room occupancy.
            int weeklyCapacity = ComputeWeeklyCapacity(schedule);

            var snap = new DashboardSnapshot
            {
                TeacherCount = teachers.Count,
                GroupCount = groups.Count,
                RoomCount = rooms.Count,
                HasTimetable = hasTimetable,
                SubjectCount = CountActiveSubjects(curriculum, assignments, groupCells),
            };

            if (hasTimetable)
            {
                // Cells whose names map to the same parent group at the same day and hour count
                // once, so split sub-group cells do not inflate the total.
                snap.ProgrammedLessons = CountUniqueGroupSlots(groupCells);
                snap.Teachers = BuildTeachersFromCells(teacherCells, teachers);
                snap.Groups = BuildGroupsFromCells(groupCells, groups);
                snap.Subjects = BuildSubjectsFromCells(groupCells);
            }
            else
            {
                snap.Teachers = BuildTeachersFromAssignments(assignments, teachers, groups, curriculum);
                snap.Groups = BuildGroupsFromAssignments(assignments, groups, curriculum);
                snap.Subjects = BuildSubjectsFromAssignments(assignments, curriculum);
                // Groups are built by iterating the roster, so units for assignments whose group
                // is missing from the roster are not included in this total.
                snap.ProgrammedLessons = snap.Groups.Sum(g => g.Hours);
            }

            snap.Rooms = BuildRooms(rooms, roomCells, timetableCells, weeklyCapacity);

            // Aggregate KPIs from rows.
            var activeTeachers = snap.Teachers.Where(t => t.Hours > 0).ToList();
            // Teachers at zero hours, such as roster-only rows, are left out of the average and
            // the extremes; for example, hours of 20, 10 and 0 give 15.0, not 10.0.
            snap.AvgTeacherHours = activeTeachers.Count == 0
                ? 0
                : Math.Round(activeTeachers.Average(t => t.Hours), 1);
            snap.AvgGroupHours = snap.Groups.Count == 0
                ? 0
                : Math.Round(snap.Groups.Average(g => g.Hours), 1);
            // Occupancy is already a percentage, so it is rounded to whole numbers rather than to
            // one decimal.
            snap.AvgRoomOccupancy = snap.Rooms.Count == 0
                ? 0
                : Math.Round(snap.Rooms.Average(r => r.Occupancy), 0);

            // Workload extremes (balance KPIs).
            if (activeTeachers.Count > 0)
            {
                // Ties are broken by name ascending in both orderings, so when every active
                // teacher has the same hours the same teacher is both max and min.
                var maxT = activeTeachers.OrderByDescending(t => t.Hours).ThenBy(t => t.Name).First();
                var minT = activeTeachers.OrderBy(t => t.Hours).ThenBy(t => t.Name).First();
                snap.MaxTeacherHours = maxT.Hours;
                snap.MaxTeacherName = maxT.Name;
                snap.MinTeacherHours = minT.Hours;
                snap.MinTeacherName = minT.Name;
            }

            return snap;
        }

        /// <summary>
        /// Counts subjects in three tiers: distinct subject names in group cells, then subjects
        /// with units among assignments, then any curriculum subject with units at any level.
        /// </summary>
        private static int CountActiveSubjects(CurriculumEntry[,] curriculum,
            IList<Assignment> assignments, IList<TimetableCell> groupCells)
        {
            if (groupCells != null && groupCells.Count > 0)
                return groupCells.Select(c => (c.Subject ?? string.Empty).Trim())
                    .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count();

            var subjects = new HashSet<int>();
            foreach (var a in assignments)
            {
                // Assignments count only where the curriculum gives their level and subject more
                // than zero units.
                if (a.SubjectIndex < 0 || a.SubjectIndex >= SchoolConstants.SubjectCount) continue;
                if (SubjectUnits(curriculum, a.LevelIndex, a.SubjectIndex) > 0)
                    subjects.Add(a.SubjectIndex);
            }
            // If no assignment yields units, counting falls through to the curriculum itself.
            if (subjects.Count > 0) return subjects.Count;

            // No assignments yet: count any curriculum subject with hours > 0.
            int n = 0;
            for (int subject = 0; subject < SchoolConstants.SubjectCount; subject++)
            {
                for (int level = 0; level < SchoolConstants.LevelCount; level++)
                {
                    // The break counts a subject once even when several levels schedule it.
                    if (SubjectUnits(curriculum, level, subject) > 0) { n++; break; }
                }
            }
            return n;
        }

        /// <summary>
        /// Returns the number of teachable weekly slots; for example, 5 active days by 6 active
        /// hours gives 30, and two slots blocked for the full level set leave 28.
        /// </summary>
        private static int ComputeWeeklyCapacity(ScheduleConfig schedule)
        {
            // Hour entries that are null, inactive or blank-named are skipped, so they add no
            // capacity.
            var days = TimeConstraintsService.ActiveDayNames(schedule);
            var hours = new List<string>();
            for (int i = 0; i < schedule.HourCount; i++)
            {
                var h = schedule.Hours[i];
                if (h != null && h.Active && !string.IsNullOrWhiteSpace(h.Name))
                    hours.Add(h.Name.Trim());
            }
            // Returns 1 instead of 0 so the occupancy division in BuildRooms always has a positive
            // denominator.
            if (days.Count == 0 || hours.Count == 0) return 1;

            // Case-insensitive sets let study-block day and hour names match the schedule despite
            // casing differences; both sides are trimmed.
            var dayCheck = new HashSet<string>(days, StringComparer.OrdinalIgnoreCase);
            var hourCheck = new HashSet<string>(hours, StringComparer.OrdinalIgnoreCase);
            var studyBlocks = TimeConstraintsService.LoadStudyBlocks();
            var unavailable = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var slot in studyBlocks)
            {
                if (slot == null) continue;
                string day = (slot.DayName ?? string.Empty).Trim();
                string hour = (slot.HourName ?? string.Empty).Trim();
                // Blocks on inactive or unknown days or hours are ignored and cannot reduce
                // capacity.
                if (!dayCheck.Contains(day) || !hourCheck.Contains(hour)) continue;
                // A slot is removed only when HasTimeSlotForLevels reports it for every level
                // index; keying by day|hour in a set means repeated blocks for one slot subtract
                // once.
                if (TimeConstraintsService.HasTimeSlotForLevels(
                        studyBlocks, day, hour, TimeConstraintsService.AllLevelIndices()))
                    unavailable.Add(day + "|" + hour);
            }

            // The result is clamped to at least 1, matching the early return above.
            return Math.Max(1, days.Count * hours.Count - unavailable.Count);
        }

        /// <summary>
        /// Returns 0 for a null curriculum, out-of-range indices or a null entry, so callers can
        /// treat a value above zero as meaning the subject is taught at that level.
        /// </summary>
        private static int SubjectUnits(CurriculumEntry[,] curriculum, int level, int subject)
        {
            return curriculum != null && level >= 0 && level < SchoolConstants.LevelCount &&
                   subject >= 0 && subject < SchoolConstants.SubjectCount
                ? curriculum[level, subject]?.ScheduleUnits ?? 0 : 0;
        }

        // ---------------------------------------------------------------
        // Row builders
        // ---------------------------------------------------------------

        private static List<TeacherStatRow> BuildTeachersFromCells(
            IList<TimetableCell> teacherCells, IList<Teacher> teachers)
        {
            // Teacher cells are grouped by trimmed name, ignoring case, and the group key keeps
            // the casing of the first cell; each cell counts as one hour and one lesson, and blank
            // names are dropped.
            var fromCells = teacherCells
                .GroupBy(c => (c.Name ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Key.Length > 0)
                .Select(g => new TeacherStatRow
                {
                    Name = g.Key,
                    Hours = g.Count(),
                    Lessons = g.Count(),
                    SubjectCount = g.Select(c => (c.Subject ?? "").Trim())
                        .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    GroupCount = g.Select(c => (c.Students ?? "").Trim())
                        .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                })
                .OrderByDescending(t => t.Hours).ThenBy(t => t.Name).ToList();

            // Add roster teachers with zero hours.
            var known = new HashSet<string>(fromCells.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
            // Roster teachers without any cells are appended with zero counts so they still appear
            // in the table.
            foreach (var t in teachers)
            {
                if (!string.IsNullOrWhiteSpace(t.Name) && !known.Contains(t.Name))
                    fromCells.Add(new TeacherStatRow { Name = t.Name, Hours = 0, Lessons = 0, SubjectCount = 0, GroupCount = 0 });
            }
            // The list is sorted again because the appended zero-hour rows sit at the end and
            // ranks depend on order.
            return RankTeachers(fromCells.OrderByDescending(t => t.Hours).ThenBy(t => t.Name).ToList());
        }

        /// <summary>
        /// Gives every roster teacher a row whose hours are the sum of curriculum units over their
        /// assignments; for example, two assignments at 4 and 3 units give 7.
        /// </summary>
        private static List<TeacherStatRow> BuildTeachersFromAssignments(
            IList<Assignment> assignments, IList<Teacher> teachers, IList<SchoolGroup> groups,
            CurriculumEntry[,] curriculum)
        {
            // Groups are keyed as level:groupNum so that assignments to groups missing from the
            // roster can be excluded below.
            var groupSet = new HashSet<string>(groups.Select(g => g.LevelIndex + ":" + g.GroupNum));
            var rows = new List<TeacherStatRow>();
            foreach (var teacher in teachers)
            {
                var mine = assignments.Where(a => a.TeacherId == teacher.Id &&
                    groupSet.Contains(a.LevelIndex + ":" + a.GroupNum) &&
                    SubjectUnits(curriculum, a.LevelIndex, a.SubjectIndex) > 0).ToList();
                int units = mine.Sum(a => SubjectUnits(curriculum, a.LevelIndex, a.SubjectIndex));
                rows.Add(new TeacherStatRow
                {
                    Name = teacher.Name,
                    Hours = units,
                    Lessons = units,
                    SubjectCount = mine.Select(a => a.SubjectIndex).Distinct().Count(),
                    GroupCount = mine.Select(a => a.LevelIndex + ":" + a.GroupNum).Distinct().Count(),
                });
            }
            return RankTeachers(rows.OrderByDescending(t => t.Hours).ThenBy(t => t.Name).ToList());
        }

        /// <summary>
        /// Ranks follow list position starting at 1, so the caller must sort before calling.
        /// </summary>
        private static List<TeacherStatRow> RankTeachers(List<TeacherStatRow> rows)
        {
            for (int i = 0; i < rows.Count; i++) rows[i].Rank = i + 1;
            return rows;
        }

        private static int CountUniqueGroupSlots(IList<TimetableCell> groupCells)
        {
            // SlotKey of three empty parts is exactly "||", two characters long, so the length
            // test keeps only keys with at least one non-empty part.
            return groupCells
                .Select(c => SlotKey(TimetableService.ParentGroupName(c.Name), c.DayName, c.HourName))
                .Where(k => k.Length > 2).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        /// <summary>
        /// Each part is trimmed, a null part becomes empty, and the parts are joined with '|' so
        /// keys can be compared case-insensitively as whole strings.
        /// </summary>
        private static string SlotKey(string a, string b, string c)
        {
            return (a ?? string.Empty).Trim() + "|" + (b ?? string.Empty).Trim() + "|" + (c ?? string.Empty).Trim();
        }

        /// <summary>
        /// Appending the subject keeps two different subjects in the same group slot apart, while
        /// sub-group cells sharing a subject and slot still collapse.
        /// </summary>
        private static string SubjectSlotKey(TimetableCell cell)
        {
            return SlotKey(TimetableService.ParentGroupName(cell.Name), cell.DayName, cell.HourName)
                + "|" + (cell.Subject ?? string.Empty).Trim();
        }

        private static List<GroupStatRow> BuildGroupsFromCells(
            IList<TimetableCell> groupCells, IList<SchoolGroup> groups)
        {
            // A group's hours are its distinct day|hour pairs across cells mapped to the same
            // parent name, so sub-group cells in one slot count once; cells missing a parent, day
            // or hour are dropped.
            var fromCells = groupCells
                .Select(c => new
                {
                    Parent = TimetableService.ParentGroupName(c.Name),
                    Day = (c.DayName ?? string.Empty).Trim(),
                    Hour = (c.HourName ?? string.Empty).Trim(),
                    Subject = (c.Subject ?? string.Empty).Trim(),
                    Teacher = (c.Teacher ?? string.Empty).Trim(),
                })
                .Where(x => x.Parent.Length > 0 && x.Day.Length > 0 && x.Hour.Length > 0)
                .GroupBy(x => x.Parent, StringComparer.OrdinalIgnoreCase)
                .Select(g => new GroupStatRow
                {
                    Code = g.Key,
                    Hours = g.Select(x => x.Day + "|" + x.Hour).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    Lessons = g.Select(x => x.Day + "|" + x.Hour).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    SubjectCount = g.Select(x => x.Subject).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                    TeacherCount = g.Select(x => x.Teacher).Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Count(),
                })
                .ToList();

            // Add enrolled groups with zero hours.
            var known = new HashSet<string>(fromCells.Select(r => r.Code), StringComparer.OrdinalIgnoreCase);
            // Roster groups whose code matches no parent name, ignoring case, are added with zero
            // counts.
            foreach (var g in groups)
            {
                if (!known.Contains(g.Code))
                    fromCells.Add(new GroupStatRow { Code = g.Code, Hours = 0, Lessons = 0, SubjectCount = 0, TeacherCount = 0 });
            }

            // Sorting is by hours descending, then code, before ranks are assigned.
            fromCells = fromCells.OrderByDescending(g => g.Hours).ThenBy(g => g.Code).ToList();
            for (int i = 0; i < fromCells.Count; i++) fromCells[i].Rank = i + 1;
            return fromCells;
        }

        /// <summary>
        /// In the fallback, each roster group sums the units of assignments that match both its
        /// level and its group number.
        /// </summary>
        private static List<GroupStatRow> BuildGroupsFromAssignments(
            IList<Assignment> assignments, IList<SchoolGroup> groups, CurriculumEntry[,] curriculum)
        {
            var rows = new List<GroupStatRow>();
            foreach (var group in groups)
            {
                // Assignments whose subject has no units at the group's level are excluded from
                // every count in the row.
                var mine = assignments.Where(a => a.LevelIndex == group.LevelIndex &&
                    a.GroupNum == group.GroupNum &&
                    SubjectUnits(curriculum, a.LevelIndex, a.SubjectIndex) > 0).ToList();
                int units = mine.Sum(a => SubjectUnits(curriculum, a.LevelIndex, a.SubjectIndex));
                rows.Add(new GroupStatRow
                {
                    Code = group.Code,
                    Hours = units,
                    Lessons = units,
                    SubjectCount = mine.Select(a => a.SubjectIndex).Distinct().Count(),
                    TeacherCount = mine.Select(a => a.TeacherId).Where(id => id > 0).Distinct().Count(),
                });
            }
            // Ranks follow hours descending, then code.
            rows = rows.OrderByDescending(g => g.Hours).ThenBy(g => g.Code).ToList();
            for (int i = 0; i < rows.Count; i++) rows[i].Rank = i + 1;
            return rows;
        }

        /// <summary>
        /// Room hours are distinct day|hour|room keys, so several cells naming the same room in one
        /// slot count once.
        /// </summary>
        private static List<RoomStatRow> BuildRooms(IList<Room> rooms, IList<TimetableCell> roomCells,
            IList<TimetableCell> allCells, int capacity)
        {
            // Room-kind timetable cells store the room name in the Name field.
            // Count both room cells and subject cells carrying a Room attribute.
            var roomSlots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in allCells ?? Array.Empty<TimetableCell>())
            {
                // Cells missing a day, hour or subject do not occupy a room.
                if (c == null || string.IsNullOrWhiteSpace(c.DayName) || string.IsNullOrWhiteSpace(c.HourName)
                    || string.IsNullOrWhiteSpace(c.Subject)) continue;
                // Room-kind cells carry the room in Name, and other cells carry it in Room; a
                // room-kind cell with a blank Name falls through to its Room value.
                if (c.Kind == TimetableKind.Room && !string.IsNullOrWhiteSpace(c.Name))
                    roomSlots.Add(SlotKey(c.DayName, c.HourName, c.Name));
                else if (!string.IsNullOrWhiteSpace(c.Room))
                    roomSlots.Add(SlotKey(c.DayName, c.HourName, c.Room));
            }
            foreach (var h in roomCells ?? Array.Empty<TimetableCell>())
            {
                if (h == null || string.IsNullOrWhiteSpace(h.Name) || string.IsNullOrWhiteSpace(h.DayName)
                    || string.IsNullOrWhiteSpace(h.HourName)) continue;
                roomSlots.Add(SlotKey(h.DayName, h.HourName, h.Name));
            }

            // The room name is recovered as the third key part; for example, "Mon|1|Lab" yields
            // Lab.
            var byRoom = roomSlots
                .Select(key => { var p = key.Split('|'); return p.Length >= 3 ? p[2].Trim() : string.Empty; })
                .Where(name => name.Length > 0)
                .GroupBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

            int denom = Math.Max(1, capacity);
            var result = new List<RoomStatRow>();
            foreach (var r in rooms)
            {
                // Rooms with no occupied slots get 0 from TryGetValue's default.
                byRoom.TryGetValue(r.Name ?? string.Empty, out int hrs);
                // Occupancy is the percentage of capacity, rounded and capped at 100; for example,
                // 14 slots against 28 gives 50.
                double occ = Math.Min(100, Math.Round(100.0 * hrs / denom));
                result.Add(new RoomStatRow { Name = r.Name, Hours = hrs, Lessons = hrs, Occupancy = occ });
            }
            // Rooms used in the timetable but absent from the room list still get rows, computed
            // the same way.
            foreach (var kv in byRoom)
            {
                if (!result.Any(r => string.Equals(r.Name, kv.Key, StringComparison.OrdinalIgnoreCase)))
                    result.Add(new RoomStatRow { Name = kv.Key, Hours = kv.Value, Lessons = kv.Value,
                        Occupancy = Math.Min(100, Math.Round(100.0 * kv.Value / denom)) });
            }
            // Sorting is by occupancy, then hours, both descending, then name, so rooms capped at
            // 100 are still ordered by their actual hours.
            result = result.OrderByDescending(r => r.Occupancy).ThenByDescending(r => r.Hours).ThenBy(r => r.Name).ToList();
            for (int i = 0; i < result.Count; i++) result[i].Rank = i + 1;
            return result;
        }

        /// <summary>
        /// First collapses cells sharing parent group, day, hour and subject into one lesson, then
        /// counts lessons per subject; for example, Math split across two sub-group cells of one
        /// group at Mon|1 counts as 1 hour.
        /// </summary>
        private static List<SubjectStatRow> BuildSubjectsFromCells(IList<TimetableCell> groupCells)
        {
            var rows = groupCells
                .Where(c => !string.IsNullOrWhiteSpace(c.Subject)
                    && !string.IsNullOrWhiteSpace(TimetableService.ParentGroupName(c.Name))
                    && !string.IsNullOrWhiteSpace(c.DayName) && !string.IsNullOrWhiteSpace(c.HourName))
                .GroupBy(SubjectSlotKey, StringComparer.OrdinalIgnoreCase)
                .Select(g => (g.First().Subject ?? string.Empty).Trim())
                .Where(s => s.Length > 0)
                .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                .Select(g => new SubjectStatRow
                {
                    Name = g.Key,
                    Hours = g.Count(),
                    Lessons = g.Count(),
                    ColorBrush = new SolidColorBrush(ColorForSubject(g.Key)),
                })
                .OrderByDescending(s => s.Hours).ThenBy(s => s.Name).ToList();
            // Ranks follow hours descending, then name.
            for (int i = 0; i < rows.Count; i++) rows[i].Rank = i + 1;
            return rows;
        }

        /// <summary>
        /// Sums units per subject index over all assignments with units; unlike the teacher and
        /// group builders, it does not filter by roster groups.
        /// </summary>
        private static List<SubjectStatRow> BuildSubjectsFromAssignments(
            IList<Assignment> assignments, CurriculumEntry[,] curriculum)
        {
            var bySubject = new Dictionary<int, SubjectStatRow>();
            foreach (var a in assignments)
            {
                int units = SubjectUnits(curriculum, a.LevelIndex, a.SubjectIndex);
                if (units <= 0) continue;
                // SubjectUnits only returns units above zero for in-range indices, so the
                // SubjectNames lookup and palette index below stay within bounds.
                if (!bySubject.TryGetValue(a.SubjectIndex, out var row))
                {
                    // Palette colours are chosen by subject index modulo palette length, the same
                    // rule ColorForSubject applies to curriculum names, so a subject keeps one
                    // colour in both modes.
                    row = new SubjectStatRow
                    {
                        Name = SchoolConstants.SubjectNames[a.SubjectIndex],
                        ColorBrush = new SolidColorBrush(SubjectPalette[a.SubjectIndex % SubjectPalette.Length]),
                    };
                    bySubject[a.SubjectIndex] = row;
                }
                row.Hours += units;
                row.Lessons += units;
            }
            var rows = bySubject.Values.OrderByDescending(s => s.Hours).ThenBy(s => s.Name).ToList();
            for (int i = 0; i < rows.Count; i++) rows[i].Rank = i + 1;
            return rows;
        }

        // ---------------------------------------------------------------
        // Subject color palette
        // ---------------------------------------------------------------

        private static readonly Color[] SubjectPalette =
        {
            Color.FromRgb(59, 130, 246), Color.FromRgb(14, 165, 233), Color.FromRgb(245, 158, 11),
            Color.FromRgb(16, 185, 129), Color.FromRgb(139, 92, 246), Color.FromRgb(249, 115, 22),
            Color.FromRgb(6, 182, 212),  Color.FromRgb(244, 63, 94),  Color.FromRgb(34, 197, 94),
            Color.FromRgb(99, 102, 241), Color.FromRgb(234, 88, 12),  Color.FromRgb(8, 145, 178),
            Color.FromRgb(168, 85, 247), Color.FromRgb(20, 184, 166),
        };

        /// <summary>
        /// Curriculum subject names map to their index's palette colour; any other name gets a
        /// colour from a deterministic 31-multiplier string hash, so a given name always gets the
        /// same colour.
        /// </summary>
        private static Color ColorForSubject(string name)
        {
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (string.Equals(SchoolConstants.SubjectNames[i], name, StringComparison.OrdinalIgnoreCase))
                    return SubjectPalette[i % SubjectPalette.Length];
            }
            // Stable fallback for subjects outside the curriculum list.
            int hash = 17;
            string value = name ?? string.Empty;
            // unchecked lets the hash wrap on overflow instead of throwing in a checked context.
            for (int i = 0; i < value.Length; i++) hash = unchecked(hash * 31 + value[i]);
            // Masking with int.MaxValue clears the sign bit, so the modulo result is a valid
            // non-negative palette index.
            return SubjectPalette[(hash & int.MaxValue) % SubjectPalette.Length];
        }
    }
}

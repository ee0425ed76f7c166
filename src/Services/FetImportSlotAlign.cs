/*
 * Rewrites the day and hour names of imported timetable cells so they land on the active days and
 * hours of the schedule that ScheduleService.Load returns. Align drives the work: it snaps each
 * cell through TryMapToSchedule, hands the list to TimetableService.RemapImportedCells, then snaps
 * again. TryMapToSchedule and HitsPaintedSlot share one set of rules: weekday aliases, an
 * afternoon marker recognised by FetTimeMap, exact or numbered hour labels, and morning and
 * evening hour lists. SameDay, HoursEqual, MapWeekday and Compact supply the fuzzy comparisons
 * beneath every match, so changing Compact changes every day and hour comparison here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>
    /// Fet/CSV day and hour names can disagree with the user's grid.
    /// Remap timetable cells onto the current painted schedule.
    /// </summary>
    internal static class FetImportSlotAlign
    {
        /// <summary>
        /// Changes cells in place; a null or empty list is left as is, and null entries are skipped
        /// in both passes. A cell is rewritten only when TryMapToSchedule returns true, so cells
        /// that cannot be placed keep their original day and hour.
        /// </summary>
        public static void Align(List<TimetableCell> cells)
        {
            if (cells == null || cells.Count == 0)
                return;

            foreach (var c in cells)
            {
                if (c == null) continue;
                // First pass: turns aliases and numbered hours into schedule labels before the
                // remap runs, so the remap works on names the schedule already uses.
                if (TryMapToSchedule(c.DayName, c.HourName, out string d, out string h))
                {
                    c.DayName = d;
                    c.HourName = h;
                }
            }

            // Runs between the two passes, so anything it changes is snapped onto schedule labels
            // again by the second loop.
            TimetableService.RemapImportedCells(cells);

            foreach (var c in cells)
            {
                if (c == null) continue;
                // Second pass: names set by the remap are matched again with the same rules,
                // leaving schedule spellings on every cell that can be placed.
                if (TryMapToSchedule(c.DayName, c.HourName, out string d, out string h))
                {
                    c.DayName = d;
                    c.HourName = h;
                }
            }
        }

        /// <summary>
        /// Works out the schedule day and hour for one imported slot. The out values are always
        /// filled, but they should only be used when the method returns true. Afternoon days are
        /// placed on evening hours, and other days on morning hours first, then evening hours. When
        /// neither matches, it tries FetTimeMap's own mapping, then treats the hour as a 1-based
        /// period number.
        /// </summary>
        public static bool TryMapToSchedule(string fetDay, string fetHour, out string day, out string hour)
        {
            day = NormalizeDayName(fetDay);
            hour = (fetHour ?? string.Empty).Trim();
            // A range label keeps only its start, for example "08:00-09:00" becomes "08:00". A
            // dash at index 0 is left in place, so a label that starts with a dash is not cut. The
            // en dash is handled the same way.
            if (hour.IndexOf('-') > 0)
                hour = hour.Split('-')[0].Trim();
            if (hour.IndexOf('–') > 0)
                hour = hour.Split('–')[0].Trim();

            var schedule = ScheduleService.Load();
            // The morning and evening lists are joined as morning then evening, so an index into
            // schedHours counts the morning periods first.
            FetTimeMap.ResolvePeriodHours(schedule, out var schedMorning, out var schedEvening);
            var schedDays = ActiveDayNames(schedule);
            var schedHours = new List<string>();
            schedHours.AddRange(schedMorning);
            schedHours.AddRange(schedEvening);

            // When FetTimeMap sees an afternoon marker, weekPart holds only the weekday. Otherwise
            // the whole normalized day is used.
            bool fetAfternoon = FetTimeMap.TrySplitAfternoonDay(day, out string weekPart);
            if (!fetAfternoon)
                weekPart = day;

            var weekday = MapWeekday(weekPart) ?? (weekPart ?? string.Empty).Trim();

            // Returns the schedule's own spelling of the day, or the trimmed weekday when no
            // active day matches.
            day = MatchScheduleDay(schedDays, weekday);
            string hHit = MatchScheduleHour(hour, schedEvening);
            string mHit = MatchScheduleHour(hour, schedMorning);

            // Afternoon cells with evening hours always return true, even if the day found no
            // schedule match. The first check is an exact evening hour; the second takes a morning
            // hour to the evening hour at the same position.
            if (fetAfternoon && schedEvening.Count > 0)
            {
                if (!string.IsNullOrEmpty(hHit))
                {
                    hour = hHit;
                    return true;
                }

                // Example: morning hours [8:00, 9:00] and evening hours [14:00], hour "9:00": mi
                // is 1, which is past the end of the evening list, so the result is the first
                // evening hour, 14:00.
                if (!string.IsNullOrEmpty(mHit))
                {
                    int mi = IndexOfHour(schedMorning, mHit);
                    hour = mi >= 0 && mi < schedEvening.Count
                        ? schedEvening[mi]
                        : schedEvening[0];
                    return true;
                }

                // A numbered hour picks an evening hour by its 1-based number and is capped at the
                // last one. For example, "3" with two evening hours gives index 2, capped to 1. A
                // hour that cannot be parsed gives -1, which maps to index 0.
                int ns = ParseFetHourNumber(hour);
                int ei = ns >= 1 ? ns - 1 : 0;
                if (ei >= schedEvening.Count)
                    ei = schedEvening.Count - 1;
                hour = schedEvening[ei];
                return true;
            }

            // Outside the afternoon path, a morning hour is tried before an evening hour. Success
            // also requires a non-blank day.
            if (!string.IsNullOrEmpty(mHit))
            {
                hour = mHit;
                return !string.IsNullOrWhiteSpace(day);
            }

            if (!string.IsNullOrEmpty(hHit))
            {
                hour = hHit;
                return !string.IsNullOrWhiteSpace(day);
            }

            // Falls back to FetTimeMap's conversion, passing the afternoon form of the day back in
            // so the map sees the same kind of slot it was given.
            var map = FetTimeMap.FromCurrentSchedule();
            if (map != null &&
                map.TryFromFet(
                    fetAfternoon ? FetTimeMap.AfternoonDay(day) : day,
                    hour,
                    out string remapD,
                    out string remapH))
            {
                // The remapped hour is accepted only if it is a real schedule hour: an evening
                // hour for afternoon cells, or any hour otherwise.
                if (HourHits(remapH, fetAfternoon ? schedEvening : schedHours))
                {
                    day = MatchScheduleDay(schedDays, remapD);
                    hour = remapH;
                    return true;
                }
            }

            // A hour without a number succeeds only if it already equals a schedule hour.
            int num = ParseFetHourNumber(hour);
            if (num < 1)
                return HourHits(hour, schedHours);

            int idx = num - 1;

            // Numbers past the morning count continue into the evening list. With 4 morning and 3
            // evening hours, "6" gives idx 5 and ei 1, so the second evening hour. Numbers beyond
            // that stop at the last evening hour.
            if (!fetAfternoon && idx >= schedMorning.Count && schedEvening.Count > 0)
            {
                int ei = idx - schedMorning.Count;
                if (ei >= schedEvening.Count)
                    ei = schedEvening.Count - 1;
                if (ei >= 0)
                {
                    hour = schedEvening[ei];
                    return true;
                }
            }

            if (!fetAfternoon && idx >= 0 && idx < schedMorning.Count)
            {
                hour = schedMorning[idx];
                return true;
            }

            // Reached by afternoon cells only when the schedule has no evening hours. schedHours
            // then equals the morning list, so the number indexes a morning hour.
            if (idx >= 0 && idx < schedHours.Count)
            {
                hour = schedHours[idx];
                return true;
            }

            return HourHits(hour, schedHours);
        }

        /// <summary>
        /// Loads the schedule on every call to get the morning and evening lists. HitsPaintedSlot
        /// can be called with lists already resolved when many slots are checked.
        /// </summary>
        public static bool SlotMatches(string cellDay, string cellHour, string scheduleDay, string scheduleHour)
        {
            FetTimeMap.ResolvePeriodHours(ScheduleService.Load(), out var m, out var e);
            return HitsPaintedSlot(cellDay, cellHour, scheduleDay, scheduleHour, m, e);
        }

        /// <summary>
        /// Checks whether an imported cell lands on the given painted slot, mapping
        /// afternoon days and numbered hours onto the morning and evening periods.
        /// </summary>
        public static bool HitsPaintedSlot(
            string cellDay,
            string cellHour,
            string scheduleDay,
            string scheduleHour,
            IList<string> morning,
            IList<string> evening)
        {
            // A blank painted slot never matches, whatever the cell holds.
            if (string.IsNullOrWhiteSpace(scheduleDay) ||
                string.IsNullOrWhiteSpace(scheduleHour))
                return false;

            if (SameDay(cellDay, scheduleDay) && HoursEqual(cellHour, scheduleHour))
                return true;

            bool afterFet = FetTimeMap.TrySplitAfternoonDay(cellDay, out string weekPart);
            if (!afterFet)
                weekPart = cellDay ?? string.Empty;

            var weekday = MapWeekday(weekPart) ?? weekPart.Trim();
            // The day passes if the cell's day matches the painted day as a mapped weekday, as the
            // bare weekday part, or in its raw form.
            if (!SameDay(weekday, scheduleDay) && !SameDay(weekPart, scheduleDay) && !SameDay(cellDay, scheduleDay))
                return false;

            // Equal hours are enough for ordinary days. An afternoon cell also needs the painted
            // hour to be one of the evening hours.
            if (HoursEqual(cellHour, scheduleHour))
                return !afterFet || (evening != null && evening.Any(h => HoursEqual(h, scheduleHour)));

            int num = ParseFetHourNumber(cellHour);

            if (afterFet)
            {
                if (evening == null || evening.Count == 0)
                    return false;
                // An afternoon cell holding a morning label moves to the evening hour at the same
                // position, capped at the last one. Numbered hours are handled the same way.
                int mi = IndexOfHour(morning, cellHour);
                if (mi >= 0)
                    return HoursEqual(evening[mi < evening.Count ? mi : evening.Count - 1], scheduleHour);
                if (num < 1)
                    return false;
                int ei = num - 1;
                if (ei >= evening.Count)
                    ei = evening.Count - 1;
                return HoursEqual(evening[ei], scheduleHour);
            }

            if (num < 1)
                return false;
            // Example: with 2 morning and 2 evening hours, "1" is tested against morning[0] and
            // "4" against evening[1]. Numbers past both lists are tested against the last evening
            // hour.
            if (morning != null && num <= morning.Count)
                return HoursEqual(morning[num - 1], scheduleHour);
            if (morning != null && evening != null && evening.Count > 0 &&
                num > morning.Count)
            {
                int ei = num - 1 - morning.Count;
                if (ei >= evening.Count)
                    ei = evening.Count - 1;
                return HoursEqual(evening[ei], scheduleHour);
            }

            return false;
        }

        /// <summary>
        /// Cells whose subject text SubjectCatalog can parse get an id and a component, and their
        /// text is replaced with the catalog's component name. Blank, null or unparsed subjects are
        /// left untouched.
        /// </summary>
        public static void BindSubjects(IList<TimetableCell> cells)
        {
            if (cells == null)
                return;
            foreach (var c in cells)
            {
                if (c == null || string.IsNullOrWhiteSpace(c.Subject))
                    continue;
                if (!SubjectCatalog.TryParse(c.Subject, out int id, out SubjectComponent comp))
                    continue;
                c.SubjectId = id;
                c.SubjectComponent = comp;
                c.Subject = SubjectCatalog.ComponentName(id, comp);
            }
        }

        /// <summary>
        /// True if at least one cell already sits on an active, named schedule day and hour.
        /// Returns false for a null schedule, null cells or an empty sequence.
        /// </summary>
        public static bool HitsCurrentSchedule(System.Collections.Generic.IEnumerable<TimetableCell> cells)
        {
            var schedule = ScheduleService.Load();
            if (schedule == null || cells == null)
                return false;

            var days = new HashSet<string>(
                Enumerable.Range(0, schedule.DayCount)
                    .Select(i => schedule.Days[i])
                    .Where(d => d != null && d.Active && !string.IsNullOrWhiteSpace(d.Name))
                    .Select(d => d.Name.Trim()),
                StringComparer.OrdinalIgnoreCase);
            var hours = new HashSet<string>(
                Enumerable.Range(0, schedule.HourCount)
                    .Select(i => schedule.Hours[i])
                    .Where(h => h != null && h.Active && !string.IsNullOrWhiteSpace(h.Name))
                    .Select(h => h.Name.Trim()),
                StringComparer.OrdinalIgnoreCase);

            // Compares trimmed names ignoring case only. No weekday aliases or time parsing are
            // used, so "Mon" does not match a day named "Monday".
            return cells.Any(c =>
                c != null &&
                !string.IsNullOrWhiteSpace(c.DayName) &&
                !string.IsNullOrWhiteSpace(c.HourName) &&
                days.Contains(c.DayName.Trim()) &&
                hours.Contains(c.HourName.Trim()));
        }

        /// <summary>
        /// Normalizes a Fet day column (e.g. "الثلاثاء") to the schedule's weekday label.
        /// </summary>
        public static string NormalizeDayName(string raw)
        {
            // Blank input gives an empty string. Unknown weekdays pass through trimmed, and an
            // afternoon marker is removed before mapping and added back afterwards.
            string t = (raw ?? string.Empty).Trim();
            if (t.Length == 0)
                return t;

            bool after = FetTimeMap.TrySplitAfternoonDay(t, out string weekPart);
            if (!after)
                weekPart = t;

            var mapped = MapWeekday(weekPart);
            if (string.IsNullOrEmpty(mapped))
                mapped = weekPart;

            if (!after)
                return mapped;

            // FetTimeMap.AfternoonDay rebuilds the afternoon form around the mapped weekday, so
            // the marker survives while the weekday becomes canonical.
            return FetTimeMap.AfternoonDay(mapped);
        }

        /// <summary>
        /// Moves afternoon cells onto the plain weekday and an evening hour. When the schedule has
        /// no evening hours, nothing changes.
        /// </summary>
        private static void ApplyAfternoonHours(List<TimetableCell> cells)
        {
            FetTimeMap.ResolvePeriodHours(
                ScheduleService.Load(),
                out var morningHours,
                out var eveningHours);

            if (eveningHours == null || eveningHours.Count == 0)
                return;

            foreach (var c in cells)
            {
                if (c == null || !FetTimeMap.TrySplitAfternoonDay(c.DayName, out string weekPart))
                    continue;

                string day = MapWeekday(weekPart) ?? weekPart.Trim();
                c.DayName = day;

                string hour = (c.HourName ?? string.Empty).Trim();
                // A cell that already holds an evening label keeps its hour; only its day loses
                // the afternoon marker.
                if (eveningHours.Any(h => string.Equals(h, hour, StringComparison.OrdinalIgnoreCase)))
                    continue;

                // A number that cannot be parsed falls back to the first evening hour. A number
                // that is too large stops at the last one.
                int fetIdx = FetHourIndex(hour, morningHours.Count);
                if (fetIdx < 0)
                    fetIdx = 0;
                if (fetIdx >= eveningHours.Count)
                    fetIdx = eveningHours.Count - 1;
                c.HourName = eveningHours[fetIdx];
            }
        }

        /// <summary>Parses Fet hour labels: "1", "3", "حصة 1", "الحصة 1".</summary>
        private static int ParseFetHourNumber(string hour)
        {
            hour = (hour ?? string.Empty).Trim();
            // A plain positive integer wins first. "0" and negative values fall through, and
            // because they have no prefix they end as -1.
            if (int.TryParse(hour, out int n) && n >= 1)
                return n;

            string key = Compact(hour);
            // Prefixes are checked on the compacted, upper-cased key, so "Hour 2" becomes "HOUR2"
            // and yields 2. "Period 3" has no accepted prefix and gives -1.
            if (key.StartsWith("H", StringComparison.Ordinal) ||
                key.StartsWith("HOUR", StringComparison.Ordinal) ||
                key.StartsWith("حصة", StringComparison.Ordinal) ||
                key.StartsWith("الحصة", StringComparison.Ordinal))
            {
                // All digits in the key are joined in order, wherever they appear after the
                // prefix.
                var digits = new char[key.Length];
                int d = 0;
                foreach (char ch in key)
                    if (char.IsDigit(ch))
                        digits[d++] = ch;
                if (d > 0 && int.TryParse(new string(digits, 0, d), out n) && n >= 1)
                    return n;
            }

            return -1;
        }

        /// <summary>
        /// 1-based Fet hour → 0-based schedule index. Global indices (e.g. 3 when
        /// morning has 2 rows) skip the morning list and map into evening.
        /// </summary>
        private static int FetHourIndex(string hour, int morningCount)
        {
            int n = ParseFetHourNumber(hour);
            if (n < 1)
                return -1;
            // Example: with morningCount 2, "3" gives 0 (the first evening row), while "2" gives
            // 1. When morningCount is 0, every number just drops by one.
            if (morningCount > 0 && n > morningCount)
                return n - morningCount - 1;
            return n - 1;
        }

        /// <summary>
        /// Returns trimmed names of active, non-blank days among the first DayCount entries, in
        /// schedule order. A null schedule gives an empty list.
        /// </summary>
        private static List<string> ActiveDayNames(ScheduleConfig schedule)
        {
            var list = new List<string>();
            if (schedule == null)
                return list;
            for (int i = 0; i < schedule.DayCount; i++)
            {
                var d = schedule.Days[i];
                if (d != null && d.Active && !string.IsNullOrWhiteSpace(d.Name))
                    list.Add(d.Name.Trim());
            }
            return list;
        }

        /// <summary>
        /// The first schedule day that SameDay accepts wins, so aliases such as "MON" return the
        /// schedule's own label.
        /// </summary>
        private static string MatchScheduleDay(IList<string> schedDays, string weekday)
        {
            if (schedDays != null)
            {
                foreach (var d in schedDays)
                {
                    if (SameDay(d, weekday))
                        return d;
                }
            }
            return (weekday ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns the schedule's spelling of the first matching hour, or null when nothing matches
        /// or the list is null.
        /// </summary>
        private static string MatchScheduleHour(string hour, IList<string> schedHours)
        {
            if (schedHours == null)
                return null;
            foreach (var h in schedHours)
            {
                if (HoursEqual(hour, h))
                    return h;
            }
            return null;
        }

        private static bool HourHits(string hour, IList<string> schedHours)
        {
            return !string.IsNullOrEmpty(MatchScheduleHour(hour, schedHours));
        }

        /// <summary>
        /// Index of the first hour HoursEqual accepts, or -1. A null list also gives -1.
        /// </summary>
        private static int IndexOfHour(IList<string> hours, string hour)
        {
            if (hours == null)
                return -1;
            for (int i = 0; i < hours.Count; i++)
            {
                if (HoursEqual(hours[i], hour))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// First compares trimmed text ignoring case, then compares the canonical weekdays, or the
        /// raw text when no alias is known, after compaction. "sun." and "SUNDAY" both map to the
        /// same weekday and match.
        /// </summary>
        public static bool SameDay(string a, string b)
        {
            if (string.Equals(
                    (a ?? "").Trim(),
                    (b ?? "").Trim(),
                    StringComparison.OrdinalIgnoreCase))
                return true;
            var ma = MapWeekday(a) ?? a;
            var mb = MapWeekday(b) ?? b;
            return string.Equals(
                Compact(ma),
                Compact(mb),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries three tests in order: trimmed text ignoring case, then parsed times when
        /// ScheduleService.ParseTime accepts both sides, then compacted text. If both sides parse,
        /// the time values alone decide, and the compacted comparison is skipped.
        /// </summary>
        public static bool HoursEqual(string a, string b)
        {
            string ta = (a ?? string.Empty).Trim();
            string tb = (b ?? string.Empty).Trim();
            if (string.Equals(ta, tb, StringComparison.OrdinalIgnoreCase))
                return true;

            if (ScheduleService.ParseTime(ta, out var ma) &&
                ScheduleService.ParseTime(tb, out var mb))
                return ma == mb;

            return string.Equals(Compact(ta), Compact(tb), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fixes only cells that HitsCurrentSchedule does not already accept, using the Fet hour
        /// rows and the morning and evening lists from the current FetTimeMap. Nothing happens when
        /// no map exists.
        /// </summary>
        private static void RemapUnmatchedSlots(List<TimetableCell> cells)
        {
            var map = FetTimeMap.FromCurrentSchedule();
            if (map == null)
                return;

            var morning = map.MorningHours ?? new List<string>();
            var evening = map.EveningHours ?? new List<string>();
            var fetRows = map.FetHours ?? new List<string>();

            foreach (var c in cells)
            {
                if (c == null || SlotHitsSchedule(c))
                    continue;

                bool after = FetTimeMap.TrySplitAfternoonDay(c.DayName, out string weekPart);
                if (!after)
                    weekPart = c.DayName ?? string.Empty;

                string weekday = MapWeekday(weekPart) ?? weekPart.Trim();
                int fetIdx = -1;
                string hour = (c.HourName ?? string.Empty).Trim();

                // The position among the Fet rows (exact match, ignoring case) is tried first; a
                // plain positive number supplies a 1-based fallback.
                if (fetRows.Count > 0)
                {
                    for (int i = 0; i < fetRows.Count; i++)
                    {
                        if (string.Equals(fetRows[i], hour, StringComparison.OrdinalIgnoreCase))
                        {
                            fetIdx = i;
                            break;
                        }
                    }
                }

                if (fetIdx < 0 && int.TryParse(hour, out int n) && n >= 1)
                    fetIdx = n - 1;

                // On an ordinary day, an index past the morning rows is treated as an afternoon
                // slot and shifted into the evening list. With 3 morning rows, index 4 becomes
                // evening index 1.
                if (!after && fetIdx >= morning.Count && evening.Count > 0)
                {
                    after = true;
                    fetIdx -= morning.Count;
                }

                // Afternoon cells get the plain weekday. Their hour becomes the evening hour at
                // the index, or the first evening hour when no index was found. An index past the
                // evening list changes only the day.
                if (after && evening.Count > 0)
                {
                    c.DayName = weekday;
                    if (fetIdx >= 0 && fetIdx < evening.Count)
                        c.HourName = evening[fetIdx];
                    else if (fetIdx < 0 && evening.Count > 0)
                        c.HourName = evening[0];
                }
                else if (!after && fetIdx >= 0 && fetIdx < morning.Count)
                {
                    c.DayName = weekday;
                    c.HourName = morning[fetIdx];
                }
            }
        }

        /// <summary>
        /// Checks one cell through HitsCurrentSchedule, which loads the schedule again for each
        /// cell.
        /// </summary>
        private static bool SlotHitsSchedule(TimetableCell cell)
        {
            if (cell == null)
                return false;
            return HitsCurrentSchedule(new[] { cell });
        }

        /// <summary>
        /// Pairs unmatched source names with schedule names by order of first appearance. Days and
        /// hours already in the schedule keep their names and use no slot. Once the schedule names
        /// run out, the remaining source names stay as they are.
        /// </summary>
        private static void MapByIndex(List<TimetableCell> cells)
        {
            var schedule = ScheduleService.Load();
            if (schedule == null)
                return;

            var schedDays = Enumerable.Range(0, schedule.DayCount)
                .Select(i => schedule.Days[i])
                .Where(d => d != null && d.Active && !string.IsNullOrWhiteSpace(d.Name))
                .Select(d => d.Name.Trim())
                .ToList();

            var schedHours = Enumerable.Range(0, schedule.HourCount)
                .Select(i => schedule.Hours[i])
                .Where(h => h != null && h.Active && !string.IsNullOrWhiteSpace(h.Name))
                .Select(h => h.Name.Trim())
                .ToList();

            if (schedDays.Count == 0 || schedHours.Count == 0)
                return;

            // Afternoon days are reduced to their weekday first, so a weekday and its afternoon
            // form share one mapping.
            var srcDays = UniqueInOrder(cells.Select(c => StripAfternoon(c?.DayName))).ToList();
            var srcHours = UniqueInOrder(cells.Select(c => c?.HourName)).ToList();

            var daySet = new HashSet<string>(schedDays, StringComparer.OrdinalIgnoreCase);
            var hourSet = new HashSet<string>(schedHours, StringComparer.OrdinalIgnoreCase);

            var dayMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int dayIdx = 0;
            // Example: source days Mon and Tue, neither on the schedule, with schedule days A, B
            // and C, give Mon to A and Tue to B.
            foreach (var d in srcDays)
            {
                if (daySet.Contains(d))
                    continue;
                if (dayIdx >= schedDays.Count)
                    break;
                dayMap[d] = schedDays[dayIdx++];
            }

            var hourMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int hourIdx = 0;
            foreach (var h in srcHours)
            {
                if (hourSet.Contains(h))
                    continue;
                if (hourIdx >= schedHours.Count)
                    break;
                hourMap[h] = schedHours[hourIdx++];
            }

            foreach (var c in cells)
            {
                if (c == null)
                    continue;

                string baseDay = StripAfternoon(c.DayName);
                // The cell counts as afternoon when removing the marker changed its trimmed day.
                // In that case the mapped day gets "2" appended.
                bool after = !string.Equals(
                    baseDay,
                    (c.DayName ?? "").Trim(),
                    StringComparison.Ordinal);

                if (!string.IsNullOrEmpty(baseDay) && dayMap.TryGetValue(baseDay, out var mappedDay))
                    c.DayName = after ? mappedDay + "2" : mappedDay;

                if (!string.IsNullOrWhiteSpace(c.HourName) &&
                    hourMap.TryGetValue(c.HourName.Trim(), out var mappedHour))
                    c.HourName = mappedHour;
            }
        }

        private static string StripAfternoon(string day)
        {
            return FetTimeMap.TrySplitAfternoonDay(day, out string weekPart)
                ? weekPart
                : (day ?? string.Empty).Trim();
        }

        /// <summary>
        /// Yields trimmed values lazily, in first-seen order, skipping blanks and duplicates that
        /// differ only in case. The first spelling seen is kept.
        /// </summary>
        private static IEnumerable<string> UniqueInOrder(IEnumerable<string> values)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in values)
            {
                var t = (v ?? string.Empty).Trim();
                if (t.Length == 0 || !seen.Add(t))
                    continue;
                yield return t;
            }
        }

        /// <summary>Maps a Fet weekday name to the canonical Arabic weekday used by the app.</summary>
        public static string GuessWeekday(string name)
        {
            // Returns null when the name is not a known weekday alias, so callers can fall back to
            // the raw name.
            return MapWeekday(name);
        }

        /// <summary>
        /// Compares the compacted name against Arabic, English and French aliases, full or
        /// abbreviated, and returns one canonical Arabic label per weekday. The checks run in
        /// order, so the first group that matches wins. Unknown or blank names give null.
        /// </summary>
        private static string MapWeekday(string name)
        {
            string k = Compact(name);
            if (k.Length == 0)
                return null;

            if (IsAny(k, "الاحد", "الأحد", "SUNDAY", "SUN", "DIMANCHE", "DIM"))
                return "الأحد";
            if (IsAny(k, "الاثنين", "الإثنين", "الاثنين", "MONDAY", "MON", "LUNDI", "LUN"))
                return "الإثنين";
            if (IsAny(k, "الثلاثاء", "TUESDAY", "TUE", "MARDI", "MAR"))
                return "الثلاثاء";
            if (IsAny(k, "الاربعاء", "الأربعاء", "WEDNESDAY", "WED", "MERCREDI", "MER"))
                return "الأربعاء";
            if (IsAny(k, "الخميس", "THURSDAY", "THU", "JEUDI", "JEU"))
                return "الخميس";
            if (IsAny(k, "الجمعة", "FRIDAY", "FRI", "VENDREDI", "VEN"))
                return "الجمعة";
            if (IsAny(k, "السبت", "SATURDAY", "SAT", "SAMEDI", "SAM"))
                return "السبت";
            return null;
        }

        private static bool IsAny(string key, params string[] aliases)
        {
            // Each alias is compacted as well, so hamza spellings of the same word compare equal
            // to one key.
            foreach (var a in aliases)
                if (key.Equals(Compact(a), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>Letters/digits only, Arabic normalized, spaces and punctuation removed.</summary>
        private static string Compact(string s)
        {
            // Drops spaces, punctuation and symbols, upper-cases the rest and folds Arabic letter
            // variants. For example, "Hour 1" becomes "HOUR1" and "08:00" becomes "0800". Null or
            // empty input gives an empty string.
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            var sb = new char[s.Length];
            int len = 0;
            foreach (char raw in s)
            {
                char ch = raw;
                // The hamza forms of alef become bare alef, and alef maqsura becomes ya, so
                // different spellings of the same day collapse to one key.
                if (ch == 'أ' || ch == 'إ' || ch == 'آ')
                    ch = 'ا';
                if (ch == 'ى')
                    ch = 'ي';
                if (char.IsLetterOrDigit(ch))
                    sb[len++] = char.ToUpperInvariant(ch);
            }
            return new string(sb, 0, len);
        }
    }
}

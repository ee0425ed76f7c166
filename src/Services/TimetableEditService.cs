/*
 * Edits a timetable held as a flat list of TimetableCell entries in place: it moves a lesson to
 * another day and hour, swaps two lessons, and changes a lesson's room, and it supplies the
 * lookups a caller needs to offer those edits. Moves and swaps first expand the chosen cell into
 * its lesson block with FindLessonBlock. The block is the cells on one day at consecutive active
 * hours that share an activity id, a group or a teacher. TryBuildHourMap or TryPrepareSwap then
 * pairs the block's hours with an equally long run of target hours. Teacher, group and room
 * availability are checked against the other cells, with the moving cells passed as an ignore list
 * so they don't collide with themselves. Every check runs and every room is chosen before any cell
 * is written, so an edit returns an error string and leaves the list untouched, or returns null
 * after applying all changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>
    /// مساعدات تعديل الجدول اليدوي: تبادل حصتين ونقل حصة أو تغيير قاعتها مع التحقق من توفّر الأستاذ والفوج والقاعة.
    /// </summary>
    public static class TimetableEditService
    {
        /// <summary>
        /// A null list gives an empty result. Each entry goes through Clone, so null entries stay
        /// null at the same position.
        /// </summary>
        public static List<TimetableCell> CloneAll(IList<TimetableCell> cells)
        {
            return (cells ?? Array.Empty<TimetableCell>()).Select(Clone).ToList();
        }

        /// <summary>
        /// Copies the listed properties into a new cell, so assigning a property on the copy leaves
        /// the source cell unchanged. A null input gives null.
        /// </summary>
        public static TimetableCell Clone(TimetableCell c)
        {
            if (c == null)
                return null;

            return new TimetableCell
            {
                Kind = c.Kind,
                Name = c.Name,
                DayName = c.DayName,
                HourName = c.HourName,
                Subject = c.Subject,
                Teacher = c.Teacher,
                Room = c.Room,
                Students = c.Students,
                ActivityId = c.ActivityId,
                TeacherId = c.TeacherId,
                SubjectId = c.SubjectId,
                SubjectComponent = c.SubjectComponent,
                RoomId = c.RoomId,
                EntityTeacherId = c.EntityTeacherId,
                EntityRoomId = c.EntityRoomId
            };
        }

        /// <summary>
        /// Finds the cells at the seed's exact day and hour that belong to the same lesson. The
        /// lesson's other hours are not included. Returns an empty list for a null list or a null
        /// seed.
        /// </summary>
        public static List<TimetableCell> FindRelated(IList<TimetableCell> all, TimetableCell seed)
        {
            if (all == null || seed == null)
                return new List<TimetableCell>();

            // The first strategy applies when the seed has an activity id. It matches that id plus
            // the day and hour, all compared case-insensitively.
            if (!string.IsNullOrWhiteSpace(seed.ActivityId))
            {
                var byActivity = all
                    .Where(c => c != null
                             && string.Equals(c.ActivityId, seed.ActivityId, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(c.DayName, seed.DayName, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(c.HourName, seed.HourName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // If no cell carries the id at that slot, for example because the seed's id is not
                // found in the list, the attribute-based match below is tried instead.
                if (byActivity.Count > 0)
                    return byActivity;
            }

            // The fallback needs day, hour, subject, teacher and group to agree. SameTeacher and
            // SameGroup fail for a cell with no teacher or no group, so such a seed gets an empty
            // list here even when the seed itself is in the list.
            return all
                .Where(c => c != null
                            && string.Equals(c.DayName, seed.DayName, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(c.HourName, seed.HourName, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(c.Subject, seed.Subject, StringComparison.OrdinalIgnoreCase)
                            && SameTeacher(c, seed)
                            && SameGroup(c, seed))
                .ToList();
        }

        /// <summary>
        /// كتلة الحصة المتصلة (حصتان/أكثر متتاليتين لنفس الأستاذ+المادة+الفوج).
        /// </summary>
        public static List<TimetableCell> FindLessonBlock(IList<TimetableCell> all, TimetableCell seed)
        {
            // Returns an empty list for a null list or a null seed. For a non-null seed, every
            // later path ends with at least one cell.
            if (all == null || seed == null)
                return new List<TimetableCell>();

            // Positions in this list define adjacency, so the block is grown by index over active
            // hours only.
            var hours = GetActiveHours();
            var day = (seed.DayName ?? string.Empty).Trim();
            int seedHour = IndexOfHour(hours, seed.HourName);
            // If the seed's hour is not an active hour or its day is blank, there is no order to
            // grow along. The block is then just the seed's slot, or the seed alone.
            if (seedHour < 0 || string.IsNullOrWhiteSpace(day))
            {
                var flat = FindRelated(all, seed);
                return flat.Count > 0 ? flat : new List<TimetableCell> { seed };
            }

            // left and right are inclusive indexes into hours. They start at the seed's hour and
            // widen in the three passes below.
            int left = seedHour;
            int right = seedHour;

            // First pass: the same activity id at an adjacent hour on the same day pulls that hour
            // in, provided HoursLinkable allows the two hours to be joined.
            if (!string.IsNullOrWhiteSpace(seed.ActivityId))
            {
                var actHourIdx = all
                    .Where(c => c != null
                             && string.Equals(c.ActivityId, seed.ActivityId, StringComparison.OrdinalIgnoreCase)
                             && string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase))
                    .Select(c => IndexOfHour(hours, c.HourName))
                    .Where(i => i >= 0)
                    .Distinct()
                    .ToList();
                // Example: the activity appears at indexes 2, 3 and 5 and the seed is at 3. left
                // moves to 2 and stops because index 1 is absent. right stays at 3 because index 4
                // is absent, so index 5 is not joined.
                while (left > 0 && actHourIdx.Contains(left - 1) && HoursLinkable(hours[left - 1], hours[left]))
                    left--;
                while (right < hours.Count - 1 && actHourIdx.Contains(right + 1) && HoursLinkable(hours[right], hours[right + 1]))
                    right++;
            }

            // Second pass: it continues from the activity bounds. The group rule is used when the
            // seed has a group key, and the teacher rule only when it has none.
            var groupKey = GroupKey(seed);
            if (!string.IsNullOrWhiteSpace(groupKey))
            {
                // Both directions step one hour at a time and stop at the first pair that
                // SlotsFormBlock rejects or that crosses a period boundary.
                while (left > 0 && HoursLinkable(hours[left - 1], hours[left])
                       && SlotsFormBlock(all, day, hours[left - 1].Name, hours[left].Name, groupKey, seed))
                    left--;
                while (right < hours.Count - 1 && HoursLinkable(hours[right], hours[right + 1])
                       && SlotsFormBlock(all, day, hours[right].Name, hours[right + 1].Name, groupKey, seed))
                    right++;
            }
            else
            {
                // Teacher-based growth applies only to cells without a group. If the teacher key
                // is blank as well, the window stays as the activity pass left it.
                var teacherKey = TeacherKey(seed);
                if (!string.IsNullOrWhiteSpace(teacherKey))
                {
                    while (left > 0 && HoursLinkable(hours[left - 1], hours[left])
                           && TeacherContinuesBlock(all, day, hours[left - 1].Name, hours[left].Name, teacherKey, seed))
                        left--;
                    while (right < hours.Count - 1 && HoursLinkable(hours[right], hours[right + 1])
                           && TeacherContinuesBlock(all, day, hours[right].Name, hours[right + 1].Name, teacherKey, seed))
                        right++;
                }
            }

            // The final window expressed as hour names, used to keep later activity matches inside
            // it.
            var hourNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = left; i <= right; i++)
                hourNames.Add(hours[i].Name);

            // Collects cells from several overlapping passes. Adding a cell that is already
            // present has no effect.
            var seen = new HashSet<TimetableCell>();

            // Adds every cell of the seed's activity on the seed's day whose trimmed hour lies
            // inside the window.
            if (!string.IsNullOrWhiteSpace(seed.ActivityId))
            {
                foreach (var c in all)
                {
                    if (c == null
                        || !string.Equals(c.ActivityId, seed.ActivityId, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (!hourNames.Contains((c.HourName ?? string.Empty).Trim()))
                        continue;
                    seen.Add(c);
                }
            }

            // For each hour in the window, adds the group's deduplicated lessons, their same-slot
            // related cells, and any cells of the same activities that fall inside the window.
            if (!string.IsNullOrWhiteSpace(groupKey))
            {
                for (int i = left; i <= right; i++)
                {
                    foreach (var match in GroupCellsAt(all, day, hours[i].Name, groupKey))
                    {
                        seen.Add(match);
                        foreach (var part in FindRelated(all, match))
                            seen.Add(part);

                        // The hourNames filter keeps occurrences of the same activity at other
                        // hours of the day out of the block.
                        if (!string.IsNullOrWhiteSpace(match.ActivityId))
                        {
                            foreach (var c in all.Where(x => x != null
                                         && string.Equals(x.ActivityId, match.ActivityId, StringComparison.OrdinalIgnoreCase)
                                         && string.Equals(x.DayName, day, StringComparison.OrdinalIgnoreCase)
                                         && hourNames.Contains((x.HourName ?? string.Empty).Trim())))
                                seen.Add(c);
                        }
                    }
                }
            }
            else
            {
                // Without a group, adds every cell of the seed's teacher at each hour of the
                // window, together with the cells related to those.
                for (int i = left; i <= right; i++)
                {
                    foreach (var m in all.Where(x => x != null
                                                     && string.Equals(x.DayName, day, StringComparison.OrdinalIgnoreCase)
                                                     && string.Equals(x.HourName, hours[i].Name, StringComparison.OrdinalIgnoreCase)
                                                     && SameTeacher(x, seed)))
                    {
                        seen.Add(m);
                        foreach (var part in FindRelated(all, m))
                            seen.Add(part);
                    }
                }
            }

            // If no pass added anything, for example a seed with no activity, group or teacher,
            // the block falls back to the seed's slot, and as a last resort to the seed alone.
            if (seen.Count == 0)
            {
                foreach (var part in FindRelated(all, seed))
                    seen.Add(part);
                if (seen.Count == 0)
                    seen.Add(seed);
            }

            return seen.ToList();
        }

        /// <summary>
        /// Returns the distinct trimmed hour names of block cells that lie on the seed's day,
        /// ordered by their position in the active schedule. Hours that are not active get index -1
        /// and so sort first. Example: cells at H4, h3 and H3 give ["h3", "H4"] when H3 precedes
        /// H4; "h3" and "H3" count as one name and the first spelling is kept.
        /// </summary>
        public static List<string> GetBlockHourNames(IList<TimetableCell> block, TimetableCell seed)
        {
            var hours = GetActiveHours();
            var day = seed?.DayName;
            var names = (block ?? Array.Empty<TimetableCell>())
                .Where(c => c != null && string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase))
                .Select(c => (c.HourName ?? string.Empty).Trim())
                .Where(h => h.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(h => IndexOfHour(hours, h))
                .ToList();

            // An empty result is replaced by the seed's own hour, so a non-null seed with an hour
            // yields at least one name.
            if (names.Count == 0 && seed != null && !string.IsNullOrWhiteSpace(seed.HourName))
                names.Add(seed.HourName.Trim());

            return names;
        }

        /// <summary>
        /// The number of distinct hours the seed's block covers, never less than 1, even for a null
        /// seed.
        /// </summary>
        public static int GetBlockDuration(IList<TimetableCell> all, TimetableCell seed)
        {
            var block = FindLessonBlock(all, seed);
            return Math.Max(1, GetBlockHourNames(block, seed).Count);
        }

        /// <summary>
        /// يمكن نقل الحصة المحدّدة فقط إذا كانت البلوكة التي تتبعها (نفس الأستاذ + نفس المادة + نفس الفوج في ساعات متتالية)
        /// تنتقل كلها إلى ساعات متتالية وقت الهدف، مع تحقّق إضافي من الأستاذ والفوج والقاعة.
        /// </summary>
        public static bool CanMoveLesson(IList<TimetableCell> cells, TimetableCell seed, string newDay, string newHour, out string reason)
        {
            // ValidateMove returns null when the move is allowed. The coalesce turns that into an
            // empty reason, so an empty reason means true.
            reason = ValidateMove(cells, seed, newDay, newHour) ?? string.Empty;
            return string.IsNullOrEmpty(reason);
        }

        /// <summary>
        /// Runs the same checks as MoveLesson without changing any cell. It returns the first error
        /// message or null. The room test only asks whether PickRoomForTarget finds some room; it
        /// does not check a preferred room.
        /// </summary>
        private static string ValidateMove(IList<TimetableCell> cells, TimetableCell seed, string newDay, string newHour)
        {
            if (cells == null || seed == null)
                return "حصة غير صالحة.";
            if (string.IsNullOrWhiteSpace(newDay) || string.IsNullOrWhiteSpace(newHour))
                return "اختر يوماً وساعة.";

            // The property pattern captures any non-null error string from the hour mapping and
            // returns it as is.
            if (TryBuildHourMap(cells, seed, newDay, newHour, out var block, out var hourMap) is { } mapErr)
                return mapErr;

            // A move onto the same day where every source hour maps to itself is rejected as
            // having no effect.
            if (string.Equals(seed.DayName, newDay, StringComparison.OrdinalIgnoreCase)
                && hourMap.All(kv => string.Equals(kv.Key, kv.Value, StringComparison.OrdinalIgnoreCase)))
                return "الحصة في نفس المكان.";

            // The whole block is the ignore list for the checks, so block cells at their current
            // hours don't count as conflicts at hours the block will vacate.
            var targetBlock = block;
            var targetDay = newDay.Trim();
            foreach (var c in block)
            {
                var srcHour = (c.HourName ?? string.Empty).Trim();
                // Block cells whose trimmed hour is not a key of the map are skipped and are not
                // checked.
                if (!hourMap.TryGetValue(srcHour, out var dstHour))
                    continue;

                if (!IsTeacherFree(cells, targetDay, dstHour, c, targetBlock))
                    return "الأستاذ غير متاح في أحد أزمنة الكتلة.";
                if (!IsGroupFree(cells, targetDay, dstHour, c, targetBlock))
                    return "الفوج غير متاح في أحد أزمنة الكتلة.";

                // Only the existence of a free room is tested here. MoveLesson picks the actual
                // room later.
                var room = PickRoomForTarget(cells, c, targetDay, dstHour, targetBlock);
                if (room == null)
                    return "لا توجد قاعة متاحة في أحد أزمنة الكتلة.";
            }

            return null;
        }

        /// <summary>
        /// Reads the schedule configuration on each call and keeps only active hours with a
        /// non-blank name, trimmed, in configuration order. Because inactive hours are dropped, the
        /// hours on either side of an inactive one become adjacent indexes.
        /// </summary>
        private static List<(string Name, string Period)> GetActiveHours()
        {
            var config = ScheduleService.Load();
            var list = new List<(string, string)>();
            for (int i = 0; i < config.HourCount; i++)
            {
                var h = config.Hours[i];
                if (h == null || !h.Active || string.IsNullOrWhiteSpace(h.Name))
                    continue;
                list.Add((h.Name.Trim(), (h.Period ?? string.Empty).Trim()));
            }
            return list;
        }

        /// <summary>
        /// Case-insensitive lookup of the trimmed name. Returns -1 for a null list, a blank name or
        /// an unknown or inactive hour.
        /// </summary>
        private static int IndexOfHour(IList<(string Name, string Period)> hours, string hourName)
        {
            if (hours == null || string.IsNullOrWhiteSpace(hourName))
                return -1;
            for (int i = 0; i < hours.Count; i++)
            {
                if (string.Equals(hours[i].Name, hourName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Two adjacent hours may sit in one block unless both have a period and the periods
        /// differ. Example: periods "A" and "A" link, "A" and "" link, and "A" and "B" do not.
        /// </summary>
        private static bool HoursLinkable((string Name, string Period) a, (string Name, string Period) b)
        {
            if (string.IsNullOrWhiteSpace(a.Period) || string.IsNullOrWhiteSpace(b.Period))
                return true;
            return string.Equals(a.Period, b.Period, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Decides whether a group's lessons at two adjacent hours continue one block. It accepts,
        /// in order: a shared activity id, identical subject-and-group signatures, the same
        /// non-empty set of teachers, or an overlapping teacher when either slot holds two or more
        /// lessons. An empty slot at either hour always ends the block.
        /// </summary>
        private static bool SlotsFormBlock(IList<TimetableCell> all, string day, string hourA, string hourB, string group, TimetableCell seed)
        {
            var slotA = GroupCellsAt(all, day, hourA, group);
            var slotB = GroupCellsAt(all, day, hourB, group);
            if (slotA.Count == 0 || slotB.Count == 0)
                return false;

            var actA = ActivityIds(slotA);
            var actB = ActivityIds(slotB);
            // Activity ids that are blank are excluded from both sets, so two slots with no ids
            // never overlap here.
            if (actA.Overlaps(actB))
                return true;

            if (SlotSignaturesMergeable(slotA, slotB))
                return true;

            var teachersA = TeachersOf(slotA);
            var teachersB = TeachersOf(slotB);
            if (teachersA.Count > 0 && teachersA.SetEquals(teachersB))
                return true;

            // Example: slot A has one lesson by T1, and slot B has two lessons by T1 and T2. The
            // sets differ, but they overlap and B has two lessons, so the hours are joined.
            if (teachersA.Overlaps(teachersB) && (slotA.Count >= 2 || slotB.Count >= 2))
                return true;

            return false;
        }

        /// <summary>
        /// Teacher-based variant for cells without a group. Both hours must hold a cell of the
        /// seed's teacher, and then a shared activity id, a shared non-blank subject, or matching
        /// group signatures joins them.
        /// </summary>
        private static bool TeacherContinuesBlock(IList<TimetableCell> all, string day, string hourA, string hourB, string teacher, TimetableCell seed)
        {
            var slotA = all.Where(c => c != null
                                       && string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase)
                                       && string.Equals(c.HourName, hourA, StringComparison.OrdinalIgnoreCase)
                                       && SameTeacher(c, seed))
                .ToList();
            var slotB = all.Where(c => c != null
                                       && string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase)
                                       && string.Equals(c.HourName, hourB, StringComparison.OrdinalIgnoreCase)
                                       && SameTeacher(c, seed))
                .ToList();
            if (slotA.Count == 0 || slotB.Count == 0)
                return false;

            var actA = ActivityIds(slotA);
            var actB = ActivityIds(slotB);
            if (actA.Overlaps(actB))
                return true;

            // Subjects are trimmed and blanks are dropped, so two cells that both lack a subject
            // never link through this test.
            var subA = slotA.Select(c => (c.Subject ?? string.Empty).Trim()).Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var subB = slotB.Select(c => (c.Subject ?? string.Empty).Trim()).Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (subA.Overlaps(subB))
                return true;

            return SlotSignaturesMergeable(slotA, slotB);
        }

        /// <summary>
        /// Returns the deduplicated lessons of one group at one day and hour. Cells without a
        /// subject are ignored.
        /// </summary>
        private static List<TimetableCell> GroupCellsAt(IList<TimetableCell> all, string day, string hour, string group)
        {
            var slot = (all ?? Array.Empty<TimetableCell>())
                .Where(c => c != null
                            && !string.IsNullOrWhiteSpace(c.Subject)
                            && string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(c.HourName, hour, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(GroupKey(c), group, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // When any cell at the slot is of Group kind, only those cells are used and cells of
            // other kinds are dropped. Otherwise all matching cells are kept.
            var groupCells = slot.Where(c => c.Kind == TimetableKind.Group).ToList();
            if (groupCells.Count > 0)
                return DedupLessons(groupCells);

            return DedupLessons(slot);
        }

        /// <summary>
        /// Keeps the first cell of each activity, subject, teacher and students key, compared in
        /// lower case after trimming. When Students is null, Name is used instead. Example: two
        /// cells with equal activity, subject, teacher and students but different rooms collapse to
        /// one.
        /// </summary>
        private static List<TimetableCell> DedupLessons(IList<TimetableCell> cells)
        {
            return cells
                .GroupBy(c => (c.ActivityId ?? string.Empty).Trim().ToLowerInvariant()
                              + "|" + (c.Subject ?? string.Empty).Trim().ToLowerInvariant()
                              + "|" + TeacherKey(c).ToLowerInvariant()
                              + "|" + (c.Students ?? c.Name ?? string.Empty).Trim().ToLowerInvariant())
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Trimmed, non-blank activity ids as a case-insensitive set. Null cells are skipped.
        /// </summary>
        private static HashSet<string> ActivityIds(IEnumerable<TimetableCell> cells)
        {
            return cells.Where(c => c != null && !string.IsNullOrWhiteSpace(c.ActivityId))
                        .Select(c => c.ActivityId.Trim())
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-blank teacher keys as a case-insensitive set.
        /// </summary>
        private static HashSet<string> TeachersOf(IEnumerable<TimetableCell> cells)
        {
            return cells.Select(TeacherKey)
                        .Where(t => !string.IsNullOrWhiteSpace(t))
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Mergeable only when the first signature is non-empty and both signatures are equal
        /// ignoring case. Two slots with no grouped lessons never merge.
        /// </summary>
        private static bool SlotSignaturesMergeable(IList<TimetableCell> first, IList<TimetableCell> next)
        {
            var sigFirst = GroupSlotSignature(first);
            var sigNext = GroupSlotSignature(next);
            return !string.IsNullOrEmpty(sigFirst)
                   && string.Equals(sigFirst, sigNext, StringComparison.OrdinalIgnoreCase);
        }

        private static string GroupSlotSignature(IList<TimetableCell> slot)
        {
            var parts = slot
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Subject))
                .Select(c =>
                {
                    var subject = (c.Subject ?? string.Empty).Trim();
                    var group = GroupKey(c);
                    return string.IsNullOrEmpty(group) ? null : subject + "\u0001" + group;
                })
                .Where(line => !string.IsNullOrEmpty(line))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            return parts.Count == 0 ? string.Empty : string.Join("|", parts);
        }

        /// <summary>
        /// When both cells have a positive TeacherId, only the ids decide, so equal names with ids
        /// 5 and 7 give false. Otherwise the trimmed teacher keys are compared, and a blank key
        /// never matches.
        /// </summary>
        public static bool SameTeacher(TimetableCell a, TimetableCell b)
        {
            if (a == null || b == null)
                return false;
            if (a.TeacherId > 0 && b.TeacherId > 0)
                return a.TeacherId == b.TeacherId;
            var ta = TeacherKey(a);
            var tb = TeacherKey(b);
            return !string.IsNullOrWhiteSpace(ta) && string.Equals(ta, tb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares group keys ignoring case. A blank key never matches, even another blank key.
        /// </summary>
        public static bool SameGroup(TimetableCell a, TimetableCell b)
        {
            if (a == null || b == null)
                return false;
            var ga = GroupKey(a);
            var gb = GroupKey(b);
            return !string.IsNullOrWhiteSpace(ga) && string.Equals(ga, gb, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For a Teacher-kind cell the cell's own Name identifies the teacher. Any other cell uses
        /// its Teacher field. The result is trimmed and never null.
        /// </summary>
        public static string TeacherKey(TimetableCell c)
        {
            if (c == null)
                return string.Empty;
            if (c.Kind == TimetableKind.Teacher && !string.IsNullOrWhiteSpace(c.Name))
                return c.Name.Trim();
            return (c.Teacher ?? string.Empty).Trim();
        }

        /// <summary>
        /// A Group-kind cell uses its Name, and any other cell uses Students. Either value is
        /// passed through TimetableService.ParentGroupName. The result is empty when neither value
        /// is available.
        /// </summary>
        public static string GroupKey(TimetableCell c)
        {
            if (c == null)
                return string.Empty;
            if (c.Kind == TimetableKind.Group && !string.IsNullOrWhiteSpace(c.Name))
                return TimetableService.ParentGroupName(c.Name);
            if (!string.IsNullOrWhiteSpace(c.Students))
                return TimetableService.ParentGroupName(c.Students);
            return string.Empty;
        }

        /// <summary>
        /// Same rule as TeacherKey, for rooms: a Room-kind cell's Name, otherwise the Room field,
        /// trimmed.
        /// </summary>
        public static string RoomKey(TimetableCell c)
        {
            if (c == null)
                return string.Empty;
            if (c.Kind == TimetableKind.Room && !string.IsNullOrWhiteSpace(c.Name))
                return c.Name.Trim();
            return (c.Room ?? string.Empty).Trim();
        }

        /// <summary>
        /// Builds a case-insensitive set of day|hour|room keys for every cell that has a room, a
        /// day and an hour. Cells missing any of these are left out.
        /// </summary>
        public static HashSet<string> BuildOccupiedRooms(IList<TimetableCell> cells)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cells ?? Array.Empty<TimetableCell>())
            {
                if (c == null)
                    continue;
                var room = RoomKey(c);
                if (string.IsNullOrWhiteSpace(room))
                    continue;
                if (string.IsNullOrWhiteSpace(c.DayName) || string.IsNullOrWhiteSpace(c.HourName))
                    continue;
                set.Add(OccupancyKey(c.DayName, c.HourName, room));
            }
            return set;
        }

        /// <summary>
        /// Each part is trimmed, so " Sun ", "1" and "R1" give the same key as "Sun", "1" and "R1".
        /// A null part becomes empty, but its separators remain.
        /// </summary>
        public static string OccupancyKey(string day, string hour, string room)
        {
            return (day ?? string.Empty).Trim() + "|"
                + (hour ?? string.Empty).Trim() + "|"
                + (room ?? string.Empty).Trim();
        }

        /// <summary>
        /// Lists catalog rooms not used by any cell at the given day and hour, excluding cells in
        /// ignoreRelated. includeRoomName is always kept so the current room stays selectable.
        /// Results are sorted by TypeIndex and then by name.
        /// </summary>
        public static List<Room> GetAvailableRooms(
            IList<TimetableCell> cells,
            string day,
            string hour,
            IEnumerable<TimetableCell> ignoreRelated = null,
            string includeRoomName = null)
        {
            // The ignore list lets the caller's own cells vacate their rooms before availability
            // is judged.
            var ignored = new HashSet<TimetableCell>(ignoreRelated ?? Array.Empty<TimetableCell>());
            var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cells ?? Array.Empty<TimetableCell>())
            {
                if (c == null || ignored.Contains(c))
                    continue;
                if (!string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(c.HourName, hour, StringComparison.OrdinalIgnoreCase))
                    continue;
                var k = RoomKey(c);
                if (!string.IsNullOrWhiteSpace(k))
                    occupied.Add(k);
            }

            var rooms = (FacilityService.LoadRooms() ?? new List<Room>())
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                .Where(r => !occupied.Contains(r.Name.Trim())
                            || (!string.IsNullOrWhiteSpace(includeRoomName)
                                && string.Equals(r.Name.Trim(), includeRoomName.Trim(), StringComparison.OrdinalIgnoreCase)))
                .OrderBy(r => r.TypeIndex)
                .ThenBy(r => r.Name, StringComparer.CurrentCulture)
                .ToList();

            // If the included room is not in the catalog, a placeholder Room with that name,
            // TypeIndex 0 and a default Id is put first.
            if (!string.IsNullOrWhiteSpace(includeRoomName)
                && !rooms.Any(r => string.Equals(r.Name, includeRoomName, StringComparison.OrdinalIgnoreCase)))
            {
                rooms.Insert(0, new Room { Name = includeRoomName.Trim(), TypeIndex = 0 });
            }

            return rooms;
        }

        /// <summary>
        /// Unlike FindRelated, an activity id here matches on every day and hour, so all sessions
        /// of the activity are returned. Without a match, the result falls back to the seed's slot
        /// or to the seed alone.
        /// </summary>
        public static List<TimetableCell> FindPartCells(IList<TimetableCell> all, TimetableCell seed)
        {
            if (all == null || seed == null)
                return new List<TimetableCell>();

            if (!string.IsNullOrWhiteSpace(seed.ActivityId))
            {
                var byActivity = all.Where(c => c != null
                    && string.Equals(c.ActivityId, seed.ActivityId, StringComparison.OrdinalIgnoreCase)).ToList();
                if (byActivity.Count > 0)
                    return byActivity;
            }

            var related = FindRelated(all, seed);
            return related.Count > 0 ? related : new List<TimetableCell> { seed };
        }

        /// <summary>
        /// Builds a display label: the subject or a placeholder word, then the label from
        /// TimetableService.HalfLabel when it returns one, then the teacher key, separated by
        /// dashes. Returns a single dash for a null cell.
        /// </summary>
        public static string FormatPartLabel(TimetableCell cell)
        {
            if (cell == null)
                return "—";
            var subject = (cell.Subject ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(subject))
                subject = "مادة";

            // HalfLabel is given Students when that is present, and otherwise the cell's Name.
            var half = TimetableService.HalfLabel(string.IsNullOrWhiteSpace(cell.Students) ? cell.Name : cell.Students);
            var teacher = TeacherKey(cell);

            var label = subject;
            if (!string.IsNullOrEmpty(half))
                label += " — قسم " + half;
            if (!string.IsNullOrEmpty(teacher))
                label += " — " + teacher;
            return label;
        }

        /// <summary>
        /// One selectable teacher. ToString falls back from Label to TeacherName to a dash, so a
        /// choice always produces text.
        /// </summary>
        public class TeacherChoice
        {
            public string TeacherName { get; set; }
            public string Label { get; set; }
            public override string ToString() => Label ?? TeacherName ?? "—";
        }

        /// <summary>أساتذة الفوج في هذا الزمن</summary>
        public static List<TeacherChoice> GetTeacherChoices(IList<TimetableCell> cells, TimetableCell seed)
        {
            // Builds one choice per distinct teacher among the lessons at the seed's slot. Each
            // label lists that teacher's subjects and any half label. Null inputs give an empty
            // list.
            var list = new List<TeacherChoice>();
            if (cells == null || seed == null)
                return list;

            ReferentialIntegrity.RefreshLinkedNames(cells);

            // Grouped cells take their slot from GroupCellsAt. Others use the deduplicated
            // same-slot related cells. If both give nothing, the seed alone is used.
            var group = GroupKey(seed);
            List<TimetableCell> slot;
            if (!string.IsNullOrWhiteSpace(group))
                slot = GroupCellsAt(cells, seed.DayName, seed.HourName, group);
            else
                slot = DedupLessons(FindRelated(cells, seed));

            if (slot.Count == 0)
                slot.Add(seed);

            var teachers = SchoolDataService.LoadTeachers() ?? new List<Teacher>();
            // Maps catalog teacher ids to trimmed names so that cells holding an id can show the
            // catalog name.
            var teacherById = teachers.ToDictionary(t => t.Id, t => (t.Name ?? string.Empty).Trim());

            // Cells are grouped by teacher identity, so cells with the same TeacherId merge even
            // if their name text differs. Blank identities are dropped, and groups are sorted by
            // display name.
            foreach (var dg in slot
                         .GroupBy(c => TeacherIdentityKey(c), StringComparer.OrdinalIgnoreCase)
                         .Where(x => !string.IsNullOrWhiteSpace(x.Key))
                         .OrderBy(x => DisplayTeacherName(x.First(), teacherById), StringComparer.CurrentCulture))
            {
                var first = dg.First();
                string t = DisplayTeacherName(first, teacherById);
                // A teacher whose display name resolves to blank is skipped.
                if (string.IsNullOrWhiteSpace(t))
                    continue;

                // Distinct non-blank subjects of that teacher at the slot, for example "Math /
                // Physics" in the label.
                var subs = dg.Select(c => (c.Subject ?? string.Empty).Trim())
                    .Where(s => s.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                var half = TimetableService.HalfLabel(!string.IsNullOrWhiteSpace(first.Students) ? first.Students : first.Name);
                var label = t;
                if (subs.Count > 0)
                    label += " — " + string.Join(" / ", subs);
                if (!string.IsNullOrEmpty(half))
                    label += " — قسم " + half;
                list.Add(new TeacherChoice { TeacherName = t, Label = label });
            }

            return list;
        }

        /// <summary>
        /// Prefers TeacherId. For Teacher-kind cells it next uses EntityTeacherId, and otherwise
        /// the name key. The "id:" prefix keeps numeric keys apart from names, so TeacherId 12
        /// gives "id:12".
        /// </summary>
        private static string TeacherIdentityKey(TimetableCell c)
        {
            if (c == null)
                return string.Empty;
            if (c.TeacherId > 0)
                return "id:" + c.TeacherId;
            if (c.Kind == TimetableKind.Teacher && c.EntityTeacherId > 0)
                return "id:" + c.EntityTeacherId;
            return TeacherKey(c);
        }

        /// <summary>
        /// Resolves the catalog name through TeacherId, then through EntityTeacherId of any kind,
        /// and finally falls back to the cell's teacher key. Blank catalog names are passed over.
        /// </summary>
        private static string DisplayTeacherName(TimetableCell c, IDictionary<int, string> teacherById)
        {
            if (c == null)
                return string.Empty;
            if (c.TeacherId > 0 && teacherById != null && teacherById.TryGetValue(c.TeacherId, out var n1) && !string.IsNullOrWhiteSpace(n1))
                return n1.Trim();
            if (c.EntityTeacherId > 0 && teacherById != null && teacherById.TryGetValue(c.EntityTeacherId, out var n2) && !string.IsNullOrWhiteSpace(n2))
                return n2.Trim();
            return TeacherKey(c);
        }

        /// <summary>
        /// One room-change option for a slot. Seed is the representative cell, CurrentRoom is its
        /// room key, RelatedCells are the cells a room change would rewrite, and AvailableRooms are
        /// the rooms free for all of them.
        /// </summary>
        public class LessonRoomPart
        {
            public TimetableCell Seed;
            public string Label;
            public string CurrentRoom;
            public List<TimetableCell> RelatedCells;
            public List<Room> AvailableRooms;
        }

        /// <summary>
        /// Splits the lessons at the seed's slot by their current room. Each room becomes a
        /// separate option with its own cells and its own free-room list. Null inputs give an empty
        /// list.
        /// </summary>
        public static List<LessonRoomPart> GetRoomChangeParts(IList<TimetableCell> cells, TimetableCell seed)
        {
            var parts = new List<LessonRoomPart>();
            if (cells == null || seed == null)
                return parts;

            var group = GroupKey(seed);
            var day = seed.DayName;
            var hour = seed.HourName;

            List<TimetableCell> slot;
            if (!string.IsNullOrWhiteSpace(group))
                slot = GroupCellsAt(cells, day, hour, group);
            else
                slot = DedupLessons(FindRelated(cells, seed));

            if (slot.Count == 0)
                slot.Add(seed);

            // Cells with no room share the "\0" key, so all roomless lessons form one part.
            var byRoom = slot.GroupBy(a =>
            {
                var rk = RoomKey(a);
                return !string.IsNullOrWhiteSpace(rk) ? rk.Trim() : "\0";
            }, StringComparer.OrdinalIgnoreCase).ToList();

            foreach (var rg in byRoom)
            {
                var cellsInRoom = rg.ToList();
                var related = new List<TimetableCell>();
                foreach (var c in cellsInRoom)
                {
                    // Collects every session of each lesson through FindPartCells. The Contains
                    // check avoids adding a cell twice when lessons share cells.
                    foreach (var part in FindPartCells(cells, c))
                    {
                        if (!related.Contains(part))
                            related.Add(part);
                    }
                }

                // Prefers a cell with the seed's subject as the representative, and otherwise
                // takes the first cell in the room.
                var actSeed = cellsInRoom.FirstOrDefault(a => string.Equals(a.Subject, seed.Subject, StringComparison.OrdinalIgnoreCase))
                              ?? cellsInRoom[0];
                var rk = RoomKey(actSeed);
                string label;
                // A single part is labelled by its group key, or by the part label when there is
                // no group key. Otherwise a one-cell part gets the part label, and a multi-cell
                // part joins its cells' labels with " + ".
                if (byRoom.Count == 1)
                {
                    var g = GroupKey(actSeed);
                    label = !string.IsNullOrWhiteSpace(g) ? g : FormatPartLabel(actSeed);
                }
                else if (cellsInRoom.Count == 1)
                {
                    label = FormatPartLabel(actSeed);
                }
                else
                {
                    label = string.Join(" + ", cellsInRoom.Select(FormatPartLabel));
                }
                // Free rooms are computed over all related cells on the seed's day, with the
                // current room included so it stays in the list.
                parts.Add(new LessonRoomPart
                {
                    Seed = actSeed,
                    Label = label,
                    CurrentRoom = rk,
                    RelatedCells = related,
                    AvailableRooms = GetAvailableRoomsForCells(cells, related, rk, day)
                });
            }

            return parts;
        }

        /// <summary>
        /// Free rooms for all sessions of the seed's lesson, keeping the seed's current room and
        /// checking on the seed's day.
        /// </summary>
        public static List<Room> GetAvailableRoomsForPart(IList<TimetableCell> cells, TimetableCell seed)
        {
            var part = FindPartCells(cells, seed);
            if (part.Count == 0 && seed != null)
                part.Add(seed);
            return GetAvailableRoomsForCells(cells, part, RoomKey(seed), seed?.DayName);
        }

        /// <summary>
        /// A catalog room qualifies if it is the included room, if the part has no hours, or if it
        /// is free at every hour of the part on the chosen day. The part's own cells are ignored
        /// during the check. An empty part yields no rooms.
        /// </summary>
        public static List<Room> GetAvailableRoomsForCells(
            IList<TimetableCell> cells,
            IList<TimetableCell> partCells,
            string includeRoomName,
            string dayName)
        {
            var part = (partCells ?? Array.Empty<TimetableCell>()).Where(c => c != null).ToList();
            if (part.Count == 0)
                return new List<Room>();

            // dayName takes priority, and otherwise the first cell's day is used. Only this one
            // day is checked for all the hours.
            var day = !string.IsNullOrWhiteSpace(dayName) ? dayName : part[0].DayName;
            var hours = part
                .Where(c => !string.IsNullOrWhiteSpace(c.HourName))
                .Select(c => c.HourName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var include = (includeRoomName ?? string.Empty).Trim();
            var rooms = (FacilityService.LoadRooms() ?? new List<Room>())
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                .Where(r =>
                {
                    var rn = r.Name.Trim();
                    if (!string.IsNullOrWhiteSpace(include)
                        && string.Equals(rn, include, StringComparison.OrdinalIgnoreCase))
                        return true;

                    if (hours.Count == 0)
                        return true;

                    return hours.All(h => IsRoomFree(cells, day, h, rn, part));
                })
                .OrderBy(r => r.TypeIndex)
                .ThenBy(r => r.Name, StringComparer.CurrentCulture)
                .ToList();

            // As in GetAvailableRooms, a missing included room is put first as a placeholder with
            // TypeIndex 0.
            if (!string.IsNullOrWhiteSpace(include)
                && !rooms.Any(r => string.Equals(r.Name, include, StringComparison.OrdinalIgnoreCase)))
                rooms.Insert(0, new Room { Name = include, TypeIndex = 0 });

            return rooms;
        }

        /// <summary>
        /// Has the same result as GetAvailableRoomsForPart.
        /// </summary>
        public static List<Room> GetAvailableRoomsForBlock(IList<TimetableCell> cells, TimetableCell seed)
            => GetAvailableRoomsForPart(cells, seed);

        /// <summary>
        /// Returns the destination hours a move would occupy, in schedule order. Any mapping error
        /// gives an empty list instead of a message.
        /// </summary>
        public static List<string> GetMoveTargetHours(IList<TimetableCell> cells, TimetableCell seed, string newDay, string newHour)
        {
            if (TryBuildHourMap(cells, seed, newDay, newHour, out _, out var map) is not null)
                return new List<string>();
            var hours = GetActiveHours();
            return map.Values.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(h => IndexOfHour(hours, h))
                .ToList();
        }

        /// <summary>
        /// A cell with neither a teacher key nor a positive TeacherId is free at every hour.
        /// Otherwise the teacher is busy if any non-ignored cell at that day and hour has the same
        /// teacher, by the SameTeacher rules.
        /// </summary>
        public static bool IsTeacherFree(IList<TimetableCell> cells, string day, string hour, TimetableCell seed, IEnumerable<TimetableCell> ignoreRelated)
        {
            if (string.IsNullOrWhiteSpace(TeacherKey(seed)) && seed.TeacherId <= 0)
                return true;

            var ignored = new HashSet<TimetableCell>(ignoreRelated ?? Array.Empty<TimetableCell>());
            foreach (var c in cells ?? Array.Empty<TimetableCell>())
            {
                if (c == null || ignored.Contains(c))
                    continue;
                if (!string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(c.HourName, hour, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (SameTeacher(c, seed))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A cell with no group key is always free. Otherwise any non-ignored cell of the same
        /// group at that day and hour makes it busy.
        /// </summary>
        public static bool IsGroupFree(IList<TimetableCell> cells, string day, string hour, TimetableCell seed, IEnumerable<TimetableCell> ignoreRelated)
        {
            if (string.IsNullOrWhiteSpace(GroupKey(seed)))
                return true;

            var ignored = new HashSet<TimetableCell>(ignoreRelated ?? Array.Empty<TimetableCell>());
            foreach (var c in cells ?? Array.Empty<TimetableCell>())
            {
                if (c == null || ignored.Contains(c))
                    continue;
                if (!string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(c.HourName, hour, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (SameGroup(c, seed))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A blank room name is never free. The room is busy when any non-ignored cell at that day
        /// and hour has a matching trimmed room key, ignoring case.
        /// </summary>
        public static bool IsRoomFree(IList<TimetableCell> cells, string day, string hour, string roomName, IEnumerable<TimetableCell> ignoreRelated)
        {
            if (string.IsNullOrWhiteSpace(roomName))
                return false;

            var ignored = new HashSet<TimetableCell>(ignoreRelated ?? Array.Empty<TimetableCell>());
            foreach (var c in cells ?? Array.Empty<TimetableCell>())
            {
                if (c == null || ignored.Contains(c))
                    continue;
                if (!string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(c.HourName, hour, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (string.Equals(RoomKey(c), roomName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Expands the seed to all sessions of its lesson and delegates, using the seed's day and
        /// its part label for messages.
        /// </summary>
        public static string ChangeRoom(IList<TimetableCell> cells, TimetableCell seed, Room newRoom)
        {
            if (seed == null)
                return "حصة غير صالحة.";
            var part = FindPartCells(cells, seed);
            return ChangeRoom(cells, part, seed.DayName, FormatPartLabel(seed), newRoom);
        }

        /// <summary>
        /// Checks the new room at every distinct hour of the part first, and only then rewrites all
        /// cells. A busy hour returns a message naming the part and changes nothing. Returns null
        /// on success.
        /// </summary>
        public static string ChangeRoom(IList<TimetableCell> cells, IList<TimetableCell> partCells, string dayName, string partLabel, Room newRoom)
        {
            if (cells == null || newRoom == null || string.IsNullOrWhiteSpace(newRoom.Name))
                return "قاعة غير صالحة.";

            var part = (partCells ?? Array.Empty<TimetableCell>()).Where(c => c != null).ToList();
            if (part.Count == 0)
                return "حصة غير صالحة.";

            var day = !string.IsNullOrWhiteSpace(dayName) ? dayName : part[0].DayName;
            var hours = part
                .Where(c => !string.IsNullOrWhiteSpace(c.HourName))
                .Select(c => c.HourName.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The part itself is the ignore list, so the part's present room bookings don't block
            // the new room.
            foreach (var h in hours)
            {
                if (!IsRoomFree(cells, day, h, newRoom.Name, part))
                    return "القاعة مشغولة في زمن «" + (string.IsNullOrWhiteSpace(partLabel) ? "الحصة" : partLabel) + "».";
            }

            // Room and RoomId are set on every cell. Room-kind cells are identified by Name
            // through RoomKey, so their Name and EntityRoomId are changed as well.
            foreach (var c in part)
            {
                c.Room = newRoom.Name.Trim();
                c.RoomId = newRoom.Id;
                if (c.Kind == TimetableKind.Room)
                {
                    c.Name = newRoom.Name.Trim();
                    c.EntityRoomId = newRoom.Id;
                }
            }

            return null;
        }

        /// <summary>
        /// Moves the seed's whole block so that the seed's hour lands on newHour, keeping the
        /// block's hours consecutive. preferredRoom, when given, is used for the seed's own lesson.
        /// Returns an error message with nothing changed, or null after updating every mapped cell.
        /// </summary>
        public static string MoveLesson(IList<TimetableCell> cells, TimetableCell seed, string newDay, string newHour, Room preferredRoom)
        {
            if (cells == null || seed == null)
                return "حصة غير صالحة.";
            if (string.IsNullOrWhiteSpace(newDay) || string.IsNullOrWhiteSpace(newHour))
                return "اختر يوماً وساعة.";

            if (TryBuildHourMap(cells, seed, newDay, newHour, out var block, out var hourMap) is { } mapErr)
                return mapErr;

            var targetBlock = block;
            var targetDay = newDay.Trim();
            // The "nothing changed" result needs the same day, the same hour and a preferred room
            // equal to the current one. With a null preferredRoom, a move in place goes on to the
            // checks.
            if (string.Equals(seed.DayName, newDay, StringComparison.OrdinalIgnoreCase)
                && string.Equals(seed.HourName, newHour, StringComparison.OrdinalIgnoreCase)
                && preferredRoom != null
                && string.Equals(RoomKey(seed), preferredRoom.Name, StringComparison.OrdinalIgnoreCase))
                return "لم يتغيّر شيء.";

            // Teacher and group conflicts for every destination hour are found before any room is
            // chosen.
            foreach (var c in block)
            {
                var srcHour = (c.HourName ?? string.Empty).Trim();
                if (!hourMap.TryGetValue(srcHour, out var dstHour))
                    continue;

                if (!IsTeacherFree(cells, targetDay, dstHour, c, targetBlock))
                    return "الأستاذ غير متاح في أحد أزمنة الكتلة.";
                if (!IsGroupFree(cells, targetDay, dstHour, c, targetBlock))
                    return "الفوج غير متاح في أحد أزمنة الكتلة.";
            }

            var seedDstHour = (seed.HourName ?? string.Empty).Trim();
            // Rooms are collected per cell first, so a missing or busy room at any hour returns
            // before a single cell is modified.
            var picks = new Dictionary<TimetableCell, Room>();
            foreach (var c in block)
            {
                var srcHour = (c.HourName ?? string.Empty).Trim();
                if (!hourMap.TryGetValue(srcHour, out var dstHour))
                    continue;

                Room target = null;
                // The preferred room is applied only to the cells at the seed's source hour that
                // share the seed's current room. The other cells of the block get a room from
                // PickRoomForTarget.
                if (preferredRoom != null
                    && !string.IsNullOrWhiteSpace(preferredRoom.Name)
                    && string.Equals(srcHour, seedDstHour, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(RoomKey(c), RoomKey(seed), StringComparison.OrdinalIgnoreCase))
                    target = preferredRoom;

                // A cell not given the preferred room keeps its own room if it is free at the
                // target. Otherwise it gets the first free catalog room.
                target ??= PickRoomForTarget(cells, c, targetDay, dstHour, targetBlock);
                if (target == null || string.IsNullOrWhiteSpace(target.Name))
                    return "لا توجد قاعة متاحة في أحد أزمنة الكتلة.";

                // The chosen room must be free at the target hour.
                if (!IsRoomFree(cells, targetDay, dstHour, target.Name, targetBlock))
                    return "القاعة المختارة مشغولة في أحد أزمنة الكتلة.";

                picks[c] = target;
            }

            // Every cell in picks passed the checks above, and the same hour map filters this
            // loop, so each lookup finds its room.
            foreach (var c in block)
            {
                var srcHour = (c.HourName ?? string.Empty).Trim();
                if (!hourMap.TryGetValue(srcHour, out var dstHour))
                    continue;

                var target = picks[c];
                c.DayName = targetDay;
                c.HourName = dstHour;
                c.Room = target.Name.Trim();
                c.RoomId = target.Id;
                if (c.Kind == TimetableKind.Room)
                {
                    c.Name = target.Name.Trim();
                    c.EntityRoomId = target.Id;
                }
            }

            return null;
        }

        /// <summary>
        /// The same checks as SwapLessons, without choosing rooms for real or changing any cell.
        /// </summary>
        public static bool CanSwapLessons(IList<TimetableCell> cells, TimetableCell a, TimetableCell b)
            => TryPrepareSwap(cells, a, b, out _, out _, out _, out _) == null;

        /// <summary>
        /// Exchanges two blocks of equal duration: block A takes B's day and hours and block B
        /// takes A's. Each cell keeps its room if that room is free at the destination, and
        /// otherwise gets another free room. Returns null on success or an error with nothing
        /// changed.
        /// </summary>
        public static string SwapLessons(IList<TimetableCell> cells, TimetableCell a, TimetableCell b)
        {
            if (TryPrepareSwap(cells, a, b, out var blockA, out var blockB, out var mapAtoB, out var mapBtoA) is { } errSwap)
                return errSwap;

            var dayA = a.DayName.Trim();
            var dayB = b.DayName.Trim();
            // Both blocks are ignored together, so each block may take the slots the other is
            // vacating.
            var fullBlock = blockA.Concat(blockB).ToList();

            // Rooms for both blocks are picked before either block is written, so a failure for
            // block B leaves block A untouched.
            var pickA = new Dictionary<TimetableCell, Room>();
            var pickB = new Dictionary<TimetableCell, Room>();
            foreach (var c in blockA)
            {
                var src = (c.HourName ?? string.Empty).Trim();
                if (!mapAtoB.TryGetValue(src, out var dst))
                    continue;
                var r = PickRoomForTarget(cells, c, dayB, dst, fullBlock);
                if (r == null)
                    return "لا توجد قاعة متاحة لكتلة الحصة الأولى.";
                pickA[c] = r;
            }
            foreach (var c in blockB)
            {
                var src = (c.HourName ?? string.Empty).Trim();
                if (!mapBtoA.TryGetValue(src, out var dst))
                    continue;
                var r = PickRoomForTarget(cells, c, dayA, dst, fullBlock);
                if (r == null)
                    return "لا توجد قاعة متاحة لكتلة الحصة الثانية.";
                pickB[c] = r;
            }

            // The day and hour values used here were read before any cell changed, because blockA
            // and blockB hold different cells.
            foreach (var c in blockA)
            {
                var src = (c.HourName ?? string.Empty).Trim();
                if (!mapAtoB.TryGetValue(src, out var dst))
                    continue;
                var room = pickA[c];
                c.DayName = dayB;
                c.HourName = dst;
                c.Room = room.Name.Trim();
                c.RoomId = room.Id;
                if (c.Kind == TimetableKind.Room)
                {
                    c.Name = room.Name.Trim();
                    c.EntityRoomId = room.Id;
                }
            }

            foreach (var c in blockB)
            {
                var src = (c.HourName ?? string.Empty).Trim();
                if (!mapBtoA.TryGetValue(src, out var dst))
                    continue;
                var room = pickB[c];
                c.DayName = dayA;
                c.HourName = dst;
                c.Room = room.Name.Trim();
                c.RoomId = room.Id;
                if (c.Kind == TimetableKind.Room)
                {
                    c.Name = room.Name.Trim();
                    c.EntityRoomId = room.Id;
                }
            }

            return null;
        }

        /// <summary>
        /// Pairs each source hour of the seed's block with a consecutive active hour, so that the
        /// seed's hour lands on newHour. Example: active hours H1 to H6 and block [H2, H3] with the
        /// seed at H3, which is offset 1. Target H5 at index 4 gives start 3 and maps H2 to H4 and
        /// H3 to H5. Target H1 gives start -1 and an error.
        /// </summary>
        private static string TryBuildHourMap(
            IList<TimetableCell> cells,
            TimetableCell seed,
            string newDay,
            string newHour,
            out List<TimetableCell> block,
            out Dictionary<string, string> hourMap)
        {
            block = FindLessonBlock(cells, seed);
            hourMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Ensures the block is never empty, so the hour names can fall back to the seed's own
            // hour.
            if (block.Count == 0)
                block.Add(seed);

            var hours = GetActiveHours();
            var srcHourNames = GetBlockHourNames(block, seed);
            if (srcHourNames.Count == 0)
                return "لا يمكن تحديد ساعات الكتلة.";

            int targetIndex = IndexOfHour(hours, newHour);
            if (targetIndex < 0)
                return "الساعة الهدف غير صالحة.";

            // If the seed's hour is not among the block names, the block is aligned by its first
            // hour.
            int seedOffset = srcHourNames.FindIndex(h => string.Equals(h, seed.HourName, StringComparison.OrdinalIgnoreCase));
            if (seedOffset < 0)
                seedOffset = 0;

            int startIndex = targetIndex - seedOffset;
            if (startIndex < 0)
                return "لا توجد ساعات كافية قبل الهدف لوضع بداية الكتلة (" + srcHourNames.Count + ").";
            // The whole run must fit before the end of the active hours. With six hours, a
            // two-hour block can start at index 4 at the latest.
            if (startIndex + srcHourNames.Count > hours.Count)
                return "لا توجد ساعات متتالية كافية لنقل الكتلة (" + srcHourNames.Count + ").";

            // Every adjacent pair in the target run must be linkable, so a block cannot be placed
            // across a change of period.
            for (int i = 0; i < srcHourNames.Count - 1; i++)
            {
                if (!HoursLinkable(hours[startIndex + i], hours[startIndex + i + 1]))
                    return "لا يمكن وضع الكتلة عبر فاصل الصباح/المساء.";
            }

            for (int i = 0; i < srcHourNames.Count; i++)
                hourMap[srcHourNames[i]] = hours[startIndex + i].Name;

            return null;
        }

        /// <summary>
        /// Computes both blocks and their hour maps and checks teacher, group and room availability
        /// in each direction. It returns the first problem or null. The out values stay null if the
        /// inputs are null.
        /// </summary>
        private static string TryPrepareSwap(
            IList<TimetableCell> cells,
            TimetableCell a,
            TimetableCell b,
            out List<TimetableCell> blockA,
            out List<TimetableCell> blockB,
            out Dictionary<string, string> mapAtoB,
            out Dictionary<string, string> mapBtoA)
        {
            blockA = null;
            blockB = null;
            mapAtoB = null;
            mapBtoA = null;

            if (cells == null || a == null || b == null)
                return "حصة غير صالحة.";

            blockA = FindLessonBlock(cells, a);
            blockB = FindLessonBlock(cells, b);
            if (blockA.Count == 0)
                blockA.Add(a);
            if (blockB.Count == 0)
                blockB.Add(b);

            var listB = blockB;
            // Two blocks that share any cell are the same lesson and cannot be swapped.
            if (blockA.Any(c => listB.Contains(c)))
                return "لا يمكن تبادل حصة مع نفسها.";

            var namesA = GetBlockHourNames(blockA, a);
            var namesB = GetBlockHourNames(blockB, b);
            if (namesA.Count != namesB.Count)
                return "لا يمكن التبادل بين كتلتين مختلفتي المدة (" + namesA.Count + " ↔ " + namesB.Count + ").";

            // Two single-hour blocks on the same day and at the same hour occupy the same time and
            // are rejected.
            if (string.Equals(a.DayName, b.DayName, StringComparison.OrdinalIgnoreCase)
                && namesA.Count == 1
                && string.Equals(namesA[0], namesB[0], StringComparison.OrdinalIgnoreCase))
                return "الحصتان في نفس الزمن.";

            mapAtoB = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            mapBtoA = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Hours are paired by position in schedule order. Example: A at [H1, H2] and B at [H4,
            // H5] give H1 to H4, H2 to H5, and H4 to H1, H5 to H2.
            for (int i = 0; i < namesA.Count; i++)
            {
                mapAtoB[namesA[i]] = namesB[i];
                mapBtoA[namesB[i]] = namesA[i];
            }

            // The checks ignore both blocks, so a teacher or group that belongs to both lessons
            // does not block the exchange.
            var fullBlock = blockA.Concat(blockB).ToList();
            var dayA = a.DayName;
            var dayB = b.DayName;

            foreach (var c in blockA)
            {
                var src = (c.HourName ?? string.Empty).Trim();
                if (!mapAtoB.TryGetValue(src, out var dst))
                    continue;
                if (!IsTeacherFree(cells, dayB, dst, c, fullBlock))
                    return "أستاذ الكتلة الأولى غير متاح في الزمن الجديد.";
                if (!IsGroupFree(cells, dayB, dst, c, fullBlock))
                    return "فوج الكتلة الأولى غير متاح في الزمن الجديد.";
                if (PickRoomForTarget(cells, c, dayB, dst, fullBlock) == null)
                    return "لا توجد قاعة متاحة لكتلة الحصة الأولى.";
            }

            foreach (var c in blockB)
            {
                var src = (c.HourName ?? string.Empty).Trim();
                if (!mapBtoA.TryGetValue(src, out var dst))
                    continue;
                if (!IsTeacherFree(cells, dayA, dst, c, fullBlock))
                    return "أستاذ الكتلة الثانية غير متاح في الزمن الجديد.";
                if (!IsGroupFree(cells, dayA, dst, c, fullBlock))
                    return "فوج الكتلة الثانية غير متاح في الزمن الجديد.";
                if (PickRoomForTarget(cells, c, dayA, dst, fullBlock) == null)
                    return "لا توجد قاعة متاحة لكتلة الحصة الثانية.";
            }

            return null;
        }

        /// <summary>
        /// Keeps the cell's current room when it is free at the target, reusing its RoomId when
        /// that is positive and 0 otherwise. Otherwise it takes the first free catalog room, which
        /// has the lowest TypeIndex and then comes first by name.
        /// </summary>
        private static Room PickRoomForTarget(IList<TimetableCell> cells, TimetableCell seed, string day, string hour, IEnumerable<TimetableCell> ignore)
        {
            var want = RoomKey(seed);
            if (!string.IsNullOrWhiteSpace(want) && IsRoomFree(cells, day, hour, want, ignore))
                return new Room { Id = seed.RoomId > 0 ? seed.RoomId : 0, Name = want };

            // Only catalog rooms that are free at the target hour are offered. A null result
            // means no such room exists.
            return GetAvailableRooms(cells, day, hour, ignore, null).FirstOrDefault();
        }
    }
}

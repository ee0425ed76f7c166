/*
 * Keeps three kinds of scheduling constraints in SQLite tables: study-time blocks per level,
 * teacher unavailability and subject unavailability. Each kind follows the same cycle: load into
 * an in-memory list (study blocks and teacher entries go through DataCache), edit the list with
 * the static helpers, then save it back by deleting the whole table and re-inserting inside one
 * transaction. Slot identity is a trimmed day|hour key, optionally with a level, so lookups, adds
 * and removes agree on what counts as a duplicate. The pedagogical-day presets and the
 * allowed-slot queries read the active days and hours of a ScheduleConfig to build or filter these
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services;

/// <summary>
/// One blocked or unavailable cell of the timetable, named by day and hour text rather than by
/// index.
/// </summary>
public class TimeSlot
{
    public string DayName { get; set; }
    public string HourName { get; set; }

    /// <summary>
    /// Defaults to level 0, so slots built without a level count as level 0 in the level-aware
    /// checks.
    /// </summary>
    public int LevelIndex { get; set; } = 0;
}

/// <summary>
/// A cell a given teacher cannot take; it has no level, so it applies to the teacher at every
/// level.
/// </summary>
public class TeacherTimeSlot
{
    public int TeacherId { get; set; }
    public string DayName { get; set; }
    public string HourName { get; set; }
}

/// <summary>
/// A cell in which a whole subject is unavailable, identified by its index into the subject set.
/// </summary>
public class SubjectTimeSlot
{
    public int SubjectIndex { get; set; }
    public string DayName { get; set; }
    public string HourName { get; set; }
}

public static class TimeConstraintsService
{
    /// <summary>
    /// Null becomes empty and both parts are trimmed, so " Mon " and "Mon" give the same key, e.g.
    /// Key(" Mon ", "H1") is "Mon|H1".
    /// </summary>
    private static string Key(string day, string hour) =>
        (day ?? "").Trim() + "|" + (hour ?? "").Trim();

    /// <summary>
    /// Appends the level, e.g. ("Mon", "H1", 2) gives "Mon|H1|2"; the two-part key ignores level
    /// entirely.
    /// </summary>
    private static string Key(string day, string hour, int level) =>
        Key(day, hour) + "|" + level;

    /// <summary>كل مستويات الدراسة (١-٤).</summary>
    public static IList<int> AllLevelIndices()
    {
        // Always yields 0, 1, 2, 3; callers use it as the default meaning "every level".
        var list = new List<int>(4);
        for (int i = 0; i < 4; i++) list.Add(i);
        return list;
    }

    /* ═══════════════════════════════════════════════════════════════
     *  Study Time Blocks (per level)
     * ═══════════════════════════════════════════════════════════════ */

    public static List<TimeSlot> LoadStudyBlocks()
    {
        // Returns the cached list when there is one; otherwise reads the table and stores the
        // result as the new cache entry.
        if (DataCache.TryGetStudyBlocks(out var cached)) return cached;
        var fresh = LoadStudyBlocksUncached();
        DataCache.SetStudyBlocks(fresh);
        return fresh;
    }

    internal static List<TimeSlot> LoadStudyBlocksUncached()
    {
        var list = new List<TimeSlot>();
        DataTable dt;
        try
        {
            // If this query throws for any reason, the loader retries without LevelIndex, and
            // every row is then treated as blocking all levels.
            dt = AccessDb.Query("SELECT DayName, HourName, LevelIndex FROM StudyBlocks");
        }
        catch
        {
            dt = AccessDb.Query("SELECT DayName, HourName FROM StudyBlocks");
        }

        foreach (DataRow r in dt.Rows)
        {
            string day = (Convert.ToString(r["DayName"]) ?? "").Trim();
            string hour = (Convert.ToString(r["HourName"]) ?? "").Trim();
            if (day.Length == 0 || hour.Length == 0) continue;

            // Each row starts out as blocking every level and is narrowed to a single level only
            // when a valid LevelIndex is present.
            var levels = AllLevelIndices();
            if (dt.Columns.Contains("LevelIndex") && r["LevelIndex"] != DBNull.Value)
            {
                int li = Convert.ToInt32(r["LevelIndex"]);
                // A null or out-of-range level keeps the all-levels default; for example, a row
                // with LevelIndex 9 becomes four slots, at levels 0 to 3.
                if (li >= 0 && li < SchoolConstants.LevelCount)
                    levels = new[] { li };
            }

            // AddTimeSlot drops duplicate day/hour/level rows, so repeated database rows collapse
            // into one slot.
            foreach (int li in levels)
                AddTimeSlot(list, day, hour, li);
        }
        return list;
    }

    public static void SaveStudyBlocks(IList<TimeSlot> blocks)
    {
        // Delete and inserts share one transaction, so the table is replaced as a whole rather
        // than being left half-written.
        AccessDb.RunInTransaction((c, tx) =>
        {
            AccessDb.Execute(c, tx, "DELETE FROM StudyBlocks");
            foreach (var b in blocks)
            {
                if (b == null) continue;
                string day = (b.DayName ?? "").Trim();
                if (day.Length == 0) continue;
                string hour = (b.HourName ?? "").Trim();
                if (hour.Length == 0) continue;

                int li = b.LevelIndex;
                // An out-of-range level is written as four rows, one for each of levels 0 to 3,
                // which matches how the loader reads a row with no level.
                if (li < 0 || li >= SchoolConstants.LevelCount)
                {
                    for (int i = 0; i < 4; i++)
                        AccessDb.Execute(c, tx,
                            "INSERT INTO StudyBlocks (DayName, HourName, LevelIndex) VALUES (?, ?, ?)",
                            AccessDb.P("@d", day), AccessDb.P("@h", hour), AccessDb.P("@l", i));
                }
                else
                {
                    AccessDb.Execute(c, tx,
                        "INSERT INTO StudyBlocks (DayName, HourName, LevelIndex) VALUES (?, ?, ?)",
                        AccessDb.P("@d", day), AccessDb.P("@h", hour), AccessDb.P("@l", li));
                }
            }
        });
        AccessDb.NotifyDataChanged();
        // The cache is given a copy of the caller's entries as passed in, not the per-level rows
        // that were written.
        DataCache.SetStudyBlocks(blocks != null
            ? new List<TimeSlot>(blocks)
            : new List<TimeSlot>());
    }

    /// <summary>
    /// Level-blind check: true if the day/hour is blocked at any level.
    /// </summary>
    public static bool HasTimeSlot(IList<TimeSlot> blocks, string day, string hour)
        => blocks != null && blocks.Any(b => b != null && Key(b.DayName, b.HourName) == Key(day, hour));

    public static bool HasTimeSlot(IList<TimeSlot> blocks, string day, string hour, int levelIndex)
    {
        // An invalid level is never reported as blocked.
        if (blocks == null || levelIndex < 0 || levelIndex >= SchoolConstants.LevelCount) return false;
        string k = Key(day, hour, levelIndex);
        return blocks.Any(b => b != null && Key(b.DayName, b.HourName, b.LevelIndex) == k);
    }

    /// <summary>
    /// True only when every listed level is blocked at this day/hour. A null or empty list returns
    /// false, which IsStudyTimeAllowed reads as "allowed".
    /// </summary>
    public static bool HasTimeSlotForLevels(IList<TimeSlot> blocks, string day, string hour, IList<int> levels)
    {
        if (blocks == null || levels == null || levels.Count == 0) return false;
        foreach (int li in levels.Distinct())
            if (!HasTimeSlot(blocks, day, hour, li)) return false;
        return true;
    }

    /// <summary>
    /// Adds at level 0 only. The teacher and subject helpers use this overload, so their TimeSlot
    /// lists are all level 0.
    /// </summary>
    public static void AddTimeSlot(IList<TimeSlot> blocks, string day, string hour)
        => AddTimeSlot(blocks, day, hour, 0);

    public static void AddTimeSlot(IList<TimeSlot> blocks, string day, string hour, int levelIndex)
    {
        day = (day ?? "").Trim();
        hour = (hour ?? "").Trim();
        // Blank day or hour, invalid level, or an existing identical slot all leave the list
        // unchanged, so adding is idempotent.
        if (day.Length == 0 || hour.Length == 0) return;
        if (levelIndex < 0 || levelIndex >= SchoolConstants.LevelCount) return;
        if (HasTimeSlot(blocks, day, hour, levelIndex)) return;
        blocks.Add(new TimeSlot { DayName = day, HourName = hour, LevelIndex = levelIndex });
    }

    /// <summary>
    /// Removes the day/hour at every level, not just level 0.
    /// </summary>
    public static void RemoveTimeSlot(List<TimeSlot> blocks, string day, string hour)
    {
        if (blocks == null) return;
        string k = Key(day, hour);
        blocks.RemoveAll(b => b != null && Key(b.DayName, b.HourName) == k);
    }

    public static void RemoveTimeSlot(List<TimeSlot> blocks, string day, string hour, int levelIndex)
    {
        if (blocks == null) return;
        string k = Key(day, hour, levelIndex);
        blocks.RemoveAll(b => b != null && Key(b.DayName, b.HourName, b.LevelIndex) == k);
    }

    /// <summary>
    /// Asymmetric: if any level is blocked, every level is cleared; otherwise only level 0 is
    /// added. Toggling a cell blocked at level 2 therefore removes it, and toggling again adds
    /// level 0.
    /// </summary>
    public static void ToggleTimeSlot(List<TimeSlot> blocks, string day, string hour)
    {
        if (HasTimeSlot(blocks, day, hour))
            RemoveTimeSlot(blocks, day, hour);
        else
            AddTimeSlot(blocks, day, hour);
    }

    public static void ToggleTimeSlotForLevels(List<TimeSlot> blocks, string day, string hour, IList<int> levels)
    {
        if (blocks == null || levels == null || levels.Count == 0) return;
        var lv = levels.Where(l => l >= 0 && l < SchoolConstants.LevelCount).Distinct().ToList();
        if (lv.Count == 0) return;

        // Removes only when all requested levels are already blocked. For levels {0,2} with only
        // level 0 blocked, this adds level 2 and keeps level 0.
        if (HasTimeSlotForLevels(blocks, day, hour, lv))
        {
            foreach (int li in lv)
                RemoveTimeSlot(blocks, day, hour, li);
        }
        else
        {
            foreach (int li in lv)
                AddTimeSlot(blocks, day, hour, li);
        }
    }

    public static void ClearStudyBlocks(List<TimeSlot> blocks)
    {
        blocks.Clear();
    }

    public static void ClearStudyBlocksForLevels(List<TimeSlot> blocks, IList<int> levels)
    {
        if (blocks == null || levels == null) return;
        var set = new HashSet<int>(levels.Where(l => l >= 0 && l < SchoolConstants.LevelCount));
        if (set.Count == 0) return;
        // When four distinct valid levels are given, the whole list is cleared, including entries
        // whose level lies outside the set.
        if (set.Count >= 4) { blocks.Clear(); return; }
        blocks.RemoveAll(b => b != null && set.Contains(b.LevelIndex));
    }

    /// <summary>
    /// Applies to every level.
    /// </summary>
    public static void SetPeriodSlots(List<TimeSlot> blocks,
        IList<string> days, IList<string> hours, bool blockThem)
        => SetPeriodSlots(blocks, days, hours, blockThem, AllLevelIndices());

    public static void SetPeriodSlots(List<TimeSlot> blocks,
        IList<string> days, IList<string> hours, bool blockThem, IList<int> levels)
    {
        if (blocks == null || days == null || hours == null || levels == null) return;
        var lv = levels.Where(l => l >= 0 && l < SchoolConstants.LevelCount).Distinct().ToList();

        // Applies the block or unblock to every hour × day × valid level combination. Invalid
        // levels are filtered out first, so passing only invalid levels does nothing.
        foreach (string hour in hours)
        foreach (string day in days)
        foreach (int li in lv)
        {
            if (blockThem)
                AddTimeSlot(blocks, day, hour, li);
            else
                RemoveTimeSlot(blocks, day, hour, li);
        }
    }

    /* ═══════════════════════════════════════════════════════════════
     *  Teacher NOT Available
     * ═══════════════════════════════════════════════════════════════ */

    public static List<TeacherTimeSlot> LoadTeacherNA()
    {
        // Same caching scheme as LoadStudyBlocks, using the teacher cache slot.
        if (DataCache.TryGetTeacherNa(out var cached)) return cached;
        var fresh = LoadTeacherNAUncached();
        DataCache.SetTeacherNa(fresh);
        return fresh;
    }

    internal static List<TeacherTimeSlot> LoadTeacherNAUncached()
    {
        var list = new List<TeacherTimeSlot>();
        DataTable dt = AccessDb.Query(
            "SELECT TeacherId, DayName, HourName FROM TeacherNotAvailable");
        foreach (DataRow r in dt.Rows)
        {
            int tid = Convert.ToInt32(r["TeacherId"]);
            string day = (Convert.ToString(r["DayName"]) ?? "").Trim();
            string hour = (Convert.ToString(r["HourName"]) ?? "").Trim();
            // Rows with a non-positive teacher id or a blank day/hour are dropped when loaded.
            if (tid <= 0 || day.Length == 0 || hour.Length == 0) continue;
            list.Add(new TeacherTimeSlot { TeacherId = tid, DayName = day, HourName = hour });
        }
        return list;
    }

    public static void SaveTeacherNA(IList<TeacherTimeSlot> items)
    {
        AccessDb.RunInTransaction((c, tx) =>
        {
            AccessDb.Execute(c, tx, "DELETE FROM TeacherNotAvailable");
            // Items are written as given, with no trimming or validation; blank entries saved here
            // are dropped by the loader on the next uncached read.
            foreach (var item in items)
                AccessDb.Execute(c, tx,
                    "INSERT INTO TeacherNotAvailable (TeacherId, DayName, HourName) VALUES (?, ?, ?)",
                    AccessDb.P("@t", item.TeacherId),
                    AccessDb.P("@d", item.DayName ?? ""),
                    AccessDb.P("@h", item.HourName ?? ""));
        });
        AccessDb.NotifyDataChanged();
        DataCache.SetTeacherNa(items != null
            ? new List<TeacherTimeSlot>(items)
            : new List<TeacherTimeSlot>());
    }

    /// <summary>
    /// Projects one teacher's entries to level-0 TimeSlots; duplicate day/hour pairs collapse into
    /// one.
    /// </summary>
    public static List<TimeSlot> GetTeacherSlots(IList<TeacherTimeSlot> items, int teacherId)
    {
        var res = new List<TimeSlot>();
        foreach (var x in items)
            if (x.TeacherId == teacherId)
                AddTimeSlot(res, x.DayName, x.HourName);
        return res;
    }

    /// <summary>
    /// Replaces the teacher's entries with the given slots as they are, without trimming or
    /// removing duplicates.
    /// </summary>
    public static void SetTeacherSlots(List<TeacherTimeSlot> items, int teacherId, IList<TimeSlot> slots)
    {
        items.RemoveAll(x => x.TeacherId == teacherId);
        foreach (var s in slots)
            items.Add(new TeacherTimeSlot { TeacherId = teacherId, DayName = s.DayName, HourName = s.HourName });
    }

    public static void ClearTeacherSlots(List<TeacherTimeSlot> items, int teacherId)
    {
        items.RemoveAll(x => x.TeacherId == teacherId);
    }

    /// <summary>
    /// In replace mode each teacher gets exactly the given slots. Otherwise the teacher's existing
    /// slots are merged with the new ones without duplicates, so a teacher with {Mon|H1} given
    /// {Mon|H1, Tue|H2} ends with two entries. Non-positive ids are skipped.
    /// </summary>
    public static void ApplySlotsToTeachers(List<TeacherTimeSlot> items,
        IList<int> teacherIds, IList<TimeSlot> slots, bool replaceMode)
    {
        foreach (int tid in teacherIds)
        {
            if (tid <= 0) continue;
            if (replaceMode)
            {
                SetTeacherSlots(items, tid, slots);
                continue;
            }

            var mergedList = GetTeacherSlots(items, tid);
            foreach (var s in slots)
                AddTimeSlot(mergedList, s.DayName, s.HourName);
            SetTeacherSlots(items, tid, mergedList);
        }
    }

    /* ═══════════════════════════════════════════════════════════════
     *  Subject NOT Available (global per subject)
     * ═══════════════════════════════════════════════════════════════ */

    public static List<SubjectTimeSlot> LoadSubjectTeacherNA()
    {
        // Not cached; each call reads the table again.
        var list = new List<SubjectTimeSlot>();
        try
        {
            var dt = AccessDb.Query(
                "SELECT SubjectIndex, DayName, HourName FROM SubjectTeacherNotAvailable");
            foreach (DataRow r in dt.Rows)
            {
                int si = r["SubjectIndex"] == DBNull.Value ? -1 : Convert.ToInt32(r["SubjectIndex"]);
                string day = (Convert.ToString(r["DayName"]) ?? "").Trim();
                string hour = (Convert.ToString(r["HourName"]) ?? "").Trim();
                // Only indices in 0..SubjectCount-1 are kept; a null SubjectIndex becomes -1 and
                // is dropped.
                if (si < 0 || si >= SchoolConstants.SubjectCount) continue;
                if (day.Length == 0 || hour.Length == 0) continue;
                list.Add(new SubjectTimeSlot { SubjectIndex = si, DayName = day, HourName = hour });
            }
        }
        catch { }
        return list;
    }

    public static void SaveSubjectTeacherNA(IList<SubjectTimeSlot> items)
    {
        AccessDb.RunInTransaction((c, tx) =>
        {
            AccessDb.Execute(c, tx, "DELETE FROM SubjectTeacherNotAvailable");
            // With null items the table is still emptied, because the delete has already run in
            // this transaction.
            if (items == null) return;
            foreach (var item in items)
            {
                if (item == null) continue;
                string day = (item.DayName ?? "").Trim();
                string hour = (item.HourName ?? "").Trim();
                if (item.SubjectIndex < 0 || item.SubjectIndex >= SchoolConstants.SubjectCount) continue;
                if (day.Length == 0 || hour.Length == 0) continue;
                AccessDb.Execute(c, tx,
                    "INSERT INTO SubjectTeacherNotAvailable (SubjectIndex, DayName, HourName) VALUES (?, ?, ?)",
                    AccessDb.P("@s", item.SubjectIndex),
                    AccessDb.P("@d", day),
                    AccessDb.P("@h", hour));
            }
        });
        // Unlike the other savers this does not update DataCache; it only signals the change.
        AccessDb.NotifyDataChanged();
    }

    /// <summary>
    /// Level-0 TimeSlots for one subject; duplicates collapse, and null items yields an empty list.
    /// </summary>
    public static List<TimeSlot> GetSubjectSlots(IList<SubjectTimeSlot> items, int subjectIndex)
    {
        var res = new List<TimeSlot>();
        if (items == null) return res;
        foreach (var x in items)
            if (x.SubjectIndex == subjectIndex)
                AddTimeSlot(res, x.DayName, x.HourName);
        return res;
    }

    /// <summary>
    /// Replaces the subject's entries with trimmed, non-blank copies of the slots; null slots means
    /// the subject simply ends up with none.
    /// </summary>
    public static void SetSubjectSlots(List<SubjectTimeSlot> items, int subjectIndex, IList<TimeSlot> slots)
    {
        if (items == null) return;
        items.RemoveAll(x => x.SubjectIndex == subjectIndex);
        if (slots == null) return;
        foreach (var s in slots)
        {
            if (s == null) continue;
            string day = (s.DayName ?? "").Trim();
            string hour = (s.HourName ?? "").Trim();
            if (day.Length == 0 || hour.Length == 0) continue;
            items.Add(new SubjectTimeSlot { SubjectIndex = subjectIndex, DayName = day, HourName = hour });
        }
    }

    /* ═══════════════════════════════════════════════════════════════
     *  Pedagogical full-day preset
     * ═══════════════════════════════════════════════════════════════ */

    /// <summary>توسيع النظام النصفي إلى اليوم البيداغوجي كامل (نفس اليوم + صباحية + مسائية).</summary>
    public static List<TimeSlot> ExpandToFullPedagogicalDay(IList<TimeSlot> halfDaySlots, Zensalix.Models.ScheduleConfig schedule)
    {
        var result = new List<TimeSlot>();
        if (halfDaySlots == null || halfDaySlots.Count == 0 || schedule == null)
            return result;

        // Only the distinct day names of the input are used; its hours are ignored.
        var days = halfDaySlots.Where(s => s != null && !string.IsNullOrWhiteSpace(s.DayName))
            .Select(s => s.DayName.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Active hours of both periods, morning first, de-duplicated by name.
        var hours = ActiveHours(schedule, "صباحية")
            .Concat(ActiveHours(schedule, "مسائية"))
            .Select(h => h.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .ToList();

        // Every selected day gets every selected hour. For example, two input slots on the same
        // day with 4 + 3 active hours produce 7 slots.
        foreach (string day in days)
        foreach (string hour in hours)
            AddTimeSlot(result, day, hour);

        return result;
    }

    /// <summary>تطبيق اليوم البيداغوجي العادي: لكل أستاذ يومه حسب المواد التي يدرّسها.</summary>
    public static int ApplyStandardPedagogicalDays(List<TeacherTimeSlot> items,
        IList<Zensalix.Models.Teacher> teachers, Zensalix.Models.ScheduleConfig schedule, bool fullPedagogicalDay)
    {
        // Returns the number of teachers whose entries were replaced.
        if (items == null || teachers == null || schedule == null) return 0;

        var rules = BuildStandardPedagogicalRules(schedule);
        if (rules.Count == 0) return 0;

        int applied = 0;
        foreach (var teacher in teachers)
        {
            if (teacher == null || teacher.Id <= 0) continue;

            var slots = new List<TimeSlot>();
            // A teacher who matches several rules gets the union of those rules' days.
            foreach (var rule in rules)
            {
                if (!TeacherMatchesPedagogicalSubjects(teacher, rule.SubjectIndices))
                    continue;

                // Full mode blocks the morning and evening hours of the rule's day; otherwise only
                // the morning hours.
                IEnumerable<string> hours = fullPedagogicalDay
                    ? rule.MorningHours.Concat(rule.EveningHours)
                    : rule.MorningHours;

                foreach (string hour in hours)
                    AddTimeSlot(slots, rule.DayName, hour);
            }

            // Teachers who match no rule keep their existing entries untouched.
            if (slots.Count == 0) continue;
            SetTeacherSlots(items, teacher.Id, slots);
            applied++;
        }

        return applied;
    }

    /// <summary>
    /// One preset weekday, the subject indices it applies to, and the hour names for each half of
    /// the day.
    /// </summary>
    private sealed class PedagogicalDayRule
    {
        public string DayName { get; set; }
        public IList<int> SubjectIndices { get; set; }
        public IList<string> MorningHours { get; set; }
        public IList<string> EveningHours { get; set; }
    }

    private static List<PedagogicalDayRule> BuildStandardPedagogicalRules(Zensalix.Models.ScheduleConfig schedule)
    {
        var morning = ActiveHours(schedule, "صباحية")
            .Select(h => h.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();
        var evening = ActiveHours(schedule, "مسائية")
            .Select(h => h.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList();

        // With no active morning hours no rule can block anything, so the preset is empty.
        if (morning.Count == 0)
            return new List<PedagogicalDayRule>();

        // Each pair holds spelling variants of one weekday name and the subject indices whose
        // teachers get that day.
        var rawPedagogicalRules = new[]
        {
            (new[] { "الأحد", "الاحد" }, new[] { 7, 8, 10 }),
            (new[] { "الإثنين", "الاثنين" }, new[] { 0 }),
            (new[] { "الثلاثاء" }, new[] { 1, 2, 11, 12, 13 }),
            (new[] { "الأربعاء", "الاربعاء" }, new[] { 5, 6 }),
            (new[] { "الخميس" }, new[] { 4 }),
        };

        var rules = new List<PedagogicalDayRule>();
        foreach (var (hints, subjects) in rawPedagogicalRules)
        {
            string dayName = FindActiveDayName(schedule, hints);
            // A rule is dropped when none of its hints matches an active day in the schedule.
            if (string.IsNullOrWhiteSpace(dayName))
                continue;

            // Every rule shares the same morning and evening list instances.
            rules.Add(new PedagogicalDayRule
            {
                DayName = dayName,
                SubjectIndices = subjects,
                MorningHours = morning,
                EveningHours = evening,
            });
        }

        return rules;
    }

    private static string FindActiveDayName(Zensalix.Models.ScheduleConfig cfg, IList<string> hints)
    {
        if (cfg == null || hints == null) return null;
        // Active days are tried in schedule order, and the first match wins. A match is normalized
        // equality, or either string containing the other.
        foreach (string day in ActiveDayNames(cfg))
        {
            string norm = NormalizeDayName(day);
            foreach (string hint in hints)
            {
                if (string.IsNullOrWhiteSpace(hint)) continue;
                string hintNorm = NormalizeDayName(hint);
                if (norm == hintNorm || norm.Contains(hintNorm) || hintNorm.Contains(norm))
                    return day;
            }
        }
        return null;
    }

    private static string NormalizeDayName(string day)
    {
        if (string.IsNullOrWhiteSpace(day)) return "";
        // Folds the hamza and madda alef forms to bare alef, alef maqsura to ya, and ta marbuta to
        // ha, so differently spelled day names compare equal.
        return day.Trim()
            .Replace('أ', 'ا')
            .Replace('إ', 'ا')
            .Replace('آ', 'ا')
            .Replace('ى', 'ي')
            .Replace('ة', 'ه');
    }

    /// <summary>
    /// True if the teacher teaches at least one of the rule's subjects.
    /// </summary>
    private static bool TeacherMatchesPedagogicalSubjects(Zensalix.Models.Teacher teacher, IList<int> subjectIndices)
    {
        if (teacher == null || subjectIndices == null) return false;
        foreach (int si in subjectIndices)
            if (TeacherTeachesSubject(teacher, si))
                return true;
        return false;
    }

    private static bool TeacherTeachesSubject(Zensalix.Models.Teacher teacher, int subjectIndex)
    {
        if (teacher?.Subjects == null) return false;
        // Indices outside the teacher's Subjects array count as not taught.
        if (subjectIndex < 0 || subjectIndex >= teacher.Subjects.Length) return false;
        if (teacher.Subjects[subjectIndex]) return true;
        // A subject that IsSocialStudiesSubject accepts also counts as taught when flag 7, 8 or 10
        // is set.
        return Zensalix.Models.SchoolConstants.IsSocialStudiesSubject(subjectIndex)
            && (teacher.Subjects[7] || teacher.Subjects[8] || teacher.Subjects[10]);
    }

    /* ═══════════════════════════════════════════════════════════════
     *  Allowed Slots for Class setup
     * ═══════════════════════════════════════════════════════════════ */

    public static List<Zensalix.Models.ScheduleHour> ActiveLessonHours(Zensalix.Models.ScheduleConfig cfg)
    {
        // Morning hours first, then evening, each in config order.
        var list = new List<Zensalix.Models.ScheduleHour>();
        list.AddRange(ActiveHours(cfg, "صباحية"));
        list.AddRange(ActiveHours(cfg, "مسائية"));
        return list;
    }

    /// <summary>تعرض الخانة في جدول الحصص إلا إذا كانت محجوزة لوقت الدراسة (حظر) لجميع مستويات القسم المختار.</summary>
    public static bool IsStudyTimeAllowed(IList<TimeSlot> studyBlocks, string day, string hour,
        IList<int> levels = null)
    {
        // With no levels given, the cell counts as allowed unless it is blocked for all four
        // levels.
        var lv = levels == null || levels.Count == 0 ? AllLevelIndices() : levels;
        return !HasTimeSlotForLevels(studyBlocks, day, hour, lv);
    }

    /// <summary>
    /// Counts active day × active lesson hour cells that are not study-blocked for all the given
    /// levels and not in the teacher's list. For example, 5 days × 6 hours with 2 blocked cells and
    /// 3 unavailable cells that do not overlap gives 25.
    /// </summary>
    public static int CountTeacherAllowedSlots(Zensalix.Models.ScheduleConfig cfg,
        IList<TimeSlot> studyBlocks, IList<TimeSlot> teacherUnavailable,
        IList<int> levels = null)
    {
        if (cfg == null) return 0;
        var days = ActiveDayNames(cfg);
        var hours = ActiveLessonHours(cfg);
        int allowed = 0;
        foreach (var day in days)
            foreach (var hRow in hours)
            {
                if (hRow == null || string.IsNullOrWhiteSpace(hRow.Name)) continue;
                if (!IsStudyTimeAllowed(studyBlocks, day, hRow.Name, levels)) continue;
                // Teacher unavailability is checked without regard to level.
                if (HasTimeSlot(teacherUnavailable, day, hRow.Name)) continue;
                allowed++;
            }
        return allowed;
    }

    /// <summary>الإبقاء على الخانات التي لا تقع في وقت الدراسة المحجوز.</summary>
    public static List<TimeSlot> KeepStudyAllowedSlots(IList<TimeSlot> slots,
        IList<TimeSlot> studyBlocks)
    {
        var res = new List<TimeSlot>();
        if (slots == null) return res;
        foreach (var s in slots)
        {
            if (s == null) continue;
            // Uses the all-levels rule, so a slot is dropped only if it is blocked at every level;
            // the kept slots come back deduplicated at level 0.
            if (!IsStudyTimeAllowed(studyBlocks, s.DayName, s.HourName)) continue;
            AddTimeSlot(res, s.DayName, s.HourName);
        }
        return res;
    }

    public static List<string> ActiveDayNames(Zensalix.Models.ScheduleConfig cfg)
    {
        var list = new List<string>();
        // Looks only at the first DayCount entries of Days and keeps the active ones in order.
        for (int i = 0; i < cfg.DayCount; i++)
            if (cfg.Days[i] != null && cfg.Days[i].Active)
                list.Add(cfg.Days[i].Name);
        return list;
    }

    public static List<Zensalix.Models.ScheduleHour> ActiveHours(Zensalix.Models.ScheduleConfig cfg, string period)
    {
        var list = new List<Zensalix.Models.ScheduleHour>();
        for (int i = 0; i < cfg.HourCount; i++)
        {
            var h = cfg.Hours[i];
            // The period must match exactly, using ordinal comparison; hours with any other period
            // label are excluded.
            if (h != null && h.Active && string.Equals(h.Period, period, StringComparison.Ordinal))
                list.Add(h);
        }
        return list;
    }
}

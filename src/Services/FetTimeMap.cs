/*
 * Translates between the school's real days and periods and the slot names written to FET. When
 * both morning and afternoon periods exist, each real day becomes two FET days, the second named
 * with an appended "2", and both share numbered FET hours "1" to "n"; otherwise names pass through
 * unchanged. Build creates the map from explicit lists, and FromCurrentSchedule derives those
 * lists from the saved schedule through ResolvePeriodHours. The instance methods convert slots in
 * both directions and list FET slots that have no usable real period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensalix.Models;

namespace Zensalix.Services;

/// <summary>
/// تحويل بين الفترات الحقيقية والفترات التمثيلية في FET.
///
/// - لا صباح/مساء: تتطابق أسماء الأيام والفترات مباشرة.
/// - صباح/مساء: كل يوم حقيقي يقابله يومان في FET؛ اسم يوم الظهر = اسم اليوم + "2"
/// </summary>
internal sealed class FetTimeMap
{
    /// <summary>
    /// True only when both the morning and evening lists are non-empty; TryToFet, TryFromFet and
    /// CollectBreakSlots branch on it first.
    /// </summary>
    public bool MorningsAfternoons { get; private set; }
    public IList<string> RealDays { get; private set; }
    public IList<string> FetDays { get; private set; }
    public IList<string> FetHours { get; private set; }
    public IList<string> MorningHours { get; private set; }
    public IList<string> EveningHours { get; private set; }

    public static FetTimeMap Build(IList<string> realDays, IList<string> morningHours, IList<string> eveningHours)
    {
        var map = new FetTimeMap
        {
            RealDays = realDays ?? new List<string>(),
            MorningHours = morningHours ?? new List<string>(),
            EveningHours = eveningHours ?? new List<string>(),
        };
        map.MorningsAfternoons = map.MorningHours.Count > 0 && map.EveningHours.Count > 0;

        // FET hours are numbered up to the longer half, with at least one. For example, 4 morning
        // and 3 evening periods give "1" to "4", and afternoon hour "4" then has no real period.
        var hourCount = Math.Max(map.MorningHours.Count, map.EveningHours.Count);
        if (hourCount < 1) hourCount = 1;
        var fetHours = new List<string>(hourCount);
        for (int i = 1; i <= hourCount; i++)
            fetHours.Add(i.ToString());
        map.FetHours = fetHours;

        // With days Sun and Mon this yields Sun, Sun2, Mon, Mon2, so each morning day sits
        // directly before its afternoon twin.
        if (map.MorningsAfternoons)
        {
            var expanded = new List<string>(map.RealDays.Count * 2);
            foreach (var d in map.RealDays)
            {
                expanded.Add(d);
                expanded.Add(AfternoonDay(d));
            }
            map.FetDays = expanded;
        }
        else
        {
            // Without the split, the FET day list is the same list object as RealDays rather than
            // a copy.
            map.FetDays = map.RealDays;
        }

        return map;
    }

    /// <summary>
    /// A missing schedule gives a map with no days, one FET hour and no split. Otherwise blank
    /// active day names are dropped before building.
    /// </summary>
    public static FetTimeMap FromCurrentSchedule()
    {
        var schedule = ScheduleService.Load();
        if (schedule == null)
            return Build(new List<string>(), new List<string>(), new List<string>());

        var realDays = TimeConstraintsService.ActiveDayNames(schedule)
            .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        ResolvePeriodHours(schedule, out var morning, out var evening);
        return Build(realDays, morning, evening);
    }

    /// <summary>
    /// يقسم الحصص المفعّلة (دون الاستراحات) من الجدول العام إلى حصص صباحية ومسائية.
    /// </summary>
    public static void ResolvePeriodHours(ScheduleConfig schedule,
        out List<string> morning, out List<string> evening)
    {
        morning = new List<string>();
        evening = new List<string>();
        if (schedule == null) return;

        var allPeriods = new List<string>();

        // Reads the first HourCount entries of Hours, so Hours must hold at least that many.
        // Inactive, unnamed and break entries are skipped and names are trimmed. A Period naming
        // both halves counts as morning because that test comes first.
        for (int i = 0; i < schedule.HourCount; i++)
        {
            var h = schedule.Hours[i];
            if (h == null || !h.Active || string.IsNullOrWhiteSpace(h.Name)) continue;
            if (IsBreakPeriod(h.Period, h.Name)) continue;

            if (IsMorningPeriod(h.Period))
                morning.Add(h.Name.Trim());
            else if (IsEveningPeriod(h.Period))
                evening.Add(h.Name.Trim());
            // Every kept period, labelled or not, is collected here in schedule order for the
            // fallbacks below.
            allPeriods.Add(h.Name.Trim());
        }

        if (morning.Count > 0 && evening.Count > 0) return;

        // When only mornings are labelled, every other kept period becomes evening (compared
        // case-insensitively), so periods with unrecognised labels land in the afternoon.
        if (morning.Count > 0 && evening.Count == 0)
        {
            foreach (var p in allPeriods)
            {
                if (!morning.Contains(p, StringComparer.OrdinalIgnoreCase))
                    evening.Add(p);
            }
            if (evening.Count > 0) return;
        }

        // This fallback runs when no morning was labelled, or when every kept period was morning.
        // It splits the kept periods in half by position and discards any evening-only labels.
        // Seven periods give 3 morning and 4 evening, one period goes to morning alone, and none
        // leaves both empty.
        var half = allPeriods.Count / 2;
        if (half < 1) half = allPeriods.Count;
        morning = allPeriods.Take(half).ToList();
        evening = allPeriods.Skip(half).ToList();
    }

    public static bool IsMorningPeriod(string? period)
    {
        var p = (period ?? string.Empty).Trim();
        return p.IndexOf("صباح", StringComparison.OrdinalIgnoreCase) >= 0
            || p.IndexOf("morning", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static bool IsEveningPeriod(string? period)
    {
        var p = (period ?? string.Empty).Trim();
        return p.IndexOf("مساء", StringComparison.OrdinalIgnoreCase) >= 0
            || p.IndexOf("evening", StringComparison.OrdinalIgnoreCase) >= 0
            || p.IndexOf("afternoon", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Period and Name are searched together, so an entry named like a lunch break is excluded even
    /// when its Period label looks normal.
    /// </summary>
    public static bool IsBreakPeriod(string? period, string? name)
    {
        var combined = ((period ?? string.Empty) + " " + (name ?? string.Empty)).Trim();
        return combined.IndexOf("استراحة", StringComparison.OrdinalIgnoreCase) >= 0
            || combined.IndexOf("break", StringComparison.OrdinalIgnoreCase) >= 0
            || combined.IndexOf("lunch", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>يحوّل اسم اليوم الحقيقي إلى اسم التمثيل الظهري في FET.</summary>
    public static string AfternoonDay(string realDay) => (realDay ?? string.Empty) + "2";

    /// <summary>
    /// Recognises afternoon FET day names in three forms, checked in order: a trailing '2' not
    /// preceded by a digit ("Sun2" gives "Sun", while "Day12" fails that rule), trailing dots, or
    /// one of the listed Arabic, English and French suffixes. On failure, realDay is the trimmed
    /// input and the method returns false. A stripped result that is empty also returns false.
    /// </summary>
    public static bool TrySplitAfternoonDay(string? fetDay, out string realDay)
    {
        var s = (fetDay ?? string.Empty).Trim();
        realDay = s;
        if (s.Length < 2) return false;

        // الاسم الشائع "الأحد2"
        if (s.Length > 1 && s[s.Length - 1] == '2' && !char.IsDigit(s[s.Length - 2]))
        {
            realDay = s.Substring(0, s.Length - 1).Trim();
            return realDay.Length > 0;
        }

        // اسم بنقطة في آخره، مثل "الأحد."
        if (s[s.Length - 1] == '.')
        {
            realDay = s.TrimEnd('.').Trim();
            return realDay.Length > 0;
        }

        foreach (var marker in new[] { " بعد الظهر", " بعدالظهر", " مساء", " مسائي", " afternoon",
                                       " after morning", " pm", " soir" })
        {
            if (s.EndsWith(marker, StringComparison.OrdinalIgnoreCase))
            {
                realDay = s.Substring(0, s.Length - marker.Length).Trim();
                return realDay.Length > 0;
            }
        }
        return false;
    }

    /// <summary>
    /// Blank input fails, with the outputs set to the inputs, and without the split names pass
    /// through and succeed. With the split, a morning period keeps its day and takes the FET hour
    /// at its position, while an evening period moves to the "2" day: with evening [E1,E2,E3],
    /// ("Mon","E2") becomes ("Mon2","2"). A name found in both lists is treated as morning.
    /// </summary>
    public bool TryToFet(string realDay, string realHour, out string fetDay, out string fetHour)
    {
        fetDay = realDay ?? string.Empty;
        fetHour = realHour ?? string.Empty;
        if (string.IsNullOrWhiteSpace(realDay) || string.IsNullOrWhiteSpace(realHour))
            return false;

        if (!MorningsAfternoons)
            return true;

        var mIdx = IndexOf(MorningHours, realHour);
        if (mIdx >= 0 && mIdx < FetHours.Count)
        {
            fetDay = realDay;
            fetHour = FetHours[mIdx];
            return true;
        }

        var eIdx = IndexOf(EveningHours, realHour);
        if (eIdx >= 0 && eIdx < FetHours.Count)
        {
            fetDay = AfternoonDay(realDay);
            fetHour = FetHours[eIdx];
            return true;
        }

        return false;
    }

    /// <summary>
    /// Without the split this returns true even for blank input and simply echoes the names. In
    /// split mode, realDay comes from the afternoon test, trimmed and stripped of any suffix. The
    /// hour is matched by FET hour name, or parsed as a 1-based number so "02" maps to index 1, and
    /// then looked up in the evening or morning list. An index past that list fails, as hour "4"
    /// does on an afternoon with three evening periods.
    /// </summary>
    public bool TryFromFet(string fetDay, string fetHour, out string realDay, out string realHour)
    {
        realDay = fetDay ?? string.Empty;
        realHour = fetHour ?? string.Empty;
        if (!MorningsAfternoons) return true;
        if (string.IsNullOrWhiteSpace(fetDay) || string.IsNullOrWhiteSpace(fetHour))
            return false;

        var isAfternoon = IsAfternoonDay(fetDay, out realDay);

        var idx = IndexOf(FetHours, fetHour);
        if (idx < 0 && int.TryParse(fetHour.Trim(), out var n) && n >= 1 && n <= FetHours.Count)
            idx = n - 1;
        if (idx < 0) return false;

        if (isAfternoon)
        {
            if (idx >= EveningHours.Count) return false;
            realHour = EveningHours[idx];
        }
        else
        {
            if (idx >= MorningHours.Count) return false;
            realHour = MorningHours[idx];
        }
        return true;
    }

    /// <summary>
    /// Builds a day-major list of the FET slots for every real day and hour pair; pairs that
    /// TryToFet cannot map are skipped silently, and null inputs give an empty list.
    /// </summary>
    public List<Tuple<string, string>> Cartesian(IList<string> realDays, IList<string> realHours)
    {
        var result = new List<Tuple<string, string>>();
        if (realDays == null || realHours == null) return result;
        foreach (var d in realDays)
        {
            foreach (var h in realHours)
            {
                if (TryToFet(d, h, out var fd, out var fh))
                    result.Add(Tuple.Create(fd, fh));
            }
        }
        return result;
    }

    /// <summary>
    /// خانات FET التي لا تقابلها حصة حقيقية أو تقابلها حصة غير مفعّلة، لكي تُغلق.
    /// </summary>
    public List<Tuple<string, string>> CollectBreakSlots(ICollection<string> inactiveHours)
    {
        var result = new List<Tuple<string, string>>();
        if (!MorningsAfternoons) return result;

        foreach (var day in RealDays)
        {
            var ad = AfternoonDay(day);
            for (int i = 0; i < FetHours.Count; i++)
            {
                var fetHour = FetHours[i];
                if (i >= MorningHours.Count || (inactiveHours != null && inactiveHours.Contains(MorningHours[i])))
                    result.Add(Tuple.Create(day, fetHour));
                if (i >= EveningHours.Count || (inactiveHours != null && inactiveHours.Contains(EveningHours[i])))
                    result.Add(Tuple.Create(ad, fetHour));
            }
        }
        return result;
    }

    private static bool IsAfternoonDay(string fetDay, out string realDay)
    {
        return TrySplitAfternoonDay(fetDay, out realDay);
    }

    /// <summary>
    /// Exact case-insensitive match without trimming; a null list or a blank value returns -1.
    /// </summary>
    private static int IndexOf(IList<string> list, string value)
    {
        if (list == null || string.IsNullOrWhiteSpace(value)) return -1;
        for (int i = 0; i < list.Count; i++)
        {
            if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }
}

/*
 * Fills the rows that link FET day and hour names to the local option lists, changing each row in
 * place. Day rows get an afternoon flag and a day index. Hour rows get a morning and an evening
 * index, both positions in FetHourMapRow.AllHourOptions, and -1 means no match.
 */
using System;
using System.Collections.Generic;
using Zensalix.Models;

namespace Zensalix.Services;

/// <summary>تخمين ربط أسماء الأيام والساعات من FET بالقائمة المحلية.</summary>
internal static class FetTimeNameGuess
{
    public static void ApplyDayGuesses(IList<FetDayMapRow> rows)
    {
        if (rows == null) return;
        var options = FetDayMapRow.DayOptions;

        foreach (var row in rows)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.FetName)) continue;
            // An afternoon name such as "Sun2" is stripped to its real day and flagged with
            // PeriodIndex 1; any other name is trimmed and gets 0.
            var realName = FetTimeMap.TrySplitAfternoonDay(row.FetName, out var parsedReal)
                ? parsedReal
                : row.FetName.Trim();
            row.PeriodIndex = FetTimeMap.TrySplitAfternoonDay(row.FetName, out _) ? 1 : 0;

            var weekday = FetImportSlotAlign.GuessWeekday(realName);
            if (weekday == null) weekday = realName;
            row.DayIndex = IndexOfDay(options, weekday);
        }
    }

    public static void ApplyHourGuesses(IList<FetHourMapRow> rows)
    {
        if (rows == null) return;
        var allHours = FetHourMapRow.AllHourOptions;
        var mornings = FetHourMapRow.MorningOptions;
        var evenings = FetHourMapRow.EveningOptions;

        foreach (var row in rows)
        {
            if (row == null || string.IsNullOrWhiteSpace(row.FetName)) continue;
            var fetName = row.FetName.Trim();
            var idx = IndexOfHour(allHours, fetName);
            int evIdx = -1;
            // A name that matches an evening option but no morning option is moved to the evening
            // index, leaving the morning index at -1.
            if (idx >= 0 && evenings != null && IndexOfHour(evenings, fetName) >= 0 &&
                (mornings == null || IndexOfHour(mornings, fetName) < 0))
            {
                evIdx = idx;
                idx = -1;
            }
            // A positive number n overrides the name match with the n-th morning and n-th evening
            // option, each mapped back to its position in AllHourOptions. A side whose list is
            // shorter than n keeps its earlier value; for "2" with mornings [M1,M2] and evenings
            // [E1], only the morning side changes.
            if (int.TryParse(fetName, out var oneBased) && oneBased >= 1)
            {
                if (mornings != null && oneBased <= mornings.Count)
                    idx = IndexOfHour(allHours, mornings[oneBased - 1]);
                if (evenings != null && oneBased <= evenings.Count)
                    evIdx = IndexOfHour(allHours, evenings[oneBased - 1]);
            }
            row.MorningIndex = idx;
            row.EveningIndex = evIdx;
        }
    }

    private static int IndexOfDay(IReadOnlyList<string> days, string name)
    {
        if (days == null || string.IsNullOrWhiteSpace(name)) return -1;
        for (int i = 0; i < days.Count; i++)
        {
            if (FetImportSlotAlign.SameDay(days[i], name)) return i;
        }
        return -1;
    }

    private static int IndexOfHour(IReadOnlyList<string> hours, string name)
    {
        if (hours == null || string.IsNullOrWhiteSpace(name)) return -1;
        for (int i = 0; i < hours.Count; i++)
        {
            if (FetImportSlotAlign.HoursEqual(hours[i], name)) return i;
        }
        return -1;
    }
}

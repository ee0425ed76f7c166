/*
 * Builds, loads and saves the weekly timetable layout: which days are active, and the list of
 * lesson slots with their start and end times. CreateDefault and RebuildHours work out the slots
 * from the morning and evening start times, the slot length and the slot counts. Load reads the
 * saved layout through DataCache, and LoadUncached keeps defaults for anything that is missing or
 * out of range. Save replaces all three tables together, then puts the saved object in the cache
 * so that a following Load can return it without a query.
 */
using Zensalix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    public static class ScheduleService
    {
        // ------------------------------------------------------------------
        //                            تهيئة افتراضية
        // ------------------------------------------------------------------

        public static ScheduleConfig CreateDefault()
        {
            var cfg = new ScheduleConfig();
            // Seven day names are indexed 0–6; indices 0 to 4 start active and the last two start
            // inactive.
            string[] names = { "الأحد", "الإثنين", "الثلاثاء", "الأربعاء", "الخميس", "الجمعة", "السبت" };
            cfg.DayCount = 7;
            for (int i = 0; i < cfg.DayCount; i++)
                cfg.Days[i] = new ScheduleDay { Name = names[i], Active = i < 5 };
            // The hour slots come from the timing fields the new config already holds, so the
            // default slot list depends on ScheduleConfig's own initial values.
            RebuildHours(cfg);
            return cfg;
        }

        /// <summary>
        /// يهيّئ جداول الحصص والأيام في قاعدة البيانات بالإعدادات الافتراضية
        /// في أول تشغيل فقط، ويتركها دون مساس إذا كانت قد حُفظت من قبل.
        /// </summary>
        public static void SeedOfficialIfEmpty()
        {
            // Only the settings row with Id 1 is checked; existing ScheduleDays or ScheduleHours
            // rows are not looked at when deciding whether to seed.
            var dt = AccessDb.Query("SELECT Id FROM ScheduleSettings WHERE Id=1");
            if (dt.Rows.Count > 0)
                return;

            Save(CreateDefault());
        }

        // ------------------------------------------------------------------
        //                            القراءة والحفظ
        // ------------------------------------------------------------------
        public static ScheduleConfig Load()
        {
            // On a cache hit no database query runs; on a miss the freshly loaded config is stored
            // for later calls.
            if (DataCache.TryGetSchedule(out var cached))
                return cached;
            var fresh = LoadUncached();
            DataCache.SetSchedule(fresh);
            return fresh;
        }

        internal static ScheduleConfig LoadUncached()
        {
            // Starting from the defaults means any field or row missing from the database keeps
            // its default value instead of being left empty.
            var cfg = CreateDefault();
            var dt = AccessDb.Query(@"
SELECT MorningCount, EveningCount, SlotMinutes, MorningStart, EveningStart,
       IncludeLunchBreak, HourCount, DayCount
FROM ScheduleSettings WHERE Id=1");
            // With no settings row the defaults are written back, and through Save they are also
            // put in the cache.
            if (dt.Rows.Count == 0)
            {
                Save(cfg);
                return cfg;
            }

            var r = dt.Rows[0];
            cfg.MorningCount = Convert.ToInt32(r["MorningCount"]);
            cfg.EveningCount = Convert.ToInt32(r["EveningCount"]);
            cfg.SlotMinutes = Convert.ToInt32(r["SlotMinutes"]);
            cfg.MorningStart = Convert.ToString(r["MorningStart"]) ?? cfg.MorningStart;
            cfg.EveningStart = Convert.ToString(r["EveningStart"]) ?? cfg.EveningStart;
            cfg.IncludeLunchBreak = Convert.ToInt32(r["IncludeLunchBreak"]) != 0;
            int dayCount = Convert.ToInt32(r["DayCount"]);
            // A stored DayCount outside 1..7 is ignored and the default of 7 stays.
            if (dayCount > 0 && dayCount <= 7) cfg.DayCount = dayCount;

            // الأيام
            var ddt = AccessDb.Query("SELECT DayIndex, DayName, IsActive FROM ScheduleDays");
            foreach (DataRow rr in ddt.Rows)
            {
                int di = Convert.ToInt32(rr["DayIndex"]);
                // Rows whose index falls outside the day count are skipped. An empty stored name
                // keeps the default day name, while the active flag is always taken from the row.
                if (di < 0 || di >= cfg.DayCount) continue;
                if (cfg.Days[di] == null) cfg.Days[di] = new ScheduleDay();
                string name = Convert.ToString(rr["DayName"]);
                if (!string.IsNullOrEmpty(name)) cfg.Days[di].Name = name;
                cfg.Days[di].Active = Convert.ToInt32(rr["IsActive"]) != 0;
            }

            // الحصص
            int hourCount = Convert.ToInt32(r["HourCount"]);
            // A positive stored HourCount means the saved slots win: it is capped at 12, and
            // indices without a matching row keep the slots built by CreateDefault. A zero or
            // negative count rebuilds the slots from the timing fields just loaded.
            if (hourCount > 0)
            {
                cfg.HourCount = Math.Min(hourCount, 12);
                var hdt = AccessDb.Query("SELECT HourIndex, HourName, EndName, Period, IsActive FROM ScheduleHours");
                foreach (DataRow rr in hdt.Rows)
                {
                    int hi = Convert.ToInt32(rr["HourIndex"]);
                    // Rows whose index is at or past the capped HourCount are skipped.
                    if (hi < 0 || hi >= cfg.HourCount) continue;
                    if (cfg.Hours[hi] == null) cfg.Hours[hi] = new ScheduleHour();
                    cfg.Hours[hi].Name = Convert.ToString(rr["HourName"]) ?? "";
                    cfg.Hours[hi].EndName = Convert.ToString(rr["EndName"]) ?? "";
                    cfg.Hours[hi].Period = Convert.ToString(rr["Period"]) ?? "";
                    cfg.Hours[hi].Active = Convert.ToInt32(rr["IsActive"]) != 0;
                }
            }
            else RebuildHours(cfg);

            return cfg;
        }

        public static void Save(ScheduleConfig cfg)
        {
            // The deletes and inserts run in one transaction callback, so the three tables are
            // replaced as a set instead of being merged with old rows.
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM ScheduleSettings");
                AccessDb.Execute(conn, tx, "DELETE FROM ScheduleDays");
                AccessDb.Execute(conn, tx, "DELETE FROM ScheduleHours");

                // Values are passed in the same order as the column list and the positional
                // placeholders. Id is fixed at 1, the row that LoadUncached and
                // SeedOfficialIfEmpty look for.
                AccessDb.Execute(conn, tx, @"
INSERT INTO ScheduleSettings (Id, MorningCount, EveningCount, SlotMinutes, MorningStart, EveningStart,
       IncludeLunchBreak, HourCount, DayCount)
VALUES (1, ?, ?, ?, ?, ?, ?, ?, ?)",
                    AccessDb.P("@mc", cfg.MorningCount), AccessDb.P("@ec", cfg.EveningCount),
                    AccessDb.P("@sm", cfg.SlotMinutes), AccessDb.P("@ms", cfg.MorningStart ?? ""),
                    AccessDb.P("@es", cfg.EveningStart ?? ""), AccessDb.P("@lb", cfg.IncludeLunchBreak ? 1 : 0),
                    AccessDb.P("@hc", cfg.HourCount), AccessDb.P("@dc", cfg.DayCount));

                // Only the first DayCount days and HourCount hours are written. A null day is
                // stored as an empty, inactive entry and a null hour as a default ScheduleHour.
                for (int i = 0; i < cfg.DayCount; i++)
                {
                    AccessDb.Execute(conn, tx, "INSERT INTO ScheduleDays (DayIndex, DayName, IsActive) VALUES (?, ?, ?)",
                        AccessDb.P("@i", i), AccessDb.P("@n", cfg.Days[i]?.Name ?? ""),
                        AccessDb.P("@a", cfg.Days[i] != null && cfg.Days[i].Active ? 1 : 0));
                }
                for (int i = 0; i < cfg.HourCount; i++)
                {
                    var h = cfg.Hours[i] ?? new ScheduleHour();
                    AccessDb.Execute(conn, tx,
                        "INSERT INTO ScheduleHours (HourIndex, HourName, EndName, Period, IsActive) VALUES (?, ?, ?, ?, ?)",
                        AccessDb.P("@i", i), AccessDb.P("@n", h.Name ?? ""), AccessDb.P("@e", h.EndName ?? ""),
                        AccessDb.P("@p", h.Period ?? ""), AccessDb.P("@a", h.Active ? 1 : 0));
                }
            });
            // After the write the change notification fires and the cache is set to this same cfg
            // object, so it is not reloaded from the database.
            AccessDb.NotifyDataChanged();
            DataCache.SetSchedule(cfg);
        }

        // ------------------------------------------------------------------
        //                          إعادة بناء الحصص من الإعدادات
        // ------------------------------------------------------------------
        public static void RebuildHours(ScheduleConfig cfg)
        {
            // Slots are laid out in order: morning slots, an optional break entry, then evening
            // slots, each period starting from its own configured time.
            var hours = new List<ScheduleHour>();

            AddPeriodHours(hours, cfg.MorningStart, cfg.MorningCount, cfg.SlotMinutes, "صباحية");

            if (cfg.IncludeLunchBreak)
            {
                // فرصة للراحة بين الفترتين — تُحفظ كحصة غير نشطة افتراضياً.
                hours.Add(new ScheduleHour { Name = "استراحة", EndName = "استراحة", Period = "استراحة", Active = false });
            }

            AddPeriodHours(hours, cfg.EveningStart, cfg.EveningCount, cfg.SlotMinutes, "مسائية");

            // Only the first 12 slots are kept. For example, 7 morning slots, a break and 6
            // evening slots make 14, so the last two evening slots are dropped; cfg.Hours entries
            // past the new HourCount are left untouched.
            cfg.HourCount = Math.Min(hours.Count, 12);
            for (int i = 0; i < cfg.HourCount; i++)
                cfg.Hours[i] = hours[i];
        }

        private static void AddPeriodHours(List<ScheduleHour> hours, string start, int count,
            int slotMinutes, string period)
        {
            int cur;
            // A start time that cannot be parsed falls back to 480 minutes, which is 08:00.
            if (!ParseTime(start, out cur)) cur = 8 * 60; // 8:00 افتراضي

            for (int i = 0; i < count; i++)
            {
                // Each slot ends where the next begins, so a start of 8:00 with three slots of 45
                // minutes gives 08:00–08:45, 08:45–09:30 and 09:30–10:15. A count of zero or less
                // adds nothing.
                int end = cur + slotMinutes;
                hours.Add(new ScheduleHour
                {
                    Name = FormatTime(cur),
                    EndName = FormatTime(end),
                    Period = period,
                    Active = true
                });
                cur = end;
            }
        }

        // ------------------------------------------------------------------
        //                            أوقات
        // ------------------------------------------------------------------

        /// <summary>يحوّل "8:30" إلى دقائق منذ منتصف الليل. يعيد false إذا تعذر التحليل.</summary>
        public static bool ParseTime(string s, out int minutes)
        {
            minutes = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Only the first two colon-separated parts are read, so "8:30:15" gives 510. Hours and
            // minutes are not range-checked, so "25:70" gives 1570.
            string[] p = s.Split(':');
            if (p.Length < 2) return false;
            int h, m;
            if (!int.TryParse(p[0], out h) || !int.TryParse(p[1], out m)) return false;
            minutes = h * 60 + m;
            return true;
        }

        public static string FormatTime(int minutes)
        {
            while (minutes < 0) minutes += 24 * 60;
            minutes %= 24 * 60;
            return string.Format("{0:D2}:{1:D2}", minutes / 60, minutes % 60);
        }

        // ------------------------------------------------------------------
        //                            ملخص للعرض
        // ------------------------------------------------------------------
        public static string Summary(ScheduleConfig cfg)
        {
            var sb = new StringBuilder();
            sb.Append("أيام نشطة: ");
            // The first line joins the active day names with spaces. The morning and evening
            // counts and the slot length follow on the next lines.
            for (int i = 0; i < cfg.DayCount; i++)
                if (cfg.Days[i].Active) sb.Append(cfg.Days[i].Name).Append(" ");
            sb.AppendLine();
            sb.Append("حصص صباحية: ").Append(cfg.MorningCount).Append(" | مسائية: ").AppendLine(cfg.EveningCount.ToString());
            sb.Append("مدة الحصة: ").Append(cfg.SlotMinutes).Append(" دقيقة");
            return sb.ToString();
        }
    }
}

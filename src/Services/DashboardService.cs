/*
 * Keeps a school's per-level curriculum as a LevelCount × SubjectCount grid of entries, stored in
 * the CurriculumEntries table, and defines the row types a dashboard binds to. Load serves the
 * grid from DataCache or reads it from the database, seeding the default curriculum when the table
 * has no rows. Save replaces every stored row and then refreshes the cache with the saved grid.
 * The weekly-total helpers count each parallel subject pair once, by its larger value. The
 * dashboard classes only hold numbers, with display strings built from them on each read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Media;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    /// <summary>
    /// البرنامج الدراسي لكل مستوى: الساعات والمعاملات والاستدراك (مخزنة في قاعدة البيانات).
    /// </summary>
    public static class CurriculumService
    {
        /// <summary>
        /// Clamp an hours/count value between 0 and 20.
        /// </summary>
        private static int ClampCount(int value)
        {
            // Hours and counts are kept in 0..20; for example, 25 becomes 20 and -3 becomes 0.
            if (value < 0) return 0;
            if (value > 20) return 20;
            return value;
        }

        /// <summary>
        /// Clamp a coefficient between 0 and 20.
        /// </summary>
        private static int ClampCoef(int value)
        {
            // Same 0..20 range as ClampCount, kept separate so coefficients can be bounded on
            // their own.
            if (value < 0) return 0;
            if (value > 20) return 20;
            return value;
        }

        /// <summary>
        /// Create an empty curriculum: every cell starts with a fresh entry.
        /// </summary>
        public static CurriculumEntry[,] CreateEmpty()
        {
            // Every cell gets a new entry so later code can write table[l, s].NbCr without a null
            // check.
            var table = new CurriculumEntry[SchoolConstants.LevelCount, SchoolConstants.SubjectCount];

            for (var l = 0; l < SchoolConstants.LevelCount; l++)
            {
                for (var s = 0; s < SchoolConstants.SubjectCount; s++)
                {
                    table[l, s] = new CurriculumEntry();
                }
            }

            return table;
        }

        /// <summary>
        /// Apply the default curriculum presented to a fresh school so teachers don't have to
        /// start from scratch. Cells not listed here stay as they are.
        /// </summary>
        public static void ApplyDefault(CurriculumEntry[,] table)
        {
            // ===== السنة الأولى =====
            SetRow(table, 0, "AR", 5, 1, 0, 3, true);
            // Each call passes course, TD and TP hours, then coefficient and the rattrapage flag.
            // Level indices 0 to 3 must exist in LevelCount, and the target cells must be
            // non-null.
            SetRow(table, 0, "FR", 2, 1, 0, 3, true);
            SetRow(table, 0, "EN", 3, 1, 0, 2, false);
            SetRow(table, 0, "MATH", 4, 1, 0, 4, true);
            SetRow(table, 0, "PHY", 1, 0, 2, 1, false);
            SetRow(table, 0, "SNV", 1, 0, 2, 3, false);
            SetRow(table, 0, "HIST", 1, 0, 0, 1, false);
            SetRow(table, 0, "GEO", 1, 0, 0, 1, false);
            SetRow(table, 0, "ISL", 1, 0, 0, 1, false);
            SetRow(table, 0, "CIV", 1, 0, 0, 1, false);
            SetRow(table, 0, "INFO", 1, 0, 0, 1, false);
            SetRow(table, 0, "ART", 1, 0, 0, 1, false);
            SetRow(table, 0, "SPO", 2, 0, 0, 1, false);

            // ===== السنة الثانية =====
            SetRow(table, 1, "AR", 5, 1, 0, 3, true);
            SetRow(table, 1, "FR", 2, 1, 0, 3, true);
            SetRow(table, 1, "EN", 3, 1, 0, 2, false);
            SetRow(table, 1, "MATH", 4, 1, 0, 4, true);
            SetRow(table, 1, "PHY", 1, 0, 2, 1, false);
            SetRow(table, 1, "SNV", 1, 0, 2, 3, false);
            SetRow(table, 1, "HIST", 1, 0, 0, 1, false);
            SetRow(table, 1, "GEO", 1, 0, 0, 1, false);
            SetRow(table, 1, "ISL", 1, 0, 0, 1, false);
            SetRow(table, 1, "CIV", 1, 0, 0, 1, false);
            SetRow(table, 1, "INFO", 1, 0, 0, 1, false);
            SetRow(table, 1, "ART", 1, 0, 0, 1, false);
            SetRow(table, 1, "SPO", 2, 0, 0, 1, false);

            // ===== السنة الثالثة =====
            SetRow(table, 2, "AR", 4, 1, 0, 3, true);
            SetRow(table, 2, "FR", 2, 1, 0, 3, true);
            SetRow(table, 2, "EN", 3, 1, 0, 2, false);
            SetRow(table, 2, "MATH", 4, 1, 0, 4, true);
            SetRow(table, 2, "PHY", 1, 0, 2, 1, false);
            SetRow(table, 2, "SNV", 1, 0, 2, 3, false);
            SetRow(table, 2, "HIST", 1, 0, 0, 1, false);
            SetRow(table, 2, "GEO", 1, 0, 0, 1, false);
            SetRow(table, 2, "ISL", 1, 0, 0, 1, false);
            SetRow(table, 2, "CIV", 1, 0, 0, 1, false);
            SetRow(table, 2, "INFO", 1, 0, 0, 1, false);
            SetRow(table, 2, "ART", 1, 0, 0, 1, false);
            SetRow(table, 2, "SPO", 2, 0, 0, 1, false);

            // ===== السنة الرابعة =====
            SetRow(table, 3, "AR", 4, 2, 0, 3, true);
            SetRow(table, 3, "FR", 2, 1, 0, 3, true);
            SetRow(table, 3, "EN", 3, 1, 0, 2, false);
            SetRow(table, 3, "MATH", 4, 2, 0, 4, true);
            SetRow(table, 3, "PHY", 1, 0, 2, 1, false);
            SetRow(table, 3, "SNV", 1, 0, 2, 3, false);
            SetRow(table, 3, "HIST", 1, 0, 0, 1, false);
            SetRow(table, 3, "GEO", 1, 0, 0, 1, false);
            SetRow(table, 3, "ISL", 1, 0, 0, 1, false);
            SetRow(table, 3, "CIV", 1, 0, 0, 1, false);
            SetRow(table, 3, "INFO", 1, 0, 0, 1, false);
            SetRow(table, 3, "ART", 1, 0, 0, 1, false);
            SetRow(table, 3, "SPO", 2, 0, 0, 1, false);
        }

        /// <summary>
        /// Seed the default curriculum on first run only — an existing table is never overwritten.
        /// </summary>
        public static void SeedOfficialIfEmpty()
        {
            // A null scalar counts as zero rows, so an empty or unreadable count seeds.
            var existing = Convert.ToInt32(AccessDb.Scalar("SELECT COUNT(*) FROM CurriculumEntries") ?? 0);
            if (existing > 0) return;

            // The grid is built in full first, so Save writes every cell, including those the
            // default leaves untouched.
            var table = CreateEmpty();
            ApplyDefault(table);
            Save(table);
        }

        private static void SetRow(CurriculumEntry[,] table, int level, string code,
            int cr, int td, int tp, int coef, bool rat)
        {
            // An unknown subject code gives a negative index, and that row is skipped silently
            // instead of throwing.
            var s = SchoolConstants.SubjectIndexByCode(code);
            if (s < 0) return;

            // The cell is changed in place, so it must already hold an entry, as CreateEmpty
            // guarantees.
            var entry = table[level, s];
            entry.NbCr = ClampCount(cr);
            entry.NbTd = ClampCount(td);
            entry.NbTp = ClampCount(tp);
            entry.Coef = ClampCoef(coef);
            entry.HasRattrapage = rat;
        }

        /// <summary>
        /// Load the curriculum table. Cached — see DataCache.
        /// </summary>
        public static CurriculumEntry[,] Load()
        {
            // On a cache hit the database is not touched, so changes made outside Save are not
            // seen until the cache is reset.
            if (DataCache.TryGetCurriculum(out var cached))
                return cached;
            var freshTable = LoadUncached();
            DataCache.SetCurriculum(freshTable);
            return freshTable;
        }

        /// <summary>
        /// The real DB read, bypassing the cache.
        /// </summary>
        internal static CurriculumEntry[,] LoadUncached()
        {
            var table = CreateEmpty();
            var dt = AccessDb.Query("SELECT LevelIndex, SubjectIndex, NbCr, NbTd, NbTp, Coef, HasRattrapage FROM CurriculumEntries");

            // LoadUncached seeds here as well as in SeedOfficialIfEmpty, so whichever path runs
            // first on an empty table stores the defaults.
            if (dt.Rows.Count == 0)
            {
                // No row yet for any cell → apply the default curriculum and persist it.
                ApplyDefault(table);
                // Save also puts this grid in the cache, so Load's following SetCurriculum stores
                // the same grid again.
                Save(table);
                return table;
            }

            foreach (DataRow row in dt.Rows)
            {
                var l = Convert.ToInt32(row["LevelIndex"]);
                var s = Convert.ToInt32(row["SubjectIndex"]);

                // Rows whose indices fall outside the grid are skipped, and any cell with no row
                // keeps its fresh default entry.
                if (l < 0 || l >= SchoolConstants.LevelCount || s < 0 || s >= SchoolConstants.SubjectCount) continue;

                // If two rows target the same cell, the later one read wins.
                var entry = table[l, s];
                // Stored values are clamped on the way in, so out-of-range numbers in the database
                // never reach callers.
                entry.NbCr = ClampCount(Convert.ToInt32(row["NbCr"]));
                entry.NbTd = ClampCount(Convert.ToInt32(row["NbTd"]));
                entry.NbTp = ClampCount(Convert.ToInt32(row["NbTp"]));
                entry.Coef = ClampCoef(Convert.ToInt32(row["Coef"]));
                // Any nonzero stored value reads as true.
                entry.HasRattrapage = Convert.ToInt32(row["HasRattrapage"]) != 0;
            }

            return table;
        }

        public static void Save(CurriculumEntry[,] table)
        {
            AccessDb.RunInTransaction((conn, tx) =>
            {
                // The whole table is cleared and rewritten, so Save must get a complete grid: any
                // cell it does not hold is lost.
                AccessDb.Execute(conn, tx, "DELETE FROM CurriculumEntries");

                for (var l = 0; l < SchoolConstants.LevelCount; l++)
                {
                    for (var s = 0; s < SchoolConstants.SubjectCount; s++)
                    {
                        var entry = table[l, s];
                        // A null cell is stored as a fresh entry's values, but the cell in the
                        // caller's grid stays null.
                        if (entry == null) entry = new CurriculumEntry();

                        // The placeholders are positional, so the order of the P arguments must
                        // match the column list; their names do not bind.
                        AccessDb.Execute(conn, tx,
                            "INSERT INTO CurriculumEntries (LevelIndex, SubjectIndex, NbCr, NbTd, NbTp, Coef, HasRattrapage) VALUES (?, ?, ?, ?, ?, ?, ?)",
                            AccessDb.P("@l", l), AccessDb.P("@s", s),
                            AccessDb.P("@cr", entry.NbCr), AccessDb.P("@td", entry.NbTd), AccessDb.P("@tp", entry.NbTp),
                            AccessDb.P("@c", entry.Coef), AccessDb.P("@r", entry.HasRattrapage ? 1 : 0));
                    }
                }
            });
            // Notification and the cache update run only after the transaction call returns, and
            // the cache is given the caller's own grid.
            AccessDb.NotifyDataChanged();
            DataCache.SetCurriculum(table);
        }

        /// <summary>
        /// Weekly total for a level. Parallel groups count only once — the MAX of their hours,
        /// not the sum: TD of AR vs MATH, TD of FR vs EN, TP of PHY vs SNV.
        /// </summary>
        public static int LevelWeeklyTotal(CurriculumEntry[,] table, int level)
        {
            // An unknown level or a missing grid gives 0 instead of throwing.
            if (table == null || level < 0 || level >= SchoolConstants.LevelCount) return 0;

            // First pass: all non-parallel subjects count fully.
            var arIdx = SubjectIndex("AR");
            var frIdx = SubjectIndex("FR");
            var enIdx = SubjectIndex("EN");
            var mathIdx = SubjectIndex("MATH");
            var phyIdx = SubjectIndex("PHY");
            var snvIdx = SubjectIndex("SNV");

            // Worked example: with the level-0 defaults and every other cell at zero, course hours
            // add up to 24. Non-parallel TD and TP add 0, and the pairs add max(1,1) + max(1,1) +
            // max(2,2) = 4, for 28.
            var total = 0;
            for (var s = 0; s < SchoolConstants.SubjectCount; s++)
            {
                var entry = table[level, s];
                if (entry == null) continue;

                // Course hours count for every subject, paired or not.
                total += entry.NbCr;

                // Parallel subjects handled separately below — don't add their hours here
                if (s == arIdx || s == mathIdx || s == frIdx || s == enIdx) continue;

                // For PHY and SNV, TD still counts in full here; only their TP goes through the
                // pair below.
                total += entry.NbTd;
                // Any TP hours of AR, MATH, FR or EN are not added anywhere in this total.
                if (s != phyIdx && s != snvIdx)
                    total += entry.NbTp;
            }

            // Parallel pairs: MAX only
            total += Math.Max(TdOf(table, level, arIdx), TdOf(table, level, mathIdx));
            total += Math.Max(TdOf(table, level, frIdx), TdOf(table, level, enIdx));
            total += Math.Max(TpOf(table, level, phyIdx), TpOf(table, level, snvIdx));

            return total;
        }

        /// <summary>
        /// Rows flagged for rattrapage in a level — reported as an extra line beside the
        /// weekly total, never added to it.
        /// </summary>
        public static int LevelRattrapageCount(CurriculumEntry[,] table, int level)
        {
            if (table == null || level < 0 || level >= SchoolConstants.LevelCount) return 0;
            // With the default curriculum every level has AR, FR and MATH flagged, so this gives
            // 3.
            var n = 0;
            for (var s = 0; s < SchoolConstants.SubjectCount; s++)
            {
                if (table[level, s] != null && table[level, s].HasRattrapage) n++;
            }
            return n;
        }

        public static string LevelWeeklyTotalText(CurriculumEntry[,] table, int level)
        {
            // Both helpers return 0 for a bad level, so the text then shows a zero total and no
            // rattrapage segment.
            var total = LevelWeeklyTotal(table, level);
            var ratt = LevelRattrapageCount(table, level);
            var text = $"المجموع الأسبوعي: {total} ساعة";
            // The rattrapage segment is appended only when at least one row is flagged.
            if (ratt > 0)
                text += $"  +  {ratt} حصة استدراك";
            return text;
        }

        private static int SubjectIndex(string code)
        {
            return SchoolConstants.SubjectIndexByCode(code);
        }

        private static int TdOf(CurriculumEntry[,] table, int level, int subject)
        {
            // A negative index stands for an unknown subject code and counts as 0 hours. The level
            // is not checked here, so callers must validate it first.
            if (subject < 0 || table[level, subject] == null) return 0;
            return table[level, subject].NbTd;
        }

        private static int TpOf(CurriculumEntry[,] table, int level, int subject)
        {
            // Same guards as TdOf, reading TP hours instead.
            if (subject < 0 || table[level, subject] == null) return 0;
            return table[level, subject].NbTp;
        }

        public static string LevelSummary(CurriculumEntry[,] table, int level)
        {
            var builder = new System.Text.StringBuilder();
            // Neither level nor table is checked here, so a bad level or a null grid throws
            // instead of giving an empty summary.
            builder.AppendLine(SchoolConstants.LevelNames[level]);

            for (var s = 0; s < SchoolConstants.SubjectCount; s++)
            {
                var entry = table[level, s];
                // Every cell must be non-null, as grids from CreateEmpty or Load are, or this
                // dereference throws.
                if (!entry.IsActive) continue;
                builder.Append("  • ").Append(SchoolConstants.SubjectNames[s]).Append(": ").AppendLine(entry.SummaryText());
            }

            // The summary ends with the same total line the editor shows, so both use one
            // calculation.
            builder.AppendLine(LevelWeeklyTotalText(table, level));
            return builder.ToString();
        }
    }

    /// <summary>
    /// One aggregate dashboard view: headline counts, averages, the teachers with the most and
    /// fewest hours, and ranked rows for each category.
    /// </summary>
    public sealed class DashboardSnapshot
    {
        public int TeacherCount { get; set; }
        public int GroupCount { get; set; }
        public int RoomCount { get; set; }
        public int ProgrammedLessons { get; set; }
        public int SubjectCount { get; set; }
        public double AvgTeacherHours { get; set; }
        public double AvgGroupHours { get; set; }
        public double AvgRoomOccupancy { get; set; }
        public int MaxTeacherHours { get; set; }
        /// <summary>
        /// The dash stays when no teacher is found, so bound labels never show an empty name.
        /// </summary>
        public string MaxTeacherName { get; set; } = "—";
        public int MinTeacherHours { get; set; }
        public string MinTeacherName { get; set; } = "—";
        public bool HasTimetable { get; set; }

        /// <summary>
        /// Lists start empty, not null, so bindings can enumerate them before any data is filled
        /// in.
        /// </summary>
        public List<TeacherStatRow> Teachers { get; set; } = new List<TeacherStatRow>();
        public List<GroupStatRow> Groups { get; set; } = new List<GroupStatRow>();
        public List<RoomStatRow> Rooms { get; set; } = new List<RoomStatRow>();
        public List<SubjectStatRow> Subjects { get; set; } = new List<SubjectStatRow>();
    }

    public sealed class TeacherStatRow
    {
        public int Rank { get; set; }
        public string Name { get; set; }
        public int Hours { get; set; }
        public int Lessons { get; set; }
        public int SubjectCount { get; set; }
        public int GroupCount { get; set; }
        /// <summary>
        /// Display strings are rebuilt from the numbers on every read, so they follow changes to
        /// Hours and the other counts.
        /// </summary>
        public string HoursText => Hours + " سا";
        public string LessonsText => Lessons + " حصة";
        public string SubjectsText => SubjectCount + " مادة";
        public string GroupsText => GroupCount + " قسم";
    }

    public sealed class GroupStatRow
    {
        public int Rank { get; set; }
        public string Code { get; set; }
        public int Hours { get; set; }
        public int Lessons { get; set; }
        public int SubjectCount { get; set; }
        public int TeacherCount { get; set; }
        public string HoursText => Hours + " سا";
        public string LessonsText => Lessons + " حصة";
        public string SubjectsText => SubjectCount + " مادة";
        public string TeachersText => TeacherCount + " أستاذ(ة)";
    }

    /// <summary>
    /// Occupancy is a percentage value; the text adds the sign itself.
    /// </summary>
    public sealed class RoomStatRow
    {
        public int Rank { get; set; }
        public string Name { get; set; }
        public int Hours { get; set; }
        public int Lessons { get; set; }
        public double Occupancy { get; set; }
        public string HoursText => Hours + " سا";
        public string LessonsText => Lessons + " حصة";
        /// <summary>
        /// The "0" format drops decimals, so 67.4 shows as "67%".
        /// </summary>
        public string OccupancyText => Occupancy.ToString("0") + "%";
    }

    public sealed class SubjectStatRow
    {
        public int Rank { get; set; }
        public string Name { get; set; }
        public int Hours { get; set; }
        public int Lessons { get; set; }
        /// <summary>
        /// A WPF brush, so each subject row can carry its own color into the dashboard.
        /// </summary>
        public Brush ColorBrush { get; set; }
        public string HoursText => Hours + " سا";
        public string LessonsText => Lessons + " حصة";
    }
}

/*
 * Stores a preferred day and hour name per subject index for make-up sessions and finds which
 * subjects need one. Save replaces the whole table with the valid entries. Load reads them back in
 * subject order, dropping indices outside 0 to SchoolConstants.SubjectCount - 1, and LoadBySubject
 * reduces that list to one entry per subject. SubjectsWithRattrapage scans a curriculum grid of
 * four group rows by subject columns.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    /// <summary>Preferred day and hour names for a subject's make-up sessions.</summary>
    public sealed class RattrapagePreferredSlot
    {
        /// <summary>
        /// Valid range is 0 to MaxSubjects - 1; Load and Save drop entries outside it.
        /// </summary>
        public int SubjectIndex { get; set; }
        /// <summary>
        /// Save drops an entry whose day or hour name is empty after trimming.
        /// </summary>
        public string DayName { get; set; } = "";
        public string HourName { get; set; } = "";
    }

    public static class RattrapageSlotsService
    {
        /// <summary>
        /// Bounds every subject index accepted here and the subject columns scanned by
        /// SubjectsWithRattrapage.
        /// </summary>
        private const int MaxSubjects = SchoolConstants.SubjectCount;

        public static List<RattrapagePreferredSlot> Load()
        {
            EnsureTable();
            var list = new List<RattrapagePreferredSlot>();
            var dt = AccessDb.Query(
                "SELECT SubjectIndex, DayName, HourName FROM RattrapagePreferredSlots ORDER BY SubjectIndex");
            foreach (System.Data.DataRow r in dt.Rows)
            {
                // Rows whose index lies outside the subject range are skipped instead of failing
                // the load.
                var s = Convert.ToInt32(r["SubjectIndex"]);
                if (s < 0 || s >= MaxSubjects)
                    continue;
                list.Add(new RattrapagePreferredSlot
                {
                    SubjectIndex = s,
                    DayName = (Convert.ToString(r["DayName"]) ?? "").Trim(),
                    HourName = (Convert.ToString(r["HourName"]) ?? "").Trim()
                });
            }
            return list;
        }

        public static void Save(IEnumerable<RattrapagePreferredSlot> slots)
        {
            EnsureTable();
            // All rows are deleted first, so a subject missing from slots loses its preference,
            // and null slots empties the table.
            AccessDb.Execute("DELETE FROM RattrapagePreferredSlots");
            foreach (var s in slots ?? Enumerable.Empty<RattrapagePreferredSlot>())
            {
                if (s == null || s.SubjectIndex < 0 || s.SubjectIndex >= MaxSubjects)
                    continue;
                var day = (s.DayName ?? "").Trim();
                var hour = (s.HourName ?? "").Trim();
                // A slot needs both a day and an hour; an incomplete one is not stored, which also
                // clears that subject.
                if (day.Length == 0 || hour.Length == 0)
                    continue;
                AccessDb.Execute(
                    "INSERT INTO RattrapagePreferredSlots (SubjectIndex, DayName, HourName) VALUES (?, ?, ?)",
                    AccessDb.P("@s", s.SubjectIndex),
                    AccessDb.P("@d", day),
                    AccessDb.P("@h", hour));
            }
        }

        public static Dictionary<int, RattrapagePreferredSlot> LoadBySubject()
        {
            // Save does not merge duplicates, so several rows may share a subject; only the first
            // one Load returns for each index is kept, and the query fixes no order among rows
            // with the same index.
            return Load()
                .GroupBy(s => s.SubjectIndex)
                .ToDictionary(g => g.Key, g => g.First());
        }

        /// <summary>Subject columns where at least one group entry has a make-up session.</summary>
        public static List<int> SubjectsWithRattrapage(CurriculumEntry[,] curriculum)
        {
            var result = new List<int>();
            if (curriculum == null)
                return result;
            // Expects curriculum to have at least 4 rows and MaxSubjects columns, otherwise
            // indexing throws IndexOutOfRangeException. Each subject is added once, in ascending
            // order, because the group loop breaks at the first match.
            for (var s = 0; s < MaxSubjects; s++)
            {
                for (var g = 0; g < 4; g++)
                {
                    var e = curriculum[g, s];
                    if (e != null && e.HasRattrapage)
                    {
                        result.Add(s);
                        break;
                    }
                }
            }
            return result;
        }

        private static void EnsureTable()
        {
            var conn = AccessDb.OpenForSchema();
            if (AccessDb.TableExists(conn, "RattrapagePreferredSlots"))
                return;
            using (var cmd = AccessDb.NewCommand(
                "CREATE TABLE RattrapagePreferredSlots (SubjectIndex INTEGER, DayName TEXT(50), HourName TEXT(50))",
                conn))
                cmd.ExecuteNonQuery();
        }
    }
}

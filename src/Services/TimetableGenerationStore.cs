/*
 * Persists alternative timetable generations in two SQLite tables: Generations holds one scoring
 * row per saved generation with an IsActive flag, and GenerationCells holds that generation's
 * cells keyed by GenIndex. SaveBatch rewrites both tables from scratch, while the Load methods
 * read them back into TimetableGenerationInfo objects. When no row is flagged active, the loaders
 * mark the lowest index as active. SetActive, Delete and Adopt change which generation is active
 * and hand its cells to TimetableService.Save, so the working timetable follows the active
 * generation. UpdateActiveCells writes edited cells back into whichever generation is currently
 * active.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    /// <summary>
    /// In-memory form of one generation, used both for summaries without cells and for fully loaded
    /// generations with cells.
    /// </summary>
    public sealed class TimetableGenerationInfo
    {
        /// <summary>
        /// One-based position of the generation, stored as GenIndex; Delete and Adopt renumber it
        /// from 1.
        /// </summary>
        public int Index { get; set; }
        /// <summary>
        /// Display label built from Index, so generation 3 gets the fixed prefix followed by 3.
        /// </summary>
        public string Label => $"توليد {Index}";
        public double SoftConflictsWeight { get; set; }
        public int SoftBrokenCount { get; set; }
        public double SoftSatisfiedPercent { get; set; }
        public double HardSatisfiedPercent { get; set; }
        /// <summary>
        /// Only one generation should end up active; loaders fall back to the first one when none
        /// is flagged.
        /// </summary>
        public bool IsActive { get; set; }
        public List<TimetableCell> Cells { get; set; } = new List<TimetableCell>();
        public string ResultDirectory { get; set; } = string.Empty;
    }

    public static class TimetableGenerationStore
    {
        public static void ClearAll()
        {
            // Cells are deleted before their generation rows, in one transaction, so no cell row
            // is left pointing at a removed GenIndex.
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM GenerationCells");
                AccessDb.Execute(conn, tx, "DELETE FROM Generations");
            });
        }

        public static void SaveBatch(IList<TimetableGenerationInfo> generations, int activeIndex)
        {
            // The tables are cleared in their own RunInTransaction call, separate from the inserts
            // below, so a null or empty batch still leaves both tables empty.
            ClearAll();
            if (generations == null || generations.Count == 0) return;

            AccessDb.RunInTransaction((conn, tx) =>
            {
                // Rows are written in ascending Index order regardless of list order.
                foreach (var g in generations.OrderBy(x => x.Index))
                {
                    // Generations with no cells are skipped entirely. If activeIndex names a
                    // skipped one, no row is flagged, and the loaders then treat the lowest index
                    // as active.
                    if (g == null || g.Cells == null || g.Cells.Count == 0) continue;
                    // IsActive is stored as 1 or 0 by comparing with activeIndex rather than
                    // trusting each object's own IsActive flag.
                    AccessDb.Execute(conn, tx,
                        @"INSERT INTO Generations (GenIndex, ResultDirectory, SoftConflictsWeight, SoftBrokenCount, SoftSatisfiedPercent, HardSatisfiedPercent, IsActive)
                          VALUES (?, ?, ?, ?, ?, ?, ?)",
                        AccessDb.P("@i", g.Index),
                        AccessDb.P("@d", g.ResultDirectory ?? ""),
                        AccessDb.P("@sw", g.SoftConflictsWeight),
                        AccessDb.P("@sb", g.SoftBrokenCount),
                        AccessDb.P("@sp", g.SoftSatisfiedPercent),
                        AccessDb.P("@hp", g.HardSatisfiedPercent),
                        AccessDb.P("@a", g.Index == activeIndex ? 1 : 0));

                    ReferentialIntegrity.RefreshLinkedNames(g.Cells);
                    foreach (var c in g.Cells)
                        InsertCell(conn, tx, g.Index, c);
                }
            });
        }

        /// <summary>
        /// Replaces the cells of the active generation only; its metrics row is left unchanged.
        /// </summary>
        public static void UpdateActiveCells(IList<TimetableCell> cells)
        {
            if (cells == null) return;
            int activeIndex;
            try
            {
                // Finds the flagged generation first. If none is flagged, MIN(GenIndex) mirrors
                // the loaders' rule of treating the lowest index as active.
                var idx = AccessDb.Scalar("SELECT GenIndex FROM Generations WHERE IsActive<>0");
                if (idx == null || idx == DBNull.Value)
                    idx = AccessDb.Scalar("SELECT MIN(GenIndex) FROM Generations");
                // With no generations stored there is nowhere to write, so the edit is dropped.
                if (idx == null || idx == DBNull.Value) return;
                activeIndex = Convert.ToInt32(idx);
            }
            catch { return; }

            // Null cells are filtered out here, so only real cells are refreshed and inserted.
            var list = cells.Where(c => c != null).ToList();
            ReferentialIntegrity.RefreshLinkedNames(list);
            AccessDb.RunInTransaction((conn, tx) =>
            {
                // Delete-then-insert in one transaction replaces the generation's cell set as a
                // whole.
                AccessDb.Execute(conn, tx, "DELETE FROM GenerationCells WHERE GenIndex=?", AccessDb.P("@g", activeIndex));
                foreach (var c in list)
                    InsertCell(conn, tx, activeIndex, c);
            });
        }

        private static void InsertCell(System.Data.SQLite.SQLiteConnection conn, System.Data.SQLite.SQLiteTransaction tx, int genIndex, TimetableCell cell)
        {
            // A null cell still produces a row, filled from a default TimetableCell with text
            // fields stored as empty strings.
            var c = cell ?? new TimetableCell();
            AccessDb.Execute(conn, tx,
                @"INSERT INTO GenerationCells (GenIndex, Kind, EntityName, DayName, HourName, Subject, Teacher, Room, Students, ActivityId, TeacherId, SubjectId, SubjectComponent, RoomId, EntityTeacherId, EntityRoomId)
                  VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                AccessDb.P("@gi", genIndex),
                AccessDb.P("@k", (int)c.Kind),
                AccessDb.P("@n", c.Name ?? ""),
                AccessDb.P("@d", c.DayName ?? ""),
                AccessDb.P("@h", c.HourName ?? ""),
                AccessDb.P("@s", c.Subject ?? ""),
                AccessDb.P("@t", c.Teacher ?? ""),
                AccessDb.P("@r", c.Room ?? ""),
                AccessDb.P("@st", c.Students ?? ""),
                AccessDb.P("@a", c.ActivityId ?? ""),
                AccessDb.P("@tid", c.TeacherId),
                AccessDb.P("@sid", c.SubjectId),
                AccessDb.P("@sc", (int)c.SubjectComponent),
                AccessDb.P("@rid", c.RoomId),
                AccessDb.P("@et", c.EntityTeacherId),
                AccessDb.P("@er", c.EntityRoomId));
        }

        /// <summary>
        /// True when either the TimetableCells table or GenerationCells holds at least one row.
        /// </summary>
        public static bool HasSavedGeneratedTimetables()
        {
            return TableHasRows("TimetableCells") || TableHasRows("GenerationCells");
        }

        private static bool TableHasRows(string table)
        {
            // Any exception, such as a missing table, counts as no rows.
            try
            {
                // The table name is concatenated into the SQL, so this is only called with the
                // fixed names above.
                var v = AccessDb.Scalar("SELECT COUNT(*) FROM " + table);
                if (v == null || v == DBNull.Value) return false;
                return Convert.ToInt64(v) > 0;
            }
            catch { return false; }
        }

        public static List<TimetableGenerationInfo> LoadSummaries()
        {
            var list = new List<TimetableGenerationInfo>();
            try
            {
                // Reads metrics only, without cells; the ORDER BY makes list[0] the lowest
                // GenIndex for the fallback below.
                var dt = AccessDb.Query("SELECT GenIndex, ResultDirectory, SoftConflictsWeight, SoftBrokenCount, SoftSatisfiedPercent, HardSatisfiedPercent, IsActive FROM Generations ORDER BY GenIndex");
                foreach (System.Data.DataRow r in dt.Rows)
                {
                    list.Add(new TimetableGenerationInfo
                    {
                        Index = Convert.ToInt32(r["GenIndex"]),
                        ResultDirectory = Convert.ToString(r["ResultDirectory"]) ?? string.Empty,
                        SoftConflictsWeight = Convert.ToDouble(r["SoftConflictsWeight"]),
                        SoftBrokenCount = Convert.ToInt32(r["SoftBrokenCount"]),
                        SoftSatisfiedPercent = Convert.ToDouble(r["SoftSatisfiedPercent"]),
                        HardSatisfiedPercent = Convert.ToDouble(r["HardSatisfiedPercent"]),
                        IsActive = Convert.ToInt32(r["IsActive"]) != 0
                    });
                }

                // If nothing is flagged, the lowest index is treated as active, matching
                // UpdateActiveCells.
                if (list.Count > 0 && !list.Any(g => g.IsActive))
                    list[0].IsActive = true;
            }
            catch
            {
                list.Clear();
            }

            return list;
        }

        public static List<TimetableCell> LoadGenerationCells(int genIndex) => LoadCells(genIndex);

        /// <summary>
        /// Returns only generations that have cells, each with its cells attached.
        /// </summary>
        public static List<TimetableGenerationInfo> LoadAll()
        {
            var list = new List<TimetableGenerationInfo>();
            try
            {
                foreach (var g in LoadSummaries())
                {
                    var cells = LoadCells(g.Index);
                    // Generations without stored cells are left out, so callers such as Delete
                    // count only non-empty ones.
                    if (cells.Count == 0) continue;
                    g.Cells = cells;
                    list.Add(g);
                }

                // Re-applied after filtering, because the flagged generation may have been dropped
                // for having no cells.
                if (list.Count > 0 && !list.Any(g => g.IsActive))
                    list[0].IsActive = true;
            }
            catch
            {
                list.Clear();
            }

            return list;
        }

        /// <summary>
        /// A generation with no cells is ignored, so neither the working timetable nor the flags
        /// change.
        /// </summary>
        public static void SetActive(int index)
        {
            var cells = LoadCells(index);
            if (cells.Count == 0) return;

            // The chosen cells go to TimetableService.Save before the flags are updated.
            TimetableService.Save(cells);
            AccessDb.RunInTransaction((conn, tx) =>
            {
                // Clearing every flag before setting one leaves only rows with that GenIndex
                // flagged.
                AccessDb.Execute(conn, tx, "UPDATE Generations SET IsActive=0");
                AccessDb.Execute(conn, tx, "UPDATE Generations SET IsActive=1 WHERE GenIndex=?", AccessDb.P("@i", index));
            });
        }

        /// <summary>
        /// Removes one generation and renumbers the rest from 1. It returns false with a message
        /// when only one generation remains or the index is unknown.
        /// </summary>
        public static bool Delete(int index, out string message)
        {
            message = string.Empty;
            var all = LoadAll();
            // LoadAll ignores empty generations, so this blocks deleting the last generation that
            // has cells.
            if (all.Count <= 1)
            {
                message = "لا يمكن حذف التوليد الوحيد المتبقي.";
                return false;
            }

            var target = all.FirstOrDefault(g => g.Index == index);
            if (target == null)
            {
                message = "التوليد غير موجود.";
                return false;
            }

            bool wasActive = target.IsActive;
            var remaining = all.Where(g => g.Index != index).ToList();

            TimetableGenerationInfo newActive;
            // If the deleted generation was active, the replacement is the one with the lowest
            // SoftConflictsWeight, ties broken by the lower SoftBrokenCount. Otherwise the current
            // active one is kept.
            if (wasActive)
            {
                newActive = remaining
                    .OrderBy(g => g.SoftConflictsWeight)
                    .ThenBy(g => g.SoftBrokenCount)
                    .First();
            }
            else
            {
                newActive = remaining.FirstOrDefault(g => g.IsActive) ?? remaining[0];
            }

            // Example: generations 1, 2 and 3, with 2 active, and 2 is deleted. If generation 3
            // has weight 4.0 and generation 1 has weight 5.0, then 3 becomes active. Renumbering
            // maps 1 to 1 and 3 to 2, so newActiveIndex ends as 2.
            var reindexed = new List<TimetableGenerationInfo>();
            int newActiveIndex = 1;
            for (int i = 0; i < remaining.Count; i++)
            {
                var src = remaining[i];
                int ni = i + 1;
                if (ReferenceEquals(src, newActive) ||
                    (src.Index == newActive.Index && src.Cells.Count == newActive.Cells.Count))
                    newActiveIndex = ni;

                // New objects are built so the loaded ones keep their old indices for the
                // newActive match above; the cell lists are shared, not copied.
                reindexed.Add(new TimetableGenerationInfo
                {
                    Index = ni,
                    Cells = src.Cells,
                    ResultDirectory = src.ResultDirectory,
                    SoftConflictsWeight = src.SoftConflictsWeight,
                    SoftBrokenCount = src.SoftBrokenCount,
                    SoftSatisfiedPercent = src.SoftSatisfiedPercent,
                    HardSatisfiedPercent = src.HardSatisfiedPercent,
                    IsActive = false
                });
            }

            foreach (var g in reindexed)
                g.IsActive = g.Index == newActiveIndex;

            // SaveBatch rewrites both tables with the new numbering, then the new active cells are
            // saved as the working timetable.
            SaveBatch(reindexed, newActiveIndex);
            TimetableService.Save(reindexed.First(g => g.IsActive).Cells);
            return true;
        }

        /// <summary>
        /// Keeps only the chosen generation. It is stored as index 1, marked active, and its cells
        /// become the working timetable; all other generations are removed.
        /// </summary>
        public static bool Adopt(int index, out string message)
        {
            message = string.Empty;
            var g = LoadAll().FirstOrDefault(x => x.Index == index);
            if (g == null)
            {
                message = "التوليد غير موجود.";
                return false;
            }

            var adopted = new TimetableGenerationInfo
            {
                Index = 1,
                Cells = g.Cells,
                ResultDirectory = g.ResultDirectory,
                SoftConflictsWeight = g.SoftConflictsWeight,
                SoftBrokenCount = g.SoftBrokenCount,
                SoftSatisfiedPercent = g.SoftSatisfiedPercent,
                HardSatisfiedPercent = g.HardSatisfiedPercent,
                IsActive = true
            };

            SaveBatch(new[] { adopted }, 1);
            TimetableService.Save(adopted.Cells);
            return true;
        }

        /// <summary>
        /// Rewrites only the Generations rows inside one transaction, leaving GenerationCells
        /// untouched.
        /// </summary>
        private static void RewriteMeta(IList<TimetableGenerationInfo> gens, int activeIndex)
        {
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM Generations");
                foreach (var g in gens)
                {
                    AccessDb.Execute(conn, tx,
                        @"INSERT INTO Generations (GenIndex, ResultDirectory, SoftConflictsWeight, SoftBrokenCount, SoftSatisfiedPercent, HardSatisfiedPercent, IsActive)
                          VALUES (?, ?, ?, ?, ?, ?, ?)",
                        AccessDb.P("@i", g.Index),
                        AccessDb.P("@d", g.ResultDirectory ?? ""),
                        AccessDb.P("@sw", g.SoftConflictsWeight),
                        AccessDb.P("@sb", g.SoftBrokenCount),
                        AccessDb.P("@sp", g.SoftSatisfiedPercent),
                        AccessDb.P("@hp", g.HardSatisfiedPercent),
                        AccessDb.P("@a", g.Index == activeIndex ? 1 : 0));
                }
            });
        }

        private static List<TimetableCell> LoadCells(int genIndex)
        {
            var list = new List<TimetableCell>();
            DataTable dt;
            // The full query reads the id and component columns as well as the text columns.
            try
            {
                dt = AccessDb.Query(
                    "SELECT Kind, EntityName, DayName, HourName, Subject, Teacher, Room, Students, ActivityId, TeacherId, SubjectId, SubjectComponent, RoomId, EntityTeacherId, EntityRoomId FROM GenerationCells WHERE GenIndex=?",
                    AccessDb.P("@g", genIndex));
            }
            catch
            {
                dt = AccessDb.Query(
                    "SELECT Kind, EntityName, DayName, HourName, Subject, Teacher, Room, Students, ActivityId FROM GenerationCells WHERE GenIndex=?",
                    AccessDb.P("@g", genIndex));
            }

            foreach (DataRow r in dt.Rows)
            {
                var cell = new TimetableCell
                {
                    Kind = (TimetableKind)Convert.ToInt32(r["Kind"]),
                    Name = Convert.ToString(r["EntityName"]) ?? string.Empty,
                    DayName = Convert.ToString(r["DayName"]) ?? string.Empty,
                    HourName = Convert.ToString(r["HourName"]) ?? string.Empty,
                    Subject = Convert.ToString(r["Subject"]) ?? string.Empty,
                    Teacher = Convert.ToString(r["Teacher"]) ?? string.Empty,
                    Room = Convert.ToString(r["Room"]) ?? string.Empty,
                    Students = Convert.ToString(r["Students"]) ?? string.Empty,
                    ActivityId = Convert.ToString(r["ActivityId"]) ?? string.Empty
                };
                // Columns.Contains guards every read of columns the retried query does not return.
                // DBNull values are also skipped, leaving the default.
                if (dt.Columns.Contains("TeacherId") && r["TeacherId"] != DBNull.Value) cell.TeacherId = Convert.ToInt32(r["TeacherId"]);
                if (dt.Columns.Contains("SubjectId") && r["SubjectId"] != DBNull.Value) cell.SubjectId = Convert.ToInt32(r["SubjectId"]);
                if (dt.Columns.Contains("SubjectComponent") && r["SubjectComponent"] != DBNull.Value) cell.SubjectComponent = (SubjectComponent)Convert.ToInt32(r["SubjectComponent"]);
                if (dt.Columns.Contains("RoomId") && r["RoomId"] != DBNull.Value) cell.RoomId = Convert.ToInt32(r["RoomId"]);
                if (dt.Columns.Contains("EntityTeacherId") && r["EntityTeacherId"] != DBNull.Value) cell.EntityTeacherId = Convert.ToInt32(r["EntityTeacherId"]);
                if (dt.Columns.Contains("EntityRoomId") && r["EntityRoomId"] != DBNull.Value) cell.EntityRoomId = Convert.ToInt32(r["EntityRoomId"]);
                list.Add(cell);
            }
            // Loaded cells pass through RefreshLinkedNames, as SaveBatch and UpdateActiveCells do
            // before writing.
            ReferentialIntegrity.RefreshLinkedNames(list);
            return list;
        }
    }
}

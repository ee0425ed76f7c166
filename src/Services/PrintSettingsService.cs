/*
 * Stores and caches one row of print options: which details appear in teacher and group timetables
 * and whether days run as rows or columns. Load reads through DataCache. LoadUncached falls back
 * to a query without TableLayout when the first query fails, and the layout then defaults to
 * DaysAsRows. Save rewrites row Id=1 and refreshes the cache.
 */
using System;
using System.Data.SQLite;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    public static class PrintSettingsService
    {
        public static PrintContentSettings Load()
        {
            PrintContentSettings cached;
            if (DataCache.TryGetPrint(out cached))
                return cached;
            var s = LoadUncached();
            DataCache.SetPrint(s);
            return s;
        }

        /// <summary>
        /// Gives DaysAsRows when Load returns no settings object.
        /// </summary>
        public static PrintTableLayout CurrentTableLayout()
        {
            var s = Load();
            return s != null ? s.TableLayout : PrintTableLayout.DaysAsRows;
        }

        internal static PrintContentSettings LoadUncached()
        {
            System.Data.DataTable t;
            // If the query that includes TableLayout throws for any reason, the same query without
            // that column is tried; the column check below then supplies the default layout.
            try
            {
                t = AccessDb.Query(
                    "SELECT TeacherShowSubject, TeacherShowRoom, GroupShowTeacher, GroupShowRoom, TableLayout FROM PrintSettings WHERE Id=1");
            }
            catch
            {
                t = AccessDb.Query(
                    "SELECT TeacherShowSubject, TeacherShowRoom, GroupShowTeacher, GroupShowRoom FROM PrintSettings WHERE Id=1");
            }
            // With no Id=1 row, the defaults of a new PrintContentSettings are returned.
            if (t.Rows.Count == 0)
                return new PrintContentSettings();
            var r = t.Rows[0];
            // Defaults for null or non-numeric columns: the subject is hidden on teacher tables,
            // while the room on teacher tables and the teacher and room on group tables are shown.
            return new PrintContentSettings
            {
                TeacherShowSubject = ToBool(r["TeacherShowSubject"], false),
                TeacherShowRoom = ToBool(r["TeacherShowRoom"], true),
                GroupShowTeacher = ToBool(r["GroupShowTeacher"], true),
                GroupShowRoom = ToBool(r["GroupShowRoom"], true),
                TableLayout = t.Columns.Contains("TableLayout")
                    ? ToLayout(r["TableLayout"])
                    : PrintTableLayout.DaysAsRows
            };
        }

        public static void Save(PrintContentSettings settings)
        {
            if (settings == null)
                settings = new PrintContentSettings();
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM PrintSettings WHERE Id=1");
                // TeacherShowSubject is stored as 1 only when true and the other three as 1 unless
                // false, matching the read defaults; the layout is stored as its enum integer.
                AccessDb.Execute(conn, tx,
                    "INSERT INTO PrintSettings (Id, TeacherShowSubject, TeacherShowRoom, GroupShowTeacher, GroupShowRoom, TableLayout) VALUES (1, ?, ?, ?, ?, ?)",
                    AccessDb.P("@a", settings.TeacherShowSubject == true ? 1 : 0),
                    AccessDb.P("@b", settings.TeacherShowRoom != false ? 1 : 0),
                    AccessDb.P("@c", settings.GroupShowTeacher != false ? 1 : 0),
                    AccessDb.P("@d", settings.GroupShowRoom != false ? 1 : 0),
                    AccessDb.P("@e", (int)settings.TableLayout));
            });
            AccessDb.NotifyDataChanged();
            DataCache.SetPrint(settings);
        }

        /// <summary>
        /// Any non-zero integer is true; null, DBNull or a value Convert.ToInt32 rejects gives
        /// defaultValue.
        /// </summary>
        private static bool ToBool(object value, bool defaultValue)
        {
            if (value == null || value == DBNull.Value)
                return defaultValue;
            try
            {
                return Convert.ToInt32(value) != 0;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Only the exact integer of DaysAsColumns selects that layout; any other number, null or
        /// unconvertible value gives DaysAsRows.
        /// </summary>
        private static PrintTableLayout ToLayout(object value)
        {
            if (value == null || value == DBNull.Value)
                return PrintTableLayout.DaysAsRows;
            try
            {
                return Convert.ToInt32(value) == (int)PrintTableLayout.DaysAsColumns
                    ? PrintTableLayout.DaysAsColumns
                    : PrintTableLayout.DaysAsRows;
            }
            catch
            {
                return PrintTableLayout.DaysAsRows;
            }
        }
    }
}

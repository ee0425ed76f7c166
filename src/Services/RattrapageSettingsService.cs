/*
 * Reads and writes one row of make-up session settings: a schedule mode and whether sessions share
 * the same hour. Load and Save both create the table first when it is missing. Both pass the
 * values through Normalize, so an undefined mode, or Manual without GroupSameHour, becomes
 * LastEvening. Unlike the mail and print settings, nothing is cached, so each Load queries the
 * table.
 */
using System;
using System.Data.SQLite;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    public static class RattrapageSettingsService
    {
        public static RattrapageSettings Load()
        {
            // The table is created on first use, so a missing table yields the defaults instead of
            // a failed query.
            EnsureTable();
            var dt = AccessDb.Query("SELECT ScheduleMode, GroupSameHour FROM RattrapageSettings WHERE Id=1");
            // Without row Id=1, RattrapageSettings.Default is returned.
            if (dt.Rows.Count == 0)
                return RattrapageSettings.Default;
            var r = dt.Rows[0];
            var s = new RattrapageSettings
            {
                ScheduleMode = ParseMode(r["ScheduleMode"]),
                GroupSameHour = ToBool(r["GroupSameHour"])
            };
            Normalize(s);
            return s;
        }

        /// <summary>
        /// Normalizes the passed object in place before writing, so the caller's instance ends up
        /// holding the stored values; row Id=1 is then replaced by delete-then-insert in one
        /// transaction.
        /// </summary>
        public static void Save(RattrapageSettings settings)
        {
            if (settings == null)
                settings = RattrapageSettings.Default;
            Normalize(settings);
            EnsureTable();
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM RattrapageSettings WHERE Id=1");
                AccessDb.Execute(conn, tx,
                    "INSERT INTO RattrapageSettings (Id, ScheduleMode, GroupSameHour) VALUES (1, ?, ?)",
                    AccessDb.P("@m", (int)settings.ScheduleMode),
                    AccessDb.P("@g", settings.GroupSameHour ? 1 : 0));
            });
            AccessDb.NotifyDataChanged();
        }

        /// <summary>
        /// Manual scheduling is kept only together with GroupSameHour: mode Manual with
        /// GroupSameHour false becomes LastEvening, and so does a mode value outside the enum. Null
        /// input is ignored.
        /// </summary>
        public static void Normalize(RattrapageSettings settings)
        {
            if (settings == null)
                return;
            if (!Enum.IsDefined(typeof(RattrapageScheduleMode), settings.ScheduleMode))
                settings.ScheduleMode = RattrapageScheduleMode.LastEvening;
            if (settings.ScheduleMode == RattrapageScheduleMode.Manual && !settings.GroupSameHour)
                settings.ScheduleMode = RattrapageScheduleMode.LastEvening;
        }

        /// <summary>
        /// Creates an empty table when it is absent; Load then returns defaults until Save writes
        /// row Id=1.
        /// </summary>
        private static void EnsureTable()
        {
            var conn = AccessDb.OpenForSchema();
            if (AccessDb.TableExists(conn, "RattrapageSettings"))
                return;
            using (var cmd = AccessDb.NewCommand(
                "CREATE TABLE RattrapageSettings (Id INTEGER PRIMARY KEY, ScheduleMode INTEGER, GroupSameHour INTEGER)", conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Non-numeric values, DBNull and numbers outside the enum fall back to LastEvening; the
        /// conversion exception is swallowed.
        /// </summary>
        private static RattrapageScheduleMode ParseMode(object value)
        {
            try
            {
                var m = Convert.ToInt32(value);
                if (Enum.IsDefined(typeof(RattrapageScheduleMode), m))
                    return (RattrapageScheduleMode)m;
            }
            catch
            {
            }
            return RattrapageScheduleMode.LastEvening;
        }

        /// <summary>
        /// Null, DBNull or non-numeric values read as false; any non-zero number reads as true.
        /// </summary>
        private static bool ToBool(object value)
        {
            if (value == null || value == DBNull.Value)
                return false;
            try
            {
                return Convert.ToInt32(value) != 0;
            }
            catch
            {
                return false;
            }
        }
    }
}

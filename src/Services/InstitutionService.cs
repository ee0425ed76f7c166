using System;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    /// <summary>
    /// The institution's details live in the single Institution row with Id=1 and are cached after
    /// the first read.
    /// </summary>
    public static class InstitutionService
    {
        /// <summary>
        /// Returns the cached details when present. Otherwise it reads the row once and caches the
        /// result.
        /// </summary>
        public static InstitutionInfo Load()
        {
            InstitutionInfo cached;
            if (DataCache.TryGetInstitution(out cached))
                return cached;
            var info = LoadUncached();
            DataCache.SetInstitution(info);
            return info;
        }

        /// <summary>
        /// A missing row gives empty details, never null. Null columns read as empty text.
        /// </summary>
        internal static InstitutionInfo LoadUncached()
        {
            var info = new InstitutionInfo();
            var dt = AccessDb.Query("SELECT Name, Wilaya, Commune, Phone FROM Institution WHERE Id=1");
            if (dt.Rows.Count == 0)
                return info;
            var r = dt.Rows[0];
            info.Name = Text(r["Name"]);
            info.Wilaya = Text(r["Wilaya"]);
            info.Commune = Text(r["Commune"]);
            info.Phone = Text(r["Phone"]);
            return info;
        }

        public static void Save(InstitutionInfo info)
        {
            if (info == null)
                info = new InstitutionInfo();
            // The delete and insert share one transaction, so the table ends with at most one Id=1
            // row.
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM Institution WHERE Id=1");
                AccessDb.Execute(conn, tx,
                    "INSERT INTO Institution (Id, Name, Wilaya, Commune, Phone) VALUES (1, ?, ?, ?, ?)",
                    AccessDb.P("@n", info.Name ?? string.Empty),
                    AccessDb.P("@w", info.Wilaya ?? string.Empty),
                    AccessDb.P("@c", info.Commune ?? string.Empty),
                    AccessDb.P("@p", info.Phone ?? string.Empty));
            });
            AccessDb.NotifyDataChanged();
            // The cache receives the passed object itself.
            DataCache.SetInstitution(info);
        }

        private static string Text(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value) ?? string.Empty;
        }
    }
}

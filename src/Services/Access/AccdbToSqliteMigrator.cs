/*
 * Copies rows from a legacy Access database into the SQLite database, table by table, but only
 * into tables that already exist in SQLite. RunIfNeeded checks three conditions before it starts
 * an automatic import through ImportFrom. ImportFrom opens the source with OpenAccdb, lists the
 * user tables and calls CopyTable for each one, all inside one transaction on the shared SQLite
 * connection. CopyTable matches source columns to destination columns case-insensitively, empties
 * the destination table and inserts every source row after passing each value through
 * NormalizeValue. After the commit, an AppMeta flag records that the import is done, and
 * RunIfNeeded checks that flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.IO;
using System.Text;

namespace Zensalix.Services.Access
{
    /// <summary>نسخ بيانات zensalix.accdb إلى zensalix.db (SQLite).</summary>
    public static class AccdbToSqliteMigrator
    {
        /// <summary>
        /// OLE DB provider name placed into both connection strings that OpenAccdb tries.
        /// </summary>
        const string Ace12 = "Microsoft.ACE.OLEDB.12.0";

        public static void RunIfNeeded()
        {
            // The import runs only when all three checks pass: the SQLite file was created in this
            // session, the legacy file exists, and AppMeta does not hold AccdbImported = 1.
            // GetMeta returns "0" when the key is absent.
            if (!AccessDb.SqliteFileCreatedThisSession)
                return;
            if (!File.Exists(AppPaths.LegacyAccessDatabase))
                return;
            if (string.Equals(AccessDb.GetMeta("AccdbImported", "0"), "1", StringComparison.Ordinal))
                return;
            // With renameSource true, the legacy file is moved aside after the import commits.
            ImportFrom(AppPaths.LegacyAccessDatabase, renameSource: true);
        }

        /// <summary>نسخ يدوي من مسار Access آمن (بدون renameSource).</summary>
        public static void ImportFrom(string accdbPath, bool renameSource = false)
        {
            // A null path becomes empty and surrounding spaces are trimmed, so a blank or
            // whitespace-only path reaches the FileNotFoundException below.
            accdbPath = (accdbPath ?? "").Trim();
            if (string.IsNullOrWhiteSpace(accdbPath) || !File.Exists(accdbPath))
                throw new FileNotFoundException("ملف Access غير موجود.", accdbPath);

            using (var src = OpenAccdb(accdbPath))
            {
                List<string> tables = ListUserTables(src);
                // The shared connection from AccessDb is not disposed here. Only the transaction
                // is scoped, so the connection stays open for later callers.
                var dest = AccessDb.OpenForSchema();
                using (var tx = dest.BeginTransaction())
                {
                    foreach (string table in tables)
                    {
                        // Access tables without a same-named SQLite table are skipped, with names
                        // compared case-insensitively by TableExists. No schema is created here.
                        if (!AccessDb.TableExists(dest, table)) continue;
                        CopyTable(src, dest, tx, table);
                    }
                    // One commit covers every table. If any CopyTable call throws, Commit is never
                    // reached, and disposing the transaction rolls back the deletes and inserts
                    // already made for earlier tables.
                    tx.Commit();
                }
            }

            // Written only after the commit and outside the transaction, so an exception above
            // leaves the flag unset.
            AccessDb.SetMeta("AccdbImported", "1");

            if (renameSource)
            {
                try
                {
                    // An older backup with this name is deleted first because File.Move fails when
                    // the target exists. Any error in this block is swallowed, so the import still
                    // counts as done even if the source file stays where it was.
                    string backup = accdbPath + ".imported.bak";
                    if (File.Exists(backup)) File.Delete(backup);
                    File.Move(accdbPath, backup);
                }
                catch { }
            }
        }

        /// <summary>
        /// Tries the legacy password first, then no password, and returns the first connection that
        /// opens; the caller owns it and disposes it. If both attempts fail, the thrown message
        /// ends with the message of the second failure.
        /// </summary>
        static OleDbConnection OpenAccdb(string path)
        {
            string password = AccessDb.LegacyAccessPassword;
            Exception last = null;
            foreach (bool withPassword in new[] { true, false })
            {
                try
                {
                    string cs = "Provider=" + Ace12 + ";Data Source=" + path + ";Persist Security Info=False;";
                    if (withPassword) cs += "Jet OLEDB:Database Password=" + password + ";";
                    var conn = new OleDbConnection(cs);
                    conn.Open();
                    return conn;
                }
                catch (Exception ex) { last = ex; }
            }
            throw new InvalidOperationException(
                "تعذّر قراءة قاعدة Access القديمة «zensalix.accdb».\n" +
                "إن كان مشغّل ACE غير مثبت، انسخ البيانات يدوياً أو ثبّت Access Database Engine ثم أعد تشغيل حصة.\n" +
                (last != null ? last.Message : ""));
        }

        /// <summary>
        /// Asks the OLE DB schema for entries of type TABLE. Empty names, names starting with MSys
        /// in any case and names starting with ~ are dropped, and the rest are kept in schema
        /// order.
        /// </summary>
        static List<string> ListUserTables(OleDbConnection conn)
        {
            var list = new List<string>();
            using (DataTable schema = conn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new object[] { null, null, null, "TABLE" }))
            {
                if (schema == null) return list;
                foreach (DataRow r in schema.Rows)
                {
                    string name = Convert.ToString(r["TABLE_NAME"]) ?? "";
                    if (name.Length == 0
                        || name.StartsWith("MSys", StringComparison.OrdinalIgnoreCase)
                        || name.StartsWith("~", StringComparison.Ordinal))
                        continue;
                    list.Add(name);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns without deleting anything when the SQLite table has no columns or no source
        /// column matches. Otherwise the destination table is emptied and refilled, so its earlier
        /// rows are replaced rather than merged.
        /// </summary>
        static void CopyTable(OleDbConnection src, SQLiteConnection dest, SQLiteTransaction tx, string table)
        {
            var srcCols = ListSqliteColumns(dest, table);
            if (srcCols.Count == 0) return;

            DataTable data;
            // Closing brackets in the name are doubled so the name stays inside the bracket
            // quoting. The whole source table is loaded into memory.
            using (var cmd = new OleDbCommand("SELECT * FROM [" + table.Replace("]", "]]") + "]", src))
            using (var ad = new OleDbDataAdapter(cmd))
            {
                data = new DataTable();
                ad.Fill(data);
            }

            // Each pair is (Access column name, SQLite column name). Access columns with no match
            // are dropped, and SQLite columns with no match are left out of the INSERT.
            var columnMap = new List<Tuple<string, string>>();
            foreach (DataColumn c in data.Columns)
            {
                string destCol = FindColumn(srcCols, c.ColumnName);
                if (destCol != null) columnMap.Add(Tuple.Create(c.ColumnName, destCol));
            }
            if (columnMap.Count == 0) return;

            using (var del = AccessDb.NewCommand("DELETE FROM " + AccessDb.QuoteIdent(table), dest, tx))
                del.ExecuteNonQuery();

            // Builds one statement that is reused for every row. With two mapped columns A and B,
            // it reads INSERT INTO "T" ("A", "B") VALUES (?, ?), and BindPositional later turns
            // the marks into @p0 and @p1.
            StringBuilder cols = new StringBuilder();
            StringBuilder vals = new StringBuilder();
            cols.Append("INSERT INTO ").Append(AccessDb.QuoteIdent(table)).Append(" (");
            for (int i = 0; i < columnMap.Count; i++)
            {
                if (i > 0) { cols.Append(", "); vals.Append(", "); }
                cols.Append(AccessDb.QuoteIdent(columnMap[i].Item2));
                vals.Append("?");
            }
            cols.Append(") VALUES (" ); cols.Append(vals.ToString()); cols.Append(")");

            foreach (DataRow row in data.Rows)
            {
                // A new command is made for each row because BindPositional overwrites
                // CommandText, replacing the ? marks. A command that has already been bound has no
                // marks left to bind.
                using (var ins = AccessDb.NewCommand(cols.ToString(), dest, tx))
                {
                    object[] args = new object[columnMap.Count];
                    for (int i = 0; i < columnMap.Count; i++)
                        args[i] = NormalizeValue(row[columnMap[i].Item1]);
                    AccessDb.BindPositional(ins, args);
                    ins.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// null and DBNull become DBNull, bool becomes 1 or 0, and DateTime becomes ISO 8601
        /// round-trip text through the "o" format. Every other value passes through unchanged.
        /// </summary>
        static object NormalizeValue(object value)
        {
            if (value == null || value == DBNull.Value) return DBNull.Value;
            if (value is bool b) return b ? 1 : 0;
            if (value is DateTime dt) return dt.ToString("o");
            return value;
        }

        static List<string> ListSqliteColumns(SQLiteConnection conn, string table)
        {
            var list = new List<string>();
            // table_info returns no rows for a missing table, so the list comes back empty and
            // CopyTable treats that as nothing to copy.
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + AccessDb.QuoteIdent(table) + ")", conn))
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read()) list.Add(Convert.ToString(r["name"]) ?? "");
            }
            return list;
        }

        /// <summary>
        /// The first case-insensitive match wins and is returned with the SQLite spelling, so the
        /// INSERT uses the destination's own column name. null means no match.
        /// </summary>
        static string FindColumn(List<string> destCols, string sourceName)
        {
            foreach (string col in destCols)
            {
                if (string.Equals(col, sourceName, StringComparison.OrdinalIgnoreCase))
                    return col;
            }
            return null;
        }
    }
}

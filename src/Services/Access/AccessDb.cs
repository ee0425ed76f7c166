/*
 * Owns the single shared SQLite connection and the start-up sequence built around it. EnsureReady
 * works under the Gate lock: it creates the database file if it is absent, opens the shared
 * connection, creates missing tables and runs the upgrade and migration steps, then seeds data
 * after releasing the lock. Execute, Scalar, Query and RunInTransaction each take the lock, call
 * Open and bind values with BindPositional, which turns every ? into a numbered @p parameter.
 * AppMeta key-value helpers, table and column checks, and maintenance close/reopen complete the
 * class, and DataRevision counts change notifications.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Threading;

namespace Zensalix.Services.Access
{
    /// <summary>قاعدة البيانات المحلية: SQLite (مجلد zensalix) + شيمة مرجعية + نسخ من Access.</summary>
    public static class AccessDb
    {
        /// <summary>
        /// Guards the shared connection and the readiness flags. C# lock is re-entrant, so Execute
        /// can hold Gate and still call Open, which locks it again.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Open, OpenRaw and OpenForSchema all hand out this same instance. If it is found closed,
        /// EnsureSharedOpenUnlocked replaces it.
        /// </summary>
        static SQLiteConnection _shared;
        /// <summary>
        /// Set when the whole EnsureReady sequence has finished; a failed run leaves it false, so
        /// the next call retries from the start.
        /// </summary>
        static bool _ready;
        /// <summary>
        /// Set after the tables exist but before the migration steps, so any Open call made during
        /// those steps skips calling EnsureReady again.
        /// </summary>
        static bool _schemaReady;
        /// <summary>
        /// Read and incremented with Interlocked, so threads see a whole 64-bit value without
        /// taking Gate.
        /// </summary>
        static long _dataRevision;

        /// <summary>مسار قاعدة البيانات (SQLite).</summary>
        public static string DatabasePath { get { return AppPaths.Database; } }

        /// <summary>خادم SQLite (مدمج، بدون MariaDB/MySQL).</summary>
        public static string ProviderName { get { return "SQLite"; } }

        /// <summary>تم إنشاء zensalix.db في هذه الجلسة (لم يكن موجوداً قبل)، فيمكن نسخ zensalix.accdb القديم.</summary>
        public static bool SqliteFileCreatedThisSession { get; private set; }

        public static string ConnectionString { get { return BuildConnectionString(DatabasePath); } }

        /// <summary>إصدار البيانات — يُزاد بعد كل عملية توليد/استيراد/استرجاع لإعادة تحميل الصفحات المفتوحة لاحقاً.</summary>
        public static long DataRevision { get { return Interlocked.Read(ref _dataRevision); } }

        public static void NotifyDataChanged()
        {
            Interlocked.Increment(ref _dataRevision);
            DataCache.Invalidate();
        }

        /// <summary>فتح/إنشاء قاعدة البيانات وإنشاء الجداول المرجعية.</summary>
        public static void EnsureReady()
        {
            lock (Gate)
            {
                if (_ready) return;
                try
                {
                    EnsureDatabaseFile();
                    EnsureSharedOpenUnlocked();
                    AccessSchema.EnsureTables();
                    // Upgrade failures are ignored so start-up continues with the base tables.
                    try { SchemaUpgrade.EnsureUpToDate(); } catch (Exception) { }
                    _schemaReady = true;

                    // The finally block clears SqliteFileCreatedThisSession whether or not the
                    // import threw, so the Access import is attempted at most once per file
                    // creation.
                    try { AccdbToSqliteMigrator.RunIfNeeded(); } catch (Exception) { }
                    finally { SqliteFileCreatedThisSession = false; }

                    try { IniToAccessMigrator.RunIfNeeded(); } catch (Exception) { }
                    _ready = true;
                }
                catch (Exception ex)
                {
                    // After a failure both flags are false, so the next Open runs EnsureReady
                    // again.
                    _schemaReady = false;
                    throw new InvalidOperationException(
                        "تعذّر فتح قاعدة البيانات SQLite.\n" +
                        "تأكد أن مجلد البرنامج قابل للكتابة وأن الملف «zensalix.db» غير مقفل.\n\n" + ex.Message, ex);
                }
            }

            // Seeding runs after the lock is released, and each failure is ignored. Only a call
            // that completes the sequence gets here, because later calls return inside the lock.
            try { CurriculumService.SeedOfficialIfEmpty(); } catch (Exception) { }
            try { ScheduleService.SeedOfficialIfEmpty(); } catch (Exception) { }
        }

        /// <summary>
        /// Does not call EnsureReady, so schema creation and migration can use it while EnsureReady
        /// is still running. The database file must already exist.
        /// </summary>
        internal static SQLiteConnection OpenForSchema()
        {
            lock (Gate)
            {
                EnsureSharedOpenUnlocked();
                return _shared;
            }
        }

        /// <summary>اتصال مشترك مع ضمان إنشاء الجداول.</summary>
        public static SQLiteConnection Open()
        {
            // _schemaReady is read without the lock. A stale false only leads into EnsureReady,
            // which checks _ready again under Gate.
            if (!_schemaReady) EnsureReady();
            lock (Gate)
            {
                EnsureSharedOpenUnlocked();
                return _shared;
            }
        }

        /// <summary>اتصال مشترك بدون استدعاء EnsureReady (للهجرة داخل EnsureReady).</summary>
        public static SQLiteConnection OpenRaw()
        {
            lock (Gate)
            {
                // Unlike OpenForSchema, this creates the database file if it is missing, so
                // GetMeta and SetMeta work before EnsureReady.
                EnsureDatabaseFile();
                EnsureSharedOpenUnlocked();
                return _shared;
            }
        }

        internal static SQLiteCommand NewCommand(string sql, SQLiteConnection conn, SQLiteTransaction tx = null)
        {
            return tx == null ? new SQLiteCommand(sql, conn) : new SQLiteCommand(sql, conn, tx);
        }

        static string BuildConnectionString(string path)
        {
            // تعدّد اتصالات يكتب على نفس الملف (توليد + جدول): عبارة والمهلة تمنعان "database is locked".
            return "Data Source=" + path + ";Version=3;FailIfMissing=False;Foreign Keys=False;Journal Mode=Delete;Synchronous=Normal;BusyTimeout=5000;Pooling=False;";
        }

        static void DisposeSharedUnlocked()
        {
            if (_shared == null) return;
            try { _shared.Dispose(); } catch { }
            _shared = null;
        }

        static void EnsureSharedOpenUnlocked()
        {
            // An open shared connection is reused; a closed or broken one is disposed and
            // replaced.
            if (_shared != null && _shared.State == ConnectionState.Open) return;
            DisposeSharedUnlocked();
            // This method never creates the file; EnsureDatabaseFile must run first.
            if (!File.Exists(DatabasePath))
                throw new FileNotFoundException("قاعدة البيانات غير موجودة.", DatabasePath);
            _shared = new SQLiteConnection(ConnectionString);
            _shared.Open();
            using (var cmd = new SQLiteCommand("PRAGMA busy_timeout=5000; PRAGMA foreign_keys=OFF;", _shared))
                cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the affected row count. Parameter names are ignored; only their order counts.
        /// </summary>
        public static int Execute(string sql, params SQLiteParameter[] parameters)
        {
            lock (Gate)
            {
                SQLiteConnection conn = Open();
                using (var cmd = NewCommand(sql, conn))
                {
                    BindPositional(cmd, parameters);
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Takes no lock and uses the caller's connection and transaction, as in the action passed
        /// to RunInTransaction.
        /// </summary>
        public static int Execute(SQLiteConnection conn, SQLiteTransaction tx, string sql, params SQLiteParameter[] parameters)
        {
            using (var cmd = NewCommand(sql, conn, tx))
            {
                BindPositional(cmd, parameters);
                return cmd.ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql, params SQLiteParameter[] parameters)
        {
            lock (Gate)
            {
                SQLiteConnection conn = Open();
                using (var cmd = NewCommand(sql, conn))
                {
                    BindPositional(cmd, parameters);
                    return cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// The whole result is loaded into a new DataTable before the lock is released.
        /// </summary>
        public static DataTable Query(string sql, params SQLiteParameter[] parameters)
        {
            lock (Gate)
            {
                SQLiteConnection conn = Open();
                using (var cmd = NewCommand(sql, conn))
                {
                    BindPositional(cmd, parameters);
                    using (var ad = new SQLiteDataAdapter(cmd))
                    {
                        var dt = new DataTable();
                        ad.Fill(dt);
                        return dt;
                    }
                }
            }
        }

        /// <summary>
        /// Holds Gate for the whole action, so other threads' Execute or Query calls wait until the
        /// commit or rollback. Any exception causes a rollback, whose own errors are ignored, and
        /// is then rethrown unchanged.
        /// </summary>
        public static void RunInTransaction(Action<SQLiteConnection, SQLiteTransaction> action)
        {
            lock (Gate)
            {
                SQLiteConnection conn = Open();
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        action(conn, tx);
                        tx.Commit();
                    }
                    catch
                    {
                        try { tx.Rollback(); } catch { }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// يحوّل علامات ؟ في نص SQL إلى معاملات مسمّاة @p0,@p1… بالترتيب.
        /// معاملات قديمة باسم @p0 تُحسَب بالترتيب كما في نص SQL.
        /// </summary>
        internal static void BindPositional(SQLiteCommand cmd, params SQLiteParameter[] parameters)
        {
            // Only values are used: names are dropped, and a null parameter or a null Value
            // becomes DBNull.
            if (cmd == null) return;
            object[] values = new object[parameters == null ? 0 : parameters.Length];
            for (int i = 0; i < values.Length; i++)
            {
                SQLiteParameter p = parameters[i];
                values[i] = (p == null || p.Value == null) ? (object)DBNull.Value : p.Value;
            }
            BindPositional(cmd, values);
        }

        internal static void BindPositional(SQLiteCommand cmd, object[] values)
        {
            if (cmd == null) return;
            string sql = cmd.CommandText ?? "";
            cmd.Parameters.Clear();
            // Parameters are cleared first, so text without a ? ends up with no parameters even
            // when values were passed.
            if (sql.IndexOf('?') < 0) return;

            // استبدال ؟ بأسماء @p بالترتيب؛ القيم بنفس الترتيب المستخدم في النص
            var sb = new StringBuilder(sql.Length + 16);
            int idx = 0;
            // Every ? character in the text is replaced wherever it appears. For example, WHERE
            // A=? AND B=? with values {5} becomes WHERE A=@p0 AND B=@p1, with @p0=5 and
            // @p1=DBNull, because missing values default to DBNull.
            foreach (char ch in sql)
            {
                if (ch != '?') { sb.Append(ch); continue; }
                string name = "@p" + idx.ToString();
                sb.Append(name);
                object val = DBNull.Value;
                if (values != null && idx < values.Length && values[idx] != null)
                    val = values[idx];
                cmd.Parameters.Add(new SQLiteParameter(name, val));
                idx++;
            }
            // Because CommandText is overwritten, a second call on the same command finds no ? and
            // leaves the command without parameters.
            cmd.CommandText = sb.ToString();
        }

        public static SQLiteParameter P(string name, object value)
        {
            // The name is discarded by BindPositional, which uses only the value; a null value
            // becomes DBNull.
            return new SQLiteParameter(name, value ?? DBNull.Value);
        }

        public static string GetMeta(string key, string defaultValue = "")
        {
            // Any error, including a missing AppMeta table, returns defaultValue instead of
            // throwing.
            try
            {
                lock (Gate)
                {
                    SQLiteConnection conn = OpenRaw();
                    if (!TableExists(conn, "AppMeta")) return defaultValue;
                    using (var cmd = NewCommand("SELECT MetaValue FROM AppMeta WHERE MetaKey=?", conn))
                    {
                        BindPositional(cmd, P("@k", key ?? ""));
                        object o = cmd.ExecuteScalar();
                        if (o == null || o == DBNull.Value) return defaultValue;
                        return Convert.ToString(o) ?? defaultValue;
                    }
                }
            }
            catch { return defaultValue; }
        }

        public static void SetMeta(string key, string value)
        {
            // Works as an upsert: a delete, then an insert, on the shared connection with no
            // transaction. Unlike GetMeta, errors propagate, and a missing AppMeta table throws.
            lock (Gate)
            {
                SQLiteConnection conn = OpenRaw();
                using (var del = NewCommand("DELETE FROM AppMeta WHERE MetaKey=?", conn))
                {
                    BindPositional(del, P("@k", key ?? ""));
                    del.ExecuteNonQuery();
                }
                using (var ins = NewCommand("INSERT INTO AppMeta (MetaKey, MetaValue) VALUES (?, ?)", conn))
                {
                    BindPositional(ins, P("@k", key ?? ""), P("@v", value ?? ""));
                    ins.ExecuteNonQuery();
                }
            }
        }

        public static bool TableExists(SQLiteConnection conn, string tableName)
        {
            if (conn == null || string.IsNullOrWhiteSpace(tableName)) return false;
            // COLLATE NOCASE makes the name match case-insensitive. ExecuteScalar returns null
            // when no row matches.
            using (var cmd = NewCommand(
                "SELECT 1 FROM sqlite_master WHERE type='table' AND name=? COLLATE NOCASE", conn))
            {
                BindPositional(cmd, P("@n", tableName));
                return cmd.ExecuteScalar() != null;
            }
        }

        public static bool ColumnExists(SQLiteConnection conn, string tableName, string columnName)
        {
            if (conn == null || string.IsNullOrEmpty(tableName) || string.IsNullOrEmpty(columnName))
                return false;
            // The column match is also case-insensitive. A missing table gives no rows from
            // table_info, so the result is false.
            using (var cmd = new SQLiteCommand("PRAGMA table_info(" + QuoteIdent(tableName) + ")", conn))
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    string name = Convert.ToString(rdr["name"]);
                    if (string.Equals(name, columnName, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                return false;
            }
        }

        internal static string QuoteIdent(string name)
        {
            // Wraps the name in double quotes and doubles any inner quote, so my"t becomes
            // "my""t".
            return "\"" + (name ?? "").Replace("\"", "\"\"") + "\"";
        }

        static void EnsureDatabaseFile()
        {
            string path = AppPaths.Database;
            if (File.Exists(path)) return;
            // Falls back to AppPaths.AppDirectory when the path has no directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? AppPaths.AppDirectory);
            // Opening with FailIfMissing=False creates an empty file. The flag set afterwards lets
            // EnsureReady attempt the Access import later.
            using (var conn = new SQLiteConnection(BuildConnectionString(path)))
                conn.Open();
            SqliteFileCreatedThisSession = true;
        }

        public static void CloseForMaintenance()
        {
            // Closes the shared connection and clears every readiness flag, including the
            // AccessSchema flag. The next Open therefore reruns the full EnsureReady sequence and
            // checks every table again.
            lock (Gate)
            {
                DisposeSharedUnlocked();
                _ready = false;
                _schemaReady = false;
                AccessSchema.Reset();
            }
        }

        public static void ReopenAfterMaintenance()
        {
            lock (Gate)
            {
                _ready = false;
                _schemaReady = false;
            }
            // Rebuilds readiness, then bumps DataRevision and clears the cache.
            EnsureReady();
            NotifyDataChanged();
        }

        /// <summary>كلمة سر mdb_zensalix القديمة (مشفّرة في الكود) — لقراءة zensalix.accdb عند أول تشغيل.</summary>
        internal static string LegacyAccessPassword
        {
            get
            {
                byte[] buf = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                byte[] key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                var dec = new byte[buf.Length];
                for (int i = 0; i < buf.Length; i++) dec[i] = (byte)(buf[i] ^ key[i % key.Length]);
                return Encoding.ASCII.GetString(dec);
            }
        }
    }
}

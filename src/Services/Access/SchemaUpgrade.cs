/*
 * Brings an existing SQLite database up to the layout the rest of the program reads, using one
 * schema connection opened by EnsureUpToDate. Each step runs in its own try block, so a failure in
 * one leaves the later steps free to run. Every step is meant to be repeatable: tables and columns
 * are added only when absent. Data migrations are guarded by flags stored through AccessDb's meta
 * values, and each flag is written after its migration finishes. The private helpers
 * CreateIfMissing, AddColumnIfMissing and Exec carry out all the DDL and parameterised writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Web.Script.Serialization;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Services.Access
{
    /// <summary>Upgrades an existing relational database schema toward the full relation graph.</summary>
    public static class SchemaUpgrade
    {
        /// <summary>
        /// Written as the SchemaVersion meta value at the end of EnsureUpToDate. The steps
        /// themselves test tables, columns and their own flags, not this number.
        /// </summary>
        public const int CurrentVersion = 12;

        /// <summary>
        /// Runs the steps in a fixed order: relation tables and Subjects seeding first, then the
        /// migrations that read Teachers, then the added settings columns. Exceptions from any step
        /// are discarded. A flagged migration that failed before writing its flag therefore runs
        /// again on the next call.
        /// </summary>
        public static void EnsureUpToDate()
        {
            SQLiteConnection conn = AccessDb.OpenForSchema();
            try { EnsureRelationalTables(conn); } catch (Exception) { }
            try { EnsureTimetableIdColumns(conn, "TimetableCells"); EnsureTimetableIdColumns(conn, "GenerationCells"); } catch (Exception) { }
            try { SeedSubjectsIfEmpty(conn); } catch (Exception) { }
            try { MigrateTeacherSubjectsIfNeeded(conn); } catch (Exception) { }
            try { EnsurePreferredHoursPerSubject(conn); } catch (Exception) { }
            try { EnsureStudentsMinMorningHours(conn); } catch (Exception) { }
            try { EnsureStudentEveningConstraints(conn); } catch (Exception) { }
            try { EnsureSubjectPreferredRooms(conn); } catch (Exception) { }
            try { EnsureNoRepeatSocialStudiesSameDay(conn); } catch (Exception) { }
            try { EnsureStudyBlocksLevelIndex(conn); } catch (Exception) { }
            try { EnsureRejectedStartTimes(conn); } catch (Exception) { }
            try { EnsureSubjectTeacherNotAvailable(conn); } catch (Exception) { }
            try { EnsureRequireNoRepeatSubjectSameDay(conn); } catch (Exception) { }
            try { EnsurePrintTableLayout(conn); } catch (Exception) { }
            try { EnsureTeacherPeriodHours(conn); } catch (Exception) { }
            try
            {
                // The version is written only when the stored value differs. A missing value reads
                // as "0", so a stored "11" or no value at all becomes "12".
                if (!string.Equals(AccessDb.GetMeta("SchemaVersion", "0"), CurrentVersion.ToString(), StringComparison.Ordinal))
                    AccessDb.SetMeta("SchemaVersion", CurrentVersion.ToString());
            }
            catch { /* غير حرج */ }
        }

        /// <summary>
        /// Creates Subjects, TeacherSubjects and DbRelations when absent. It then rewrites the
        /// relation documentation rows whenever the stored RelationsDoc value differs from
        /// RelationsDocVersion.
        /// </summary>
        private static void EnsureRelationalTables(SQLiteConnection conn)
        {
            CreateIfMissing(conn, "Subjects",
                "CREATE TABLE Subjects (Id INTEGER PRIMARY KEY, Code TEXT(20), NameAr TEXT(100), SortOrder INTEGER)");
            CreateIfMissing(conn, "TeacherSubjects",
                "CREATE TABLE TeacherSubjects (TeacherId INTEGER, SubjectId INTEGER)");
            CreateIfMissing(conn, "DbRelations",
                "CREATE TABLE DbRelations (RelKey TEXT(64) PRIMARY KEY, ParentTable TEXT(64), ChildTable TEXT(64), ParentKey TEXT(64), ChildKey TEXT(64), OnDelete TEXT(32), Notes TEXT)");
            if (!string.Equals(AccessDb.GetMeta("RelationsDoc", "0"), RelationsDocVersion, StringComparison.Ordinal))
            {
                // The meta flag is set only after the rows are written, so an exception inside
                // EnsureRelationDocs leaves the old value and the rewrite is tried again next
                // time.
                EnsureRelationDocs(conn);
                AccessDb.SetMeta("RelationsDoc", RelationsDocVersion);
            }
        }

        /// <summary>رفع هذا الرقم عند تغيير سجلات توثيق العلاقات قسراً في قواعد قديمة.</summary>
        private const string RelationsDocVersion = "1";

        /// <summary>
        /// Records parent and child tables, key columns and delete behaviour as ordinary rows in
        /// DbRelations. Nothing here creates SQL foreign keys, so these rows describe the relations
        /// rather than enforce them.
        /// </summary>
        private static void EnsureRelationDocs(SQLiteConnection conn)
        {
            // Deleting by RelKey before inserting makes each call replace the row. A rerun after
            // RelationsDocVersion changes therefore still leaves one row per key.
            Action<string, string, string, string, string, string, string> Upsert = delegate(string key, string parent, string child, string pk, string ck, string onDelete, string notes)
            {
                Exec(conn, "DELETE FROM DbRelations WHERE RelKey=?", key);
                Exec(conn,
                    "INSERT INTO DbRelations (RelKey, ParentTable, ChildTable, ParentKey, ChildKey, OnDelete, Notes) VALUES (?,?,?,?,?,?,?)",
                    key, parent, child, pk, ck, onDelete, notes);
            };
            Upsert("Teachers_Assignments", "Teachers", "Assignments", "Id", "TeacherId", "CASCADE", "حذف الأستاذ يزيل إسناده للأفواج");
            Upsert("Teachers_TeacherSubjects", "Teachers", "TeacherSubjects", "Id", "TeacherId", "CASCADE", "مواد الأستاذ");
            Upsert("Teachers_TeacherNA", "Teachers", "TeacherNotAvailable", "Id", "TeacherId", "CASCADE", "أوقات عدم التوفر");
            Upsert("Teachers_TimetableCells", "Teachers", "TimetableCells", "Id", "TeacherId", "CASCADE", "خلايا الجدول المرتبطة بالأستاذ");
            Upsert("Subjects_Assignments", "Subjects", "Assignments", "Id", "SubjectIndex", "RESTRICT", "إسناد مادة لفوج");
            Upsert("Subjects_TimetableCells", "Subjects", "TimetableCells", "Id", "SubjectId", "SET NULL", "خلية جدول بمادة");
            Upsert("Rooms_TimetableCells", "Rooms", "TimetableCells", "Id", "RoomId", "SET NULL", "قاعة في الجدول");
            Upsert("Rooms_GroupRoomAssigns", "Rooms", "GroupRoomAssigns", "Id", "RoomId", "SET NULL", "قاعة ثابتة للفوج");
        }

        /// <summary>
        /// Adds the id-based reference columns to a timetable table. Called for both TimetableCells
        /// and GenerationCells, and does nothing when the named table is absent.
        /// </summary>
        private static void EnsureTimetableIdColumns(SQLiteConnection conn, string table)
        {
            if (!AccessDb.TableExists(conn, table)) return;
            AddColumnIfMissing(conn, table, "TeacherId", "INTEGER");
            AddColumnIfMissing(conn, table, "SubjectId", "INTEGER");
            AddColumnIfMissing(conn, table, "SubjectComponent", "INTEGER");
            AddColumnIfMissing(conn, table, "RoomId", "INTEGER");
            AddColumnIfMissing(conn, table, "EntityTeacherId", "INTEGER");
            AddColumnIfMissing(conn, table, "EntityRoomId", "INTEGER");
        }

        /// <summary>
        /// Fills an empty Subjects table from the SchoolConstants arrays. The loop index serves as
        /// both Id and SortOrder, so the third code gets Id 2 and SortOrder 2. A table holding any
        /// row is left untouched.
        /// </summary>
        private static void SeedSubjectsIfEmpty(SQLiteConnection conn)
        {
            if (!AccessDb.TableExists(conn, "Subjects")) return;
            int n;
            using (SQLiteCommand c = AccessDb.NewCommand("SELECT COUNT(*) FROM Subjects", conn))
                n = Convert.ToInt32(c.ExecuteScalar() ?? 0);
            if (n > 0) return;
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
                Exec(conn, "INSERT INTO Subjects (Id, Code, NameAr, SortOrder) VALUES (?,?,?,?)",
                    i, SchoolConstants.SubjectCodes[i], SchoolConstants.SubjectNames[i], i);
        }

        /// <summary>
        /// Rebuilds TeacherSubjects from each teacher's Subjects text, once, guarded by the
        /// TeacherSubjectsMigrated flag. Both tables must exist, otherwise nothing happens and the
        /// flag stays unset.
        /// </summary>
        private static void MigrateTeacherSubjectsIfNeeded(SQLiteConnection conn)
        {
            if (!AccessDb.TableExists(conn, "TeacherSubjects") || !AccessDb.TableExists(conn, "Teachers"))
                return;
            if (string.Equals(AccessDb.GetMeta("TeacherSubjectsMigrated", "0"), "1", StringComparison.Ordinal))
                return;
            // Clearing the table first means a run interrupted before the flag was set starts over
            // without duplicating rows.
            using (SQLiteCommand c = AccessDb.NewCommand("DELETE FROM TeacherSubjects", conn))
                c.ExecuteNonQuery();
            using (SQLiteCommand c = AccessDb.NewCommand("SELECT Id, Subjects FROM Teachers", conn))
            using (SQLiteDataReader rd = c.ExecuteReader())
            {
                while (rd.Read())
                {
                    int tid = Convert.ToInt32(rd["Id"]);
                    bool[] f = new bool[SchoolConstants.SubjectCount];
                    SchoolDataService.SubjectFlagsFromString(Convert.ToString(rd["Subjects"]) ?? "", f);
                    // Each subject index whose flag the parser set becomes one row. For example,
                    // flags set at 0 and 5 for teacher 12 give rows (12, 0) and (12, 5).
                    for (int s = 0; s < f.Length; s++)
                        if (f[s])
                            Exec(conn, "INSERT INTO TeacherSubjects (TeacherId, SubjectId) VALUES (?,?)", tid, s);
                }
            }
            AccessDb.SetMeta("TeacherSubjectsMigrated", "1");
        }

        /// <summary>
        /// Converts preferred hours that applied to no particular subject into per-subject rows.
        /// After the SubjectIndex column is added, rows with a null or negative index are either
        /// copied to every subject in ExtraPreferredSubjects or dropped.
        /// </summary>
        private static void EnsurePreferredHoursPerSubject(SQLiteConnection conn)
        {
            if (!AccessDb.TableExists(conn, "ExtraPreferredHours")) return;
            AddColumnIfMissing(conn, "ExtraPreferredHours", "SubjectIndex", "INTEGER");
            if (string.Equals(AccessDb.GetMeta("PreferredHoursPerSubject", "0"), "1", StringComparison.Ordinal))
                return;

            List<string> oldHours = new List<string>();
            using (SQLiteCommand c = AccessDb.NewCommand("SELECT HourName FROM ExtraPreferredHours WHERE SubjectIndex IS NULL OR SubjectIndex < 0", conn))
            using (SQLiteDataReader rd = c.ExecuteReader())
                while (rd.Read())
                {
                    // Hour names are trimmed, blanks are skipped and duplicates are kept once.
                    string h = (Convert.ToString(rd["HourName"]) ?? "").Trim();
                    if (h.Length > 0 && !oldHours.Contains(h)) oldHours.Add(h);
                }

            List<int> subs = new List<int>();
            if (AccessDb.TableExists(conn, "ExtraPreferredSubjects"))
            {
                using (SQLiteCommand c = AccessDb.NewCommand("SELECT SubjectIndex FROM ExtraPreferredSubjects", conn))
                using (SQLiteDataReader rd = c.ExecuteReader())
                    while (rd.Read())
                    {
                        int ix = Convert.ToInt32(rd["SubjectIndex"]);
                        // Indexes outside 0 to SubjectCount-1 and repeated indexes are ignored.
                        if (ix >= 0 && ix < SchoolConstants.SubjectCount && !subs.Contains(ix)) subs.Add(ix);
                    }
            }

            // Forms the cross product of old hours and subjects after deleting the unindexed rows.
            // For example, 2 hours and 3 subjects give 6 new rows.
            if (oldHours.Count > 0 && subs.Count > 0)
            {
                using (SQLiteCommand del = AccessDb.NewCommand("DELETE FROM ExtraPreferredHours WHERE SubjectIndex IS NULL OR SubjectIndex < 0", conn))
                    del.ExecuteNonQuery();
                foreach (int s in subs)
                    foreach (string h in oldHours)
                        Exec(conn, "INSERT INTO ExtraPreferredHours (HourName, SubjectIndex) VALUES (?, ?)", h, s);
            }
            else
            {
                // With no old hours or no preferred subjects there is nothing to copy, so the
                // unindexed rows are only removed.
                using (SQLiteCommand del = AccessDb.NewCommand("DELETE FROM ExtraPreferredHours WHERE SubjectIndex IS NULL OR SubjectIndex < 0", conn))
                    del.ExecuteNonQuery();
            }
            AccessDb.SetMeta("PreferredHoursPerSubject", "1");
        }

        /// <summary>
        /// This method and the similar Ensure methods below only add settings columns. Rows that
        /// already exist read NULL in a newly added column.
        /// </summary>
        private static void EnsureStudentsMinMorningHours(SQLiteConnection conn)
        {
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "StudentsMinMorningHoursValue", "INTEGER");
        }

        private static void EnsureStudentEveningConstraints(SQLiteConnection conn)
        {
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "StudentsEarlyEveningStart", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "StudentsFullEvening", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "StudentsMinEveningHoursValue", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "StudentsMobileSameRoomPerPeriod", "INTEGER");
        }

        private static void EnsureSubjectPreferredRooms(SQLiteConnection conn)
        {
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "SubjectPreferredRooms", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "SpoPreferredRoomTypes", "TEXT(50)");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "PhyTpPreferredRoomTypes", "TEXT(50)");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "SnvTpPreferredRoomTypes", "TEXT(50)");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "InfoPreferredRoomTypes", "TEXT(50)");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "ArtPreferredRoomTypes", "TEXT(50)");
        }

        private static void EnsureNoRepeatSocialStudiesSameDay(SQLiteConnection conn)
        {
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "NoRepeatSocialStudiesSameDay", "INTEGER");
        }

        private static void EnsureStudyBlocksLevelIndex(SQLiteConnection conn)
        {
            // The column is added before the flag check, so it is present whether or not the data
            // move still has to run.
            AddColumnIfMissing(conn, "StudyBlocks", "LevelIndex", "INTEGER");
            // انتقال البيانات القديمة: مَن كان يُمنع سابقاً على مستوى واحد يُمنع الآن على الأربعة
            if (string.Equals(AccessDb.GetMeta("StudyBlocksByLevel", "0"), "1", StringComparison.Ordinal))
                return;
            if (!AccessDb.TableExists(conn, "StudyBlocks"))
            {
                AccessDb.SetMeta("StudyBlocksByLevel", "1");
                return;
            }
            // Collects distinct day and hour pairs, compared without regard to case, skipping rows
            // with a blank day or hour. Rows are merged regardless of any LevelIndex they already
            // carry.
            List<Tuple<string, string>> pairs = new List<Tuple<string, string>>();
            using (SQLiteCommand c = AccessDb.NewCommand("SELECT DayName, HourName FROM StudyBlocks", conn))
            using (SQLiteDataReader rd = c.ExecuteReader())
                while (rd.Read())
                {
                    string d = ((rd["DayName"] as string) ?? "").Trim();
                    string h = ((rd["HourName"] as string) ?? "").Trim();
                    if (d.Length == 0 || h.Length == 0) continue;
                    bool dup = false;
                    foreach (Tuple<string, string> t in pairs)
                        if (string.Equals(t.Item1, d, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(t.Item2, h, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                    if (!dup) pairs.Add(Tuple.Create(d, h));
                }
            // Every row is replaced: each pair is written once per level. Three pairs with
            // LevelCount n give 3n rows.
            using (SQLiteCommand c = AccessDb.NewCommand("DELETE FROM StudyBlocks", conn))
                c.ExecuteNonQuery();
            foreach (Tuple<string, string> p in pairs)
                for (int l = 0; l < SchoolConstants.LevelCount; l++)
                    Exec(conn, "INSERT INTO StudyBlocks (DayName, HourName, LevelIndex) VALUES (?, ?, ?)", p.Item1, p.Item2, l);
            AccessDb.SetMeta("StudyBlocksByLevel", "1");
        }

        /// <summary>
        /// Adds the setting column and the two tables that hold rejected start hours per subject.
        /// No data is moved.
        /// </summary>
        private static void EnsureRejectedStartTimes(SQLiteConnection conn)
        {
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "SubjectRejectedStarts", "INTEGER");
            CreateIfMissing(conn, "ExtraRejectedSubjects",
                "CREATE TABLE ExtraRejectedSubjects (SubjectIndex INTEGER)");
            CreateIfMissing(conn, "ExtraRejectedHours",
                "CREATE TABLE ExtraRejectedHours (HourName TEXT(50), SubjectIndex INTEGER)");
        }

        private static void EnsureRequireNoRepeatSubjectSameDay(SQLiteConnection conn)
        {
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "RequireNoRepeatSubjectSameDay", "INTEGER");
        }

        private static void EnsurePrintTableLayout(SQLiteConnection conn)
        {
            AddColumnIfMissing(conn, "PrintSettings", "TableLayout", "INTEGER");
        }

        private static void EnsureTeacherPeriodHours(SQLiteConnection conn)
        {
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "TeacherMinMorningHours", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "TeacherMinMorningHoursValue", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "TeacherMaxMorningHours", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "TeacherMaxMorningHoursValue", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "TeacherMinEveningHours", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "TeacherMinEveningHoursValue", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "TeacherMaxEveningHours", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "TeacherMaxEveningHoursValue", "INTEGER");
            AddColumnIfMissing(conn, "ExtraConstraintSettings", "TeacherClusterHoursInOnePeriod", "INTEGER");
        }

        /// <summary>
        /// Seeds per-subject unavailable slots once from the teachers' own unavailable times. A
        /// subject receives every day and hour at which any teacher matching it is unavailable.
        /// </summary>
        private static void EnsureSubjectTeacherNotAvailable(SQLiteConnection conn)
        {
            CreateIfMissing(conn, "SubjectTeacherNotAvailable",
                "CREATE TABLE SubjectTeacherNotAvailable (SubjectIndex INTEGER, DayName TEXT(50), HourName TEXT(50))");
            if (string.Equals(AccessDb.GetMeta("SubjectTeacherNASeeded", "0"), "1", StringComparison.Ordinal))
                return;
            // With a source table missing there is nothing to copy, so the flag is set to stop
            // later attempts.
            if (!AccessDb.TableExists(conn, "TeacherNotAvailable") || !AccessDb.TableExists(conn, "Teachers"))
            {
                AccessDb.SetMeta("SubjectTeacherNASeeded", "1");
                return;
            }
            // Teacher subjects are parsed here straight from comma-separated codes. Unknown codes
            // are ignored, and ids of zero or below are skipped.
            List<Tuple<int, bool[]>> teachers = new List<Tuple<int, bool[]>>();
            using (SQLiteCommand c = AccessDb.NewCommand("SELECT Id, Subjects FROM Teachers", conn))
            using (SQLiteDataReader rd = c.ExecuteReader())
                while (rd.Read())
                {
                    int id = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd[0]);
                    string subj = rd.IsDBNull(1) ? "" : Convert.ToString(rd[1]);
                    if (id <= 0) continue;
                    bool[] flags = new bool[SchoolConstants.SubjectCount];
                    if (!string.IsNullOrWhiteSpace(subj))
                        foreach (string code in subj.Split(','))
                        {
                            int ix = SchoolConstants.SubjectIndexByCode(code.Trim());
                            if (ix >= 0) flags[ix] = true;
                        }
                    teachers.Add(Tuple.Create(id, flags));
                }
            List<Tuple<int, string, string>> notAv = new List<Tuple<int, string, string>>();
            using (SQLiteCommand c = AccessDb.NewCommand("SELECT TeacherId, DayName, HourName FROM TeacherNotAvailable", conn))
            using (SQLiteDataReader rd = c.ExecuteReader())
                while (rd.Read())
                {
                    int tid = rd.IsDBNull(0) ? 0 : Convert.ToInt32(rd[0]);
                    string day = rd.IsDBNull(1) ? "" : Convert.ToString(rd[1]);
                    string hr = rd.IsDBNull(2) ? "" : Convert.ToString(rd[2]);
                    // Only rows with a positive teacher id and a non-blank day and hour are kept,
                    // trimmed.
                    if (tid > 0 && !string.IsNullOrWhiteSpace(day) && !string.IsNullOrWhiteSpace(hr))
                        notAv.Add(Tuple.Create(tid, day.Trim(), hr.Trim()));
                }
            // With no unavailable times, existing SubjectTeacherNotAvailable rows are kept and
            // only the flag is set.
            if (notAv.Count == 0)
            {
                AccessDb.SetMeta("SubjectTeacherNASeeded", "1");
                return;
            }
            // Otherwise existing rows are cleared so that the seeding writes the complete set.
            using (SQLiteCommand c = AccessDb.NewCommand("DELETE FROM SubjectTeacherNotAvailable", conn))
                c.ExecuteNonQuery();
            for (int ss = 0; ss < SchoolConstants.SubjectCount; ss++)
            {
                // Indexes 8 and 10 are skipped, so no rows are written under them.
                if (ss == 8 || ss == 10) continue;
                int sourceSub = (ss == 7 || ss == 8 || ss == 10) ? 7 : ss;
                if (ss != sourceSub) continue;
                // The set is rebuilt for each subject. The same day and hour from two matching
                // teachers is written once for that subject, though it may appear again under
                // another subject. Keys compare case-sensitively.
                HashSet<string> added = new HashSet<string>(StringComparer.Ordinal);
                foreach (Tuple<int, bool[]> t in teachers)
                {
                    if (!TeacherFlagsMatchSubject(t.Item2, ss))
                        continue;
                    foreach (Tuple<int, string, string> r in notAv)
                    {
                        if (r.Item1 != t.Item1) continue;
                        string key = r.Item2 + "|" + r.Item3;
                        if (!added.Add(key))
                            continue;
                        Exec(conn, "INSERT INTO SubjectTeacherNotAvailable (SubjectIndex, DayName, HourName) VALUES (?, ?, ?)",
                            ss, r.Item2, r.Item3);
                    }
                }
            }
            AccessDb.SetMeta("SubjectTeacherNASeeded", "1");
        }

        /// <summary>
        /// A teacher matches a subject when flagged for it directly. A teacher also matches when
        /// SchoolConstants classes the subject as social studies and the teacher is flagged at
        /// index 7, 8 or 10. Null flags or an out-of-range index never match.
        /// </summary>
        private static bool TeacherFlagsMatchSubject(bool[] flags, int subjectIndex)
        {
            if (flags == null || subjectIndex < 0 || subjectIndex >= SchoolConstants.SubjectCount) return false;
            if (flags[subjectIndex]) return true;
            return SchoolConstants.IsSocialStudiesSubject(subjectIndex) && (flags[7] || flags[8] || flags[10]);
        }

        /// <summary>
        /// Runs a statement whose ? placeholders AccessDb.BindPositional fills in order from
        /// values. The command is disposed after it executes.
        /// </summary>
        private static void Exec(SQLiteConnection conn, string sql, params object[] values)
        {
            using (SQLiteCommand c = AccessDb.NewCommand(sql, conn))
            {
                AccessDb.BindPositional(c, values);
                c.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs the DDL only when TableExists reports the table missing. An existing table keeps
        /// its current columns even if the DDL differs.
        /// </summary>
        private static void CreateIfMissing(SQLiteConnection conn, string table, string ddl)
        {
            if (AccessDb.TableExists(conn, table)) return;
            using (SQLiteCommand c = AccessDb.NewCommand(ddl, conn))
                c.ExecuteNonQuery();
        }

        /// <summary>
        /// Names are bracketed in the statement text because placeholders cannot stand for
        /// identifiers. The ColumnExists check makes repeated calls do nothing.
        /// </summary>
        private static void AddColumnIfMissing(SQLiteConnection conn, string table, string column, string typeSql)
        {
            if (AccessDb.ColumnExists(conn, table, column)) return;
            using (SQLiteCommand c = AccessDb.NewCommand("ALTER TABLE [" + table + "] ADD COLUMN [" + column + "] " + typeSql, conn))
                c.ExecuteNonQuery();
        }
    }
}

/*
 * Creates each table the local SQLite database needs when no table of that name exists yet.
 * EnsureTables runs a fixed list of CREATE TABLE statements through CreateIfMissing on the shared
 * connection from OpenForSchema, then sets a static flag so later calls return at once. Reset
 * clears that flag after AccessDb closes the connection for maintenance. Only the presence of a
 * table is checked, so an existing table with different columns is left unchanged. Tables with an
 * Id, index or key column declare it as PRIMARY KEY, while link, slot and cell tables declare no
 * key and accept duplicate rows.
 */
using System;
using System.Data.SQLite;

namespace Zensalix.Services.Access
{
    /// <summary>مخطط SQLite المحلي (إنشاء الجداول الناقصة).</summary>
    public static class AccessSchema
    {
        /// <summary>
        /// Not protected by a lock. If a statement throws, _done stays false, and the next call
        /// continues, skipping tables already created.
        /// </summary>
        static bool _done;

        public static void EnsureTables()
        {
            if (_done) return;
            // OpenForSchema is used instead of Open because EnsureReady calls this method while
            // _schemaReady is still false, and Open would start EnsureReady again.
            SQLiteConnection conn = AccessDb.OpenForSchema();
            // SQLite reads TEXT(64) as plain TEXT affinity and does not enforce the length, so
            // longer values are still stored.
            CreateIfMissing(conn, "AppMeta",
                "CREATE TABLE AppMeta (MetaKey TEXT(64) PRIMARY KEY, MetaValue TEXT)");
            // Institution, PrintSettings, ScheduleSettings and the other Id-keyed settings tables
            // are only created here. No row is inserted into any of them.
            CreateIfMissing(conn, "Institution",
                "CREATE TABLE Institution (Id INTEGER PRIMARY KEY, Name TEXT, Wilaya TEXT(100), Commune TEXT(100), Phone TEXT(50))");
            CreateIfMissing(conn, "PrintSettings",
                "CREATE TABLE PrintSettings (Id INTEGER PRIMARY KEY, TeacherShowSubject INTEGER, TeacherShowRoom INTEGER, GroupShowTeacher INTEGER, GroupShowRoom INTEGER, TableLayout INTEGER)");
            // Keyed by level index, so each level holds at most one group count; TeacherCounts
            // does the same per subject index.
            CreateIfMissing(conn, "GroupCounts",
                "CREATE TABLE GroupCounts (LevelIndex INTEGER PRIMARY KEY, GroupCount INTEGER)");
            CreateIfMissing(conn, "TeacherCounts",
                "CREATE TABLE TeacherCounts (SubjectIndex INTEGER PRIMARY KEY, TeacherCount INTEGER)");
            CreateIfMissing(conn, "Subjects",
                "CREATE TABLE Subjects (Id INTEGER PRIMARY KEY, Code TEXT(20), NameAr TEXT(100), SortOrder INTEGER)");
            CreateIfMissing(conn, "Teachers",
                "CREATE TABLE Teachers (Id INTEGER PRIMARY KEY, Name TEXT(200), Email TEXT(200), Phone TEXT(50), Subjects TEXT(255))");
            // No key or uniqueness is declared, so the same teacher-subject pair can be stored
            // twice. The same holds for Assignments, GroupRoomAssigns and the slot tables below.
            CreateIfMissing(conn, "TeacherSubjects",
                "CREATE TABLE TeacherSubjects (TeacherId INTEGER, SubjectId INTEGER)");
            CreateIfMissing(conn, "Assignments",
                "CREATE TABLE Assignments (TeacherId INTEGER, LevelIndex INTEGER, GroupNum INTEGER, SubjectIndex INTEGER)");
            CreateIfMissing(conn, "DbRelations",
                "CREATE TABLE DbRelations (RelKey TEXT(64) PRIMARY KEY, ParentTable TEXT(64), ChildTable TEXT(64), ParentKey TEXT(64), ChildKey TEXT(64), OnDelete TEXT(32), Notes TEXT)");
            // Each cell stores both display text (Subject, Teacher, Room, Students) and numeric
            // ids. SavedAt is plain text.
            CreateIfMissing(conn, "TimetableCells",
                "CREATE TABLE TimetableCells (Kind INTEGER, EntityName TEXT(200), DayName TEXT(50), HourName TEXT(50), Subject TEXT(200), Teacher TEXT(200), Room TEXT(200), Students TEXT(200), ActivityId TEXT(50), SavedAt TEXT(30), TeacherId INTEGER, SubjectId INTEGER, SubjectComponent INTEGER, RoomId INTEGER, EntityTeacherId INTEGER, EntityRoomId INTEGER)");
            // No key on LevelIndex and SubjectIndex, so one level-subject pair may appear in more
            // than one row.
            CreateIfMissing(conn, "CurriculumEntries",
                "CREATE TABLE CurriculumEntries (LevelIndex INTEGER, SubjectIndex INTEGER, NbCr INTEGER, NbTd INTEGER, NbTp INTEGER, Coef INTEGER, HasRattrapage INTEGER)");
            CreateIfMissing(conn, "ScheduleSettings",
                "CREATE TABLE ScheduleSettings (Id INTEGER PRIMARY KEY, MorningCount INTEGER, EveningCount INTEGER, SlotMinutes INTEGER, MorningStart TEXT(20), EveningStart TEXT(20), IncludeLunchBreak INTEGER, HourCount INTEGER, DayCount INTEGER)");
            CreateIfMissing(conn, "ScheduleDays",
                "CREATE TABLE ScheduleDays (DayIndex INTEGER PRIMARY KEY, DayName TEXT(50), IsActive INTEGER)");
            CreateIfMissing(conn, "ScheduleHours",
                "CREATE TABLE ScheduleHours (HourIndex INTEGER PRIMARY KEY, HourName TEXT(50), EndName TEXT(50), Period TEXT(50), IsActive INTEGER)");
            CreateIfMissing(conn, "RoomTypes",
                "CREATE TABLE RoomTypes (TypeIndex INTEGER PRIMARY KEY, TypeCode TEXT(10), Prefix TEXT(50), RoomCount INTEGER)");
            CreateIfMissing(conn, "Rooms",
                "CREATE TABLE Rooms (Id INTEGER PRIMARY KEY, TypeIndex INTEGER, RoomName TEXT(100), IsCustom INTEGER)");
            CreateIfMissing(conn, "GroupRoomAssigns",
                "CREATE TABLE GroupRoomAssigns (LevelIndex INTEGER, GroupNum INTEGER, RoomId INTEGER)");
            CreateIfMissing(conn, "TefwijSettings",
                "CREATE TABLE TefwijSettings (Id INTEGER PRIMARY KEY, InfoAssignment INTEGER, ArtAssignment INTEGER, TdGrouping INTEGER)");
            CreateIfMissing(conn, "StudyBlocks",
                "CREATE TABLE StudyBlocks (DayName TEXT(50), HourName TEXT(50), LevelIndex INTEGER)");
            CreateIfMissing(conn, "TeacherNotAvailable",
                "CREATE TABLE TeacherNotAvailable (TeacherId INTEGER, DayName TEXT(50), HourName TEXT(50))");
            CreateIfMissing(conn, "RattrapagePreferredSlots",
                "CREATE TABLE RattrapagePreferredSlots (SubjectIndex INTEGER, DayName TEXT(50), HourName TEXT(50))");
            CreateIfMissing(conn, "RattrapageSettings",
                "CREATE TABLE RattrapageSettings (Id INTEGER PRIMARY KEY, ScheduleMode INTEGER, GroupSameHour INTEGER)");
            CreateIfMissing(conn, "ExtraConstraintSettings",
                "CREATE TABLE ExtraConstraintSettings (Id INTEGER PRIMARY KEY, StudentsEarlyStart INTEGER, TeacherMinHoursDaily INTEGER, TeacherMinHoursValue INTEGER, TeacherMaxHoursDaily INTEGER, TeacherMaxHoursValue INTEGER, TeacherMaxGapsWeek INTEGER, TeacherMaxGapsValue INTEGER, TeacherMaxHoursContinuously INTEGER, TeacherMaxHoursContinuouslyValue INTEGER, TeacherMinMorningHours INTEGER, TeacherMinMorningHoursValue INTEGER, TeacherMaxMorningHours INTEGER, TeacherMaxMorningHoursValue INTEGER, TeacherMinEveningHours INTEGER, TeacherMinEveningHoursValue INTEGER, TeacherMaxEveningHours INTEGER, TeacherMaxEveningHoursValue INTEGER, StudentsFullMorning INTEGER, StudentsMinMorningHoursValue INTEGER, StudentsEarlyEveningStart INTEGER, StudentsFullEvening INTEGER, StudentsMinEveningHoursValue INTEGER, StudentsMobileSameRoomPerPeriod INTEGER, SubjectPreferredStarts INTEGER, SubjectRejectedStarts INTEGER, FrEnNotSamePeriod INTEGER, NoRepeatSocialStudiesSameDay INTEGER, RequireNoRepeatSubjectSameDay INTEGER, SubjectPreferredRooms INTEGER, SpoPreferredRoomTypes TEXT(50), PhyTpPreferredRoomTypes TEXT(50), SnvTpPreferredRoomTypes TEXT(50), InfoPreferredRoomTypes TEXT(50))");
            CreateIfMissing(conn, "ExtraPreferredSubjects",
                "CREATE TABLE ExtraPreferredSubjects (SubjectIndex INTEGER)");
            CreateIfMissing(conn, "ExtraPreferredHours",
                "CREATE TABLE ExtraPreferredHours (HourName TEXT(50), SubjectIndex INTEGER)");
            CreateIfMissing(conn, "ExtraRejectedSubjects",
                "CREATE TABLE ExtraRejectedSubjects (SubjectIndex INTEGER)");
            CreateIfMissing(conn, "ExtraRejectedHours",
                "CREATE TABLE ExtraRejectedHours (HourName TEXT(50), SubjectIndex INTEGER)");
            CreateIfMissing(conn, "SubjectTeacherNotAvailable",
                "CREATE TABLE SubjectTeacherNotAvailable (SubjectIndex INTEGER, DayName TEXT(50), HourName TEXT(50))");
            CreateIfMissing(conn, "MailSettings",
                "CREATE TABLE MailSettings (Id INTEGER PRIMARY KEY, GmailAddress TEXT(200), AppPasswordEnc TEXT, MailSubject TEXT, MailBody TEXT)");
            // GenIndex is the key here, and the same column name appears in GenerationCells, whose
            // other columns repeat the TimetableCells layout without SavedAt. No foreign key joins
            // the two.
            CreateIfMissing(conn, "Generations",
                "CREATE TABLE Generations (GenIndex INTEGER PRIMARY KEY, ResultDirectory TEXT, SoftConflictsWeight REAL, SoftBrokenCount INTEGER, SoftSatisfiedPercent REAL, HardSatisfiedPercent REAL, IsActive INTEGER)");
            CreateIfMissing(conn, "GenerationCells",
                "CREATE TABLE GenerationCells (GenIndex INTEGER, Kind INTEGER, EntityName TEXT(200), DayName TEXT(50), HourName TEXT(50), Subject TEXT(200), Teacher TEXT(200), Room TEXT(200), Students TEXT(200), ActivityId TEXT(50), TeacherId INTEGER, SubjectId INTEGER, SubjectComponent INTEGER, RoomId INTEGER, EntityTeacherId INTEGER, EntityRoomId INTEGER)");
            // Set only after every statement above has run without throwing.
            _done = true;
        }

        internal static void Reset()
        {
            // Called from AccessDb.CloseForMaintenance so that the next EnsureTables checks the
            // database again.
            _done = false;
        }

        static void CreateIfMissing(SQLiteConnection conn, string table, string ddl)
        {
            // TableExists compares names case-insensitively. The DDL runs outside any transaction,
            // so each new table is committed on its own.
            if (AccessDb.TableExists(conn, table)) return;
            using (var cmd = AccessDb.NewCommand(ddl, conn))
                cmd.ExecuteNonQuery();
        }
    }
}

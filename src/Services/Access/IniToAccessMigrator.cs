/*
 * Copies legacy settings from INI files and a generations folder into the database, at most once
 * per database, with the meta value "IniMigrated" as the guard. RunIfNeeded checks that flag. When
 * no legacy source exists it only records the flag and schema version 12. Otherwise MigrateAll
 * parses each file into a section-to-key dictionary and passes typed objects to the matching
 * service's Save. After a successful import the flag and schema version are stored, and only then
 * are the legacy files renamed to .bak. Any exception during import is wrapped in an
 * InvalidOperationException, and the flags and files are left as they were, so the next call
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Data.SQLite;
using Zensalix.Models;

namespace Zensalix.Services.Access
{
    /// <summary>
    /// هجرة لمرة واحدة: ترحل ملفات INI + مجلد generations/ إلى قاعدة البيانات.
    /// بعد الهجرة تُعاد تسمية الملفات القديمة إلى ‎.bak.
    /// </summary>
    public static class IniToAccessMigrator
    {
        /// <summary>
        /// Returns immediately once "IniMigrated" is exactly "1" under an ordinal comparison. Any
        /// other stored value, including the "0" fallback for a missing key, lets migration
        /// proceed.
        /// </summary>
        public static void RunIfNeeded()
        {
            if (string.Equals(AccessDb.GetMeta("IniMigrated", "0"), "1", StringComparison.Ordinal))
                return;

            // A fresh install with no legacy files and no generations directory gets the flag and
            // schema version 12 recorded without importing anything, so later starts skip these
            // file checks.
            if (!AnyIniPresent())
            {
                AccessDb.SetMeta("IniMigrated", "1");
                AccessDb.SetMeta("SchemaVersion", 12.ToString());
                return;
            }

            try
            {
                // If any step throws, neither meta value is written and no file is renamed, so the
                // whole import runs again on the next call.
                MigrateAll();
                AccessDb.SetMeta("IniMigrated", "1");
                AccessDb.SetMeta("SchemaVersion", 12.ToString());
                // Archiving runs after the flag is stored, and its own errors are swallowed. A
                // failed rename therefore leaves the INI files in place but cannot trigger another
                // import.
                ArchiveIniFiles();
            }
            catch (Exception ex)
            {
                // The Arabic message is followed by the inner message on a new line, and the
                // original exception is kept as InnerException.
                throw new InvalidOperationException("فشل استيراد البيانات من ملفات INI إلى قاعدة البيانات.\n" + ex.Message, ex);
            }
        }

        private static bool AnyIniPresent()
        {
            // Any one of the four INI files or the generations directory is enough to start
            // migration. The directory check does not look for meta.ini, so MigrateGenerations may
            // still import nothing.
            return File.Exists(AppPaths.SchoolIni)
                || File.Exists(AppPaths.InstitutionIni)
                || File.Exists(AppPaths.TimetableIni)
                || File.Exists(AppPaths.MailIni)
                || Directory.Exists(Path.Combine(AppPaths.WorkDirectory, "generations"));
        }

        private static void MigrateAll()
        {
            // Institution and print settings come from the same file, read once. When the file is
            // absent, neither Save is called.
            if (File.Exists(AppPaths.InstitutionIni))
            {
                var inst = IniFile.ReadAll(AppPaths.InstitutionIni);
                InstitutionService.Save(new InstitutionInfo
                {
                    Name = IniFile.ReadString(inst, "Institution", "Name", string.Empty),
                    Wilaya = IniFile.ReadString(inst, "Institution", "Wilaya", string.Empty),
                    Commune = IniFile.ReadString(inst, "Institution", "Commune", string.Empty),
                    Phone = IniFile.ReadString(inst, "Institution", "Phone", string.Empty)
                });
                // Print flags are read from the "Print" section. TeacherShowSubject falls back to
                // false and the other three fall back to true.
                PrintSettingsService.Save(new PrintContentSettings
                {
                    TeacherShowSubject = IniFile.ReadBool(inst, "Print", "TeacherShowSubject", false),
                    TeacherShowRoom = IniFile.ReadBool(inst, "Print", "TeacherShowRoom", true),
                    GroupShowTeacher = IniFile.ReadBool(inst, "Print", "GroupShowTeacher", true),
                    GroupShowRoom = IniFile.ReadBool(inst, "Print", "GroupShowRoom", true)
                });
            }

            // The six school-derived steps run only when the school file exists. The timetable,
            // mail and generations steps always run, and each checks its own files.
            if (File.Exists(AppPaths.SchoolIni))
            {
                var school = IniFile.ReadAll(AppPaths.SchoolIni);
                MigrateSchoolCore(school);
                MigrateCurriculum(school);
                MigrateSchedule(school);
                MigrateFacility(school);
                MigrateTimeConstraints(school);
                MigrateExtraConstraints(school);
            }

            MigrateTimetable();
            MigrateMail();
            MigrateGenerations();
        }

        private static void MigrateSchoolCore(Dictionary<string, Dictionary<string, string>> school)
        {
            // Keys are 1-based and arrays are 0-based: groups[0] is read from "Level1". The arrays
            // have exactly LevelCount and SubjectCount entries, and a missing key falls back to 0.
            var groups = new int[SchoolConstants.LevelCount];
            for (int i = 0; i < SchoolConstants.LevelCount; i++)
                groups[i] = IniFile.ReadInt(school, "Groups", "Level" + (i + 1), 0);
            SchoolDataService.SaveGroupCounts(groups);

            var counts = new int[SchoolConstants.SubjectCount];
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
                counts[i] = IniFile.ReadInt(school, "TeacherCounts", "Subject" + (i + 1), 0);
            SchoolDataService.SaveTeacherCounts(counts);

            var teachers = new List<Teacher>();
            // Teachers are stored flat in one section, with a Count and numbered key prefixes: the
            // teacher at loop index 0 uses T1_Id, T1_Name and so on. A missing Count gives zero
            // iterations, and an empty list is saved.
            int tn = IniFile.ReadInt(school, "Teachers", "Count", 0);
            for (int i = 0; i < tn; i++)
            {
                string p = "T" + (i + 1) + "_";
                var t = new Teacher
                {
                    Id = IniFile.ReadInt(school, "Teachers", p + "Id", 0),
                    Name = IniFile.ReadString(school, "Teachers", p + "Name", string.Empty),
                    Email = IniFile.ReadString(school, "Teachers", p + "Email", string.Empty),
                    Phone = IniFile.ReadString(school, "Teachers", p + "Phone", string.Empty)
                };
                // The subject text is parsed into the Subjects collection that the new Teacher
                // already holds, rather than being assigned.
                SchoolDataService.SubjectFlagsFromString(
                    IniFile.ReadString(school, "Teachers", p + "Subjects", string.Empty), t.Subjects);
                teachers.Add(t);
            }
            SchoolDataService.SaveTeachers(teachers);

            var assigns = new List<Assignment>();
            // Assignments follow the same Count-plus-prefix pattern with "A". The level, group,
            // subject and teacher numbers are stored as read, without range checks or matching
            // against the teachers loaded above.
            int an = IniFile.ReadInt(school, "Assignments", "Count", 0);
            for (int i = 0; i < an; i++)
            {
                string p = "A" + (i + 1) + "_";
                assigns.Add(new Assignment
                {
                    TeacherId = IniFile.ReadInt(school, "Assignments", p + "TeacherId", 0),
                    LevelIndex = IniFile.ReadInt(school, "Assignments", p + "Level", 0),
                    GroupNum = IniFile.ReadInt(school, "Assignments", p + "Group", 0),
                    SubjectIndex = IniFile.ReadInt(school, "Assignments", p + "Subject", 0)
                });
            }
            SchoolDataService.SaveAssignments(assigns);
        }

        private static void MigrateCurriculum(Dictionary<string, Dictionary<string, string>> school)
        {
            // Without a "Curriculum" section, the empty matrix gets the defaults from ApplyDefault
            // instead of being saved with zeros.
            var matrix = CurriculumService.CreateEmpty();
            if (!school.ContainsKey("Curriculum"))
            {
                CurriculumService.ApplyDefault(matrix);
                CurriculumService.Save(matrix);
                return;
            }
            for (int l = 0; l < SchoolConstants.LevelCount; l++)
            {
                for (int s = 0; s < SchoolConstants.SubjectCount; s++)
                {
                    // The key uses the subject code, not the subject index. For level index 1 and
                    // a code "X", the prefix is "L2_SX_", giving keys such as "L2_SX_CR". Missing
                    // hour keys fall back to 0 and a missing COEF falls back to 1.
                    string p = "L" + (l + 1) + "_S" + SchoolConstants.SubjectCodes[s] + "_";
                    var e = matrix[l, s];
                    e.NbCr = IniFile.ReadInt(school, "Curriculum", p + "CR", 0);
                    e.NbTd = IniFile.ReadInt(school, "Curriculum", p + "TD", 0);
                    e.NbTp = IniFile.ReadInt(school, "Curriculum", p + "TP", 0);
                    e.Coef = IniFile.ReadInt(school, "Curriculum", p + "COEF", 1);
                    e.HasRattrapage = IniFile.ReadBool(school, "Curriculum", p + "RAT", false);
                }
            }
            CurriculumService.Save(matrix);
        }

        private static void MigrateSchedule(Dictionary<string, Dictionary<string, string>> school)
        {
            // Every Schedule key falls back to the value already in the default configuration, so
            // absent keys keep their defaults. With no section at all, the defaults are saved
            // unchanged.
            var cfg = ScheduleService.CreateDefault();
            if (!school.ContainsKey("Schedule"))
            {
                ScheduleService.Save(cfg);
                return;
            }
            cfg.MorningCount = IniFile.ReadInt(school, "Schedule", "MorningCount", cfg.MorningCount);
            cfg.EveningCount = IniFile.ReadInt(school, "Schedule", "EveningCount", cfg.EveningCount);
            cfg.SlotMinutes = IniFile.ReadInt(school, "Schedule", "SlotMinutes", cfg.SlotMinutes);
            cfg.MorningStart = IniFile.ReadString(school, "Schedule", "MorningStart", cfg.MorningStart);
            cfg.EveningStart = IniFile.ReadString(school, "Schedule", "EveningStart", cfg.EveningStart);
            cfg.IncludeLunchBreak = IniFile.ReadBool(school, "Schedule", "IncludeLunchBreak", cfg.IncludeLunchBreak);
            for (int i = 0; i < cfg.DayCount; i++)
            {
                cfg.Days[i].Active = IniFile.ReadBool(school, "Schedule", "Day" + (i + 1) + "Active", cfg.Days[i].Active);
                // A day name replaces the default only when it is non-empty. The null fallback
                // lets a missing key be told apart from a stored name.
                string nm = IniFile.ReadString(school, "Schedule", "Day" + (i + 1) + "Name", null);
                if (!string.IsNullOrEmpty(nm)) cfg.Days[i].Name = nm;
            }
            // A positive HourCount is capped at 12. For example, a stored 15 reads only H1_
            // through H12_, and a missing hour slot is created before its fields are filled.
            int hn = IniFile.ReadInt(school, "Schedule", "HourCount", 0);
            if (hn > 0)
            {
                cfg.HourCount = Math.Min(hn, 12);
                for (int i = 0; i < cfg.HourCount; i++)
                {
                    if (cfg.Hours[i] == null) cfg.Hours[i] = new ScheduleHour();
                    string p = "H" + (i + 1) + "_";
                    cfg.Hours[i].Name = IniFile.ReadString(school, "Schedule", p + "Name", cfg.Hours[i].Name);
                    cfg.Hours[i].EndName = IniFile.ReadString(school, "Schedule", p + "End", cfg.Hours[i].EndName);
                    cfg.Hours[i].Period = IniFile.ReadString(school, "Schedule", p + "Period", cfg.Hours[i].Period);
                    cfg.Hours[i].Active = IniFile.ReadBool(school, "Schedule", p + "Active", cfg.Hours[i].Active);
                }
            }
            else ScheduleService.RebuildHours(cfg);
            ScheduleService.Save(cfg);
        }

        private static void MigrateFacility(Dictionary<string, Dictionary<string, string>> school)
        {
            // There is one entry per room-type index (five in all), each starting with its default
            // prefix and a count of 0.
            var types = new RoomTypeConfig[5];
            for (int i = 0; i < types.Length; i++)
                types[i] = new RoomTypeConfig { Prefix = FacilityConstants.RoomTypeDefaultPrefix[i], Count = 0 };

            // إن لم يُعثر على مفتاح S_Count فعّل الافتراضي (S=8, L=1).
            bool hasRoomTypes = school.ContainsKey("RoomTypes") && school["RoomTypes"].ContainsKey("S_Count");
            if (!hasRoomTypes)
            {
                // In the fallback case only type indices 0 and 1 receive counts; the other three
                // stay at 0.
                types[0].Count = 8;
                types[1].Count = 1;
            }
            else
            {
                for (int i = 0; i < 5; i++)
                {
                    string code = FacilityConstants.RoomTypeCodes[i];
                    string pref = IniFile.ReadString(school, "RoomTypes", code + "_Prefix",
                        FacilityConstants.RoomTypeDefaultPrefix[i]);
                    // A blank prefix reverts to the default, and the count is clamped to 0..50.
                    // For example, -3 becomes 0 and 80 becomes 50.
                    if (string.IsNullOrWhiteSpace(pref)) pref = FacilityConstants.RoomTypeDefaultPrefix[i];
                    int cnt = IniFile.ReadInt(school, "RoomTypes", code + "_Count", 0);
                    if (cnt < 0) cnt = 0;
                    if (cnt > 50) cnt = 50;
                    types[i].Prefix = pref.Trim();
                    types[i].Count = cnt;
                }
            }
            FacilityService.SaveRoomTypeConfigs(types);

            var rooms = new List<Room>();
            int rn = IniFile.ReadInt(school, "Rooms", "Count", 0);
            for (int i = 0; i < rn; i++)
            {
                string p = "R" + (i + 1) + "_";
                // The type code falls back to "S", and a code that RoomTypeIndexByCode does not
                // recognise (index below 0) maps to type index 0 instead of skipping the room. A
                // missing Id falls back to the room's 1-based position.
                string code = IniFile.ReadString(school, "Rooms", p + "Type", "S");
                int ti = FacilityService.RoomTypeIndexByCode(code);
                if (ti < 0) ti = 0;
                rooms.Add(new Room
                {
                    Id = IniFile.ReadInt(school, "Rooms", p + "Id", (i + 1)),
                    TypeIndex = ti,
                    Name = IniFile.ReadString(school, "Rooms", p + "Name", string.Empty),
                    Custom = IniFile.ReadBool(school, "Rooms", p + "Custom", false)
                });
            }
            FacilityService.SaveRooms(rooms);

            var assigns = new List<GroupRoomAssign>();
            // Group-to-room links are copied as read. RoomId is not checked against the rooms
            // saved just above.
            int gn = IniFile.ReadInt(school, "GroupRooms", "Count", 0);
            for (int i = 0; i < gn; i++)
            {
                string p = "G" + (i + 1) + "_";
                assigns.Add(new GroupRoomAssign
                {
                    LevelIndex = IniFile.ReadInt(school, "GroupRooms", p + "Level", 0),
                    GroupNum = IniFile.ReadInt(school, "GroupRooms", p + "Group", 0),
                    RoomId = IniFile.ReadInt(school, "GroupRooms", p + "RoomId", 0)
                });
            }
            FacilityService.SaveGroupRoomAssigns(assigns);

            // Each setting falls back to the value in DefaultTefwijSettings, so a school file
            // without a "Tefwij" section saves the defaults.
            var tf = FacilityService.DefaultTefwijSettings();
            tf.InfoAssignment = IniFile.ReadInt(school, "Tefwij", "InfoAssignment", tf.InfoAssignment);
            tf.ArtAssignment = IniFile.ReadInt(school, "Tefwij", "ArtAssignment", tf.ArtAssignment);
            tf.TdGrouping = IniFile.ReadInt(school, "Tefwij", "TdGrouping", tf.TdGrouping);
            FacilityService.SaveTefwijSettings(tf);
        }

        private static void MigrateTimeConstraints(Dictionary<string, Dictionary<string, string>> school)
        {
            // StudyBlocks → TimeSlot لجميع المستويات الأربعة
            var list = new List<TimeSlot>();
            // Here the loop counter itself is 1-based, matching keys Day1..DayN. Entries with a
            // blank day or hour are skipped. AddTimeSlot is called once per level for each
            // remaining pair, so n usable entries make n × LevelCount calls.
            int n = IniFile.ReadInt(school, "StudyBlocks", "Count", 0);
            for (int i = 1; i <= n; i++)
            {
                string d = IniFile.ReadString(school, "StudyBlocks", "Day" + i, string.Empty).Trim();
                string h = IniFile.ReadString(school, "StudyBlocks", "Hour" + i, string.Empty).Trim();
                if (d.Length == 0 || h.Length == 0) continue;
                for (int lvl = 0; lvl < SchoolConstants.LevelCount; lvl++)
                    TimeConstraintsService.AddTimeSlot(list, d, h, lvl);
            }
            TimeConstraintsService.SaveStudyBlocks(list);

            // TeacherNA
            var tl = new List<TeacherTimeSlot>();
            // The count variable is reused for the teacher section. Rows with a teacher id of 0 or
            // less, or with a blank day or hour, are dropped.
            n = IniFile.ReadInt(school, "TeacherNA", "Count", 0);
            for (int i = 1; i <= n; i++)
            {
                int tid = IniFile.ReadInt(school, "TeacherNA", "TeacherId" + i, 0);
                string d = IniFile.ReadString(school, "TeacherNA", "Day" + i, string.Empty).Trim();
                string h = IniFile.ReadString(school, "TeacherNA", "Hour" + i, string.Empty).Trim();
                if (tid <= 0 || d.Length == 0 || h.Length == 0) continue;
                tl.Add(new TeacherTimeSlot { TeacherId = tid, DayName = d, HourName = h });
            }
            TimeConstraintsService.SaveTeacherNA(tl);
        }

        private static void MigrateExtraConstraints(Dictionary<string, Dictionary<string, string>> school)
        {
            // Every field below is overwritten with an explicit fallback, so the values from
            // Default survive only in fields not listed here.
            var ec = ExtraConstraintsService.Default();
            ec.StudentsEarlyStart = IniFile.ReadBool(school, "ExtraConstraints", "StudentsEarlyStart", false);
            ec.TeacherMinHoursDaily = IniFile.ReadBool(school, "ExtraConstraints", "TeacherMinHoursDaily", false);
            ec.TeacherMinHoursValue = IniFile.ReadInt(school, "ExtraConstraints", "TeacherMinHoursValue", 2);
            ec.TeacherMaxHoursDaily = IniFile.ReadBool(school, "ExtraConstraints", "TeacherMaxHoursDaily", false);
            ec.TeacherMaxHoursValue = IniFile.ReadInt(school, "ExtraConstraints", "TeacherMaxHoursValue", 6);
            ec.TeacherMaxGapsWeek = IniFile.ReadBool(school, "ExtraConstraints", "TeacherMaxGapsWeek", false);
            ec.TeacherMaxGapsValue = IniFile.ReadInt(school, "ExtraConstraints", "TeacherMaxGapsValue", 2);
            ec.TeacherMaxHoursContinuously = IniFile.ReadBool(school, "ExtraConstraints", "TeacherMaxHoursContinuously", false);
            ec.TeacherMaxHoursContinuouslyValue = IniFile.ReadInt(school, "ExtraConstraints", "TeacherMaxHoursContinuouslyValue", 3);
            ec.StudentsFullMorning = IniFile.ReadBool(school, "ExtraConstraints", "StudentsFullMorning", false);
            ec.SubjectPreferredStarts = IniFile.ReadBool(school, "ExtraConstraints", "SubjectPreferredStarts", false);
            // Either of the two legacy keys being true turns on FrEnNotSamePeriod.
            ec.FrEnNotSamePeriod = IniFile.ReadBool(school, "ExtraConstraints", "FrEnNotSamePeriod", false)
                || IniFile.ReadBool(school, "ExtraConstraints", "FrEnNotSameDay", false);

            // Subject codes may be separated by comma, semicolon or pipe, and each is trimmed.
            // Codes whose index is negative or past the array length are ignored.
            string subC = IniFile.ReadString(school, "ExtraConstraints", "PreferredSubjects", string.Empty);
            if (!string.IsNullOrWhiteSpace(subC))
                foreach (string raw in subC.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int idx = SchoolConstants.SubjectIndexByCode(raw.Trim());
                    if (idx >= 0 && idx < ec.PreferredSubjects.Length) ec.PreferredSubjects[idx] = true;
                }

            var hours = new List<string>();
            // Start hours are trimmed and de-duplicated in first-seen order. For example, "8,9;8"
            // yields ["8","9"].
            string h = IniFile.ReadString(school, "ExtraConstraints", "PreferredStartHours", string.Empty);
            if (!string.IsNullOrWhiteSpace(h))
                foreach (string raw in h.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string k = raw.Trim();
                    if (k.Length > 0 && !hours.Contains(k)) hours.Add(k);
                }
            // If no subject ended up preferred, the parsed hours are not stored anywhere.
            if (hours.Count > 0)
            {
                // النظام القديم كان توزيعاً واحداً للمواد المفضلة؛ ننسخه لجميع المواد المختارة.
                for (int i = 0; i < SchoolConstants.SubjectCount; i++)
                    if (ec.PreferredSubjects[i]) ec.SetPreferredHours(i, hours);
            }
            ExtraConstraintsService.Save(ec);
        }

        private static void MigrateTimetable()
        {
            // The dedicated timetable file is preferred. The school file is tried only when the
            // first source yields zero cells, and Save is not called when both are empty.
            var cells = LoadTimetableCells(AppPaths.TimetableIni);
            if (cells.Count == 0 && File.Exists(AppPaths.SchoolIni))
                cells = LoadTimetableCells(AppPaths.SchoolIni);
            if (cells.Count > 0)
                TimetableService.Save(cells);
        }

        /// <summary>
        /// A missing file returns an empty list, which callers treat as "nothing to import".
        /// </summary>
        private static List<TimetableCell> LoadTimetableCells(string path)
        {
            var list = new List<TimetableCell>();
            if (!File.Exists(path)) return list;
            var ini = IniFile.ReadAll(path);
            string sec = "Timetable";
            int n = IniFile.ReadInt(ini, sec, "Count", 0);
            // The cell count is read from "Timetable" first. If that Count is 0 or missing, the
            // "Slots" section and its Count are used instead, and every cell key is then read from
            // the chosen section.
            if (n <= 0) { sec = "Slots"; n = IniFile.ReadInt(ini, sec, "Count", 0); }
            for (int i = 0; i < n; i++)
            {
                string p = "C" + (i + 1) + "_";
                list.Add(new TimetableCell
                {
                    Kind = (TimetableKind)IniFile.ReadInt(ini, sec, p + "Kind", 0),
                    Name = IniFile.ReadString(ini, sec, p + "Name", string.Empty),
                    DayName = IniFile.ReadString(ini, sec, p + "Day", string.Empty),
                    HourName = IniFile.ReadString(ini, sec, p + "Hour", string.Empty),
                    Subject = IniFile.ReadString(ini, sec, p + "Subject", string.Empty),
                    Teacher = IniFile.ReadString(ini, sec, p + "Teacher", string.Empty),
                    Room = IniFile.ReadString(ini, sec, p + "Room", string.Empty),
                    Students = IniFile.ReadString(ini, sec, p + "Students", string.Empty),
                    ActivityId = IniFile.ReadString(ini, sec, p + "ActivityId", string.Empty)
                });
            }
            return list;
        }

        private static void MigrateMail()
        {
            if (!File.Exists(AppPaths.MailIni)) return;
            var ini = IniFile.ReadAll(AppPaths.MailIni);
            var def = MailService.Default();
            string sec = "Gmail";
            // The address and stored password text are trimmed and copied as read, with no
            // conversion. Subject and body fall back to MailService's defaults.
            string address = IniFile.ReadString(ini, sec, "Address", string.Empty).Trim();
            string enc = IniFile.ReadString(ini, sec, "AppPasswordEnc", string.Empty).Trim();
            string subject = IniFile.ReadString(ini, sec, "Subject", def.DefaultSubject);
            // Literal backslash-n sequences become real newlines. All CRLF and CR endings are then
            // unified to LF and re-encoded as literal backslash-n for storage. For example,
            // "a\\nb\r\nc" becomes "a\nb\nc" and is stored as "a\\nb\\nc".
            string body = IniFile.ReadString(ini, sec, "Body", def.DefaultBody).Replace("\\n", "\n");
            string bodyStore = (body ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");
            // Deleting and inserting row 1 inside one transaction replaces the single settings row
            // as one unit. The four values are passed in the same order as the ? placeholders.
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM MailSettings WHERE Id=1");
                AccessDb.Execute(conn, tx,
                    "INSERT INTO MailSettings (Id, GmailAddress, AppPasswordEnc, MailSubject, MailBody) VALUES (1, ?, ?, ?, ?)",
                    AccessDb.P("@a", address), AccessDb.P("@p", enc), AccessDb.P("@s", subject ?? ""), AccessDb.P("@b", bodyStore));
            });
        }

        private static void MigrateGenerations()
        {
            string genDir = Path.Combine(AppPaths.WorkDirectory, "generations");
            string metaPath = Path.Combine(genDir, "meta.ini");
            // Without meta.ini nothing is imported, even when the generations directory exists.
            if (!File.Exists(metaPath)) return;
            var meta = IniFile.ReadAll(metaPath);
            int count = IniFile.ReadInt(meta, "Meta", "Count", 0);
            // Active falls back to 1. It marks the generation whose file number equals it.
            int active = IniFile.ReadInt(meta, "Meta", "Active", 1);
            var list = new List<TimetableGenerationInfo>();
            for (int i = 1; i <= count; i++)
            {
                string f = Path.Combine(genDir, "gen_" + i + ".ini");
                var cells = LoadTimetableCells(f);
                // A missing or empty gen file is skipped, but later entries keep their file number
                // as Index, so indices can have gaps. If the active number was skipped, no entry
                // has IsActive set.
                if (cells.Count == 0) continue;
                string p = "G" + i + "_";
                list.Add(new TimetableGenerationInfo
                {
                    Index = i,
                    Cells = cells,
                    ResultDirectory = IniFile.ReadString(meta, "Meta", p + "Dir", string.Empty),
                    SoftConflictsWeight = ParseDouble(IniFile.ReadString(meta, "Meta", p + "SoftWeight", "0")),
                    SoftBrokenCount = IniFile.ReadInt(meta, "Meta", p + "SoftBroken", 0),
                    SoftSatisfiedPercent = ParseDouble(IniFile.ReadString(meta, "Meta", p + "SoftPct", "0")),
                    HardSatisfiedPercent = ParseDouble(IniFile.ReadString(meta, "Meta", p + "HardPct", "100")),
                    IsActive = (i == active)
                });
            }
            if (list.Count > 0)
                TimetableGenerationStore.SaveBatch(list, active);
        }

        private static double ParseDouble(string text)
        {
            double v;
            // Commas are turned into dots so that both decimal styles parse under the invariant
            // culture. For example, "87,5" gives 87.5. Null, empty or unparsable text gives 0.
            if (double.TryParse((text ?? string.Empty).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return v;
            return 0;
        }

        private static void ArchiveIniFiles()
        {
            // Each file is renamed on its own, so one failure does not stop the others.
            RenameToBak(AppPaths.SchoolIni);
            RenameToBak(AppPaths.InstitutionIni);
            RenameToBak(AppPaths.TimetableIni);
            RenameToBak(AppPaths.MailIni);
            string genDir = Path.Combine(AppPaths.WorkDirectory, "generations");
            if (!Directory.Exists(genDir)) return;
            try
            {
                string bak = genDir + ".bak";
                // An existing generations.bak is deleted recursively before the move, so only the
                // latest backup remains. Errors are swallowed so that archiving never turns a
                // finished import into a failure.
                if (Directory.Exists(bak)) Directory.Delete(bak, true);
                Directory.Move(genDir, bak);
            }
            catch { }
        }

        private static void RenameToBak(string path)
        {
            try
            {
                // A missing file is a no-op. An existing .bak copy is deleted first so that
                // File.Move does not fail on an existing target.
                if (!File.Exists(path)) return;
                string bak = path + ".bak";
                if (File.Exists(bak)) File.Delete(bak);
                File.Move(path, bak);
            }
            catch { }
        }
    }
}

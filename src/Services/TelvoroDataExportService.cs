/*
 * Gathers every persisted setting and data set of the application into one tree of string-keyed
 * dictionaries, lists and primitive values, using snake_case keys so it can be serialized as a
 * whole. ExportAll loads each source through its service first, then hands each one to a private
 * helper that flattens model objects into dictionaries. Most helpers treat a null source as empty,
 * producing an empty list or dictionary, while the schedule helper falls back to fixed defaults.
 * The group and teacher count arrays are included as loaded, and the group counts are also
 * expanded into the full group list.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Zensalix.Models;

namespace Zensalix.Services
{
    public static class TelvoroDataExportService
    {
        public static Dictionary<string, object> ExportAll()
        {
            // All sources are loaded before the result is built, so the export reflects a single
            // pass over the stores at call time.
            var inst = InstitutionService.Load();
            var groups = SchoolDataService.LoadGroupCounts();
            var teachCounts = SchoolDataService.LoadTeacherCounts();
            var teachers = SchoolDataService.LoadTeachers();
            var assignments = SchoolDataService.LoadAssignments();
            var curriculum = CurriculumService.Load();
            var rooms = FacilityService.LoadRooms();
            var roomTypes = FacilityService.LoadRoomTypeConfigs();
            var groupRooms = FacilityService.LoadGroupRoomAssigns();
            var schedule = ScheduleService.Load();
            var cells = TimetableService.Load();
            var study = TimeConstraintsService.LoadStudyBlocks();
            var unavail = TimeConstraintsService.LoadTeacherNA();
            var extra = ExtraConstraintsService.Load();
            var tefwij = FacilityService.LoadTefwijSettings();
            var rattrapage = RattrapageSlotsService.Load();
            var printSettings = PrintSettingsService.Load();

            return new Dictionary<string, object>
            {
                { "institution",             ExportInstitution(inst) },
                { "school_year",             DateTime.Now.Year + "/" + (DateTime.Now.Year + 1) },
                { "reference",               ExportReference() },
                { "group_counts",            groups },
                { "teacher_counts",          teachCounts },
                { "groups",                  ExportGroups(groups) },
                { "teachers",                ExportTeachers(teachers) },
                { "assignments",             ExportAssignments(assignments) },
                { "curriculum",              ExportCurriculum(curriculum) },
                { "rooms",                   ExportRooms(rooms) },
                { "room_types",              ExportRoomTypes(roomTypes) },
                { "group_room_assigns",      ExportGroupRoomAssigns(groupRooms) },
                { "schedule",                ExportSchedule(schedule) },
                { "timetable_cells",         ExportTimetableCells(cells) },
                { "study_blocks",            ExportStudyBlocks(study) },
                { "teacher_unavailable",     ExportTeacherUnavailable(unavail) },
                { "extra_constraints",       ExportExtraConstraints(extra) },
                { "tefwi_settings",          ExportTefwij(tefwij) },
                { "rattrapage_slots",        ExportRattrapage(rattrapage) },
                { "print_settings",          ExportPrintSettings(printSettings) }
            };
        }

        /// <summary>
        /// A missing institution still yields all four keys, each set to an empty string.
        /// </summary>
        private static Dictionary<string, object> ExportInstitution(InstitutionInfo info) =>
            new Dictionary<string, object>
            {
                { "name",    info?.Name    ?? "" },
                { "wilaya",  info?.Wilaya  ?? "" },
                { "commune", info?.Commune ?? "" },
                { "phone",   info?.Phone   ?? "" }
            };

        /// <summary>
        /// Writes lookup tables for levels and subjects so that the numeric indexes used elsewhere
        /// in the export can be resolved to codes and names.
        /// </summary>
        private static Dictionary<string, object> ExportReference()
        {
            var levels = new List<object>();
            // The level loop runs a fixed four times, so LevelCodes and LevelNames must hold at
            // least four entries or indexing throws. Subjects follow SubjectCount instead.
            for (int i = 0; i < 4; i++)
                levels.Add(new Dictionary<string, object>
                {
                    { "index", i },
                    { "code",  SchoolConstants.LevelCodes[i] },
                    { "name",  SchoolConstants.LevelNames[i] }
                });

            var subjects = new List<object>();
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
                subjects.Add(new Dictionary<string, object>
                {
                    { "index", i },
                    { "code",  SchoolConstants.SubjectCodes[i] },
                    { "name",  SchoolConstants.SubjectNames[i] }
                });

            return new Dictionary<string, object>
            {
                { "levels",   levels },
                { "subjects", subjects }
            };
        }

        /// <summary>
        /// Groups are rebuilt from the per-level counts through BuildGroups rather than read from
        /// storage.
        /// </summary>
        private static List<object> ExportGroups(int[] counts)
        {
            var list  = new List<object>();
            var built = SchoolDataService.BuildGroups(counts);
            foreach (var g in built)
                list.Add(new Dictionary<string, object>
                {
                    { "code",        g.Code },
                    { "level",       g.LevelIndex + 1 },
                    { "group_num",   g.GroupNum },
                    { "level_index", g.LevelIndex }
                });
            return list;
        }

        private static List<object> ExportTeachers(List<Teacher> teachers)
        {
            var list = new List<object>();
            foreach (var t in teachers ?? new List<Teacher>())
            {
                var subjectCodes = new List<string>();
                // The per-teacher subject flags are read by position, up to SubjectCount. A null
                // or shorter array leaves the missing subjects out, and flags beyond SubjectCount
                // are ignored. Teacher flags [true, false, true] become the codes at indexes 0 and
                // 2.
                for (int i = 0; i < SchoolConstants.SubjectCount; i++)
                    if (t.Subjects != null && i < t.Subjects.Length && t.Subjects[i])
                        subjectCodes.Add(SchoolConstants.SubjectCodes[i]);

                list.Add(new Dictionary<string, object>
                {
                    { "external_id",   "T" + t.Id },
                    { "id",            t.Id },
                    { "name",          t.Name  ?? "" },
                    { "email",         (t.Email ?? "").Trim() },
                    { "phone",         (t.Phone ?? "").Trim() },
                    { "subjects",      subjectCodes.ToArray() },
                    { "subjects_text", t.SubjectsText() }
                });
            }
            return list;
        }

        /// <summary>
        /// Assignments are copied field by field, with no check that the referenced teacher, group
        /// or subject exists.
        /// </summary>
        private static List<object> ExportAssignments(List<Assignment> items)
        {
            var list = new List<object>();
            foreach (var a in items ?? new List<Assignment>())
                list.Add(new Dictionary<string, object>
                {
                    { "teacher_id",    a.TeacherId },
                    { "level_index",   a.LevelIndex },
                    { "group_num",     a.GroupNum },
                    { "subject_index", a.SubjectIndex }
                });
            return list;
        }

        private static List<object> ExportCurriculum(CurriculumEntry[,] table)
        {
            var list = new List<object>();
            if (table == null) return list;
            // The table is walked over LevelCount × SubjectCount, so it must be at least that
            // large. Null cells are skipped, which means a level/subject pair with no entry is
            // absent from the output rather than exported as zeros.
            for (int li = 0; li < SchoolConstants.LevelCount; li++)
                for (int si = 0; si < SchoolConstants.SubjectCount; si++)
                {
                    var e = table[li, si];
                    if (e == null) continue;
                    list.Add(new Dictionary<string, object>
                    {
                        { "level_index",      li },
                        { "subject_index",    si },
                        { "nb_cr",            e.NbCr },
                        { "nb_td",            e.NbTd },
                        { "nb_tp",            e.NbTp },
                        { "coef",             e.Coef },
                        { "has_rattrapage",   e.HasRattrapage }
                    });
                }
            return list;
        }

        private static List<object> ExportRooms(List<Room> rooms)
        {
            var list = new List<object>();
            foreach (var r in rooms ?? new List<Room>())
            {
                // An out-of-range type index still exports the raw number, but with an empty type
                // name.
                var typeName = r.TypeIndex >= 0 && r.TypeIndex < FacilityConstants.RoomTypeNames.Length
                    ? FacilityConstants.RoomTypeNames[r.TypeIndex] : "";
                list.Add(new Dictionary<string, object>
                {
                    { "id",         r.Id },
                    { "name",       r.Name  ?? "" },
                    { "type",       r.TypeIndex },
                    { "type_name",  typeName },
                    { "is_custom",  r.Custom }
                });
            }
            return list;
        }

        private static List<object> ExportRoomTypes(RoomTypeConfig[] configs)
        {
            var list = new List<object>();
            if (configs == null) return list;
            // The array position is the room type index. A null slot still produces an entry, with
            // an empty prefix and a count of 0, so indexes stay aligned with RoomTypeNames.
            for (int i = 0; i < configs.Length; i++)
                list.Add(new Dictionary<string, object>
                {
                    { "type_index",  i },
                    { "prefix",      configs[i]?.Prefix ?? "" },
                    { "room_count",  configs[i]?.Count  ?? 0 }
                });
            return list;
        }

        private static List<object> ExportGroupRoomAssigns(List<GroupRoomAssign> items)
        {
            var list = new List<object>();
            foreach (var a in items ?? new List<GroupRoomAssign>())
                list.Add(new Dictionary<string, object>
                {
                    { "level_index",  a.LevelIndex },
                    { "group_num",    a.GroupNum },
                    { "room_id",      a.RoomId }
                });
            return list;
        }

        private static Dictionary<string, object> ExportSchedule(ScheduleConfig cfg)
        {
            var days = new List<object>();
            // day_index and hour_index are the array positions. Null entries are skipped, so
            // exported indexes can have gaps but always match their position in the stored arrays.
            if (cfg?.Days != null)
                for (int i = 0; i < cfg.Days.Length; i++)
                    if (cfg.Days[i] != null)
                        days.Add(new Dictionary<string, object>
                        {
                            { "day_index", i },
                            { "name",      cfg.Days[i].Name },
                            { "is_active", cfg.Days[i].Active }
                        });

            var hours = new List<object>();
            if (cfg?.Hours != null)
                for (int i = 0; i < cfg.Hours.Length; i++)
                    if (cfg.Hours[i] != null)
                        hours.Add(new Dictionary<string, object>
                        {
                            { "hour_index", i },
                            { "name",       cfg.Hours[i].Name },
                            { "end_name",   cfg.Hours[i].EndName },
                            { "period",     cfg.Hours[i].Period },
                            { "is_active",  cfg.Hours[i].Active }
                        });

            // These fallback values (4 morning and 4 evening slots of 60 minutes starting 08:00
            // and 14:00, lunch break on, zero counts) are used when cfg is null.
            var settings = new Dictionary<string, object>
            {
                { "morning_count",      cfg?.MorningCount      ?? 4 },
                { "evening_count",      cfg?.EveningCount      ?? 4 },
                { "slot_minutes",       cfg?.SlotMinutes       ?? 60 },
                { "morning_start",      cfg?.MorningStart      ?? "08:00" },
                { "evening_start",      cfg?.EveningStart      ?? "14:00" },
                { "include_lunch_break",cfg?.IncludeLunchBreak ?? true },
                { "hour_count",         cfg?.HourCount         ?? 0 },
                { "day_count",          cfg?.DayCount          ?? 0 }
            };

            return new Dictionary<string, object>
            {
                { "settings", settings },
                { "days",     days },
                { "hours",    hours }
            };
        }

        /// <summary>
        /// Enums are exported as their integer values, and null strings as empty strings, so every
        /// cell has the same set of keys.
        /// </summary>
        private static List<object> ExportTimetableCells(List<TimetableCell> cells)
        {
            var list = new List<object>();
            foreach (var c in cells ?? new List<TimetableCell>())
                list.Add(new Dictionary<string, object>
                {
                    { "kind",               (int)c.Kind },
                    { "entity_name",        c.Name       ?? "" },
                    { "day_name",           c.DayName    ?? "" },
                    { "hour_name",          c.HourName   ?? "" },
                    { "subject",            c.Subject    ?? "" },
                    { "teacher",            c.Teacher    ?? "" },
                    { "room",               c.Room       ?? "" },
                    { "students",           c.Students   ?? "" },
                    { "activity_id",        c.ActivityId ?? "" },
                    { "teacher_id",         c.TeacherId },
                    { "subject_id",         c.SubjectId },
                    { "subject_component",  (int)c.SubjectComponent },
                    { "room_id",            c.RoomId },
                    { "entity_teacher_id",  c.EntityTeacherId },
                    { "entity_room_id",     c.EntityRoomId }
                });
            return list;
        }

        /// <summary>
        /// Study blocks refer to day and hour by name rather than index. They must match the names
        /// in the schedule section to be resolved.
        /// </summary>
        private static List<object> ExportStudyBlocks(List<TimeSlot> blocks)
        {
            var list = new List<object>();
            foreach (var b in blocks ?? new List<TimeSlot>())
                list.Add(new Dictionary<string, object>
                {
                    { "day_name",    b.DayName },
                    { "hour_name",   b.HourName },
                    { "level_index", b.LevelIndex }
                });
            return list;
        }

        private static List<object> ExportTeacherUnavailable(List<TeacherTimeSlot> items)
        {
            var list = new List<object>();
            foreach (var s in items ?? new List<TeacherTimeSlot>())
                list.Add(new Dictionary<string, object>
                {
                    { "teacher_id", s.TeacherId },
                    { "day_name",   s.DayName },
                    { "hour_name",  s.HourName }
                });
            return list;
        }

        /// <summary>
        /// A null constraint set gives an empty dictionary rather than default values. Most rules
        /// are exported as a flag key plus a matching "_value" key. The student minimum-hours keys
        /// carry only the value properties, under names without the suffix.
        /// </summary>
        private static Dictionary<string, object> ExportExtraConstraints(ExtraConstraints c)
        {
            if (c == null)
                return new Dictionary<string, object>();
            return new Dictionary<string, object>
            {
                { "students_early_start",               c.StudentsEarlyStart },
                { "teacher_min_morning_hours",          c.TeacherMinMorningHours },
                { "teacher_min_morning_hours_value",    c.TeacherMinMorningHoursValue },
                { "teacher_max_morning_hours",          c.TeacherMaxMorningHours },
                { "teacher_max_morning_hours_value",    c.TeacherMaxMorningHoursValue },
                { "teacher_min_evening_hours",          c.TeacherMinEveningHours },
                { "teacher_min_evening_hours_value",    c.TeacherMinEveningHoursValue },
                { "teacher_max_evening_hours",          c.TeacherMaxEveningHours },
                { "teacher_max_evening_hours_value",    c.TeacherMaxEveningHoursValue },
                { "teacher_max_gaps_week",              c.TeacherMaxGapsWeek },
                { "teacher_max_gaps_value",             c.TeacherMaxGapsValue },
                { "students_full_morning",              c.StudentsFullMorning },
                { "students_min_morning_hours",         c.StudentsMinMorningHoursValue },
                { "students_early_evening_start",       c.StudentsEarlyEveningStart },
                { "students_full_evening",              c.StudentsFullEvening },
                { "students_min_evening_hours",         c.StudentsMinEveningHoursValue },
                { "students_mobile_same_room_per_period", c.StudentsMobileSameRoomPerPeriod },
                { "subject_preferred_rooms",            c.SubjectPreferredRooms },
                { "spo_preferred_room_types",           c.SpoPreferredRoomTypes },
                { "phy_tp_preferred_room_types",        c.PhyTpPreferredRoomTypes },
                { "snv_tp_preferred_room_types",        c.SnvTpPreferredRoomTypes },
                { "info_preferred_room_types",          c.InfoPreferredRoomTypes },
                { "art_preferred_room_types",           c.ArtPreferredRoomTypes },
                { "fr_en_not_same_period",              c.FrEnNotSamePeriod },
                { "no_repeat_social_studies_same_day",  c.NoRepeatSocialStudiesSameDay }
            };
        }

        /// <summary>
        /// A null settings object gives an empty dictionary. Otherwise the three
        /// assignment/grouping settings are passed through unchanged.
        /// </summary>
        private static Dictionary<string, object> ExportTefwij(TefwijSettings s)
        {
            if (s == null)
                return new Dictionary<string, object>();
            return new Dictionary<string, object>
            {
                { "info_assignment", s.InfoAssignment },
                { "art_assignment",  s.ArtAssignment },
                { "td_grouping",     s.TdGrouping }
            };
        }

        /// <summary>
        /// Each preferred catch-up slot pairs a subject index with day and hour names, copied
        /// unchanged.
        /// </summary>
        private static List<object> ExportRattrapage(List<RattrapagePreferredSlot> slots)
        {
            var list = new List<object>();
            foreach (var s in slots ?? new List<RattrapagePreferredSlot>())
                list.Add(new Dictionary<string, object>
                {
                    { "subject_index", s.SubjectIndex },
                    { "day_name",      s.DayName },
                    { "hour_name",     s.HourName }
                });
            return list;
        }

        /// <summary>
        /// A null settings object gives an empty dictionary. The table layout enum is exported as
        /// its integer value.
        /// </summary>
        private static Dictionary<string, object> ExportPrintSettings(PrintContentSettings s)
        {
            if (s == null)
                return new Dictionary<string, object>();
            return new Dictionary<string, object>
            {
                { "teacher_show_subject", s.TeacherShowSubject },
                { "teacher_show_room",    s.TeacherShowRoom },
                { "group_show_teacher",   s.GroupShowTeacher },
                { "group_show_room",      s.GroupShowRoom },
                { "table_layout",         (int)s.TableLayout }
            };
        }
    }
}

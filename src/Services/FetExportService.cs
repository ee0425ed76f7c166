/*
 * Builds a timetable input file in FET's XML format from the school's saved data and writes it to
 * disk. Generate loads everything into one ExportState, validates it, sets up per-group hour
 * counters and teacher names, then emits activities and constraints into StringBuilder buffers
 * held on that state. BuildDocument then joins the fixed sections with those buffers. The special
 * generators (half-group pairs, rattrapage, double sport hours) take hours off the per-group
 * counters before GenerateRegularActivities runs, so the regular pass only emits what is left.
 * Activity ids come from one sequential counter in AddActivity and are recorded in lookup maps
 * that later constraint writers read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>توليد ملف XML متوافق مع FET الرسمي من بيانات حصة (امتداد .fet)</summary>
    public static class FetExportService
    {
        /// <summary>
        /// Component kinds used as the `kind` argument everywhere: loops written as `kind &lt;= 3`
        /// visit all four, and ComponentHours maps 0, 1 and 2 to NbCr, NbTd and NbTp, and 3 to a
        /// single hour when the entry has rattrapage.
        /// </summary>
        private const int KindCr = 0;
        private const int KindTd = 1;
        private const int KindTp = 2;
        private const int KindRat = 3;
        /// <summary>
        /// Weight for soft preferences such as the second half's nearby room and the placement
        /// hints for mobile groups. Being below 100 lets FET break them when needed, while
        /// 100-weight constraints stay compulsory.
        /// </summary>
        private const int TdNearestRoomWeight = 95;
        /// <summary>
        /// Subject indices used as the second index of Curriculum and compared with
        /// Assignment.SubjectIndex, so they index the same subject table as
        /// SchoolConstants.SubjectNames and SubjectCodes.
        /// </summary>
        private const int SubjectAr = 0;
        private const int SubjectFr = 1;
        private const int SubjectEn = 2;
        private const int SubjectMath = 4;
        private const int SubjectPhy = 5;
        private const int SubjectSnv = 6;
        private const int SubjectInfo = 11;
        private const int SubjectArt = 12;
        private const int SubjectSpo = 13;
        private const int SubjectHist = 7;
        private const int SubjectGeo = 8;
        private const int SubjectCiv = 10;

        /// <summary>
        /// Returns true with a summary of subject, teacher, group and activity counts on success.
        /// It returns false with a user message when the path is blank, a validation check fails,
        /// or any exception is thrown along the way. The room mode defaults to Fet.
        /// </summary>
        public static bool Generate(string fileName, out string message,
            RoomAssignMode roomAssignMode = RoomAssignMode.Fet)
        {
            message = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    message = "لم يتم تحديد مسار ملف البيانات.";
                    return false;
                }

                // The room mode is stored before validation and generation because
                // ApplyDonorTpThenSportMorning, WriteMobileGroupRoomConstraints and
                // WriteSpaceConstraints all branch on it.
                var state = LoadState();
                state.RoomAssignMode = roomAssignMode;
                if (!Validate(state, out message)) return false;
                // PrepareSpecialData must run first: it allocates the per-group counter and
                // teacher arrays that every generator reads and decrements.
                PrepareSpecialData(state);
                GenerateActivitiesAndTheirConstraints(state);
                // The document is built only after generation, because BuildDocument appends the
                // activity and constraint buffers filled by the generators, and WriteSubjects
                // fills SubjectCount during this call.
                string content = BuildDocument(state);

                // GetFullPath resolves a relative name against the current directory, so a bare
                // file name still yields a directory to check and create.
                string directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                // The encoder is created with true, so the file starts with a UTF-8 byte order
                // mark, which matches the encoding named in the XML header.
                File.WriteAllText(fileName, content, new UTF8Encoding(true));
                // ActivityCount is incremented by AddActivity and SubjectCount by WriteSubjects,
                // so both are final only at this point.
                message = $"تم تضمين: {state.SubjectCount} مادة، {state.Teachers.Count} أستاذ، {state.Groups.Count} فوج، {state.ActivityCount} نشاط.";
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from loading, building or writing, including null data reached
                // deep in the generators, becomes a false result with the exception text appended.
                message = "تعذر توليد ملف البيانات: " + ex.Message;
                return false;
            }
        }

        private static ExportState LoadState()
        {
            // Every input is read once here from its service, so the whole export works on one
            // snapshot of the saved data.
            var state = new ExportState
            {
                Institution = InstitutionService.Load(),
                Counts = SchoolDataService.LoadGroupCounts(),
                Teachers = SchoolDataService.LoadTeachers(),
                Assignments = SchoolDataService.LoadAssignments(),
                Rooms = FacilityService.LoadRooms(),
                GroupRooms = FacilityService.LoadGroupRoomAssigns(),
                Curriculum = CurriculumService.Load(),
                Schedule = ScheduleService.Load(),
                Tefwij = FacilityService.LoadTefwijSettings(),
                StudyBlocks = TimeConstraintsService.LoadStudyBlocks(),
                TeacherUnavailable = TimeConstraintsService.LoadTeacherNA(),
                Extra = ExtraConstraintsService.Load(),
                RattrapageSettings = RattrapageSettingsService.Load(),
                RattrapageSlots = RattrapageSlotsService.LoadBySubject()
            };
            // Teacher ids are made sure to exist before anything else compares Teacher.Id with
            // Assignment.TeacherId.
            state.Groups = SchoolDataService.BuildGroups(state.Counts);
            SchoolDataService.EnsureTeacherIds(state.Teachers);
            // Blank day names are dropped, so Days holds only usable names and its order becomes
            // FET's day order in single-period mode.
            state.Days = TimeConstraintsService.ActiveDayNames(state.Schedule).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            state.ActiveHours = ScheduleHours(state.Schedule, true);   // حصص نشطة (دراسة)
            state.FetHours = ScheduleHours(state.Schedule, null);      // كل الحصص (FET + استراحة)
            state.InactiveHours = ScheduleHours(state.Schedule, false); // حصص غير نشطة
            // The time map is built from the active morning and evening hours and translates local
            // (day, hour) pairs into FET's coordinates. Its MorningsAfternoons flag decides
            // between the two document modes.
            CollectPeriodActiveHours(state.Schedule, out var morningHours, out var eveningHours);
            state.TimeMap = FetTimeMap.Build(state.Days, morningHours, eveningHours);
            // Only in single-period mode can a technical break hour be inserted between the
            // morning and the evening.
            if (!state.TimeMap.MorningsAfternoons)
                EnsureLunchBreakHour(state);
            state.BlockStarts = CollectBlockStarts(state.Schedule);
            return state;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure sets the message and returns false.
        /// Empty days, hours, groups, teachers or assignments fail first. Then each assignment must
        /// point to an in-range level and subject, an existing group, and a teacher with a name.
        /// Last, every active curriculum subject of every group must have such a teacher.
        /// </summary>
        private static bool Validate(ExportState s, out string message)
        {
            if (s.Days.Count == 0) { message = "لا توجد أيام عمل نشطة في إعدادات التوقيت."; return false; }
            if (s.ActiveHours.Count == 0) { message = "لا توجد حصص نشطة في إعدادات التوقيت."; return false; }
            if (s.FetHours.Count == 0) { message = "لا توجد حصص في إعدادات التوقيت."; return false; }
            if (SchoolDataService.TotalGroups(s.Counts) == 0) { message = "لا توجد أفواج. عيّن الأفواج أولاً قبل توليد الجدول."; return false; }
            if (s.Teachers.Count == 0) { message = "لا يوجد أساتذة. أضف الأساتذة أولاً."; return false; }
            if (s.Assignments.Count == 0) { message = "لا يوجد إسناد. أسند الأساتذة إلى الأفواج والمواد أولاً."; return false; }

            foreach (var a in s.Assignments)
            {
                if (a.LevelIndex < 0 || a.LevelIndex >= SchoolConstants.LevelCount || a.SubjectIndex < 0 || a.SubjectIndex >= SchoolConstants.SubjectCount ||
                    !s.Groups.Any(g => g.LevelIndex == a.LevelIndex && g.GroupNum == a.GroupNum))
                {
                    message = "يوجد إسناد مرتبط بفوج أو مادة غير صالحة. راجع الإسنادات.";
                    return false;
                }

                // The teacher is looked up by Id. A teacher that is missing or has a blank name
                // fails, because activities are written with the teacher's name.
                var teacher = s.Teachers.FirstOrDefault(t => t.Id == a.TeacherId);
                if (teacher == null || string.IsNullOrWhiteSpace(teacher.Name))
                {
                    message = "يوجد إسناد دون أستاذ صالح. راجع الإسنادات والأساتذة.";
                    return false;
                }
            }

            if (!ValidateAllGroupsHaveTeachers(s, out message))
                return false;

            message = string.Empty;
            return true;
        }

        /// <summary>كل فوج له قسم في برنامج بدون أستاذ مسند = إسناد ناقص للمادة المقررة.</summary>
        private static bool ValidateAllGroupsHaveTeachers(ExportState s, out string message)
        {
            // Returns true without checking when groups, curriculum or assignments are null.
            // Otherwise it visits every group and every subject marked active in that group's
            // level. Each pair whose assigned teacher id is not positive, or whose teacher is
            // missing or unnamed, is added to the missing list as a label.
            message = string.Empty;
            if (s?.Groups == null || s.Curriculum == null || s.Assignments == null)
                return true;

            var missing = new List<string>();
            foreach (var group in s.Groups)
            {
                if (group == null) continue;
                int level = group.LevelIndex;
                if (level < 0 || level >= SchoolConstants.LevelCount) continue;
                for (int subject = 0; subject < SchoolConstants.SubjectCount; subject++)
                {
                    if (s.Curriculum[level, subject] == null || !s.Curriculum[level, subject].IsActive) continue;
                    // A teacher id of zero or less counts as unassigned and skips the lookup.
                    int teacherId = SchoolDataService.GetAssignmentTeacherId(s.Assignments, level, group.GroupNum, subject);
                    var teacher = teacherId > 0
                        ? s.Teachers.FirstOrDefault(t => t.Id == teacherId)
                        : null;
                    if (teacher == null || string.IsNullOrWhiteSpace(teacher.Name))
                    {
                        // Groups without a code are labelled by the level code followed by the
                        // group number.
                        string code = string.IsNullOrWhiteSpace(group.Code)
                            ? SchoolConstants.LevelCodes[level] + group.GroupNum
                            : group.Code;
                        missing.Add(code + " — " + SchoolConstants.SubjectNames[subject]);
                    }
                }
            }

            if (missing.Count == 0) return true;

            var sb = new StringBuilder();
            sb.AppendLine("تعذر توليد الجدول: أفواج غير مسندة لأستاذ في مادة مقررة.");
            sb.AppendLine();
            // At most 12 entries are listed. For example, 15 missing pairs show 12 lines followed
            // by a line counting the 3 others.
            foreach (var item in missing.Take(12))
                sb.AppendLine("• " + item);
            if (missing.Count > 12)
                sb.AppendLine($"… و{missing.Count - 12} حالة أخرى.");
            sb.AppendLine();
            sb.Append("أسند الأساتذة من صفحة الإسناد ثم أعد المحاولة.");
            message = sb.ToString();
            return false;
        }

        /// <summary>
        /// Returns hour names in schedule order, skipping null or unnamed hours. A null filter
        /// keeps every named hour, while true or false keeps only active or only inactive hours.
        /// The order matters because FetHours becomes FET's hour list in single-period mode.
        /// </summary>
        private static List<string> ScheduleHours(ScheduleConfig schedule, bool? active)
        {
            var result = new List<string>();
            for (int i = 0; i < schedule.HourCount; i++)
            {
                var h = schedule.Hours[i];
                if (h == null || string.IsNullOrWhiteSpace(h.Name)) continue;
                if (active.HasValue && h.Active != active.Value) continue;
                result.Add(h.Name);
            }
            return result;
        }

        private static void EnsureLunchBreakHour(ExportState s)
        {
            // When the first active evening hour comes directly after an active hour in FetHours,
            // a break hour with a fixed name is inserted before it and recorded as inactive.
            // CollectBreakSlots then writes it as a break on every day. For example, with FetHours
            // [m1, m2, m3, m4, e1, e2] and m4 active, the break is inserted at index 4.
            CollectPeriodActiveHours(s.Schedule, out var morningHours, out var eveningHours);
            if (morningHours.Count == 0 || eveningHours.Count == 0) return;

            var firstEvening = eveningHours[0];
            int firstEveningIndex = s.FetHours.IndexOf(firstEvening);
            // A first evening hour at index 0, or one not found (-1), leaves the hour list
            // unchanged.
            if (firstEveningIndex <= 0) return;

            // إذا سبقتها حصة غير نشطة (استراحة) فلا حاجة لحصة تقنية
            if (firstEveningIndex > 0)
            {
                string previousHour = s.FetHours[firstEveningIndex - 1];
                if (s.InactiveHours.Contains(previousHour)) return;
            }

            // The Contains checks keep the break name unique, so calling this again adds nothing.
            if (!s.FetHours.Contains("استراحة"))
                s.FetHours.Insert(firstEveningIndex, "استراحة");
            if (!s.InactiveHours.Contains("استراحة"))
                s.InactiveHours.Add("استراحة");
        }

        /// <summary>
        /// Start hours of two-hour blocks: the first morning hour when there are at least two
        /// morning hours, the third when there are at least four, and the first evening hour when
        /// there are at least two. For example, four morning and three evening hours give [m1, m3,
        /// e1].
        /// </summary>
        private static List<string> CollectBlockStarts(ScheduleConfig schedule)
        {
            CollectPeriodActiveHours(schedule, out var morningHours, out var eveningHours);
            var result = new List<string>();
            if (morningHours.Count >= 2) result.Add(morningHours[0]);
            if (morningHours.Count >= 4) result.Add(morningHours[2]);
            if (eveningHours.Count >= 2) result.Add(eveningHours[0]);
            return result;
        }

        /// <summary>
        /// Same as CollectBlockStarts, but the evening also gives its second hour when it has at
        /// least three hours and its third when it has at least four. For example, four morning and
        /// four evening hours give [m1, m3, e1, e2, e3]. Science TP blocks, Arabic/math TD blocks
        /// and double sport hours all use these as preferred starts.
        /// </summary>
        private static List<string> CollectScienceTpStartHours(ScheduleConfig schedule)
        {
            CollectPeriodActiveHours(schedule, out var morningHours, out var eveningHours);
            var result = new List<string>();
            if (morningHours.Count >= 2) result.Add(morningHours[0]);
            if (morningHours.Count >= 4) result.Add(morningHours[2]);

            if (eveningHours.Count >= 2) result.Add(eveningHours[0]);
            if (eveningHours.Count >= 3) result.Add(eveningHours[1]);
            if (eveningHours.Count >= 4) result.Add(eveningHours[2]);
            return result;
        }

        /// <summary>
        /// Splits the active, named hours into morning and evening lists in schedule order, by
        /// exact match on the Period string. An hour with any other period value goes into neither
        /// list. A null schedule gives two empty lists.
        /// </summary>
        private static void CollectPeriodActiveHours(ScheduleConfig schedule, out List<string> morning, out List<string> evening)
        {
            morning = new List<string>();
            evening = new List<string>();
            if (schedule == null) return;
            for (int i = 0; i < schedule.HourCount; i++)
            {
                var h = schedule.Hours[i];
                if (h == null || !h.Active || string.IsNullOrWhiteSpace(h.Name)) continue;
                if (h.Period == "صباحية") morning.Add(h.Name);
                else if (h.Period == "مسائية") evening.Add(h.Name);
            }
        }

        /// <summary>كتل الإعلام/اللغات صباحاً ومساءً (ص1-ص2, ص3-ص4, م1-م2, م2-م3).</summary>
        private static List<string> CollectInfoTefwijStartHours(ScheduleConfig schedule)
        {
            // Like CollectScienceTpStartHours but the evening stops at its second hour. For
            // example, three morning and two evening hours give [m1, e1], since the third morning
            // hour needs four morning hours.
            CollectPeriodActiveHours(schedule, out var morningHours, out var eveningHours);
            var result = new List<string>();
            if (morningHours.Count >= 2) result.Add(morningHours[0]);
            if (morningHours.Count >= 4) result.Add(morningHours[2]);
            if (eveningHours.Count >= 2) result.Add(eveningHours[0]);
            if (eveningHours.Count >= 3) result.Add(eveningHours[1]);
            return result;
        }

        /// <summary>كتل تفويج الإعلام الآلي مع الفرنسية/الإنجليزية — ص1-ص2, ص3-ص4, م1-م2, م2-م3.</summary>
        private static List<string> CollectInfoTefwijBlockHours(ScheduleConfig schedule)
        {
            // Collects every hour covered by the windows, not only their first hours, without
            // repeats. For example, four morning and three evening hours give [m1, m2, m3, m4, e1,
            // e2, e3]. GenerateInfoPairs uses the result as allowed start hours for its combined
            // info and language block.
            CollectPeriodActiveHours(schedule, out var morningHours, out var eveningHours);
            var result = new List<string>();
            AddTefwijWindowHours(result, morningHours, 0, 2);
            AddTefwijWindowHours(result, morningHours, 2, 4);
            AddTefwijWindowHours(result, eveningHours, 0, 2);
            AddTefwijWindowHours(result, eveningHours, 1, 3);
            return result;
        }

        private static void AddTefwijWindowHours(List<string> result, IList<string> period, int startIndex, int minCount)
        {
            // Adds the hours at startIndex and startIndex + 1 only when the period has at least
            // minCount hours and both indices exist. For example, the window (1, 3) with two
            // evening hours adds nothing.
            if (period == null || period.Count < minCount || startIndex < 0 || startIndex + 1 >= period.Count)
                return;
            if (!result.Contains(period[startIndex])) result.Add(period[startIndex]);
            if (!result.Contains(period[startIndex + 1])) result.Add(period[startIndex + 1]);
        }

        private static void ForbidInvalidInfoTefwijMidBreak(ExportState s, int id1, int id2)
        {
            // For each day, the two given activities together may occupy at most one of the second
            // and third morning hours, so a block made of them cannot span that boundary. The same
            // rule is applied to the third and fourth evening hours. Each period is handled only
            // when it has at least four active hours, and ids of zero or less are ignored.
            if (s == null || id1 <= 0 || id2 <= 0) return;
            CollectPeriodActiveHours(s.Schedule, out var morningHours, out var eveningHours);

            if (morningHours != null && morningHours.Count >= 4)
            {
                string[] middle = { morningHours[1], morningHours[2] };
                foreach (string day in s.Days)
                    OccupyMaxSlots(s.SpecialTimeConstraints, new[] { id1, id2 }, day, middle, 1,
                        "تفويج إعلام/لغات: ليس من ص2 إلى ص3", s.TimeMap);
            }

            if (eveningHours != null && eveningHours.Count >= 4)
            {
                string[] middle = { eveningHours[2], eveningHours[3] };
                foreach (string day in s.Days)
                    OccupyMaxSlots(s.SpecialTimeConstraints, new[] { id1, id2 }, day, middle, 1,
                        "تفويج إعلام/لغات: ليس من م3 إلى م4", s.TimeMap);
            }
        }

        private static List<string> CollectPairableStartHours(ExportState s)
        {
            CollectPeriodActiveHours(s.Schedule, out var morningHours, out var eveningHours);
            var result = new List<string>();
            AddPairableStarts(result, morningHours, s.InactiveHours);
            AddPairableStarts(result, eveningHours, s.InactiveHours);
            return result.Count > 0 ? result : s.BlockStarts;
        }

        private static void AddPairableStarts(List<string> result, IList<string> periodHours, ICollection<string> inactive)
        {
            if (periodHours == null) return;
            for (int i = 0; i < periodHours.Count - 1; i++)
            {
                string current = periodHours[i];
                string next = periodHours[i + 1];
                if (inactive != null && (inactive.Contains(current) || inactive.Contains(next))) continue;
                result.Add(current);
            }
        }

        /// <summary>
        /// Allocates one counter per group for each paired subject component and sets it to the
        /// curriculum hours of the group's level. Generators decrement these counters as they emit
        /// paired activities, and RemainingHours later returns what is left to the regular pass.
        /// Rat holds one rattrapage counter per group and subject. ComponentHours reads each
        /// curriculum entry directly, so a null entry here throws and Generate reports failure.
        /// </summary>
        private static void PrepareSpecialData(ExportState s)
        {
            int count = s.Groups.Count;
            s.PhyTp = new int[count];
            s.SnvTp = new int[count];
            s.ArTd = new int[count];
            s.MathTd = new int[count];
            s.Sport = new int[count];
            s.Info = new int[count];
            s.FrTd = new int[count];
            s.EnTd = new int[count];
            s.Art = new int[count];
            s.Rat = new int[count][];
            s.PhyTeacher = new string[count];
            s.SnvTeacher = new string[count];
            s.ArTeacher = new string[count];
            s.MathTeacher = new string[count];
            s.InfoTeacher = new string[count];
            s.FrTeacher = new string[count];
            s.EnTeacher = new string[count];
            s.ArtTeacher = new string[count];

            for (int g = 0; g < count; g++)
            {
                int level = s.Groups[g].LevelIndex;
                s.PhyTp[g] = ComponentHours(s.Curriculum[level, SubjectPhy], KindTp);
                s.SnvTp[g] = ComponentHours(s.Curriculum[level, SubjectSnv], KindTp);
                s.ArTd[g] = ComponentHours(s.Curriculum[level, SubjectAr], KindTd);
                s.MathTd[g] = ComponentHours(s.Curriculum[level, SubjectMath], KindTd);
                s.Sport[g] = ComponentHours(s.Curriculum[level, SubjectSpo], KindCr);
                s.Info[g] = ComponentHours(s.Curriculum[level, SubjectInfo], KindCr);
                s.FrTd[g] = ComponentHours(s.Curriculum[level, SubjectFr], KindTd);
                s.EnTd[g] = ComponentHours(s.Curriculum[level, SubjectEn], KindTd);
                s.Art[g] = ComponentHours(s.Curriculum[level, SubjectArt], KindCr);
                s.Rat[g] = new int[SchoolConstants.SubjectCount];
                for (int sub = 0; sub < SchoolConstants.SubjectCount; sub++)
                    s.Rat[g][sub] = ComponentHours(s.Curriculum[level, sub], KindRat);
            }

            // Records the teacher name per group for the paired subjects only; other subjects are
            // ignored here. When a group has two assignments for the same subject, the later one
            // overwrites the earlier. Assignments whose group is not found are skipped.
            foreach (var a in s.Assignments)
            {
                int group = FindGroup(s, a.LevelIndex, a.GroupNum);
                if (group < 0) continue;
                string teacher = TeacherName(s, a.TeacherId);
                switch (a.SubjectIndex)
                {
                    case SubjectPhy: s.PhyTeacher[group] = teacher; break;
                    case SubjectSnv: s.SnvTeacher[group] = teacher; break;
                    case SubjectAr: s.ArTeacher[group] = teacher; break;
                    case SubjectMath: s.MathTeacher[group] = teacher; break;
                    case SubjectInfo: s.InfoTeacher[group] = teacher; break;
                    case SubjectFr: s.FrTeacher[group] = teacher; break;
                    case SubjectEn: s.EnTeacher[group] = teacher; break;
                    case SubjectArt: s.ArtTeacher[group] = teacher; break;
                }
            }
        }

        /// <summary>
        /// The order is required. The pair, rattrapage and sport generators consume counters and
        /// fill the per-group id maps. The Apply* steps read those maps, so they must follow them.
        /// GenerateRegularActivities emits only the remaining hours and fills the social,
        /// French/English and same-period lists that the last three steps read.
        /// </summary>
        private static void GenerateActivitiesAndTheirConstraints(ExportState s)
        {
            GenerateSciencePairs(s);
            GenerateArabicMathPairs(s);
            GenerateInfoPairs(s);
            GenerateFrEnTdPairs(s);
            GenerateRattrapage(s);
            GenerateSport(s);
            ApplyDonorTpThenSportMorning(s);
            ApplyMobileOffDayConcentration(s);
            ApplyMobileGroupEveningOffsite(s);
            GenerateRegularActivities(s);
            ApplySocialStudiesMinDays(s);
            ApplyFrEnNotSamePeriod(s);
            ApplySubjectNotSamePeriodWhenSoft(s);
        }

        private static void GenerateSciencePairs(ExportState s)
        {
            // Per group with two different, non-empty physics and science teachers, each loop
            // builds a four-activity rotation. Half A does physics while half B does science, then
            // they swap, with each half's two hours consecutive. For example, PhyTp 3 and SnvTp 2
            // give one rotation, leaving one physics TP hour for the regular pass.
            var scienceBlockStarts = CollectScienceTpStartHours(s.Schedule);
            for (int g = 0; g < s.Groups.Count; g++)
            {
                if (EmptyOrSame(s.PhyTeacher[g], s.SnvTeacher[g])) continue;
                // When the lab swap applies, both physics activities prefer one lab and both
                // science activities the other. Each teacher therefore stays in one lab while the
                // halves change rooms, and the four activities may use at most two rooms.
                bool labSwap = TryGetScienceLabPair(s, g, out var labForHalf0, out var labForHalf1);
                while (s.PhyTp[g] >= 2 && s.SnvTp[g] >= 2)
                {
                    int phy1 = AddActivity(s, s.PhyTeacher[g], ComponentName(SubjectPhy, KindTp), Half(s.Groups[g], 0));
                    int snv1 = AddActivity(s, s.SnvTeacher[g], ComponentName(SubjectSnv, KindTp), Half(s.Groups[g], 1));
                    int snv2 = AddActivity(s, s.SnvTeacher[g], ComponentName(SubjectSnv, KindTp), Half(s.Groups[g], 0));
                    int phy2 = AddActivity(s, s.PhyTeacher[g], ComponentName(SubjectPhy, KindTp), Half(s.Groups[g], 1));
                    SameStart(s.SpecialTimeConstraints, phy1, snv1);
                    SameStart(s.SpecialTimeConstraints, snv2, phy2);
                    Consecutive(s.SpecialTimeConstraints, phy1, snv2);
                    Consecutive(s.SpecialTimeConstraints, snv1, phy2);
                    PreferredStarts(s.SpecialTimeConstraints, phy1, s.Days, scienceBlockStarts, 100,
                "TP فيزياء/علوم: مسائية تبدأ من م1 أو م2 أو م3 إن وُجدت م4", s.TimeMap);
                    // The first physics id and the second hour of half A are recorded per group.
                    // The morning, mobile-group and off-day steps later attach their time
                    // preferences through these maps.
                    TrackGroupActivity(s.ScienceTpStartIdsByGroup, g, phy1);
                    TrackGroupActivity(s.ScienceTpSecondIdsByGroup, g, snv2);
                    if (labSwap)
                    {
                        ActivityPreferredRoom(s.SpecialSpaceConstraints, phy1, labForHalf0.Name, "ط.ب: تبادل قسمي الفوج على مخبرين ثابتين", 100);
                        ActivityPreferredRoom(s.SpecialSpaceConstraints, snv1, labForHalf1.Name, "ط.ب: تبادل قسمي الفوج على مخبرين ثابتين", 100);
                        ActivityPreferredRoom(s.SpecialSpaceConstraints, snv2, labForHalf1.Name, "ط.ب: تبادل قسمي الفوج على مخبرين ثابتين", 100);
                        ActivityPreferredRoom(s.SpecialSpaceConstraints, phy2, labForHalf0.Name, "ط.ب: تبادل قسمي الفوج على مخبرين ثابتين", 100);
                        ActivitiesOccupyMaxDifferentRooms(s.SpecialSpaceConstraints, new[] { phy1, snv1, snv2, phy2 }, 2, "ط.ب فيزياء/علوم: نفس المخبرين مع تبادل القسمين");
                    }
                    s.PhyTp[g] -= 2;
                    s.SnvTp[g] -= 2;
                }
            }
        }

        private static void GenerateArabicMathPairs(ExportState s)
        {
            // The first pass handles only groups at level index 3. While both Arabic and math TD
            // have two hours left it builds a four-hour rotation like the science one, with room
            // rules; then it pairs single remaining hours side by side. For example, ArTd 3 and
            // MathTd 2 give one rotation, after which the math counter is 0 and one Arabic TD hour
            // goes to the regular pass.
            var scienceBlockStarts = CollectScienceTpStartHours(s.Schedule);
            for (int g = 0; g < s.Groups.Count; g++)
            {
                if (s.Groups[g].LevelIndex != 3 || EmptyOrSame(s.ArTeacher[g], s.MathTeacher[g])) continue;
                string a = Half(s.Groups[g], 0), b = Half(s.Groups[g], 1);
                while (s.ArTd[g] >= 2 && s.MathTd[g] >= 2)
                {
                    int math1 = AddActivity(s, s.MathTeacher[g], ComponentName(SubjectMath, KindTd), a);
                    int ar1 = AddActivity(s, s.ArTeacher[g], ComponentName(SubjectAr, KindTd), b);
                    int ar2 = AddActivity(s, s.ArTeacher[g], ComponentName(SubjectAr, KindTd), a);
                    int math2 = AddActivity(s, s.MathTeacher[g], ComponentName(SubjectMath, KindTd), b);
                    SameStart(s.SpecialTimeConstraints, math1, ar1);
                    SameStart(s.SpecialTimeConstraints, ar2, math2);
                    Consecutive(s.SpecialTimeConstraints, math1, ar2);
                    Consecutive(s.SpecialTimeConstraints, ar1, math2);
                    PreferredStarts(s.SpecialTimeConstraints, math1, s.Days, scienceBlockStarts, 100,
                        "رابعة متوسط: TD رياضيات/عربية تبدأ كتربية بدنية (ص1/ص3 أو م1/م2/م3)", s.TimeMap);
                    // Half A's two activities (math1, ar2) are passed as the home-room hours and
                    // half B's (ar1, math2) as the hours placed elsewhere.
                    AssignFourthYearTdStayRooms(s, g, math1, ar2, ar1, math2);
                    s.ArTd[g] -= 2;
                    s.MathTd[g] -= 2;
                }
                while (s.ArTd[g] >= 1 && s.MathTd[g] >= 1)
                {
                    int math = AddActivity(s, s.MathTeacher[g], ComponentName(SubjectMath, KindTd), a);
                    int ar = AddActivity(s, s.ArTeacher[g], ComponentName(SubjectAr, KindTd), b);
                    SameStart(s.SpecialTimeConstraints, math, ar);
                    AssignTdTeachingSplitRooms(s, g, math, ar);
                    s.ArTd[g]--;
                    s.MathTd[g]--;
                }
            }
            // The second pass covers level indices up to 2 and only pairs single hours
            // simultaneously, each pair with one half in the home room. Groups at other levels get
            // no Arabic/math pairing here.
            for (int g = 0; g < s.Groups.Count; g++)
            {
                if (s.Groups[g].LevelIndex > 2 || EmptyOrSame(s.ArTeacher[g], s.MathTeacher[g])) continue;
                string a = Half(s.Groups[g], 0), b = Half(s.Groups[g], 1);
                while (s.ArTd[g] >= 1 && s.MathTd[g] >= 1)
                {
                    int math = AddActivity(s, s.MathTeacher[g], ComponentName(SubjectMath, KindTd), a);
                    int ar = AddActivity(s, s.ArTeacher[g], ComponentName(SubjectAr, KindTd), b);
                    SameStart(s.SpecialTimeConstraints, math, ar);
                    AssignTdTeachingSplitRooms(s, g, math, ar);
                    s.ArTd[g]--;
                    s.MathTd[g]--;
                }
            }
        }

        private static void GenerateInfoPairs(ExportState s)
        {
            // When Tefwij.InfoAssignment is not 1, nothing is split: the info hours stay on the
            // counter and the regular pass emits them as whole-group activities. Groups whose
            // level has fewer than two info course hours are also skipped. TdGrouping then picks
            // the partner: 0 pairs info with French/English TD, 2 with art, any other value splits
            // info alone.
            if (s.Tefwij.InfoAssignment != 1) return;
            var infoTefwijStarts = CollectInfoTefwijStartHours(s.Schedule);
            for (int g = 0; g < s.Groups.Count; g++)
            {
                int level = s.Groups[g].LevelIndex;
                int crForTefwij = ComponentHours(s.Curriculum[level, SubjectInfo], KindCr);
                if (crForTefwij < 2) continue;
                string a = Half(s.Groups[g], 0), b = Half(s.Groups[g], 1);
                if (s.Tefwij.TdGrouping == 0)
                {
                    if (string.IsNullOrEmpty(s.InfoTeacher[g])) continue;
                    // A combined block needs an info teacher different from both language
                    // teachers, plus at least two info hours and one hour each of French and
                    // English TD. At most one such block is built per group, because this is an if
                    // and not a loop.
                    if (!string.IsNullOrEmpty(s.FrTeacher[g]) && !string.IsNullOrEmpty(s.EnTeacher[g])
                        && s.InfoTeacher[g] != s.FrTeacher[g] && s.InfoTeacher[g] != s.EnTeacher[g]
                        && s.Info[g] >= 2 && s.FrTd[g] >= 1 && s.EnTd[g] >= 1)
                    {
                        int info1 = AddActivity(s, s.InfoTeacher[g], ComponentName(SubjectInfo, KindCr), a);
                        int fr1 = AddActivity(s, s.FrTeacher[g], ComponentName(SubjectFr, KindTd), b);
                        int en1 = AddActivity(s, s.EnTeacher[g], ComponentName(SubjectEn, KindTd), a);
                        int info2 = AddActivity(s, s.InfoTeacher[g], ComponentName(SubjectInfo, KindCr), b);
                        SameStart(s.SpecialTimeConstraints, info1, fr1);   // في آن واحد
                        SameStart(s.SpecialTimeConstraints, en1, info2); // في آن واحد
                        // Grouped rather than Consecutive is used, so each half's info hour and
                        // language hour must be adjacent but may come in either order.
                        Grouped(s.SpecialTimeConstraints, info1, en1, 100,
                            "إعلام/لغات: الحصتان متلاصقتان بأي ترتيب للغتين");
                        Grouped(s.SpecialTimeConstraints, fr1, info2, 100,
                            "إعلام/لغات: الحصتان متلاصقتان بأي ترتيب للغتين");
                        // When the schedule has no usable windows, the block falls back to the
                        // plain start-hour list.
                        var infoTefwijBlockStarts = CollectInfoTefwijBlockHours(s.Schedule);
                        if (infoTefwijBlockStarts.Count == 0)
                            infoTefwijBlockStarts = infoTefwijStarts;
                        // توصية مستقلة لقسم الإعلام والقسم الثاني (كلا الفرنسية/الإنجليزية)
                        PreferredStarts(s.SpecialTimeConstraints, info1, s.Days, infoTefwijBlockStarts, 100,
                            "إعلام مع أ.م. فرنسية/إنجليزية: كتلة ص1-ص2 أو ص3-ص4 أو م1-م2 أو م2-م3", s.TimeMap);
                        PreferredStarts(s.SpecialTimeConstraints, en1, s.Days, infoTefwijBlockStarts, 100,
                            "إعلام مع أ.م. فرنسية/إنجليزية: كتلة ص1-ص2 أو ص3-ص4 أو م1-م2 أو م2-م3", s.TimeMap);
                        // The two activities of half A are barred from spanning the mid-period
                        // boundaries.
                        ForbidInvalidInfoTefwijMidBreak(s, info1, en1);
                        AssignSameInfoRoom(s, info1, info2);
                        AssignHomeRoomToActivity(s, g, fr1);
                        AssignHomeRoomToActivity(s, g, en1);
                        s.Info[g] -= 2;
                        s.FrTd[g]--;
                        s.EnTd[g]--;
                    }
                    // Any info hours left after the block are split by half in
                    // AddRemainingInfoHalves.
                    AddRemainingInfoHalves(s, g, a, b, infoTefwijStarts);
                }
                else if (s.Tefwij.TdGrouping == 2)
                {
                    // Groups whose info and art teachers are empty or the same are skipped
                    // entirely in this mode, so their info hours stay on the counter for the
                    // regular pass.
                    if (EmptyOrSame(s.InfoTeacher[g], s.ArtTeacher[g])) continue;
                    // The art rotation needs at least two schedule units in both subjects and two
                    // remaining hours on both counters. It mirrors the science rotation, with info
                    // and art each kept in one room.
                    if (s.Curriculum[level, SubjectInfo].ScheduleUnits >= 2 && s.Curriculum[level, SubjectArt].ScheduleUnits >= 2
                        && s.Info[g] >= 2 && s.Art[g] >= 2)
                    {
                        int info1 = AddActivity(s, s.InfoTeacher[g], ComponentName(SubjectInfo, KindCr), a);
                        int art1 = AddActivity(s, s.ArtTeacher[g], ComponentName(SubjectArt, KindCr), b);
                        int art2 = AddActivity(s, s.ArtTeacher[g], ComponentName(SubjectArt, KindCr), a);
                        int info2 = AddActivity(s, s.InfoTeacher[g], ComponentName(SubjectInfo, KindCr), b);
                        SameStart(s.SpecialTimeConstraints, info1, art1);
                        SameStart(s.SpecialTimeConstraints, art2, info2);
                        Consecutive(s.SpecialTimeConstraints, info1, art2);
                        Consecutive(s.SpecialTimeConstraints, art1, info2);
                        PreferredStarts(s.SpecialTimeConstraints, info1, s.Days, infoTefwijStarts, 100,
                            "إعلام/فنون: ساعتان متتاليتان تبدأان ص1 أو ص3 صباحاً أو م1 أو م2 مساءً", s.TimeMap);
                        AssignSameArtRoom(s, art1, art2);
                        AssignSameInfoRoom(s, info1, info2);
                        s.Info[g] -= 2;
                        s.Art[g] -= 2;
                    }
                    AddRemainingInfoHalves(s, g, a, b, infoTefwijStarts);
                }
                else
                {
                    if (string.IsNullOrEmpty(s.InfoTeacher[g])) continue;
                    AddRemainingInfoHalves(s, g, a, b, infoTefwijStarts);
                }
            }
        }

        private static void AddRemainingInfoHalves(ExportState s, int g, string a, string b, List<string> infoTefwijStarts)
        {
            // Each remaining info hour becomes two activities, one per half, with half B's right
            // after half A's and both in one room. The same teacher teaches both halves, so they
            // cannot run at once. For example, a counter of 3 gives six activities.
            while (s.Info[g] >= 1)
            {
                int a1 = AddActivity(s, s.InfoTeacher[g], ComponentName(SubjectInfo, KindCr), a);
                int a2 = AddActivity(s, s.InfoTeacher[g], ComponentName(SubjectInfo, KindCr), b);
                Consecutive(s.SpecialTimeConstraints, a1, a2);
                PreferredStarts(
                    s.SpecialTimeConstraints, a1, s.Days, infoTefwijStarts, 100,
                    "إعلام آلي (تفويج): ساعتان متتاليتان تبدأان ص1/ص3 أو م1/م2",
                    s.TimeMap);
                AssignSameInfoRoom(s, a1, a2);
                s.Info[g]--;
            }
        }

        private static void GenerateFrEnTdPairs(ExportState s)
        {
            // French and English TD hours left after the info block are paired one for one: a
            // French hour for half A runs alongside an English hour for half B. The French half
            // stays in the home room. For example, FrTd 2 and EnTd 1 give one pair and leave one
            // French TD hour to the regular pass.
            for (int g = 0; g < s.Groups.Count; g++)
            {
                if (EmptyOrSame(s.FrTeacher[g], s.EnTeacher[g])) continue;
                while (s.FrTd[g] >= 1 && s.EnTd[g] >= 1)
                {
                    int fr = AddActivity(s, s.FrTeacher[g], ComponentName(SubjectFr, KindTd), Half(s.Groups[g], 0));
                    int en = AddActivity(s, s.EnTeacher[g], ComponentName(SubjectEn, KindTd), Half(s.Groups[g], 1));
                    SameStart(s.SpecialTimeConstraints, fr, en);
                    AssignTdTeachingSplitRooms(s, g, fr, en);
                    s.FrTd[g]--;
                    s.EnTd[g]--;
                }
            }
        }

        /// <summary>
        /// Settings fall back to the default and are normalized. For each subject and teacher, one
        /// rattrapage activity is created listing, as several Students entries, all groups where
        /// that teacher holds the subject and a rattrapage hour is left. With GroupSameHour on and
        /// at least two such activities for a subject, they all start together.
        /// </summary>
        private static void GenerateRattrapage(ExportState s)
        {
            RattrapageSettings settings = s.RattrapageSettings ?? RattrapageSettings.Default;
            RattrapageSettingsService.Normalize(settings);
            for (int subject = 0; subject < SchoolConstants.SubjectCount; subject++)
            {
                var allRattrapageIds = new List<int>();
                foreach (var teacher in s.Teachers)
                {
                    var groups = new List<string>();
                    for (int g = 0; g < s.Groups.Count; g++)
                    {
                        if (s.Rat[g][subject] < 1) continue;
                        bool assigned = s.Assignments.Any(a => a.LevelIndex == s.Groups[g].LevelIndex && a.GroupNum == s.Groups[g].GroupNum
                            && a.SubjectIndex == subject && a.TeacherId == teacher.Id);
                        if (!assigned) continue;
                        groups.Add(s.Groups[g].Code);
                        // The counter is cleared as the group is taken, so no other teacher or the
                        // regular pass emits this rattrapage hour again.
                        s.Rat[g][subject] = 0;
                    }
                    if (groups.Count == 0) continue;
                    int id = AddActivity(s, teacher.Name, ComponentName(subject, KindRat), groups);
                    allRattrapageIds.Add(id);
                    // One shared activity can serve several groups, so its id is recorded under
                    // each of those groups for the social-studies and French/English spacing
                    // rules.
                    if (subject == SubjectHist || subject == SubjectGeo || subject == SubjectCiv)
                    {
                        foreach (string code in groups)
                        {
                            int groupIndex = FindGroupByCode(s, code);
                            TrackSocialStudiesActivities(s, groupIndex, subject, new[] { id });
                        }
                    }
                    if (subject == SubjectFr || subject == SubjectEn)
                    {
                        foreach (string code in groups)
                        {
                            int groupIndex = FindGroupByCode(s, code);
                            TrackFrEnActivities(s, groupIndex, subject, new[] { id });
                        }
                    }
                    CollectRattrapagePreferredPairs(s, subject, settings, out var recDays, out var recHours, out var rattrapageComment);
                    PreferredTimePairs(s.SpecialTimeConstraints, id, recDays, recHours, 100, rattrapageComment, s.TimeMap);
                }
                if (settings.GroupSameHour && allRattrapageIds.Count >= 2)
                    SameStartMany(s.SpecialTimeConstraints, allRattrapageIds, "استدراك: جمع أساتذة نفس المادة في نفس الساعة");
            }
        }

        private static void CollectRattrapagePreferredPairs(ExportState s, int subject, RattrapageSettings settings,
            out List<string> days, out List<string> hours, out string comment)
        {
            // Returns parallel day and hour lists of allowed (day, hour) start pairs. A manual
            // slot naming an active day and an active hour gives exactly that one pair. Otherwise,
            // including manual mode without a valid slot, which is treated as last-evening, each
            // day contributes the study hours its mode asks for. For example,
            // last-morning-or-last-evening over five days gives up to ten pairs, fewer where a day
            // has no free hour.
            days = new List<string>();
            hours = new List<string>();
            comment = "استدراك";

            if (settings.ScheduleMode == RattrapageScheduleMode.Manual &&
                s.RattrapageSlots != null && s.RattrapageSlots.TryGetValue(subject, out var slot) &&
                slot != null && !string.IsNullOrWhiteSpace(slot.DayName) && !string.IsNullOrWhiteSpace(slot.HourName) &&
                s.Days.Contains(slot.DayName) && s.ActiveHours.Contains(slot.HourName))
            {
                days.Add(slot.DayName);
                hours.Add(slot.HourName);
                comment = "استدراك: الوقت المعيّن يدوياً من القيود الزمنية";
                return;
            }

            var scheduleDays = s.Days.ToList();
            var mode = settings.ScheduleMode == RattrapageScheduleMode.Manual
                ? RattrapageScheduleMode.LastEvening
                : settings.ScheduleMode;

            foreach (string day in scheduleDays)
                switch (mode)
                {
                    case RattrapageScheduleMode.LastMorning:
                        AddRattrapagePair(days, hours, day, LastStudyHourInPeriod(s, day, "صباحية"));
                        break;
                    case RattrapageScheduleMode.LastMorningOrLastEvening:
                        AddRattrapagePair(days, hours, day, LastStudyHourInPeriod(s, day, "صباحية"));
                        AddRattrapagePair(days, hours, day, LastStudyHourInPeriod(s, day, "مسائية"));
                        break;
                    case RattrapageScheduleMode.LastMorningOrFirstOrLastEvening:
                        AddRattrapagePair(days, hours, day, LastStudyHourInPeriod(s, day, "صباحية"));
                        AddRattrapagePair(days, hours, day, FirstStudyHourInPeriod(s, day, "مسائية"));
                        AddRattrapagePair(days, hours, day, LastStudyHourInPeriod(s, day, "مسائية"));
                        break;
                    default:
                        AddRattrapagePair(days, hours, day, LastStudyHourInPeriod(s, day, "مسائية"));
                        break;
                }

            switch (mode)
            {
                case RattrapageScheduleMode.LastMorning:
                    comment = "استدراك: آخر حصة دراسة صباحية حسب اليوم";
                    break;
                case RattrapageScheduleMode.LastMorningOrLastEvening:
                    comment = "استدراك: آخر صباحية أو آخر مسائية حسب اليوم";
                    break;
                case RattrapageScheduleMode.LastMorningOrFirstOrLastEvening:
                    comment = "استدراك: آخر صباحية أو أول/آخر مسائية حسب اليوم";
                    break;
                default:
                    comment = "استدراك: آخر حصة دراسة مسائية حسب اليوم";
                    break;
            }
        }

        private static void AddRattrapagePair(List<string> days, List<string> hours, string day, string hour)
        {
            // Skips blank entries and pairs already present (case-insensitive), and always adds to
            // both lists together, so they stay the same length as PreferredTimePairs requires.
            if (string.IsNullOrWhiteSpace(day) || string.IsNullOrWhiteSpace(hour)) return;
            for (int i = 0; i < days.Count; i++)
                if (string.Equals(days[i], day, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(hours[i], hour, StringComparison.OrdinalIgnoreCase))
                    return;
            days.Add(day);
            hours.Add(hour);
        }

        private static string LastStudyHourInPeriod(ExportState s, string day, string period)
        {
            // Scans the schedule in order and keeps the last active hour of the given period for
            // which TimeConstraintsService.HasTimeSlotForLevels finds no study block across all
            // level indices on that day. Returns an empty string when no such hour exists, and
            // AddRattrapagePair then ignores it.
            string last = "";
            for (int c = 0; c < s.Schedule.HourCount; c++)
            {
                var hour = s.Schedule.Hours[c];
                if (hour == null || !hour.Active || hour.Period != period
                    || string.IsNullOrWhiteSpace(hour.Name))
                    continue;
                if (TimeConstraintsService.HasTimeSlotForLevels(s.StudyBlocks, day, hour.Name,
                    TimeConstraintsService.AllLevelIndices()))
                    continue;
                last = hour.Name;
            }
            return last;
        }

        private static string FirstStudyHourInPeriod(ExportState s, string day, string period)
        {
            // Same test as LastStudyHourInPeriod, but returns the first matching hour in the
            // period.
            for (int c = 0; c < s.Schedule.HourCount; c++)
            {
                var hour = s.Schedule.Hours[c];
                if (hour == null || !hour.Active || hour.Period != period
                    || string.IsNullOrWhiteSpace(hour.Name))
                    continue;
                if (TimeConstraintsService.HasTimeSlotForLevels(s.StudyBlocks, day, hour.Name,
                    TimeConstraintsService.AllLevelIndices()))
                    continue;
                return hour.Name;
            }
            return "";
        }

        private static void GenerateSport(ExportState s)
        {
            // For each sport assignment, the group's sport hours are emitted as double activities
            // (duration 2) while two or more remain. Each prefers the science block start hours,
            // and a min-days rule keeps them on different days. For example, a counter of 3 gives
            // one double activity and leaves one single hour to the regular pass.
            var scienceBlockStarts = CollectScienceTpStartHours(s.Schedule);
            foreach (var a in s.Assignments.Where(x => x.SubjectIndex == SubjectSpo))
            {
                int group = FindGroup(s, a.LevelIndex, a.GroupNum);
                if (group < 0) continue;
                var sportIds = new List<int>();
                while (s.Sport[group] >= 2)
                {
                    int id = AddActivity(s, TeacherName(s, a.TeacherId),
                        ComponentName(SubjectSpo, KindCr), s.Groups[group].Code,
                        2, 2); // نشاط مزدوج
                    sportIds.Add(id);
                    PreferredStarts(s.SpecialTimeConstraints, id, s.Days, scienceBlockStarts, 100,
                        "تربية بدنية: مسائية تبدأ من م1 أو م2 أو م3 إن وُجدت م4", s.TimeMap);
                    TrackGroupActivity(s.SportIdsByGroup, group, id);
                    s.Sport[group] -= 2;
                }
                // MinDays writes nothing for zero or one activity, so a group with a single double
                // session gets no spacing rule.
                MinDays(s.SpecialTimeConstraints, sportIds, "لا تربية بدنية مرتين في نفس اليوم");
            }
        }

        /// <summary>
        /// TP فيزياء/علوم ثم تربية بدنية في الصباح لتفريغ قاعة الفوج.
        /// </summary>
        private static void ApplyDonorTpThenSportMorning(ExportState s)
        {
            // For each non-mobile group, the i-th second TP hour is paired with the i-th sport
            // activity, up to the shorter list. Program mode writes a Consecutive rule at weight
            // 80 and other modes a Grouped rule at 95, both with sport ordered after TP on the
            // same day. The TP start prefers the first morning hour and sport the third, on days
            // outside the science teachers' off days when mobile groups exist.
            CollectPeriodActiveHours(s.Schedule, out var morningHours, out var eveningHours);
            // morning09 is the first morning hour when there are at least two morning hours, and
            // morning11 is the third when there are at least four; otherwise each is null and its
            // preference is skipped.
            string morning09 = morningHours.Count >= 2 ? morningHours[0] : null;
            string morning11 = morningHours.Count >= 4 ? morningHours[2] : null;

            bool programMode = s.RoomAssignMode == RoomAssignMode.Program;
            int donorWeight = programMode ? 80 : TdNearestRoomWeight;

            var daysForPe = s.Days;
            if (HasMobileGroups(s))
            {
                GetMobileOffDays(s, out _, out var scienceOffDays);
                daysForPe = DaysExcept(s.Days, scienceOffDays);
            }

            var coveredTpStarts = new HashSet<int>();
            var coveredPe = new HashSet<int>();

            foreach (var kv in s.ScienceTpSecondIdsByGroup)
            {
                int group = kv.Key;
                if (IsMobileGroup(s, group)) continue;
                if (!s.SportIdsByGroup.TryGetValue(group, out var sportIds) || sportIds == null)
                    continue;

                s.ScienceTpStartIdsByGroup.TryGetValue(group, out var tpStarts);

                // For example, two TP rotations and one sport activity pair only the first
                // rotation; the second rotation's start and any unpaired sport are handled by the
                // Program-mode pass below.
                int pairs = Math.Min(kv.Value.Count, sportIds.Count);
                for (int i = 0; i < pairs; i++)
                {
                    int tpSecondId = kv.Value[i];
                    int peId = sportIds[i];
                    coveredPe.Add(peId);
                    if (tpStarts != null && i < tpStarts.Count)
                        coveredTpStarts.Add(tpStarts[i]);

                    if (programMode)
                    {
                        Consecutive(s.SpecialTimeConstraints, tpSecondId, peId, donorWeight,
                            "برنامج: التربية البدنية مباشرة بعد ط.ب لتفريغ قاعة الفوج للأفواج المتنقلة");
                    }
                    else
                    {
                        Grouped(s.SpecialTimeConstraints, tpSecondId, peId, donorWeight,
                            "ط.ب ثم رياضة متلاصقتان لتفريغ قاعة الفوج");
                    }
                    OrderedIfSameDay(s.SpecialTimeConstraints, tpSecondId, peId, donorWeight,
                        "الرياضة بعد ط.ب فيزياء/علوم لنفس الفوج");

                    if (morning09 != null && tpStarts != null && i < tpStarts.Count)
                    {
                        PreferredStarts(s.SpecialTimeConstraints, tpStarts[i], daysForPe, new[] { morning09 },
                            donorWeight,
                            programMode
                                ? "برنامج: توصية ط.ب فيزياء/علوم من أول حصة صباحية لتفريغ القاعة"
                                : "تفضيل ط.ب من أول حصة صباحية",
                            s.TimeMap);
                    }
                    if (morning11 != null)
                    {
                        PreferredStarts(s.SpecialTimeConstraints, peId, daysForPe, new[] { morning11 },
                            donorWeight,
                            programMode
                                ? "برنامج: توصية التربية البدنية بعد ط.ب في الصباح لتفريغ القاعة"
                                : "تفضيل الرياضة بعد ط.ب في الصباح",
                            s.TimeMap);
                    }
                }
            }

            // Only Program mode adds morning preferences to the TP starts and sport activities
            // left unpaired above. Other modes stop here.
            if (!programMode) return;

            var morningHourNames = new List<string>();
            if (morning09 != null) morningHourNames.Add(morning09);
            if (morning11 != null) morningHourNames.Add(morning11);
            if (morningHourNames.Count == 0) return;

            for (int g = 0; g < s.Groups.Count; g++)
            {
                if (IsMobileGroup(s, g)) continue;

                if (s.ScienceTpStartIdsByGroup.TryGetValue(g, out var tpStartIds) && tpStartIds != null)
                {
                    foreach (int tpStartId in tpStartIds)
                    {
                        if (coveredTpStarts.Contains(tpStartId)) continue;
                        PreferredStarts(s.SpecialTimeConstraints, tpStartId, daysForPe,
                            morning09 != null ? new[] { morning09 } : morningHourNames.ToArray(),
                            donorWeight,
                            "برنامج: توصية ط.ب صباحاً لتفريغ قاعة الفوج للأفواج المتنقلة", s.TimeMap);
                    }
                }

                if (s.SportIdsByGroup.TryGetValue(g, out var sportIds) && sportIds != null)
                {
                    foreach (int peId in sportIds)
                    {
                        if (coveredPe.Contains(peId)) continue;
                        PreferredStarts(s.SpecialTimeConstraints, peId, daysForPe, morningHourNames,
                            donorWeight,
                            "برنامج: توصية تربية بدنية صباحاً لتفريغ قاعة الفوج للأفواج المتنقلة", s.TimeMap);
                    }
                }
            }
        }

        /// <summary>أيام عطلة أستاذ التربية البدنية للأفواج المتنقلة — ط.ب فيزياء/علوم في قاعاتهم الأصلية.</summary>
        private static void ApplyMobileOffDayConcentration(ExportState s)
        {
            // Applies to every group's TP starts and sport activities, not only mobile groups,
            // whenever at least one mobile group exists. TP starts prefer days when all sport
            // teachers are off, and sport prefers days when all physics and science teachers are
            // off. Both use weight 95 and the science block start hours.
            if (s == null || !HasMobileGroups(s)) return;
            GetMobileOffDays(s, out var peOffDays, out var scienceOffDays);

            var blockStarts = CollectScienceTpStartHours(s.Schedule);
            if (blockStarts.Count > 0 && peOffDays.Count > 0)
            {
                foreach (var kv in s.ScienceTpStartIdsByGroup)
                {
                    if (kv.Value == null) continue;
                    foreach (int id in kv.Value)
                        PreferredStarts(s.SpecialTimeConstraints, id, peOffDays, blockStarts,
                            TdNearestRoomWeight,
                            "متنقل: ط.ب فيزياء/علوم في يوم عطلة أستاذ التربية البدنية", s.TimeMap);
                }
            }

            if (blockStarts.Count > 0 && scienceOffDays.Count > 0)
            {
                foreach (var kv in s.SportIdsByGroup)
                {
                    if (kv.Value == null) continue;
                    foreach (int id in kv.Value)
                        PreferredStarts(s.SpecialTimeConstraints, id, scienceOffDays, blockStarts,
                            TdNearestRoomWeight,
                            "متنقل: تربية بدنية في يوم عطلة أساتذة الفيزياء والعلوم", s.TimeMap);
                }
            }
        }

        private static void GetMobileOffDays(ExportState s, out List<string> peOffDays, out List<string> scienceOffDays)
        {
            // Finds the days on which every assigned sport teacher is unavailable and the days on
            // which every assigned physics or science teacher is unavailable. Days found in both
            // lists are then removed from each. For example, sport off [d1, d3] and science off
            // [d3, d4] give [d1] and [d4].
            var peTeachers = AssignedTeacherIds(s, SubjectSpo);
            var scienceTeachers = AssignedTeacherIds(s, SubjectPhy, SubjectSnv);
            var peDays = DaysTeachersAllOff(s, peTeachers);
            var scienceDays = DaysTeachersAllOff(s, scienceTeachers);

            // The list is walked backwards, so RemoveAt(i) does not shift entries still to be
            // visited. Each match removes one day from each list.
            for (int i = peDays.Count - 1; i >= 0; i--)
            {
                string day = peDays[i];
                int idx = -1;
                for (int j = 0; j < scienceDays.Count; j++)
                    if (string.Equals(day, scienceDays[j], StringComparison.OrdinalIgnoreCase))
                    {
                        idx = j;
                        break;
                    }
                if (idx >= 0)
                {
                    peDays.RemoveAt(i);
                    scienceDays.RemoveAt(idx);
                }
            }

            peOffDays = peDays;
            scienceOffDays = scienceDays;
        }

        private static List<string> DaysExcept(IList<string> days, IList<string> exclude)
        {
            // Keeps the days not found in exclude, comparing case-insensitively. A null exclude
            // keeps all days, and a null input gives an empty list.
            var result = new List<string>();
            if (days == null) return result;
            foreach (string day in days)
                if (!ListContainsDay(exclude, day)) result.Add(day);
            return result;
        }

        private static bool ListContainsDay(IList<string> days, string day)
        {
            if (days == null || string.IsNullOrWhiteSpace(day)) return false;
            foreach (string d in days)
                if (string.Equals(d, day, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private static List<int> AssignedTeacherIds(ExportState s, params int[] subjects)
        {
            // Distinct positive teacher ids assigned to any of the given subjects, in order of
            // first appearance.
            var result = new List<int>();
            if (s?.Assignments == null || subjects == null || subjects.Length == 0) return result;
            foreach (var a in s.Assignments)
            {
                if (a == null || a.TeacherId <= 0) continue;
                if (!subjects.Contains(a.SubjectIndex)) continue;
                if (!result.Contains(a.TeacherId)) result.Add(a.TeacherId);
            }
            return result;
        }

        private static List<string> DaysTeachersAllOff(ExportState s, IList<int> teacherIds)
        {
            // A day is returned only when every listed teacher is off for the whole day. An empty
            // teacher list, missing data or no active hours give an empty result rather than every
            // day.
            var result = new List<string>();
            if (s?.Days == null || s.ActiveHours == null || s.TeacherUnavailable == null) return result;
            if (teacherIds == null || teacherIds.Count == 0 || s.ActiveHours.Count == 0) return result;

            foreach (string day in s.Days)
            {
                if (string.IsNullOrWhiteSpace(day)) continue;
                bool allOff = true;
                foreach (int teacherId in teacherIds)
                {
                    if (!TeacherOffWholeDay(s, teacherId, day))
                    {
                        allOff = false;
                        break;
                    }
                }
                if (allOff) result.Add(day);
            }
            return result;
        }

        private static bool TeacherOffWholeDay(ExportState s, int teacherId, string day)
        {
            // True only when every active hour of the day has an unavailability slot for this
            // teacher. Day and hour names are compared trimmed and case-insensitively, and the
            // first uncovered hour ends the check.
            foreach (string hour in s.ActiveHours)
            {
                bool blocked = false;
                foreach (var slot in s.TeacherUnavailable)
                {
                    if (slot == null || slot.TeacherId != teacherId) continue;
                    if (!string.Equals((slot.DayName ?? "").Trim(), (day ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals((slot.HourName ?? "").Trim(), (hour ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                    blocked = true;
                    break;
                }
                if (!blocked) return false;
            }
            return true;
        }

        /// <summary>الأفواج المتنقلة: الرياضة وط.ب في الفترة المسائية.</summary>
        private static void ApplyMobileGroupEveningOffsite(ExportState s)
        {
            // Mobile groups' sport activities and TP starts prefer evening starts at weight 95:
            // the first evening hour when there are at least two, the second when at least three,
            // and the third when at least four. For example, three evening hours give [e1, e2];
            // fewer than two give nothing.
            CollectPeriodActiveHours(s.Schedule, out var morningHours, out var eveningHours);
            var offSite = new List<string>();
            if (eveningHours.Count >= 2)
                offSite.Add(eveningHours[0]);
            if (eveningHours.Count >= 3)
                offSite.Add(eveningHours[1]);
            if (eveningHours.Count >= 4)
                offSite.Add(eveningHours[2]);
            if (offSite.Count == 0) return;

            for (int g = 0; g < s.Groups.Count; g++)
            {
                if (!IsMobileGroup(s, g)) continue;

                if (s.SportIdsByGroup.TryGetValue(g, out var sportIds) && sportIds != null)
                {
                    foreach (int id in sportIds)
                        PreferredStarts(s.SpecialTimeConstraints, id, s.Days, offSite, TdNearestRoomWeight,
                            "متنقل: رياضة مساءً للإبقاء على قاعة صباحية ثابتة", s.TimeMap);
                }

                if (s.ScienceTpStartIdsByGroup.TryGetValue(g, out var tpIds) && tpIds != null)
                {
                    foreach (int id in tpIds)
                        PreferredStarts(s.SpecialTimeConstraints, id, s.Days, offSite, TdNearestRoomWeight,
                            "متنقل: ط.ب مساءً للإبقاء على قاعة صباحية ثابتة", s.TimeMap);
                }
            }
        }

        private static void TrackGroupActivity(Dictionary<int, List<int>> map, int groupIndex, int activityId)
        {
            // Appends the id to the group's list, creating the list on first use. Ids of zero or
            // less are ignored.
            if (map == null || activityId <= 0) return;
            if (!map.TryGetValue(groupIndex, out var list))
            {
                list = new List<int>();
                map[groupIndex] = list;
            }
            list.Add(activityId);
        }

        /// <summary>المجموعة متنقلة إذا ليس لها قاعة مخصصة في جدول FET.</summary>
        private static bool IsMobileGroup(ExportState s, int groupIndex)
        {
            // An out-of-range index counts as not mobile. A group is mobile when GetGroupRoomId
            // gives no positive room id for it.
            if (s == null || groupIndex < 0 || groupIndex >= s.Groups.Count) return false;
            var group = s.Groups[groupIndex];
            return FacilityService.GetGroupRoomId(s.GroupRooms, group.LevelIndex, group.GroupNum) <= 0;
        }

        private static bool HasMobileGroups(ExportState s)
        {
            if (s?.Groups == null) return false;
            for (int i = 0; i < s.Groups.Count; i++)
                if (IsMobileGroup(s, i)) return true;
            return false;
        }

        /// <summary>قيود FET خارج وضع Program: منع تغيير القاعة للمجموعة المتنقلة أكثر من مرة في اليوم (ساعتان متتاليتان على الأقل).</summary>
        private static void WriteMobileGroupRoomConstraints(StringBuilder x, ExportState s)
        {
            // Nothing is written in Program mode. First it collects the distinct names of the
            // type-0 home rooms of non-mobile groups. Each mobile group with a code then gets a
            // rule of at most one room change per day at weight 100. When such rooms exist, it
            // also gets a home-rooms rule listing all of them at weight 95.
            if (s == null || s.RoomAssignMode == RoomAssignMode.Program) return;

            var assignedRooms = new List<string>();
            var seenRooms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int g = 0; g < s.Groups.Count; g++)
            {
                if (IsMobileGroup(s, g)) continue;
                if (!TryGetGroupHomeRoom(s, g, out var home)) continue;
                if (home.TypeIndex != 0) continue;
                if (!seenRooms.Add(home.Name)) continue;
                assignedRooms.Add(home.Name);
            }

            for (int g = 0; g < s.Groups.Count; g++)
            {
                if (!IsMobileGroup(s, g)) continue;
                string group = s.Groups[g].Code;
                if (string.IsNullOrWhiteSpace(group)) continue;

                Line(x, "    <ConstraintStudentsSetMaxRoomChangesPerDay>");
                Element(x, 3, "Weight_Percentage", "100");
                Element(x, 3, "Students", group);
                Element(x, 3, "Max_Room_Changes_Per_Day", "1");
                Element(x, 3, "Active", "true");
                Element(x, 3, "Comments", "متنقل: أقصى تغيير قاعة واحد في الفترة (ساعتان متتاليتان على الأقل)");
                Line(x, "    </ConstraintStudentsSetMaxRoomChangesPerDay>");

                if (assignedRooms.Count == 0) continue;

                Line(x, "    <ConstraintStudentsSetHomeRooms>");
                Element(x, 3, "Weight_Percentage", "95");
                Element(x, 3, "Students", group);
                Element(x, 3, "Number_of_Preferred_Rooms", assignedRooms.Count.ToString());
                foreach (string room in assignedRooms)
                    Element(x, 4, "Preferred_Room", room);
                Element(x, 3, "Active", "true");
                Element(x, 3, "Comments", "متنقل: قاعات أفواج في مخبر/رياضة");
                Line(x, "    </ConstraintStudentsSetHomeRooms>");
            }
        }

        private static void GenerateRegularActivities(ExportState s)
        {
            // Validate has already rejected assignments with no matching group, so the group index
            // here is valid. For each assignment and each kind, the remaining hours become
            // single-hour activities that share one Activity_Group_Id and carry the total as
            // Total_Duration.
            foreach (var assignment in s.Assignments)
            {
                int group = FindGroup(s, assignment.LevelIndex, assignment.GroupNum);
                var entry = s.Curriculum[assignment.LevelIndex, assignment.SubjectIndex];
                for (int kind = 0; kind <= 3; kind++)
                {
                    // RemainingHours reads the counter left after pairing. For example, Arabic TD
                    // of 2 hours fully consumed by a rotation gives 0, and no regular activity is
                    // created.
                    int hours = RemainingHours(s, group, assignment.SubjectIndex, kind, entry);
                    if (hours < 1) continue;
                    var created = new List<int>();
                    // The group id is read before the loop, so it equals the id of the first
                    // activity created in it.
                    int activityGroupId = s.NextActivityId;
                    for (int i = 0; i < hours; i++)
                        created.Add(AddActivity(s, TeacherName(s, assignment.TeacherId), ComponentName(assignment.SubjectIndex, kind), s.Groups[group].Code, 1, hours, activityGroupId));
                    // With the hard option the min-days rule has weight 100. Otherwise it has
                    // weight 99 and the ids are saved for ApplySubjectNotSamePeriodWhenSoft.
                    bool noRepeatSubjectSameDay = s.Extra != null && s.Extra.RequireNoRepeatSubjectSameDay;
                    MinDays(s.RegularTimeConstraints, created, "لا تكرار نفس المادة في اليوم",
                        noRepeatSubjectSameDay ? 100 : 99);
                    if (!noRepeatSubjectSameDay && created.Count >= 2)
                        s.SubjectSamePeriodActivityGroups.Add(new List<int>(created));
                    // Only components that use the group's own classroom get the home room
                    // preference; sport, info and art courses and the two TP components are placed
                    // by the subject room rules.
                    if (UsesDedicatedTeachingRoom(assignment.SubjectIndex, kind))
                    {
                        foreach (int actId in created)
                            AssignHomeRoomToActivity(s, group, actId);
                    }
                    TrackSocialStudiesActivities(s, group, assignment.SubjectIndex, created);
                    TrackFrEnActivities(s, group, assignment.SubjectIndex, created);
                }
            }
        }

        private static void TrackSocialStudiesActivities(ExportState s, int groupIndex, int subjectIndex, IList<int> ids)
        {
            // Only history, geography and civics ids are kept, and all three go into one list per
            // group, so ApplySocialStudiesMinDays spreads them over different days as one set.
            if (groupIndex < 0 || ids == null || ids.Count == 0) return;
            if (subjectIndex != SubjectHist && subjectIndex != SubjectGeo && subjectIndex != SubjectCiv) return;
            if (!s.SocialActivityIdsByGroup.TryGetValue(groupIndex, out var list))
            {
                list = new List<int>();
                s.SocialActivityIdsByGroup[groupIndex] = list;
            }
            list.AddRange(ids);
        }

        private static void TrackFrEnActivities(ExportState s, int groupIndex, int subjectIndex, IList<int> ids)
        {
            // French and English ids are kept in separate per-group maps, so
            // ApplyFrEnNotSamePeriod can pair each French activity with each English one.
            if (groupIndex < 0 || ids == null || ids.Count == 0) return;
            Dictionary<int, List<int>> target;
            if (subjectIndex == SubjectFr) target = s.FrActivityIdsByGroup;
            else if (subjectIndex == SubjectEn) target = s.EnActivityIdsByGroup;
            else return;
            if (!target.TryGetValue(groupIndex, out var list))
            {
                list = new List<int>();
                target[groupIndex] = list;
            }
            list.AddRange(ids);
        }

        private static void ApplySocialStudiesMinDays(ExportState s)
        {
            // When the option is on, each group gets one min-days rule over its distinct
            // social-studies ids. A group with a single such activity gets nothing, because
            // MinDays skips lists of one.
            if (s.Extra == null || !s.Extra.NoRepeatSocialStudiesSameDay) return;
            foreach (var kv in s.SocialActivityIdsByGroup)
            {
                var ids = kv.Value.Distinct().ToList();
                MinDays(s.RegularTimeConstraints, ids,
                    "لا تكرار مواد الاجتماعيات (تاريخ/جغرافيا/مدنية) في نفس اليوم");
            }
        }

        private static void ApplyFrEnNotSamePeriod(ExportState s)
        {
            // For each group with both French and English activities, every (French, English) pair
            // may occupy at most one slot of a day's morning and at most one of its evening, so
            // the two never share a period. For example, 3 French and 2 English activities over 5
            // days with both periods give 60 constraints.
            if (s.Extra == null || !s.Extra.FrEnNotSamePeriod) return;
            CollectPeriodActiveHours(s.Schedule, out var morningHours, out var eveningHours);
            morningHours = morningHours.Where(h => s.ActiveHours.Contains(h)).ToList();
            eveningHours = eveningHours.Where(h => s.ActiveHours.Contains(h)).ToList();
            if (morningHours.Count == 0 && eveningHours.Count == 0) return;
            var groups = s.FrActivityIdsByGroup.Keys.Union(s.EnActivityIdsByGroup.Keys).Distinct();
            foreach (int g in groups)
            {
                s.FrActivityIdsByGroup.TryGetValue(g, out var frIds);
                s.EnActivityIdsByGroup.TryGetValue(g, out var enIds);
                if (frIds == null || enIds == null || frIds.Count == 0 || enIds.Count == 0) continue;
                var frUnique = frIds.Distinct().ToList();
                var enUnique = enIds.Distinct().ToList();
                foreach (string day in s.Days)
                {
                    if (morningHours.Count > 0)
                        foreach (int franz in frUnique)
                            foreach (int english in enUnique)
                                OccupyMaxSlots(s.RegularTimeConstraints, new[] { franz, english }, day, morningHours, 1,
                                    "عدم برمجة الفرنسية والإنجليزية في نفس الفترة",
                                    s.TimeMap);
                    if (eveningHours.Count > 0)
                        foreach (int franz in frUnique)
                            foreach (int english in enUnique)
                                OccupyMaxSlots(s.RegularTimeConstraints, new[] { franz, english }, day, eveningHours, 1,
                                    "عدم برمجة الفرنسية والإنجليزية في نفس الفترة",
                                    s.TimeMap);
                }
            }
        }

        private static void ApplySubjectNotSamePeriodWhenSoft(ExportState s)
        {
            // Runs only when the hard no-repeat option is off, so the daily rule was written at
            // weight 99. Every pair of activities in each saved group then gets, per day and per
            // period, a limit of one occupied slot. For example, three activities give three
            // pairs, times the days and the two periods.
            if (s.Extra == null || s.Extra.RequireNoRepeatSubjectSameDay || s.SubjectSamePeriodActivityGroups.Count == 0)
                return;
            CollectPeriodActiveHours(s.Schedule, out var morningHours, out var eveningHours);
            morningHours = morningHours.Where(h => s.ActiveHours.Contains(h)).ToList();
            eveningHours = eveningHours.Where(h => s.ActiveHours.Contains(h)).ToList();
            if (morningHours.Count == 0 && eveningHours.Count == 0)
                return;

            foreach (var idGroup in s.SubjectSamePeriodActivityGroups)
            {
                if (idGroup == null || idGroup.Count < 2)
                    continue;
                var ids = idGroup.Distinct().ToList();
                if (ids.Count < 2)
                    continue;
                for (int i = 0; i < ids.Count; i++)
                {
                    for (int j = i + 1; j < ids.Count; j++)
                    {
                        foreach (string day in s.Days)
                        {
                            if (morningHours.Count > 0)
                                OccupyMaxSlots(s.RegularTimeConstraints, new[] { ids[i], ids[j] }, day, morningHours, 1,
                                    "عدم برمجة حصتين من نفس المادة في الفترة الواحدة",
                                    s.TimeMap);
                            if (eveningHours.Count > 0)
                                OccupyMaxSlots(s.RegularTimeConstraints, new[] { ids[i], ids[j] }, day, eveningHours, 1,
                                    "عدم برمجة حصتين من نفس المادة في الفترة الواحدة",
                                    s.TimeMap);
                        }
                    }
                }
            }
        }

        private static void OccupyMaxSlots(StringBuilder x, IList<int> activityIds, string day,
            IList<string> hours, int maxOccupied, string comment, FetTimeMap map)
        {
            if (activityIds == null || activityIds.Count == 0 || string.IsNullOrEmpty(day) || hours == null || hours.Count == 0)
                return;
            var slots = MapTimeSlots(map, new[] { day }, hours);
            if (slots.Count == 0) return;
            Line(x, "    <ConstraintActivitiesOccupyMaxTimeSlotsFromSelection>");
            Element(x, 3, "Weight_Percentage", "100");
            Element(x, 3, "Number_of_Activities", activityIds.Count.ToString());
            foreach (int id in activityIds)
                Element(x, 3, "Activity_Id", id.ToString());
            Element(x, 3, "Number_of_Selected_Time_Slots", slots.Count.ToString());
            foreach (var slot in slots)
                SelectedTimeSlot(x, slot.Item1, slot.Item2);
            Element(x, 3, "Max_Number_of_Occupied_Time_Slots", maxOccupied.ToString());
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment ?? "");
            Line(x, "    </ConstraintActivitiesOccupyMaxTimeSlotsFromSelection>");
        }

        private static int RemainingHours(ExportState s, int group, int subject, int kind, Zensalix.Models.CurriculumEntry entry)
        {
            // A missing group (-1) falls back to the full curriculum hours. Paired components
            // return their per-group counters, every rattrapage component returns the Rat counter,
            // and all other combinations return the curriculum hours unchanged. The literal kinds
            // here are the same values as the Kind constants.
            if (group < 0) return ComponentHours(entry, kind);
            if (kind == 2 && subject == SubjectPhy) return s.PhyTp[group];
            if (kind == 2 && subject == SubjectSnv) return s.SnvTp[group];
            if (kind == 1 && subject == SubjectAr) return s.ArTd[group];
            if (kind == 1 && subject == SubjectMath) return s.MathTd[group];
            if (kind == 1 && subject == SubjectFr) return s.FrTd[group];
            if (kind == 1 && subject == SubjectEn) return s.EnTd[group];
            if (kind == 0 && subject == SubjectSpo) return s.Sport[group];
            if (kind == 0 && subject == SubjectInfo) return s.Info[group];
            if (kind == 0 && subject == SubjectArt) return s.Art[group];
            if (kind == 3) return s.Rat[group][subject];
            return ComponentHours(entry, kind);
        }

        private static string BuildDocument(ExportState s)
        {
            // Sections are written in a fixed order. Mode, name and comments come first, then
            // days, hours, subjects, the empty tag list, teachers, students and the buffered
            // activities. The empty buildings list, rooms, then time and space constraints follow.
            // In mornings-afternoons mode the day and hour lists come from the time map instead of
            // the local names.
            var x = new StringBuilder();
            Line(x, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            Line(x, "<fet version=\"7.8.5\">");
            bool fetMorningsAfternoons = s.TimeMap != null && s.TimeMap.MorningsAfternoons;
            Element(x, 1, "Mode", fetMorningsAfternoons ? "Mornings_Afternoons" : "Official");
            // A blank institution name is replaced by a fixed default name, and a present one is
            // trimmed.
            Element(x, 1, "Institution_Name", string.IsNullOrWhiteSpace(s.Institution.Name) ? "متوسطة" : s.Institution.Name.Trim());
            Element(x, 1, "Comments", "ملف مولَّد بواسطة تطبيق حصة - جداول استعمال الزمن للمتوسطات. المواد مفصولة: درس / أعمال موجهة / أعمال تطبيقية / استدراك. " + s.Institution.Wilaya + " / " + s.Institution.Commune);
            IList<string> fetDays = !fetMorningsAfternoons ? s.Days : s.TimeMap.FetDays;
            IList<string> fetHours = !fetMorningsAfternoons ? s.FetHours : s.TimeMap.FetHours;
            WriteNameList(x, "Days_List", "Number_of_Days", "Day", fetDays);
            WriteNameList(x, "Hours_List", "Number_of_Hours", "Hour", fetHours);
            WriteSubjects(x, s);
            Line(x, "  <Activity_Tags_List>");
            Line(x, "  </Activity_Tags_List>");
            WriteTeachers(x, s);
            WriteStudents(x, s);
            Line(x, "  <Activities_List>");
            x.Append(s.Activities);
            Line(x, "  </Activities_List>");
            Line(x, "  <Buildings_List>");
            Line(x, "  </Buildings_List>");
            WriteRooms(x, s);
            WriteTimeConstraints(x, s);
            WriteSpaceConstraints(x, s);
            Line(x, "</fet>");
            return x.ToString();
        }

        private static void WriteNameList(StringBuilder x, string listTag, string countTag, string itemTag, IList<string> names)
        {
            Line(x, "  <" + listTag + ">");
            Element(x, 2, countTag, names.Count.ToString());
            foreach (var n in names)
            {
                Line(x, "    <" + itemTag + ">");
                Element(x, 3, "Name", n);
                Line(x, "    </" + itemTag + ">");
            }
            Line(x, "  </" + listTag + ">");
        }

        private static void WriteSubjects(StringBuilder x, ExportState s)
        {
            Line(x, "  <Subjects_List>");
            for (int sub = 0; sub < SchoolConstants.SubjectCount; sub++)
                for (int kind = 0; kind <= 3; kind++)
                {
                    if (!HasComponent(s.Curriculum, sub, kind)) continue;
                    Line(x, "    <Subject>");
                    Element(x, 3, "Name", ComponentName(sub, kind));
                    Element(x, 3, "Comments", SchoolConstants.SubjectCodes[sub]);
                    Line(x, "    </Subject>");
                    s.SubjectCount++;
                }
            Line(x, "  </Subjects_List>");
        }

        private static void WriteTeachers(StringBuilder x, ExportState s)
        {
            Line(x, "  <Teachers_List>");
            foreach (var t in s.Teachers)
            {
                Line(x, "    <Teacher>");
                Element(x, 3, "Name", t.Name);
                if (s.TimeMap != null && s.TimeMap.MorningsAfternoons)
                    Element(x, 3, "Mornings_Afternoons_Behavior", "Unrestricted");
                Element(x, 3, "Target_Number_of_Hours", "0");
                Line(x, "      <Qualified_Subjects>");
                for (int sub = 0; sub < SchoolConstants.SubjectCount; sub++)
                    if (SchoolConstants.TeacherCanTeach(t, sub))
                        for (int kind = 0; kind <= 3; kind++)
                            if (HasComponent(s.Curriculum, sub, kind))
                                Element(x, 4, "Qualified_Subject", ComponentName(sub, kind));
                Line(x, "      </Qualified_Subjects>");
                Element(x, 3, "Comments", t.Phone);
                Line(x, "    </Teacher>");
            }
            Line(x, "  </Teachers_List>");
        }

        private static void WriteStudents(StringBuilder x, ExportState s)
        {
            Line(x, "  <Students_List>");
            for (int level = 0; level < SchoolConstants.LevelCount; level++)
            {
                if (s.Counts[level] <= 0) continue;
                Line(x, "    <Year>");
                Element(x, 3, "Name", YearShortNames[level]);
                Element(x, 3, "Number_of_Students", "0");
                Element(x, 3, "Comments", SchoolConstants.LevelNames[level]);
                foreach (var g in s.Groups.Where(g => g.LevelIndex == level))
                {
                    Line(x, "      <Group>");
                    Element(x, 4, "Name", g.Code);
                    Element(x, 4, "Number_of_Students", "0");
                    Element(x, 4, "Comments", "");
                    for (int half = 0; half < 2; half++)
                    {
                        Line(x, "        <Subgroup>");
                        Element(x, 5, "Name", Half(g, half));
                        Element(x, 5, "Number_of_Students", "0");
                        Element(x, 5, "Comments", "");
                        Line(x, "        </Subgroup>");
                    }
                    Line(x, "      </Group>");
                }
                Line(x, "    </Year>");
            }
            Line(x, "  </Students_List>");
        }

        private static void WriteRooms(StringBuilder x, ExportState s)
        {
            Line(x, "  <Rooms_List>");
            foreach (var room in s.Rooms)
            {
                Line(x, "    <Room>");
                Element(x, 3, "Name", room.Name);
                Element(x, 3, "Building", "");
                Element(x, 3, "Capacity", "30000");
                string typeName = room.TypeIndex >= 0 && room.TypeIndex < FacilityConstants.RoomTypeNames.Length
                    ? FacilityConstants.RoomTypeNames[room.TypeIndex] : "";
                Element(x, 3, "Comments", typeName);
                Line(x, "    </Room>");
            }
            Line(x, "  </Rooms_List>");
        }

        private static void WriteTimeConstraints(StringBuilder x, ExportState s)
        {
            Line(x, "  <Time_Constraints_List>");
            SimpleConstraint(x, "ConstraintBasicCompulsoryTime", "");
            // Study blocks count only when their day and hour are active and their level index is
            // in range; WriteStudentsSetNotAvailableTimes turns them into unavailable times per
            // year.
            var validStudy = s.StudyBlocks.Where(b => b != null && s.Days.Contains(b.DayName)
                && s.ActiveHours.Contains(b.HourName) && b.LevelIndex >= 0 && b.LevelIndex < SchoolConstants.LevelCount).ToList();
            var breakSlots = CollectBreakSlots(s);
            if (breakSlots.Count > 0)
            {
                Line(x, "    <ConstraintBreakTimes>");
                Element(x, 3, "Weight_Percentage", "100");
                Element(x, 3, "Number_of_Break_Times", breakSlots.Count.ToString());
                foreach (var slot in breakSlots)
                    BreakTime(x, slot.Item1, slot.Item2);
                Element(x, 3, "Active", "true");
                Element(x, 3, "Comments", "استراحة / أوقات محظورة");
                Line(x, "    </ConstraintBreakTimes>");
            }

            WriteStudentsSetNotAvailableTimes(x, s, validStudy);
            WriteStudentsNoGapsPerPeriod(x, s);

            CollectPeriodActiveHours(s.Schedule, out var morningHours, out var eveningHours);
            morningHours = morningHours.Where(h => s.ActiveHours.Contains(h)).ToList();
            eveningHours = eveningHours.Where(h => s.ActiveHours.Contains(h)).ToList();
            if (s.Extra.StudentsEarlyStart)
                ValueConstraint(x, "ConstraintStudentsEarlyMaxBeginningsAtSecondHour", "Max_Beginnings_At_Second_Hour", 0,
                    "بدء من الساعة الأولى صباحية");
            if (s.TimeMap != null && s.TimeMap.MorningsAfternoons && s.Extra.StudentsEarlyEveningStart)
                ValueConstraint(x, "ConstraintStudentsAfternoonsEarlyMaxBeginningsAtSecondHour", "Max_Beginnings_At_Second_Hour", 0,
                    "بدء من الساعة الأولى مسائية");

            // In mornings-afternoons mode each enabled minimum is clamped to 2..4 and then to the
            // period's hour count. For example, a value of 6 with three morning hours becomes 4,
            // then 3. A companion daily minimum of 2 is written whenever either rule was written.
            if (s.TimeMap != null && s.TimeMap.MorningsAfternoons)
            {
                bool emittedPeriodMins = false;
                if (s.Extra.StudentsFullMorning && morningHours.Count > 0)
                {
                    int minMorn = Math.Max(2, Math.Min(4, s.Extra.StudentsMinMorningHoursValue));
                    if (minMorn > morningHours.Count) minMorn = morningHours.Count;
                    Line(x, "    <ConstraintStudentsMinHoursPerMorning>");
                    Element(x, 3, "Weight_Percentage", "100");
                    Element(x, 3, "Minimum_Hours_Per_Morning", minMorn.ToString());
                    Element(x, 3, "Allow_Empty_Mornings", "true");
                    Element(x, 3, "Active", "true");
                    Element(x, 3, "Comments", "أقل ساعات في الفترة الصباحية");
                    Line(x, "    </ConstraintStudentsMinHoursPerMorning>");
                    emittedPeriodMins = true;
                }
                if (s.Extra.StudentsFullEvening && eveningHours.Count > 0)
                {
                    int minEve = Math.Max(2, Math.Min(4, s.Extra.StudentsMinEveningHoursValue));
                    if (minEve > eveningHours.Count) minEve = eveningHours.Count;
                    Line(x, "    <ConstraintStudentsMinHoursPerAfternoon>");
                    Element(x, 3, "Weight_Percentage", "100");
                    Element(x, 3, "Minimum_Hours_Per_Afternoon", minEve.ToString());
                    Element(x, 3, "Allow_Empty_Afternoons", "true");
                    Element(x, 3, "Active", "true");
                    Element(x, 3, "Comments", "أقل ساعات في الفترة المسائية");
                    Line(x, "    </ConstraintStudentsMinHoursPerAfternoon>");
                    emittedPeriodMins = true;
                }
                if (emittedPeriodMins)
                {
                    Line(x, "    <ConstraintStudentsMinHoursDaily>");
                    Element(x, 3, "Weight_Percentage", "100");
                    Element(x, 3, "Minimum_Hours_Daily", "2");
                    Element(x, 3, "Allow_Empty_Days", "true");
                    Element(x, 3, "Active", "true");
                    Element(x, 3, "Comments", "مرافق FET: أدنى ساعتين إن وُجدت حصص في الفترة");
                    Line(x, "    </ConstraintStudentsMinHoursDaily>");
                }
            }
            else
            {
                // In single-period mode the enabled morning and evening minimums are added into
                // one daily minimum. For example, 3 and 2 give 5. The evening-start option alone,
                // without a full evening, gives at least 1.
                int minDailyStudents = 0;
                var parts = new List<string>();
                if (s.Extra.StudentsFullMorning && morningHours.Count > 0)
                {
                    int minMorn = Math.Max(2, Math.Min(4, s.Extra.StudentsMinMorningHoursValue));
                    if (minMorn > morningHours.Count) minMorn = morningHours.Count;
                    minDailyStudents += minMorn;
                    parts.Add("صباحية ≥ " + minMorn);
                }
                if (s.Extra.StudentsFullEvening && eveningHours.Count > 0)
                {
                    int minEve = Math.Max(2, Math.Min(4, s.Extra.StudentsMinEveningHoursValue));
                    if (minEve > eveningHours.Count) minEve = eveningHours.Count;
                    minDailyStudents += minEve;
                    parts.Add("مسائية ≥ " + minEve);
                }
                else if (s.Extra.StudentsEarlyEveningStart && eveningHours.Count > 0)
                {
                    minDailyStudents = Math.Max(minDailyStudents, 1);
                    parts.Add("بدء مسائي");
                }

                // The total is capped at the number of active hours and, when positive, raised to
                // at least 2.
                int maxDay = s.ActiveHours.Count;
                if (minDailyStudents > maxDay) minDailyStudents = maxDay;
                if (minDailyStudents > 0 && minDailyStudents < 2) minDailyStudents = 2;
                if (minDailyStudents > 0)
                {
                    Line(x, "    <ConstraintStudentsMinHoursDaily>");
                    Element(x, 3, "Weight_Percentage", "100");
                    Element(x, 3, "Minimum_Hours_Daily", minDailyStudents.ToString());
                    Element(x, 3, "Allow_Empty_Days", "true");
                    Element(x, 3, "Active", "true");
                    Element(x, 3, "Comments", "أقل ساعات يومياً للطلبة (" + string.Join("، ", parts) + ")");
                    Line(x, "    </ConstraintStudentsMinHoursDaily>");
                }
            }

            WriteTeacherPeriodHourConstraints(x, s, morningHours, eveningHours);

            if (s.Extra.TeacherMaxGapsWeek)
                WriteTeacherMaxGapsByWorkload(x, s);
            // Preferred hours keep the active ones only, but fall back to the raw list when none
            // are active. A history entry expands to history, geography and civics. One weight-95
            // rule per existing component selects its activities by subject name.
            if (s.Extra.SubjectPreferredStarts && s.Extra.PreferredHoursBySubject != null && s.Extra.PreferredHoursBySubject.Count > 0)
            {
                foreach (var kv in s.Extra.PreferredHoursBySubject)
                {
                    int si = kv.Key;
                    if (si < 0 || si >= SchoolConstants.SubjectCount) continue;
                    var rawHours = (kv.Value ?? new List<string>()).Where(h => !string.IsNullOrWhiteSpace(h)).ToList();
                    var hours = rawHours.Where(s.ActiveHours.Contains).Distinct().ToList();
                    if (hours.Count == 0) hours = rawHours.Distinct().ToList();
                    if (hours.Count == 0) continue;
                    foreach (int used in ExpandPreferredSubjects(si))
                    {
                        for (int kind = 0; kind <= 3; kind++)
                        {
                            if (!HasComponent(s.Curriculum, used, kind)) continue;
                            string subject = ComponentName(used, kind);
                            var slots = MapTimeSlots(s.TimeMap, s.Days, hours);
                            if (slots.Count == 0) continue;
                            Line(x, "    <ConstraintActivitiesPreferredStartingTimes>");
                            Element(x, 3, "Weight_Percentage", "95");
                            Element(x, 3, "Teacher_Name", "");
                            Element(x, 3, "Students_Name", "");
                            Element(x, 3, "Subject_Name", subject);
                            Element(x, 3, "Activity_Tag_Name", "");
                            Element(x, 3, "Duration", "");
                            Element(x, 3, "Number_of_Preferred_Starting_Times", slots.Count.ToString());
                            foreach (var slot in slots)
                                PreferredTime(x, slot.Item1, slot.Item2);
                            Element(x, 3, "Active", "true");
                            Element(x, 3, "Comments", "أوقات بدء مفضلة للمادة");
                            Line(x, "    </ConstraintActivitiesPreferredStartingTimes>");
                        }
                    }
                }
            }

            // Rejected hours use OccupyMaxSlots with a limit of 0 over the component's activity
            // ids, day by day. This bars those hours from any slot the activities occupy, not only
            // their starts. Components with no recorded activities are skipped.
            if (s.Extra.SubjectRejectedStarts && s.Extra.RejectedHoursBySubject != null && s.Extra.RejectedHoursBySubject.Count > 0)
            {
                foreach (var kv in s.Extra.RejectedHoursBySubject)
                {
                    int si = kv.Key;
                    if (si < 0 || si >= SchoolConstants.SubjectCount) continue;
                    var rawHours = (kv.Value ?? new List<string>()).Where(h => !string.IsNullOrWhiteSpace(h)).ToList();
                    var hours = rawHours.Where(s.ActiveHours.Contains).Distinct().ToList();
                    if (hours.Count == 0) hours = rawHours.Distinct().ToList();
                    if (hours.Count == 0) continue;
                    foreach (int used in ExpandPreferredSubjects(si))
                    {
                        for (int kind = 0; kind <= 3; kind++)
                        {
                            if (!HasComponent(s.Curriculum, used, kind)) continue;
                            string subject = ComponentName(used, kind);
                            if (!s.ActivityIdsBySubjectName.TryGetValue(subject, out var ids) || ids == null || ids.Count == 0)
                                continue;
                            foreach (string day in s.Days)
                                OccupyMaxSlots(x, ids, day, hours, 0, "أوقات بدء مرفوضة للمادة", s.TimeMap);
                        }
                    }
                }
            }

            foreach (var teacher in s.Teachers)
            {
                // Only slots whose day and hour are active are kept, after mapping. Teachers left
                // with none get no rule.
                var tu = s.TeacherUnavailable
                    .Where(t => t.TeacherId == teacher.Id && s.Days.Contains(t.DayName) && s.ActiveHours.Contains(t.HourName))
                    .ToList();
                var tuMapped = MapSlotList(s.TimeMap, tu.Select(t => Tuple.Create(t.DayName, t.HourName)));
                if (tuMapped.Count == 0) continue;
                Line(x, "    <ConstraintTeacherNotAvailableTimes>");
                Element(x, 3, "Weight_Percentage", "100");
                Element(x, 3, "Teacher", teacher.Name);
                Element(x, 3, "Number_of_Not_Available_Times", tuMapped.Count.ToString());
                foreach (var slot in tuMapped)
                {
                    Line(x, "      <Not_Available_Time>");
                    Element(x, 4, "Day", slot.Item1);
                    Element(x, 4, "Hour", slot.Item2);
                    Line(x, "      </Not_Available_Time>");
                }
                Element(x, 3, "Active", "true");
                Element(x, 3, "Comments", "");
                Line(x, "    </ConstraintTeacherNotAvailableTimes>");
            }

            // The special buffer (pairs, blocks, sport, rattrapage) is written before the regular
            // one (daily spreading and period limits).
            x.Append(s.SpecialTimeConstraints);
            x.Append(s.RegularTimeConstraints);
            Line(x, "  </Time_Constraints_List>");
        }

        private static void WriteTeacherPeriodHourConstraints(StringBuilder x, ExportState s,
            List<string> morningHours, List<string> eveningHours)
        {
            // Each option becomes 0 when off or when its period has no hours. Minimums are clamped
            // to 2..period count and maximums to 1..period count. For example, a minimum of 1 with
            // four morning hours becomes 2.
            var ex = s.Extra;
            if (ex == null) return;

            int minM = ex.TeacherMinMorningHours && morningHours != null && morningHours.Count > 0
                ? Math.Min(Math.Max(2, ex.TeacherMinMorningHoursValue), morningHours.Count) : 0;
            int minE = ex.TeacherMinEveningHours && eveningHours != null && eveningHours.Count > 0
                ? Math.Min(Math.Max(2, ex.TeacherMinEveningHoursValue), eveningHours.Count) : 0;
            int maxM = ex.TeacherMaxMorningHours && morningHours != null && morningHours.Count > 0
                ? Math.Min(Math.Max(1, ex.TeacherMaxMorningHoursValue), morningHours.Count) : 0;
            int maxE = ex.TeacherMaxEveningHours && eveningHours != null && eveningHours.Count > 0
                ? Math.Min(Math.Max(1, ex.TeacherMaxEveningHoursValue), eveningHours.Count) : 0;

            // لا معنى لحد أقصى يساوي عدد الحصص في الفترة.
            if (maxM > 0 && maxM >= morningHours.Count) maxM = 0;
            if (maxE > 0 && maxE >= eveningHours.Count) maxE = 0;

            // In mornings-afternoons mode, per-teacher minimums go only to teachers with at least
            // Max(2, min) weekly hours, each with a companion daily minimum of 2. Equal morning
            // and evening maximums become one teachers' daily maximum, which the original comment
            // describes as applying per period. Otherwise each period gets per-teacher, per-day
            // slot limits.
            if (s.TimeMap != null && s.TimeMap.MorningsAfternoons)
            {
                // وضع FET (فترتان يومياً)
                var minTeachers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (minM > 0)
                {
                    foreach (var name in TeacherNamesWithWeeklyHours(s, Math.Max(2, minM)))
                    {
                        Line(x, "    <ConstraintTeacherMinHoursPerMorning>");
                        Element(x, 3, "Weight_Percentage", "100");
                        Element(x, 3, "Teacher", name);
                        Element(x, 3, "Minimum_Hours_Per_Morning", minM.ToString());
                        Element(x, 3, "Allow_Empty_Mornings", "true");
                        Element(x, 3, "Active", "true");
                        Element(x, 3, "Comments", "الحد الأدنى للساعات الصباحية للأستاذ");
                        Line(x, "    </ConstraintTeacherMinHoursPerMorning>");
                        minTeachers.Add(name);
                    }
                }
                if (minE > 0)
                {
                    foreach (var name in TeacherNamesWithWeeklyHours(s, Math.Max(2, minE)))
                    {
                        Line(x, "    <ConstraintTeacherMinHoursPerAfternoon>");
                        Element(x, 3, "Weight_Percentage", "100");
                        Element(x, 3, "Teacher", name);
                        Element(x, 3, "Minimum_Hours_Per_Afternoon", minE.ToString());
                        Element(x, 3, "Allow_Empty_Afternoons", "true");
                        Element(x, 3, "Active", "true");
                        Element(x, 3, "Comments", "الحد الأدنى للساعات المسائية للأستاذ");
                        Line(x, "    </ConstraintTeacherMinHoursPerAfternoon>");
                        minTeachers.Add(name);
                    }
                }
                foreach (var name in minTeachers)
                {
                    Line(x, "    <ConstraintTeacherMinHoursDaily>");
                    Element(x, 3, "Weight_Percentage", "100");
                    Element(x, 3, "Teacher", name);
                    Element(x, 3, "Minimum_Hours_Daily", "2");
                    Element(x, 3, "Allow_Empty_Days", "true");
                    Element(x, 3, "Active", "true");
                    Element(x, 3, "Comments", "مرافق FET: أدنى ساعتين إن وُجدت حصص في الفترة");
                    Line(x, "    </ConstraintTeacherMinHoursDaily>");
                }
                if (maxM > 0 && maxE > 0 && maxM == maxE)
                {
                    ValueConstraint(x, "ConstraintTeachersMaxHoursDaily", "Maximum_Hours_Daily", maxM,
                        "أقصى ساعات للأستاذ في كل فترة");
                }
                else
                {
                    if (maxM > 0)
                        WriteTeachersMaxHoursOnPeriod(x, s, morningHours, maxM, "أقصى ساعات صباحية للأستاذ");
                    if (maxE > 0)
                        WriteTeachersMaxHoursOnPeriod(x, s, eveningHours, maxE, "أقصى ساعات مسائية للأستاذ");
                }
                return;
            }

            // وضع تقليدي: فترة يومية واحدة
            int minCombined = Math.Max(minM, minE);
            if (minCombined > 0)
            {
                minCombined = Math.Max(2, minCombined);
                foreach (var name in TeacherNamesWithWeeklyHours(s, minCombined))
                {
                    Line(x, "    <ConstraintTeacherMinHoursDaily>");
                    Element(x, 3, "Weight_Percentage", "100");
                    Element(x, 3, "Teacher", name);
                    Element(x, 3, "Minimum_Hours_Daily", minCombined.ToString());
                    Element(x, 3, "Allow_Empty_Days", "true");
                    Element(x, 3, "Active", "true");
                    Element(x, 3, "Comments", minM > 0 ? "الحد الأدنى للساعات الصباحية للأستاذ"
                        : "الحد الأدنى للساعات المسائية للأستاذ");
                    Line(x, "    </ConstraintTeacherMinHoursDaily>");
                }
            }
            // Maximums become interval rules covering each period's hours for all teachers at
            // once.
            if (maxM > 0)
                WriteTeachersMaxHoursInInterval(x, s, morningHours, maxM, "أقصى ساعات صباحية للأستاذ");
            if (maxE > 0)
                WriteTeachersMaxHoursInInterval(x, s, eveningHours, maxE, "أقصى ساعات مسائية للأستاذ");
        }

        /// <summary>أسماء الأساتذة الذين جدولهم ≥ minHours حتى وإن لم نستطع ربط كل نشاط بالاسم.</summary>
        private static IEnumerable<string> TeacherNamesWithWeeklyHours(ExportState s, int minHours)
        {
            // Returns trimmed teacher names, each name once (case-insensitive), whose weekly hours
            // from CountTeacherWeeklyHours reach minHours. A null teacher list or a minimum below
            // 1 gives an empty list.
            var result = new List<string>();
            if (s?.Teachers == null || minHours < 1) return result;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var teacher in s.Teachers)
            {
                if (teacher == null || string.IsNullOrWhiteSpace(teacher.Name)) continue;
                if (CountTeacherWeeklyHours(s, teacher) < minHours) continue;
                string name = teacher.Name.Trim();
                if (seen.Add(name)) result.Add(name);
            }
            return result;
        }

        private static int CountTeacherWeeklyHours(ExportState s, Zensalix.Models.Teacher teacher)
        {
            if (s == null || teacher == null) return 0;
            int total = 0;
            // Adds TotalWithRattrapage of the curriculum entry for each of the teacher's
            // assignments, skipping negative indices and null entries.
            if (s.Assignments != null && s.Curriculum != null && teacher.Id > 0)
            {
                foreach (var a in s.Assignments)
                {
                    if (a == null || a.TeacherId != teacher.Id) continue;
                    if (a.LevelIndex < 0 || a.SubjectIndex < 0) continue;
                    var entry = s.Curriculum[a.LevelIndex, a.SubjectIndex];
                    if (entry == null) continue;
                    total += entry.TotalWithRattrapage;
                }
            }
            // When the curriculum gives zero, the number of activity ids recorded under the
            // teacher's trimmed name is used instead.
            if (total > 0) return total;
            if (!string.IsNullOrWhiteSpace(teacher.Name) && s.ActivityIdsByTeacher != null
                && s.ActivityIdsByTeacher.TryGetValue(teacher.Name.Trim(), out var ids) && ids != null)
                return ids.Count;
            return 0;
        }

        private static void WriteTeachersMaxHoursOnPeriod(StringBuilder x, ExportState s,
            IList<string> hours, int maxHours, string comment)
        {
            if (s.Days == null || hours == null || maxHours < 1) return;
            foreach (var kv in s.ActivityIdsByTeacher)
            {
                if (kv.Value == null || kv.Value.Count == 0) continue;
                foreach (string day in s.Days)
                    OccupyMaxSlots(x, kv.Value, day, hours, maxHours, comment, s.TimeMap);
            }
        }

        private static void WriteTeachersMaxHoursInInterval(StringBuilder x, ExportState s,
            IList<string> periodHours, int maxHours, string comment)
        {
            if (periodHours == null || periodHours.Count == 0 || maxHours < 1) return;
            string start = periodHours[0];
            string end = periodHours[periodHours.Count - 1];
            string after = string.Empty;
            // FetHours is used first because it includes inactive and break hours, so the
            // following hour is the real next slot.
            var sequence = s.FetHours ?? s.ActiveHours;
            if (sequence != null)
            {
                int idx = -1;
                for (int i = 0; i < sequence.Count; i++)
                    if (string.Equals(sequence[i], end, StringComparison.OrdinalIgnoreCase)) idx = i;
                if (idx >= 0 && idx + 1 < sequence.Count)
                    after = sequence[idx + 1];
            }

            Line(x, "    <ConstraintTeachersMaxHoursDailyInInterval>");
            Element(x, 3, "Weight_Percentage", "100");
            Element(x, 3, "Interval_Start_Hour", start);
            Element(x, 3, "Interval_End_Hour", after);
            Element(x, 3, "Maximum_Hours_Daily", maxHours.ToString());
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment ?? "");
            Line(x, "    </ConstraintTeachersMaxHoursDailyInInterval>");
        }

        private static void WriteTeacherMaxGapsByWorkload(StringBuilder x, ExportState s)
        {
            var workloadHours = new Dictionary<int, int>();
            foreach (var t in s.Teachers)
                workloadHours[t.Id] = 0;
            foreach (var a in s.Assignments)
            {
                if (a.TeacherId <= 0) continue;
                var entry = s.Curriculum[a.LevelIndex, a.SubjectIndex];
                if (entry == null) continue;
                int prev;
                workloadHours.TryGetValue(a.TeacherId, out prev);
                workloadHours[a.TeacherId] = prev + entry.TotalWithRattrapage;
            }

            int maxGaps = Math.Max(0, Math.Min(40, s.Extra.TeacherMaxGapsValue));
            foreach (var t in s.Teachers)
            {
                if (string.IsNullOrWhiteSpace(t.Name)) continue;
                int hours;
                workloadHours.TryGetValue(t.Id, out hours);
                if (hours <= 0) continue;
                Line(x, "    <ConstraintTeacherMaxGapsPerWeek>");
                Element(x, 3, "Weight_Percentage", 100.ToString());
                Element(x, 3, "Teacher_Name", t.Name);
                Element(x, 3, "Max_Gaps", maxGaps.ToString());
                Element(x, 3, "Active", "true");
                Element(x, 3, "Comments", "حد فراغات الأسبوع من القيود الإضافية");
                Line(x, "    </ConstraintTeacherMaxGapsPerWeek>");
            }
        }

        private static void WriteStudentsNoGapsPerPeriod(StringBuilder x, ExportState s)
        {
            if (s.TimeMap != null && s.TimeMap.MorningsAfternoons)
            {
                // فترتان/يوم: لا فراغات داخل كل فترة (صباح ومساء)
                ValueConstraint(x, "ConstraintStudentsMaxGapsPerWeek", "Max_Gaps", 0,
                    "بدون فراغات داخل كل فترة (صباح/مساء)");
                return;
            }

            CollectPeriodActiveHours(s.Schedule, out var morningHours, out var eveningHours);
            morningHours = morningHours.Where(h => s.ActiveHours.Contains(h)).ToList();
            eveningHours = eveningHours.Where(h => s.ActiveHours.Contains(h)).ToList();
            if (morningHours.Count > 0)
                WriteStudentsMaxSingleGapsInSlots(x, s.Days, morningHours,
                    "بدون فراغات بين الحصص في الفترة الصباحية");
            if (eveningHours.Count > 0)
                WriteStudentsMaxSingleGapsInSlots(x, s.Days, eveningHours,
                    "بدون فراغات بين الحصص في الفترة المسائية");
        }

        private static void WriteStudentsMaxSingleGapsInSlots(StringBuilder x, IList<string> days,
            IList<string> hours, string comments)
        {
            if (days == null || hours == null || days.Count == 0 || hours.Count == 0) return;
            int n = days.Count * hours.Count;
            Line(x, "    <ConstraintStudentsMaxSingleGapsInSelectedTimeSlots>");
            Element(x, 3, "Weight_Percentage", "100");
            Element(x, 3, "Max_Single_Gaps", "0");
            Element(x, 3, "Number_of_Selected_Time_Slots", n.ToString());
            foreach (var d in days)
                foreach (var h in hours)
                    SelectedTimeSlot(x, d, h);
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comments);
            Line(x, "    </ConstraintStudentsMaxSingleGapsInSelectedTimeSlots>");
        }

        private static void SelectedTimeSlot(StringBuilder x, string day, string hour)
        {
            Line(x, "      <Selected_Time_Slot>");
            Element(x, 4, "Day", day);
            Element(x, 4, "Hour", hour);
            Line(x, "      </Selected_Time_Slot>");
        }

        private static List<Tuple<string, string>> CollectBreakSlots(ExportState s)
        {
            if (s.TimeMap != null && s.TimeMap.MorningsAfternoons)
                return s.TimeMap.CollectBreakSlots(s.InactiveHours);

            var slots = new List<Tuple<string, string>>();
            if (s.InactiveHours == null) return slots;
            foreach (var hour in s.InactiveHours)
                foreach (var day in s.Days)
                    slots.Add(Tuple.Create(day, hour));
            return slots;
        }

        private static List<Tuple<string, string>> MapTimeSlots(FetTimeMap map, IList<string> days, IList<string> hours)
        {
            if (map != null) return map.Cartesian(days, hours);
            var list = new List<Tuple<string, string>>();
            if (days == null || hours == null) return list;
            foreach (var d in days)
                foreach (var h in hours)
                    list.Add(Tuple.Create(d, h));
            return list;
        }

        private static List<Tuple<string, string>> MapTimePairs(FetTimeMap map, IList<string> days, IList<string> hours)
        {
            var list = new List<Tuple<string, string>>();
            if (days == null || hours == null || days.Count != hours.Count) return list;
            for (int i = 0; i < days.Count; i++)
            {
                if (map != null)
                {
                    string fd, fh;
                    if (map.TryToFet(days[i], hours[i], out fd, out fh))
                        list.Add(Tuple.Create(fd, fh));
                }
                else list.Add(Tuple.Create(days[i], hours[i]));
            }
            return list;
        }

        private static List<Tuple<string, string>> MapSlotList(FetTimeMap map, IEnumerable<Tuple<string, string>> slots)
        {
            var list = new List<Tuple<string, string>>();
            if (slots == null) return list;
            foreach (var slot in slots)
            {
                if (slot == null) continue;
                if (map != null)
                {
                    string fd, fh;
                    if (map.TryToFet(slot.Item1, slot.Item2, out fd, out fh))
                        list.Add(Tuple.Create(fd, fh));
                }
                else list.Add(slot);
            }
            return list;
        }

        private static void WriteSpaceConstraints(StringBuilder x, ExportState s)
        {
            Line(x, "  <Space_Constraints_List>");
            SimpleConstraint(x, "ConstraintBasicCompulsorySpace", "");
            // Counts distinct active (day, hour) pairs that carry a study block for all level
            // indices. For example, 5 days with 8 active hours and 4 such pairs leave 36 teaching
            // slots; the result is never below 1.
            var validStudy = s.StudyBlocks
                .Where(b => b != null && s.Days.Contains(b.DayName) && s.ActiveHours.Contains(b.HourName)
                    && TimeConstraintsService.HasTimeSlotForLevels(s.StudyBlocks, b.DayName, b.HourName,
                        TimeConstraintsService.AllLevelIndices()))
                .Select(b => b.DayName + "|" + b.HourName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            int availableTeachingSlots = Math.Max(1, s.Days.Count * s.ActiveHours.Count - validStudy);
            var pinned = new Dictionary<string, int>();
            for (int g = 0; g < s.Groups.Count; g++)
            {
                var group = s.Groups[g];
                int roomId = FacilityService.GetGroupRoomId(s.GroupRooms, group.LevelIndex, group.GroupNum);
                if (roomId <= 0) continue;
                string roomName = FacilityService.RoomNameById(s.Rooms, roomId);
                if (string.IsNullOrWhiteSpace(roomName)) continue;
                // A group's load is its curriculum hours minus the hours its halves spend in
                // parallel. Groups sharing a room are counted in turn, and a group whose load
                // would exceed the free slots gets no home-room rule. For example, with 36 slots,
                // loads of 28 and then 30 leave the second group without one.
                int hours = s.Assignments.Where(a => a.LevelIndex == group.LevelIndex && a.GroupNum == group.GroupNum)
                    .Sum(a => s.Curriculum[a.LevelIndex, a.SubjectIndex].TotalWithRattrapage);
                hours -= PairedOverlap(s, g);
                if (hours < 1) continue;
                int current;
                pinned.TryGetValue(roomName, out current);
                if (current + hours > availableTeachingSlots) continue;
                pinned[roomName] = current + hours;
                Line(x, "    <ConstraintStudentsSetHomeRoom>");
                Element(x, 3, "Weight_Percentage", "95");
                Element(x, 3, "Students", group.Code);
                Element(x, 3, "Room", roomName);
                Element(x, 3, "Active", "true");
                Element(x, 3, "Comments", "");
                Line(x, "    </ConstraintStudentsSetHomeRoom>");
            }
            WriteMobileGroupRoomConstraints(x, s);
            for (int sub = 0; sub < SchoolConstants.SubjectCount; sub++)
                for (int kind = 0; kind <= 3; kind++)
                {
                    if (!HasScheduledComponent(s.Curriculum, sub, kind)) continue;
                    // In Program mode, components that use the group's classroom get no subject
                    // room list; only sport, info, art and the two TP components are constrained
                    // here.
                    if (s.RoomAssignMode == RoomAssignMode.Program && UsesDedicatedTeachingRoom(sub, kind))
                        continue;
                    var rooms = ResolveRequiredRooms(s, sub, kind);
                    if (rooms == null || rooms.Count == 0) continue;
                    Line(x, "    <ConstraintSubjectPreferredRooms>");
                    Element(x, 3, "Weight_Percentage", "100");
                    Element(x, 3, "Subject", ComponentName(sub, kind));
                    Element(x, 3, "Number_of_Preferred_Rooms", rooms.Count.ToString());
                    foreach (var r in rooms)
                        Element(x, 4, "Preferred_Room", r.Name);
                    Element(x, 3, "Active", "true");
                    Element(x, 3, "Comments", "كل حصة يجب أن تُسند إلى قاعة");
                    Line(x, "    </ConstraintSubjectPreferredRooms>");
                }
            x.Append(s.SpecialSpaceConstraints);
            Line(x, "  </Space_Constraints_List>");
        }

        private static List<Zensalix.Models.Room> ResolvePreferredRooms(ExportState s, int subject, int kind)
        {
            // Returns only rooms of the configured types, with no fallback to all rooms, and uses
            // default extra settings when none are loaded.
            var extra = s?.Extra ?? ExtraConstraintsService.Default();
            return ResolveRoomsByTypes(s, PreferredRoomTypesFor(extra, subject, kind), allRooms: false);
        }

        /// <summary>قاعة إلزامية للحصة: نوع القاعة المفضّل، وإلا أي قاعة متاحة.</summary>
        private static List<Zensalix.Models.Room> ResolveRequiredRooms(ExportState s, int subject, int kind)
        {
            // When no room of the preferred types exists, every named room is returned, so each
            // activity still gets some room list.
            var extra = s?.Extra ?? ExtraConstraintsService.Default();
            var typed = ResolveRoomsByTypes(s, PreferredRoomTypesFor(extra, subject, kind), allRooms: false);
            if (typed != null && typed.Count > 0) return typed;
            return ResolveRoomsByTypes(s, null, allRooms: true);
        }

        private static List<Zensalix.Models.Room> ResolveRoomsByTypes(ExportState s, IList<int> types, bool allRooms)
        {
            // Takes rooms of the listed types, or all rooms, drops unnamed ones, sorts by Id then
            // name, and keeps each Id once.
            var list = new List<Zensalix.Models.Room>();
            if (s?.Rooms == null) return list;
            var seenRooms = new HashSet<int>();
            IEnumerable<Zensalix.Models.Room> source = s.Rooms;
            if (!allRooms && types != null && types.Count > 0)
                source = types.SelectMany(t => FacilityService.RoomsOfType(s.Rooms, t) ?? Enumerable.Empty<Zensalix.Models.Room>());

            foreach (var room in source.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                .OrderBy(r => r.Id).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (!seenRooms.Add(room.Id)) continue;
                list.Add(room);
            }
            return list;
        }

        /// <summary>تبادل قسمي الفوج على مخبرين ثابتين عند توفر مخبرين على الأقل للفيزياء والعلوم.</summary>
        private static bool ShouldUseScienceLabSwap(ExportState s)
        {
            // True when the lab split settings apply and at least two named rooms of type 2 exist.
            if (!ShouldSplitLabsBetweenPhyAndSnv(s)) return false;
            var labs = FacilityService.RoomsOfType(s.Rooms, 2)
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name)).ToList();
            return labs.Count >= 2;
        }

        private static bool TryGetScienceLabPair(ExportState s, int groupIndex, out Zensalix.Models.Room labForHalf0, out Zensalix.Models.Room labForHalf1)
        {
            // Sorts the type-2 rooms and pairs them as (0, 1), (2, 3) and so on. The group index
            // modulo the number of pairs picks the pair. For example, with 5 labs there are 2
            // pairs, so group 3 gets labs[2] and labs[3] and the fifth lab is never chosen.
            labForHalf0 = null;
            labForHalf1 = null;
            if (!ShouldUseScienceLabSwap(s)) return false;

            var labs = FacilityService.RoomsOfType(s.Rooms, 2)
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                .OrderBy(r => r.Id).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (labs.Count < 2) return false;

            int classCount = labs.Count / 2;
            // The added classCount before the second modulo keeps the pair index non-negative.
            int pairIndex = ((groupIndex % classCount) + classCount) % classCount;
            // أزواج مخبرين (0-1, 2-3, ...) حتى لا يشتركا في مخبر واحد.
            labForHalf0 = labs[pairIndex * 2];
            labForHalf1 = labs[pairIndex * 2 + 1];
            return labForHalf0 != null && labForHalf1 != null
                && !string.Equals(labForHalf0.Name, labForHalf1.Name, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ShouldSplitLabsBetweenPhyAndSnv(ExportState s)
        {
            // Requires subject room preferences to be on, TP hours for both physics and science at
            // some level, and type 2 in both configured type lists.
            if (s?.Extra == null || !s.Extra.SubjectPreferredRooms) return false;
            if (!HasScheduledComponent(s.Curriculum, SubjectPhy, KindTp)) return false;
            if (!HasScheduledComponent(s.Curriculum, SubjectSnv, KindTp)) return false;
            var phy = s.Extra.PhyTpPreferredRoomTypes ?? new List<int>();
            var snv = s.Extra.SnvTpPreferredRoomTypes ?? new List<int>();
            return phy.Contains(2) && snv.Contains(2);
        }

        private static List<int> PreferredRoomTypesFor(ExtraConstraints extra, int subject, int kind)
        {
            if (subject == SubjectSpo && kind == KindCr)
                return ExtraConstraintsService.SingleTypeList(extra.SpoPreferredRoomTypes, new List<int> { 4 });
            if (subject == SubjectPhy && kind == KindTp)
                return ExtraConstraintsService.SingleTypeList(extra.PhyTpPreferredRoomTypes, new List<int> { 2 });
            if (subject == SubjectSnv && kind == KindTp)
                return ExtraConstraintsService.SingleTypeList(extra.SnvTpPreferredRoomTypes, new List<int> { 2 });
            if (subject == SubjectInfo && kind == KindCr)
                return ExtraConstraintsService.SingleTypeList(extra.InfoPreferredRoomTypes, new List<int> { 1 });
            if (subject == SubjectArt && kind == KindCr)
                return ExtraConstraintsService.SingleTypeList(extra.ArtPreferredRoomTypes, new List<int> { 3 });
            return new List<int> { 0 };
        }

        private static int PairedOverlap(ExportState s, int g)
        {
            int level = s.Groups[g].LevelIndex;
            int overlap = 0;
            if (!EmptyOrSame(s.PhyTeacher[g], s.SnvTeacher[g]))
                overlap += 2 * Math.Min(ComponentHours(s.Curriculum[level, 5], 2) / 2, ComponentHours(s.Curriculum[level, 6], 2) / 2);
            if (!EmptyOrSame(s.ArTeacher[g], s.MathTeacher[g]))
            {
                int arTdHours = ComponentHours(s.Curriculum[level, 0], KindTd);
                int mathTdHours = ComponentHours(s.Curriculum[level, 4], KindTd);
                overlap += level == 3
                    ? 2 * Math.Min(arTdHours / 2, mathTdHours / 2)
                    : Math.Min(arTdHours, mathTdHours);
            }
            // تفويج الإعلام الآلي الزوجي مع الفنيات مزدوج بالكامل — احذفه من السعة التدريسية
            if (s.Tefwij.InfoAssignment == 1 && s.Tefwij.TdGrouping == 2
                && !EmptyOrSame(s.InfoTeacher[g], s.ArtTeacher[g]))
            {
                int infoCr = ComponentHours(s.Curriculum[level, SubjectInfo], KindCr);
                int artCrHours = ComponentHours(s.Curriculum[level, SubjectArt], KindCr);
                if (infoCr >= 2 && artCrHours >= 2)
                    overlap += 2;
            }
            // تفويج الإعلام مع الفرنسية/الإنجليزية: ساعتان مزدوجتان بالكامل
            if (s.Tefwij.InfoAssignment == 1 && s.Tefwij.TdGrouping == 0
                && !string.IsNullOrEmpty(s.InfoTeacher[g]) && !string.IsNullOrEmpty(s.FrTeacher[g]) && !string.IsNullOrEmpty(s.EnTeacher[g])
                && s.InfoTeacher[g] != s.FrTeacher[g] && s.InfoTeacher[g] != s.EnTeacher[g])
            {
                int infoCr = ComponentHours(s.Curriculum[level, SubjectInfo], KindCr);
                int frTd = ComponentHours(s.Curriculum[level, SubjectFr], KindTd);
                int enTd = ComponentHours(s.Curriculum[level, SubjectEn], KindTd);
                if (infoCr >= 2 && frTd >= 1 && enTd >= 1)
                {
                    overlap += 2;   // ساعتا الإعلام متلازمتان
                    // After the combined block uses one French and one English TD hour, the
                    // remaining paired TD hours add min(frTd, enTd) - 1 more.
                    int pairedTd = Math.Min(frTd, enTd) - 1;
                    if (pairedTd > 0 && !EmptyOrSame(s.FrTeacher[g], s.EnTeacher[g]))
                        overlap += pairedTd;
                }
                else if (!EmptyOrSame(s.FrTeacher[g], s.EnTeacher[g]))
                    overlap += Math.Min(frTd, enTd);
            }
            else if (!EmptyOrSame(s.FrTeacher[g], s.EnTeacher[g]))
                overlap += Math.Min(ComponentHours(s.Curriculum[level, 1], 1), ComponentHours(s.Curriculum[level, 2], 1));
            return overlap;
        }

        private static int AddActivity(ExportState s, string teacher, string subject, string students,
            int duration = 1, int totalDuration = 1, int groupId = 0)
        {
            return AddActivity(s, teacher, subject, new[] { students }, duration, totalDuration, groupId);
        }

        private static int AddActivity(ExportState s, string teacher, string subject, IList<string> students,
            int duration = 1, int totalDuration = 1, int groupId = 0)
        {
            int id = s.NextActivityId++;
            if (duration < 1) duration = 1;
            if (totalDuration < 1) totalDuration = duration;
            Line(s.Activities, "    <Activity>");
            Element(s.Activities, 3, "Teacher", teacher);
            Element(s.Activities, 3, "Subject", subject);
            Element(s.Activities, 3, "Activity_Tag", "");
            foreach (var st in students)
                Element(s.Activities, 3, "Students", st);
            Element(s.Activities, 3, "Duration", duration.ToString());
            Element(s.Activities, 3, "Total_Duration", totalDuration.ToString());
            Element(s.Activities, 3, "Id", id.ToString());
            Element(s.Activities, 3, "Activity_Group_Id", groupId.ToString());
            Element(s.Activities, 3, "Active", "true");
            Element(s.Activities, 3, "Comments", "");
            Line(s.Activities, "    </Activity>");
            s.ActivityCount++;
            List<int> inner;
            if (!s.ActivityIdsBySubjectName.TryGetValue(subject, out inner))
            {
                inner = new List<int>();
                s.ActivityIdsBySubjectName[subject] = inner;
            }
            inner.Add(id);
            if (!string.IsNullOrWhiteSpace(teacher))
            {
                List<int> teacherList;
                if (!s.ActivityIdsByTeacher.TryGetValue(teacher, out teacherList))
                {
                    teacherList = new List<int>();
                    s.ActivityIdsByTeacher[teacher] = teacherList;
                }
                teacherList.Add(id);
            }
            return id;
        }

        private static void PairConsecutive(StringBuilder x, int a, int b, int c, int d)
        {
            SameStart(x, a, b);
            SameStart(x, c, d);
            Consecutive(x, a, c);
            Consecutive(x, b, d);
        }

        /// <summary>
        /// Two-activity form at weight 100 with no comment.
        /// </summary>
        private static void SameStart(StringBuilder x, int a, int b) { SameStartMany(x, new[] { a, b }, ""); }

        private static void SameStartMany(StringBuilder x, IList<int> ids, string comment)
        {
            // Fewer than two ids write nothing; otherwise all listed activities must start at the
            // same time (weight 100).
            if (ids == null || ids.Count < 2) return;
            Line(x, "    <ConstraintActivitiesSameStartingTime>");
            Element(x, 3, "Weight_Percentage", "100");
            Element(x, 3, "Number_of_Activities", ids.Count.ToString());
            foreach (var id in ids)
                Element(x, 3, "Activity_Id", id.ToString());
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment ?? "");
            Line(x, "    </ConstraintActivitiesSameStartingTime>");
        }

        /// <summary>
        /// Default form at weight 100 with no comment.
        /// </summary>
        private static void Consecutive(StringBuilder x, int a, int b) { Consecutive(x, a, b, 100, ""); }

        private static void Consecutive(StringBuilder x, int first, int second, int weight, string comment)
        {
            // Ids of zero or less write nothing and the weight is clamped to 1..100. The second
            // activity must come right after the first on the same day.
            if (first <= 0 || second <= 0) return;
            weight = Math.Max(1, Math.Min(100, weight));
            Line(x, "    <ConstraintTwoActivitiesConsecutive>");
            Element(x, 3, "Weight_Percentage", weight.ToString());
            Element(x, 3, "First_Activity_Id", first.ToString());
            Element(x, 3, "Second_Activity_Id", second.ToString());
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment ?? "");
            Line(x, "    </ConstraintTwoActivitiesConsecutive>");
        }

        private static void Grouped(StringBuilder x, int first, int second, int weight, string comment)
        {
            // Same checks as Consecutive, but the two activities only have to be adjacent on the
            // same day, in either order.
            if (first <= 0 || second <= 0) return;
            weight = Math.Max(1, Math.Min(100, weight));
            Line(x, "    <ConstraintTwoActivitiesGrouped>");
            Element(x, 3, "Weight_Percentage", weight.ToString());
            Element(x, 3, "First_Activity_Id", first.ToString());
            Element(x, 3, "Second_Activity_Id", second.ToString());
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment ?? "");
            Line(x, "    </ConstraintTwoActivitiesGrouped>");
        }

        private static void OrderedIfSameDay(StringBuilder x, int first, int second, int weight, string comment)
        {
            // Same checks as Consecutive; it only requires that, on a day where both fall, the
            // first comes before the second.
            if (first <= 0 || second <= 0) return;
            weight = Math.Max(1, Math.Min(100, weight));
            Line(x, "    <ConstraintTwoActivitiesOrderedIfSameDay>");
            Element(x, 3, "Weight_Percentage", weight.ToString());
            Element(x, 3, "First_Activity_Id", first.ToString());
            Element(x, 3, "Second_Activity_Id", second.ToString());
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment ?? "");
            Line(x, "    </ConstraintTwoActivitiesOrderedIfSameDay>");
        }

        private static void PreferredStarts(StringBuilder x, int id, IList<string> days, IList<string> hours, int weight, string comment, FetTimeMap map)
        {
            // Preferred starts are the day-by-hour cross product, mapped through the time map; no
            // slots means no rule. The weight is written as given, without clamping.
            var slots = MapTimeSlots(map, days, hours);
            if (slots.Count == 0) return;
            Line(x, "    <ConstraintActivityPreferredStartingTimes>");
            Element(x, 3, "Weight_Percentage", weight.ToString());
            Element(x, 3, "Activity_Id", id.ToString());
            Element(x, 3, "Number_of_Preferred_Starting_Times", slots.Count.ToString());
            foreach (var slot in slots)
                PreferredTime(x, slot.Item1, slot.Item2);
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment);
            Line(x, "    </ConstraintActivityPreferredStartingTimes>");
        }

        private static void AssignFourthYearTdStayRooms(ExportState s, int groupIndex,
            int homeHour1Id, int homeHour2Id, int otherHour1Id, int otherHour2Id)
        {
            // Without a home room nothing is written. Half A's two hours prefer the home room at
            // 100 and must share one room. Half B's two hours prefer up to 10 other groups' type-0
            // home rooms ranked by nearness, or else up to 8 nearest type-0 rooms. They use weight
            // 95 and also must share one room.
            Zensalix.Models.Room home;
            if (!TryGetGroupHomeRoom(s, groupIndex, out home)) return;
            ActivityPreferredRoom(s.SpecialSpaceConstraints, homeHour1Id, home.Name,
                "رابعة TD: القسم في قاعة الفوج", 100);
            ActivityPreferredRoom(s.SpecialSpaceConstraints, homeHour2Id, home.Name,
                "رابعة TD: القسم في قاعة الفوج", 100);
            ActivitiesOccupyMaxDifferentRooms(s.SpecialSpaceConstraints, new[] { homeHour1Id, homeHour2Id }, 1,
                "رابعة TD: القسم لا يغيّر قاعة الفوج بين الحصتين");

            var candidates = GetBorrowedGroupHomeRooms(s, groupIndex, home, 10);
            if (candidates.Count == 0)
                candidates = GetNearestAlternateTeachingRooms(s, home, 8);
            if (candidates.Count == 0) return;
            ActivityPreferredRooms(s.SpecialSpaceConstraints, otherHour1Id, candidates,
                "رابعة TD: قاعة فوج آخر (شاغرة أثناء مخبر/رياضة)", TdNearestRoomWeight);
            ActivityPreferredRooms(s.SpecialSpaceConstraints, otherHour2Id, candidates,
                "رابعة TD: قاعة فوج آخر (شاغرة أثناء مخبر/رياضة)", TdNearestRoomWeight);
            ActivitiesOccupyMaxDifferentRooms(s.SpecialSpaceConstraints, new[] { otherHour1Id, otherHour2Id }, 1,
                "رابعة TD: القسم الثاني يبقى في نفس القاعة خلال الحصتين");
        }

        /// <summary>أعمال موجهة: قسم يبقى في قاعة فوجه؛ الآخر في أقرب قاعة متاحة.</summary>
        private static void AssignTdTeachingSplitRooms(ExportState s, int groupIndex,
            int homeHalfActivityId, int otherHalfActivityId)
        {
            // Without a home room nothing is written. The home half gets the home room at 100 and
            // the other half the up to 8 nearest type-0 rooms at weight 95. A single candidate is
            // written in the single-room form.
            Zensalix.Models.Room home;
            if (!TryGetGroupHomeRoom(s, groupIndex, out home)) return;
            ActivityPreferredRoom(s.SpecialSpaceConstraints, homeHalfActivityId, home.Name,
                "أعمال موجهة: القسم في القاعة المخصصة للفوج", 100);
            var candidates = GetNearestAlternateTeachingRooms(s, home, 8);
            if (candidates.Count == 0) return;
            if (candidates.Count == 1)
            {
                ActivityPreferredRoom(s.SpecialSpaceConstraints, otherHalfActivityId, candidates[0].Name,
                    "أعمال موجهة: القسم الثاني في أقرب قاعة متاحة", TdNearestRoomWeight);
                return;
            }
            ActivityPreferredRooms(s.SpecialSpaceConstraints, otherHalfActivityId, candidates,
                "أعمال موجهة: أقرب القاعات المتاحة (فوجها شاغر أو في مخبر/ملعب/إعلام)", TdNearestRoomWeight);
        }

        private static void AssignHomeRoomToActivity(ExportState s, int groupIndex, int activityId)
        {
            Zensalix.Models.Room home;
            if (!TryGetGroupHomeRoom(s, groupIndex, out home)) return;
            ActivityPreferredRoom(s.SpecialSpaceConstraints, activityId, home.Name, "القاعة المخصصة للفوج");
        }

        /// <summary>حصتا الإعلام لنفس الفوج في الفترة نفسها: أولوية قوية لنفس قاعة الإعلام.</summary>
        private static void AssignSameInfoRoom(ExportState s, params int[] infoActivityIds)
        {
            // Needs at least two distinct positive ids. When info rooms resolve, each activity
            // prefers them at 100. The same-room rule is written either way.
            if (s == null || infoActivityIds == null || infoActivityIds.Length < 2) return;
            var ids = infoActivityIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count < 2) return;

            var preferred = ResolvePreferredRooms(s, SubjectInfo, KindCr);
            if (preferred != null && preferred.Count > 0)
            {
                foreach (int id in ids)
                    ActivityPreferredRooms(s.SpecialSpaceConstraints, id, preferred,
                        "إعلام آلي: قاعة الإعلام للفوج", 100);
            }

            // القسمان في نفس القاعة.
            ActivitiesOccupyMaxDifferentRooms(s.SpecialSpaceConstraints, ids, 1,
                "إعلام آلي: قسمَا الفوج في نفس القاعة");
        }

        private static void AssignSameArtRoom(ExportState s, params int[] artActivityIds)
        {
            if (s == null || artActivityIds == null || artActivityIds.Length < 2) return;
            var ids = artActivityIds.Where(id => id > 0).Distinct().ToList();
            if (ids.Count < 2) return;
            var preferred = ResolvePreferredRooms(s, SubjectArt, KindCr);
            if (preferred != null && preferred.Count > 0)
            {
                foreach (int id in ids)
                    ActivityPreferredRooms(s.SpecialSpaceConstraints, id, preferred,
                        "تربية فنية: الورشة/القاعة المفضّلة للفوج", 100);
            }
            ActivitiesOccupyMaxDifferentRooms(s.SpecialSpaceConstraints, ids, 1,
                "تربية فنية: قسمَا الفوج في نفس القاعة");
        }

        private static bool TryGetGroupHomeRoom(ExportState s, int groupIndex, out Zensalix.Models.Room home)
        {
            // Fails when the index is out of range, the group has no positive room id, the id
            // matches no room, or the room is unnamed.
            home = null;
            if (s == null || groupIndex < 0 || groupIndex >= s.Groups.Count) return false;
            var group = s.Groups[groupIndex];
            int roomId = FacilityService.GetGroupRoomId(s.GroupRooms, group.LevelIndex, group.GroupNum);
            if (roomId <= 0) return false;
            home = s.Rooms?.FirstOrDefault(r => r != null && r.Id == roomId);
            return home != null && !string.IsNullOrWhiteSpace(home.Name);
        }

        private static bool UsesDedicatedTeachingRoom(int subject, int kind)
        {
            if (subject == SubjectSpo && kind == KindCr) return false;
            if (subject == SubjectInfo && kind == KindCr) return false;
            if (subject == SubjectArt && kind == KindCr) return false;
            if (subject == SubjectPhy && kind == KindTp) return false;
            if (subject == SubjectSnv && kind == KindTp) return false;
            return true;
        }

        /// <summary>قاعات أفواج أخرى (TD) عندما يكون قسم آخر خارج القاعة (مخبر/رياضة).</summary>
        private static List<Zensalix.Models.Room> GetBorrowedGroupHomeRooms(
            ExportState s, int groupIndex, Zensalix.Models.Room home, int maxCount)
        {
            // Lists other groups' home rooms of type 0, skipping the group's own room and repeats.
            // They are ranked by distance between numeric keys, then key, then Id, and at most
            // maxCount are returned.
            var list = new List<Zensalix.Models.Room>();
            if (s?.Groups == null || s.Rooms == null || home == null || maxCount < 1)
                return list;

            var used = new HashSet<int> { home.Id };
            int homeKey = ParseRoomSortKey(home);
            var others = new List<Tuple<int, int, Zensalix.Models.Room>>();
            for (int g = 0; g < s.Groups.Count; g++)
            {
                if (g == groupIndex) continue;
                Zensalix.Models.Room gHome;
                if (!TryGetGroupHomeRoom(s, g, out gHome)) continue;
                if (gHome.TypeIndex != 0) continue;
                if (!used.Add(gHome.Id)) continue;
                int key = ParseRoomSortKey(gHome);
                others.Add(Tuple.Create(Math.Abs(key - homeKey), key, gHome));
            }
            foreach (var pick in others.OrderBy(x => x.Item1).ThenBy(x => x.Item2).ThenBy(x => x.Item3.Id))
            {
                list.Add(pick.Item3);
                if (list.Count >= maxCount) break;
            }
            return list;
        }

        /// <summary>أقرب قاعات تدريس غير القاعة المخصصة للفوج.</summary>
        private static List<Zensalix.Models.Room> GetNearestAlternateTeachingRooms(
            ExportState s, Zensalix.Models.Room home, int maxCount)
        {
            // Ranks every named type-0 room except the home room, by the same nearness order plus
            // name, and returns at most maxCount.
            var list = new List<Zensalix.Models.Room>();
            if (s?.Rooms == null || home == null || maxCount < 1) return list;

            int homeKey = ParseRoomSortKey(home);
            var ranked = FacilityService.RoomsOfType(s.Rooms, 0)
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name)
                    && r.Id != home.Id)
                .Select(r => new { Room = r, Dist = Math.Abs(ParseRoomSortKey(r) - homeKey), Key = ParseRoomSortKey(r) })
                .OrderBy(x => x.Dist)
                .ThenBy(x => x.Key)
                .ThenBy(x => x.Room.Id)
                .ThenBy(x => x.Room.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var pick in ranked)
            {
                list.Add(pick.Room);
                if (list.Count >= maxCount) break;
            }
            return list;
        }

        private static int ParseRoomSortKey(Zensalix.Models.Room room)
        {
            // Joins all digits of the name and parses them; for example, "Room 1-2" gives 12. When
            // there are no digits or the parse fails, the room Id is used, and a null room or
            // non-positive Id gives int.MaxValue / 4.
            if (room == null) return int.MaxValue / 4;
            string n = room.Name ?? string.Empty;
            var digits = new System.Text.StringBuilder();
            for (int i = 0; i < n.Length; i++)
                if (char.IsDigit(n[i])) digits.Append(n[i]);
            int parsed;
            if (digits.Length > 0 && int.TryParse(digits.ToString(), out parsed)) return parsed;
            return room.Id > 0 ? room.Id : int.MaxValue / 4;
        }

        private static void ActivityPreferredRoom(StringBuilder x, int activityId, string roomName,
            string comment = null, int weight = 100)
        {
            if (activityId <= 0 || string.IsNullOrWhiteSpace(roomName)) return;
            weight = Math.Max(1, Math.Min(100, weight));
            Line(x, "    <ConstraintActivityPreferredRoom>");
            Element(x, 3, "Weight_Percentage", weight.ToString());
            Element(x, 3, "Activity_Id", activityId.ToString());
            Element(x, 3, "Room", roomName.Trim());
            Element(x, 3, "Permanently_Locked", "false");
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", string.IsNullOrWhiteSpace(comment) ? "تقييد قاعة النشاط" : comment);
            Line(x, "    </ConstraintActivityPreferredRoom>");
        }

        private static void ActivityPreferredRooms(StringBuilder x, int activityId, IList<Zensalix.Models.Room> rooms,
            string comment, int weight = 100)
        {
            if (activityId <= 0 || rooms == null || rooms.Count == 0) return;
            weight = Math.Max(1, Math.Min(100, weight));
            var names = rooms.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => r.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (names.Count == 0) return;
            if (names.Count == 1)
            {
                ActivityPreferredRoom(x, activityId, names[0], comment, weight);
                return;
            }
            Line(x, "    <ConstraintActivityPreferredRooms>");
            Element(x, 3, "Weight_Percentage", weight.ToString());
            Element(x, 3, "Activity_Id", activityId.ToString());
            Element(x, 3, "Number_of_Preferred_Rooms", names.Count.ToString());
            foreach (var name in names)
                Element(x, 4, "Preferred_Room", name);
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", string.IsNullOrWhiteSpace(comment) ? "قاعات مفضلة للنشاط" : comment);
            Line(x, "    </ConstraintActivityPreferredRooms>");
        }

        private static void ActivitiesOccupyMaxDifferentRooms(StringBuilder x, IList<int> activityIds, int maxRooms, string comment)
        {
            if (activityIds == null || activityIds.Count == 0 || maxRooms < 1) return;
            Line(x, "    <ConstraintActivitiesOccupyMaxDifferentRooms>");
            Element(x, 3, "Weight_Percentage", "100");
            Element(x, 3, "Number_of_Activities", activityIds.Count.ToString());
            foreach (var id in activityIds)
                Element(x, 3, "Activity_Id", id.ToString());
            Element(x, 3, "Max_Number_of_Different_Rooms", maxRooms.ToString());
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment ?? "");
            Line(x, "    </ConstraintActivitiesOccupyMaxDifferentRooms>");
        }

        private static void PreferredTimePairs(StringBuilder x, int id, IList<string> days, IList<string> hours, int weight, string comment, FetTimeMap map)
        {
            if (days.Count == 0 || days.Count != hours.Count) return;
            var slots = MapTimePairs(map, days, hours);
            if (slots.Count == 0) return;
            Line(x, "    <ConstraintActivityPreferredStartingTimes>");
            Element(x, 3, "Weight_Percentage", weight.ToString());
            Element(x, 3, "Activity_Id", id.ToString());
            Element(x, 3, "Number_of_Preferred_Starting_Times", slots.Count.ToString());
            foreach (var slot in slots)
                PreferredTime(x, slot.Item1, slot.Item2);
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment);
            Line(x, "    </ConstraintActivityPreferredStartingTimes>");
        }

        private static void PreferredTime(StringBuilder x, string day, string hour)
        {
            Line(x, "      <Preferred_Starting_Time>");
            Element(x, 4, "Preferred_Starting_Day", day);
            Element(x, 4, "Preferred_Starting_Hour", hour);
            Line(x, "      </Preferred_Starting_Time>");
        }

        private static List<int> ExpandPreferredSubjects(int subjectIndex)
        {
            if (subjectIndex == SubjectHist)
                return new List<int> { SubjectHist, SubjectGeo, SubjectCiv };
            return new List<int> { subjectIndex };
        }

        private static void MinDays(StringBuilder x, IList<int> ids, string comment, int weight = 100, int minDays = 1)
        {
            if (ids.Count <= 1) return;
            if (weight < 1) weight = 1;
            if (weight > 100) weight = 100;
            if (minDays < 1) minDays = 1;
            Line(x, "    <ConstraintMinDaysBetweenActivities>");
            Element(x, 3, "Weight_Percentage", weight.ToString());
            Element(x, 3, "Consecutive_If_Same_Day", "false");
            Element(x, 3, "Number_of_Activities", ids.Count.ToString());
            foreach (var id in ids)
                Element(x, 3, "Activity_Id", id.ToString());
            Element(x, 3, "MinDays", minDays.ToString());
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment);
            Line(x, "    </ConstraintMinDaysBetweenActivities>");
        }

        private static void WriteStudentsSetNotAvailableTimes(StringBuilder x, ExportState s, List<TimeSlot> validStudy)
        {
            if (validStudy == null || validStudy.Count == 0) return;
            for (int level = 0; level < SchoolConstants.LevelCount; level++)
            {
                if (s.Counts == null || level >= s.Counts.Length || s.Counts[level] <= 0) continue;
                var slots = validStudy.Where(b => b.LevelIndex == level)
                    .GroupBy(b => b.DayName + "|" + b.HourName, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                var slotsMapped = MapSlotList(s.TimeMap, slots.Select(t => Tuple.Create(t.DayName, t.HourName)));
                if (slotsMapped.Count == 0) continue;
                Line(x, "    <ConstraintStudentsSetNotAvailableTimes>");
                Element(x, 3, "Weight_Percentage", "100");
                Element(x, 3, "Students", YearShortNames[level]);
                Element(x, 3, "Number_of_Not_Available_Times", slotsMapped.Count.ToString());
                foreach (var sl in slotsMapped)
                {
                    Line(x, "      <Not_Available_Time>");
                    Element(x, 4, "Day", sl.Item1);
                    Element(x, 4, "Hour", sl.Item2);
                    Line(x, "      </Not_Available_Time>");
                }
                Element(x, 3, "Active", "true");
                Element(x, 3, "Comments", "أوقات محظورة: " + SchoolConstants.LevelNames[level]);
                Line(x, "    </ConstraintStudentsSetNotAvailableTimes>");
            }
        }

        private static void BreakTime(StringBuilder x, string day, string hour)
        {
            Line(x, "      <Break_Time>");
            Element(x, 4, "Day", day);
            Element(x, 4, "Hour", hour);
            Line(x, "      </Break_Time>");
        }

        private static void SimpleConstraint(StringBuilder x, string tag, string comment)
        {
            Line(x, "    <" + tag + ">");
            Element(x, 3, "Weight_Percentage", "100");
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment);
            Line(x, "    </" + tag + ">");
        }

        private static void ValueConstraint(StringBuilder x, string tag, string valueTag, int value, string comment)
        {
            Line(x, "    <" + tag + ">");
            Element(x, 3, "Weight_Percentage", "100");
            Element(x, 3, valueTag, value.ToString());
            Element(x, 3, "Active", "true");
            Element(x, 3, "Comments", comment);
            Line(x, "    </" + tag + ">");
        }

        private static int ComponentHours(Zensalix.Models.CurriculumEntry entry, int kind)
        {
            if (kind == 0) return entry.NbCr;
            if (kind == 1) return entry.NbTd;
            if (kind == 2) return entry.NbTp;
            if (kind == 3 && entry.HasRattrapage) return 1;
            return 0;
        }

        private static bool HasScheduledComponent(Zensalix.Models.CurriculumEntry[,] curriculum, int subject, int kind)
        {
            for (int level = 0; level < SchoolConstants.LevelCount; level++)
                if (ComponentHours(curriculum[level, subject], kind) > 0) return true;
            return false;
        }

        private static bool HasComponent(Zensalix.Models.CurriculumEntry[,] curriculum, int subject, int kind)
        {
            if (kind == 0) return true; // CR مسجل دائماً
            for (int level = 0; level < SchoolConstants.LevelCount; level++)
                if (ComponentHours(curriculum[level, subject], kind) > 0) return true;
            return false;
        }

        private static string ComponentName(int subject, int kind) => SubjectCatalog.ComponentName(subject, kind);

        private static int FindGroup(ExportState s, int level, int group)
        {
            return s.Groups.FindIndex(g => g.LevelIndex == level && g.GroupNum == group);
        }

        private static int FindGroupByCode(ExportState s, string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return -1;
            return s.Groups.FindIndex(g => string.Equals(g.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        private static string TeacherName(ExportState s, int id)
        {
            var t = s.Teachers.FirstOrDefault(x => x.Id == id);
            return t == null ? "" : t.Name;
        }

        private static string Half(Zensalix.Models.SchoolGroup group, int half)
        {
            return group.Code + (half == 0 ? "أ" : "ب");
        }

        /// <summary>
        /// True when either name is empty or both are equal. Pairing is skipped then, since one
        /// teacher cannot teach both halves at once and an empty name means no teacher.
        /// </summary>
        private static bool EmptyOrSame(string a, string b) => string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a == b;

        private static bool AnySame(string a, string b, string c) => a == b || a == c || b == c;

        private static void Element(StringBuilder x, int indent, string tag, string value)
        {
            x.Append(new string(' ', indent * 2)).Append('<').Append(tag).Append('>')
             .Append(Escape(value)).Append("</").Append(tag).AppendLine(">");
        }

        private static void Line(StringBuilder x, string value) { x.AppendLine(value); }

        private static string Escape(string value)
        {
            // Ampersands are replaced first, so the entities added afterwards are not escaped
            // again. A null or empty value gives an empty string.
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Indexed by level. These are both the Year names in WriteStudents and the Students value
        /// of the unavailable-times rules, so both refer to the same sets.
        /// </summary>
        private static readonly string[] YearShortNames = { "1م", "2م", "3م", "4م" };

        /// <summary>
        /// Mutable state shared by one export run. Loaded inputs, derived hour lists, per-group
        /// counters and teacher names, the id counter, the output buffers and the id lookup maps
        /// are all kept here, so each step reads what the earlier steps produced.
        /// </summary>
        private sealed class ExportState
        {
            public InstitutionInfo Institution;
            public RattrapageSettings RattrapageSettings = RattrapageSettings.Default;
            public Dictionary<int, RattrapagePreferredSlot> RattrapageSlots = new Dictionary<int, RattrapagePreferredSlot>();
            public int[] Counts;
            public List<Zensalix.Models.SchoolGroup> Groups;
            public List<Zensalix.Models.Teacher> Teachers;
            public List<Zensalix.Models.Assignment> Assignments;
            public List<Zensalix.Models.Room> Rooms;
            public List<Zensalix.Models.GroupRoomAssign> GroupRooms;
            public Zensalix.Models.CurriculumEntry[,] Curriculum;
            public ScheduleConfig Schedule;
            public TefwijSettings Tefwij;
            public List<TimeSlot> StudyBlocks;
            public List<TeacherTimeSlot> TeacherUnavailable;
            public ExtraConstraints Extra;
            public RoomAssignMode RoomAssignMode;
            public List<string> Days;
            public List<string> ActiveHours;
            public List<string> FetHours;
            public List<string> InactiveHours;
            public List<string> BlockStarts;
            public FetTimeMap TimeMap;
            /// <summary>
            /// Remaining hours per group, indexed like Groups; generators decrement them and
            /// RemainingHours returns what the regular pass still emits.
            /// </summary>
            public int[] PhyTp;
            public int[] SnvTp;
            public int[] ArTd;
            public int[] MathTd;
            public int[] Sport;
            public int[] Info;
            public int[] FrTd;
            public int[] EnTd;
            public int[] Art;
            public int[][] Rat;
            /// <summary>
            /// Teacher names per group for the paired subjects; null when the group has no
            /// assignment for that subject.
            /// </summary>
            public string[] PhyTeacher;
            public string[] SnvTeacher;
            public string[] ArTeacher;
            public string[] MathTeacher;
            public string[] InfoTeacher;
            public string[] FrTeacher;
            public string[] EnTeacher;
            public string[] ArtTeacher;
            /// <summary>
            /// Starts at 1, so 0 and negative values can mean "no activity" in the helper checks.
            /// </summary>
            public int NextActivityId = 1;
            public int ActivityCount;
            public int SubjectCount;
            /// <summary>
            /// Activities are buffered apart from constraints because BuildDocument places them in
            /// different sections of the file.
            /// </summary>
            public readonly StringBuilder Activities = new StringBuilder();
            public readonly StringBuilder SpecialTimeConstraints = new StringBuilder();
            public readonly StringBuilder SpecialSpaceConstraints = new StringBuilder();
            public readonly StringBuilder RegularTimeConstraints = new StringBuilder();
            public readonly Dictionary<int, List<int>> SocialActivityIdsByGroup = new Dictionary<int, List<int>>();
            public readonly Dictionary<int, List<int>> FrActivityIdsByGroup = new Dictionary<int, List<int>>();
            public readonly Dictionary<int, List<int>> EnActivityIdsByGroup = new Dictionary<int, List<int>>();
            public readonly List<List<int>> SubjectSamePeriodActivityGroups = new List<List<int>>();
            /// <summary>
            /// Keyed by exact component name and exact teacher string (ordinal), the values
            /// AddActivity receives.
            /// </summary>
            public readonly Dictionary<string, List<int>> ActivityIdsBySubjectName =
                new Dictionary<string, List<int>>(StringComparer.Ordinal);
            public readonly Dictionary<string, List<int>> ActivityIdsByTeacher =
                new Dictionary<string, List<int>>(StringComparer.Ordinal);
            /// <summary>
            /// Per-group ids of TP first hours, half A's second TP hours and sport activities,
            /// filled during generation and read by the morning and mobile placement steps.
            /// </summary>
            public readonly Dictionary<int, List<int>> ScienceTpStartIdsByGroup = new Dictionary<int, List<int>>();
            public readonly Dictionary<int, List<int>> ScienceTpSecondIdsByGroup = new Dictionary<int, List<int>>();
            public readonly Dictionary<int, List<int>> SportIdsByGroup = new Dictionary<int, List<int>>();
        }
    }
}

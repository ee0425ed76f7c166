/*
 * Turns a FET timetabling project (a .fet file, its generated XML result folder, or both) into the
 * school's own groups, subjects, teachers, rooms, assignments, curriculum and timetable. Prepare
 * finds the sources and reads activities, using the generated XML either to correct or to stand in
 * for the .fet data. It then builds mapping rows for groups, subjects, days and hours and
 * pre-fills them with guesses. Adopt takes the reviewed draft and rewrites student and subject
 * names through those mappings, aligns times and splits bundled social-studies lessons before
 * saving everything. BindScheduleChoiceLists stores hour and day option lists in static members
 * that row collection and Adopt both read later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>استيراد ملف/مجلد نتائج FET وتحويله إلى بيانات النظام وجدوله مع أسماء عربية.</summary>
    public static class FetImportService
    {
        private const int LevelCount = SchoolConstants.LevelCount;
        private const int SubjectCount = SchoolConstants.SubjectCount;
        /// <summary>
        /// Size of the third dimension of every curriculum array. In UpdateCurriculumFromImport,
        /// slots 0 to 3 feed NbCr, NbTd, NbTp and HasRattrapage, in that order.
        /// </summary>
        private const int ComponentCount = 4;
        /// <summary>
        /// How many leading entries of FacilityConstants.RoomTypeNames InferRoomType matches
        /// against a room's text before it falls back to keyword checks.
        /// </summary>
        private const int RoomTypeCount = 5;

        /// <summary>
        /// Runs Prepare and then Adopt with the guessed mappings and no user review. If Prepare
        /// fails, the result still carries the .fet path and result folder it found, so the caller
        /// can show which sources were examined.
        /// </summary>
        public static FetImportResult ImportAndAdopt(string path)
        {
            var draft = Prepare(path);
            if (!draft.Success)
            {
                return new FetImportResult { Success = false, Message = draft.Message, FetFile = draft.FetFile, ResultDirectory = draft.ResultDirectory };
            }
            return Adopt(draft);
        }

        /// <summary>يحلل الملف ويبني جداول المطابقة دون حفظ النتائج.</summary>
        public static FetImportDraft Prepare(string path)
        {
            // The draft starts with Success false. Each early return below only sets Message, so
            // Adopt will refuse any draft returned from those paths.
            var draft = new FetImportDraft();
            if (string.IsNullOrWhiteSpace(path) || (!File.Exists(path) && !Directory.Exists(path)))
            {
                draft.Message = "الملف أو المجلد غير موجود.";
                return draft;
            }

            string fetFile;
            string resultDir;
            // A folder, a .fet file or any XML file from the result folder all resolve to a .fet
            // path and a result folder. Either one may come back null, which is why both are
            // normalised to empty strings before being stored.
            ResolveSources(path, out fetFile, out resultDir);
            draft.FetFile = fetFile ?? string.Empty;
            draft.ResultDirectory = resultDir ?? string.Empty;

            // Either source is enough to continue. For example, choosing x_teachers.xml in a
            // folder with no .fet nearby gives hasFetFile false, and hasXmlOutput decides whether
            // the import can go on.
            bool hasFetFile = !string.IsNullOrWhiteSpace(fetFile) && File.Exists(fetFile);
            bool hasXmlOutput = TimetableService.DirectoryHasFetResultXml(resultDir);

            if (!hasFetFile && !hasXmlOutput)
            {
                draft.Message = "لم يُعثر على نتائج فيت.\nاختر أي ملف XML من مجلد النتائج (مثل *_subgroups.xml أو *_teachers.xml أو *_activities.xml)،\nأو ملف .fet إن وُجد.";
                return draft;
            }

            // ملف .fet: الأنشطة والأسماء
            if (hasFetFile)
            {
                // A .fet that exists but cannot be parsed ends Prepare here with the parser's
                // message, even if usable XML output is also present.
                try { draft.Doc = XDocument.Load(fetFile, LoadOptions.None); }
                catch (Exception ex)
                {
                    draft.Message = "تعذّر قراءة ملف FET: " + ex.Message;
                    return draft;
                }

                // Hours are kept in their FET order. ExpandHours relies on that order to spread a
                // multi-hour activity over consecutive hour names when cells must be built from
                // activities.
                draft.Hours = ReadNamedList(draft.Doc, "Hours_List", "Hour");
                draft.Activities = ReadActivities(draft.Doc);
                // اليوم والساعة والقاعة من XML الجدول (أدق من أنشطة .fet إذا اختلفت القيم)
                MergeActivitiesTimetable(resultDir, fetFile, draft.Activities);
            }

            // إن لم يوجد ملف .fet (أو لم يُملأ الجدول) استوردنا مباشرة من مخرجات XML
            if (draft.Activities.Count == 0 && hasXmlOutput)
            {
                // With no .fet, or a .fet whose Activities_List gave nothing, activities are built
                // entirely from generated cells. Each cell's activity id groups cells back into
                // one activity.
                draft.Activities = BuildActivitiesFromResultXml(resultDir, path);
            }
            else if (hasXmlOutput)
            {
                // When the .fet already supplied activities, generated XML only fills blank
                // teacher, subject, day, hour and room fields and adds student labels and
                // activities that the .fet lacks.
                MergeActivitiesFromResultXml(draft.Activities, resultDir, path);
            }

            // Group rows come from the .fet Students_List tree plus every student label used by an
            // activity. With no rows there is nothing for the user to map, so the draft fails
            // here.
            draft.Rows = CollectMappingRows(draft.Doc, draft.Activities);
            if (draft.Rows.Count == 0)
            {
                draft.Message = "لا توجد تسميات أفواج أو تلاميذ في ملف FET.";
                return draft;
            }
            // Guesses fill each row's level, group number, subject or time target before the user
            // sees the table. Rows the guesser cannot settle stay unmapped and are ignored by
            // Adopt.
            FetGroupNameGuess.ApplyGuesses(draft.Rows);
            draft.SubjectRows = CollectSubjectRows(draft.Doc, draft.Activities);
            FetSubjectNameGuess.ApplyGuesses(draft.SubjectRows);
            // This must run before CollectHourRows. IsAlreadyScheduleHour reads
            // FetHourMapRow.AllHourOptions to drop FET hour names that already equal a school
            // hour.
            BindScheduleChoiceLists();
            draft.DayRows = CollectDayRows(draft.Doc, draft.Activities, draft.ResultDirectory, path);
            draft.HourRows = CollectHourRows(draft.Doc, draft.Activities, draft.Hours, draft.ResultDirectory, path);
            FetTimeNameGuess.ApplyDayGuesses(draft.DayRows);
            FetTimeNameGuess.ApplyHourGuesses(draft.HourRows);

            // السنوات غير المستعملة التي لها أفواج تُخفى من الاستيراد
            foreach (var row in draft.Rows)
            {
                // A Year row is hidden when the timetable never uses the year label itself but
                // some other row names it as its YearName. For example, an unused year "Y" with a
                // group row whose YearName is "Y" gets Include false, while a year with no child
                // rows keeps Include unchanged.
                if (row == null || !string.Equals(row.Kind, "Year", StringComparison.OrdinalIgnoreCase) || row.UsedInTimetable) continue;
                bool hasChild = draft.Rows.Any(r => r != null && !ReferenceEquals(r, row) &&
                    string.Equals(r.YearName, row.FetName, StringComparison.OrdinalIgnoreCase));
                if (hasChild) row.Include = false;
            }

            // Success is set only after all four row lists exist, so Adopt can rely on Rows,
            // SubjectRows, DayRows and HourRows being present.
            draft.Success = true;
            return draft;
        }

        /// <summary>يطبّق مسودة موافق عليها (مع تعديلات المستخدم في جدول المطابقة).</summary>
        public static FetImportResult Adopt(FetImportDraft draft)
        {
            var result = new FetImportResult();
            // A null draft gets a generic message. A failed draft passes its own Prepare message
            // through unchanged.
            if (draft == null || !draft.Success)
            {
                result.Message = draft != null ? draft.Message : "لا توجد بيانات جاهزة للاستيراد.";
                return result;
            }

            result.FetFile = draft.FetFile;
            result.ResultDirectory = draft.ResultDirectory;

            // Maps every FET student label (row names, aliases, half names and labels derived from
            // activities) to a school group code, with a half suffix where known. An empty map
            // means the user confirmed no group, and the import stops before anything is saved.
            var nameMap = BuildStudentNameMap(draft);
            if (nameMap.Count == 0)
            {
                result.Message = "لم تُطابق أي تسمية فوج. أكّد المستوى ورقم الفوج لكل فوج مستعمل.";
                return result;
            }

            // Activity students are rewritten to group codes first, so that curriculum counting,
            // assignments and the social split can parse them with TryResolveImportedGroup.
            RewriteActivityStudents(draft.Activities, nameMap);

            var subjectMap = BuildSubjectLookup(draft.SubjectRows);
            // Social activities are found while act.Subject still holds the raw FET name, because
            // IsSocialBundleMapped tests that name. RewriteActivitySubjects replaces it with a
            // catalog name on the next lines.
            var socialActivities = CollectSocialActivities(draft.Activities, subjectMap);
            // Keys use the activity id, or teacher, day and hour when no id is available. This
            // lets cells be tied to a social activity even when the cell's own subject text does
            // not show the bundle.
            var socialActivityKeys = new HashSet<string>(socialActivities.Select(a => SocialLessonKey(a.Id.ToString(), a.Teacher, a.Day, a.Hour)), StringComparer.OrdinalIgnoreCase);
            RewriteActivitySubjects(draft.Activities, subjectMap);

            // Half suffixes are stripped so that both halves of a group count once. For example, C
            // plus the half أ and C plus the half ب both give C.
            var groupCodes = nameMap.Values
                .Select(TimetableService.ParentGroupName)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Each level's count is its highest group number, not the number of distinct groups.
            // For example, level 0 codes numbered 1 and 3 give a count of 3.
            var counts = BuildGroupCounts(groupCodes);
            if (counts.Sum() == 0)
            {
                result.Message = "المطابقة لم تنتج أفواجاً صالحة.";
                return result;
            }

            // Saved teachers are loaded so that a FET teacher with the same name keeps the stored
            // id, email and phone.
            var existing = SchoolDataService.LoadTeachers() ?? new List<Teacher>();
            var teachers = BuildTeachers(draft.Doc, draft.Activities, existing, subjectMap);
            if (teachers.Count == 0)
            {
                result.Message = "لا يوجد أساتذة في ملف FET.";
                return result;
            }

            var fetRooms = ReadRooms(draft.Doc);
            // Saved rooms keep their ids. FET rooms and rooms named in activities are appended
            // only when their names are new.
            var rooms = MergeRooms(fetRooms, draft.Activities);

            // الجدول: من مخرجات XML المولّدة (أفضل مصدر، يدعم النصف أ/ب)
            List<TimetableCell> cells;
            string sourcePath;
            // Passes the .fet path when there is one and the result folder otherwise.
            string resultPath = !string.IsNullOrWhiteSpace(draft.FetFile) ? draft.FetFile : draft.ResultDirectory;
            HashSet<TimetableCell> socialCells;

            // The generated XML is preferred. The activity-based branch runs only when there is no
            // result folder, loading fails, or loading returns no cells.
            if (!string.IsNullOrWhiteSpace(draft.ResultDirectory) &&
                TimetableService.LoadFromFetOutput(draft.ResultDirectory, resultPath, out cells, out sourcePath, false) &&
                cells != null && cells.Count > 0)
            {
                // أسماء الأفواج في XML المولّد أحياناً مُرقَّمة (مثل 1A1) — طابقها بالأسماء العربية
                RewriteCellsStudents(cells, nameMap);
                // Social cells are collected before RewriteCellSubjects, for the same reason as
                // the activities above: the bundle test needs the raw FET subject text.
                socialCells = CollectSocialCells(cells, subjectMap, socialActivityKeys);
                RewriteCellSubjects(cells, subjectMap);
            }
            else
            {
                // بديل: الجدول من الأنشطة
                cells = BuildCellsFromActivities(draft.Activities, draft.Hours);
                // Activities without both a day and an hour produce no cells. When none have
                // placements the import stops here, and nothing has been saved yet.
                if (cells.Count == 0)
                {
                    result.Message = "تم التعرف على الأفواج والأساتذة، لكن لا يوجد جدول مُولَّد.\n" +
                                    "اختر أي ملف XML من مجلد نتائج فيت (مثل *_subgroups.xml).";
                    return result;
                }

                // Cells built from activities already carry catalog subjects, because the
                // activities were rewritten earlier, so no RewriteCellSubjects step is needed on
                // this branch.
                socialCells = CollectSocialCells(cells, subjectMap, socialActivityKeys);
            }

            // User day and hour choices are applied before the social split, because SlotSortKey
            // orders lessons by the school's own day and hour names.
            ApplyUserTimeMaps(cells, draft.Activities, draft.DayRows, draft.HourRows);
            // Runs after ApplyUserTimeMaps has rewritten activity days and hours. When an activity
            // has no positive id, its lesson key is rebuilt from those rewritten names.
            SplitSocialStudiesBundle(cells, socialActivities, socialCells);
            FetImportSlotAlign.BindSubjects(cells);

            // الإسناد: من أنشطة .fet + تأكيد من الخلايا المستوردة
            var assignments = BuildAssignments(draft.Activities, teachers);
            MergeAssignments(assignments, BuildAssignmentsFromCells(cells, teachers));
            // Marks each teacher as teaching every subject they were assigned, even when neither
            // Qualified_Subjects nor their activities listed it.
            FlagTeacherSubjects(teachers, assignments);

            ApplyMasterData(draft.Doc, counts, teachers, assignments, rooms, draft.Activities, cells);
            // Runs after ApplyMasterData, so curriculum counting has already seen the ب half
            // cells. Only the saved timetable loses them.
            KeepSingleGroupHalf(cells);
            ReferentialIntegrity.RefreshLinkedNames(cells);
            TimetableService.Save(cells);
            // Saves the import as a single generation with index 1, marked active, with both
            // satisfaction percentages set to 100.
            TimetableGenerationStore.SaveBatch(
                new List<TimetableGenerationInfo>
                {
                    new TimetableGenerationInfo
                    {
                        Index = 1,
                        Cells = cells,
                        ResultDirectory = draft.ResultDirectory ?? string.Empty,
                        SoftSatisfiedPercent = 100.0,
                        HardSatisfiedPercent = 100.0,
                        IsActive = true,
                    },
                },
                1);
            // Copying the chosen .fet to AppPaths.CurrentFet is skipped when the file already is
            // that path, and any failure is swallowed, so the import still reports success.
            try
            {
                AppPaths.EnsureWorkDirectories();
                if (!string.IsNullOrWhiteSpace(draft.FetFile) && File.Exists(draft.FetFile) &&
                    !string.Equals(Path.GetFullPath(draft.FetFile), Path.GetFullPath(AppPaths.CurrentFet), StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(draft.FetFile, AppPaths.CurrentFet, true);
                }
            }
            catch { }

            ActivationService.MarkTimetableGenerationUsed();

            result.Success = true;
            result.Cells = cells;
            result.GroupCount = counts.Sum();
            result.TeacherCount = teachers.Count;
            result.AssignmentCount = assignments.Count;
            result.RoomCount = rooms.Count;
            // Counts only group cells, so the teacher and room cells that mirror each lesson do
            // not inflate the lesson total.
            result.LessonCount = cells.Count(c => c != null && c.Kind == TimetableKind.Group);
            result.Message = "تم استيراد جدول فيت وتبنّيه." + Environment.NewLine +
                             $"الأفواج: {result.GroupCount} · الأساتذة: {result.TeacherCount} · " +
                             $"الإسناد: {result.AssignmentCount} · الحصص: {result.LessonCount}.";
            return result;
        }

        private static void ApplyMasterData(XDocument doc, int[] counts, List<Teacher> teachers, List<Assignment> assignments, List<Models.Room> rooms, List<FetActivity> activities, IList<TimetableCell> cells)
        {
            // The institution name is overwritten only when the .fet supplies a non-blank
            // Institution_Name. With XML-only imports, doc is null and the stored name is left as
            // it was.
            string institution = doc != null ? ElementText(doc.Root, "Institution_Name") : string.Empty;
            if (!string.IsNullOrWhiteSpace(institution))
            {
                var info = InstitutionService.Load() ?? new InstitutionInfo();
                info.Name = institution.Trim();
                InstitutionService.Save(info);
            }

            SchoolDataService.SaveGroupCounts(counts);
            SchoolDataService.SaveTeachers(teachers);
            SchoolDataService.SaveAssignments(assignments);
            FacilityService.SaveRooms(rooms);
            // Per-subject teacher counts are derived from the teachers list just saved, after
            // FlagTeacherSubjects has added subjects learned from assignments.
            SaveTeacherCountsFromTeachers(teachers);
            UpdateCurriculumFromImport(activities, cells);
        }

        private static void SaveTeacherCountsFromTeachers(IList<Teacher> teachers)
        {
            // Indexed by subject. Each teacher adds one to each subject flagged in Subjects,
            // except subjects that SubjectShowsInTeacherCounts rejects. Subjects arrays built by
            // BuildTeachers have exactly SubjectCount entries.
            var counts = new int[SubjectCount];
            foreach (var teacher in teachers)
            {
                if (teacher?.Subjects == null) continue;
                for (int s = 0; s < counts.Length; s++)
                {
                    if (teacher.Subjects[s] && SchoolConstants.SubjectShowsInTeacherCounts(s))
                        counts[s]++;
                }
            }

            SchoolDataService.SaveTeacherCounts(counts);
        }

        /// <summary>يحدّث أحجام المقررات من عدد الحصص في الجدول المستورد (أ/ب/ت/ر).</summary>
        private static void UpdateCurriculumFromImport(IList<FetActivity> activities, IList<TimetableCell> cells)
        {
            // Keyed as "level|num|half", where half is the half label or "*" for a whole group.
            // Each value is a level by subject by component hour-count array.
            var perHalf = new Dictionary<string, int[,,]>(StringComparer.OrdinalIgnoreCase);
            // Cells are the preferred source. Activities are counted only when no group cell
            // resolved to both a subject and a group.
            if (!AddCurriculumHoursFromCells(perHalf, cells))
            {
                AddCurriculumHoursFromActivities(perHalf, activities);
            }

            if (perHalf.Count == 0) return;

            var forTimetable = new Dictionary<string, int[,,]>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in perHalf)
            {
                // Collapses halves into one key per group, "level|num", by taking the maximum. For
                // example, halves أ and ب each with 2 TP hours give the group 2 TP hours, not 4.
                var parts = kv.Key.Split('|');
                if (parts.Length < 2) continue;
                var timetableKey = parts[0] + "|" + parts[1];
                if (!forTimetable.TryGetValue(timetableKey, out var target))
                {
                    target = new int[LevelCount, SubjectCount, ComponentCount];
                    forTimetable[timetableKey] = target;
                }

                var src = kv.Value;
                for (int lvl = 0; lvl < LevelCount; lvl++)
                    for (int s = 0; s < SubjectCount; s++)
                        for (int k = 0; k < ComponentCount; k++)
                            if (src[lvl, s, k] > target[lvl, s, k]) target[lvl, s, k] = src[lvl, s, k];
            }

            if (forTimetable.Count == 0) return;

            var existing = CurriculumService.Load() ?? CurriculumService.CreateEmpty();
            var merged = new int[LevelCount, SubjectCount, ComponentCount];
            // Merges all groups into one array by maximum per level, subject and component. For
            // example, two level-0 groups with 3 and 4 course hours of a subject give 4.
            foreach (var arr in forTimetable.Values)
            {
                for (int lvl = 0; lvl < LevelCount; lvl++)
                    for (int s = 0; s < SubjectCount; s++)
                        for (int k = 0; k < ComponentCount; k++)
                            if (arr[lvl, s, k] > merged[lvl, s, k]) merged[lvl, s, k] = arr[lvl, s, k];
            }

            for (int lvl = 0; lvl < LevelCount; lvl++)
            {
                for (int s = 0; s < SubjectCount; s++)
                {
                    var entry = existing[lvl, s] ?? new CurriculumEntry();
                    int cr = merged[lvl, s, 0], td = merged[lvl, s, 1], tp = merged[lvl, s, 2], rt = merged[lvl, s, 3];
                    // A subject with no imported hours in any component keeps its stored
                    // curriculum entry. Otherwise all three counts are overwritten, including
                    // zeros.
                    if (cr + td + tp + rt == 0) continue;
                    entry.NbCr = cr;
                    entry.NbTd = td;
                    entry.NbTp = tp;
                    // Only presence is kept for the fourth component. Any positive count sets
                    // HasRattrapage, and the number itself is dropped.
                    entry.HasRattrapage = rt > 0;
                    existing[lvl, s] = entry;
                }
            }

            CurriculumService.Save(existing);
        }

        /// <summary>
        /// Counts one hour per distinct teaching slot of each group half. Returns true if at least
        /// one group cell could be resolved, which tells the caller not to fall back to activities.
        /// </summary>
        private static bool AddCurriculumHoursFromCells(Dictionary<string, int[,,]> perHalf, IList<TimetableCell> cells)
        {
            if (perHalf == null || cells == null)
                return false;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool any = false;
            foreach (var cell in cells)
            {
                if (cell == null || cell.Kind != TimetableKind.Group) continue;

                int subject;
                SubjectComponent comp;
                // A SubjectId already bound to the cell wins. Otherwise the subject text is
                // parsed, and cells whose subject is still unresolved are skipped.
                if (cell.SubjectId >= 0 && cell.SubjectId < SubjectCount)
                {
                    subject = cell.SubjectId;
                    comp = cell.SubjectComponent;
                }
                else if (!SubjectCatalog.TryParse(cell.Subject, out subject, out comp))
                    continue;

                // Group cells normally hold the group code in Name, with Students used as a
                // fallback. Labels that do not parse as a group code, with or without a half, are
                // skipped.
                if (!TryResolveImportedGroup(!string.IsNullOrWhiteSpace(cell.Name) ? cell.Name : cell.Students, out var level, out var num))
                    continue;

                // يُعرَّف النصف بالاسم (أ/ب/÷)
                string srcName = !string.IsNullOrWhiteSpace(cell.Name) ? cell.Name : cell.Students;
                if (!FetHalfParser.TrySplit(srcName, out _, out var cellHalf))
                    cellHalf = TimetableService.HalfLabel(srcName);
                // FetHalfParser is tried first, then TimetableService.HalfLabel. A whole-group
                // lesson ends up with "*" so that it gets its own key apart from either half.
                if (string.IsNullOrEmpty(cellHalf)) cellHalf = "*";

                // Identical group half, day, hour, subject and component are counted once. Two
                // cells for the same lesson in the same slot add one hour, not two.
                var dedupeKey = level + "|" + num + "|" + cellHalf + "|" + cell.DayName + "|" + cell.HourName + "|" + subject + "|" + (int)comp;
                if (!seen.Add(dedupeKey))
                    continue;

                var label = level + "|" + num + "|" + cellHalf;
                if (!perHalf.TryGetValue(label, out var arr))
                {
                    arr = new int[LevelCount, SubjectCount, ComponentCount];
                    perHalf[label] = arr;
                }

                // One hour per distinct slot. A two-hour lesson shows up as two cells with
                // different HourName values and so adds 2.
                arr[level, subject, (int)comp]++;
                any = true;
            }

            return any;
        }

        /// <summary>
        /// Used only when cells gave nothing. Each active activity adds its Duration to every group
        /// half it lists. Activities whose subject the catalog cannot parse are skipped.
        /// </summary>
        private static void AddCurriculumHoursFromActivities(Dictionary<string, int[,,]> perHalf, IList<FetActivity> activities)
        {
            if (perHalf == null || activities == null) return;

            foreach (var act in activities)
            {
                if (act == null || !act.Active || act.Duration < 1) continue;
                if (!SubjectCatalog.TryParse(act.Subject, out var subject, out var comp)) continue;

                // كل (فوج، نصف) يُحسب مرة واحدة لكل نشاط
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var raw in act.Students)
                {
                    if (!TryResolveImportedGroup(raw, out var level, out var num)) continue;
                    if (!FetHalfParser.TrySplit(raw, out _, out var half))
                        half = TimetableService.HalfLabel(raw);
                    if (string.IsNullOrEmpty(half)) half = "*";

                    var key = level + "|" + num + "|" + half;
                    if (!seen.Add(key)) continue;

                    if (!perHalf.TryGetValue(key, out var arr))
                    {
                        arr = new int[LevelCount, SubjectCount, ComponentCount];
                        perHalf[key] = arr;
                    }

                    arr[level, subject, (int)comp] += act.Duration;
                }
            }
        }

        /// <summary>
        /// A subject name counts as the social-studies bundle only if the catalog recognises it as
        /// one. It stays social when the user's mapping is missing, and is dropped only when it is
        /// mapped to a subject outside the social-studies set.
        /// </summary>
        private static bool IsSocialBundleMapped(string raw, Dictionary<string, Tuple<int, SubjectComponent>> map)
        {
            if (!SubjectCatalog.IsSocialStudiesBundle(raw))
                return false;
            if (!TryResolveSubject(raw, map, out var id, out _))
                return true;
            return SchoolConstants.IsSocialStudiesSubject(id);
        }

        /// <summary>
        /// Returns a set of activity references, which SplitSocialStudiesBundle later rewrites in
        /// place.
        /// </summary>
        private static HashSet<FetActivity> CollectSocialActivities(IList<FetActivity> activities, Dictionary<string, Tuple<int, SubjectComponent>> map)
        {
            var result = new HashSet<FetActivity>();
            if (activities == null) return result;
            foreach (var act in activities)
            {
                if (act == null) continue;
                if (IsSocialBundleMapped(act.Subject, map))
                    result.Add(act);
            }
            return result;
        }

        /// <summary>
        /// A cell qualifies when its own subject is the bundle or when its lesson key matches a
        /// social activity. The second test catches teacher and room cells whose subject text may
        /// not show the bundle.
        /// </summary>
        private static HashSet<TimetableCell> CollectSocialCells(IList<TimetableCell> cells, Dictionary<string, Tuple<int, SubjectComponent>> map, HashSet<string> socialActivityKeys)
        {
            var result = new HashSet<TimetableCell>();
            if (cells == null) return result;
            foreach (var cell in cells)
            {
                if (cell == null) continue;
                if (IsSocialBundleMapped(cell.Subject, map))
                    result.Add(cell);
                else
                {
                    var key = SocialLessonKey(cell.ActivityId, cell.Teacher, cell.DayName, cell.HourName);
                    if (socialActivityKeys != null && socialActivityKeys.Contains(key))
                        result.Add(cell);
                }
            }

            return result;
        }

        /// <summary>
        /// A positive numeric id gives "id:" plus the id. Anything else falls back to "slot:" plus
        /// the trimmed teacher, day and hour, for example "slot:T|D|H". Cells and activities from
        /// the same lesson then share a key.
        /// </summary>
        private static string SocialLessonKey(string activityId, string teacher, string day, string hour)
        {
            if (!string.IsNullOrWhiteSpace(activityId) && int.TryParse(activityId.Trim(), out var id) && id > 0)
                return "id:" + id;
            return "slot:" + (teacher ?? "").Trim() + "|" + (day ?? "").Trim() + "|" + (hour ?? "").Trim();
        }

        /// <summary>
        /// Replaces the bundled subject with specific subjects from targets. Each group half's
        /// social lessons are ordered by their earliest slot and given the targets in turn. For
        /// example, four lessons get targets[0], targets[1], targets[2] and then targets[0] again.
        /// </summary>
        private static void SplitSocialStudiesBundle(IList<TimetableCell> cells, HashSet<FetActivity> socialActivities, HashSet<TimetableCell> socialCells)
        {
            if (cells == null || cells.Count == 0) return;
            int[] targets = { 7, 8, 10 };
            // Only group cells decide which subject a lesson gets. Teacher and room cells, and the
            // activities, copy the decision through lessonKeyMap below.
            var lessonCells = cells.Where(c => c != null && c.Kind == TimetableKind.Group && socialCells != null && socialCells.Contains(c)).ToList();
            if (lessonCells.Count == 0) return;

            var lessonKeyMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var grouped = lessonCells.GroupBy(SocialGroupKey, StringComparer.OrdinalIgnoreCase);
            foreach (var groupGrp in grouped)
            {
                var lessons = groupGrp
                    .GroupBy(c => SocialLessonKey(c.ActivityId, c.Teacher, c.DayName, c.HourName), StringComparer.OrdinalIgnoreCase)
                    .Select(g => new { Key = g.Key, Cells = g.ToList(), Order = g.Min(c => SlotSortKey(c.DayName, c.HourName)) })
                    .OrderBy(x => x.Order)
                    .ThenBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                for (int i = 0; i < lessons.Count; i++)
                {
                    int subject = targets[i % targets.Length];
                    // Stored as "groupKey||lessonKey" so that the other cells and the activities
                    // can look up the subject chosen for their group and lesson.
                    lessonKeyMap[groupGrp.Key + "||" + lessons[i].Key] = subject;
                    foreach (var cell in lessons[i].Cells)
                        ApplyImportedSubject(cell, subject, cell.SubjectComponent);
                }
            }

            foreach (var cell in cells)
            {
                // Second pass over teacher and room cells that were flagged as social. Group cells
                // were already handled above.
                if (cell == null || cell.Kind == TimetableKind.Group) continue;
                if (socialCells == null || !socialCells.Contains(cell)) continue;
                var lessonKey = SocialLessonKey(cell.ActivityId, cell.Teacher, cell.DayName, cell.HourName);
                int subject;
                if (TrySocialSubjectForOtherCell(cell, lessonKey, lessonKeyMap, out subject))
                    ApplyImportedSubject(cell, subject, cell.SubjectComponent);
            }

            if (socialActivities != null)
            {
                foreach (var act in socialActivities)
                {
                    if (act == null) continue;
                    var lessonKey = SocialLessonKey(act.Id.ToString(), act.Teacher, act.Day, act.Hour);
                    int actSubject;
                    // The activity's subject text is rebuilt with the chosen subject and with the
                    // component parsed from its current name, or Course when that name cannot be
                    // parsed.
                    if (TrySocialSubjectForActivity(act, lessonKey, lessonKeyMap, out actSubject))
                    {
                        SubjectComponent comp;
                        int subj;
                        if (!SubjectCatalog.TryParse(act.Subject, out subj, out comp))
                            comp = SubjectComponent.Course;
                        act.Subject = SubjectCatalog.ComponentName(actSubject, comp);
                    }
                }
            }
        }

        /// <summary>
        /// Returns "level|num|half" for a resolvable group, or the trimmed raw label otherwise, so
        /// unresolved labels still form their own separate groups.
        /// </summary>
        private static string SocialGroupKey(TimetableCell cell)
        {
            string raw = !string.IsNullOrWhiteSpace(cell.Name) ? cell.Name : cell.Students;
            if (!TryResolveImportedGroup(raw, out var level, out var num))
                return (raw ?? string.Empty).Trim();
            if (!FetHalfParser.TrySplit(raw, out _, out var half))
                half = TimetableService.HalfLabel(raw);
            if (string.IsNullOrEmpty(half)) half = "*";
            return level + "|" + num + "|" + half;
        }

        private static bool TrySocialSubjectForOtherCell(TimetableCell cell, string lessonKey, Dictionary<string, int> subjectByLessonAndGroup, out int subjectId)
        {
            subjectId = -1;
            // Teacher and room cells carry the group in Students, so Students is checked before
            // Name here. This is the reverse of the order used for group cells.
            string raw = !string.IsNullOrWhiteSpace(cell.Students) ? cell.Students : cell.Name;
            if (TryResolveImportedGroup(raw, out var level, out var num))
            {
                if (!FetHalfParser.TrySplit(raw, out _, out var half))
                    half = TimetableService.HalfLabel(raw);
                if (string.IsNullOrEmpty(half)) half = "*";
                var groupKey = level + "|" + num + "|" + half + "||" + lessonKey;
                if (subjectByLessonAndGroup.TryGetValue(groupKey, out subjectId))
                    return true;
            }

            // When no exact group match exists, the first entry for the same lesson is used. The
            // choice follows dictionary enumeration order, so lessons shared by several groups
            // take one of their subjects.
            foreach (var kv in subjectByLessonAndGroup)
            {
                if (kv.Key.EndsWith("||" + lessonKey, StringComparison.OrdinalIgnoreCase))
                {
                    subjectId = kv.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Same lookup as for cells, but each listed student is tried in turn before falling back
        /// to any group that had this lesson.
        /// </summary>
        private static bool TrySocialSubjectForActivity(FetActivity act, string lessonKey, Dictionary<string, int> subjectByLessonAndGroup, out int subjectId)
        {
            subjectId = -1;
            if (act.Students != null)
            {
                foreach (var raw in act.Students)
                {
                    if (TryResolveImportedGroup(raw, out var level, out var num))
                    {
                        if (!FetHalfParser.TrySplit(raw, out _, out var half))
                            half = TimetableService.HalfLabel(raw);
                        if (string.IsNullOrEmpty(half)) half = "*";
                        var groupKey = level + "|" + num + "|" + half + "||" + lessonKey;
                        if (subjectByLessonAndGroup.TryGetValue(groupKey, out subjectId))
                            return true;
                    }
                }
            }

            foreach (var kv in subjectByLessonAndGroup)
            {
                if (kv.Key.EndsWith("||" + lessonKey, StringComparison.OrdinalIgnoreCase))
                {
                    subjectId = kv.Value;
                    return true;
                }
            }

            return false;
        }

        private static void ApplyImportedSubject(TimetableCell cell, int subjectId, SubjectComponent component)
        {
            // Subject ids outside the catalog range leave the cell untouched.
            if (cell == null || subjectId < 0 || subjectId >= SubjectCount) return;
            cell.SubjectId = subjectId;
            cell.SubjectComponent = component;
            cell.Subject = SubjectCatalog.ComponentName(subjectId, component);
        }

        /// <summary>
        /// Orders slots by position in the saved school schedule as day index times 100 plus hour
        /// index. For example, day 2 hour 3 gives 203. Names not found there take position 50, so
        /// an unknown day with hour 1 gives 5001 and sorts after all known days.
        /// </summary>
        private static int SlotSortKey(string dayName, string hourName)
        {
            int d = 50;
            int h = 50;
            // The schedule is reloaded on each call. Sorting calls this once per cell, through the
            // g.Min in SplitSocialStudiesBundle.
            var config = ScheduleService.Load();
            if (config != null)
            {
                for (int i = 0; i < config.DayCount && i < config.Days.Length; i++)
                {
                    var name = config.Days[i]?.Name;
                    if (!string.IsNullOrWhiteSpace(name) && string.Equals(name.Trim(), (dayName ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        d = i;
                        break;
                    }
                }

                for (int i = 0; i < config.HourCount && i < config.Hours.Length; i++)
                {
                    var name = config.Hours[i]?.Name;
                    if (!string.IsNullOrWhiteSpace(name) && string.Equals(name.Trim(), (hourName ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        h = i;
                        break;
                    }
                }
            }

            return d * 100 + h;
        }

        /// <summary>
        /// Works out where the .fet and the result folder are from whatever the user picked. Any
        /// extension other than .fet or .xml, for a path that is not a folder, leaves both null.
        /// </summary>
        private static void ResolveSources(string path, out string fetFile, out string resultDir)
        {
            fetFile = null;
            resultDir = null;

            if (Directory.Exists(path))
            {
                resultDir = path;
                // For a chosen folder, the folder itself is the result folder and the first *.fet
                // found directly inside it is used.
                fetFile = Directory.GetFiles(path, "*.fet").FirstOrDefault();
                return;
            }

            string ext = Path.GetExtension(path) ?? string.Empty;
            if (ext.Equals(".fet", StringComparison.OrdinalIgnoreCase))
            {
                fetFile = path;
                resultDir = FindResultDirForFet(path);
                return;
            }

            // أي ملف XML مخرج من فيت: المجلد هو resultDir
            if (ext.Equals(".xml", StringComparison.OrdinalIgnoreCase))
            {
                resultDir = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(resultDir))
                {
                    // An XML file's folder is the result folder. The .fet is looked for there
                    // first and then in the parent folder, which matches a folder of results
                    // placed beside the project file.
                    fetFile = Directory.GetFiles(resultDir, "*.fet").FirstOrDefault();
                    if (fetFile == null)
                    {
                        var parent = Directory.GetParent(resultDir);
                        if (parent != null)
                            fetFile = Directory.GetFiles(parent.FullName, "*.fet").FirstOrDefault();
                    }
                }
            }
        }

        /// <summary>
        /// Searches for the folder holding the generated XML of a .fet named B in folder D. It
        /// tries D, then D/timetables/B, then D/B, and returns the first that holds
        /// B_subgroups.xml, B_teachers.xml or B_activities.xml.
        /// </summary>
        private static string FindResultDirForFet(string fetFile)
        {
            string dir = Path.GetDirectoryName(fetFile);
            string baseName = Path.GetFileNameWithoutExtension(fetFile);
            if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(baseName)) return null;

            var candidates = new[]
            {
                dir,
                Path.Combine(dir, "timetables", baseName),
                Path.Combine(dir, baseName),
            };
            foreach (var c in candidates)
            {
                if (Directory.Exists(c) && (
                    File.Exists(Path.Combine(c, baseName + "_subgroups.xml")) ||
                    File.Exists(Path.Combine(c, baseName + "_teachers.xml")) ||
                    File.Exists(Path.Combine(c, baseName + "_activities.xml"))))
                {
                    return c;
                }
            }

            // Next it scans each subfolder of D, and each subfolder's timetables/B. Errors during
            // the scan are ignored, and the .fet's own folder is the final answer.
            try
            {
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    if (File.Exists(Path.Combine(sub, baseName + "_subgroups.xml")) ||
                        File.Exists(Path.Combine(sub, baseName + "_teachers.xml")))
                        return sub;
                    var nested = Path.Combine(sub, "timetables", baseName);
                    if (Directory.Exists(nested) && File.Exists(Path.Combine(nested, baseName + "_subgroups.xml")))
                        return nested;
                }
            }
            catch { }

            return Directory.Exists(dir) ? dir : null;
        }

        /// <summary>
        /// Reads the trimmed Name child of each item in the first matching list under the root. Tag
        /// names are compared case-insensitively. A null document, a missing list or blank names
        /// all give fewer or no entries.
        /// </summary>
        private static List<string> ReadNamedList(XDocument doc, string listTag, string itemTag)
        {
            var result = new List<string>();
            var root = doc?.Root;
            if (root == null) return result;
            var list = root.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(listTag, StringComparison.OrdinalIgnoreCase));
            if (list == null) return result;
            foreach (var item in list.Elements().Where(e => e.Name.LocalName.Equals(itemTag, StringComparison.OrdinalIgnoreCase)))
            {
                string name = ChildText(item, "Name");
                if (!string.IsNullOrWhiteSpace(name)) result.Add(name.Trim());
            }
            return result;
        }

        private static void BindScheduleChoiceLists()
        {
            var sched = ScheduleService.Load();
            // The static option lists set here are read by the row types and later by
            // IsAlreadyScheduleHour and TryResolveUserSlot, so they follow the schedule that was
            // loaded at this moment.
            FetDayMapRow.DayOptions = TimeConstraintsService.ActiveDayNames(sched);
            FetTimeMap.ResolvePeriodHours(sched, out var morning, out var evening);
            FetHourMapRow.MorningOptions = morning ?? new List<string>();
            FetHourMapRow.EveningOptions = evening ?? new List<string>();
            var union = new List<string>();
            if (morning != null) union.AddRange(morning);
            if (evening != null)
            {
                foreach (var h in evening)
                {
                    // Evening hours are appended only when no morning hour is equal by HoursEqual,
                    // so the combined list has one entry per school hour.
                    if (!union.Any(x => FetImportSlotAlign.HoursEqual(x, h)))
                        union.Add(h);
                }
            }

            // The per-cell combo list starts with a blank choice. AllHourOptions has no blank
            // entry, so name matching never matches the blank choice.
            var perCell = new List<string> { "— فارغ —" };
            perCell.AddRange(union);
            FetHourMapRow.AllHourOptions = union;
            FetHourMapRow.HourComboOptions = perCell;
        }

        /// <summary>
        /// Day names come from Days_List, activity days and result XML. Only the last two mark a
        /// day as used. Sorting by current culture gives the user a stable list.
        /// </summary>
        private static List<FetDayMapRow> CollectDayRows(XDocument doc, IList<FetActivity> activities, string resultDir, string selectedPath)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in ReadNamedList(doc, "Days_List", "Day"))
                names.Add(n);
            if (activities != null)
            {
                foreach (var a in activities)
                {
                    if (a != null && !string.IsNullOrWhiteSpace(a.Day))
                    {
                        var n = a.Day.Trim();
                        names.Add(n);
                        used.Add(n);
                    }
                }
            }

            EnrichTimeNamesFromResult(resultDir, selectedPath, names, used, null, null);
            return names
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .Select(n => new FetDayMapRow { FetName = n, UsedInTimetable = used.Contains(n) })
                .ToList();
        }

        /// <summary>
        /// Hour names are gathered the same way as days, and hours is the same Hours_List read in
        /// Prepare, so repeated names collapse in the set.
        /// </summary>
        private static List<FetHourMapRow> CollectHourRows(
            XDocument doc, IList<FetActivity> activities, IList<string> hours,
            string resultDir, string selectedPath)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in ReadNamedList(doc, "Hours_List", "Hour"))
                names.Add(n);
            if (hours != null)
            {
                foreach (var n in hours)
                {
                    if (!string.IsNullOrWhiteSpace(n)) names.Add(n.Trim());
                }
            }

            if (activities != null)
            {
                foreach (var a in activities)
                {
                    if (a != null && !string.IsNullOrWhiteSpace(a.Hour))
                    {
                        var n = a.Hour.Trim();
                        names.Add(n);
                        used.Add(n);
                    }
                }
            }

            EnrichTimeNamesFromResult(resultDir, selectedPath, null, null, names, used);
            // تُستبعد التسميات الفارغة والاستراحات والفترات الموجودة أصلاً في توقيت المؤسسة
            names.RemoveWhere(IsAlreadyScheduleHour);
            used.RemoveWhere(IsAlreadyScheduleHour);
            return names
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .Select(n => new FetHourMapRow { FetName = n, UsedInTimetable = used.Contains(n) })
                .ToList();
        }

        /// <summary>
        /// Blank names and breaks are always filtered. Without AllHourOptions
        /// (BindScheduleChoiceLists not yet run) those are the only names filtered.
        /// </summary>
        private static bool IsAlreadyScheduleHour(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return true;
            if (FetTimeMap.IsBreakPeriod(string.Empty, name)) return true;
            var all = FetHourMapRow.AllHourOptions;
            if (all == null) return false;
            foreach (var alias in all)
            {
                if (FetImportSlotAlign.HoursEqual(alias, name)) return true;
            }

            return false;
        }

        /// <summary>
        /// Scans every XML file in the result folder for Day elements at any depth. It takes the
        /// name attribute or Name child as the day and the name attributes of direct Hour children
        /// as hours. Passing null sets lets one method serve either the day or the hour collection.
        /// </summary>
        private static void EnrichTimeNamesFromResult(string resultDir, string selectedPath, HashSet<string> days, HashSet<string> usedDays, HashSet<string> hours, HashSet<string> usedHours)
        {
            if (string.IsNullOrWhiteSpace(resultDir) || !Directory.Exists(resultDir)) return;
            try
            {
                foreach (var file in Directory.GetFiles(resultDir, "*.xml"))
                {
                    XDocument doc;
                    // Files that do not parse are skipped. An error listing the folder ends the
                    // scan quietly, keeping whatever names were already added.
                    try { doc = XDocument.Load(file, LoadOptions.None); }
                    catch { continue; }
                    foreach (var dayEl in doc.Descendants().Where(e => e.Name.LocalName.Equals("Day", StringComparison.OrdinalIgnoreCase)))
                    {
                        var dayName = (string)dayEl.Attribute("name")
                            ?? (string)dayEl.Attribute("Name")
                            ?? dayEl.Elements().FirstOrDefault(x => x.Name.LocalName.Equals("Name", StringComparison.OrdinalIgnoreCase))?.Value;
                        if (days != null && !string.IsNullOrWhiteSpace(dayName))
                        {
                            dayName = dayName.Trim();
                            days.Add(dayName);
                            usedDays?.Add(dayName);
                        }

                        if (hours != null)
                        {
                            foreach (var hourEl in dayEl.Elements().Where(e => e.Name.LocalName.Equals("Hour", StringComparison.OrdinalIgnoreCase)))
                            {
                                string hourName = (string)hourEl.Attribute("name") ?? (string)hourEl.Attribute("Name");
                                if (!string.IsNullOrWhiteSpace(hourName))
                                {
                                    hourName = hourName.Trim();
                                    hours.Add(hourName);
                                    usedHours?.Add(hourName);
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Only rows the user mapped take part. When two rows share a FET name, the later row wins.
        /// Cells and activities are rewritten in place, and slots that cannot be resolved keep
        /// their FET names.
        /// </summary>
        private static void ApplyUserTimeMaps(IList<TimetableCell> cells, IList<FetActivity> activities, IList<FetDayMapRow> dayRows, IList<FetHourMapRow> hourRows)
        {
            var dayMap = new Dictionary<string, FetDayMapRow>(StringComparer.OrdinalIgnoreCase);
            if (dayRows != null)
            {
                foreach (var r in dayRows)
                {
                    if (r != null && r.IsMapped && !string.IsNullOrWhiteSpace(r.FetName))
                        dayMap[r.FetName.Trim()] = r;
                }
            }

            var hourMap = new Dictionary<string, FetHourMapRow>(StringComparer.OrdinalIgnoreCase);
            if (hourRows != null)
            {
                foreach (var r in hourRows)
                {
                    if (r != null && r.IsMapped && !string.IsNullOrWhiteSpace(r.FetName))
                        hourMap[r.FetName.Trim()] = r;
                }
            }

            if (cells != null)
            {
                foreach (var cell in cells)
                {
                    if (cell == null) continue;
                    if (TryResolveUserSlot(cell.DayName, cell.HourName, dayMap, hourMap, out var day, out var hour))
                    {
                        cell.DayName = day;
                        cell.HourName = hour;
                    }
                }
            }

            if (activities != null)
            {
                foreach (var act in activities)
                {
                    if (act == null) continue;
                    if (TryResolveUserSlot(act.Day, act.Hour, dayMap, hourMap, out var day, out var hour))
                    {
                        act.Day = day;
                        act.Hour = hour;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a FET day/hour pair to school names. For example, day "D-AF" with no row of its
        /// own but a mapped base day D gives D's resolved name and forces the evening. An unmapped
        /// hour "3" then becomes EveningOptions[2].
        /// </summary>
        private static bool TryResolveUserSlot(string fetDay, string fetHour, Dictionary<string, FetDayMapRow> days, Dictionary<string, FetHourMapRow> hours, out string day, out string hour)
        {
            day = (fetDay ?? string.Empty).Trim();
            hour = (fetHour ?? string.Empty).Trim();
            if (day.Length == 0) return false;

            // A blank day never resolves. A day with no mapped row falls back to its name without
            // the afternoon suffix before giving up.
            if (!days.TryGetValue(day, out var dayRow) || !dayRow.IsMapped)
            {
                // تسمية غير مربوطة: جرّب إزالة لاحقة الزوال مثل «يوم-AF»
                if (!FetTimeMap.TrySplitAfternoonDay(day, out var baseDay) || !days.TryGetValue(baseDay, out dayRow) || !dayRow.IsMapped)
                    return false;
            }

            day = dayRow.ResolvedDayName;
            bool evening = dayRow.IsEvening;
            if (!days.ContainsKey((fetDay ?? "").Trim()) && FetTimeMap.TrySplitAfternoonDay(fetDay, out _))
                evening = true; // «الاثنين-AF»: خرجت من المطابقة لكن لا تزال زواليةً

            // A mapped hour row whose chosen morning or evening name is blank makes the whole slot
            // unresolvable, and the caller leaves both names unchanged.
            if (hours.TryGetValue(hour, out var hourRow) && hourRow.IsMapped)
            {
                var mapped = evening ? hourRow.EveningName : hourRow.MorningName;
                if (!string.IsNullOrEmpty(mapped))
                {
                    hour = mapped;
                    return true;
                }

                return false;
            }

            // A numeric hour is treated as a 1-based position in the morning or evening options.
            // Numbers beyond the list fall through, and the hour name is kept.
            if (int.TryParse(hour, out int n) && n >= 1)
            {
                var opts = evening ? FetHourMapRow.EveningOptions : FetHourMapRow.MorningOptions;
                if (opts != null && n <= opts.Count)
                {
                    hour = opts[n - 1];
                    return true;
                }
            }

            // Reached with the day resolved and the hour left as it was. This returns false only
            // when the mapped row's resolved day name is blank.
            return !string.IsNullOrWhiteSpace(day);
        }

        /// <summary>
        /// Subject rows list Subjects_List names together with activity subjects. Only activity
        /// subjects count as used in the timetable.
        /// </summary>
        private static List<FetSubjectMapRow> CollectSubjectRows(XDocument doc, IList<FetActivity> activities)
        {
            var fetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in ReadNamedList(doc, "Subjects_List", "Subject"))
                fetNames.Add(n);
            if (activities != null)
            {
                foreach (var a in activities)
                {
                    if (a != null && !string.IsNullOrWhiteSpace(a.Subject))
                    {
                        var n = a.Subject.Trim();
                        fetNames.Add(n);
                        used.Add(n);
                    }
                }
            }

            return fetNames
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .Select(n => new FetSubjectMapRow { FetName = n, UsedInTimetable = used.Contains(n) })
                .ToList();
        }

        /// <summary>
        /// Only mapped rows enter the lookup, and a repeated FET name keeps the last row. Unmapped
        /// names fall back to catalog parsing in TryResolveSubject.
        /// </summary>
        private static Dictionary<string, Tuple<int, SubjectComponent>> BuildSubjectLookup(IList<FetSubjectMapRow> rows)
        {
            var map = new Dictionary<string, Tuple<int, SubjectComponent>>(StringComparer.OrdinalIgnoreCase);
            if (rows == null) return map;
            foreach (var row in rows)
            {
                if (row == null || !row.IsMapped || string.IsNullOrWhiteSpace(row.FetName)) continue;
                map[row.FetName.Trim()] = Tuple.Create(row.SubjectIndex, row.ComponentKind);
            }

            return map;
        }

        /// <summary>
        /// Resolves a subject name in three steps: an exact mapped name, then the mapped name with
        /// its component prefix stripped, then plain catalog parsing. With a null map only the last
        /// step runs, which is how assignments read subjects already rewritten to catalog names.
        /// </summary>
        private static bool TryResolveSubject(string raw, Dictionary<string, Tuple<int, SubjectComponent>> map, out int subjectId, out SubjectComponent component)
        {
            subjectId = -1;
            component = SubjectComponent.Course;
            var trimmed = (raw ?? string.Empty).Trim();
            if (trimmed.Length == 0) return false;

            if (map != null && map.TryGetValue(trimmed, out var mapped))
            {
                subjectId = mapped.Item1;
                component = mapped.Item2;
                // A name mapped as a plain course can still carry a component inside its text.
                // When one is detected, it replaces Course.
                if (component == SubjectComponent.Course)
                {
                    var embedded = SubjectCatalog.DetectEmbeddedComponent(trimmed);
                    if (embedded != SubjectComponent.Course) component = embedded;
                }
                return true;
            }

            var strippedFet = FetSubjectNameGuess.StripComponentPrefix(trimmed, out var fetComp);
            // For example, a FET name made of a component prefix plus a mapped subject name
            // resolves to that subject. The prefix's component wins unless the prefix implies
            // Course.
            if (map != null && !string.Equals(strippedFet, trimmed, StringComparison.OrdinalIgnoreCase) && map.TryGetValue(strippedFet, out mapped))
            {
                subjectId = mapped.Item1;
                component = fetComp != SubjectComponent.Course ? fetComp : mapped.Item2;
                return true;
            }

            return SubjectCatalog.TryParse(trimmed, out subjectId, out component);
        }

        private static void RewriteActivitySubjects(IList<FetActivity> activities, Dictionary<string, Tuple<int, SubjectComponent>> map)
        {
            if (activities == null) return;
            foreach (var act in activities)
            {
                if (act == null || string.IsNullOrWhiteSpace(act.Subject)) continue;
                // Names that cannot be resolved keep their FET text. Later steps that need a
                // subject id then skip those activities.
                if (TryResolveSubject(act.Subject, map, out var subjectId, out var component))
                    act.Subject = SubjectCatalog.ComponentName(subjectId, component);
            }
        }

        private static void RewriteCellSubjects(IList<TimetableCell> cells, Dictionary<string, Tuple<int, SubjectComponent>> map)
        {
            if (cells == null) return;
            foreach (var cell in cells)
            {
                if (cell == null || string.IsNullOrWhiteSpace(cell.Subject)) continue;
                // Sets the id and component on the cell as well as the name, so later steps can
                // read SubjectId without parsing the text again.
                if (TryResolveSubject(cell.Subject, map, out var subjectId, out var component))
                {
                    cell.SubjectId = subjectId;
                    cell.SubjectComponent = component;
                    cell.Subject = SubjectCatalog.ComponentName(subjectId, component);
                }
            }
        }

        /// <summary>
        /// Builds one row per school group from FET labels. Rows are clustered so that a group, its
        /// subgroups and its half-named labels share a row through aliases. Every label that
        /// activities use and that is not yet in a cluster then becomes a group row.
        /// </summary>
        private static List<FetGroupMapRow> CollectMappingRows(XDocument doc, IList<FetActivity> activities)
        {
            var fetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (activities != null)
            {
                // Collected first, so that each clustering call can mark rows used and rows can be
                // added for labels outside the tree.
                foreach (var act in activities)
                    foreach (var s in act.Students)
                        if (!string.IsNullOrWhiteSpace(s)) fetNames.Add(s.Trim());
            }

            var clusters = new Dictionary<string, FetGroupMapRow>(StringComparer.OrdinalIgnoreCase);
            var aliasToKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<FetGroupMapRow>();

            var studentsList = doc?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Students_List", StringComparison.OrdinalIgnoreCase));
            if (studentsList != null)
            {
                foreach (var year in studentsList.Elements().Where(e => e.Name.LocalName.Equals("Year", StringComparison.OrdinalIgnoreCase)))
                {
                    string yearName = ChildText(year, "Name");
                    var subgroups = year.Elements().Where(e => e.Name.LocalName.Equals("Group", StringComparison.OrdinalIgnoreCase)).ToList();
                    // A year without groups is itself a group row. A year with groups gets its own
                    // row only when activities use the year label directly.
                    if (subgroups.Count == 0)
                    {
                        AddOrMergeCluster(clusters, aliasToKey, yearName, yearName, "Year", fetNames);
                        continue;
                    }

                    if (fetNames.Contains(yearName))
                        AddOrMergeCluster(clusters, aliasToKey, yearName, yearName, "Year", fetNames);

                    foreach (var group in subgroups)
                    {
                        string groupName = ChildText(group, "Name");
                        var names = group.Elements()
                            .Where(e => e.Name.LocalName.Equals("Subgroup", StringComparison.OrdinalIgnoreCase))
                            .Select(e => ChildText(e, "Name"))
                            .Where(n => !string.IsNullOrWhiteSpace(n))
                            .Select(n => n.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        var row = AddOrMergeCluster(clusters, aliasToKey, groupName, yearName, "Group", fetNames);
                        if (names.Count >= 2)
                        {
                            // The first two distinct subgroup names become the أ and ب halves in
                            // document order. Any further subgroups only become aliases of the
                            // same row, so their labels map to the whole group.
                            AttachHalf(row, names[0], "أ");
                            AttachHalf(row, names[1], "ب");
                            RegisterAlias(aliasToKey, clusters, row, names[0]);
                            RegisterAlias(aliasToKey, clusters, row, names[1]);
                            for (int i = 2; i < names.Count; i++)
                                RegisterAlias(aliasToKey, clusters, row, names[i]);
                        }
                        else if (names.Count == 1)
                        {
                            // subgroup واحد على فوج يُسمّى بمقطع أ/ب: النصف من الاسم
                            string f;
                            string h;
                            // A single subgroup takes its half from its own name when
                            // FetHalfParser can split it, and otherwise it is treated as the أ
                            // half.
                            AttachHalf(row, names[0], FetHalfParser.TrySplit(names[0], out f, out h) ? h : "أ");
                            RegisterAlias(aliasToKey, clusters, row, names[0]);
                        }
                    }
                }
            }

            // أي تسمية خارج البنية الشجرية لا تزال فوجاً كاملاً
            foreach (var n in fetNames.OrderBy(s => s, StringComparer.CurrentCulture).ToList())
                AddOrMergeCluster(clusters, aliasToKey, n, string.Empty, "Group", fetNames);

            result.AddRange(clusters.Values.OrderBy(r => r.YearName, StringComparer.CurrentCulture)
                .ThenBy(r => r.FetName, StringComparer.CurrentCulture));

            // The used flag is set once more across aliases and half names, since labels
            // registered after the row was created may be the ones activities use.
            foreach (var row in result)
            {
                if (row.Aliases.Any(fetNames.Contains) || fetNames.Contains(row.FetName) || fetNames.Contains(row.FetHalfAName) || fetNames.Contains(row.FetHalfBName))
                    row.UsedInTimetable = true;
            }

            return result;
        }

        /// <summary>
        /// Finds or creates the row for a label. A label that FetHalfParser splits into base G and
        /// half h joins G's row and fills the h slot. An existing alias mapping takes precedence
        /// over both the label and its base. A blank name returns null, and callers pass that on to
        /// AttachHalf and RegisterAlias, which ignore it.
        /// </summary>
        private static FetGroupMapRow AddOrMergeCluster(Dictionary<string, FetGroupMapRow> clusters, Dictionary<string, string> aliasToKey, string name, string yearName, string kind, HashSet<string> used)
        {
            name = (name ?? string.Empty).Trim();
            yearName = (yearName ?? string.Empty).Trim();
            if (name.Length == 0) return null;

            string groupName;
            string half;
            bool split = FetHalfParser.TrySplit(name, out groupName, out half);
            string clusterKey = split ? groupName : name;

            if (aliasToKey.TryGetValue(name, out var existingKey))
                clusterKey = existingKey;
            else if (split && aliasToKey.TryGetValue(groupName, out existingKey))
                clusterKey = existingKey;

            if (!clusters.TryGetValue(clusterKey, out var row))
            {
                row = new FetGroupMapRow
                {
                    FetName = split ? groupName : name,
                    YearName = yearName,
                    Kind = kind,
                    UsedInTimetable = used.Contains(name),
                };
                clusters[clusterKey] = row;
                RegisterAlias(aliasToKey, clusters, row, row.FetName);
            }
            else if (string.IsNullOrWhiteSpace(row.YearName) && yearName.Length > 0)
            {
                row.YearName = yearName;
            }

            RegisterAlias(aliasToKey, clusters, row, name);
            if (split) AttachHalf(row, name, half);
            if (used.Contains(name)) row.UsedInTimetable = true;
            return row;
        }

        /// <summary>
        /// The first name given for each half is kept and later names are ignored. Any half other
        /// than ب fills the أ slot.
        /// </summary>
        private static void AttachHalf(FetGroupMapRow row, string fetName, string half)
        {
            if (row == null || string.IsNullOrWhiteSpace(fetName)) return;
            fetName = fetName.Trim();
            if (half == "ب")
            {
                if (string.IsNullOrWhiteSpace(row.FetHalfBName)) row.FetHalfBName = fetName;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(row.FetHalfAName)) row.FetHalfAName = fetName;
            }

            if (row.IsSplit) row.Kind = "Split";
        }

        /// <summary>
        /// The cluster key is found by scanning clusters for this exact row object. Before the row
        /// is stored, its FetName is used instead. A later call for the same alias repoints it to
        /// the new row's key.
        /// </summary>
        private static void RegisterAlias(Dictionary<string, string> aliasToKey, Dictionary<string, FetGroupMapRow> clusters, FetGroupMapRow row, string alias)
        {
            alias = (alias ?? string.Empty).Trim();
            if (row == null || alias.Length == 0) return;
            string key = clusters.FirstOrDefault(p => ReferenceEquals(p.Value, row)).Key;
            if (string.IsNullOrEmpty(key)) key = row.FetName;
            aliasToKey[alias] = key;
            if (!row.Aliases.Any(a => string.Equals(a, alias, StringComparison.OrdinalIgnoreCase)))
                row.Aliases.Add(alias);
        }

        /// <summary>
        /// Builds the label to code map from the mapped rows, and AddMap never overwrites an entry.
        /// So a row's own FetName maps to the plain group code first, aliases take the half from
        /// their own name or their half slot, and the half names get the code plus أ or ب.
        /// </summary>
        private static Dictionary<string, string> BuildStudentNameMap(FetImportDraft draft)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (draft?.Rows == null) return map;

            foreach (var row in draft.Rows)
            {
                if (row == null || !row.IsMapped) continue;
                // For example, a row confirmed as level L and number N gives code C, and its half
                // names then map to C plus أ and C plus ب.
                string code = SchoolConstants.GroupCode(row.LevelIndex, row.GroupNum);

                AddMap(map, row.FetName, code);
                if (row.Aliases != null)
                {
                    foreach (var alias in row.Aliases)
                    {
                        string f, h;
                        if (FetHalfParser.TrySplit(alias, out f, out h))
                            AddMap(map, alias, code + h);
                        else if (string.Equals(alias, row.FetHalfAName, StringComparison.OrdinalIgnoreCase))
                            AddMap(map, alias, code + "أ");
                        else if (string.Equals(alias, row.FetHalfBName, StringComparison.OrdinalIgnoreCase))
                            AddMap(map, alias, code + "ب");
                        else
                            AddMap(map, alias, code);
                    }
                }

                if (!string.IsNullOrWhiteSpace(row.FetHalfAName))
                    AddMap(map, row.FetHalfAName, code + "أ");
                if (!string.IsNullOrWhiteSpace(row.FetHalfBName))
                    AddMap(map, row.FetHalfBName, code + "ب");
            }

            // تسميات الأنشطة غير المطابقة مباشرة: تُستنتج من التسميات المطابقة
            foreach (var act in draft.Activities ?? new List<FetActivity>())
            {
                // Activity labels not covered directly are derived through TryMapStudentName from
                // entries already in the map. They are added only when no entry for the label
                // exists yet.
                foreach (var stu in act.Students)
                {
                    if (TryMapStudentName(stu, map, out var mapped) && !map.ContainsKey(stu.Trim()))
                        map[stu.Trim()] = mapped;
                }
            }

            return map;
        }

        /// <summary>
        /// Keys are trimmed and blank keys are dropped. The first value stored for a key is kept,
        /// which gives earlier sources priority.
        /// </summary>
        private static void AddMap(IDictionary<string, string> map, string key, string value)
        {
            key = (key ?? string.Empty).Trim();
            if (key.Length == 0 || map.ContainsKey(key)) return;
            map[key] = value;
        }

        /// <summary>
        /// Tries, in order: an exact match, then the FetHalfParser base plus its half, then the
        /// TimetableService parent plus its half label, then the longest map key that prefixes the
        /// label. For example, with keys "G" and "G1", the label "G1x" matches "G1".
        /// </summary>
        private static bool TryMapStudentName(string raw, IDictionary<string, string> map, out string mapped)
        {
            mapped = string.Empty;
            if (string.IsNullOrWhiteSpace(raw) || map == null) return false;
            string trimmed = raw.Trim();
            if (map.TryGetValue(trimmed, out mapped)) return true;

            string base_, half;
            if (FetHalfParser.TrySplit(trimmed, out base_, out half) && map.TryGetValue(base_, out var baseMapped))
            {
                // The mapped base may already carry a half, so its parent is taken before the new
                // half is appended.
                mapped = TimetableService.ParentGroupName(baseMapped) + half;
                return true;
            }

            string parent = TimetableService.ParentGroupName(trimmed);
            string label = TimetableService.HalfLabel(trimmed);
            if (!string.Equals(parent, trimmed, StringComparison.Ordinal) && map.TryGetValue(parent, out var parentMapped))
            {
                mapped = parentMapped + label;
                return true;
            }

            // FET قد يضيف لواحق مثل GA1
            string longestMatch = null;
            foreach (var key in map.Keys)
            {
                if (trimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase) && (longestMatch == null || key.Length > longestMatch.Length))
                    longestMatch = key;
            }
            if (longestMatch != null)
            {
                mapped = map[longestMatch];
                // A half found by either parser replaces any half in the prefix match, and the
                // FetHalfParser half wins over the label half.
                if (!string.IsNullOrEmpty(half) || !string.IsNullOrEmpty(label))
                    mapped = TimetableService.ParentGroupName(mapped) + (half.Length > 0 ? half : label);
                return true;
            }

            return false;
        }

        private static void RewriteActivityStudents(IList<FetActivity> activities, IDictionary<string, string> map)
        {
            if (activities == null) return;
            foreach (var act in activities)
            {
                // Labels that do not map are left as they are. Later TryResolveImportedGroup calls
                // fail for them, and those students are skipped.
                if (act.Students == null || act.Students.Count == 0) continue;
                for (int i = 0; i < act.Students.Count; i++)
                {
                    if (TryMapStudentName(act.Students[i], map, out var mapped))
                        act.Students[i] = mapped;
                }
            }
        }

        private static void RewriteCellsStudents(IList<TimetableCell> cells, IDictionary<string, string> map)
        {
            if (cells == null) return;
            foreach (var cell in cells)
            {
                if (cell == null) continue;
                // Name is rewritten only on group cells, because teacher and room cells hold a
                // teacher or room name there. Students is rewritten on every cell.
                if (cell.Kind == TimetableKind.Group && TryMapStudentName(cell.Name, map, out var mappedName))
                    cell.Name = mappedName;
                if (TryMapStudentName(cell.Students, map, out var mappedStudents))
                    cell.Students = mappedStudents;
            }
        }

        private static int[] BuildGroupCounts(IList<string> groupCodes)
        {
            var counts = new int[LevelCount];
            foreach (var code in groupCodes)
            {
                // Codes that do not parse are ignored. Each level keeps the highest number seen.
                if (TimetableService.TryParseGroupCode(code, out int level, out int num))
                {
                    if (num > counts[level]) counts[level] = num;
                }
            }
            return counts;
        }

        /// <summary>
        /// Builds the teacher list from Teachers_List and from activity teachers, merged by trimmed
        /// name without regard to case. Subjects come from Qualified_Subjects and from activity
        /// subjects. The result is ordered by Id.
        /// </summary>
        private static List<Teacher> BuildTeachers(XDocument doc, IList<FetActivity> activities, IList<Teacher> existing, Dictionary<string, Tuple<int, SubjectComponent>> subjectMap)
        {
            var byName = new Dictionary<string, Teacher>(StringComparer.OrdinalIgnoreCase);
            int nextId = 1;

            Teacher TakeOrCreate(string name)
            {
                name = (name ?? string.Empty).Trim();
                if (name.Length == 0) return null;
                if (byName.TryGetValue(name, out var found)) return found;

                // A saved teacher with the same name gives the id, email and phone. A saved id of
                // 0 or less is not reused, and a new id is taken instead.
                var match = existing?.FirstOrDefault(t => t != null && string.Equals((t.Name ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
                var teacher = new Teacher
                {
                    Id = match != null && match.Id > 0 ? match.Id : nextId++,
                    Name = name,
                    Email = match != null ? match.Email : string.Empty,
                    Phone = match != null ? match.Phone : string.Empty,
                    Subjects = new bool[SubjectCount],
                };
                if (match != null && match.Id >= nextId) nextId = match.Id + 1;
                byName[name] = teacher;
                return teacher;
            }

            // Runs before any TakeOrCreate call, so new ids start after the highest saved id. For
            // example, saved ids 1 and 4 give new teachers 5, 6 and so on.
            if (existing != null)
            {
                foreach (var t in existing)
                {
                    if (t != null && t.Id >= nextId) nextId = t.Id + 1;
                }
            }

            var teachersList = doc?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Teachers_List", StringComparison.OrdinalIgnoreCase));
            if (teachersList != null)
            {
                foreach (var el in teachersList.Elements().Where(e => e.Name.LocalName.Equals("Teacher", StringComparison.OrdinalIgnoreCase)))
                {
                    var teacher = TakeOrCreate(ChildText(el, "Name"));
                    if (teacher == null) continue;
                    string comment = ChildText(el, "Comments");
                    // The FET Comments text fills Phone only when the saved teacher had no phone.
                    if (!string.IsNullOrWhiteSpace(comment) && string.IsNullOrWhiteSpace(teacher.Phone))
                        teacher.Phone = comment.Trim();

                    var qualified = el.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Qualified_Subjects", StringComparison.OrdinalIgnoreCase));
                    if (qualified != null)
                    {
                        foreach (var subj in qualified.Elements())
                        {
                            // Subject names that cannot be resolved are skipped. Resolved ids come
                            // from the catalog range and index the SubjectCount-sized array.
                            if (TryResolveSubject((subj.Value ?? "").Trim(), subjectMap, out int id, out _))
                                teacher.Subjects[id] = true;
                        }
                    }
                }
            }

            if (activities != null)
            {
                foreach (var act in activities)
                {
                    var teacher = TakeOrCreate(act.Teacher);
                    if (teacher != null && TryResolveSubject(act.Subject, subjectMap, out int subjId, out _))
                        teacher.Subjects[subjId] = true;
                }
            }

            foreach (var teacher in byName.Values)
                SchoolDataService.MarkSocialStudiesSubjects(teacher.Subjects);

            return byName.Values.OrderBy(t => t.Id).ToList();
        }

        /// <summary>
        /// One assignment per (level, group, subject), and the first activity that reaches a triple
        /// decides its teacher. Subjects are resolved without the map because
        /// RewriteActivitySubjects has already turned them into catalog names.
        /// </summary>
        private static List<Assignment> BuildAssignments(IList<FetActivity> activities, IList<Teacher> teachers)
        {
            var result = new List<Assignment>();
            if (activities == null || teachers == null) return result;

            // When several teachers share a name, the first one's id is used.
            var teacherByName = teachers
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name))
                .GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

            foreach (var act in activities)
            {
                if (act == null || !act.Active) continue;
                if (!TryResolveSubject(act.Subject, null, out int subjectId, out _)) continue;
                if (!teacherByName.TryGetValue((act.Teacher ?? "").Trim(), out int teacherId) || teacherId <= 0) continue;

                // Each student label is resolved with or without a half, so both halves of a group
                // lead to a single assignment.
                foreach (var stu in act.Students)
                {
                    if (!TryResolveImportedGroup(stu, out int level, out int num)) continue;
                    if (SchoolDataService.FindAssignment(result, level, num, subjectId) >= 0) continue;
                    result.Add(new Assignment
                    {
                        TeacherId = teacherId,
                        LevelIndex = level,
                        GroupNum = num,
                        SubjectIndex = subjectId,
                    });
                }
            }

            return result;
        }

        /// <summary>يكمّل الإسناد من خلايا الجدول بعد المطابقة النهائية (أفواج وأساتذة مُعاد تسميتهم).</summary>
        private static List<Assignment> BuildAssignmentsFromCells(IList<TimetableCell> cells, IList<Teacher> teachers)
        {
            var result = new List<Assignment>();
            if (cells == null || teachers == null) return result;

            var teacherByName = teachers
                .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name))
                .GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

            // Only group cells count. The subject comes from SubjectId or from parsing, and the
            // teacher is matched by name among the imported teachers.
            foreach (var cell in cells)
            {
                if (cell == null || cell.Kind != TimetableKind.Group) continue;

                int subjectId;
                if (cell.SubjectId >= 0 && cell.SubjectId < SubjectCount)
                {
                    subjectId = cell.SubjectId;
                }
                else if (!SubjectCatalog.TryParse(cell.Subject, out subjectId, out _))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(cell.Teacher) || !teacherByName.TryGetValue(cell.Teacher.Trim(), out int teacherId) || teacherId <= 0)
                    continue;

                if (!TryResolveImportedGroup(!string.IsNullOrWhiteSpace(cell.Name) ? cell.Name : cell.Students, out int level, out int num))
                    continue;

                if (SchoolDataService.FindAssignment(result, level, num, subjectId) >= 0) continue;

                result.Add(new Assignment
                {
                    TeacherId = teacherId,
                    LevelIndex = level,
                    GroupNum = num,
                    SubjectIndex = subjectId,
                });
            }

            return result;
        }

        /// <summary>
        /// Adds only the triples target does not already have, so the entries already in target win
        /// any conflict.
        /// </summary>
        private static void MergeAssignments(List<Assignment> target, IList<Assignment> extra)
        {
            if (target == null || extra == null) return;
            foreach (var a in extra)
            {
                if (a == null) continue;
                if (SchoolDataService.FindAssignment(target, a.LevelIndex, a.GroupNum, a.SubjectIndex) >= 0) continue;
                target.Add(a);
            }
        }

        private static void FlagTeacherSubjects(IList<Teacher> teachers, IList<Assignment> assignments)
        {
            if (teachers == null || assignments == null) return;
            var byId = teachers.Where(t => t != null).ToDictionary(t => t.Id);
            foreach (var a in assignments)
            {
                if (a == null) continue;
                // Flags are set only for teachers present in the list and for subject indices
                // inside their array.
                if (byId.TryGetValue(a.TeacherId, out var teacher) && teacher.Subjects != null &&
                    a.SubjectIndex >= 0 && a.SubjectIndex < teacher.Subjects.Length)
                    teacher.Subjects[a.SubjectIndex] = true;
            }

            foreach (var teacher in teachers)
                SchoolDataService.MarkSocialStudiesSubjects(teacher?.Subjects);
        }

        /// <summary>يقبل رمز الفوج مباشرة أو بعد إزالة مقطع النصف.</summary>
        private static bool TryResolveImportedGroup(string raw, out int level, out int groupNum)
        {
            // The half is thrown away, so C and C plus a half both resolve to the same level and
            // group number.
            if (TimetableService.TryParseGroupCode(raw, out level, out groupNum)) return true;

            string baseName;
            string half;
            if (FetHalfParser.TrySplit(raw, out baseName, out half) &&
                TimetableService.TryParseGroupCode(baseName, out level, out groupNum))
                return true;

            return false;
        }

        /// <summary>
        /// Builds rooms from Rooms_List with ids numbered from 1. The type comes from the name plus
        /// the Comments text, and rooms with blank names are skipped.
        /// </summary>
        private static List<Models.Room> ReadRooms(XDocument doc)
        {
            var rooms = new List<Models.Room>();
            var list = doc?.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Rooms_List", StringComparison.OrdinalIgnoreCase));
            if (list == null) return rooms;

            int id = 1;
            foreach (var el in list.Elements().Where(e => e.Name.LocalName.Equals("Room", StringComparison.OrdinalIgnoreCase)))
            {
                string name = ChildText(el, "Name");
                if (string.IsNullOrWhiteSpace(name)) continue;
                rooms.Add(new Models.Room
                {
                    Id = id++,
                    Name = name.Trim(),
                    TypeIndex = InferRoomType(name, ChildText(el, "Comments")),
                    Custom = true,
                });
            }

            return rooms;
        }

        /// <summary>
        /// Saved rooms are indexed by trimmed name, and a later duplicate name wins. New FET and
        /// activity rooms get ids after the highest saved id. The result is ordered by Id.
        /// </summary>
        private static List<Models.Room> MergeRooms(List<Models.Room> fromFet, IList<FetActivity> activities)
        {
            var rooms = FacilityService.LoadRooms() ?? new List<Models.Room>();
            var byName = new Dictionary<string, Models.Room>(StringComparer.OrdinalIgnoreCase);
            int nextId = 1;

            void Add(string name, string hint)
            {
                name = (name ?? string.Empty).Trim();
                if (name.Length == 0 || byName.ContainsKey(name)) return;
                byName[name] = new Models.Room
                {
                    Id = nextId++,
                    Name = name,
                    TypeIndex = InferRoomType(name, hint),
                    Custom = true,
                };
            }

            foreach (var r in rooms)
            {
                if (r != null && !string.IsNullOrWhiteSpace(r.Name))
                {
                    byName[r.Name.Trim()] = r;
                    if (r.Id >= nextId) nextId = r.Id + 1;
                }
            }

            foreach (var r in fromFet)
                Add(r.Name, null);

            if (activities != null)
            {
                foreach (var act in activities)
                    Add(act.Room, act.Subject);
            }

            return byName.Values.OrderBy(r => r.Id).ToList();
        }

        /// <summary>
        /// The name and hint are joined and checked against the type names first, in index order,
        /// then against the fixed keywords. For example, "L12" with no matching type name gives 2
        /// because it starts with L. Text that matches nothing gives 0.
        /// </summary>
        private static int InferRoomType(string name, string hint)
        {
            string text = (name + " " + hint).Trim();
            for (int i = 0; i < RoomTypeCount; i++)
            {
                if (text.IndexOf(FacilityConstants.RoomTypeNames[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    return i;
            }
            if (text.IndexOf("مخبر", StringComparison.OrdinalIgnoreCase) >= 0 || text.StartsWith("L", StringComparison.OrdinalIgnoreCase))
                return 2;
            if (text.IndexOf("إعلام", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("INF", StringComparison.OrdinalIgnoreCase) >= 0)
                return 1;
            if (text.IndexOf("ورشة", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("ATL", StringComparison.OrdinalIgnoreCase) >= 0)
                return 3;
            if (text.IndexOf("رياض", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("ملعب", StringComparison.OrdinalIgnoreCase) >= 0 ||
                text.StartsWith("SP", StringComparison.OrdinalIgnoreCase))
                return 4;
            return 0;
        }

        /// <summary>عند غياب .fet نبني الأنشطة مباشرة من مخرجات XML.</summary>
        private static List<FetActivity> BuildActivitiesFromResultXml(string resultDir, string selectedPath)
        {
            var activities = new List<FetActivity>();
            MergeActivitiesFromResultXml(activities, resultDir, selectedPath);
            return activities;
        }

        /// <summary>مخرجات XML أغنى من أسماء الأنشطة في .fet — نملأ الثغرات.</summary>
        private static void MergeActivitiesFromResultXml(List<FetActivity> activities, string resultDir, string selectedPath)
        {
            if (activities == null) return;
            // Loads group cells from the generated XML and folds them into activities. Matching is
            // by positive numeric ActivityId, and unmatched cells create new activities with
            // Duration 1.
            if (!TimetableService.LoadFromFetOutput(resultDir, selectedPath, out var cells, out _, true) ||
                cells == null || cells.Count == 0)
                return;

            var byId = activities
                .Where(a => a != null && a.Id > 0)
                .ToDictionary(a => a.Id, a => a);
            // New ids without a source id start after the highest existing id. For example, ids 3
            // and 7 make the first synthetic id 8.
            int nextSyntheticId = byId.Count == 0 ? 1 : byId.Keys.Max() + 1;

            foreach (var cell in cells)
            {
                if (cell == null || cell.Kind != TimetableKind.Group) continue;
                if (string.IsNullOrWhiteSpace(cell.Subject) && string.IsNullOrWhiteSpace(cell.Teacher)) continue;

                FetActivity target = null;
                // When ActivityId is not a number, TryParse leaves cellId at 0, so the cell gets a
                // synthetic id.
                if (int.TryParse(cell.ActivityId, out int cellId) && cellId > 0)
                    byId.TryGetValue(cellId, out target);

                if (target == null)
                {
                    target = new FetActivity
                    {
                        Id = cellId > 0 ? cellId : nextSyntheticId++,
                        Teacher = cell.Teacher ?? string.Empty,
                        Subject = cell.Subject ?? string.Empty,
                        Day = cell.DayName ?? string.Empty,
                        Hour = cell.HourName ?? string.Empty,
                        Room = cell.Room ?? string.Empty,
                        Active = true,
                        Duration = 1,
                    };
                    // The new activity is registered by id, so later cells of the same FET
                    // activity (other hours or other groups) merge into it instead of creating
                    // duplicates.
                    if (target.Id > 0 && !byId.ContainsKey(target.Id))
                        byId[target.Id] = target;
                    activities.Add(target);
                }
                else
                {
                    // Existing fields are only filled when blank. The first cell of a multi-hour
                    // activity sets its day and hour, and later cells do not move it.
                    if (string.IsNullOrWhiteSpace(target.Teacher)) target.Teacher = cell.Teacher ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(target.Subject)) target.Subject = cell.Subject ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(target.Day)) target.Day = cell.DayName ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(target.Hour)) target.Hour = cell.HourName ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(target.Room)) target.Room = cell.Room ?? string.Empty;
                }

                // Students is preferred over Name. Each distinct label, compared without regard to
                // case, is added once to the activity.
                var student = (!string.IsNullOrWhiteSpace(cell.Students) ? cell.Students : cell.Name)?.Trim();
                if (!string.IsNullOrEmpty(student) &&
                    !target.Students.Any(s => string.Equals(s, student, StringComparison.OrdinalIgnoreCase)))
                {
                    target.Students.Add(student);
                }
            }
        }

        /// <summary>
        /// Reads Activities_List entries. An activity is active unless its Active text is "false",
        /// and a missing or below-1 Duration becomes 1. Entries without a positive Id are dropped,
        /// so every returned activity can be matched by id.
        /// </summary>
        private static List<FetActivity> ReadActivities(XDocument doc)
        {
            var result = new List<FetActivity>();
            var list = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Activities_List", StringComparison.OrdinalIgnoreCase));
            if (list == null) return result;

            foreach (var el in list.Elements().Where(e => e.Name.LocalName.Equals("Activity", StringComparison.OrdinalIgnoreCase)))
            {
                string activeText = ChildText(el, "Active");
                var act = new FetActivity
                {
                    Teacher = ChildText(el, "Teacher"),
                    Subject = ChildText(el, "Subject"),
                    Day = ChildText(el, "Day"),
                    Hour = ChildText(el, "Hour"),
                    Room = ChildText(el, "Room"),
                    Active = string.IsNullOrWhiteSpace(activeText) || !activeText.Equals("false", StringComparison.OrdinalIgnoreCase),
                };

                if (int.TryParse(ChildText(el, "Id"), out int id)) act.Id = id;
                if (!int.TryParse(ChildText(el, "Duration"), out int dur) || dur < 1) dur = 1;
                act.Duration = dur;

                // Each Students child adds one label. Blank ones are skipped.
                foreach (var stu in el.Elements().Where(e => e.Name.LocalName.Equals("Students", StringComparison.OrdinalIgnoreCase)))
                {
                    string value = (stu.Value ?? "").Trim();
                    if (value.Length > 0) act.Students.Add(value);
                }

                if (act.Id > 0) result.Add(act);
            }

            return result;
        }

        private static void MergeActivitiesTimetable(string resultDir, string fetFile, List<FetActivity> activities)
        {
            if (activities == null || activities.Count == 0)
                return;

            var byId = activities
                .Where(a => a.Id > 0)
                .ToDictionary(a => a.Id, a => a);

            // Candidate files are tried in this order: the .fet's own activities file, a plain
            // activities.xml, then any *_activities.xml. Duplicates are removed from the list.
            var candidates = new List<string>();
            string baseName = Path.GetFileNameWithoutExtension(fetFile ?? "");
            if (!string.IsNullOrWhiteSpace(resultDir) && Directory.Exists(resultDir))
            {
                candidates.Add(Path.Combine(resultDir, baseName + "_activities.xml"));
                candidates.Add(Path.Combine(resultDir, "activities.xml"));
                try { candidates.AddRange(Directory.GetFiles(resultDir, "*_activities.xml")); }
                catch { }
            }

            foreach (var xml in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (xml == null || !File.Exists(xml))
                    continue;
                try
                {
                    var root = XDocument.Load(xml, LoadOptions.None);
                    foreach (var el in root.Descendants().Where(e => e.Name.LocalName.Equals("Activity", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (!int.TryParse(ChildText(el, "Id"), out int id) || id <= 0)
                            continue;
                        if (!byId.TryGetValue(id, out var act))
                            continue;

                        string day = ChildText(el, "Day");
                        string hour = ChildText(el, "Hour");
                        string room = ChildText(el, "Room");

                        // Only non-blank values overwrite, so an activity the generated file
                        // leaves unplaced keeps whatever the .fet held.
                        if (!string.IsNullOrWhiteSpace(day)) act.Day = day;
                        if (!string.IsNullOrWhiteSpace(hour)) act.Hour = hour;
                        if (!string.IsNullOrWhiteSpace(room)) act.Room = room;
                    }
                    // Only the first candidate that loads is applied. A file that fails to parse
                    // moves the search on to the next candidate.
                    return;
                }
                catch { }
            }
        }

        /// <summary>
        /// Builds cells from activities when there is no generated timetable. Each hour of an
        /// active, placed activity gets one cell per group target plus one teacher cell and one
        /// room cell. For example, a two-hour activity with two separate groups gives 2 × 4 = 8
        /// cells.
        /// </summary>
        private static List<TimetableCell> BuildCellsFromActivities(IList<FetActivity> activities, IList<string> fetHours)
        {
            var cells = new List<TimetableCell>();
            if (activities == null) return cells;

            foreach (var act in activities)
            {
                if (act == null || !act.Active) continue;
                if (string.IsNullOrWhiteSpace(act.Day) || string.IsNullOrWhiteSpace(act.Hour)) continue;

                var hours = ExpandHours(fetHours, act.Hour, act.Duration);
                // The first student label is used as Students on teacher and room cells, and as
                // the group when the activity lists no students.
                string displaySubjectGuess = act.Students.FirstOrDefault() ?? string.Empty;

                int subjectId;
                SubjectComponent comp;
                bool subjParsed = SubjectCatalog.TryParse(act.Subject, out subjectId, out comp);
                // Parsed subjects are stored under their catalog name with id and component.
                // Unparsed text is kept with id -1 and Course.
                string storedSubject = subjParsed ? SubjectCatalog.ComponentName(subjectId, comp) : act.Subject;

                var groupTargets = DistinctGroupTargets(act.Students, displaySubjectGuess);

                foreach (var hour in hours)
                {
                    foreach (var group in groupTargets)
                    {
                        cells.Add(MakeCell(TimetableKind.Group, group, act, hour, storedSubject,
                            subjParsed ? subjectId : -1, subjParsed ? comp : SubjectComponent.Course, group));
                    }

                    if (!string.IsNullOrWhiteSpace(act.Teacher))
                    {
                        cells.Add(MakeCell(TimetableKind.Teacher, act.Teacher.Trim(), act, hour, storedSubject,
                            subjParsed ? subjectId : -1, subjParsed ? comp : SubjectComponent.Course, displaySubjectGuess));
                    }

                    if (!string.IsNullOrWhiteSpace(act.Room))
                    {
                        cells.Add(MakeCell(TimetableKind.Room, act.Room.Trim(), act, hour, storedSubject,
                            subjParsed ? subjectId : -1, subjParsed ? comp : SubjectComponent.Course, displaySubjectGuess));
                    }
                }
            }

            return cells;
        }

        /// <summary>
        /// Collapses labels by parent group. For example, P with only the half أ gives "P" plus
        /// "أ". P with both halves, or with no half at all, gives plain "P". The half is appended
        /// without a separator.
        /// </summary>
        private static List<string> DistinctGroupTargets(IList<string> students, string fallback)
        {
            var raw = new List<string>();
            if (students != null)
            {
                foreach (var s in students)
                    if (!string.IsNullOrWhiteSpace(s)) raw.Add(s.Trim());
            }
            if (raw.Count == 0 && !string.IsNullOrWhiteSpace(fallback))
                raw.Add(fallback.Trim());

            var byParent = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in raw)
            {
                string parent;
                string half;
                if (!FetHalfParser.TrySplit(name, out parent, out half))
                {
                    parent = TimetableService.ParentGroupName(name);
                    half = TimetableService.HalfLabel(name);
                }
                // A label whose parent comes back blank is treated as its own parent.
                if (string.IsNullOrWhiteSpace(parent)) parent = name;

                if (!byParent.TryGetValue(parent, out var set))
                {
                    set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    byParent[parent] = set;
                }
                if (!string.IsNullOrEmpty(half)) set.Add(half);
            }

            var result = new List<string>();
            foreach (var kv in byParent)
            {
                if (kv.Value.Count != 1)
                {
                    result.Add(kv.Key);
                    continue;
                }

                var h = kv.Value.First();
                result.Add(kv.Key + h);
            }

            return result;
        }

        /// <summary>إن وُجد النصفان «أ» و«ب» لفوج في الجدول: نبقي النصف «أ» فقط.</summary>
        private static void KeepSingleGroupHalf(IList<TimetableCell> cells)
        {
            if (cells == null || cells.Count == 0) return;

            // First pass collects every parent that has an أ group cell. The second pass removes
            // that parent's ب group cells, working from the end so that removing an entry does not
            // shift the indices still to be visited.
            var fullClassParents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in cells)
            {
                if (c == null || c.Kind != TimetableKind.Group) continue;
                string name = !string.IsNullOrWhiteSpace(c.Name) ? c.Name : c.Students;
                if (TimetableService.HalfLabel(name) != "أ") continue;
                var parent = TimetableService.ParentGroupName(name);
                if (!string.IsNullOrWhiteSpace(parent))
                    fullClassParents.Add(parent);
            }

            for (int i = cells.Count - 1; i >= 0; i--)
            {
                var c = cells[i];
                if (c == null || c.Kind != TimetableKind.Group) continue;
                string name = !string.IsNullOrWhiteSpace(c.Name) ? c.Name : c.Students;
                if (TimetableService.HalfLabel(name) != "ب") continue; // «ب» فقط: «÷» تقسيم من فيت، لا تُحذف
                string parent = TimetableService.ParentGroupName(name);
                if (!string.IsNullOrWhiteSpace(parent) && fullClassParents.Contains(parent))
                    cells.RemoveAt(i);
            }
        }

        /// <summary>
        /// The day, teacher, room and activity id come from the activity. Hour, name and students
        /// are passed in because they differ per expanded hour and per target.
        /// </summary>
        private static TimetableCell MakeCell(TimetableKind kind, string name, FetActivity act, string hour, string subject,
            int subjectId, SubjectComponent comp, string students)
        {
            return new TimetableCell
            {
                Kind = kind,
                Name = name,
                DayName = act.Day,
                HourName = hour,
                Subject = subject,
                Teacher = act.Teacher,
                Room = act.Room,
                Students = students,
                ActivityId = act.Id > 0 ? act.Id.ToString() : string.Empty,
                SubjectId = subjectId,
                SubjectComponent = comp,
            };
        }

        /// <summary>
        /// A start hour found in fetHours expands to up to duration consecutive names and stops at
        /// the end of the list. For example, with hours H1 to H6, start H5 and duration 3 give H5
        /// and H6. A start not in the list is returned alone.
        /// </summary>
        private static List<string> ExpandHours(IList<string> fetHours, string start, int duration)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(start)) return list;
            if (duration < 1) duration = 1;

            int startIndex = -1;
            if (fetHours != null)
            {
                for (int i = 0; i < fetHours.Count; i++)
                {
                    if (string.Equals(fetHours[i], start, StringComparison.OrdinalIgnoreCase))
                    {
                        startIndex = i;
                        break;
                    }
                }
            }

            if (startIndex < 0)
            {
                list.Add(start.Trim());
                return list;
            }

            for (int d = 0; d < duration && startIndex + d < fetHours.Count; d++)
                list.Add(fetHours[startIndex + d]);

            if (list.Count == 0) list.Add(start.Trim());
            return list;
        }

        /// <summary>
        /// Finds the first child whose local name matches without regard to case. Returns its
        /// trimmed text, or an empty string when the parent or child is missing, and never null.
        /// </summary>
        private static string ChildText(XElement parent, string name)
        {
            if (parent == null) return string.Empty;
            var el = parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return el != null ? (el.Value ?? string.Empty).Trim() : string.Empty;
        }

        /// <summary>
        /// Same lookup as ChildText. It is used here for the Institution_Name element directly
        /// under the root.
        /// </summary>
        private static string ElementText(XElement parent, string name)
        {
            if (parent == null) return string.Empty;
            var el = parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
            return el != null ? (el.Value ?? string.Empty).Trim() : string.Empty;
        }
    }
}

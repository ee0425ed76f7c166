/*
 * Works out which activities of a FET file are still missing from the timetable being edited, and
 * lets the user put them back into that timetable. Build reads the FET activities and collects the
 * ids already placed from three sources: the result XML, ActivityId values on cells, and cells
 * matched by subject, teacher and group. It also collects ids that conflict text files list as
 * unallocated, then returns an UnplacedReport with sorted activities, grouped rows and hour
 * totals. ForGroup turns that report into one group's completion figures. PlaceableAt, CanPlace,
 * ExpandPairedForInsert and InsertMany then test a day and hour and write Group, Teacher and Room
 * cells into the caller's list. The only shared state is the parse cache of ParseFetActivities,
 * guarded by ParseCacheLock and handed out as copies.
 */
using Zensalix.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
namespace Zensalix.Services
{
    /// <summary>
    /// Static and stateless apart from the parse cache below; every other method works only on the
    /// arguments it is given and on data loaded from the other services.
    /// </summary>
    public static class UnplacedLessonService
    {
        /// <summary>كاش تحليل ملف FET — يعرض «التالي» فوراً إن لم يتغيّر الملف (قراءة القرص + Regex على أنشطة كثيرة).</summary>
        private static readonly object ParseCacheLock = new object();
        /// <summary>
        /// Holds the FileStamp value (path, write time and length) that _parseCache was built from;
        /// a hit needs both this key to match and _parseCache to be non-null.
        /// </summary>
        private static string _parseCacheKey = string.Empty;
        /// <summary>
        /// Never returned directly: callers always get a CloneActivities copy, because Build and
        /// ApplyDisplayGroups change IsSubgroupOnly and DisplayGroup on the objects they receive.
        /// </summary>
        private static List<UnplacedActivity> _parseCache;

        /// <summary>
        /// Cells and live may be null. live is used only as a fallback for the totals when the file
        /// and cells give no answer.
        /// </summary>
        public static UnplacedReport Build(string fetFile, string resultDirectory, IList<TimetableCell> cells,
            FetLiveProgress live = null)
        {
            // Parses only active activities with a positive Id; the list is empty if the file is
            // missing or cannot be read.
            var all = ParseFetActivities(fetFile);
            var placed = new HashSet<int>();
            // Result XML ids are added first and on their own, so the count taken just after this
            // reflects the XML alone and not the cells.
            AddPlacedFromXml(resultDirectory, fetFile, placed);
            // Must be read before AddPlacedFromCells adds to the set; afterwards the count could
            // no longer tell whether the XML contributed anything.
            var usedXmlAsPrimary = placed.Count > 0;
            AddPlacedFromCells(cells, placed);
            // Runs last so that it only tests activities not already placed by id. It looks at
            // Group cells that carry no ActivityId.
            MarkPlacedByTimetableMatch(all, cells, placed);

            var unallocated = new HashSet<int>();
            // Collects a separate set from the soft and hard conflict text files. It is used when
            // no placement data exists and to add unallocated activities to the list.
            AddUnallocatedFromConflicts(resultDirectory, fetFile, unallocated);

            var report = new UnplacedReport
            {
                TotalActivities = all.Count > 0
                    ? all.Count
                    : (live != null ? live.TotalActivities : 0),
                PlacedActivities = all.Count(a => placed.Contains(a.Id))
            };
            // If no activity matched, the better of the live current and highest placed counts is
            // used instead.
            if (report.PlacedActivities == 0 && live != null)
            {
                report.PlacedActivities = Math.Max(live.CurrentPlaced, live.HighestPlaced);
            }

            List<UnplacedActivity> unplaced;
            // In the usual case every FET activity not in placed is missing. The second branch is
            // reached, for example, when all holds activities but the XML gave no ids and cells is
            // null or empty. Then placed is empty, and only the ids named in the conflict files
            // are reported.
            if (usedXmlAsPrimary || (placed.Count > 0 && placed.Count < all.Count) ||
                (cells != null && cells.Count > 0 && all.Count > 0))
            {
                // المقارنة: الموجود في الطاولة مقابل المطلوب في ملف FET.
                unplaced = all.Where(a => !placed.Contains(a.Id)).ToList();
            }
            else if (unallocated.Count > 0)
            {
                // Only activities that are both listed as unallocated and not placed are reported.
                unplaced = all.Where(a => unallocated.Contains(a.Id) && !placed.Contains(a.Id)).ToList();
            }
            else
            {
                // Neither placement data nor conflict ids are available, so nothing is reported as
                // missing.
                unplaced = new List<UnplacedActivity>();
            }
            // Adds each activity that is listed as unallocated, not placed and not yet in the
            // list. The existing set keeps Ids unique, so nothing appears twice.
            if (unallocated.Count > 0 && all.Count > 0)
            {
                var existing = new HashSet<int>(unplaced.Select(a => a.Id));
                foreach (var a in all)
                {
                    if (a == null) continue;
                    if (existing.Contains(a.Id)) continue;
                    if (placed.Contains(a.Id)) continue;
                    if (!unallocated.Contains(a.Id)) continue;
                    unplaced.Add(a);
                    existing.Add(a.Id);
                }
            }

            // Must run before sorting and GroupRows, because both read the IsSubgroupOnly and
            // DisplayGroup values it sets.
            ApplyDisplayGroups(all, placed, unplaced);

            // Sorted by parent group, then by subject, using the current culture's ordering.
            report.Activities = unplaced.OrderBy(a => a.ParentGroup, StringComparer.CurrentCulture)
                                        .ThenBy(a => a.Subject, StringComparer.CurrentCulture)
                                        .ToList();
            report.Rows = GroupRows(unplaced);
            report.MissingActivities = unplaced.Count;
            // Counts hours rather than activities: two complementary half-group activities of the
            // same subject count once. So MissingHours can be lower than MissingActivities.
            report.MissingHours = CountLessonHours(unplaced);
            // Kept equal to MissingActivities.
            report.MissingCount = report.MissingActivities;
            // Example: live total 120, current 110, highest 115 gives displayPlaced 115 and
            // liveMissing 5. These 5 replace the counts only when the report found no missing
            // activity at all, and MissingHours is raised to at least 5.
            if (live != null && live.TotalActivities > 0)
            {
                int displayPlaced = Math.Max(live.CurrentPlaced, live.HighestPlaced);
                int liveMissing = Math.Max(0, live.TotalActivities - displayPlaced);
                if (report.MissingActivities == 0 && liveMissing > 0
                    && (report.Activities == null || report.Activities.Count == 0))
                {
                    report.MissingActivities = liveMissing;
                    report.MissingCount = liveMissing;
                    if (report.MissingHours < liveMissing)
                        report.MissingHours = liveMissing;
                }
            }
            // Derives the placed count from total minus missing when nothing else gave one,
            // clamped at 0.
            if (report.PlacedActivities == 0 && report.TotalActivities > 0)
                report.PlacedActivities = Math.Max(0, report.TotalActivities - report.MissingActivities);
            // Fills the weekly curriculum total for every configured group code, keyed
            // case-insensitively. ForGroup prefers these values when they are positive.
            var curricLevels = CurriculumService.Load();
            foreach (var g in SchoolDataService.BuildGroups(SchoolDataService.LoadGroupCounts()))
            {
                if (string.IsNullOrWhiteSpace(g.Code)) continue;
                report.TotalHoursByGroup[g.Code] = CurriculumService.LevelWeeklyTotal(curricLevels, g.LevelIndex);
            }
            return report;
        }
        /// <summary>
        /// Counts distinct day|hour pairs among cells whose parent group equals that of groupCode
        /// and that have a day, hour and subject. Two half-group cells, such as 12م5أ and 12م5ب in
        /// the same slot, therefore count as one slot. Cell Kind is not checked; only the parent of
        /// Name has to match.
        /// </summary>
        public static int CountPlacedWeeklySlots(IList<TimetableCell> cells, string groupCode)
        {
            string parent = TimetableService.ParentGroupName(groupCode ?? string.Empty);
            // A null or empty cell list, or a code with no parent group, gives 0.
            if (cells == null || cells.Count == 0 || string.IsNullOrWhiteSpace(parent)) return 0;
            return cells.Where(c => c != null && string.Equals(TimetableService.ParentGroupName(c.Name), parent, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(c.DayName) && !string.IsNullOrWhiteSpace(c.HourName) && !string.IsNullOrWhiteSpace(c.Subject))
                .Select(c => (c.DayName ?? string.Empty).Trim() + "|" + (c.HourName ?? string.Empty).Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }
        /// <summary>0..3 مطابق لـ SchoolGroup.LevelIndex، وليس نفس الرقم الظاهر في الواجهة (1-4)،
        /// حتى لا يقرأ الكود مجموع حصص مستوى خاطئ (مثلاً السنة 3 على مستوى الرابعة).</summary>
        private static int ResolveGroupLevelIndex(string parentGroupCode)
        {
            // Returns -1 for an empty code, and also below when no configured group has this code,
            // ignoring case.
            if (string.IsNullOrWhiteSpace(parentGroupCode)) return -1;
            var groups = SchoolDataService.BuildGroups(SchoolDataService.LoadGroupCounts());
            var g = groups.FirstOrDefault(x => string.Equals(x.Code, parentGroupCode, StringComparison.OrdinalIgnoreCase));
            return g != null ? g.LevelIndex : -1;
        }
        /// <summary>
        /// Returns an info with only GroupCode set when report is null or the code has no parent
        /// group.
        /// </summary>
        public static GroupCompletionInfo ForGroup(UnplacedReport report, string groupCode, IList<TimetableCell> cells = null)
        {
            string parentCode = TimetableService.ParentGroupName(groupCode ?? string.Empty);
            var info = new GroupCompletionInfo { GroupCode = parentCode };
            if (report == null || string.IsNullOrWhiteSpace(parentCode)) return info;
            // Missing activities are those of the report whose ParentGroup equals the parent code,
            // so both half-group and whole-group lessons of that group are included.
            info.Missing = (report.Activities ?? new List<UnplacedActivity>())
                .Where(a => string.Equals(a.ParentGroup, parentCode, StringComparison.OrdinalIgnoreCase)).ToList();
            int missingHours = CountLessonHours(info.Missing);
            int levelIdx = ResolveGroupLevelIndex(parentCode);
            // The weekly total comes from the curriculum of the group's level. A positive value in
            // report.TotalHoursByGroup then takes precedence.
            int curriculumTotal = levelIdx >= 0
                ? CurriculumService.LevelWeeklyTotal(CurriculumService.Load(), levelIdx)
                : 0;
            if (report.TotalHoursByGroup != null
                && report.TotalHoursByGroup.TryGetValue(parentCode, out int reported)
                && reported > 0)
                curriculumTotal = reported;
            // Placed hours are counted only when cells are given; otherwise they are 0.
            int placedWeekly = cells != null && cells.Count > 0 ? CountPlacedWeeklySlots(cells, parentCode) : 0;
            // Without a curriculum total, TotalHours falls back to placed plus missing hours.
            info.TotalHours = curriculumTotal > 0 ? curriculumTotal : Math.Max(placedWeekly + missingHours, missingHours);
            info.PlacedHours = placedWeekly;
            // Missing activities are taken as the answer whenever there are any. Example: 3
            // missing hours gives MissingHours 3 even if the curriculum total minus placed slots
            // is larger.
            if (missingHours > 0)
            {
                info.MissingHours = missingHours;
                return info;
            }
            // With no missing activities, the gap is curriculum minus placed slots. Example:
            // curriculum 30, placed 26 gives 4; placed at or above the total gives 0.
            if (curriculumTotal > 0 && placedWeekly < curriculumTotal)
                info.MissingHours = curriculumTotal - placedWeekly;
            else
                info.MissingHours = 0;
            return info;
        }
        /// <summary>نفس مدّد صفّ الحقيبة: زوج متكامل (فوج1 / فوج2) = حصتا الطاولة — لا يُحسب مرّتين.</summary>
        public static int CountLessonHours(IEnumerable<UnplacedActivity> activities)
        {
            // Null input, or input holding only null entries, counts 0 hours.
            if (activities == null) return 0;
            var list = activities.Where(a => a != null).ToList();
            if (list.Count == 0) return 0;
            // Holds the Ids already counted, so the second member of a pair found earlier is
            // skipped when the loop reaches it.
            var counted = new HashSet<int>();
            int total = 0;
            foreach (var act in list)
            {
                if (counted.Contains(act.Id)) continue;
                List<string> halves = (act.Students ?? new List<string>())
                    .Select(TimetableService.HalfLabel).Where(h => h.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // An activity that covers at least two halves, or a whole-group activity whose
                // students have no half label, counts its own duration (at least 1) and needs no
                // partner.
                if (halves.Count >= 2
                    || (!act.IsSubgroupOnly
                        && (act.Students == null || act.Students.Count == 0
                            || act.Students.All(s => string.IsNullOrEmpty(TimetableService.HalfLabel(s))))))
                {
                    counted.Add(act.Id);
                    total += Math.Max(1, act.Duration);
                    continue;
                }
                // For a half-group activity, looks for a not-yet-counted activity with the same
                // parent group, subject and duration whose half differs. Example: physics for
                // 12م5أ and for 12م5ب, each 1 hour, add 1 hour in total, not 2.
                var other = list.FirstOrDefault(o => o.Id != act.Id && !counted.Contains(o.Id)
                    && string.Equals(o.ParentGroup, act.ParentGroup, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(o.Subject, act.Subject, StringComparison.OrdinalIgnoreCase)
                    && Math.Max(1, o.Duration) == Math.Max(1, act.Duration)
                    && AreComplementaryHalves(act, o));
                counted.Add(act.Id);
                // Both branches add the same duration; the only difference is that a found partner
                // is marked counted so it is not added again.
                if (other != null) { counted.Add(other.Id); total += Math.Max(1, act.Duration); }
                else total += Math.Max(1, act.Duration);
            }
            return total;
        }
        /// <summary>
        /// Decides whether two activities are the two halves of one lesson.
        /// </summary>
        private static bool AreComplementaryHalves(UnplacedActivity a, UnplacedActivity b)
        {
            var ha = (a.Students ?? new List<string>()).Select(TimetableService.HalfLabel)
                .Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var hb = (b.Students ?? new List<string>()).Select(TimetableService.HalfLabel)
                .Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With no half labels on either side, they pair only if neither is marked
            // subgroup-only.
            if (ha.Count == 0 && hb.Count == 0)
                return !a.IsSubgroupOnly && !b.IsSubgroupOnly;
            // Each side must carry exactly one distinct half label, and the two labels must
            // differ, ignoring case.
            if (ha.Count != 1 || hb.Count != 1)
                return false;
            return !string.Equals(ha[0], hb[0], StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// An empty parentGroup means activities of every group are tested. Refusal reasons from
        /// CanPlace are dropped, and a missing day or hour gives an empty list.
        /// </summary>
        public static List<UnplacedActivity> PlaceableAt(IList<TimetableCell> cells, IList<UnplacedActivity> missing,
            string parentGroup, string day, string hour)
        {
            var list = new List<UnplacedActivity>();
            if (missing == null || string.IsNullOrWhiteSpace(day) || string.IsNullOrWhiteSpace(hour)) return list;
            foreach (var a in missing)
            {
                if (!string.IsNullOrWhiteSpace(parentGroup)
                    && !string.Equals(a.ParentGroup, parentGroup, StringComparison.OrdinalIgnoreCase)) continue;
                string reason;
                if (CanPlace(cells, a, day, hour, out reason)) list.Add(a);
            }
            return list;
        }

        /// <summary>
        /// Refuses when the activity is null or when too few consecutive active hours follow the
        /// start hour. Example: a 2-hour lesson starting at the last active hour gets only one hour
        /// and is refused.
        /// </summary>
        public static bool CanPlace(IList<TimetableCell> cells, UnplacedActivity act, string day, string hour, out string reason)
        {
            reason = string.Empty;
            if (act == null) { reason = "حصة غير صالحة."; return false; }
            var needHours = NeededHours(hour, Math.Max(1, act.Duration));
            if (needHours.Count < Math.Max(1, act.Duration)) { reason = "لا توجد ساعات متتالية كافية."; return false; }
            // A Group cell built from DisplayGroup, teacher and subject. It is what the teacher
            // and group free-checks are run against.
            var seed = MakeSeed(act);
            // For each needed hour, checks in turn that the teacher is free in the cells, the
            // group is free, and no teacher not-available constraint covers that slot. The first
            // failure sets the reason and stops.
            foreach (var h in needHours)
            {
                if (!TimetableEditService.IsTeacherFree(cells, day, h, seed, null))
                { reason = $"الأستاذ غير متاح في {day} / {h}."; return false; }
                if (!TimetableEditService.IsGroupFree(cells, day, h, seed, null))
                { reason = $"الفوج مشغول في {day} / {h}."; return false; }
                if (IsTeacherNotAvailable(act.Teacher, day, h))
                { reason = "الأستاذ غير متوفر في هذا الوقت حسب القيود."; return false; }
            }
            // Rooms are checked only after every hour has passed the teacher and group checks.
            // Each hour may get a different room.
            foreach (var h in needHours)
            {
                if (PickRoom(cells, act, day, h) == null)
                {
                    reason = $"لا توجد قاعة شاغرة في {day} / {h}.";
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Inserts a single activity as a batch of one; returns null on success or the refusal
        /// reason.
        /// </summary>
        public static string Insert(List<TimetableCell> cells, UnplacedActivity act, string day, string hour)
        {
            return InsertMany(cells, new[] { act }, day, hour);
        }

        /// <summary>يدرج أنشطة متعددة دفعة واحدة إما كلها أو لا شيء.</summary>
        public static string InsertMany(List<TimetableCell> cells, IList<UnplacedActivity> acts, string day, string hour)
        {
            // Every activity is checked before any cell is added, so a rejection from CanPlace
            // leaves cells unchanged; a room taken by an earlier activity of the batch removes the
            // cells already added. A null return means success; any string is the reason for
            // refusal.
            if (acts == null || acts.Count == 0) return "حصة غير صالحة.";
            // Every activity is tested against the cells as they stand before this batch. The
            // first refusal is returned as is.
            foreach (var act in acts)
            {
                string reason;
                if (!CanPlace(cells, act, day, hour, out reason)) return reason;
            }
            // Marks where this batch's cells begin, so a failure can remove exactly what this call
            // added.
            int firstAdded = cells.Count;
            foreach (var act in acts)
            {
                var hours = NeededHours(hour, Math.Max(1, act.Duration));
                // 0 when the teacher name is not found among the loaded teachers.
                int teacherId = FindTeacherId(act.Teacher);
                int mappedSubjectId;
                SubjectComponent mappedComp;
                // Without a catalog match, the cells get SubjectId -1 and SubjectComponent.None.
                bool hasSubjMap = SubjectCatalog.TryParse(act.Subject, out mappedSubjectId, out mappedComp);
                // Without student sets, one Group cell is written under DisplayGroup.
                var studentParents = act.Students != null && act.Students.Count > 0
                    ? act.Students : new List<string> { act.DisplayGroup };
                foreach (var h in hours)
                {
                    // The room is chosen again for each hour.
                    var hourRoom = PickRoom(cells, act, day, h);
                    // A room that was free during the check may already have been taken by an
                    // earlier activity of the same batch. All cells of the batch are then removed,
                    // and the call refuses.
                    if (hourRoom == null) { cells.RemoveRange(firstAdded, cells.Count - firstAdded); return "لا توجد قاعة شاغرة."; }
                    // Each hour writes one Group cell per student set, then one Teacher cell and
                    // one Room cell. All of them share ActivityId, so RemoveByActivityIds removes
                    // them together. Example: 2 student sets over 2 hours write (2+1+1)×2 = 8
                    // cells.
                    foreach (var student in studentParents)
                        cells.Add(new TimetableCell { Kind = TimetableKind.Group, Name = student, Students = student,
                            DayName = day, HourName = h, Subject = act.Subject, Teacher = act.Teacher,
                            Room = hourRoom.Name, ActivityId = act.Id.ToString(CultureInfo.InvariantCulture),
                            TeacherId = teacherId, RoomId = hourRoom.Id,
                            SubjectId = hasSubjMap ? mappedSubjectId : -1,
                            SubjectComponent = hasSubjMap ? mappedComp : SubjectComponent.None });
                    cells.Add(new TimetableCell { Kind = TimetableKind.Teacher, Name = act.Teacher, Teacher = act.Teacher,
                        Students = act.DisplayGroup, DayName = day, HourName = h, Subject = act.Subject,
                        Room = hourRoom.Name, ActivityId = act.Id.ToString(CultureInfo.InvariantCulture),
                        TeacherId = teacherId, RoomId = hourRoom.Id,
                        SubjectId = hasSubjMap ? mappedSubjectId : -1,
                        SubjectComponent = hasSubjMap ? mappedComp : SubjectComponent.None });
                    cells.Add(new TimetableCell { Kind = TimetableKind.Room, Name = hourRoom.Name, Room = hourRoom.Name,
                        Teacher = act.Teacher, Students = act.DisplayGroup, DayName = day, HourName = h,
                        Subject = act.Subject, ActivityId = act.Id.ToString(CultureInfo.InvariantCulture),
                        TeacherId = teacherId, RoomId = hourRoom.Id, EntityRoomId = hourRoom.Id,
                        SubjectId = hasSubjMap ? mappedSubjectId : -1,
                        SubjectComponent = hasSubjMap ? mappedComp : SubjectComponent.None });
                }
            }
            // Null means every activity of the batch was inserted.
            return null;
        }

        /// <summary>
        /// Returns the chosen activity, plus its complementary half when one exists among missing,
        /// so both halves can be inserted in the same slot with InsertMany. A subgroup-only choice
        /// is returned alone.
        /// </summary>
        public static List<UnplacedActivity> ExpandPairedForInsert(UnplacedActivity chosen,
            IList<UnplacedActivity> missing)
        {
            var list = new List<UnplacedActivity>();
            if (chosen == null) return list;
            list.Add(chosen);
            if (chosen.IsSubgroupOnly || missing == null) return list;
            // Same pairing rule as CountLessonHours: same parent group, subject and duration, with
            // halves that differ.
            var other = missing.FirstOrDefault(o => o != null
                && o.Id != chosen.Id
                && string.Equals(o.ParentGroup, chosen.ParentGroup, StringComparison.OrdinalIgnoreCase)
                && string.Equals(o.Subject, chosen.Subject, StringComparison.OrdinalIgnoreCase)
                && Math.Max(1, o.Duration) == Math.Max(1, chosen.Duration)
                && AreComplementaryHalves(chosen, o));
            if (other != null) list.Add(other);
            return list;
        }

        /// <summary>
        /// Removes every cell, of any kind, whose trimmed ActivityId equals one of the ids in
        /// invariant form. Example: id 7 matches " 7" but not "007".
        /// </summary>
        public static void RemoveByActivityIds(List<TimetableCell> cells, IEnumerable<int> activityIds)
        {
            if (cells == null || activityIds == null) return;
            var ids = new HashSet<string>(activityIds.Select(id => id.ToString(CultureInfo.InvariantCulture)), StringComparer.OrdinalIgnoreCase);
            cells.RemoveAll(c => c != null && !string.IsNullOrWhiteSpace(c.ActivityId)
                                    && ids.Contains(c.ActivityId.Trim()));
        }

        /// <summary>
        /// Makes copies with a new Students list, so later changes to DisplayGroup, IsSubgroupOnly
        /// or the list do not reach the source. Null entries are dropped, and a null Students
        /// becomes an empty list.
        /// </summary>
        private static System.Collections.Generic.List<UnplacedActivity> CloneActivities(
            System.Collections.Generic.IList<UnplacedActivity> source)
        {
            var list = new System.Collections.Generic.List<UnplacedActivity>(source == null ? 0 : source.Count);
            if (source == null) return list;
            foreach (var a in source)
            {
                if (a == null) continue;
                list.Add(new UnplacedActivity
                {
                    Id = a.Id,
                    Teacher = a.Teacher,
                    Subject = a.Subject,
                    Students = a.Students != null
                        ? new System.Collections.Generic.List<string>(a.Students) : new System.Collections.Generic.List<string>(),
                    ParentGroup = a.ParentGroup,
                    DisplayGroup = a.DisplayGroup,
                    IsSubgroupOnly = a.IsSubgroupOnly,
                    Duration = a.Duration,
                });
            }
            return list;
        }

        /// <summary>
        /// Returns an empty list for a missing path or an unreadable file, and that result is not
        /// cached.
        /// </summary>
        public static List<UnplacedActivity> ParseFetActivities(string fetFile)
        {
            var list = new List<UnplacedActivity>();
            if (string.IsNullOrWhiteSpace(fetFile) || !File.Exists(fetFile)) return list;
            string fileStamp = FileStamp(fetFile);
            lock (ParseCacheLock)
            {
                // The cache is returned only when the file's path, write time and length are
                // unchanged.
                if (_parseCache != null && string.Equals(_parseCacheKey, fileStamp, StringComparison.Ordinal))
                    return CloneActivities(_parseCache);
            }
            string text;
            try { text = File.ReadAllText(fetFile, Encoding.UTF8); }
            catch { return list; }
            // Only the text between the first opening and first closing Activities_List tags is
            // searched; a missing or reversed pair gives an empty list.
            int start = text.IndexOf("<Activities_List>", StringComparison.OrdinalIgnoreCase);
            int end = text.IndexOf("</Activities_List>", StringComparison.OrdinalIgnoreCase);
            if (start < 0 || end <= start) return list;
            string block = text.Substring(start, end - start);
            // The lazy match takes each Activity element separately instead of spanning from the
            // first to the last.
            foreach (Match m in Regex.Matches(block, @"<Activity>([\s\S]*?)</Activity>", RegexOptions.IgnoreCase))
            {
                string body = m.Groups[1].Value;
                string active = TagValue(body, "Active");
                // An activity with no Active tag counts as active; only an explicit false,
                // ignoring case, skips it.
                if (!string.IsNullOrEmpty(active) && active.Equals("false", StringComparison.OrdinalIgnoreCase))
                    continue;
                int id;
                // A missing, non-numeric or non-positive Id drops the activity.
                if (!int.TryParse(TagValue(body, "Id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0)
                    continue;
                int duration;
                // A missing, non-numeric or zero duration becomes 1.
                if (!int.TryParse(TagValue(body, "Duration"), NumberStyles.Integer, CultureInfo.InvariantCulture, out duration)
                    || duration < 1)
                    duration = 1;
                // Every Students tag is kept in file order, so one activity can name several
                // student sets.
                var students = TagValues(body, "Students").Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
                string parent;
                // ParentGroup comes from the first student set only; with no students it is empty.
                // DisplayGroup starts equal to it until ApplyDisplayGroups runs.
                parent = students.Count > 0 ? TimetableService.ParentGroupName(students[0]) : string.Empty;
                list.Add(new UnplacedActivity
                {
                    Id = id,
                    Teacher = TagValue(body, "Teacher"),
                    Subject = TagValue(body, "Subject"),
                    Students = students,
                    ParentGroup = parent,
                    DisplayGroup = parent,
                    Duration = duration,
                });
            }
            // The cache is stored under a second lock section, separate from the lookup. The
            // caller gets a copy, not the stored list.
            lock (ParseCacheLock)
            {
                _parseCacheKey = fileStamp;
                _parseCache = list;
            }
            return CloneActivities(list);
        }
        /// <summary>
        /// Path, write ticks and length joined by "|". Changing either the time or the size
        /// invalidates the cache. If FileInfo throws, the path alone is used as the key.
        /// </summary>
        private static string FileStamp(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                return path + "|" + fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
            }
            catch { return path ?? string.Empty; }
        }
        /// <summary>
        /// Decides how each missing activity is shown. Students must be non-null, which
        /// ParseFetActivities guarantees.
        /// </summary>
        private static void ApplyDisplayGroups(List<UnplacedActivity> all, HashSet<int> placed, List<UnplacedActivity> unplaced)
        {
            foreach (var act in unplaced)
            {
                var halves = act.Students.Select(TimetableService.HalfLabel)
                    .Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Activities without a half label are always shown as the whole parent group.
                if (halves.Count == 0)
                {
                    act.IsSubgroupOnly = false;
                    act.DisplayGroup = act.ParentGroup;
                    continue;
                }

                // True when a placed activity of the same group, subject and teacher carries a
                // half label that this activity lacks, meaning the other half is already in the
                // timetable.
                bool sameHalfMateDone = all.Any(o => o.Id != act.Id && placed.Contains(o.Id)
                    && string.Equals(o.ParentGroup, act.ParentGroup, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(o.Subject, act.Subject, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(o.Teacher, act.Teacher, StringComparison.OrdinalIgnoreCase)
                    && o.Students.Select(TimetableService.HalfLabel).Any(h => h.Length > 0 && !halves.Contains(h)));
                // The same test against the other missing activities, meaning the other half is
                // missing too.
                bool sameHalfMateMissing = unplaced.Any(o => o.Id != act.Id
                    && string.Equals(o.ParentGroup, act.ParentGroup, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(o.Subject, act.Subject, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(o.Teacher, act.Teacher, StringComparison.OrdinalIgnoreCase)
                    && o.Students.Select(TimetableService.HalfLabel).Any(h => h.Length > 0 && !halves.Contains(h)));

                // Example: 12م5أ missing while 12م5ب is placed. The row is shown as the student
                // set for that half and marked subgroup-only.
                if (halves.Count == 1 && sameHalfMateDone && !sameHalfMateMissing)
                {
                    act.IsSubgroupOnly = true;
                    act.DisplayGroup = act.Students.FirstOrDefault(s =>
                        string.Equals(TimetableService.HalfLabel(s), halves[0], StringComparison.OrdinalIgnoreCase))
                        ?? (act.ParentGroup + halves[0]);
                }
                else if (halves.Count == 1 && !sameHalfMateDone && !sameHalfMateMissing)
                {
                    // A single half with no other half found, placed or missing, is shown under
                    // its first student set.
                    act.IsSubgroupOnly = true;
                    act.DisplayGroup = act.Students[0];
                }
                else
                {
                    // Several halves, or both halves missing, are shown as the parent group.
                    // CountLessonHours then pairs the two halves into one lesson.
                    act.IsSubgroupOnly = false;
                    act.DisplayGroup = act.ParentGroup;
                }
            }
        }

        private static List<UnplacedLessonRow> GroupRows(List<UnplacedActivity> unplaced)
        {
            return unplaced.GroupBy(a => a.ParentGroup + "\u0001" + a.Subject + "\u0001"
                                        + (a.IsSubgroupOnly ? a.DisplayGroup : "")
                                        + "\u0001" + (a.IsSubgroupOnly ? "1" : "0"),
                                        StringComparer.OrdinalIgnoreCase)
                           .Select(g =>
                           {
                               var a = g.First();
                               // Count and Hours both hold the paired hour count of the group, not
                               // the number of activities.
                               int hoursInGroup = CountLessonHours(g);
                               // Distinct teacher names are joined with " / ". When none is
                               // non-blank, the first activity's teacher is used.
                               var teachers = g.Select(x => x.Teacher).Where(t => !string.IsNullOrWhiteSpace(t))
                                   .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
                               return new UnplacedLessonRow
                               {
                                   Group = a.IsSubgroupOnly ? a.DisplayGroup : a.ParentGroup,
                                   Subject = a.Subject,
                                   Teacher = teachers.Count == 0 ? a.Teacher : string.Join(" / ", teachers),
                                   IsSubgroupOnly = a.IsSubgroupOnly,
                                   Count = hoursInGroup,
                                   Hours = hoursInGroup
                               };
                           }).OrderBy(r => r.Group, StringComparer.CurrentCulture)
                           .ThenBy(r => r.Subject, StringComparer.CurrentCulture).ToList();
        }
        /// <summary>
        /// Looks for &lt;FET base name&gt;_activities.xml in the result directory; a null FET path
        /// uses "current" as the base name. If that file is absent, the most recently written
        /// *_activities.xml is used instead.
        /// </summary>
        private static void AddPlacedFromXml(string resultDirectory, string fetFile, HashSet<int> placed)
        {
            if (string.IsNullOrWhiteSpace(resultDirectory) || !Directory.Exists(resultDirectory)) return;
            string baseName = Path.GetFileNameWithoutExtension(fetFile ?? "current");
            var candidate = Path.Combine(resultDirectory, baseName + "_activities.xml");
            if (!File.Exists(candidate))
            {
                try
                {
                    candidate = Directory.GetFiles(resultDirectory, "*_activities.xml")
                                         .OrderByDescending(File.GetLastWriteTime).FirstOrDefault() ?? string.Empty;
                }
                catch { return; }
            }
            if (string.IsNullOrEmpty(candidate) || !File.Exists(candidate)) return;
            try
            {
                var doc = XDocument.Load(candidate);
                // Names are compared by local name ignoring case, so namespaces do not matter. An
                // Activity counts as placed only if it has a non-empty Day child and a positive
                // Id.
                foreach (var act in doc.Descendants().Where(e => e.Name.LocalName.Equals("Activity", StringComparison.OrdinalIgnoreCase)))
                {
                    var day = act.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Day", StringComparison.OrdinalIgnoreCase));
                    if (day == null || string.IsNullOrWhiteSpace(day.Value)) continue;
                    var idEl = act.Elements().FirstOrDefault(e => e.Name.LocalName.Equals("Id", StringComparison.OrdinalIgnoreCase));
                    if (idEl == null) continue;
                    int id;
                    if (int.TryParse((idEl.Value ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0)
                        placed.Add(id);
                }
            }
            catch { }
        }
        /// <summary>
        /// Any cell kind with a positive numeric ActivityId marks that activity as placed.
        /// </summary>
        private static void AddPlacedFromCells(IList<TimetableCell> cells, HashSet<int> placed)
        {
            if (cells == null || placed == null) return;
            foreach (var c in cells)
            {
                int id;
                if (c != null && !string.IsNullOrWhiteSpace(c.ActivityId)
                    && int.TryParse(c.ActivityId.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)
                    && id > 0)
                    placed.Add(id);
            }
        }
        /// <summary>
        /// Handles cells that carry a subject but no ActivityId. An activity counts as placed if
        /// any such Group cell has the same subject, the same teacher when the activity names one,
        /// and the same parent group.
        /// </summary>
        private static void MarkPlacedByTimetableMatch(IList<UnplacedActivity> activities, IList<TimetableCell> cells, HashSet<int> placed)
        {
            if (activities == null || cells == null || placed == null) return;
            var studentCells = cells.Where(c => c != null && c.Kind == TimetableKind.Group
                && !string.IsNullOrWhiteSpace(c.Subject) && string.IsNullOrWhiteSpace(c.ActivityId)).ToList();
            if (studentCells.Count == 0) return;
            foreach (var act in activities)
            {
                if (act == null || placed.Contains(act.Id)) continue;
                // The parent groups come from all student sets, falling back to ParentGroup.
                // Without any, the activity cannot be matched.
                var parents = (act.Students ?? new List<string>()).Select(TimetableService.ParentGroupName)
                    .Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (parents.Count == 0 && !string.IsNullOrWhiteSpace(act.ParentGroup)) parents.Add(act.ParentGroup);
                if (parents.Count == 0) continue;
                var halves = (act.Students ?? new List<string>()).Select(TimetableService.HalfLabel)
                    .Where(h => h.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                bool found = studentCells.Any(c =>
                {
                    if (!string.Equals(c.Subject, act.Subject, StringComparison.OrdinalIgnoreCase)) return false;
                    if (!string.IsNullOrWhiteSpace(act.Teacher) && !string.Equals(c.Teacher, act.Teacher, StringComparison.OrdinalIgnoreCase)) return false;
                    // The cell's group is read from Name, or from Students when Name is blank.
                    string cellParent = TimetableService.ParentGroupName(!string.IsNullOrWhiteSpace(c.Name) ? c.Name : c.Students);
                    if (!parents.Any(p => string.Equals(p, cellParent, StringComparison.OrdinalIgnoreCase))) return false;
                    // For a single-half activity, a cell for the other half does not match.
                    // Example: activity 12م5أ against a cell 12م5ب is rejected, but a cell for
                    // plain 12م5 with no half label is accepted.
                    if (halves.Count == 1)
                    {
                        string cellHalf = TimetableService.HalfLabel(!string.IsNullOrWhiteSpace(c.Name) ? c.Name : c.Students);
                        if (cellHalf.Length > 0 && !string.Equals(cellHalf, halves[0], StringComparison.OrdinalIgnoreCase)) return false;
                    }
                    return true;
                });
                if (found) placed.Add(act.Id);
            }
        }
        /// <summary>
        /// Only the fields the teacher and group free-checks compare are filled in.
        /// </summary>
        private static TimetableCell MakeSeed(UnplacedActivity act)
        {
            return new TimetableCell { Kind = TimetableKind.Group, Name = act.DisplayGroup,
                Students = act.DisplayGroup, Teacher = act.Teacher, Subject = act.Subject };
        }
        /// <summary>
        /// Lists up to duration hours starting at startHour, taken from the active, named hours in
        /// schedule order. Inactive hours are skipped. Example: hours H1 to H6 with H3 inactive,
        /// start H2 and duration 2 give H2 and H4. Start H6 with duration 2 gives only H6, and an
        /// inactive or unknown start gives an empty list.
        /// </summary>
        private static List<string> NeededHours(string startHour, int duration)
        {
            var list = new List<string>();
            var sched = ScheduleService.Load();
            var allActive = new List<string>();
            for (int i = 0; i < sched.HourCount; i++)
            {
                var h = sched.Hours[i];
                if (h == null || !h.Active || string.IsNullOrWhiteSpace(h.Name)) continue;
                allActive.Add(h.Name.Trim());
            }
            int start = allActive.FindIndex(h => string.Equals(h, startHour, StringComparison.OrdinalIgnoreCase));
            if (start < 0) return list;
            for (int i = 0; i < duration && start + i < allActive.Count; i++)
                list.Add(allActive[start + i]);
            return list;
        }
        /// <summary>
        /// Picks among the rooms free at that day and hour, and returns null when none is free.
        /// </summary>
        private static Room PickRoom(IList<TimetableCell> cells, UnplacedActivity act, string day, string hour)
        {
            var avail = TimetableEditService.GetAvailableRooms(cells, day, hour, null, null);
            if (avail == null || avail.Count == 0) return null;
            int preferred = PreferredRoomType(act.Subject);
            var home = FindHomeRoom(act.ParentGroup);
            // The group's home room wins when it is free and the subject has no preferred type,
            // prefers type 0, or matches the home room's type.
            if (home != null && avail.Any(r => string.Equals(r.Name, home.Name, StringComparison.OrdinalIgnoreCase)))
            {
                // موسيقى/رياضة/فنية: أولوية نوع القاعة على قاعة الفوج المخصصة
                if (preferred < 0 || home.TypeIndex == preferred || preferred == 0)
                    return home;
            }
            // Otherwise the first free room of the preferred type is used, then the home room,
            // then the first free room. Example: a type 4 subject whose home room is type 0 takes
            // a free type 4 room when there is one.
            if (preferred >= 0)
            {
                var match = avail.FirstOrDefault(r => r.TypeIndex == preferred);
                if (match != null) return match;
            }
            if (home != null && avail.Any(r => string.Equals(r.Name, home.Name, StringComparison.OrdinalIgnoreCase)))
                return home;
            return avail[0];
        }
        /// <summary>
        /// Returns null when the code does not parse, no room is assigned to the group, or the
        /// assigned id is absent from the room list.
        /// </summary>
        private static Room FindHomeRoom(string parentGroup)
        {
            int levelIdx, groupNum;
            if (!TryParseGroupCode(parentGroup, out levelIdx, out groupNum)) return null;
            var assigns = FacilityService.LoadGroupRoomAssigns();
            int rid = FacilityService.GetGroupRoomId(assigns, levelIdx, groupNum);
            if (rid <= 0) return null;
            var rooms = FacilityService.LoadRooms() ?? new List<Room>();
            return rooms.FirstOrDefault(r => r != null && r.Id == rid);
        }

        /// <summary>0=أصلية، 1=إعلام، 2=تطبيقية، 3=فنية، 4=رياضية، -1=لا تفضيل</summary>
        private static int PreferredRoomType(string subject)
        {
            string s = subject ?? string.Empty;
            // The second word contains the first, so subjects containing the second word are
            // excluded from type 4 and fall through to the later tests.
            if (s.IndexOf("رياض", StringComparison.Ordinal) >= 0 && s.IndexOf("رياضيات", StringComparison.Ordinal) < 0) return 4;
            if (s.IndexOf("فنية", StringComparison.Ordinal) >= 0 || s.IndexOf("تشكيل", StringComparison.Ordinal) >= 0)
            {
                // For this subject, the first configured preference in the range 0 to 4 is used;
                // without one the result is 3.
                var extra = ExtraConstraintsService.Load();
                var prefs = extra != null ? extra.ArtPreferredRoomTypes : null;
                if (prefs != null)
                    foreach (int t in prefs)
                        if (t >= 0 && t < 5) return t;
                return 3;
            }
            if (s.IndexOf("إعلام", StringComparison.Ordinal) >= 0) return 1;
            if (s.IndexOf("تطبيقية", StringComparison.Ordinal) >= 0 || s.IndexOf("مخبر", StringComparison.Ordinal) >= 0) return 2;
            return -1;
        }
        /// <summary>
        /// True only when a teacher with that trimmed name (ignoring case) and a positive Id has a
        /// not-available slot with the same day and hour names. Unknown teachers are never blocked.
        /// </summary>
        private static bool IsTeacherNotAvailable(string teacherName, string day, string hour)
        {
            if (string.IsNullOrWhiteSpace(teacherName)) return false;
            var teachers = SchoolDataService.LoadTeachers() ?? new List<Teacher>();
            var teacher = teachers.FirstOrDefault(t => t != null
                && string.Equals(t.Name, teacherName.Trim(), StringComparison.OrdinalIgnoreCase));
            if (teacher == null || teacher.Id <= 0) return false;
            var slots = TimeConstraintsService.LoadTeacherNA();
            return slots.Any(s => s != null && s.TeacherId == teacher.Id
                && string.Equals(s.DayName, day, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.HourName, hour, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Same name match as IsTeacherNotAvailable; 0 when the name is blank or unknown.
        /// </summary>
        private static int FindTeacherId(string teacherName)
        {
            if (string.IsNullOrWhiteSpace(teacherName)) return 0;
            var list = SchoolDataService.LoadTeachers() ?? new List<Teacher>();
            var t = list.FirstOrDefault(x => x != null
                && string.Equals(x.Name, teacherName.Trim(), StringComparison.OrdinalIgnoreCase));
            return t != null ? t.Id : 0;
        }
        /// <summary>
        /// Splits the parent code at its first 'م'. Digits before it are the 1-based level, and
        /// digits after it are the group number. Example: 3م2 gives levelIndex 2 and groupNum 2,
        /// accepted only if levelIndex is below SchoolConstants.LevelCount.
        /// </summary>
        private static bool TryParseGroupCode(string code, out int levelIndex, out int groupNum)
        {
            levelIndex = -1; groupNum = -1;
            if (string.IsNullOrWhiteSpace(code)) return false;
            string s = TimetableService.ParentGroupName(code.Trim());
            int sep = s.IndexOf('م');
            // The separator must have text on both sides.
            if (sep <= 0 || sep >= s.Length - 1) return false;
            int level;
            if (!int.TryParse(s.Substring(0, sep), out level)) return false;
            if (!int.TryParse(s.Substring(sep + 1), out groupNum)) return false;
            levelIndex = level - 1;
            return levelIndex >= 0 && levelIndex < SchoolConstants.LevelCount && groupNum > 0;
        }
        /// <summary>
        /// Takes the first occurrence of the tag only, with its inner text trimmed. A tag
        /// containing nested markup does not match, and an absent tag returns an empty string.
        /// </summary>
        private static string TagValue(string body, string tag)
        {
            var m = Regex.Match(body, "<" + tag + @">\s*([^<]*)\s*</" + tag + ">", RegexOptions.IgnoreCase);
            if (!m.Success) return string.Empty;
            return m.Groups[1].Value.Trim();
        }
        /// <summary>
        /// Like TagValue but returns every occurrence, dropping empty values.
        /// </summary>
        private static List<string> TagValues(string body, string tag)
        {
            var lst = new List<string>();
            foreach (Match m in Regex.Matches(body, "<" + tag + @">\s*([^<]*)\s*</" + tag + ">", RegexOptions.IgnoreCase))
            {
                string v = m.Groups[1].Value.Trim();
                if (v.Length > 0) lst.Add(v);
            }
            return lst;
        }
        /// <summary>
        /// Reads the soft and hard conflict files named after the FET base name. It also reads
        /// every other *_soft_conflicts.txt and *_hard_conflicts.txt in the directory, so ids from
        /// all of them are merged.
        /// </summary>
        private static void AddUnallocatedFromConflicts(string resultDirectory, string fetFile, HashSet<int> ids)
        {
            if (ids == null || string.IsNullOrWhiteSpace(resultDirectory) || !Directory.Exists(resultDirectory)) return;
            string baseName = Path.GetFileNameWithoutExtension(fetFile ?? "current");
            var conflictFiles = new List<string>();
            foreach (var candidate in new[] {
                Path.Combine(resultDirectory, baseName + "_soft_conflicts.txt"),
                Path.Combine(resultDirectory, baseName + "_hard_conflicts.txt"),
            })
                if (File.Exists(candidate)) conflictFiles.Add(candidate);
            try
            {
                conflictFiles.AddRange(Directory.GetFiles(resultDirectory, "*_soft_conflicts.txt"));
                conflictFiles.AddRange(Directory.GetFiles(resultDirectory, "*_hard_conflicts.txt"));
            }
            catch { }
            // The same path can be found both by name and by the directory search, so duplicates
            // are removed before reading. Unreadable files are skipped.
            foreach (var path in conflictFiles.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string txt;
                try { txt = File.ReadAllText(path, Encoding.UTF8); } catch { continue; }
                // Catches an unallocated marker in either language followed on the same line,
                // within 120 characters, by id=N.
                foreach (Match m in Regex.Matches(txt,
                    @"(?:غير\s+مخصص|unallocated)[^\n\r]{0,120}?id\s*=\s*(\d+)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    int id;
                    if (int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0)
                        ids.Add(id);
                }
                // Catches the Arabic phrase followed, within 40 non-digit characters, by a number
                // of up to 6 digits. Non-positive values are ignored.
                foreach (Match m in Regex.Matches(txt,
                    @"نشاط\s+غير\s+مخصص[^\d]{0,40}(\d{1,6})",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                {
                    int id;
                    if (int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0)
                        ids.Add(id);
                }
            }
        }
    }
}

/*
 * Keeps teacher and room references consistent between the school data loaded through
 * SchoolDataService and FacilityService and the timetable and generation cell tables reached
 * through AccessDb. The guard methods count what depends on a teacher or on any timetable and
 * return or throw an Arabic message when a change must be refused. The delete and rename methods
 * then change the saved lists and the cell tables and finish with AccessDb.NotifyDataChanged. When
 * cells are loaded, BindAndClean and RefreshLinkedNames build name and id lookups once per call,
 * resolve missing ids with ResolveIds, and rewrite display names from current data with
 * ApplyDisplayNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services {
    /// <summary>
    /// سلامة مراجعية بين ملفات XML و قاعدة البيانات:
    ///  • اسم الأستاذ/القسم في جدول التوقيت مرتبط بـ TeacherId/EntityTeacherId.
    ///  • رفض حذف أستاذ عليه إسنادات أو جداول توقيت.
    ///  • تنظيف الخانات اليتيمة عند تحميل الجدول.
    /// </summary>
    public static class ReferentialIntegrity {

        /// <summary>كم إسناداً وكم خانةً في الجداول تخص هذا الأستاذ.</summary>
        public static void GetTeacherDeleteBlockers(int teacherId, string teacherName,
            IList<Assignment> assignments, out int assignmentCount, out int timetableCellCount) {
            // Both outputs are zeroed first so every early return, including a non-positive
            // teacherId, reports zero blockers.
            assignmentCount = 0;
            timetableCellCount = 0;
            if (teacherId <= 0) return;

            // A null list counts as zero assignments; TeacherHasTimetable relies on this to count
            // only cells.
            if (assignments != null)
                assignmentCount = assignments.Count(a => a.TeacherId == teacherId);

            // A cell can point to the teacher by id in TeacherId or EntityTeacherId, or only by
            // its text in Teacher or EntityName, so a non-empty trimmed name widens the count to
            // rows that carry just the name.
            string name = (teacherName ?? "").Trim();
            try {
                if (name.Length > 0) {
                    object v = AccessDb.Scalar(
                        "SELECT COUNT(*) FROM TimetableCells WHERE " +
                        "TeacherId=? OR EntityTeacherId=? OR Teacher=? OR EntityName=?",
                        AccessDb.P("@t1", teacherId), AccessDb.P("@t2", teacherId),
                        AccessDb.P("@n1", name), AccessDb.P("@n2", name));
                    // COUNT(*) is converted defensively so a null or DBNull result reads as zero.
                    timetableCellCount = v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
                } else {
                    object v = AccessDb.Scalar(
                        "SELECT COUNT(*) FROM TimetableCells WHERE " +
                        "TeacherId=? OR EntityTeacherId=?",
                        AccessDb.P("@t1", teacherId), AccessDb.P("@t2", teacherId));
                    timetableCellCount = v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
                }
            } catch {
                // If the id query throws, the count falls back to matching by name alone; with no
                // name there is nothing to match, so the count stays zero.
                if (name.Length == 0) return;
                try {
                    object v = AccessDb.Scalar(
                        "SELECT COUNT(*) FROM TimetableCells WHERE Teacher=? OR EntityName=?",
                        AccessDb.P("@n1", name), AccessDb.P("@n2", name));
                    // If the name-only query also fails, the cell count is taken as zero, so a
                    // failing table never blocks deletion by itself.
                    timetableCellCount = v == null || v == DBNull.Value ? 0 : Convert.ToInt32(v);
                } catch { timetableCellCount = 0; }
            }
        }

        /// <summary>
        /// Allows deletion only when both counts are zero; otherwise it builds a message naming
        /// each non-zero count.
        /// </summary>
        public static bool CanDeleteTeacher(int teacherId, string teacherName,
            IList<Assignment> assignments, out string reason) {
            int aCount, tCount;
            GetTeacherDeleteBlockers(teacherId, teacherName, assignments, out aCount, out tCount);
            if (aCount <= 0 && tCount <= 0) { reason = null; return true; }
            // For example, 2 assignments and 5 cells give two parts joined by " و ", while 2
            // assignments and 0 cells give only the assignment part.
            var parts = new List<string>();
            if (aCount > 0) parts.Add(aCount + " إسناد");
            if (tCount > 0) parts.Add(tCount + " خانة في جدول التوقيت");
            reason = "لا يمكن حذف الأستاذ لأنه مرتبط بـ: " + string.Join(" و ", parts)
                   + ".\nاحذف إسناده وجداوله أولاً ثم أعد المحاولة.";
            return false;
        }

        /// <summary>
        /// The counts are received in swapped positions: GetTeacherDeleteBlockers writes the cell
        /// count into its second out argument, so aCount here holds the number of timetable cells
        /// for this teacher. Passing null for assignments keeps the other count at zero.
        /// </summary>
        public static bool TeacherHasTimetable(int teacherId, string teacherName) {
            int aCount, tCount;
            GetTeacherDeleteBlockers(teacherId, teacherName, null, out tCount, out aCount);
            return aCount > 0;
        }

        /// <summary>
        /// Returns true when TimetableCells has at least one row. If that query throws, it asks
        /// TimetableService.Load for the cells instead, and it returns false when that also fails.
        /// </summary>
        public static bool HasAnyTimetable() {
            try {
                object v = AccessDb.Scalar("SELECT COUNT(*) FROM TimetableCells");
                return v != null && v != DBNull.Value && Convert.ToInt32(v) > 0;
            } catch {
                try { List<TimetableCell> c = TimetableService.Load(); return c != null && c.Count > 0; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Assignments are locked while any timetable exists, whichever teacher it belongs to.
        /// </summary>
        public static bool CanModifyAssignments(out string reason) {
            if (HasAnyTimetable()) {
                reason = "لا يمكن تغيير الإسناد لأن هناك جداول توقيت.\n"
                       + "احذف جداول التوقيت أولاً من صفحة جدول التوقيت ثم أعد المحاولة.";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Blocks only when both conditions hold: a non-empty assignment list and an existing
        /// timetable. For example, an empty list with a timetable, or assignments with no
        /// timetable, is allowed.
        /// </summary>
        public static bool CanApplyTeacherCounts(IList<Assignment> assignments, out string reason) {
            bool hasA = assignments != null && assignments.Count > 0;
            bool hasT = HasAnyTimetable();
            if (hasA && hasT) {
                reason = "لا يمكن حفظ عدد الأساتذة حسب المادة لأن الأساتذة لديهم إسنادات "
                       + "وجدول توقيت.\nاحذف الإسنادات والجداول أولاً ثم أعد المحاولة.";
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>حذف أستاذ واحد بعد التحقق في SQL (ليس فقط save_teachers).</summary>
        public static void DeleteTeacherCascade(int teacherId, string teacherName,
            List<Teacher> teachers, List<Assignment> assignments) {
            // The check runs before any change, so a refused deletion throws with the message from
            // CanDeleteTeacher and leaves the lists and tables untouched.
            string reason;
            if (!CanDeleteTeacher(teacherId, teacherName, assignments, out reason))
                throw new InvalidOperationException(reason);

            // The in-memory lists are edited in place and saved before the SQL deletes; null lists
            // are saved as empty lists.
            if (teachers != null)
                teachers.RemoveAll(t => t.Id == teacherId);
            if (assignments != null)
                assignments.RemoveAll(a => a.TeacherId == teacherId);
            SchoolDataService.SaveTeachers(teachers ?? new List<Teacher>());
            SchoolDataService.SaveAssignments(assignments ?? new List<Assignment>());

            // Availability and subject rows for the teacher are removed by id only. Failures here
            // are not caught, so the later cell deletes and the change notification do not run.
            AccessDb.Execute("DELETE FROM TeacherNotAvailable WHERE TeacherId=?",
                AccessDb.P("@t", teacherId));
            AccessDb.Execute("DELETE FROM TeacherSubjects WHERE TeacherId=?",
                AccessDb.P("@t", teacherId));
            // Cells are removed both by id and, when a name is given, by the stored name text, so
            // rows that never received an id are also cleared. Failures of the id-based deletes
            // and of the GenerationCells deletes are ignored.
            try {
                AccessDb.Execute("DELETE FROM TimetableCells WHERE TeacherId=? OR EntityTeacherId=?",
                    AccessDb.P("@t1", teacherId), AccessDb.P("@t2", teacherId));
            } catch { }

            string name = (teacherName ?? "").Trim();
            if (name.Length > 0) {
                AccessDb.Execute("DELETE FROM TimetableCells WHERE Teacher=? OR EntityName=?",
                    AccessDb.P("@n1", name), AccessDb.P("@n2", name));
                try {
                    AccessDb.Execute("DELETE FROM GenerationCells WHERE Teacher=? OR EntityName=?",
                        AccessDb.P("@n1", name), AccessDb.P("@n2", name));
                } catch { }
            }
            try {
                AccessDb.Execute("DELETE FROM GenerationCells WHERE TeacherId=? OR EntityTeacherId=?",
                    AccessDb.P("@t1", teacherId), AccessDb.P("@t2", teacherId));
            } catch { }
            // Raised last, after all saves and deletes, so listeners see the final state.
            AccessDb.NotifyDataChanged();
        }

        /// <summary>حذف كل الأساتذة (بعد التحقق من SQL).</summary>
        public static void DeleteAllTeachers(List<Teacher> teachers, List<Assignment> assignments) {
            // Only the timetable check applies here. Existing assignments do not block, because
            // they are cleared together with the teachers.
            if (HasAnyTimetable())
                throw new InvalidOperationException(
                    "لا يمكن حذف الأساتذة لأن هناك جداول توقيت.\n"
                  + "احذف جداول التوقيت أولاً من صفحة جدول التوقيت ثم أعد المحاولة.");
            if (teachers != null) teachers.Clear();
            if (assignments != null) assignments.Clear();
            SchoolDataService.SaveTeachers(teachers ?? new List<Teacher>());
            SchoolDataService.SaveAssignments(assignments ?? new List<Assignment>());
            // Availability and subject-link rows are wiped for all teachers; failures are ignored,
            // and the notification still fires.
            try { AccessDb.Execute("DELETE FROM TeacherNotAvailable"); } catch { }
            try { AccessDb.Execute("DELETE FROM TeacherSubjects"); } catch { }
            AccessDb.NotifyDataChanged();
        }

        /// <summary>
        /// يحدّث الخانات المرتبطة بالمعرف عند تغيير الاسم في teachers.xml،
        /// ويطابق أيضاً الاسم القديم في الصفوف التي لا تحمل معرفاً.
        /// </summary>
        public static void RenameTeacher(int teacherId, string oldName, string newName) {
            // Both names are trimmed before comparison, so a rename that only adds spaces is a
            // no-op. A non-positive id, an empty new name, or an ordinal-equal pair also returns
            // without touching the database.
            oldName = (oldName ?? "").Trim();
            newName = (newName ?? "").Trim();
            if (teacherId <= 0 || newName.Length == 0 || string.Equals(oldName, newName, StringComparison.Ordinal))
                return;

            // The id-based updates run first and cover rows linked by TeacherId or
            // EntityTeacherId; errors in each table's pair are swallowed.
            try {
                AccessDb.Execute(
                    "UPDATE TimetableCells SET Teacher=? WHERE TeacherId=?",
                    AccessDb.P("@n", newName), AccessDb.P("@t", teacherId));
                AccessDb.Execute(
                    "UPDATE TimetableCells SET EntityName=? WHERE EntityTeacherId=?",
                    AccessDb.P("@n", newName), AccessDb.P("@t", teacherId));
            } catch { }

            try {
                AccessDb.Execute(
                    "UPDATE GenerationCells SET Teacher=? WHERE TeacherId=?",
                    AccessDb.P("@n", newName), AccessDb.P("@t", teacherId));
                AccessDb.Execute(
                    "UPDATE GenerationCells SET EntityName=? WHERE EntityTeacherId=?",
                    AccessDb.P("@n", newName), AccessDb.P("@t", teacherId));
            } catch { }

            // صفوف قديمة بدون معرف فقط بالاسم نفسه
            if (oldName.Length > 0) {
                // Rows are matched on the old text. The EntityName update is limited to
                // teacher-kind rows, so a room or other entity with the same name keeps it.
                AccessDb.Execute(
                    "UPDATE TimetableCells SET Teacher=? WHERE Teacher=?",
                    AccessDb.P("@n", newName), AccessDb.P("@o", oldName));
                AccessDb.Execute(
                    "UPDATE TimetableCells SET EntityName=? WHERE Kind=? AND EntityName=?",
                    AccessDb.P("@n", newName), AccessDb.P("@k", (int)TimetableKind.Teacher), AccessDb.P("@o", oldName));
                try {
                    AccessDb.Execute(
                        "UPDATE GenerationCells SET Teacher=? WHERE Teacher=?",
                        AccessDb.P("@n", newName), AccessDb.P("@o", oldName));
                    AccessDb.Execute(
                        "UPDATE GenerationCells SET EntityName=? WHERE Kind=? AND EntityName=?",
                        AccessDb.P("@n", newName), AccessDb.P("@k", (int)TimetableKind.Teacher), AccessDb.P("@o", oldName));
                } catch { }
            }

            AccessDb.NotifyDataChanged();
        }

        /// <summary>
        /// Updates the given cells in place and removes nothing, unlike BindAndClean, which works
        /// on copies and drops orphans.
        /// </summary>
        public static void RefreshLinkedNames(IList<TimetableCell> cells) {
            if (cells == null || cells.Count == 0) return;

            List<Teacher> teachers = SchoolDataService.LoadTeachers();
            List<Room> rooms = FacilityService.LoadRooms();
            // Name keys are trimmed and compared ignoring case. If several teachers share a name,
            // the first one's Id is used. Blank names are excluded, so they never resolve.
            Dictionary<string, int> tByN = teachers.Where(t => !string.IsNullOrWhiteSpace(t.Name))
                .GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // ToDictionary throws on a repeated Id, so teachers and rooms must have unique ids for
            // this method to run.
            Dictionary<int, string> tById = teachers.ToDictionary(t => t.Id, t => t.Name ?? "");
            Dictionary<string, int> rByN = rooms.Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .GroupBy(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            Dictionary<int, string> rById = rooms.ToDictionary(r => r.Id, r => r.Name ?? "");

            foreach (TimetableCell c in cells) {
                // Null entries are skipped. Ids are resolved before names are applied, so a cell
                // that only had a name first gains its id and then takes the canonical spelling.
                if (c == null) continue;
                ResolveIds(c, tByN, rByN);
                ApplyDisplayNames(c, tById, rById);
            }
        }

        /// <summary>
        /// يربط كل خانة بمعرف الأستاذ والصالة من قاعدة البيانات،
        /// ويحذف الخانات الواصفة لأستاذ غير موجود.
        /// </summary>
        public static List<TimetableCell> BindAndClean(IList<TimetableCell> cells) {
            // Builds the same four lookups as RefreshLinkedNames but returns a new filtered list
            // of cloned cells, leaving the input list and its cells unchanged.
            List<Teacher> teachers = SchoolDataService.LoadTeachers();
            List<Room> rooms = FacilityService.LoadRooms();

            var teacherByName = teachers
                .Where(t => !string.IsNullOrWhiteSpace(t.Name))
                .GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            var teacherById = teachers.ToDictionary(t => t.Id, t => t.Name ?? "");
            var roomByName = rooms
                .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .GroupBy(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            var roomById = rooms.ToDictionary(r => r.Id, r => r.Name ?? "");

            var result = new List<TimetableCell>();
            // A null input yields an empty result.
            foreach (TimetableCell src in cells ?? new TimetableCell[0]) {
                TimetableCell c = Clone(src);
                ResolveIds(c, teacherByName, roomByName);

                // جدول أستاذ يتيم — احذف الصف كاملاً
                if (c.Kind == TimetableKind.Teacher &&
                    ((c.EntityTeacherId > 0 && !teacherById.ContainsKey(c.EntityTeacherId)) ||
                    (c.EntityTeacherId <= 0 && !string.IsNullOrWhiteSpace(c.Name) && !teacherByName.ContainsKey(c.Name.Trim())))) {
                    continue;
                }

                // تنظيف مرجعية الأستاذ في الخانة
                if (c.TeacherId > 0 && !teacherById.ContainsKey(c.TeacherId)) {
                    if (c.Kind == TimetableKind.Teacher) continue;
                    c.TeacherId = 0;
                    c.Teacher = "";
                }

                ApplyDisplayNames(c, teacherById, roomById);
                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// Fills only ids that are still zero or negative and never overwrites an existing id.
        /// Entity ids are filled only for the matching Kind, Teacher or Room.
        /// </summary>
        public static void ResolveIds(TimetableCell cell,
            IDictionary<string, int> teacherByName, IDictionary<string, int> roomByName) {
            if (cell == null) return;

            int id;
            if (cell.TeacherId <= 0 && !string.IsNullOrWhiteSpace(cell.Teacher) &&
                teacherByName.TryGetValue(cell.Teacher.Trim(), out id))
                cell.TeacherId = id;
            if (cell.Kind == TimetableKind.Teacher && cell.EntityTeacherId <= 0 &&
                !string.IsNullOrWhiteSpace(cell.Name) && teacherByName.TryGetValue(cell.Name.Trim(), out id))
                cell.EntityTeacherId = id;
            if (cell.RoomId <= 0 && !string.IsNullOrWhiteSpace(cell.Room) &&
                roomByName.TryGetValue(cell.Room.Trim(), out id))
                cell.RoomId = id;
            if (cell.Kind == TimetableKind.Room && cell.EntityRoomId <= 0 &&
                !string.IsNullOrWhiteSpace(cell.Name) && roomByName.TryGetValue(cell.Name.Trim(), out id))
                cell.EntityRoomId = id;
            // A negative SubjectId means the subject is known only by text, so it is parsed
            // through SubjectCatalog. When an id exists but the text is blank, the text is rebuilt
            // from the id and component.
            if (cell.SubjectId < 0) {
                int sid; SubjectComponent comp;
                if (SubjectCatalog.TryParse(cell.Subject, out sid, out comp)) {
                    cell.SubjectId = sid;
                    cell.SubjectComponent = comp;
                }
            } else if (string.IsNullOrWhiteSpace(cell.Subject) && cell.SubjectId >= 0) {
                cell.Subject = SubjectCatalog.ComponentName(cell.SubjectId, cell.SubjectComponent);
            }
        }

        /// <summary>
        /// Display names are overwritten only when the id is positive, found in the lookup, and
        /// maps to a non-empty name; otherwise the stored text stays. Name is taken from the
        /// teacher or room lookup only for the row's own Kind.
        /// </summary>
        public static void ApplyDisplayNames(TimetableCell cell,
            IDictionary<int, string> teacherById, IDictionary<int, string> roomById) {
            if (cell == null) return;
            string n;
            if (cell.TeacherId > 0 && teacherById.TryGetValue(cell.TeacherId, out n) && !string.IsNullOrEmpty(n))
                cell.Teacher = n;
            if (cell.EntityTeacherId > 0 && teacherById.TryGetValue(cell.EntityTeacherId, out n) &&
                !string.IsNullOrEmpty(n) && cell.Kind == TimetableKind.Teacher)
                cell.Name = n;
            if (cell.RoomId > 0 && roomById.TryGetValue(cell.RoomId, out n) && !string.IsNullOrEmpty(n))
                cell.Room = n;
            if (cell.EntityRoomId > 0 && roomById.TryGetValue(cell.EntityRoomId, out n) &&
                !string.IsNullOrEmpty(n) && cell.Kind == TimetableKind.Room)
                cell.Name = n;
            // مع المكوّن العملي/عملي 2: اسم العرض "مادة (عملي)" وليس اسم المادة الأصلية.
            if (cell.SubjectId >= 0)
                cell.Subject = SubjectCatalog.ComponentName(cell.SubjectId, cell.SubjectComponent);
        }

        /// <summary>
        /// Copies the listed properties into a new cell so that ResolveIds and ApplyDisplayNames in
        /// BindAndClean change only the copy.
        /// </summary>
        private static TimetableCell Clone(TimetableCell c) {
            return new TimetableCell {
                Kind = c.Kind,
                Name = c.Name,
                DayName = c.DayName,
                HourName = c.HourName,
                Subject = c.Subject,
                Teacher = c.Teacher,
                Room = c.Room,
                Students = c.Students,
                ActivityId = c.ActivityId,
                TeacherId = c.TeacherId,
                SubjectId = c.SubjectId,
                SubjectComponent = c.SubjectComponent,
                RoomId = c.RoomId,
                EntityTeacherId = c.EntityTeacherId,
                EntityRoomId = c.EntityRoomId
            };
        }
    }
}

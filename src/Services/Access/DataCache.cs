/*
 * Holds one in-memory reference for each of seventeen kinds of school data, so repeated reads can
 * skip the database. A null field means nothing is cached for that kind. A TryGet method reports
 * false while its field is null, and the matching Set stores a result. Invalidate clears every
 * field at once, and Warmup fills all of them together from the uncached loaders of several
 * services. One lock object guards every read and write of the fields.
 */
using System.Collections.Generic;
using Zensalix.Models;

namespace Zensalix.Services.Access
{
    /// <summary>
    /// کش حافظه‌ای برای داده‌های پایگاهی.
    /// کش بعد از هر عملیاتی که داده‌های بانک را تغییر می‌دهد پاک می‌شود، تا خواندن‌های تکراری
    /// بدون کوئری دوباره انجام شوند.
    /// </summary>
    public static class DataCache
    {
        /// <summary>
        /// Shared by every method here, so a read never interleaves with Invalidate or with
        /// Warmup's batch of assignments. It guards only the field swaps. The objects behind the
        /// fields are not locked.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Null is the "not cached" marker for each field below, so a loader that returns null can
        /// never be cached. It will read as a miss every time.
        /// </summary>
        private static int[] _groupCounts;
        private static int[] _teacherCounts;
        private static List<Teacher> _teachers;
        private static List<Assignment> _assignments;
        private static CurriculumEntry[,] _curriculum;
        private static ScheduleConfig _schedule;
        private static InstitutionInfo _institution;
        private static PrintContentSettings _print;
        private static RoomTypeConfig[] _roomTypes;
        private static List<Room> _rooms;
        private static List<GroupRoomAssign> _groupRooms;
        private static TefwijSettings _tefwij;
        private static List<TimeSlot> _studyBlocks;
        private static List<TeacherTimeSlot> _teacherNa;
        private static ExtraConstraints _extra;
        private static MailSettings _mail;
        private static List<TimetableCell> _timetable;

        /// <summary>همه‌ی کش‌ها پاک می‌شوند. بعد از هر تغییر داده در بانک صدا زده می‌شود.</summary>
        public static void Invalidate()
        {
            // Taking the lock clears all seventeen fields as one step, so no reader can see some
            // of them cleared and others still set.
            lock (Gate)
            {
                _groupCounts = null;
                _teacherCounts = null;
                _teachers = null;
                _assignments = null;
                _curriculum = null;
                _schedule = null;
                _institution = null;
                _print = null;
                _roomTypes = null;
                _rooms = null;
                _groupRooms = null;
                _tefwij = null;
                _studyBlocks = null;
                _teacherNa = null;
                _extra = null;
                _mail = null;
                _timetable = null;
            }
        }

        /// <summary>
        /// پیش‌گرم کش.
        /// همه‌ی داده‌ها بیرون از قفل از پایگاه داده خوانده می‌شوند و فقط وقتی همه‌ی خواندن‌ها موفق باشند،
        /// یکجا در کش قرار می‌گیرند.
        /// </summary>
        public static void Warmup()
        {
            // All seventeen loads run before the lock is taken, so slow database reads never block
            // readers. If any load throws, the method exits before the lock and no field changes.
            int[] groups = SchoolDataService.LoadGroupCountsUncached();
            int[] teachers = SchoolDataService.LoadTeacherCountsUncached();
            var tlist = SchoolDataService.LoadTeachersUncached();
            var asgn = SchoolDataService.LoadAssignmentsUncached();
            var curr = CurriculumService.LoadUncached();
            var sched = ScheduleService.LoadUncached();
            var inst = InstitutionService.LoadUncached();
            var printSettings = PrintSettingsService.LoadUncached();
            var rts = FacilityService.LoadRoomTypeConfigsUncached();
            var rooms = FacilityService.LoadRoomsUncached();
            var gr = FacilityService.LoadGroupRoomAssignsUncached();
            var tef = FacilityService.LoadTefwijSettingsUncached();
            var blocks = TimeConstraintsService.LoadStudyBlocksUncached();
            var tna = TimeConstraintsService.LoadTeacherNAUncached();
            var extra = ExtraConstraintsService.LoadUncached();
            var mail = MailService.LoadUncached();
            var tt = TimetableService.LoadUncached();

            // Every value is assigned under one lock, so a reader sees either the old state or the
            // full warmed state. It never sees a mix.
            lock (Gate)
            {
                _groupCounts = groups;
                _teacherCounts = teachers;
                _teachers = tlist;
                _assignments = asgn;
                _curriculum = curr;
                _schedule = sched;
                _institution = inst;
                _print = printSettings;
                _roomTypes = rts;
                _rooms = rooms;
                _groupRooms = gr;
                _tefwij = tef;
                _studyBlocks = blocks;
                _teacherNa = tna;
                _extra = extra;
                _mail = mail;
                _timetable = tt;
            }
        }

        /// <summary>
        /// The field is read once into the out parameter under the lock, so the null test and the
        /// returned value always agree. Callers get the cached reference itself, not a copy.
        /// </summary>
        public static bool TryGetGroupCounts(out int[] data)
        {
            lock (Gate) { data = _groupCounts; return data != null; }
        }

        /// <summary>
        /// Stores the reference as given. Passing null clears just this entry, like a one-field
        /// Invalidate.
        /// </summary>
        public static void SetGroupCounts(int[] data)
        {
            lock (Gate) { _groupCounts = data; }
        }

        public static bool TryGetTeacherCounts(out int[] data)
        {
            lock (Gate) { data = _teacherCounts; return data != null; }
        }

        public static void SetTeacherCounts(int[] data)
        {
            lock (Gate) { _teacherCounts = data; }
        }

        public static bool TryGetTeachers(out List<Teacher> data)
        {
            lock (Gate) { data = _teachers; return data != null; }
        }

        public static void SetTeachers(List<Teacher> data)
        {
            lock (Gate) { _teachers = data; }
        }

        public static bool TryGetAssignments(out List<Assignment> data)
        {
            lock (Gate) { data = _assignments; return data != null; }
        }

        public static void SetAssignments(List<Assignment> data)
        {
            lock (Gate) { _assignments = data; }
        }

        /// <summary>
        /// The whole two-dimensional array is cached as one reference. Its cells can still be
        /// changed through that reference without taking the lock.
        /// </summary>
        public static bool TryGetCurriculum(out CurriculumEntry[,] data)
        {
            lock (Gate) { data = _curriculum; return data != null; }
        }

        public static void SetCurriculum(CurriculumEntry[,] data)
        {
            lock (Gate) { _curriculum = data; }
        }

        public static bool TryGetSchedule(out ScheduleConfig data)
        {
            lock (Gate) { data = _schedule; return data != null; }
        }

        public static void SetSchedule(ScheduleConfig data)
        {
            lock (Gate) { _schedule = data; }
        }

        public static bool TryGetInstitution(out InstitutionInfo data)
        {
            lock (Gate) { data = _institution; return data != null; }
        }

        public static void SetInstitution(InstitutionInfo data)
        {
            lock (Gate) { _institution = data; }
        }

        public static bool TryGetPrint(out PrintContentSettings data)
        {
            lock (Gate) { data = _print; return data != null; }
        }

        public static void SetPrint(PrintContentSettings data)
        {
            lock (Gate) { _print = data; }
        }

        /// <summary>
        /// Like the group and teacher counts, this is cached as an array reference. An empty array
        /// counts as a hit, because only null means a miss.
        /// </summary>
        public static bool TryGetRoomTypes(out RoomTypeConfig[] data)
        {
            lock (Gate) { data = _roomTypes; return data != null; }
        }

        public static void SetRoomTypes(RoomTypeConfig[] data)
        {
            lock (Gate) { _roomTypes = data; }
        }

        public static bool TryGetRooms(out List<Room> data)
        {
            lock (Gate) { data = _rooms; return data != null; }
        }

        public static void SetRooms(List<Room> data)
        {
            lock (Gate) { _rooms = data; }
        }

        public static bool TryGetGroupRooms(out List<GroupRoomAssign> data)
        {
            lock (Gate) { data = _groupRooms; return data != null; }
        }

        public static void SetGroupRooms(List<GroupRoomAssign> data)
        {
            lock (Gate) { _groupRooms = data; }
        }

        public static bool TryGetTefwij(out TefwijSettings data)
        {
            lock (Gate) { data = _tefwij; return data != null; }
        }

        public static void SetTefwij(TefwijSettings data)
        {
            lock (Gate) { _tefwij = data; }
        }

        /// <summary>
        /// A list with no items is cached and returned with true. Only null makes this return
        /// false.
        /// </summary>
        public static bool TryGetStudyBlocks(out List<TimeSlot> data)
        {
            lock (Gate) { data = _studyBlocks; return data != null; }
        }

        public static void SetStudyBlocks(List<TimeSlot> data)
        {
            lock (Gate) { _studyBlocks = data; }
        }

        public static bool TryGetTeacherNa(out List<TeacherTimeSlot> data)
        {
            lock (Gate) { data = _teacherNa; return data != null; }
        }

        public static void SetTeacherNa(List<TeacherTimeSlot> data)
        {
            lock (Gate) { _teacherNa = data; }
        }

        public static bool TryGetExtra(out ExtraConstraints data)
        {
            lock (Gate) { data = _extra; return data != null; }
        }

        public static void SetExtra(ExtraConstraints data)
        {
            lock (Gate) { _extra = data; }
        }

        /// <summary>
        /// Same pattern as the others. The result is true exactly when SetMail or Warmup stored a
        /// non-null value and no Invalidate or null Set has run since.
        /// </summary>
        public static bool TryGetMail(out MailSettings data)
        {
            lock (Gate) { data = _mail; return data != null; }
        }

        public static void SetMail(MailSettings data)
        {
            lock (Gate) { _mail = data; }
        }

        /// <summary>
        /// Returns the stored list reference. Changes a caller makes to that list show up for every
        /// later reader until the next Invalidate.
        /// </summary>
        public static bool TryGetTimetable(out List<TimetableCell> data)
        {
            lock (Gate) { data = _timetable; return data != null; }
        }

        /// <summary>
        /// Replaces only the timetable entry. The other sixteen fields keep their cached values.
        /// </summary>
        public static void SetTimetable(List<TimetableCell> data)
        {
            lock (Gate) { _timetable = data; }
        }
    }
}

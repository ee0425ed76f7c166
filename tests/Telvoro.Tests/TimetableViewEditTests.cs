/*
 * Builds a small school, saves hand-made lessons as timetable generations, and drives the
 * timetable view, generation, edit, missing-lesson and delete-all services the way the timetable
 * pages call them. SavedTimetable is the shared fixture. BuildSchool resets the database and
 * records the active day and hour names and three teacher names in static fields, Lessons builds
 * cells from those fields, and Save writes the generations and the current timetable. The fields
 * are filled only by BuildSchool, so each test calls it first. Checks mostly compare sorted
 * "day|hour|subject" strings from Grid, taken before and after edits and database reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zensalix.Models;
using Zensalix.Services;
using Zensalix.Services.Access;
using Xunit;

namespace Zensalix.Tests
{
    /// <summary>
    /// A saved generation of the small school, made as TimetablePage saves a run (SaveBatch, then
    /// TimetableService.Save). Lessons, each as its group, teacher and room cells:
    /// 1: 1م1 Arabic in S1 at (D0, H[l1Hour]); 2: 1م1 French in S1 at (D0, H2);
    /// 3: 1م2 Arabic in S2 at (D1, H0); 4: 2م1 mathematics in S3 at (D1, H2).
    /// </summary>
    internal static class SavedTimetable
    {
        /// <summary>
        /// Filled by BuildSchool and read by Lessons and the tests. Before BuildSchool runs they
        /// are null, and indexing them throws.
        /// </summary>
        public static string[] D, H;
        /// <summary>
        /// Names of the teachers holding subjects 0, 1 and 4, looked up in BuildSchool.
        /// </summary>
        public static string Ar, Fr, Ma;

        public static void BuildSchool()
        {
            // Each call wipes and recreates the database before the school is saved into it.
            TestDb.Fresh();
            TestSchool.BuildSmall();
            var schedule = ScheduleService.Load();
            // Keeps only active days within DayCount, in schedule order. D[0] is therefore the
            // first active day, not necessarily the first stored one.
            D = schedule.Days.Take(schedule.DayCount).Where(d => d != null && d.Active).Select(d => d.Name).ToArray();
            // The same filter for hours. Tests use H[3], so the seeded schedule must have at least
            // four active hours.
            H = schedule.Hours.Take(schedule.HourCount).Where(h => h != null && h.Active).Select(h => h.Name).ToArray();
            var teachers = SchoolDataService.LoadTeachers();
            // TestSchool creates one teacher per subject, so First finds the only teacher holding
            // subject 0.
            Ar = teachers.First(t => t.Subjects[0]).Name;
            Fr = teachers.First(t => t.Subjects[1]).Name;
            Ma = teachers.First(t => t.Subjects[4]).Name;
        }

        /// <summary>
        /// Only lesson 1 takes l1Hour. Generations built with 0, 1 and 3 differ only in where 1م1's
        /// first lesson sits.
        /// </summary>
        public static List<TimetableCell> Lessons(int l1Hour = 0) => new List<TimetableCell>()
            .Concat(Lesson("1", "1م1", Ar, "S1", 0, D[0], H[l1Hour]))
            .Concat(Lesson("2", "1م1", Fr, "S1", 1, D[0], H[2]))
            .Concat(Lesson("3", "1م2", Ar, "S2", 0, D[1], H[0]))
            .Concat(Lesson("4", "2م1", Ma, "S3", 4, D[1], H[2])).ToList();

        /// <summary>
        /// Each lesson yields three cells with the same ActivityId, slot, subject, teacher, room
        /// and students. Only Kind and Name differ, with Name set to whatever that view is keyed
        /// by.
        /// </summary>
        internal static IEnumerable<TimetableCell> Lesson(string id, string group, string teacher, string room, int subject, string day, string hour)
        {
            foreach (var kind in new[] { TimetableKind.Group, TimetableKind.Teacher, TimetableKind.Room })
                yield return new TimetableCell
                {
                    Kind = kind, Name = kind == TimetableKind.Group ? group : kind == TimetableKind.Teacher ? teacher : room,
                    DayName = day, HourName = hour, Subject = SchoolConstants.SubjectNames[subject],
                    Teacher = teacher, Room = room, Students = group, ActivityId = id
                };
        }

        /// <summary>Saves the generations 1..n with the first active; SoftConflictsWeight is n+1-index.</summary>
        public static void Save(params List<TimetableCell>[] generations)
        {
            // Generation i (zero-based) gets Index i + 1 and weight n − i. With three generations
            // the weights are 3, 2 and 1, the last having the lowest, and only the first is marked
            // active.
            TimetableGenerationStore.SaveBatch(generations.Select((cells, i) => new TimetableGenerationInfo
            {
                Index = i + 1, Cells = cells, SoftConflictsWeight = generations.Length - i, IsActive = i == 0
            }).ToList(), 1);
            // The current timetable is written separately from the first generation's cells, so it
            // matches the active generation.
            TimetableService.Save(generations[0]);
        }

        /// <summary>What TimetablePage.FindCells paints for one entity on the week's slots: "day|hour|subject".</summary>
        public static string[] Grid(IList<TimetableCell> cells, TimetableKind kind, string entity) =>
            cells.Where(c => TimetableService.EntityMatches(c, kind, entity) && !string.IsNullOrWhiteSpace(c.Subject)
                             && D.Contains(c.DayName) && H.Contains(c.HourName))
                .Select(c => c.DayName + "|" + c.HourName + "|" + c.Subject)
                .Distinct().OrderBy(s => s, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Sorted ordinally like Grid's output, so expected and actual arrays compare element by
        /// element.
        /// </summary>
        public static string[] Slots(params string[] slots) => slots.OrderBy(s => s, StringComparer.Ordinal).ToArray();

        /// <summary>The cell TimetablePage hands to the edit services for a group's lesson.</summary>
        public static TimetableCell Seed(IList<TimetableCell> cells, string group, string day, string hour)
        {
            // First throws if the group has no cell at that slot, so callers must name an occupied
            // slot.
            var cell = cells.First(c => c.Kind == TimetableKind.Group && c.Name == group && c.DayName == day && c.HourName == hour);
            // Takes the first cell FindRelated returns for this one. If it returns none, the group
            // cell itself is used.
            return TimetableEditService.FindRelated(cells, cell).FirstOrDefault() ?? cell;
        }

        /// <summary>Reads the timetable and the active generation back from the database.</summary>
        public static List<TimetableCell> Reload(out List<TimetableCell> active)
        {
            // Notifies the change first so the loads below read the database again.
            AccessDb.NotifyDataChanged();
            // The active generation is found by its IsActive flag, then its cells are loaded by
            // index.
            active = TimetableGenerationStore.LoadGenerationCells(TimetableGenerationStore.LoadSummaries().First(g => g.IsActive).Index);
            return TimetableService.Load();
        }
    }

    /// <summary>
    /// Jobs 14 and 32 to 34: one teacher's timetable, viewing by group, teacher or room and
    /// managing generations, hand edits, deleting all timetables.
    /// </summary>
    public class TimetableViewEditTests
    {
        /// <summary>
        /// Subjects 0, 1 and 4 match the Arabic, French and mathematics lessons that Lessons
        /// builds.
        /// </summary>
        private static string A => SchoolConstants.SubjectNames[0];
        private static string F => SchoolConstants.SubjectNames[1];
        private static string M => SchoolConstants.SubjectNames[4];

        [Fact]
        public void LoadingTheSavedTimetableGivesEachGroupTeacherAndRoomItsLessons()
        {
            SavedTimetable.BuildSchool();
            var d = SavedTimetable.D;
            var h = SavedTimetable.H;
            SavedTimetable.Save(SavedTimetable.Lessons());

            // LoadTimetableDataFast: the active generation's cells, then RefreshEntities per view.
            var active = TimetableGenerationStore.LoadSummaries().Single(g => g.IsActive);
            var cells = TimetableEditService.CloneAll(TimetableGenerationStore.LoadGenerationCells(active.Index));
            // Each group is listed once, even though every lesson has three cells and 1م1 has two
            // lessons.
            Assert.Equal(new[] { "1م1", "1م2", "2م1" }, TimetableService.CollectEntityNames(cells, TimetableKind.Group));
            Assert.Equal(new[] { "S1", "S2", "S3" }, TimetableService.CollectEntityNames(cells, TimetableKind.Room));
            // Three teachers: Arabic, French and mathematics.
            Assert.Equal(3, TimetableService.CollectEntityNames(cells, TimetableKind.Teacher).Count);

            Assert.Equal(SavedTimetable.Slots(d[0] + "|" + h[0] + "|" + A, d[0] + "|" + h[2] + "|" + F),
                SavedTimetable.Grid(cells, TimetableKind.Group, "1م1"));
            // The Arabic teacher's grid holds lessons from two groups, 1م1 and 1م2.
            Assert.Equal(SavedTimetable.Slots(d[0] + "|" + h[0] + "|" + A, d[1] + "|" + h[0] + "|" + A),
                SavedTimetable.Grid(cells, TimetableKind.Teacher, SavedTimetable.Ar));
            Assert.Equal(new[] { d[1] + "|" + h[2] + "|" + M }, SavedTimetable.Grid(cells, TimetableKind.Room, "S3"));
            // The timetable saved beside the generation holds the same lessons.
            Assert.Equal(SavedTimetable.Grid(cells, TimetableKind.Room, "S1"),
                SavedTimetable.Grid(TimetableService.Load(), TimetableKind.Room, "S1"));
        }

        [Fact]
        public void SelectingDeletingAndAdoptingAGenerationChangesTheActiveCells()
        {
            SavedTimetable.BuildSchool();
            var d = SavedTimetable.D;
            var h = SavedTimetable.H;
            // Weights become 3, 2 and 1. The generations differ only in lesson 1's hour: H0, H1
            // and H3.
            SavedTimetable.Save(SavedTimetable.Lessons(0), SavedTimetable.Lessons(1), SavedTimetable.Lessons(3));
            // Which generation is loaded shows in the hour of 1م1's Arabic slot.
            Func<List<TimetableCell>, string> firstArabic = c => SavedTimetable.Grid(c, TimetableKind.Group, "1م1").First(s => s.EndsWith(A));

            // SelectGeneration(2).
            TimetableGenerationStore.SetActive(2);
            var saved = SavedTimetable.Reload(out var active);
            // Generation 2 puts lesson 1 at H1, and the reloaded current timetable follows the
            // newly active generation.
            Assert.Equal(d[0] + "|" + h[1] + "|" + A, firstArabic(saved));
            Assert.Equal(2, TimetableGenerationStore.LoadSummaries().Single(g => g.IsActive).Index);

            // DeleteGeneration_Click on the selected 2: the one with the lowest soft weight (old 3)
            // becomes active, renumbered to 2.
            Assert.True(TimetableGenerationStore.Delete(2, out string err), err);
            saved = SavedTimetable.Reload(out active);
            Assert.Equal(new[] { 1, 2 }, TimetableGenerationStore.LoadSummaries().Select(g => g.Index));
            Assert.Equal(2, TimetableGenerationStore.LoadSummaries().Single(g => g.IsActive).Index);
            // H3 proves the survivor is old generation 3 (weight 1), not generation 1 (weight 3).
            Assert.Equal(d[0] + "|" + h[3] + "|" + A, firstArabic(saved));
            // The current timetable and the active generation agree after the delete.
            Assert.Equal(firstArabic(saved), firstArabic(active));

            // AdoptGeneration_Click on 1 keeps it alone; the last one cannot be deleted.
            Assert.True(TimetableGenerationStore.Adopt(1, out err), err);
            saved = SavedTimetable.Reload(out active);
            Assert.Single(TimetableGenerationStore.LoadSummaries());
            // H0 is generation 1's placement, now the only one left.
            Assert.Equal(d[0] + "|" + h[0] + "|" + A, firstArabic(saved));
            // Deleting the only remaining generation is refused, and a reason is given.
            Assert.False(TimetableGenerationStore.Delete(1, out err));
            Assert.False(string.IsNullOrEmpty(err));
            // Adopting a generation number that does not exist also fails.
            Assert.False(TimetableGenerationStore.Adopt(5, out err));
        }

        [Fact]
        public void MovesSwapsAndRoomChangesAreSavedOnConfirmAndRevertRestoresTheSavedCells()
        {
            SavedTimetable.BuildSchool();
            var d = SavedTimetable.D;
            var h = SavedTimetable.H;
            SavedTimetable.Save(SavedTimetable.Lessons());
            // The edits below work on generation 1's cells, the active one.
            var cells = TimetableEditService.CloneAll(TimetableGenerationStore.LoadGenerationCells(1));

            // LessonCell_Drop on a free slot: a move with the first room available there.
            var seed = SavedTimetable.Seed(cells, "1م1", d[0], h[0]);
            // (D1, H1) is free for 1م1, its Arabic teacher and its room.
            Assert.True(TimetableEditService.CanMoveLesson(cells, seed, d[1], h[1], out string reason), reason);
            var block = TimetableEditService.FindLessonBlock(cells, seed);
            // Rooms are computed for the whole lesson block at the target slot, given the seed's
            // current room key. The first one offered is used.
            var room = TimetableEditService.GetAvailableRooms(cells, d[1], h[1], block, TimetableEditService.RoomKey(seed)).First();
            // A null return means success. Refusals return a reason string, as later tests show.
            Assert.Null(TimetableEditService.MoveLesson(cells, seed, d[1], h[1], room));
            // LessonCell_Drop on the group's other lesson: a swap.
            var target = SavedTimetable.Seed(cells, "1م1", d[0], h[2]);
            // After the move, Arabic sits at (D1, H1). Swapping it with French at (D0, H2) puts
            // Arabic at (D0, H2) and French at (D1, H1).
            seed = SavedTimetable.Seed(cells, "1م1", d[1], h[1]);
            Assert.True(TimetableEditService.CanSwapLessons(cells, seed, target));
            Assert.Null(TimetableEditService.SwapLessons(cells, seed, target));
            // RoomPickDialog: the swapped Arabic lesson goes to the free S2.
            seed = SavedTimetable.Seed(cells, "1م1", d[0], h[2]);
            // The lesson has exactly one part whose room can change, so Single would throw on
            // more.
            var part = TimetableEditService.GetRoomChangeParts(cells, seed).Single();
            var s2 = part.AvailableRooms.First(r => r.Name == "S2");
            Assert.Null(TimetableEditService.ChangeRoom(cells, part.RelatedCells, seed.DayName, part.Label, s2));

            // PersistManualEdits.
            cells = TimetableService.Save(cells);
            // The active generation is updated as well, so the timetable and the generation hold
            // the same edits.
            TimetableGenerationStore.UpdateActiveCells(cells);
            // Snapshot of the confirmed state that the revert below restores.
            var baseline = TimetableEditService.CloneAll(cells);
            var saved = SavedTimetable.Reload(out var active);
            var expected = SavedTimetable.Slots(d[0] + "|" + h[2] + "|" + A, d[1] + "|" + h[1] + "|" + F);
            Assert.Equal(expected, SavedTimetable.Grid(saved, TimetableKind.Group, "1م1"));
            Assert.Equal(expected, SavedTimetable.Grid(active, TimetableKind.Group, "1م1"));
            Assert.Contains(d[0] + "|" + h[2] + "|" + A, SavedTimetable.Grid(saved, TimetableKind.Teacher, SavedTimetable.Ar));
            // S2 now holds the moved Arabic lesson beside 1م2's own Arabic lesson at (D1, H0).
            Assert.Equal(SavedTimetable.Slots(d[0] + "|" + h[2] + "|" + A, d[1] + "|" + h[0] + "|" + A),
                SavedTimetable.Grid(saved, TimetableKind.Room, "S2"));

            // An unsaved move, then RevertEditsButton_Click.
            Assert.Null(TimetableEditService.MoveLesson(cells, SavedTimetable.Seed(cells, "1م1", d[0], h[2]), d[2], h[0], null));
            // Reverting saves a copy of the baseline, which drops the unsaved move from the
            // timetable and from the active generation.
            cells = TimetableService.Save(TimetableEditService.CloneAll(baseline));
            TimetableGenerationStore.UpdateActiveCells(cells);
            saved = SavedTimetable.Reload(out active);
            Assert.Equal(expected, SavedTimetable.Grid(cells, TimetableKind.Group, "1م1"));
            Assert.Equal(expected, SavedTimetable.Grid(saved, TimetableKind.Group, "1م1"));
            Assert.Equal(expected, SavedTimetable.Grid(active, TimetableKind.Group, "1م1"));
        }

        [Fact]
        public void AMoveOntoABusyTeacherGroupOrRoomIsRefusedAndChangesNothing()
        {
            SavedTimetable.BuildSchool();
            var d = SavedTimetable.D;
            var h = SavedTimetable.H;
            // These cells are never saved, so every check here runs on the in-memory list.
            var cells = SavedTimetable.Lessons();
            // S1's grid before any attempt, used to show that refused moves change nothing.
            var before = SavedTimetable.Grid(cells, TimetableKind.Room, "S1");

            // The Arabic teacher has 1م2 at (D1, H0); 1م1 has French at (D0, H2).
            var arabic = SavedTimetable.Seed(cells, "1م1", d[0], h[0]);
            // (D1, H0) clashes with the Arabic teacher's 1م2 lesson, and the reason names the
            // teacher.
            Assert.False(TimetableEditService.CanMoveLesson(cells, arabic, d[1], h[0], out string reason));
            Assert.Contains("الأستاذ", reason);
            // MoveLesson returns the same reason CanMoveLesson gave and moves nothing.
            Assert.Equal(reason, TimetableEditService.MoveLesson(cells, arabic, d[1], h[0], null));
            // (D0, H2) clashes with 1م1's own French lesson, so the reason names the group.
            Assert.Contains("الفوج", TimetableEditService.MoveLesson(cells, arabic, d[0], h[2], null));
            // LessonEditDialog with S3, taken by 2م1 at (D1, H2).
            var s3 = FacilityService.LoadRooms().First(r => r.Name == "S3");
            // An explicitly chosen room that is already in use at the target slot is refused with
            // a room reason.
            Assert.Contains("القاعة", TimetableEditService.MoveLesson(cells, arabic, d[1], h[2], s3));
            Assert.Equal(before, SavedTimetable.Grid(cells, TimetableKind.Room, "S1"));

            // 2م1's lesson put in S1, then moved to (D0, H0), where 1م1 has S1: it takes a free room.
            var maths = SavedTimetable.Seed(cells, "2م1", d[1], h[2]);
            // Moves 2م1's mathematics lesson into S1 so the move below targets a slot where S1 is
            // taken.
            Assert.Null(TimetableEditService.ChangeRoom(cells, maths, FacilityService.LoadRooms().First(r => r.Name == "S1")));
            // With no room given, the move to (D0, H0) succeeds by taking a free room. S1 ends
            // with only its original lessons, as the next check confirms.
            Assert.Null(TimetableEditService.MoveLesson(cells, maths, d[0], h[0], null));
            Assert.Equal(before, SavedTimetable.Grid(cells, TimetableKind.Room, "S1"));
        }

        [Fact]
        public void AMissingLessonIsOfferedOnlyWhereItFitsAndInsertingItPlacesIt()
        {
            SavedTimetable.BuildSchool();
            var d = SavedTimetable.D;
            var h = SavedTimetable.H;
            var cells = SavedTimetable.Lessons();
            // The exported .fet asks for activity 9, mathematics of 1م2, which the run left out.
            File.WriteAllText(AppPaths.CurrentFet, "<fet><Activities_List><Activity><Teacher>" + SavedTimetable.Ma
                + "</Teacher><Subject>" + M + "</Subject><Students>1م2</Students><Duration>1</Duration><Id>9</Id>"
                + "<Active>true</Active></Activity></Activities_List></fet>");
            // Build compares the .fet activities with the cells. Activity 9 has no cells, so it is
            // reported as missing.
            var report = UnplacedLessonService.Build(AppPaths.CurrentFet, null, cells);
            var missing = UnplacedLessonService.ForGroup(report, "1م2", cells).Missing;
            Assert.Equal(new[] { 9 }, missing.Select(a => a.Id));

            // AddLessonCell's insert button: not where 1م2 or the mathematics teacher is busy.
            Assert.Empty(UnplacedLessonService.PlaceableAt(cells, report.Activities, "1م2", d[1], h[0]));
            // At (D1, H2) 1م2 is free, but the mathematics teacher is busy with 2م1.
            Assert.Empty(UnplacedLessonService.PlaceableAt(cells, report.Activities, "1م2", d[1], h[2]));
            Assert.False(UnplacedLessonService.CanPlace(cells, missing[0], d[1], h[2], out string reason));
            Assert.Contains("الأستاذ", reason);
            // (D0, H0) is free for both 1م2 and the mathematics teacher, so activity 9 is offered
            // there.
            var placeable = UnplacedLessonService.PlaceableAt(cells, report.Activities, "1م2", d[0], h[0]);
            Assert.Equal(new[] { 9 }, placeable.Select(a => a.Id));

            // TryInsertMissing, then confirm: the lesson is in 1م2's home room S2 (not the sports hall)
            // and no longer missing.
            Assert.Null(UnplacedLessonService.InsertMany(cells, UnplacedLessonService.ExpandPairedForInsert(placeable[0], report.Activities), d[0], h[0]));
            // Save returns the stored cells, which the checks below read.
            cells = TimetableService.Save(cells);
            Assert.Contains(d[0] + "|" + h[0] + "|" + M, SavedTimetable.Grid(cells, TimetableKind.Group, "1م2"));
            // The inserted lesson lands in S2, the classroom TestSchool assigned to 1م2.
            Assert.Contains(d[0] + "|" + h[0] + "|" + M, SavedTimetable.Grid(cells, TimetableKind.Room, "S2"));
            // Rebuilding the report from the saved cells finds nothing missing.
            Assert.Equal(0, UnplacedLessonService.Build(AppPaths.CurrentFet, null, cells).MissingActivities);

            // Both halves of 2م1 at (D2, H0), where only S3 is free: the pair is refused whole.
            string half(int id, string students) => "<Activity><Teacher>" + SavedTimetable.Ma + "</Teacher><Subject>" + M
                + "</Subject><Students>" + students + "</Students><Duration>1</Duration><Id>" + id + "</Id><Active>true</Active></Activity>";
            // Two activities for the two halves of 2م1, both taught by the mathematics teacher.
            File.WriteAllText(AppPaths.CurrentFet, "<fet><Activities_List>" + half(10, "2م1أ") + half(11, "2م1ب") + "</Activities_List></fet>");
            report = UnplacedLessonService.Build(AppPaths.CurrentFet, null, cells);
            // Occupies every room except S3 at (D2, H0) with filler lessons, leaving one free room
            // for two halves.
            foreach (var room in FacilityService.LoadRooms().Where(r => r.Name != "S3"))
                cells.AddRange(SavedTimetable.Lesson("x" + room.Id, "x" + room.Id, "x" + room.Id, room.Name, 1, d[2], h[0]));
            var pair = UnplacedLessonService.ExpandPairedForInsert(report.Activities[0], report.Activities);
            int count = cells.Count;
            // Both halves come back from expanding either one.
            Assert.Equal(2, pair.Count);
            // The insert fails with a room reason, since two halves need two rooms and only one is
            // free.
            Assert.Contains("قاعة", UnplacedLessonService.InsertMany(cells, pair, d[2], h[0]));
            // No cell was added, so neither half was placed on its own.
            Assert.Equal(count, cells.Count);
        }

        [Fact]
        public void DeletingAllTimetablesEmptiesTheTimetableAndTheGenerations()
        {
            SavedTimetable.BuildSchool();
            SavedTimetable.Save(SavedTimetable.Lessons(0), SavedTimetable.Lessons(1));

            TimetableService.ClearAll();

            // Notified after ClearAll so the loads below go back to the database.
            AccessDb.NotifyDataChanged();
            Assert.Empty(TimetableService.Load());
            Assert.Empty(TimetableGenerationStore.LoadSummaries());
            Assert.False(ReferentialIntegrity.HasAnyTimetable());
            // Both the timetable check and the generation check report nothing saved.
            Assert.False(TimetableGenerationStore.HasSavedGeneratedTimetables());
        }

        [Fact]
        public void ATeachersTimetableFromTeachersPageOrALessonCellShowsHisLessons()
        {
            SavedTimetable.BuildSchool();
            var d = SavedTimetable.D;
            var h = SavedTimetable.H;
            SavedTimetable.Save(SavedTimetable.Lessons());

            // TeachersPage.PrintRow_Click loads the timetable; a lesson cell's teacher action picks
            // the lesson's only teacher.
            var grid = TimetableService.Load();
            // 1م2's lesson at (D1, H0) has a single teacher, the Arabic teacher.
            var choices = TimetableEditService.GetTeacherChoices(grid, SavedTimetable.Seed(grid, "1م2", d[1], h[0]));
            Assert.Equal(new[] { SavedTimetable.Ar }, choices.Select(c => c.TeacherName));

            // TeacherTimetableDialog: linked names refreshed, then the teacher's cells by entity or
            // teacher name, one per lesson.
            ReferentialIntegrity.RefreshLinkedNames(grid);
            // A cell counts if it matches the teacher view by entity name or carries the teacher
            // as its key. Distinct folds a lesson's several cells into one day|hour|group string.
            var lessons = grid.Where(c => !string.IsNullOrWhiteSpace(c.Subject)
                    && (TimetableService.EntityMatches(c, TimetableKind.Teacher, choices[0].TeacherName)
                        || TimetableEditService.TeacherKey(c) == choices[0].TeacherName))
                .Select(c => c.DayName + "|" + c.HourName + "|" + c.Students).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            // Both Arabic lessons appear: 1م1 at (D0, H0) and 1م2 at (D1, H0).
            Assert.Equal(SavedTimetable.Slots(d[0] + "|" + h[0] + "|1م1", d[1] + "|" + h[0] + "|1م2"), lessons);
        }
    }
}

/*
 * Runs timetable generation end to end on the small test school: export to a .fet file, the engine
 * run, then the statistics, the loader and the stores that turn the output into saved cells. Other
 * tests cover runs that stop short: an export with no assignments, a constraint the engine cannot
 * meet, a race where the first success cancels the other engine, and a timeout that leaves a best
 * partial stage. In every test the export must come before any run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Zensalix.Models;
using Zensalix.Services;
using Xunit;

namespace Zensalix.Tests
{
    /// <summary>
    /// Timetable generation as TimetablePage runs it (GenerateTimetable, GenerateTimetableRace,
    /// the stop path), with the real engine that the test build links as fet-engine/fet-cl.exe.
    /// </summary>
    public class GenerationTests
    {
        [Fact]
        public void GenerateExportsRunsTheEngineAndKeepsTheTimetable()
        {
            TestDb.Fresh();
            TestSchool.BuildSmall();

            Assert.True(FetExportService.Generate(AppPaths.CurrentFet, out string exportMessage), exportMessage);
            // Counted from the exported file before the run and handed to Collect below.
            FetStatisticsService.CountConstraints(AppPaths.CurrentFet, out int soft, out int hard);
            // No token can cancel this run, so it ends only when the engine finishes.
            FetRunResult run = FetRunnerService.Run(AppPaths.CurrentFet, 0, CancellationToken.None, null, FetRandomSeed.Create(1), 1);
            Assert.True(run.Success, run.Message);

            FetRunStatistics stats = FetStatisticsService.Collect(run.ResultDirectory, AppPaths.CurrentFet, run.Success, run.Message, 1, soft, hard);
            Assert.True(hard > 0 && soft > 0);
            Assert.Equal(100.0, stats.HardSatisfiedPercent);
            Assert.True(TimetableService.LoadFromFetOutput(run.ResultDirectory, AppPaths.CurrentFet, out List<TimetableCell> cells, out string loadError, true), loadError);
            // Three counts must agree: activities in the .fet, activities the engine placed, and
            // distinct activity ids among group cells. Distinct is needed because one activity can
            // fill several cells.
            int total = UnplacedLessonService.ParseFetActivities(AppPaths.CurrentFet).Count;
            Assert.Equal(total, FetStatisticsService.CountPlacedActivities(run.ResultDirectory, AppPaths.CurrentFet));
            Assert.Equal(total, cells.Where(c => c.Kind == TimetableKind.Group).Select(c => c.ActivityId).Distinct().Count());

            var generation = new TimetableGenerationInfo { Index = 1, Cells = cells, ResultDirectory = run.ResultDirectory, SoftConflictsWeight = stats.SoftConflictsWeight, IsActive = true };
            // One generation is saved as the batch and its cells as the live timetable. Reloading
            // must give one summary and the same number of cells.
            TimetableGenerationStore.SaveBatch(new List<TimetableGenerationInfo> { generation }, 1);
            TimetableService.Save(cells);
            Assert.Single(TimetableGenerationStore.LoadSummaries());
            Assert.Equal(cells.Count, TimetableService.Load().Count);

            // 2م1 without a fixed room has two Arabic hours in S3 while 1م1 is at sports: the
            // block moves to 1م1's S1, and S3 no longer shows it.
            SavedTimetable.BuildSchool();
            var assigns = FacilityService.LoadGroupRoomAssigns();
            FacilityService.SetGroupRoomId(assigns, 1, 1, 0);
            FacilityService.SaveGroupRoomAssigns(assigns);
            string[] d = SavedTimetable.D, h = SavedTimetable.H;
            string sport = SchoolConstants.SubjectNames[13];
            // Both pairs take the first two hours of the first day, so 2م1's Arabic block and
            // 1م1's sports block overlap in time.
            cells = SavedTimetable.Lesson("1", "2م1", SavedTimetable.Ar, "S3", 0, d[0], h[0])
                .Concat(SavedTimetable.Lesson("1", "2م1", SavedTimetable.Ar, "S3", 0, d[0], h[1]))
                .Concat(SavedTimetable.Lesson("2", "1م1", "أستاذ " + sport, "SP1", 13, d[0], h[0]))
                .Concat(SavedTimetable.Lesson("2", "1م1", "أستاذ " + sport, "SP1", 13, d[0], h[1])).ToList();
            // The list is changed in place, and the grids below are read from these same cells.
            TimetableService.RemapImportedCells(cells);
            Assert.Empty(SavedTimetable.Grid(cells, TimetableKind.Room, "S3"));
            Assert.Equal(2, SavedTimetable.Grid(cells, TimetableKind.Room, "S1").Length);
        }

        [Fact]
        public void ExportWithoutAssignmentsGivesTheProgramsMessage()
        {
            TestDb.Fresh();
            TestSchool.BuildSmall();
            SchoolDataService.SaveAssignments(new List<Assignment>());

            Assert.False(FetExportService.Generate(AppPaths.CurrentFet, out string message));
            Assert.Equal("لا يوجد إسناد. أسند الأساتذة إلى الأفواج والمواد أولاً.", message);
            // A refused export writes no .fet file.
            Assert.False(File.Exists(AppPaths.CurrentFet));
        }

        [Fact]
        public void ARunTheEngineRejectsGivesTheEnginesReason()
        {
            TestDb.Fresh();
            TestSchool.BuildSmall();
            // TeacherConstraintsPage: the Arabic teacher is never available.
            Teacher arabic = SchoolDataService.LoadTeachers().First(t => t.Subjects[SchoolConstants.SubjectAr]);
            ScheduleConfig schedule = ScheduleService.Load();
            // Every active day crossed with every active lesson hour becomes an unavailable slot,
            // so the teacher has no free hour. For example, 5 days by 6 hours gives 30 slots.
            var na = TimeConstraintsService.ActiveDayNames(schedule)
                .SelectMany(d => TimeConstraintsService.ActiveLessonHours(schedule), (d, h) => new TeacherTimeSlot { TeacherId = arabic.Id, DayName = d, HourName = h.Name })
                .ToList();
            TimeConstraintsService.SaveTeacherNA(na);
            // The export does not detect the conflict; only the engine run does.
            Assert.True(FetExportService.Generate(AppPaths.CurrentFet, out string exportMessage), exportMessage);

            FetRunResult run = FetRunnerService.Run(AppPaths.CurrentFet, 0, CancellationToken.None, null, FetRandomSeed.Create(1), 1);

            Assert.False(run.Success);
            Assert.StartsWith("تعذّر توليد الجدول.", run.Message);
            Assert.Contains(arabic.Name, run.Message);
        }

        [Fact]
        public async Task ARaceOfTwoEnginesHasOneWinner()
        {
            TestDb.Fresh();
            TestSchool.BuildSmall();
            Assert.True(FetExportService.Generate(AppPaths.CurrentFet, out string exportMessage), exportMessage);
            // Leftover race folders are cleared first, and then this run's folder is made under
            // the race directory.
            WorkCleanupService.ClearAllRaceFolders(null);
            string raceRoot = Path.Combine(AppPaths.WorkDirectory, "race", "test-run");
            Directory.CreateDirectory(raceRoot);

            FetRunResult winner = null;
            using (var raceCts = new CancellationTokenSource())
            {
                // Two runs with seeds 1 and 2 share one token, and each writes to its own folder
                // under the race root, w01 or w02.
                var tasks = Enumerable.Range(1, 2).Select(w => Task.Run(() => FetRunnerService.Run(
                    AppPaths.CurrentFet, 0, raceCts.Token, Path.Combine(raceRoot, "w" + w.ToString("00")), FetRandomSeed.Create(w), w))).ToArray();
                var pending = new List<Task<FetRunResult>>(tasks);
                // The first success wins and stops the other engine.
                while (pending.Count > 0 && winner == null)
                {
                    Task<FetRunResult> done = await Task.WhenAny(pending);
                    pending.Remove(done);
                    FetRunResult res = await done;
                    if (res.Success)
                    {
                        winner = res;
                        raceCts.Cancel();
                    }
                }
                // Waits for the cancelled loser as well, so no engine is still writing when the
                // token source is disposed and the folders are deleted.
                await Task.WhenAll(tasks);
            }

            Assert.NotNull(winner);
            Assert.StartsWith(raceRoot, winner.ResultDirectory);
            Assert.True(TimetableService.LoadFromFetOutput(winner.ResultDirectory, AppPaths.CurrentFet, out List<TimetableCell> cells, out string loadError, true), loadError);
            TimetableGenerationStore.SaveBatch(new List<TimetableGenerationInfo> { new TimetableGenerationInfo { Index = 1, Cells = cells, IsActive = true } }, 1);
            TimetableService.Save(cells);
            // The race root is deleted before the sweep of all race folders, and afterwards it
            // must be gone.
            WorkCleanupService.DeleteRaceRoot(raceRoot);
            WorkCleanupService.ClearAllRaceFolders(null);

            Assert.Single(TimetableGenerationStore.LoadSummaries());
            Assert.False(Directory.Exists(raceRoot));
        }

        [Fact]
        public void AStoppedRunLeavesItsBestStageAndTheMissingLessons()
        {
            TestDb.Fresh();
            TestSchool.BuildSmall();
            // RoomsPage: one lab only, so the paired practicals (both halves in a lab at once)
            // never fit and the engine keeps searching.
            RoomTypeConfig[] configs = FacilityService.LoadRoomTypeConfigs();
            configs[FacilityConstants.RoomTypeLab].Count = 1;
            // SyncRoomsFromConfigs rebuilds the room list from the changed counts, so the rooms
            // and the configs are saved in agreement.
            FacilityService.SaveRooms(FacilityService.SyncRoomsFromConfigs(configs, FacilityService.LoadRooms()));
            FacilityService.SaveRoomTypeConfigs(configs);
            Assert.True(FetExportService.Generate(AppPaths.CurrentFet, out string exportMessage), exportMessage);

            FetRunResult run;
            // The token source cancels itself after 3000 ms, and that is what ends this run.
            using (var cts = new CancellationTokenSource(3000))
                run = FetRunnerService.Run(AppPaths.CurrentFet, 0, cts.Token, null, FetRandomSeed.Create(1), 1);

            Assert.True(run.Cancelled);
            Assert.Contains("highest", Path.GetFileName(run.ResultDirectory));
            // The stop path (HandleStoppedGeneration): the best stage's snapshot, cells and the
            // lessons still missing.
            string stage = FetRunnerService.FindBestStageDir(AppPaths.WorkOutput, AppPaths.CurrentFet, run.LiveProgress.HighestPlaced);
            FetLiveProgress snapshot = FetStatisticsService.ReadSnapshot(stage, AppPaths.CurrentFet, run.LiveProgress);
            // Some activities were placed but not all, which is too few to adopt.
            Assert.True(snapshot.HighestPlaced > 0 && snapshot.HighestPlaced < snapshot.TotalActivities);
            Assert.False(snapshot.MeetsAdoptThreshold);
            Assert.True(TimetableService.LoadFromFetOutput(stage, AppPaths.CurrentFet, out List<TimetableCell> cells, out string loadError, true), loadError);
            UnplacedReport unplaced = UnplacedLessonService.Build(AppPaths.CurrentFet, stage, null, snapshot);
            // Missing lessons equal the total minus the highest placed count; for example, 40
            // activities with 37 placed leave 3 missing.
            Assert.Equal(snapshot.TotalActivities - snapshot.HighestPlaced, unplaced.MissingActivities);
            // At least one missing lesson is a practical, which is what the single lab should
            // cause.
            Assert.Contains(unplaced.Activities, a => a.Subject.Contains("أعمال تطبيقية"));
            Assert.Contains("تم إيقاف التوليد.", FetStatisticsService.FormatStopReport(snapshot));
        }
    }
}

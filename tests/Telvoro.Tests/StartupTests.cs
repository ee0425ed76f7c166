/*
 * Checks what a first start produces, and two routines that run around start-up: creating the
 * database with its seeded curriculum and week, the guard in front of the timetable page before
 * activation, and pruning of the work folders. Each test begins from TestDb.Fresh, which leaves a
 * database file in place.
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
    public class StartupTests
    {
        [Fact]
        public void EnsureReadyCreatesTheDatabaseWithTheOfficialSeeds()
        {
            TestDb.Fresh();

            // TestDb.Fresh leaves a database file at the configured path.
            Assert.True(File.Exists(AppPaths.Database));
            var curriculum = CurriculumService.Load();
            // The seeded curriculum gives level 0 a positive weekly total, and the seeded week has
            // days.
            Assert.True(CurriculumService.LevelWeeklyTotal(curriculum, 0) > 0);
            Assert.True(ScheduleService.Load().DayCount > 0);
        }

        [Fact]
        public void TimetablePageOpensWithoutActivationUntilATimetableIsSaved()
        {
            TestDb.Fresh();

            // MainWindow.Navigate("Timetable") goes through this guard first.
            Assert.True(ActivationService.EnsureTimetablePageAccess());
            // The page opens while no generated timetable is saved.
            Assert.False(TimetableGenerationStore.HasSavedGeneratedTimetables());

            TimetableService.Save(new List<TimetableCell>
            {
                new TimetableCell { Kind = TimetableKind.Group, Name = "1م1", DayName = "الأحد", HourName = "08:00", Subject = "الرياضيات" },
            });
            // Saving any timetable cells counts as a saved generated timetable, while activation
            // stays off.
            Assert.True(TimetableGenerationStore.HasSavedGeneratedTimetables());
            Assert.False(ActivationService.IsActivated());
        }

        [Fact]
        public void AutoPruneKeepsTheNewestResultsAndTheBestStage()
        {
            TestDb.Fresh();
            string timetables = AppPaths.WorkTimetables;
            // Seven result folders, each one minute older than the one before it, in the listed
            // order.
            var names = new[] { "current", "old1", "old2", "old3", "current-highest-5", "current-highest-9", "current-current" };
            for (int i = 0; i < names.Length; i++)
            {
                var dir = Directory.CreateDirectory(Path.Combine(timetables, names[i]));
                // Setting the write time gives the prune a fixed age order.
                dir.LastWriteTimeUtc = DateTime.UtcNow.AddMinutes(-i);
            }
            string oldPrint = Path.Combine(AppPaths.WorkPrint, "old.html");
            File.WriteAllText(oldPrint, "x");
            // A print file dated three days back.
            File.SetLastWriteTime(oldPrint, DateTime.Now.AddDays(-3));

            WorkCleanupService.AutoPrune();

            // Old3, the oldest plain result, and the lower-numbered highest stage are removed; the
            // three newest folders, the current-current folder and the higher stage stay.
            Assert.Equal(new[] { "current", "current-current", "current-highest-9", "old1", "old2" },
                Directory.GetDirectories(timetables).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The three-day-old print file is deleted.
            Assert.False(File.Exists(oldPrint));
        }
    }
}

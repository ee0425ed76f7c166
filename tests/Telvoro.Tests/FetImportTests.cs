/*
 * Checks the FET import round trip. A small school is exported and solved by the engine, the
 * database is wiped, and the engine's result file is brought back through Prepare and Adopt.
 * Groups, assignments and lessons must then match what was exported. A second test checks the
 * messages for a file that holds no FET results and for one that is not XML.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Tests
{
    /// <summary>
    /// Job 31: TimetablePage.ImportFet_Click → FetImportService.Prepare, the mapping dialog's rows,
    /// FetImportService.Adopt.
    /// </summary>
    public class FetImportTests
    {
        [Fact]
        public void ImportsEngineResultIntoWipedSchool()
        {
            TestDb.Fresh();
            TestSchool.BuildSmall();
            // Recorded before the wipe, to compare with what the import restores.
            string[] assigned = AssignedNames();
            Assert.True(FetExportService.Generate(AppPaths.CurrentFet, out string message), message);
            // The results go outside the work folder, which the wipe below deletes.
            string outputDir = Path.Combine(AppPaths.AppDirectory, "fet-import-output");
            if (Directory.Exists(outputDir))
                Directory.Delete(outputDir, true);
            FetRunResult run = FetRunnerService.Run(AppPaths.CurrentFet, 0, CancellationToken.None, outputDir, FetRandomSeed.Create(1), 1);
            Assert.True(run.Success, run.Message);
            // Exactly one subgroups result file is expected; it is the file the import is given,
            // as a user would pick it in the dialog.
            string picked = Directory.GetFiles(run.ResultDirectory, "*_subgroups.xml").Single();

            // The school is wiped again, so everything Adopt brings back must come from the picked
            // file.
            TestDb.Fresh();
            FetImportDraft draft = FetImportService.Prepare(picked);
            Assert.True(draft.Success, draft.Message);
            // The rows as the dialog shows them pass its OK checks untouched.
            Assert.Contains(draft.Rows, r => r.IsMapped);
            Assert.DoesNotContain(draft.Rows, r => r.UsedInTimetable && !r.IsMapped);
            Assert.DoesNotContain(draft.SubjectRows, r => r.UsedInTimetable && !r.IsMapped);
            Assert.DoesNotContain(draft.DayRows, r => r.UsedInTimetable && !r.IsMapped);
            Assert.DoesNotContain(draft.HourRows, r => r.UsedInTimetable && !r.IsMapped);
            FetImportResult result = FetImportService.Adopt(draft);

            Assert.True(result.Success, result.Message);
            Assert.Equal(new[] { 2, 1, 0, 0 }, SchoolDataService.LoadGroupCounts());
            // Compared as sorted strings that carry the teacher's name, so the check does not rest
            // on teachers keeping their ids through the import.
            Assert.Equal(assigned, AssignedNames());
            ScheduleConfig schedule = ScheduleService.Load();
            // Only active days and hours within DayCount and HourCount count as slots, and every
            // imported lesson must sit in one of them.
            string[] days = schedule.Days.Take(schedule.DayCount).Where(d => d != null && d.Active).Select(d => d.Name).ToArray();
            string[] hours = schedule.Hours.Take(schedule.HourCount).Where(h => h != null && h.Active).Select(h => h.Name).ToArray();
            var lessons = TimetableService.Load().Where(c => c.Kind == TimetableKind.Group).ToList();
            Assert.Equal(result.LessonCount, lessons.Count);
            // ParentGroupName reduces each lesson's group name to its parent group, so the
            // distinct sorted list names the groups that received lessons.
            Assert.Equal(new[] { "1م1", "1م2", "2م1" },
                lessons.Select(c => TimetableService.ParentGroupName(c.Name)).Distinct().OrderBy(n => n).ToArray());
            Assert.All(lessons, c => Assert.True(days.Contains(c.DayName) && hours.Contains(c.HourName), c.DayName + " " + c.HourName));
        }

        /// <summary>"level/group/subject/teacher name" of every assignment, sorted.</summary>
        private static string[] AssignedNames()
        {
            List<Teacher> teachers = SchoolDataService.LoadTeachers();
            // Ordinal sorting keeps the order, and so the equality check, independent of the
            // current culture.
            return SchoolDataService.LoadAssignments()
                .Select(a => a.LevelIndex + "/" + a.GroupNum + "/" + a.SubjectIndex + "/" + SchoolDataService.TeacherNameById(teachers, a.TeacherId))
                .OrderBy(s => s, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void FileThatIsNotFetGetsMessage()
        {
            TestDb.Fresh();
            string text = Path.Combine(AppPaths.WorkDirectory, "notes.txt");
            File.WriteAllText(text, "not a timetable");
            string broken = Path.Combine(AppPaths.WorkDirectory, "broken.fet");
            File.WriteAllText(broken, "not xml");

            // Plain text fails before parsing, with the no-results message. A .fet that is not XML
            // fails while being read. StartsWith leaves room for detail after each prefix.
            FetImportDraft fromText = FetImportService.Prepare(text);
            FetImportDraft fromBroken = FetImportService.Prepare(broken);

            Assert.False(fromText.Success);
            Assert.StartsWith("لم يُعثر على نتائج فيت.", fromText.Message);
            Assert.False(fromBroken.Success);
            Assert.StartsWith("تعذّر قراءة ملف FET: ", fromBroken.Message);
        }
    }
}

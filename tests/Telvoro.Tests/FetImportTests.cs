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
            int teacherCount = SchoolDataService.LoadTeachers().Count;
            int assignmentCount = SchoolDataService.LoadAssignments().Count;
            Assert.True(FetExportService.Generate(AppPaths.CurrentFet, out string message), message);
            // The results go outside the work folder, which the wipe below deletes.
            string outputDir = Path.Combine(AppPaths.AppDirectory, "fet-import-output");
            if (Directory.Exists(outputDir))
                Directory.Delete(outputDir, true);
            FetRunResult run = FetRunnerService.Run(AppPaths.CurrentFet, 120, CancellationToken.None, outputDir, null);
            Assert.True(run.Success, run.Message);
            string picked = Directory.GetFiles(run.ResultDirectory, "*_subgroups.xml").Single();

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
            Assert.Equal(teacherCount, SchoolDataService.LoadTeachers().Count);
            Assert.Equal(assignmentCount, SchoolDataService.LoadAssignments().Count);
            var groupCells = TimetableService.Load().Where(c => c.Kind == TimetableKind.Group).ToList();
            Assert.Equal(result.LessonCount, groupCells.Count);
            Assert.Equal(3, groupCells.Select(c => c.Name).Distinct().Count());
        }

        [Fact]
        public void FileThatIsNotFetGetsMessage()
        {
            TestDb.Fresh();
            string text = Path.Combine(AppPaths.WorkDirectory, "notes.txt");
            File.WriteAllText(text, "not a timetable");
            string broken = Path.Combine(AppPaths.WorkDirectory, "broken.fet");
            File.WriteAllText(broken, "not xml");

            FetImportDraft fromText = FetImportService.Prepare(text);
            FetImportDraft fromBroken = FetImportService.Prepare(broken);

            Assert.False(fromText.Success);
            Assert.StartsWith("لم يُعثر على نتائج فيت.", fromText.Message);
            Assert.False(fromBroken.Success);
            Assert.StartsWith("تعذّر قراءة ملف FET: ", fromBroken.Message);
        }
    }
}

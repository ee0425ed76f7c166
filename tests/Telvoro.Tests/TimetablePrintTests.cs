using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Zensalix.Models;
using Zensalix.Services;
using Xunit;

namespace Zensalix.Tests
{
    /// <summary>
    /// Jobs 35 and 14's print: the HTML that HtmlDirectPrintService writes for one entity, all
    /// entities and the vacant rooms, laid out as the print settings say. Printing itself needs
    /// activation, so these start behind that check with the builders it calls.
    /// </summary>
    public class TimetablePrintTests
    {
        /// <summary>Rows of the first table after marker, each split into its cells' decoded text.</summary>
        private static string[][] Table(string html, string marker)
        {
            int start = html.IndexOf(marker, StringComparison.Ordinal);
            string table = html.Substring(start, html.IndexOf("</table>", start, StringComparison.Ordinal) - start);
            return Regex.Split(table, "<tr[^>]*>").Skip(1)
                .Select(row => Regex.Split(row, "<t[hd][^>]*>").Skip(1).Select(c => WebUtility.HtmlDecode(Regex.Replace(c, "<[^>]+>", " ")).Trim()).ToArray())
                .ToArray();
        }

        [Fact]
        public void OneGroupPrintsItsLessonsWithDaysAsRowsOrAsColumnsAsTheSettingsSay()
        {
            SavedTimetable.BuildSchool();
            SavedTimetable.Save(SavedTimetable.Lessons());
            var cells = TimetableService.Load();
            string arabic = SchoolConstants.SubjectNames[0];

            // PrintButton_Click with the default settings: days as rows, teacher and room shown.
            var grid = Table(TimetablePrintService.BuildHtml(cells, TimetableKind.Group, "1م1", PrintSettingsService.CurrentTableLayout()), "<table class=\"grid\"");
            Assert.Equal("اليوم", grid[0][0]);
            Assert.Equal(SavedTimetable.D[0], grid[1][0]);
            Assert.Equal(arabic + "  " + SavedTimetable.Ar + " — S1", grid[1][1]);
            Assert.DoesNotContain(grid.SelectMany(r => r), c => c.Contains(SchoolConstants.SubjectNames[4]));

            // PrintSettingsDialog: days as columns, without the room.
            PrintSettingsService.Save(new PrintContentSettings { TableLayout = PrintTableLayout.DaysAsColumns, GroupShowRoom = false });
            grid = Table(TimetablePrintService.BuildHtml(cells, TimetableKind.Group, "1م1", PrintSettingsService.CurrentTableLayout()), "<table class=\"grid\"");
            Assert.Equal(new[] { "الساعة" }.Concat(SavedTimetable.D), grid[0]);
            Assert.StartsWith(SavedTimetable.H[0], grid[1][0]);
            Assert.Equal(arabic + "  " + SavedTimetable.Ar, grid[1][1]);
        }

        [Fact]
        public void PrintAllGivesOneSheetPerEntityAndPrintingNeedsActivation()
        {
            SavedTimetable.BuildSchool();
            SavedTimetable.Save(SavedTimetable.Lessons());
            var cells = TimetableService.Load();

            // PrintAllButton_Click in the teacher view (TeacherTimetableDialog prints one of them).
            string html = WebUtility.HtmlDecode(TimetablePrintService.BuildAllHtml(cells, TimetableKind.Teacher, PrintTableLayout.DaysAsRows));
            Assert.Equal(3, Regex.Matches(html, "<div class=\"sheet\">").Count);
            foreach (string teacher in new[] { SavedTimetable.Ar, SavedTimetable.Fr, SavedTimetable.Ma })
                Assert.Contains("<div class=\"tname-under\">" + teacher + "</div>", html);
            string arabicSheet = html.Substring(html.IndexOf("<div class=\"tname-under\">" + SavedTimetable.Ar, StringComparison.Ordinal));
            var grid = Table(arabicSheet, "<table class=\"grid\"");
            Assert.Equal("1م1  S1", grid[1][1]);
            Assert.Equal("1م2  S2", grid[2][1]);

            // Without activation HtmlDirectPrintService refuses before writing the page.
            Assert.Throws<InvalidOperationException>(() => HtmlDirectPrintService.PrintAllTimetables(cells, TimetableKind.Teacher));
            Assert.False(Directory.Exists(AppPaths.WorkPrint) && Directory.GetFiles(AppPaths.WorkPrint).Any());
        }

        [Fact]
        public void TheVacantRoomsSheetListsTheRoomsFreeAtEachHour()
        {
            SavedTimetable.BuildSchool();
            SavedTimetable.Save(SavedTimetable.Lessons());
            var rooms = FacilityService.LoadRooms().Select(r => r.Name).ToList();

            // PrintVacantRoomsButton_Click: hours as rows, days as columns.
            var table = Table(TimetablePrintService.BuildVacantRoomsHtml(TimetableService.Load()), "<table class=\"vacant\"");
            Assert.Equal(new[] { "التوقيت" }.Concat(SavedTimetable.D), table[0]);
            string busyS1 = table[1][1];
            Assert.StartsWith((rooms.Count - 1) + " شاغرة", busyS1);
            Assert.DoesNotContain("S1", busyS1);
            Assert.Contains("S2", busyS1);
            Assert.Equal("جميع القاعات شاغرة", table[2][1]);
            Assert.DoesNotContain("S2", table[1][2]);
        }
    }
}

using System.IO;
using System.Linq;
using Xunit;
using Zensalix.Models;
using Zensalix.Services;

namespace Zensalix.Tests
{
    public class ZzFetImportExploreTmp
    {
        [Fact]
        public void Explore()
        {
            TestDb.Fresh();
            var sb = new System.Text.StringBuilder();
            var draft = FetImportService.Prepare("/tmp/art-import/fetrun/out_2l/timetables/twolabs/twolabs_subgroups.xml");
            sb.AppendLine(draft.Success + " " + draft.Message + " fet=" + draft.FetFile + " dir=" + draft.ResultDirectory);
            foreach (var r in draft.Rows) sb.AppendLine("G " + r.FetName + " y=" + r.YearName + " k=" + r.Kind + " A=" + r.FetHalfAName + " B=" + r.FetHalfBName + " used=" + r.UsedInTimetable + " map=" + r.IsMapped + " L" + r.LevelIndex + " n" + r.GroupNum);
            foreach (var r in draft.SubjectRows) sb.AppendLine("S " + r.FetName + " used=" + r.UsedInTimetable + " map=" + r.IsMapped + " " + r.SubjectIndex + "/" + r.ComponentIndex + " sug=" + string.Join(",", r.Suggestions));
            foreach (var r in draft.DayRows) sb.AppendLine("D " + r.FetName + " used=" + r.UsedInTimetable + " map=" + r.IsMapped + " " + r.DayIndex + "/" + r.PeriodIndex + " " + r.ResolvedDayName);
            foreach (var r in draft.HourRows) sb.AppendLine("H " + r.FetName + " used=" + r.UsedInTimetable + " map=" + r.IsMapped + " " + r.MorningName + "/" + r.EveningName);
            sb.AppendLine("DayOptions=" + string.Join(",", FetDayMapRow.DayOptions) + " Hours=" + string.Join(",", FetHourMapRow.HourComboOptions));
            if (draft.Success)
            {
                var res = FetImportService.Adopt(draft);
                sb.AppendLine(res.Success + " " + res.Message);
                sb.AppendLine("counts " + string.Join(",", SchoolDataService.LoadGroupCounts()));
                foreach (var t in SchoolDataService.LoadTeachers()) sb.AppendLine("T " + t.Id + " " + t.Name + " " + SchoolDataService.SubjectFlagsToString(t.Subjects));
                foreach (var a in SchoolDataService.LoadAssignments()) sb.AppendLine("A " + a.LevelIndex + " " + a.GroupNum + " " + a.SubjectIndex + " " + a.TeacherId);
                var cells = TimetableService.Load();
                sb.AppendLine("cells " + cells.Count + " groupcells " + cells.Count(c => c.Kind == TimetableKind.Group));
                foreach (var c in cells.Take(12)) sb.AppendLine("C " + c.Kind + " " + c.Name + " " + c.DayName + " " + c.HourName + " " + c.Subject + " " + c.SubjectId + " " + c.Teacher + " " + c.Room + " " + c.Students);
                var sched = ScheduleService.Load();
            }
            File.WriteAllText("/tmp/art-import/explore.txt", sb.ToString());
        }
    }
}

/*
 * Loads the saved assignments, teachers and curriculum, turns each assignment into a display row
 * of names and hours, sorts the rows, and then either renders a right-to-left HTML page for
 * HtmlDirectPrintService or writes a ClosedXML workbook. Print and ExportExcel each call BuildRows
 * themselves, so each one reads the data again and nothing is kept between calls. The only thing
 * the two outputs share is Headers, which fixes the column order of the sheet and of the printed
 * table. OpenFile stands apart and is meant for a path that ExportExcel returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ClosedXML.Excel;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>
    /// Prints the saved teacher assignments and exports them to an Excel workbook. Both read the
    /// database, so the page saves its list first. One row per assignment: teacher, level, group,
    /// subject and the subject's weekly hours in that level's curriculum.
    /// </summary>
    public static class AssignmentPrintExportService
    {
        /// <summary>
        /// The order here must match the cells that ExportExcel writes (columns 1 to 5) and the td
        /// cells in BuildHtml. Headers.Length also sets the width of the styled ranges, so a new
        /// header needs a matching cell in both places.
        /// </summary>
        private static readonly string[] Headers = { "الأستاذ", "المستوى", "الفوج", "المادة", "الحجم الساعي" };

        /// <summary>
        /// Values are already resolved for display. Hours stays an int so that the Excel cell holds
        /// a number rather than text.
        /// </summary>
        private class Row
        {
            public string Teacher;
            public string Level;
            public string Group;
            public string Subject;
            public int Hours;
        }

        /// <summary>
        /// Writes the assignments as an HTML page and opens it for printing through
        /// HtmlDirectPrintService, which also checks activation. Returns the page's path.
        /// </summary>
        public static string Print()
        {
            var rows = BuildRows();
            // An empty list throws before anything is written, so the caller never gets a page
            // that has only the header.
            if (rows.Count == 0)
                throw new InvalidOperationException("لا يوجد إسناد حالي للطباعة.");
            return HtmlDirectPrintService.PrintHtml(BuildHtml(rows), "assignments_print");
        }

        /// <summary>
        /// Writes the assignments to an .xlsx file: a header row, then one row per assignment.
        /// A blank path writes a new time-stamped file in the print work folder. Returns the full
        /// path written.
        /// </summary>
        public static string ExportExcel(string path)
        {
            var rows = BuildRows();
            // This check comes before any folder is created or any file is saved, so an empty
            // export leaves nothing on disk.
            if (rows.Count == 0)
                throw new InvalidOperationException("لا يوجد إسناد حالي للتصدير.");

            if (string.IsNullOrWhiteSpace(path))
            {
                AppPaths.EnsureWorkDirectories();
                // The name is precise to the second, so two exports in the same second produce the
                // same name.
                path = Path.Combine(AppPaths.WorkPrint,
                    "assignments_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".xlsx");
            }
            // A relative path is resolved against the process's current directory, so the path
            // returned is always absolute.
            path = Path.GetFullPath(path);
            var dir = Path.GetDirectoryName(path);
            // GetDirectoryName gives null for a root path, and this guard keeps CreateDirectory
            // from being called with it. CreateDirectory does nothing for a folder that already
            // exists.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // The using block disposes the workbook once SaveAs has run, even if saving throws.
            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("الإسناد");
                // The sheet reads from right to left, which suits the Arabic headers and names, so
                // column 1 appears at the right edge.
                ws.RightToLeft = true;
                // ClosedXML cells are 1-based, so array index c goes to column c + 1: Headers[0]
                // lands in A1 and Headers[4] in E1.
                for (int c = 0; c < Headers.Length; c++)
                    ws.Cell(1, c + 1).Value = Headers[c];
                var header = ws.Range(1, 1, 1, Headers.Length);
                header.Style.Font.Bold = true;
                header.Style.Fill.BackgroundColor = XLColor.FromArgb(0xF0, 0xF0, 0xF0);

                // Data starts on sheet row 2 because row 1 holds the header, so rows[0] goes to
                // row 2 and rows[4] to row 6.
                for (int r = 0; r < rows.Count; r++)
                {
                    var row = rows[r];
                    ws.Cell(r + 2, 1).Value = row.Teacher;
                    ws.Cell(r + 2, 2).Value = row.Level;
                    ws.Cell(r + 2, 3).Value = row.Group;
                    ws.Cell(r + 2, 4).Value = row.Subject;
                    ws.Cell(r + 2, 5).Value = row.Hours;
                }

                // The range covers the header plus every data row. With 5 assignments it runs from
                // row 1 to row 6 across 5 columns, so borders and centring also apply to the
                // header.
                var table = ws.Range(1, 1, rows.Count + 1, Headers.Length);
                table.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                table.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                table.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                // Fixed widths: measuring text would need the fonts, which may be missing.
                ws.Column(1).Width = 30;
                ws.Column(2).Width = 24;
                ws.Column(3).Width = 10;
                ws.Column(4).Width = 24;
                ws.Column(5).Width = 14;
                // Freezing row 1 keeps the header in view while the user scrolls through the data
                // rows.
                ws.SheetView.FreezeRows(1);
                wb.SaveAs(path);
            }
            return path;
        }

        /// <summary>Opens a written file with the program the system associates with it.</summary>
        public static void OpenFile(string path)
        {
            // A blank or missing path throws FileNotFoundException before any process starts.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                throw new FileNotFoundException("الملف غير موجود.", path);
            // UseShellExecute = true makes the shell open the file with its associated program
            // instead of trying to run it as an executable. On .NET Core the default is false, so
            // the flag must be set.
            Process.Start(new ProcessStartInfo
            {
                FileName = Path.GetFullPath(path),
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Ordered by teacher name, then level, group and subject. An unknown teacher shows as a
        /// dash; an index outside the level or subject lists shows its number.
        /// </summary>
        private static List<Row> BuildRows()
        {
            // A null load becomes an empty list, so missing data leads to the "nothing to print or
            // export" exceptions rather than a NullReferenceException. A null curriculum is
            // handled later by WeeklyHours.
            var assignments = SchoolDataService.LoadAssignments() ?? new List<Assignment>();
            var teachers = SchoolDataService.LoadTeachers() ?? new List<Teacher>();
            var curriculum = CurriculumService.Load();

            // The anonymous pair keeps the Assignment next to its Row so that sorting uses the raw
            // indices. A level therefore sorts by its index, not by its display name. A level
            // outside the names shows as index + 1 (index 9 shows "10"), while a subject shows its
            // raw index (12 shows "12").
            return assignments
                .Select(a => new
                {
                    A = a,
                    Row = new Row
                    {
                        Teacher = SchoolDataService.TeacherNameById(teachers, a.TeacherId),
                        Level = a.LevelIndex >= 0 && a.LevelIndex < SchoolConstants.LevelNames.Length
                            ? SchoolConstants.LevelNames[a.LevelIndex]
                            : (a.LevelIndex + 1).ToString(),
                        Group = SchoolConstants.GroupCode(a.LevelIndex, a.GroupNum),
                        Subject = a.SubjectIndex >= 0 && a.SubjectIndex < SchoolConstants.SubjectNames.Length
                            ? SchoolConstants.SubjectNames[a.SubjectIndex]
                            : a.SubjectIndex.ToString(),
                        Hours = WeeklyHours(curriculum, a.LevelIndex, a.SubjectIndex)
                    }
                })
                .OrderBy(x => x.Row.Teacher, StringComparer.CurrentCulture)
                .ThenBy(x => x.A.LevelIndex)
                .ThenBy(x => x.A.GroupNum)
                .ThenBy(x => x.A.SubjectIndex)
                .Select(x => x.Row)
                .ToList();
        }

        /// <summary>
        /// Rows of the array are levels and columns are subjects, and both indices are checked
        /// against the real array sizes. In a 4 by 10 array, level 2 with subject 5 reads entry
        /// [2,5], while level 4 gives 0. A null array or a null entry also gives 0.
        /// </summary>
        private static int WeeklyHours(CurriculumEntry[,] curriculum, int level, int subject)
        {
            if (curriculum == null || level < 0 || level >= curriculum.GetLength(0)
                || subject < 0 || subject >= curriculum.GetLength(1))
                return 0;
            return curriculum[level, subject]?.ScheduleUnits ?? 0;
        }

        private static string BuildHtml(List<Row> rows)
        {
            var inst = InstitutionService.Load();
            // A blank institution name falls back to a fixed label. The commune and wilaya are
            // added only when they are not blank, so a name plus a wilaya gives "name - wilaya".
            var schoolName = string.IsNullOrWhiteSpace(inst.Name) ? "حصة" : inst.Name.Trim();
            var parts = new List<string> { schoolName };
            if (!string.IsNullOrWhiteSpace(inst.Commune)) parts.Add(inst.Commune.Trim());
            if (!string.IsNullOrWhiteSpace(inst.Wilaya)) parts.Add(inst.Wilaya.Trim());

            var html = new StringBuilder();
            // The print-color-adjust rule keeps the grey header background when printing. The
            // thead rule repeats the header on every printed page, and page-break-inside keeps
            // each row whole on one A4 page.
            html.Append("<!DOCTYPE html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"/><title>")
                .Append("إسناد الأساتذة</title><style>")
                .Append("@page{size:A4 portrait;margin:10mm}")
                .Append("html,body{-webkit-print-color-adjust:exact;print-color-adjust:exact}")
                .Append("body{font-family:'Cairo',Tahoma,'Segoe UI',Arial;margin:0;color:#000;background:#fff;font-size:10pt}")
                .Append(".hdr{text-align:center;margin-bottom:12px}")
                .Append(".republic{font-size:12pt;font-weight:bold}")
                .Append(".school{font-size:11pt;margin-top:4px}")
                .Append(".title{font-size:18pt;font-weight:bold;margin-top:10px}")
                .Append("table{border-collapse:collapse;width:100%}")
                .Append("th,td{border:1px solid #000;padding:4px;text-align:center}")
                .Append("thead th{background:#f0f0f0}")
                .Append("thead{display:table-header-group}tr{page-break-inside:avoid}")
                .Append("</style></head><body>");
            html.Append("<div class=\"hdr\">")
                .Append("<div class=\"republic\">الجمهورية الجزائرية الديمقراطية الشعبية</div>")
                .Append("<div class=\"school\">").Append(Escape(string.Join(" - ", parts))).Append("</div>")
                .Append("<div class=\"title\">إسناد الأساتذة</div>")
                .Append("</div>");

            html.Append("<table><thead><tr>");
            foreach (var h in Headers)
                html.Append("<th>").Append(Escape(h)).Append("</th>");
            html.Append("</tr></thead><tbody>");
            foreach (var r in rows)
            {
                // Every text cell goes through Escape. Hours is an int, so it is appended directly
                // and cannot carry markup.
                html.Append("<tr><td>").Append(Escape(r.Teacher))
                    .Append("</td><td>").Append(Escape(r.Level))
                    .Append("</td><td>").Append(Escape(r.Group))
                    .Append("</td><td>").Append(Escape(r.Subject))
                    .Append("</td><td>").Append(r.Hours)
                    .Append("</td></tr>");
            }
            html.Append("</tbody></table></body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Null becomes an empty cell. HtmlEncode turns characters such as &lt;, &gt; and &amp;
        /// into entities, so a name cannot break the table.
        /// </summary>
        private static string Escape(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }
    }
}

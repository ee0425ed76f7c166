/*
 * Builds printable right-to-left HTML documents from timetable cells. It can produce one entity's
 * sheet, every sheet of one kind with page breaks between them, or a vacant-rooms report. Each
 * sheet filters the cells down to one entity and reads the active days and hour slots from the
 * saved schedule. It then writes a header, a lesson grid and a footer that depends on the kind
 * into one shared StringBuilder. In the grid, consecutive hours holding the same activity, or the
 * same subject for the same parent group, merge into one spanned cell. The vacant report builds a
 * set of occupied day, hour and room keys and removes those rooms from the full room list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Zensalix.Models;

namespace Zensalix.Services
{
    public static class TimetablePrintService
    {
        /// <summary>
        /// Name given to break slots. Grid code checks IsBreak before looking up cells, so this
        /// name is never used to find lessons.
        /// </summary>
        private const string PeriodBreak = "#PERIOD_BREAK#";

        /// <summary>
        /// Produces a complete document with one sheet for the named entity. The sheet is not
        /// wrapped in a .sheet div, so no forced page break follows it.
        /// </summary>
        public static string BuildHtml(IList<TimetableCell> cells, TimetableKind kind, string name, PrintTableLayout layout)
        {
            // A blank name would match no cells and print an empty grid, so it is rejected before
            // any HTML is built.
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("اختر عنصراً للطباعة.", "name");

            // The title combines the kind label with the untrimmed name, and BeginDocument escapes
            // it.
            var html = BeginDocument(SheetTitle(kind, name));
            AppendSheet(html, cells, kind, name, layout);
            html.Append("</body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Produces one document holding a sheet for every entity of the given kind, in the order
        /// TimetableService.CollectEntityNames returns them.
        /// </summary>
        public static string BuildAllHtml(IList<TimetableCell> cells, TimetableKind kind, PrintTableLayout layout)
        {
            // Zero entities means the cells hold nothing printable for this kind. The method
            // throws rather than return a document with no sheets.
            var entities = TimetableService.CollectEntityNames(cells, kind);
            if (entities.Count == 0)
                throw new InvalidOperationException("لا توجد جداول للطباعة. ولّد الجدول أولاً.");

            var html = BeginDocument("جداول التوقيت — " + KindTitle(kind));
            for (int i = 0; i < entities.Count; i++)
            {
                // Each sheet sits in a .sheet div. The stylesheet forces a page break after each
                // one except the last, so every entity starts on a new printed page.
                html.Append("<div class=\"sheet\">");
                AppendSheet(html, cells, kind, entities[i], layout);
                html.Append("</div>");
            }
            html.Append("</body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Builds a single-page table with hours as rows and active days as columns. Each cell
        /// lists the rooms that have no lesson at that day and hour.
        /// </summary>
        public static string BuildVacantRoomsHtml(IList<TimetableCell> cells)
        {
            // The vacant report uses only the schedule's active days. Days that appear only in
            // cells are left out here, unlike CollectDays, which adds them for sheets.
            var schedule = ScheduleService.Load();
            var days = CollectActiveDays(schedule);
            // Break slots are dropped, because free rooms during a break are not reported. The
            // table therefore has no break rows.
            var hours = CollectHourSlots(schedule).Where(h => !h.IsBreak).ToList();
            // Room names come from both the facility list and the cells. A room that only appears
            // in a lesson still gets reported.
            var rooms = CollectAllRoomNames(cells);
            if (rooms.Count == 0)
                throw new InvalidOperationException("لا توجد قاعات معرّفة لطباعة تقرير الشغور.");
            if (days.Count == 0 || hours.Count == 0)
                throw new InvalidOperationException("جدول الأيام/الساعات غير مكتمل.");

            // Built once, then tested for each day, hour and room combination. This avoids
            // rescanning the cells for every table cell.
            var occupied = BuildOccupiedRoomSet(cells);
            var institution = InstitutionService.Load();
            // The literal fallback is used when no institution name is saved. Commune and wilaya
            // are added only when present, so the line may have one, two or three parts joined by
            // " - ".
            var schoolName = string.IsNullOrWhiteSpace(institution.Name) ? "حصة" : institution.Name.Trim();
            var locParts = new List<string> { schoolName };
            if (!string.IsNullOrWhiteSpace(institution.Commune)) locParts.Add(institution.Commune.Trim());
            if (!string.IsNullOrWhiteSpace(institution.Wilaya)) locParts.Add(institution.Wilaya.Trim());
            var institutionLine = string.Join(" - ", locParts);

            var html = BeginVacantDocument("القاعات الشاغرة");
            html.Append("<div class=\"v-hdr\">");
            html.Append("<div class=\"republic\">الجمهورية الجزائرية الديمقراطية الشعبية</div>");
            html.Append("<div class=\"school\">").Append(Escape(institutionLine)).Append("</div>");
            html.Append("<div class=\"v-title\">القاعات الشاغرة</div>");
            html.Append("</div>");

            html.Append("<table class=\"vacant\"><thead><tr>");
            html.Append("<th class=\"time-col\">التوقيت</th>");
            foreach (var d in days)
                html.Append("<th>").Append(Escape(d)).Append("</th>");
            html.Append("</tr></thead><tbody>");

            foreach (var hour in hours)
            {
                html.Append("<tr>");
                html.Append("<th class=\"time-col\">").Append(Escape(hour.Label)).Append("</th>");
                foreach (var day in days)
                {
                    // A room is vacant when its key is absent from the occupied set. OccupancyKey
                    // trims every part, and the set ignores case, so small spelling differences in
                    // case or spacing still match.
                    var vacant = rooms.Where(room => !occupied.Contains(OccupancyKey(day, hour.Name, room))).ToList();
                    html.Append("<td>");
                    // Passing the full room count lets the formatter print a single "all free"
                    // line instead of listing every room.
                    html.Append(FormatVacantCell(vacant, rooms.Count));
                    html.Append("</td>");
                }
                html.Append("</tr>");
            }
            html.Append("</tbody></table>");

            html.Append("<div class=\"sign\">ختم وتوقيع السيد مدير المؤسسة</div>");
            html.Append("</body></html>");
            return html.ToString();
        }

        /// <summary>
        /// Returns the inner HTML for one vacant-report cell. It is empty when no room is free.
        /// When every room is free it is a single all-free line. Otherwise it is a count line
        /// followed by the escaped, comma-separated names. For example, 3 free rooms out of 10 give
        /// a count of 3 and three names.
        /// </summary>
        private static string FormatVacantCell(IList<string> vacant, int totalRooms)
        {
            if (vacant == null || vacant.Count == 0) return string.Empty;
            // vacant is a subset of the room list, so it can only equal totalRooms, never exceed
            // it. The >= test covers the equal case.
            if (vacant.Count >= totalRooms)
                return "<div class=\"all-free\">جميع القاعات شاغرة</div>";
            return "<div class=\"count\">" + vacant.Count.ToString() + " شاغرة</div>"
                + "<div class=\"rooms\">" + Escape(string.Join(", ", vacant)) + "</div>";
        }

        /// <summary>
        /// Merges room names from FacilityService, from the names of Room-kind cells and from the
        /// Room field of any cell. It returns them trimmed, without duplicates and sorted by the
        /// current culture.
        /// </summary>
        private static List<string> CollectAllRoomNames(IList<TimetableCell> cells)
        {
            var fromFacility = FacilityService.LoadRooms()
                .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => r.Name.Trim());
            var fromCells = (cells ?? Array.Empty<TimetableCell>())
                .Where(c => c != null);
            // Facility names are added first. Distinct keeps the first occurrence, so when the
            // same room differs only in case, the facility spelling wins over the cell spelling.
            var names = new List<string>(fromFacility);
            foreach (var cell in fromCells)
            {
                if (cell.Kind == TimetableKind.Room && !string.IsNullOrWhiteSpace(cell.Name))
                    names.Add(cell.Name.Trim());
                if (!string.IsNullOrWhiteSpace(cell.Room))
                    names.Add(cell.Room.Trim());
            }

            // Duplicates are removed ignoring case under the current culture. The result's Count
            // is the total that FormatVacantCell compares against.
            return names
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(n => n, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Collects a day|hour|room key for every room that holds a lesson. Cells missing a day, an
        /// hour or a subject are skipped, so empty placeholder cells never mark a room as taken.
        /// </summary>
        private static HashSet<string> BuildOccupiedRoomSet(IList<TimetableCell> cells)
        {
            // The set compares keys ordinally and ignores case, to match the lookups made in
            // BuildVacantRoomsHtml.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var cell in cells ?? Array.Empty<TimetableCell>())
            {
                if (cell == null) continue;
                if (string.IsNullOrWhiteSpace(cell.DayName) || string.IsNullOrWhiteSpace(cell.HourName))
                    continue;
                if (string.IsNullOrWhiteSpace(cell.Subject)) continue;

                // A Room-kind cell names its room in Name. Other cells name it in Room. Both are
                // checked, so a room is marked whichever view the cell came from.
                if (cell.Kind == TimetableKind.Room && !string.IsNullOrWhiteSpace(cell.Name))
                    set.Add(OccupancyKey(cell.DayName, cell.HourName, cell.Name));

                if (!string.IsNullOrWhiteSpace(cell.Room))
                    set.Add(OccupancyKey(cell.DayName, cell.HourName, cell.Room));
            }
            return set;
        }

        /// <summary>
        /// Joins trimmed day, hour and room with '|' and treats null as empty. For example, " Sun
        /// ", "H1", "R2" gives "Sun|H1|R2".
        /// </summary>
        private static string OccupancyKey(string day, string hour, string room)
        {
            return (day ?? string.Empty).Trim() + "|"
                + (hour ?? string.Empty).Trim() + "|"
                + (room ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns the names of the active, named days among the first DayCount schedule entries,
        /// in schedule order. A null schedule gives an empty list, which the caller reports as an
        /// incomplete schedule.
        /// </summary>
        private static List<string> CollectActiveDays(ScheduleConfig schedule)
        {
            var days = new List<string>();
            if (schedule == null) return days;
            // Only the first DayCount entries of Days are read, so entries past that count are
            // ignored even if marked active.
            for (int i = 0; i < schedule.DayCount; i++)
            {
                var d = schedule.Days[i];
                if (d != null && d.Active && !string.IsNullOrWhiteSpace(d.Name))
                    days.Add(d.Name);
            }
            return days;
        }

        /// <summary>
        /// Opens the vacant-report document. It uses A4 landscape with 10mm margins, the optional
        /// Cairo face and styles for the header, the vacant table and the signature line. The
        /// caller must close body and html.
        /// </summary>
        private static StringBuilder BeginVacantDocument(string title)
        {
            return new StringBuilder(
                "<!DOCTYPE html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"/><title>"
                + Escape(title)
                + "</title><style>"
                + "@page{size:A4 landscape;margin:10mm}"
                + "html,body{-webkit-print-color-adjust:exact;print-color-adjust:exact}"
                + CairoFontFaceCss()
                + "body{font-family:'Cairo',Tahoma,'Segoe UI',Arial;margin:0;color:#000;background:#fff;font-size:10pt}"
                + ".v-hdr{text-align:center;margin-bottom:12px}"
                + ".republic{font-size:12pt;font-weight:bold}"
                + ".school{font-size:11pt;margin-top:4px}"
                + ".v-title{font-size:18pt;font-weight:bold;margin-top:10px}"
                + "table.vacant{border-collapse:collapse;width:100%;table-layout:fixed}"
                + "table.vacant th,table.vacant td{border:1px solid #000;padding:6px 4px;text-align:center;"
                + "vertical-align:middle;background:#fff;color:#000}"
                + "table.vacant thead th{font-weight:bold;font-size:11pt;background:#f0f0f0}"
                + "table.vacant .time-col{width:88px;font-weight:bold;background:#f0f0f0;font-size:9pt}"
                + "table.vacant td{height:52px;font-size:9pt}"
                + ".count{font-weight:bold;margin-bottom:3px}"
                + ".rooms{font-size:8pt;line-height:1.35;word-wrap:break-word}"
                + ".all-free{font-weight:bold;font-size:10pt}"
                + ".sign{margin-top:18px;text-align:left;font-size:11pt}"
                + "button{display:none}"
                + "</style></head><body>");
        }

        /// <summary>
        /// Writes one full sheet for one entity into html: official header, lesson grid, a footer
        /// that depends on the kind, and the signature block. Schedule and cells are loaded again
        /// for each sheet, so BuildAllHtml reloads the schedule once per entity.
        /// </summary>
        private static void AppendSheet(StringBuilder html, IList<TimetableCell> cells, TimetableKind kind, string name,
            PrintTableLayout layout)
        {
            var schedule = ScheduleService.Load();
            var days = CollectDays(schedule, cells, kind);
            var hours = CollectHourSlots(schedule);
            // Keeps only cells that belong to this entity and have a subject. Empty cells never
            // produce grid content or count toward hours.
            var entityCells = (cells ?? Array.Empty<TimetableCell>())
                .Where(c => c != null && PrintMatches(c, kind, name) && !string.IsNullOrWhiteSpace(c.Subject))
                .ToList();
            // The hours figure in the title counts distinct day and hour pairs. For example, two
            // half-group cells on the same day and hour count as one hour.
            int lessonCount = CountUniqueLessonSlots(entityCells);

            AppendOfficialHeader(html, kind, name, lessonCount);
            AppendGrid(html, entityCells, kind, days, hours, layout);
            // Teachers get their list of assigned classes and groups get a legend of their
            // teachers. Room sheets have no footer table.
            if (kind == TimetableKind.Teacher)
                AppendTeacherAssignments(html, name);
            else if (kind == TimetableKind.Group)
                AppendGroupTeachers(html, name, entityCells);

            html.Append("<div class=\"sign-block\">");
            html.Append("<div class=\"sign\">ختم وتوقيع السيد مدير المؤسسة</div>");
            html.Append("</div>");
        }

        /// <summary>
        /// Writes the three-column institution header: school and commune on one side, the republic
        /// and wilaya lines in the middle, and the school year on the other side. Then it writes
        /// the title block for the kind.
        /// </summary>
        private static void AppendOfficialHeader(StringBuilder html, TimetableKind kind, string name, int lessonCount)
        {
            var institution = InstitutionService.Load();
            // Commune is appended to the school name with " - " only when present. The literal
            // fallback replaces a blank institution name.
            var schoolName = string.IsNullOrWhiteSpace(institution.Name) ? "حصة" : institution.Name.Trim();
            if (!string.IsNullOrWhiteSpace(institution.Commune))
                schoolName = schoolName + " - " + institution.Commune.Trim();
            // A dash is shown when no wilaya is saved, so the directorate line is never left with
            // nothing after the label.
            var wilaya = string.IsNullOrWhiteSpace(institution.Wilaya) ? "—" : institution.Wilaya.Trim();
            // The school year comes from the current clock, not from saved data.
            var yearLabel = AcademicYearLabel();

            html.Append("<div class=\"hdr\">");
            html.Append("<div class=\"hdr-row\">");
            html.Append("<div class=\"hdr-side\">").Append(Escape(schoolName)).Append("</div>");
            html.Append("<div class=\"hdr-center\">");
            html.Append("<div class=\"republic\">الجمهورية الجزائرية الديمقراطية الشعبية</div>");
            html.Append("<div class=\"dir\">مديرية التربية لولاية : ").Append(Escape(wilaya)).Append("</div>");
            html.Append("</div>");
            html.Append("<div class=\"hdr-side year\">الموسم الدراسي: ").Append(Escape(yearLabel)).Append("</div>");
            html.Append("</div>");

            if (kind == TimetableKind.Teacher)
                AppendTeacherTitleBlock(html, name, lessonCount);
            else if (kind == TimetableKind.Group)
                AppendSimpleTitleBlock(html, "التوقيت الأسبوعي لقسم", name, lessonCount);
            else
                AppendSimpleTitleBlock(html, "جدول حصص القاعة", name, lessonCount);

            html.Append("</div>");
        }

        /// <summary>
        /// Teacher title row: the hours pill on one side, the fixed heading with the teacher's name
        /// below it in the centre, and the teacher's main subject on the other side.
        /// </summary>
        private static void AppendTeacherTitleBlock(StringBuilder html, string teacherName, int workHours)
        {
            // This may be empty when the teacher is not found among saved teachers, which leaves
            // the subject slot blank.
            var subjectLabel = PrimarySubjectForTeacher(teacherName);
            html.Append("<div class=\"title-row teacher-title\">");
            html.Append("<div class=\"hours-pill\">عدد الساعات ").Append(workHours).Append(" سا</div>");
            html.Append("<div class=\"title-center\">");
            html.Append("<div class=\"main-title\">جدول التوقيت الأسبوعي للأستاذ(ة)</div>");
            html.Append("<div class=\"tname-under\">").Append(Escape(teacherName)).Append("</div>");
            html.Append("</div>");
            html.Append("<div class=\"subject-label\">").Append(Escape(subjectLabel)).Append("</div>");
            html.Append("</div>");
        }

        /// <summary>
        /// Title row for group and room sheets: the caller's heading followed by the name, then the
        /// hours pill.
        /// </summary>
        private static void AppendSimpleTitleBlock(StringBuilder html, string title, string name, int hours)
        {
            html.Append("<div class=\"title-row group-title\">");
            html.Append("<div class=\"main-title\">").Append(Escape(title))
                .Append(" ").Append(Escape(name)).Append("</div>");
            html.Append("<div class=\"hours-pill\">عدد الساعات ").Append(hours).Append(" سا</div>");
            html.Append("</div>");
        }

        /// <summary>
        /// Picks the table orientation. DaysAsColumns puts hours on the rows. Every other layout
        /// value puts days on the rows and hours on the columns.
        /// </summary>
        private static void AppendGrid(StringBuilder html, IList<TimetableCell> entityCells, TimetableKind kind,
            IList<string> days, IList<HourSlot> hours, PrintTableLayout layout)
        {
            if (layout == PrintTableLayout.DaysAsColumns)
            {
                AppendGridHoursAsRows(html, entityCells, kind, days, hours);
                return;
            }

            AppendGridDaysAsRows(html, entityCells, kind, days, hours);
        }

        /// <summary>
        /// One column or row of the grid. It is either a lesson hour, with the schedule hour Name
        /// used to match cells and a display Label, or a break separator with an empty label.
        /// </summary>
        private sealed class HourSlot
        {
            public string Name { get; private set; }
            public string Label { get; private set; }
            public bool IsBreak { get; private set; }

            public static HourSlot Lesson(string name, string label)
            {
                return new HourSlot { Name = name, Label = label, IsBreak = false };
            }

            /// <summary>
            /// Break slots are created only by CollectHourSlots, and only where the period changes.
            /// </summary>
            public static HourSlot Break()
            {
                return new HourSlot { Name = PeriodBreak, Label = string.Empty, IsBreak = true };
            }
        }

        /// <summary>
        /// Days are rows and hours are columns. Merged lessons use colspan, and break slots become
        /// narrow hatched columns in both the header and every row.
        /// </summary>
        private static void AppendGridDaysAsRows(StringBuilder html, IList<TimetableCell> entityCells, TimetableKind kind,
            IList<string> days, IList<HourSlot> hours)
        {
            html.Append("<table class=\"grid\"><thead><tr>");
            html.Append("<th class=\"axis-col\">اليوم</th>");
            foreach (var hour in hours)
            {
                if (hour.IsBreak)
                {
                    html.Append("<th class=\"break-col\"></th>");
                    continue;
                }
                html.Append("<th>").Append(Escape(hour.Label)).Append("</th>");
            }
            html.Append("</tr></thead><tbody>");

            foreach (var day in days)
            {
                html.Append("<tr>");
                html.Append("<th class=\"axis-col\">").Append(Escape(day)).Append("</th>");
                // A while loop is used because i advances by the merge span. The columns a colspan
                // covers are skipped rather than written again.
                int i = 0;
                while (i < hours.Count)
                {
                    if (hours[i].IsBreak)
                    {
                        html.Append("<td class=\"break-col\"></td>");
                        i++;
                        continue;
                    }
                    // The span is at least 1 and stops before a break or the end. For example, two
                    // matching hours before a break give span 2, the loop jumps past both, and the
                    // next step writes the break cell.
                    int span = ConsecutiveMergeSpan(entityCells, day, hours, i);
                    AppendLessonTd(html, entityCells, kind, day, hours, i, span, false);
                    i += span;
                }
                html.Append("</tr>");
            }
            html.Append("</tbody></table>");
        }

        /// <summary>
        /// Hours are rows and days are columns. Merged lessons use rowspan, so the rows below them
        /// must leave out that day's cell to keep the table aligned.
        /// </summary>
        private static void AppendGridHoursAsRows(StringBuilder html, IList<TimetableCell> entityCells, TimetableKind kind,
            IList<string> days, IList<HourSlot> hours)
        {
            html.Append("<table class=\"grid\"><thead><tr>");
            html.Append("<th class=\"axis-col\">الساعة</th>");
            foreach (var day in days)
                html.Append("<th>").Append(Escape(day)).Append("</th>");
            html.Append("</tr></thead><tbody>");

            // skip[d][h] marks positions already covered by a rowspan from an earlier row, one
            // flag for each day and hour.
            var skip = new bool[days.Count][];
            for (int d = 0; d < days.Count; d++)
                skip[d] = new bool[hours.Count];

            for (int h = 0; h < hours.Count; h++)
            {
                var hour = hours[h];
                if (hour.IsBreak)
                {
                    // The break row is one hatched cell spanning the axis column plus every day.
                    // Merge spans stop before breaks, so no rowspan ever crosses this row.
                    html.Append("<tr class=\"break-row\"><td colspan=\"").Append(days.Count + 1).Append("\"></td></tr>");
                    continue;
                }

                html.Append("<tr>");
                html.Append("<th class=\"axis-col hour-label\">").Append(Escape(hour.Label)).Append("</th>");
                for (int d = 0; d < days.Count; d++)
                {
                    // This position is inside a rowspan that started above, so writing a td here
                    // would push later days one column over.
                    if (skip[d][h])
                        continue;

                    int span = ConsecutiveMergeSpan(entityCells, days[d], hours, h);
                    AppendLessonTd(html, entityCells, kind, days[d], hours, h, span, true);

                    // Marks the rows covered by this rowspan. For example, span 3 at row h marks
                    // h+1 and h+2 for this day.
                    for (int extra = 1; extra < span; extra++)
                    {
                        int skipRow = h + extra;
                        if (skipRow < hours.Count)
                            skip[d][skipRow] = true;
                    }
                }
                html.Append("</tr>");
            }
            html.Append("</tbody></table>");
        }

        /// <summary>
        /// Writes one td holding the lessons from hourIndex through the span. It adds rowspan or
        /// colspan depending on the table orientation, the "rat" class when any lesson matches
        /// IsRattrapage, and "merged" when the span is over 1.
        /// </summary>
        private static void AppendLessonTd(StringBuilder html, IList<TimetableCell> entityCells, TimetableKind kind,
            string day, IList<HourSlot> hours, int hourIndex, int span, bool rowSpan)
        {
            // The span and index are clamped so that bad input still produces one cell. With no
            // hours at all, nothing is written.
            if (span < 1) span = 1;
            if (hourIndex < 0) hourIndex = 0;
            if (hours == null || hours.Count == 0) return;

            // Cells from every spanned hour are gathered together. FormatSlotHtml later removes
            // duplicates, so a two-hour lesson appears once in the merged cell.
            var slot = new List<TimetableCell>();
            for (int i = 0; i < span; i++)
            {
                int idx = hourIndex + i;
                if (idx >= hours.Count) break;
                var hour = hours[idx];
                // Collection stops at a break or a missing slot, even if the requested span would
                // reach further.
                if (hour == null || hour.IsBreak) break;
                slot.AddRange(CollectSlot(entityCells, day, hour.Name));
            }

            html.Append("<td");
            // The span attribute is written only when over 1. A single-hour cell carries no span
            // attribute.
            if (span > 1)
            {
                if (rowSpan)
                    html.Append(" rowspan=\"").Append(span).Append("\"");
                else
                    html.Append(" colspan=\"").Append(span).Append("\"");
            }

            var classes = new List<string>();
            // One matching lesson is enough for the hatched background to apply to the whole td.
            if (slot.Any(IsRattrapage)) classes.Add("rat");
            if (span > 1) classes.Add("merged");
            if (classes.Count > 0)
                html.Append(" class=\"").Append(string.Join(" ", classes)).Append("\"");

            html.Append(">");
            html.Append(FormatSlotHtml(slot, kind));
            html.Append("</td>");
        }

        /// <summary>
        /// Returns the entity's cells for one day and hour name, matched ignoring case. They are
        /// ordered by parent group, then by the TimetableService.HalfLabel value, then by subject,
        /// so the output order is stable from one run to the next.
        /// </summary>
        private static List<TimetableCell> CollectSlot(IList<TimetableCell> entityCells, string day, string hourName)
        {
            return entityCells
                .Where(c => string.Equals(c.DayName, day, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(c.HourName, hourName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(DisplayGroup, StringComparer.CurrentCulture)
                .ThenBy(c => TimetableService.HalfLabel(!string.IsNullOrWhiteSpace(c.Students) ? c.Students : c.Name))
                .ThenBy(c => c.Subject, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>
        /// Counts how many hours starting at hourIndex form one block. Each later hour is compared
        /// with the first hour, not with the one before it, and counting stops at a break, at the
        /// end, or at the first hour that cannot merge. Out-of-range, break or empty start slots
        /// give 1.
        /// </summary>
        private static int ConsecutiveMergeSpan(IList<TimetableCell> entityCells, string day, IList<HourSlot> hours, int hourIndex)
        {
            if (hourIndex < 0 || hourIndex >= hours.Count || hours[hourIndex].IsBreak)
                return 1;

            // An empty first slot never merges, so runs of free hours stay as separate empty
            // cells.
            var first = CollectSlot(entityCells, day, hours[hourIndex].Name);
            if (first.Count == 0)
                return 1;

            int span = 1;
            for (int next = hourIndex + 1; next < hours.Count; next++)
            {
                if (hours[next].IsBreak) break;
                var slot = CollectSlot(entityCells, day, hours[next].Name);
                if (!SlotsAreMergeable(first, slot))
                    break;
                span++;
            }
            return span;
        }

        /// <summary>
        /// Two slots merge when both are non-empty and either their activity signatures match and
        /// are non-empty, or their subject and parent-group signatures match and are non-empty.
        /// </summary>
        private static bool SlotsAreMergeable(IList<TimetableCell> first, IList<TimetableCell> next)
        {
            if (first == null || next == null || first.Count == 0 || next.Count == 0)
                return false;

            // Activity ids are compared first. Matching ids mean the same scheduled activity
            // continues into the next hour.
            var id1 = ActivitySignature(first);
            var id2 = ActivitySignature(next);
            if (!string.IsNullOrEmpty(id1)
                && string.Equals(id1, id2, StringComparison.OrdinalIgnoreCase))
                return true;

            // This fallback merges slots whose cells have no usable activity ids but share the
            // same subject for the same parent group.
            var groupSig1 = GroupSlotSignature(first);
            var groupSig2 = GroupSlotSignature(next);
            return !string.IsNullOrEmpty(groupSig1)
                && string.Equals(groupSig1, groupSig2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the sorted, distinct, trimmed ActivityIds of the cells that have a subject,
        /// joined with commas. It returns empty when no cell has a subject or when any such cell
        /// lacks an id, so a partly identified slot never merges by id.
        /// </summary>
        private static string ActivitySignature(IList<TimetableCell> slot)
        {
            var withSubject = slot.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Subject)).ToList();
            if (withSubject.Count == 0)
                return string.Empty;
            // A single cell without an id turns off id-based merging for the whole slot.
            if (withSubject.Any(c => string.IsNullOrWhiteSpace(c.ActivityId)))
                return string.Empty;
            return string.Join(",", withSubject.Select(c => c.ActivityId.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(id => id, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the distinct CellMergeKey values of the cells that have a subject, sorted and
        /// joined with '|'. Cells with empty keys are dropped, and the result is empty when none
        /// remain.
        /// </summary>
        private static string GroupSlotSignature(IList<TimetableCell> slot)
        {
            var keys = slot
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.Subject))
                .Select(CellMergeKey)
                .Where(k => !string.IsNullOrEmpty(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            return keys.Count == 0 ? string.Empty : string.Join("|", keys);
        }

        /// <summary>
        /// Key for subject plus parent group. It is empty when the subject or Students is blank, or
        /// when TimetableService.ParentGroupName returns empty for the students value.
        /// </summary>
        private static string CellMergeKey(TimetableCell cell)
        {
            if (cell == null || string.IsNullOrWhiteSpace(cell.Subject))
                return string.Empty;
            var subj = CleanSubject(cell.Subject);
            var students = (cell.Students ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(students))
                return string.Empty;
            // Using the parent group lets sub-groups of the same class share one key, as long as
            // ParentGroupName maps them to the same parent.
            var parent = TimetableService.ParentGroupName(students);
            if (string.IsNullOrEmpty(parent))
                return string.Empty;
            return subj + Separator + parent;
        }

        /// <summary>
        /// A control character used as the separator, so it cannot appear inside the subject or
        /// group text being joined.
        /// </summary>
        private const char Separator = '\u0001';

        /// <summary>
        /// Key used to remove duplicate lessons in teacher and room cells. It is the subject and
        /// parent-group key when one exists. Otherwise it is the trimmed subject plus the trimmed
        /// ActivityId.
        /// </summary>
        private static string CellIdentityKey(TimetableCell cell)
        {
            if (cell == null) return string.Empty;
            var groupKey = CellMergeKey(cell);
            if (!string.IsNullOrEmpty(groupKey))
                return groupKey;
            return CleanSubject(cell.Subject) + Separator + (cell.ActivityId ?? string.Empty).Trim();
        }

        /// <summary>
        /// Counts distinct day and hour pairs among the entity's cells. Cells missing either part
        /// are ignored, and comparison is ordinal and ignores case after trimming.
        /// </summary>
        private static int CountUniqueLessonSlots(IList<TimetableCell> entityCells)
        {
            return (entityCells ?? Array.Empty<TimetableCell>())
                .Where(c => c != null && !string.IsNullOrWhiteSpace(c.DayName)
                    && !string.IsNullOrWhiteSpace(c.HourName))
                .Select(c => (c.DayName ?? string.Empty).Trim() + Separator + (c.HourName ?? string.Empty).Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
        }

        /// <summary>
        /// Returns the inner HTML for one lesson. The first line is bold (.subj) and the second is
        /// smaller (.sub). What each line holds depends on the kind and on the saved print
        /// settings.
        /// </summary>
        private static string CellInner(TimetableCell cell, TimetableKind kind)
        {
            // The print settings are loaded on every call, so the toggles take effect in the next
            // document built.
            var opts = PrintSettingsService.Load();
            if (kind == TimetableKind.Teacher)
            {
                var group = DisplayGroup(cell);
                // For cells that IsRattrapage matches, a teacher sheet shows the subject text
                // itself rather than the group, plus the room when that setting is on.
                if (IsRattrapage(cell))
                {
                    var html = "<div class=\"subj\">" + Escape(cell.Subject) + "</div>";
                    if (opts.TeacherShowRoom && !string.IsNullOrWhiteSpace(cell.Room))
                        html += "<div class=\"sub\">" + Escape(cell.Room.Trim()) + "</div>";
                    return html;
                }

                var inner = "<div class=\"subj\">" + Escape(group) + "</div>";
                var extras = new List<string>();
                if (opts.TeacherShowSubject && !string.IsNullOrWhiteSpace(cell.Subject))
                    extras.Add(CleanSubject(cell.Subject));
                if (opts.TeacherShowRoom && !string.IsNullOrWhiteSpace(cell.Room))
                    extras.Add(cell.Room.Trim());
                if (extras.Count > 0)
                    inner += "<div class=\"sub\">" + Escape(string.Join(" — ", extras)) + "</div>";
                return inner;
            }

            // Room sheets ignore the print settings. They always show the parent group on top,
            // then the subject followed by " - " and the teacher when a teacher is set.
            if (kind == TimetableKind.Room)
            {
                var group = DisplayGroup(cell);
                var subject = CleanSubject(cell.Subject);
                var line2 = subject;
                if (!string.IsNullOrWhiteSpace(cell.Teacher))
                    line2 = subject + " - " + cell.Teacher.Trim();
                return "<div class=\"subj\">" + Escape(group) + "</div>"
                    + "<div class=\"sub\">" + Escape(line2) + "</div>";
            }

            // Group sheets, and any other kind, show the subject first and then teacher and room
            // according to the settings, joined with an em dash.
            var g = "<div class=\"subj\">" + Escape(CleanSubject(cell.Subject)) + "</div>";
            var details = new List<string>();
            if (opts.GroupShowTeacher && !string.IsNullOrWhiteSpace(cell.Teacher))
                details.Add(cell.Teacher.Trim());
            if (opts.GroupShowRoom && !string.IsNullOrWhiteSpace(cell.Room))
                details.Add(cell.Room.Trim());
            if (details.Count > 0)
                g += "<div class=\"sub\">" + Escape(string.Join(" — ", details)) + "</div>";
            return g;
        }

        /// <summary>
        /// Writes the teacher's assigned classes grouped by subject index, one row per subject,
        /// with one pill per class code. Nothing is written when the teacher is not found or has no
        /// assignments.
        /// </summary>
        private static void AppendTeacherAssignments(StringBuilder html, string teacherName)
        {
            var teacher = FindTeacher(teacherName);
            if (teacher == null) return;

            // Assignments are matched by teacher Id, not by name. Rows follow subject index order,
            // and pills follow level and then group number.
            var assignments = SchoolDataService.LoadAssignments()
                .Where(a => a.TeacherId == teacher.Id)
                .GroupBy(a => a.SubjectIndex)
                .OrderBy(g => g.Key)
                .ToList();

            if (assignments.Count == 0) return;

            html.Append("<div class=\"footer-title\">لائحة الأقسام المسندة للأستاذ(ة) حسب المواد</div>");
            html.Append("<table class=\"assign\"><tbody>");
            foreach (var group in assignments)
            {
                var subjectName = SubjectDisplayName(group.Key);
                html.Append("<tr><th>").Append(Escape(subjectName)).Append("</th><td>");
                foreach (var a in group.OrderBy(x => x.LevelIndex).ThenBy(x => x.GroupNum))
                {
                    var code = SchoolConstants.GroupCode(a.LevelIndex, a.GroupNum);
                    html.Append("<span class=\"pill\">").Append(Escape(code)).Append("</span>");
                }
                html.Append("</td></tr>");
            }
            html.Append("</tbody></table>");
        }

        /// <summary>
        /// Builds a legend pairing each base subject name with one teacher name. Saved assignments
        /// come first, then names from the cells fill any gaps. Pairs are sorted by subject and
        /// laid out six to a row.
        /// </summary>
        private static void AppendGroupTeachers(StringBuilder html, string groupName, IList<TimetableCell> entityCells)
        {
            int level, groupNum;
            var byBase = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Assignment data is used only when the group name parses to a valid level and group
            // number. Otherwise the legend comes from the cells alone.
            if (TryParseGroupCode(groupName, out level, out groupNum))
            {
                var entries = CurriculumService.Load();
                var teachers = SchoolDataService.LoadTeachers();
                foreach (var a in SchoolDataService.LoadAssignments()
                    .Where(x => x.LevelIndex == level && x.GroupNum == groupNum)
                    .OrderBy(x => x.SubjectIndex))
                {
                    // Subjects with no scheduled units and no HasRattrapage flag for this level
                    // are skipped, so subjects that are never taught stay out of the legend.
                    var entry = entries[a.LevelIndex, a.SubjectIndex];
                    if (entry.ScheduleUnits <= 0 && !entry.HasRattrapage)
                        continue;

                    // Assignments are read in subject index order, and the first teacher found for
                    // each base subject name is kept.
                    var baseName = SchoolConstants.SubjectNames[a.SubjectIndex];
                    if (byBase.ContainsKey(baseName))
                        continue;

                    var teacher = teachers.FirstOrDefault(t => t.Id == a.TeacherId);
                    if (teacher != null && !string.IsNullOrWhiteSpace(teacher.Name))
                        byBase[baseName] = teacher.Name.Trim();
                }
            }

            // Each cell subject is reduced to a base label first, so lesson-type variants of one
            // subject share a single legend entry.
            foreach (var c in entityCells.Where(c => !string.IsNullOrWhiteSpace(c.Subject)))
            {
                var label = BaseSubjectLabel(c.Subject);
                var name = (c.Teacher ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(label) || string.IsNullOrWhiteSpace(name))
                    continue;
                // Teachers from assignments are not overwritten, so saved assignments take
                // precedence over the names on the cells.
                if (!byBase.ContainsKey(label))
                    byBase[label] = name;
            }

            var rows = byBase
                .OrderBy(x => x.Key, StringComparer.CurrentCulture)
                .ToList();
            if (rows.Count == 0) return;

            html.Append("<div class=\"footer-title legend-title\">لائحة الأساتذة المسندين حسب المواد</div>");
            html.Append("<table class=\"legend\"><tbody>");
            // Six subject and teacher pairs per row. For example, 8 pairs give a full first row
            // and a second row with 2 pairs followed by 4 empty pairs.
            for (int i = 0; i < rows.Count; i += 6)
            {
                html.Append("<tr>");
                for (int col = 0; col < 6; col++)
                {
                    int idx = i + col;
                    if (idx >= rows.Count)
                    {
                        html.Append("<td></td><td></td>");
                        continue;
                    }
                    var kv = rows[idx];
                    html.Append("<th>").Append(Escape(kv.Key)).Append("</th>");
                    html.Append("<td>").Append(Escape(kv.Value)).Append("</td>");
                }
                html.Append("</tr>");
            }
            html.Append("</tbody></table>");
        }

        /// <summary>
        /// Opens the sheet document. It uses A4 landscape with 8mm margins, the optional Cairo
        /// face, a page break after each .sheet except the last, the grid, break hatching and "rat"
        /// hatching, and the footer tables. The caller must close body and html.
        /// </summary>
        private static StringBuilder BeginDocument(string title)
        {
            return new StringBuilder(
                "<!DOCTYPE html><html lang=\"ar\" dir=\"rtl\"><head><meta charset=\"utf-8\"/><title>"
                + Escape(title)
                + "</title><style>"
                + "@page{size:A4 landscape;margin:8mm}"
                + "html,body{-webkit-print-color-adjust:exact;print-color-adjust:exact}"
                + CairoFontFaceCss()
                + "body{font-family:'Cairo',Tahoma,'Segoe UI',Arial;margin:0;color:#000;background:#fff;font-size:9pt}"
                + ".sheet{page-break-after:always}"
                + ".sheet:last-child{page-break-after:auto}"
                + ".hdr{margin-bottom:6px}"
                + ".hdr-row{display:flex;justify-content:space-between;align-items:flex-start;gap:8px}"
                + ".hdr-side{width:28%;font-size:10pt;font-weight:bold}"
                + ".hdr-center{width:44%;text-align:center}"
                + ".republic{font-size:11pt;font-weight:bold}"
                + ".dir{font-size:10pt;margin-top:2px}"
                + ".year{text-align:left;direction:rtl}"
                + ".title-row{display:flex;align-items:center;justify-content:space-between;gap:10px;margin:8px 0 6px}"
                + ".title-center{flex:1;text-align:center}"
                + ".main-title{font-size:13pt;font-weight:bold;text-align:center}"
                + ".tname-under{font-size:14pt;font-weight:bold;margin-top:3px;text-align:center}"
                + ".entity-name{font-size:16pt;font-weight:bold;margin:0 8px}"
                + ".subject-label{font-size:12pt;font-weight:bold;min-width:90px;text-align:right}"
                + ".teacher-id{display:flex;align-items:center;gap:8px;min-width:56px}"
                + ".badge{border:2px solid #000;padding:4px 10px;font-size:14pt;font-weight:bold;min-width:36px;"
                + "text-align:center;background:#fff}"
                + ".hours-pill,.stats-wrap{border:1px solid #000;background:#fff}"
                + ".hours-pill{padding:4px 10px;border-radius:12px;font-weight:bold;white-space:nowrap}"
                + ".stats-wrap{margin:0 0 6px auto;width:fit-content}"
                + ".stats-table{border-collapse:collapse;font-size:8.5pt}"
                + ".stats-table td{border:1px solid #000;padding:3px 8px}"
                + ".stats-table .num{font-weight:bold;white-space:nowrap;text-align:center}"
                + "table.grid{border-collapse:collapse;width:100%;table-layout:fixed;margin-top:4px}"
                + "table.grid th,table.grid td{border:1px solid #000;padding:3px 2px;text-align:center;"
                + "vertical-align:middle;background:#fff;color:#000}"
                + "table.grid thead th{font-size:8pt;font-weight:bold;height:28px}"
                + "table.grid .axis-col{width:64px;font-weight:bold;background:#f0f0f0}"
                + "table.grid .hour-label{font-size:7.5pt;line-height:1.2}"
                + "table.grid td{height:42px}"
                + "table.grid td.merged[rowspan]{height:84px}"
                + ".break-col{width:10px !important;padding:0 !important;background:repeating-linear-gradient(135deg,#000 0,#000 1px,#fff 1px,#fff 5px) !important}"
                + "tr.break-row td{height:8px;padding:0;background:repeating-linear-gradient(135deg,#000 0,#000 1px,#fff 1px,#fff 5px) !important}"
                + ".subj{font-weight:bold;font-size:9pt;line-height:1.25}"
                + ".sub{font-size:7.5pt;margin-top:1px;line-height:1.2}"
                + "td.rat{background:repeating-linear-gradient(135deg,#000 0,#000 1px,#fff 1px,#fff 4px) !important}"
                + "td.rat .subj,td.rat .sub{color:#000;font-weight:bold}"
                + ".footer-title{margin:4px 0 2px;font-weight:bold;font-size:8pt}"
                + ".legend-title{margin:3px 0 1px;font-size:7pt}"
                + "table.assign{border-collapse:collapse;width:100%;font-size:7pt}"
                + "table.assign th,table.assign td{border:1px solid #000;padding:1px 4px;background:#fff;"
                + "vertical-align:middle}"
                + "table.assign th{width:16%;font-weight:bold;text-align:center}"
                + "table.legend{border-collapse:collapse;width:100%;font-size:6pt;table-layout:fixed}"
                + "table.legend th,table.legend td{border:1px solid #000;padding:0 2px;background:#fff;"
                + "vertical-align:middle;line-height:1.1;height:14px}"
                + "table.legend th{width:7.5%;font-weight:bold;text-align:center;white-space:nowrap}"
                + "table.legend td{width:9%;font-size:6pt}"
                + ".pill{display:inline-block;border:1px solid #000;border-radius:8px;padding:0 5px;margin:0 1px;"
                + "font-weight:bold;background:#fff;font-size:7pt;line-height:1.3}"
                + ".sign-block{margin-top:14px;min-height:52px}"
                + ".sign{text-align:left;font-size:10pt;font-weight:bold}"
                + "button{display:none}"
                + "</style></head><body>");
        }

        /// <summary>
        /// Passes the entity test straight to TimetableService.EntityMatches.
        /// </summary>
        private static bool PrintMatches(TimetableCell cell, TimetableKind kind, string entity)
        {
            return TimetableService.EntityMatches(cell, kind, entity);
        }

        /// <summary>
        /// Turns a slot's cells into concatenated CellInner blocks after removing duplicates. An
        /// empty slot, or one with no subjects, gives an empty string.
        /// </summary>
        private static string FormatSlotHtml(IList<TimetableCell> slot, TimetableKind kind)
        {
            if (slot == null || slot.Count == 0)
                return string.Empty;

            var withSubject = slot.Where(c => c != null && !string.IsNullOrWhiteSpace(c.Subject));
            // Teacher and room sheets remove duplicates by CellIdentityKey and sort by group and
            // subject. Group sheets remove duplicates by the trimmed subject only and keep
            // CollectSlot's order, taking the first cell of each subject.
            var unique = kind == TimetableKind.Teacher || kind == TimetableKind.Room
                ? withSubject
                    .GroupBy(CellIdentityKey, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .OrderBy(DisplayGroup, StringComparer.CurrentCulture)
                    .ThenBy(c => CleanSubject(c.Subject), StringComparer.CurrentCulture)
                    .ToList()
                : withSubject
                    .GroupBy(c => c.Subject.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

            if (unique.Count == 0)
                return string.Empty;
            // With one lesson, its block is returned directly. With more, the blocks are stacked
            // inside the same td.
            if (unique.Count == 1)
                return CellInner(unique[0], kind);

            return string.Join("", unique.Select(c => CellInner(c, kind)));
        }

        /// <summary>
        /// Returns the active schedule days, then any other day names found on cells of this kind,
        /// in cell order. This keeps lessons on days outside the schedule visible on the sheet.
        /// </summary>
        private static List<string> CollectDays(ScheduleConfig schedule, IList<TimetableCell> cells, TimetableKind kind)
        {
            var days = new List<string>();
            for (int i = 0; i < schedule.DayCount; i++)
            {
                var d = schedule.Days[i];
                if (d != null && d.Active && !string.IsNullOrWhiteSpace(d.Name))
                    days.Add(d.Name);
            }
            // Day names are compared ignoring case, so a cell day that differs from a schedule day
            // only in case is not added a second time.
            foreach (var cell in cells ?? Array.Empty<TimetableCell>())
            {
                if (cell == null || cell.Kind != kind || string.IsNullOrWhiteSpace(cell.DayName))
                    continue;
                if (!days.Any(d => string.Equals(d, cell.DayName, StringComparison.OrdinalIgnoreCase)))
                    days.Add(cell.DayName);
            }
            return days;
        }

        /// <summary>
        /// Returns the active, named hours as lesson slots in schedule order. A break slot is
        /// inserted wherever an active hour of the second period literal directly follows, among
        /// active hours, one of the first period literal.
        /// </summary>
        private static List<HourSlot> CollectHourSlots(ScheduleConfig schedule)
        {
            var slots = new List<HourSlot>();
            string lastPeriod = string.Empty;
            for (int i = 0; i < schedule.HourCount; i++)
            {
                var h = schedule.Hours[i];
                if (h == null || !h.Active || string.IsNullOrWhiteSpace(h.Name))
                    continue;

                // lastPeriod is updated only by active hours, so inactive hours between the two
                // periods do not stop the break from being inserted.
                if (lastPeriod == "صباحية" && h.Period == "مسائية")
                    slots.Add(HourSlot.Break());

                slots.Add(HourSlot.Lesson(h.Name, HourLabel(h)));
                lastPeriod = h.Period ?? string.Empty;
            }
            return slots;
        }

        /// <summary>
        /// The label is "Name-EndName", both trimmed, or just Name when there is no end. For
        /// example, "08:00" and "09:00" give "08:00-09:00".
        /// </summary>
        private static string HourLabel(ScheduleHour hour)
        {
            if (hour == null) return string.Empty;
            if (string.IsNullOrWhiteSpace(hour.EndName)) return hour.Name;
            return hour.Name.Trim() + "-" + hour.EndName.Trim();
        }

        /// <summary>
        /// Uses Students when present and Name otherwise, and passes it through
        /// TimetableService.ParentGroupName. This value is both the sort key and the group shown in
        /// cells.
        /// </summary>
        private static string DisplayGroup(TimetableCell cell)
        {
            return TimetableService.ParentGroupName(!string.IsNullOrWhiteSpace(cell.Students) ? cell.Students : cell.Name);
        }

        private static string CleanSubject(string subject)
        {
            return (subject ?? string.Empty).Trim();
        }

        /// <summary>
        /// Reduces a subject text to a base subject name. It removes the first lesson-type marker
        /// from the list that applies, then prefers an exact match with
        /// SchoolConstants.SubjectNames, then the longest name contained in the text, then a match
        /// with the leading article removed from both sides, and finally the text left after
        /// removing the marker.
        /// </summary>
        private static string BaseSubjectLabel(string subject)
        {
            var text = (subject ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // Markers are tried in list order and only the first that applies is used. A leading
            // marker is cut off along with the separators after it. A marker found later in the
            // text cuts everything from that point.
            foreach (var marker in new[] { "أعمال موجهة", "اعمال موجهة", "أعمال تطبيقية", "اعمال تطبيقية", "استدراك", "درس" })
            {
                if (text.StartsWith(marker, StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(marker.Length).TrimStart(' ', '-', '–', ':');
                    break;
                }
                var pos = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (pos > 0)
                {
                    text = text.Substring(0, pos).TrimEnd(' ', '-', '–', ':');
                    break;
                }
            }

            // The longest contained name wins. For example, when both "X" and "X Y" are subject
            // names and the text contains "X Y", the result is "X Y".
            var best = string.Empty;
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                var name = SchoolConstants.SubjectNames[i];
                if (string.Equals(text, name, StringComparison.OrdinalIgnoreCase))
                    return name;
                if (text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 && name.Length > best.Length)
                    best = name;
            }
            if (!string.IsNullOrEmpty(best))
                return best;

            // The last fallback compares both sides with their two-character leading article
            // removed, so the same subject written with or without the article still matches.
            var stripped = StripArabicArticle(text);
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                var name = SchoolConstants.SubjectNames[i];
                if (string.Equals(stripped, StripArabicArticle(name), StringComparison.OrdinalIgnoreCase))
                    return name;
            }

            // The text left after removing the marker is returned, so an unknown subject still
            // gets its own legend entry.
            return text;
        }

        /// <summary>
        /// Removes a leading two-character article only when something remains after it, and never
        /// strips a bare article.
        /// </summary>
        private static string StripArabicArticle(string text)
        {
            var s = (text ?? string.Empty).Trim();
            if (s.StartsWith("ال", StringComparison.Ordinal) && s.Length > 2)
                return s.Substring(2);
            return s;
        }

        /// <summary>
        /// True when the subject contains the literal marker, ignoring case. A null cell or subject
        /// gives false.
        /// </summary>
        private static bool IsRattrapage(TimetableCell cell)
        {
            return (cell?.Subject ?? string.Empty).IndexOf("استدراك", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A school year starts in September. For example, in October of year Y the label is
        /// "Y/Y+1", and in March of year Y it is "Y-1/Y".
        /// </summary>
        private static string AcademicYearLabel()
        {
            var now = DateTime.Now;
            int startYear = now.Month >= 9 ? now.Year : now.Year - 1;
            return startYear.ToString() + "/" + (startYear + 1).ToString();
        }

        /// <summary>
        /// Finds the first saved teacher whose name equals the given one, ignoring case but not
        /// surrounding spaces. It returns null for a blank name.
        /// </summary>
        private static Teacher FindTeacher(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            return SchoolDataService.LoadTeachers()
                .FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the display name of the lowest-indexed subject flagged in teacher.Subjects.
        /// Failing that, it returns the subject of the teacher's first assignment, and otherwise an
        /// empty string.
        /// </summary>
        private static string PrimarySubjectForTeacher(string teacherName)
        {
            var teacher = FindTeacher(teacherName);
            if (teacher == null) return string.Empty;
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (teacher.Subjects != null && i < teacher.Subjects.Length && teacher.Subjects[i])
                    return SchoolConstants.TeacherCountDisplayName(i);
            }

            // This fallback covers teachers whose subject flags are all unset or missing.
            var assignment = SchoolDataService.LoadAssignments().FirstOrDefault(a => a.TeacherId == teacher.Id);
            if (assignment != null)
                return SchoolConstants.TeacherCountDisplayName(assignment.SubjectIndex);
            return string.Empty;
        }

        private static string TeacherBadgeCode(string teacherName, string subject)
        {
            var digits = new string((teacherName ?? string.Empty).Where(char.IsDigit).ToArray());
            if (string.IsNullOrEmpty(digits))
                digits = "1";

            var prefix = "T";
            if (!string.IsNullOrWhiteSpace(subject))
            {
                if (subject.Contains("عرب")) prefix = "A";
                else if (subject.Contains("فرن")) prefix = "F";
                else if (subject.Contains("إنجل") || subject.Contains("انج")) prefix = "E";
                else if (subject.Contains("رياض")) prefix = "M";
                else if (subject.Contains("فيز")) prefix = "P";
                else if (subject.Contains("علوم")) prefix = "S";
                else if (subject.Contains("اجتماع") || subject.Contains("تاريخ")) prefix = "H";
                else if (subject.Contains("إسلام")) prefix = "I";
                else if (subject.Contains("إعلام") || subject.Contains("اعلام")) prefix = "N";
                else if (subject.Contains("فني")) prefix = "R";
                else if (subject.Contains("بدن")) prefix = "B";
                else prefix = "T";
            }

            return prefix + digits;
        }

        /// <summary>
        /// Returns an empty string for an index outside the subject range, so a bad index prints an
        /// empty row header rather than failing.
        /// </summary>
        private static string SubjectDisplayName(int subjectIndex)
        {
            if (subjectIndex < 0 || subjectIndex >= SchoolConstants.SubjectCount) return string.Empty;
            return SchoolConstants.TeacherCountDisplayName(subjectIndex);
        }

        /// <summary>
        /// Reads a group code made of level digits, the separator character, then group digits. For
        /// example, 2, the separator and 3 give levelIndex 1 and groupNum 3. The level must fall
        /// within SchoolConstants.LevelCount and the group must be positive.
        /// </summary>
        private static bool TryParseGroupCode(string code, out int levelIndex, out int groupNum)
        {
            levelIndex = -1;
            groupNum = -1;
            if (string.IsNullOrWhiteSpace(code))
                return false;

            // The code is first normalized through ParentGroupName, so a sub-group name resolves
            // to its parent's code. The separator must have digits on both sides.
            var normalized = TimetableService.ParentGroupName(code.Trim());
            var pos = normalized.IndexOf('م');
            if (pos <= 0 || pos >= normalized.Length - 1)
                return false;

            int level;
            if (!int.TryParse(normalized.Substring(0, pos), out level)
                || !int.TryParse(normalized.Substring(pos + 1), out groupNum))
                return false;

            // The level is written from 1 in the code but stored from 0, hence the minus one.
            levelIndex = level - 1;
            return levelIndex >= 0 && levelIndex < SchoolConstants.LevelCount && groupNum > 0;
        }

        /// <summary>
        /// The kind label followed by ": " and the name, used as the title of a single-sheet
        /// document.
        /// </summary>
        private static string SheetTitle(TimetableKind kind, string name)
        {
            return KindTitle(kind) + ": " + name;
        }

        private static string KindTitle(TimetableKind kind)
        {
            switch (kind)
            {
                case TimetableKind.Group: return "فوج";
                case TimetableKind.Teacher: return "أستاذ";
                case TimetableKind.Room: return "قاعة";
                default: return string.Empty;
            }
        }

        private static string CairoFontFaceCss()
        {
            var fontPath = System.IO.Path.Combine(
                System.IO.Path.Combine(AppPaths.AppDirectory, "Assets", "Fonts"),
                "Cairo.ttf");
            if (!System.IO.File.Exists(fontPath))
                return string.Empty;
            // A full path turned into an absolute file URI gives the HTML renderer a valid url()
            // regardless of the working directory.
            var fileUri = new Uri(System.IO.Path.GetFullPath(fontPath)).AbsoluteUri;
            return "@font-face{font-family:'Cairo';src:url('"
                + fileUri + "') format('truetype');font-weight:100 900;font-style:normal}";
        }

        /// <summary>
        /// HTML-encodes text for content and titles, treating null as empty. Every dynamic value is
        /// passed through this before it is added to the markup.
        /// </summary>
        private static string Escape(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }
    }
}

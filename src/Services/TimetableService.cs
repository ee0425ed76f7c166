/*
 * Keeps the school timetable as a flat list of cells, each tagged with a kind (group, teacher or
 * room in the code here), and moves that list between the SQLite table, an in-memory cache, the
 * generator's result XML files and printable HTML or PDF files. Loading from the database and
 * importing result XML both end in the same repair pass. That pass fills missing rooms from other
 * cells of the same activity, then from home rooms left empty by absent groups, then from free
 * rooms, and finally mirrors group lessons into room entries. Saving resolves identifiers,
 * rewrites the whole table inside a retried transaction and then refreshes the cache. PDF output
 * writes a temporary HTML file beside the target and has an installed browser print it headlessly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using System.Data.SQLite;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    /// <summary>
    /// The class has no fields, so the only state shared between calls is what DataCache and the
    /// database hold; changes become visible to Load only after Save or ClearAll update the cache.
    /// </summary>
    public static class TimetableService
    {
        /// <summary>
        /// Returns the cached list when there is one. Otherwise it reads and repairs from the
        /// database and caches that result, so the room-filling passes run only when the cache is
        /// empty.
        /// </summary>
        public static List<TimetableCell> Load()
        {
            List<TimetableCell> cached;
            if (DataCache.TryGetTimetable(out cached)) return cached;
            List<TimetableCell> loaded = LoadUncached();
            DataCache.SetTimetable(loaded);
            return loaded;
        }

        /// <summary>
        /// Builds one cell per database row, then runs BindAndClean, FillMissingRooms and
        /// EnsureRoomCells in that order. Rooms are filled before room entries are mirrored, so
        /// mirrored entries carry the filled room names.
        /// </summary>
        internal static List<TimetableCell> LoadUncached()
        {
            List<TimetableCell> cells = new List<TimetableCell>();
            DataTable table;
            // The full column list is tried first. If that query throws for any reason, the
            // narrower query is used, and the identifier fields of every cell keep whatever
            // defaults TimetableCell gives them.
            try
            {
                table = AccessDb.Query("SELECT Kind, EntityName, DayName, HourName, Subject, Teacher, Room, Students, ActivityId, TeacherId, SubjectId, SubjectComponent, RoomId, EntityTeacherId, EntityRoomId FROM TimetableCells");
            }
            catch
            {
                table = AccessDb.Query("SELECT Kind, EntityName, DayName, HourName, Subject, Teacher, Room, Students, ActivityId FROM TimetableCells");
            }
            foreach (DataRow row in table.Rows)
            {
                // Text columns fall back to empty strings. Kind is cast straight from its stored
                // integer, so the value must match a TimetableKind member to be recognised by the
                // kind checks elsewhere.
                TimetableCell cell = new TimetableCell
                {
                    Kind = (TimetableKind)Convert.ToInt32(row["Kind"]),
                    Name = Convert.ToString(row["EntityName"]) ?? string.Empty,
                    DayName = Convert.ToString(row["DayName"]) ?? string.Empty,
                    HourName = Convert.ToString(row["HourName"]) ?? string.Empty,
                    Subject = Convert.ToString(row["Subject"]) ?? string.Empty,
                    Teacher = Convert.ToString(row["Teacher"]) ?? string.Empty,
                    Room = Convert.ToString(row["Room"]) ?? string.Empty,
                    Students = Convert.ToString(row["Students"]) ?? string.Empty,
                    ActivityId = Convert.ToString(row["ActivityId"]) ?? string.Empty
                };
                // Each identifier is read only when its column exists, which fails after the
                // fallback query, and when the value is not NULL. Any other case leaves the
                // property at its default.
                if (table.Columns.Contains("TeacherId") && row["TeacherId"] != DBNull.Value)
                    cell.TeacherId = Convert.ToInt32(row["TeacherId"]);
                if (table.Columns.Contains("SubjectId") && row["SubjectId"] != DBNull.Value)
                    cell.SubjectId = Convert.ToInt32(row["SubjectId"]);
                if (table.Columns.Contains("SubjectComponent") && row["SubjectComponent"] != DBNull.Value)
                    cell.SubjectComponent = (SubjectComponent)Convert.ToInt32(row["SubjectComponent"]);
                if (table.Columns.Contains("RoomId") && row["RoomId"] != DBNull.Value)
                    cell.RoomId = Convert.ToInt32(row["RoomId"]);
                if (table.Columns.Contains("EntityTeacherId") && row["EntityTeacherId"] != DBNull.Value)
                    cell.EntityTeacherId = Convert.ToInt32(row["EntityTeacherId"]);
                if (table.Columns.Contains("EntityRoomId") && row["EntityRoomId"] != DBNull.Value)
                    cell.EntityRoomId = Convert.ToInt32(row["EntityRoomId"]);
                cells.Add(cell);
            }
            // The cleaned list returned by BindAndClean replaces the local reference, so the two
            // repair steps below and the returned value all work on that list.
            cells = ReferentialIntegrity.BindAndClean(cells);
            // Room filling must come before EnsureRoomCells, because room entries are only
            // mirrored from group cells that already have a room.
            FillMissingRooms(cells);
            EnsureRoomCells(cells);
            return cells;
        }

        /// <summary>
        /// Cleans and binds the cells, writes them, signals the data change and caches the bound
        /// list. The caller gets back that bound list, not its own input. If SaveToDb throws after
        /// all its retries, neither the notification nor the cache update runs, so the cache keeps
        /// the previous timetable.
        /// </summary>
        public static List<TimetableCell> Save(IList<TimetableCell> cells)
        {
            List<TimetableCell> bound;
            // The assignment inside the argument keeps the bound list for the cache update and the
            // return value below.
            SaveToDb(bound = ReferentialIntegrity.BindAndClean(cells));
            AccessDb.NotifyDataChanged();
            DataCache.SetTimetable(bound);
            return bound;
        }

        /// <summary>
        /// Empties the table in one transaction, then clears the generation store. Any failure
        /// there is swallowed, so it cannot stop the notification or the cache reset that follow.
        /// The cache is set to an empty list so that Load does not read the table again.
        /// </summary>
        public static void ClearAll()
        {
            AccessDb.RunInTransaction(delegate(SQLiteConnection conn, SQLiteTransaction tx)
            {
                AccessDb.Execute(conn, tx, "DELETE FROM TimetableCells");
            });
            try { TimetableGenerationStore.ClearAll(); } catch { }
            AccessDb.NotifyDataChanged();
            DataCache.SetTimetable(new List<TimetableCell>());
        }

        /// <summary>
        /// Resolves teacher and room identifiers by name for every cell, then replaces the whole
        /// table in a transaction. It retries up to six times with a growing pause, and every row
        /// written by one call shares the same SavedAt text.
        /// </summary>
        private static void SaveToDb(IList<TimetableCell> cells)
        {
            // A null list still runs the transaction, so the table is emptied and nothing is
            // inserted.
            IList<TimetableCell> bound = cells ?? new TimetableCell[0];
            List<Teacher> teachers = SchoolDataService.LoadTeachers();
            List<Room> rooms = FacilityService.LoadRooms();
            // Lookups are by trimmed name, ignoring case, and blank names are skipped. When two
            // teachers share a name ignoring case, the first in load order wins, so ToDictionary
            // never sees a duplicate key. The room map below follows the same rule.
            Dictionary<string, int> teacherIds = teachers
                .Where(t => !string.IsNullOrWhiteSpace(t.Name))
                .GroupBy(t => t.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> roomIds = rooms
                .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .GroupBy(r => r.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
            // Identifiers are resolved once, before the retry loop, so a retried attempt writes
            // exactly the same values as the first.
            foreach (TimetableCell cell in bound)
                ReferentialIntegrity.ResolveIds(cell, teacherIds, roomIds);

            // Local time in a fixed year-first pattern, so stored timestamps compare correctly as
            // text.
            string savedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Exception last = null;
            // A failed attempt n sleeps 150·n ms: 150, 300, 450, 600, 750 and 900 ms. That makes
            // 3150 ms in total when all six attempts fail, including a pause after the last
            // failure before the exception is raised.
            for (int attempt = 1; attempt <= 6; attempt++)
            {
                try
                {
                    // The delete and every insert run in the same transaction callback, so each
                    // retry starts over from emptying the table rather than appending to rows from
                    // an earlier attempt.
                    AccessDb.RunInTransaction(delegate(SQLiteConnection conn, SQLiteTransaction tx)
                    {
                        AccessDb.Execute(conn, tx, "DELETE FROM TimetableCells");
                        foreach (TimetableCell cell in bound)
                        {
                            // A null entry in the list is written as a default cell rather than
                            // skipped.
                            TimetableCell row = cell ?? new TimetableCell();
                            // For a cell with a catalog subject index, the stored Subject text is
                            // rebuilt from the index and component. Because row is the same object
                            // as the list entry, the in-memory cell changes too, and this is the
                            // list that Save caches.
                            if (row.SubjectId >= 0)
                                row.Subject = SubjectCatalog.ComponentName(row.SubjectId, row.SubjectComponent);
                            // The statement uses unnamed placeholders, so the arguments below must
                            // stay in the same order as the column list.
                            AccessDb.Execute(conn, tx, "INSERT INTO TimetableCells (Kind, EntityName, DayName, HourName, Subject, Teacher, Room, Students, ActivityId, SavedAt, TeacherId, SubjectId, SubjectComponent, RoomId, EntityTeacherId, EntityRoomId) " +
                                "VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                                AccessDb.P("@k", (int)row.Kind),
                                AccessDb.P("@n", row.Name ?? ""),
                                AccessDb.P("@d", row.DayName ?? ""),
                                AccessDb.P("@h", row.HourName ?? ""),
                                AccessDb.P("@s", row.Subject ?? ""),
                                AccessDb.P("@t", row.Teacher ?? ""),
                                AccessDb.P("@r", row.Room ?? ""),
                                AccessDb.P("@st", row.Students ?? ""),
                                AccessDb.P("@a", row.ActivityId ?? ""),
                                AccessDb.P("@sa", savedAt),
                                AccessDb.P("@tid", row.TeacherId),
                                AccessDb.P("@sid", row.SubjectId),
                                AccessDb.P("@sc", (int)row.SubjectComponent),
                                AccessDb.P("@rid", row.RoomId),
                                AccessDb.P("@et", row.EntityTeacherId),
                                AccessDb.P("@er", row.EntityRoomId));
                        }
                    });
                    // Clearing last marks success. The check after the loop throws only when the
                    // sixth attempt also failed.
                    last = null;
                    break;
                }
                catch (Exception saveEx)
                {
                    last = saveEx;
                    Thread.Sleep(150 * attempt);
                }
            }
            if (last != null)
                throw new IOException("تعذّر حفظ الجدول في قاعدة البيانات." + Environment.NewLine + last.Message, last);
        }

        /// <summary>
        /// Imports a generated timetable from its result XML files. Group entries come from the
        /// subgroups file when it exists, otherwise from the groups file, never from both. Teacher
        /// and room files are added when they are found. Any exception clears the partial list and
        /// returns false with the error text in message. The same repair steps as the database path
        /// run after parsing.
        /// </summary>
        public static bool LoadFromFetOutput(string resultDir, string inputFile, out List<TimetableCell> cells, out string message, bool remapPeriods = true)
        {
            cells = new List<TimetableCell>();
            message = string.Empty;
            string dir = resultDir;
            // With no directory given, the result directory for the input file is searched for
            // under the work output folder.
            if (string.IsNullOrWhiteSpace(dir))
                dir = FetRunnerService.FindTimetableResultDir(AppPaths.WorkOutput, inputFile);
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                message = "لم يتم العثور على مجلد نتائج الجداول.";
                return false;
            }

            // The detected base name decides which exact file names FindResultXml tries before it
            // falls back to wildcard matches.
            string baseName = DetectFetResultBaseName(dir, inputFile);

            try
            {
                string subgroups = FindResultXml(dir, baseName, "subgroups");
                string groups = FindResultXml(dir, baseName, "groups");
                // Subgroups take precedence, so a result set holding both files does not produce
                // each lesson twice at two group levels.
                if (subgroups != null)
                    ParseEntities(subgroups, "Subgroup", TimetableKind.Group, cells);
                else if (groups != null)
                    ParseEntities(groups, "Group", TimetableKind.Group, cells);

                string teachers = FindResultXml(dir, baseName, "teachers");
                if (teachers != null)
                    ParseEntities(teachers, "Teacher", TimetableKind.Teacher, cells);

                string rooms = FindResultXml(dir, baseName, "rooms");
                if (rooms != null)
                    ParseEntities(rooms, "Room", TimetableKind.Room, cells);

                // Period remapping runs before room filling, because the block and donor passes
                // match cells by day and hour names taken from the current schedule.
                if (remapPeriods)
                    RemapMorningsAfternoonsCells(cells);
                FillMissingRooms(cells);
                EnsureRoomCells(cells);

                // A set of result files that parsed but held no lessons is reported as a failure,
                // not as an empty timetable.
                if (cells.Count == 0)
                {
                    message = "تعذّر قراءة حصص من ملفات XML الناتجة.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // The out list is cleared so callers never receive a partially parsed timetable
                // alongside a false result.
                cells.Clear();
                message = "تعذّر قراءة نتائج التوليد: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns distinct trimmed names of one kind, deduplicated ignoring case and sorted by the
        /// current culture. For groups, each name is first reduced to its parent, so "3م2أ", "3م2ب"
        /// and "3م2" all collapse into the single entry "3م2".
        /// </summary>
        public static List<string> CollectEntityNames(IList<TimetableCell> cells, TimetableKind kind)
        {
            IEnumerable<string> seeds = (cells ?? new TimetableCell[0])
                .Where(c => c != null && c.Kind == kind && !string.IsNullOrWhiteSpace(c.Name))
                .Select(c => c.Name.Trim());
            if (kind == TimetableKind.Group)
            {
                return seeds.Select(ParentGroupName)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(name => name, StringComparer.CurrentCulture)
                    .ToList();
            }
            return seeds.Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCulture)
                .ToList();
        }

        /// <summary>يزيل لاحقة الشعبة أ/ب لإيجاد حصص الفوج الأصلي.</summary>
        public static string ParentGroupName(string name)
        {
            // Names shorter than two characters are returned as they are, so a lone half letter is
            // never stripped to an empty string. Only one trailing character is removed, and the
            // result is not trimmed again.
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            string t = name.Trim();
            if (t.Length < 2) return t;
            char last = t[t.Length - 1];
            if (last == 'أ' || last == 'ب')
                return t.Substring(0, t.Length - 1);
            return t;
        }

        /// <summary>
        /// Returns the trailing half letter as a one-character string, or empty when the name ends
        /// in anything else. Unlike ParentGroupName, it also returns the letter for a
        /// single-character name.
        /// </summary>
        public static string HalfLabel(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            string t = name.Trim();
            if (t.Length == 0) return string.Empty;
            char last = t[t.Length - 1];
            switch (last)
            {
                case 'أ': return 'أ'.ToString();
                case 'ب': return 'ب'.ToString();
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Compares the trimmed cell name with the requested entity, ignoring case. For groups, a
        /// half-group cell also matches a request for its parent. A parent-group cell never matches
        /// a request for a half group, because only the cell's name is reduced.
        /// </summary>
        public static bool EntityMatches(TimetableCell cell, TimetableKind kind, string entity)
        {
            if (cell == null || cell.Kind != kind || string.IsNullOrWhiteSpace(entity)) return false;
            string cellName = (cell.Name ?? string.Empty).Trim();
            string wanted = entity.Trim();
            if (string.Equals(cellName, wanted, StringComparison.OrdinalIgnoreCase))
                return true;
            if (kind != TimetableKind.Group)
                return false;
            // عند عرض فوج تظهر الشعب التابعة له أيضاً.
            return string.Equals(ParentGroupName(cellName), wanted, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rejects a blank path before any HTML is built, then writes the single-entity page and
        /// returns its absolute path.
        /// </summary>
        public static string WriteTimetableHtml(IList<TimetableCell> cells, TimetableKind kind, string name, string fileName, PrintTableLayout layout = PrintTableLayout.DaysAsRows)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("مسار ملف HTML غير صالح.", "fileName");
            WriteUtf8(fileName, TimetablePrintService.BuildHtml(cells, kind, name, layout));
            return Path.GetFullPath(fileName);
        }

        /// <summary>
        /// Same as WriteTimetableHtml, but the page holds every entity of the kind.
        /// </summary>
        public static string WriteAllTimetablesHtml(IList<TimetableCell> cells, TimetableKind kind, string fileName, PrintTableLayout layout = PrintTableLayout.DaysAsRows)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("مسار ملف HTML غير صالح.", "fileName");
            WriteUtf8(fileName, TimetablePrintService.BuildAllHtml(cells, kind, layout));
            return Path.GetFullPath(fileName);
        }

        /// <summary>
        /// The HTML is written to a fixed-name file in the PDF's own folder and is left there after
        /// conversion. The returned path is the absolute PDF path.
        /// </summary>
        public static string WriteTimetablePdf(IList<TimetableCell> cells, TimetableKind kind, string name, string fileName, PrintTableLayout layout = PrintTableLayout.DaysAsRows)
        {
            string htmlFile = TemporaryHtmlPath(fileName);
            WriteTimetableHtml(cells, kind, name, htmlFile, layout);
            ConvertHtmlToPdf(htmlFile, fileName);
            return Path.GetFullPath(fileName);
        }

        /// <summary>
        /// Same flow as WriteTimetablePdf, using the all-entities page as the source.
        /// </summary>
        public static string WriteAllTimetablesPdf(IList<TimetableCell> cells, TimetableKind kind, string fileName, PrintTableLayout layout = PrintTableLayout.DaysAsRows)
        {
            string htmlFile = TemporaryHtmlPath(fileName);
            WriteAllTimetablesHtml(cells, kind, htmlFile, layout);
            ConvertHtmlToPdf(htmlFile, fileName);
            return Path.GetFullPath(fileName);
        }

        /// <summary>
        /// Checks the path here because the vacant-rooms HTML is written directly, without going
        /// through WriteTimetableHtml.
        /// </summary>
        public static string WriteVacantRoomsPdf(IList<TimetableCell> cells, string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("مسار ملف PDF غير صالح.", "fileName");
            string htmlFile = TemporaryHtmlPath(fileName);
            WriteUtf8(htmlFile, TimetablePrintService.BuildVacantRoomsHtml(cells));
            ConvertHtmlToPdf(htmlFile, fileName);
            return Path.GetFullPath(fileName);
        }

        /// <summary>
        /// First looks for "&lt;input stem&gt;_index.html" in the given directory. If it is not
        /// there, FindTimetableResultDir searches from that directory, or from the work output when
        /// none was given. The result is the found path or an empty string, never null.
        /// </summary>
        public static string FindFetIndexHtml(string resultDir, string inputFile)
        {
            string stem = Path.GetFileNameWithoutExtension(inputFile ?? string.Empty);
            string dir = resultDir;
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            {
                string direct = Path.Combine(dir, stem + "_index.html");
                if (File.Exists(direct))
                    return direct;
            }

            dir = FetRunnerService.FindTimetableResultDir(
                string.IsNullOrWhiteSpace(resultDir) ? AppPaths.WorkOutput : resultDir, inputFile);
            if (string.IsNullOrEmpty(dir))
                return string.Empty;
            string indexPath = Path.Combine(dir, stem + "_index.html");
            return File.Exists(indexPath) ? indexPath : string.Empty;
        }

        /// <summary>
        /// Derives the prefix shared by a run's result files. "school_teachers.xml" gives "school",
        /// and "school.fet" gives "school". Otherwise, the first XML file in the directory whose
        /// stem ends in a known suffix decides, in the order GetFiles returns them. As a last
        /// resort the stem of selectedPath is returned, which is empty for a null path.
        /// </summary>
        public static string DetectFetResultBaseName(string directory, string selectedPath)
        {
            // Suffixes are matched ignoring case against the stem without its extension, and the
            // first match removes exactly that suffix.
            string[] suffixes = { "_subgroups", "_groups", "_years", "_teachers", "_rooms", "_subjects", "_activities", "_students" };
            string stem = Path.GetFileNameWithoutExtension(selectedPath ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(stem))
            {
                foreach (string suff in suffixes)
                {
                    if (stem.EndsWith(suff, StringComparison.OrdinalIgnoreCase))
                        return stem.Substring(0, stem.Length - suff.Length);
                }
                if (Path.GetExtension(selectedPath ?? string.Empty).Equals(".fet", StringComparison.OrdinalIgnoreCase))
                    return stem;
            }

            // Errors while listing the directory are swallowed, so detection falls back to the
            // stem.
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                try
                {
                    foreach (string file in Directory.GetFiles(directory, "*.xml"))
                    {
                        string name = Path.GetFileNameWithoutExtension(file);
                        foreach (string suff in suffixes)
                        {
                            if (name.EndsWith(suff, StringComparison.OrdinalIgnoreCase))
                                return name.Substring(0, name.Length - suff.Length);
                        }
                    }
                }
                catch { }
            }
            return stem ?? string.Empty;
        }

        /// <summary>
        /// True when a subgroups, groups, teachers or activities result file is found by the same
        /// lookup the import uses. A directory holding only a rooms file does not count.
        /// </summary>
        public static bool DirectoryHasFetResultXml(string directory)
        {
            return FindResultXml(directory, DetectFetResultBaseName(directory, null), "subgroups") != null
                || FindResultXml(directory, DetectFetResultBaseName(directory, null), "groups") != null
                || FindResultXml(directory, DetectFetResultBaseName(directory, null), "teachers") != null
                || FindResultXml(directory, DetectFetResultBaseName(directory, null), "activities") != null;
        }

        /// <summary>
        /// Candidates are tried in order: "&lt;base&gt;_&lt;kind&gt;.xml", then "&lt;kind&gt;.xml",
        /// then any "*_&lt;kind&gt;.xml" in the directory. Duplicates are dropped ignoring case,
        /// and the first candidate that exists is returned, or null if none does.
        /// </summary>
        private static string FindResultXml(string directory, string baseName, string kind)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return null;

            List<string> candidates = new List<string>();
            if (!string.IsNullOrWhiteSpace(baseName))
                candidates.Add(Path.Combine(directory, baseName + "_" + kind + ".xml"));
            candidates.Add(Path.Combine(directory, kind + ".xml"));

            try
            {
                // The wildcard accepts any prefix, so it only decides the result when both exact
                // names above are absent. A listing error just leaves the exact candidates.
                candidates.AddRange(Directory.GetFiles(directory, "*_" + kind + ".xml"));
            }
            catch { }

            foreach (string path in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (File.Exists(path))
                    return path;
            }
            return null;
        }

        /// <summary>
        /// Walks every element anywhere in the document whose local name equals entityName,
        /// ignoring namespace and case, then its direct Day children and their direct Hour
        /// children. It emits one cell per hour that names a subject, so free periods produce no
        /// cells.
        /// </summary>
        private static void ParseEntities(string xmlFile, string entityName, TimetableKind kind, List<TimetableCell> cells)
        {
            XDocument document = XDocument.Load(xmlFile);
            // Because Descendants is used, entities nested at any depth are found. The day and
            // hour lookups below only look one level down.
            foreach (XElement entity in document.Descendants().Where(e => e.Name.LocalName.Equals(entityName, StringComparison.OrdinalIgnoreCase)))
            {
                string name = AttributeOrElement(entity, "name", "Name");
                foreach (XElement day in entity.Elements().Where(e => e.Name.LocalName.Equals("Day", StringComparison.OrdinalIgnoreCase)))
                {
                    string dayName = AttributeOrElement(day, "name", "Name");
                    foreach (XElement hour in day.Elements().Where(e => e.Name.LocalName.Equals("Hour", StringComparison.OrdinalIgnoreCase)))
                    {
                        string subject = ChildValue(hour, "Subject", "name");
                        if (string.IsNullOrWhiteSpace(subject))
                            continue;
                        TimetableCell cell = new TimetableCell
                        {
                            Kind = kind,
                            Name = name,
                            DayName = dayName,
                            HourName = AttributeOrElement(hour, "name", "Name"),
                            Subject = subject,
                            Teacher = ChildValue(hour, "Teacher", "name"),
                            Room = ChildValue(hour, "Room", "name"),
                            Students = ChildValue(hour, "Students", "name"),
                            ActivityId = ChildValue(hour, "Activity", "id")
                        };
                        int subjectIndex;
                        SubjectComponent subjectComponent;
                        // A subject the catalog recognises gets its index and component, and its
                        // display text is replaced by the catalog's component name. This keeps it
                        // consistent with the text SaveToDb writes later.
                        if (SubjectCatalog.TryParse(cell.Subject, out subjectIndex, out subjectComponent))
                        {
                            cell.SubjectId = subjectIndex;
                            cell.SubjectComponent = subjectComponent;
                            cell.Subject = SubjectCatalog.ComponentName(subjectIndex, subjectComponent);
                        }
                        // The entity's own name fills the field that matches its kind when the
                        // hour omitted it. A teacher entry therefore always names a teacher, a
                        // room entry a room, and a group entry its students.
                        if (kind == TimetableKind.Teacher && string.IsNullOrEmpty(cell.Teacher))
                            cell.Teacher = name;
                        if (kind == TimetableKind.Room && string.IsNullOrEmpty(cell.Room))
                            cell.Room = name;
                        if (kind == TimetableKind.Group && string.IsNullOrEmpty(cell.Students))
                            cell.Students = name;
                        cells.Add(cell);
                    }
                }
            }
        }

        /// <summary>
        /// An attribute takes precedence over a child element. Names are compared by local name
        /// ignoring case, and the value is trimmed. The result is empty when neither exists.
        /// </summary>
        private static string AttributeOrElement(XElement element, string attribute, string child)
        {
            XAttribute attr = element.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(attribute, StringComparison.OrdinalIgnoreCase));
            if (attr != null)
                return attr.Value.Trim();
            XElement childElement = element.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(child, StringComparison.OrdinalIgnoreCase));
            return childElement == null ? string.Empty : childElement.Value.Trim();
        }

        /// <summary>
        /// Reads the named child's attribute, or the child's own text when the attribute is absent,
        /// trimmed. A missing child gives an empty string.
        /// </summary>
        private static string ChildValue(XElement parent, string childName, string attribute)
        {
            XElement child = parent.Elements().FirstOrDefault(e => e.Name.LocalName.Equals(childName, StringComparison.OrdinalIgnoreCase));
            if (child == null)
                return string.Empty;
            XAttribute attr = child.Attributes().FirstOrDefault(a => a.Name.LocalName.Equals(attribute, StringComparison.OrdinalIgnoreCase));
            return (attr == null ? child.Value : attr.Value).Trim();
        }

        /// <summary>
        /// Mirrors each group lesson that has a room into a room-kind cell, so room timetables also
        /// show lessons that only the group files listed. The key is day, hour, room, activity and
        /// students. A mirror is skipped when a room cell with the same key already exists. Each
        /// new key joins the same set, so two identical group cells produce only one room cell.
        /// </summary>
        private static void EnsureRoomCells(List<TimetableCell> cells)
        {
            if (cells == null) return;

            HashSet<string> existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TimetableCell cell in cells)
            {
                if (cell != null && cell.Kind == TimetableKind.Room && !string.IsNullOrWhiteSpace(cell.Room))
                    existing.Add(RoomCellKey(cell));
            }

            // New cells are collected separately and appended after the loop, because adding to
            // cells while enumerating it would throw.
            List<TimetableCell> added = new List<TimetableCell>();
            foreach (TimetableCell cell in cells)
            {
                if (cell == null || cell.Kind != TimetableKind.Group || string.IsNullOrWhiteSpace(cell.Room))
                    continue;

                string key = RoomCellKey(cell);
                if (!existing.Add(key))
                    continue;

                added.Add(new TimetableCell
                {
                    Kind = TimetableKind.Room,
                    Name = cell.Room.Trim(),
                    DayName = cell.DayName,
                    HourName = cell.HourName,
                    Subject = cell.Subject,
                    Teacher = cell.Teacher,
                    Room = cell.Room.Trim(),
                    Students = string.IsNullOrWhiteSpace(cell.Students) ? cell.Name : cell.Students,
                    ActivityId = cell.ActivityId,
                    SubjectId = cell.SubjectId,
                    SubjectComponent = cell.SubjectComponent,
                    TeacherId = cell.TeacherId,
                    RoomId = cell.RoomId
                });
            }

            cells.AddRange(added);
        }

        /// <summary>
        /// Runs four passes in order. The first copies a room from any cell of the same activity.
        /// The second records, per slot, home rooms emptied by group PE or science-practical
        /// lessons. The third gives mobile groups a donor room over two-hour blocks. The last picks
        /// a room for each cell still without one and spreads it to related cells. All passes
        /// change the same cells, so each sees the earlier results.
        /// </summary>
        private static void FillMissingRooms(List<TimetableCell> cells)
        {
            if (cells == null || cells.Count == 0) return;

            // The first room seen for an activity id wins; later cells of that activity with
            // another room do not replace it.
            Dictionary<string, string> roomByActivity = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (TimetableCell cell in cells)
            {
                if (cell == null) continue;
                if (string.IsNullOrWhiteSpace(cell.ActivityId) || string.IsNullOrWhiteSpace(cell.Room))
                    continue;
                string key = cell.ActivityId.Trim();
                if (!roomByActivity.ContainsKey(key))
                    roomByActivity[key] = cell.Room.Trim();
            }

            // Only cells that NeedsRoom accepts are filled, so an existing room is never
            // overwritten in this pass.
            foreach (TimetableCell cell in cells)
            {
                string known;
                if (cell == null || !NeedsRoom(cell)) continue;
                if (string.IsNullOrWhiteSpace(cell.ActivityId)) continue;
                if (roomByActivity.TryGetValue(cell.ActivityId.Trim(), out known))
                    cell.Room = known;
            }

            // Both donor maps are built once, from the state after activity copying. They are not
            // updated as later passes assign rooms; actual occupancy is checked separately before
            // a donor is used.
            List<Room> catalog = FacilityService.LoadRooms() ?? new List<Room>();
            List<GroupRoomAssign> assigns = FacilityService.LoadGroupRoomAssigns();
            Dictionary<string, List<Room>> peVacancies = BuildDonorVacancyMap(cells, catalog, assigns, IsPeLesson);
            Dictionary<string, List<Room>> tpVacancies = BuildDonorVacancyMap(cells, catalog, assigns, IsScienceTpLesson);

            AssignMobileRoomsInTwoHourBlocks(cells, catalog, assigns, peVacancies, tpVacancies);

            // A cell that got its room from an earlier seed through ApplyRoomToRelated no longer
            // passes NeedsRoom. Each activity is therefore usually decided once, by its first
            // roomless cell in list order.
            foreach (TimetableCell cell in cells)
            {
                if (cell == null || !NeedsRoom(cell)) continue;
                Room chosen = PickRoomForCell(cells, cell, catalog, assigns, peVacancies, tpVacancies);
                // A null or unnamed choice leaves the cell without a room, and EnsureRoomCells
                // then creates no room entry for it.
                if (chosen == null || string.IsNullOrWhiteSpace(chosen.Name)) continue;
                ApplyRoomToRelated(cells, cell, chosen);
                if (!string.IsNullOrWhiteSpace(cell.ActivityId))
                    roomByActivity[cell.ActivityId.Trim()] = chosen.Name.Trim();
            }
        }

        /// <summary>حصص متنقلة: تكتل ساعتين ثم تبحث عن قاعة فوج غائب في التربية البدنية أو تطبيقية/مخبر علوم.</summary>
        private static void AssignMobileRoomsInTwoHourBlocks(
            List<TimetableCell> cells,
            IList<Room> catalog,
            IList<GroupRoomAssign> assigns,
            Dictionary<string, List<Room>> peVacancies,
            Dictionary<string, List<Room>> tpVacancies)
        {
            // Needs the schedule's active hours. If neither period has at least two hours there
            // are no blocks, and nothing is assigned.
            if (cells == null || catalog == null) return;

            List<string> morningPeriods;
            List<string> afternoonPeriods;
            CollectPeriodHourNames(ScheduleService.Load(), out morningPeriods, out afternoonPeriods);
            List<List<string>> blocks = new List<List<string>>();
            blocks.AddRange(TwoHourBlocks(morningPeriods));
            blocks.AddRange(TwoHourBlocks(afternoonPeriods));
            if (blocks.Count == 0) return;

            // حصص متنقلة: فوج بلا قاعة رسمية
            Dictionary<string, List<TimetableCell>> mobileByGroupDay = new Dictionary<string, List<TimetableCell>>(StringComparer.OrdinalIgnoreCase);
            // Buckets, per group and day, the group lessons whose subject prefers type 0 and whose
            // group has no home room. Lessons that already have a room are included too, and
            // ApplyRoomForced may overwrite that room.
            foreach (TimetableCell cell in cells)
            {
                if (cell == null || cell.Kind != TimetableKind.Group) continue;
                if (string.IsNullOrWhiteSpace(cell.Subject)) continue;
                if (PreferredRoomType(cell) != 0) continue;
                if (FindHomeRoom(cell, catalog, assigns) != null) continue;

                // The fallback to Students happens only when Name is null, not when it is empty.
                string groupKey = (cell.Name ?? cell.Students ?? string.Empty).Trim();
                string dayKey = (cell.DayName ?? string.Empty).Trim();
                string compositeKey = groupKey + "|" + dayKey;
                List<TimetableCell> bucket;
                if (!mobileByGroupDay.TryGetValue(compositeKey, out bucket))
                {
                    bucket = new List<TimetableCell>();
                    mobileByGroupDay[compositeKey] = bucket;
                }
                bucket.Add(cell);
            }

            // Regroups the buckets by day; each inner list holds one group's lessons on that day.
            Dictionary<string, List<List<TimetableCell>>> byDay = new Dictionary<string, List<List<TimetableCell>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in mobileByGroupDay)
            {
                List<TimetableCell> groupLessons = pair.Value;
                if (groupLessons == null || groupLessons.Count == 0) continue;
                string day = (groupLessons[0].DayName ?? string.Empty).Trim();
                List<List<TimetableCell>> dayGroups;
                if (!byDay.TryGetValue(day, out dayGroups))
                {
                    dayGroups = new List<List<TimetableCell>>();
                    byDay[day] = dayGroups;
                }
                dayGroups.Add(groupLessons);
            }

            // For each day and block, PE donor rooms are tried before science-practical donor
            // rooms. Groups are served in turn, so an earlier group can take a room that a later
            // group would otherwise get.
            foreach (var dayEntry in byDay)
            {
                string day = dayEntry.Key;
                foreach (List<string> block in blocks)
                {
                    // Groups with more lessons inside the block come first. If the block is hours
                    // [h1, h2], group A has lessons at both and group B only at h2, A is served
                    // before B. Ties keep their bucket order.
                    List<List<TimetableCell>> candidates = dayEntry.Value
                        .Where(list => list.Any(c => block.Any(h => string.Equals(h, (c.HourName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))))
                        .OrderByDescending(list => list.Count(c => block.Any(h => string.Equals(h, (c.HourName ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))))
                        .ToList();

                    foreach (List<TimetableCell> groupLessons in candidates)
                    {
                        // Only the block hours in which this group actually has lessons must be
                        // free. A group with a lesson only at h2 needs the donor room free only at
                        // h2.
                        List<string> blockHours = block.Where(h => groupLessons.Any(c => string.Equals((c.HourName ?? string.Empty).Trim(), h, StringComparison.OrdinalIgnoreCase))).ToList();
                        if (blockHours.Count == 0) continue;

                        // A PE donor is used when one is free for all the needed hours; only
                        // otherwise is a practical-lesson donor tried.
                        Room donor = FindBlockDonorRoom(cells, groupLessons, day, blockHours, peVacancies)
                            ?? FindBlockDonorRoom(cells, groupLessons, day, blockHours, tpVacancies);
                        if (donor == null) continue;

                        // Each of the group's lessons inside those hours is moved, and
                        // ApplyRoomForced also moves cells tied to it by activity or by the
                        // open-hour match.
                        foreach (TimetableCell cell in groupLessons)
                        {
                            string hour = (cell.HourName ?? string.Empty).Trim();
                            if (!blockHours.Any(h => string.Equals(h, hour, StringComparison.OrdinalIgnoreCase)))
                                continue;
                            ApplyRoomForced(cells, cell, donor);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Pairs the first hours of a period. Four or more hours give [0,1] and [2,3]. Exactly
        /// three give [0,1] and a single-hour [2]. Two give [0,1], and fewer give none. Hours after
        /// the fourth never join a block.
        /// </summary>
        private static List<List<string>> TwoHourBlocks(List<string> periodHours)
        {
            List<List<string>> blocks = new List<List<string>>();
            if (periodHours == null) return blocks;
            if (periodHours.Count >= 2) blocks.Add(new List<string> { periodHours[0], periodHours[1] });
            if (periodHours.Count >= 4) blocks.Add(new List<string> { periodHours[2], periodHours[3] });
            else if (periodHours.Count == 3) blocks.Add(new List<string> { periodHours[2] });
            return blocks;
        }

        /// <summary>
        /// Reads at most HourCount entries and skips inactive or unnamed hours. An hour whose
        /// Period text matches neither of the two labels joins no list. Names are trimmed because
        /// cell hour names are trimmed before they are compared with them.
        /// </summary>
        private static void CollectPeriodHourNames(ScheduleConfig schedule, out List<string> morning, out List<string> evening)
        {
            morning = new List<string>();
            evening = new List<string>();
            if (schedule == null || schedule.Hours == null) return;

            for (int i = 0; i < schedule.HourCount && i < schedule.Hours.Length; i++)
            {
                ScheduleHour hour = schedule.Hours[i];
                if (hour == null || !hour.Active || string.IsNullOrWhiteSpace(hour.Name))
                    continue;
                if (hour.Period == "صباحية")
                    morning.Add(hour.Name.Trim());
                else if (hour.Period == "مسائية")
                    evening.Add(hour.Name.Trim());
            }
        }

        /// <summary>
        /// Intersects, by name ignoring case, the donor rooms recorded for each requested hour, so
        /// a room qualifies only if its group is away in every one of those hours. If hour 1 has
        /// donors {R1, R2} and hour 2 has {R2}, only R2 remains. It then returns the first type-0
        /// room, in the first hour's order, that RoomFreeForHoursExcept confirms is free.
        /// </summary>
        private static Room FindBlockDonorRoom(
            IList<TimetableCell> cells,
            List<TimetableCell> owners,
            string day,
            IList<string> hours,
            Dictionary<string, List<Room>> vacancies)
        {
            if (hours == null || hours.Count == 0) return null;

            List<Room> commonFree = null;
            foreach (string hour in hours)
            {
                List<Room> atHour = DonorRoomsAt(vacancies, day, hour);
                // The first hour's list is copied, so the filtering below never changes the list
                // stored in the vacancy map.
                if (commonFree == null)
                    commonFree = new List<Room>(atHour);
                else
                    commonFree = commonFree.Where(r => r != null && atHour.Any(o => o != null && string.Equals(o.Name, r.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            }

            if (commonFree == null) return null;
            foreach (Room room in commonFree)
            {
                if (room == null || room.TypeIndex != 0)
                    continue;
                if (RoomFreeForHoursExcept(cells, owners, day, hours, room.Name))
                    return room;
            }
            return null;
        }

        /// <summary>
        /// For each group cell that matches the predicate, records the group's home room under that
        /// cell's day and hour, once per room name. Only type-0 home rooms count. The result lists,
        /// per slot, rooms whose usual group is away for that kind of lesson.
        /// </summary>
        private static Dictionary<string, List<Room>> BuildDonorVacancyMap(
            IList<TimetableCell> cells,
            IList<Room> catalog,
            IList<GroupRoomAssign> assigns,
            Func<TimetableCell, bool> match)
        {
            Dictionary<string, List<Room>> vacancies = new Dictionary<string, List<Room>>(StringComparer.OrdinalIgnoreCase);
            if (cells == null || match == null) return vacancies;

            foreach (TimetableCell cell in cells)
            {
                if (cell == null || cell.Kind != TimetableKind.Group || !match(cell))
                    continue;

                Room home = FindHomeRoom(cell, catalog, assigns);
                if (home == null || string.IsNullOrWhiteSpace(home.Name) || home.TypeIndex != 0)
                    continue;

                string key = SlotKey(cell.DayName, cell.HourName);
                List<Room> list;
                if (!vacancies.TryGetValue(key, out list))
                {
                    list = new List<Room>();
                    vacancies[key] = list;
                }

                if (!list.Any(r => string.Equals(r.Name, home.Name, StringComparison.OrdinalIgnoreCase)))
                    list.Add(home);
            }

            return vacancies;
        }

        /// <summary>
        /// Uses the stored subject index, or parses the subject text when the index is negative. A
        /// match on the index code decides; otherwise the text keywords do.
        /// </summary>
        private static bool IsPeLesson(TimetableCell cell)
        {
            if (cell == null || string.IsNullOrWhiteSpace(cell.Subject)) return false;
            int subjectIndex = cell.SubjectId;
            SubjectComponent component = cell.SubjectComponent;
            if (subjectIndex < 0)
                SubjectCatalog.TryParse(cell.Subject, out subjectIndex, out component);
            if (subjectIndex == SchoolConstants.SubjectIndexByCode("SPO"))
                return true;
            return IsPeSubjectName(cell.Subject);
        }

        /// <summary>
        /// Keywords are checked in order. The full phrase matches. Text containing the excluded
        /// word is rejected before the shorter keyword is tried, so that word never counts as a
        /// match. Otherwise the shorter keyword decides. All checks are ordinal, exact character
        /// sequences.
        /// </summary>
        private static bool IsPeSubjectName(string subject)
        {
            if (string.IsNullOrWhiteSpace(subject)) return false;
            if (subject.IndexOf("تربية بدنية", StringComparison.Ordinal) >= 0) return true;
            if (subject.IndexOf("رياضيات", StringComparison.Ordinal) >= 0) return false;
            return subject.IndexOf("رياضة", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// True for the practical component of either of two subject codes. By text, it is also
        /// true when a practical keyword appears together with one of three science keywords.
        /// </summary>
        private static bool IsScienceTpLesson(TimetableCell cell)
        {
            if (cell == null || string.IsNullOrWhiteSpace(cell.Subject)) return false;
            int subjectIndex = cell.SubjectId;
            SubjectComponent component = cell.SubjectComponent;
            if (subjectIndex < 0)
                SubjectCatalog.TryParse(cell.Subject, out subjectIndex, out component);

            if (component == SubjectComponent.Tp)
            {
                if (subjectIndex == SchoolConstants.SubjectIndexByCode("PHY")
                    || subjectIndex == SchoolConstants.SubjectIndexByCode("SNV"))
                    return true;
            }

            string subject = cell.Subject;
            if ((subject.IndexOf("تطبيقية", StringComparison.Ordinal) >= 0
                || subject.IndexOf("مخبر", StringComparison.Ordinal) >= 0)
                && (subject.IndexOf("فيزياء", StringComparison.Ordinal) >= 0
                    || subject.IndexOf("علوم الطبيعة", StringComparison.Ordinal) >= 0
                    || subject.IndexOf("علوم الحياة", StringComparison.Ordinal) >= 0))
                return true;

            return false;
        }

        /// <summary>
        /// Joins the trimmed day and hour with "|". BuildDonorVacancyMap and DonorRoomsAt both
        /// build keys this way, and the dictionaries compare them ignoring case.
        /// </summary>
        private static string SlotKey(string day, string hour)
        {
            return (day ?? string.Empty).Trim() + "|" + (hour ?? string.Empty).Trim();
        }

        /// <summary>
        /// Returns the stored list itself, not a copy, so callers must not change it. When the slot
        /// is missing the result is a new empty list.
        /// </summary>
        private static List<Room> DonorRoomsAt(Dictionary<string, List<Room>> donorVacancies, string day, string hour)
        {
            if (donorVacancies == null) return new List<Room>();
            List<Room> list;
            if (donorVacancies.TryGetValue(SlotKey(day, hour), out list) && list != null)
                return list;
            return new List<Room>();
        }

        /// <summary>
        /// Returns false when any non-room cell on that day at one of the hours already uses the
        /// room, unless that cell is one of the owners or shares an activity id with one. Day, hour
        /// and room are compared without trimming, ignoring case.
        /// </summary>
        private static bool RoomFreeForHoursExcept(IList<TimetableCell> cells, IList<TimetableCell> owners, string day, IList<string> hours, string roomName)
        {
            if (string.IsNullOrWhiteSpace(roomName))
                return false;

            // Owner activity ids let the group's own lessons, listed also as teacher cells of the
            // same activity, pass without blocking the room.
            HashSet<string> ownerActivities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TimetableCell c in owners)
            {
                if (c != null && !string.IsNullOrWhiteSpace(c.ActivityId))
                    ownerActivities.Add(c.ActivityId.Trim());
            }

            foreach (string hour in hours)
            {
                foreach (TimetableCell cell in cells)
                {
                    if (cell == null) continue;
                    if (cell.Kind == TimetableKind.Room) continue;
                    if (!string.Equals(cell.DayName, day, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(cell.HourName, hour, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(cell.Room, roomName, StringComparison.OrdinalIgnoreCase)) continue;

                    if (owners.Contains(cell))
                        continue;

                    if (!string.IsNullOrWhiteSpace(cell.ActivityId) && ownerActivities.Contains(cell.ActivityId.Trim()))
                        continue;

                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Assigns the room to the seed and to every non-room cell tied to it by activity id, or by
        /// the same day, hour and subject plus a matching teacher or group. Only cells with
        /// preferred type 0 or no room change, so specialised rooms stay. Room cells keyed on a
        /// replaced room are removed, and EnsureRoomCells later recreates them for the new room.
        /// </summary>
        private static void ApplyRoomForced(List<TimetableCell> cells, TimetableCell seed, Room room)
        {
            if (cells == null || seed == null || room == null)
                return;
            if (string.IsNullOrWhiteSpace(room.Name))
                return;

            string name = room.Name.Trim();
            HashSet<string> movedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (TimetableCell cell in cells)
            {
                if (cell == null) continue;
                if (cell.Kind == TimetableKind.Room) continue;

                bool sameActivity = !string.IsNullOrWhiteSpace(seed.ActivityId)
                    && string.Equals(cell.ActivityId, seed.ActivityId, StringComparison.OrdinalIgnoreCase);
                // A teacher cell with the same day, hour, subject and teacher as the seed group
                // cell counts as the same lesson, so both move together even without an activity
                // id.
                bool sameOpenHour = string.Equals(cell.DayName, seed.DayName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(cell.HourName, seed.HourName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(cell.Subject, seed.Subject, StringComparison.OrdinalIgnoreCase)
                    && (string.Equals(cell.Teacher, seed.Teacher, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cell.Students, seed.Students, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cell.Name, seed.Name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cell.Students, seed.Name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cell.Name, seed.Students, StringComparison.OrdinalIgnoreCase));
                if (sameActivity || sameOpenHour)
                {
                    if (PreferredRoomType(cell) == 0 || string.IsNullOrWhiteSpace(cell.Room))
                    {
                        // The key is computed before Room changes, so it names the room cell of
                        // the old room.
                        if (!string.IsNullOrWhiteSpace(cell.Room) && !string.Equals(cell.Room.Trim(), name, StringComparison.OrdinalIgnoreCase))
                            movedKeys.Add(RoomCellKey(cell));
                        cell.Room = name;
                        cell.RoomId = room.Id;
                    }
                }
            }
            if (movedKeys.Count > 0)
                cells.RemoveAll(c => c != null && c.Kind == TimetableKind.Room && movedKeys.Contains(RoomCellKey(c)));
        }

        /// <summary>
        /// A cell needs a room only when it is not a room entry, has no room yet and has a subject.
        /// Empty periods are never given one.
        /// </summary>
        private static bool NeedsRoom(TimetableCell cell)
        {
            return cell != null
                && cell.Kind != TimetableKind.Room
                && string.IsNullOrWhiteSpace(cell.Room)
                && !string.IsNullOrWhiteSpace(cell.Subject);
        }

        /// <summary>
        /// Uses the same matching as ApplyRoomForced, but only fills cells that still have no room
        /// and removes nothing. The room must have a name, which FillMissingRooms checks before
        /// calling.
        /// </summary>
        private static void ApplyRoomToRelated(List<TimetableCell> cells, TimetableCell seed, Room room)
        {
            string name = room.Name.Trim();
            foreach (TimetableCell cell in cells)
            {
                if (cell == null || cell.Kind == TimetableKind.Room) continue;
                if (!string.IsNullOrWhiteSpace(cell.Room)) continue;

                bool sameActivity = !string.IsNullOrWhiteSpace(seed.ActivityId)
                    && string.Equals(cell.ActivityId, seed.ActivityId, StringComparison.OrdinalIgnoreCase);
                bool sameOpenHour = string.Equals(cell.DayName, seed.DayName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(cell.HourName, seed.HourName, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(cell.Subject, seed.Subject, StringComparison.OrdinalIgnoreCase)
                    && (string.Equals(cell.Teacher, seed.Teacher, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cell.Students, seed.Students, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cell.Name, seed.Name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cell.Students, seed.Name, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(cell.Name, seed.Students, StringComparison.OrdinalIgnoreCase));
                if (sameActivity || sameOpenHour)
                {
                    cell.Room = name;
                    cell.RoomId = room.Id;
                }
            }
        }

        /// <summary>
        /// Home room when it is free (and suits the lesson); for groups without a home room,
        /// a free room vacated by a PE or science lab lesson; then a free room of the preferred type;
        /// then any free room; with no free room, the home room or the first catalog room.
        /// </summary>
        private static Room PickRoomForCell(
            IList<TimetableCell> cells,
            TimetableCell cell,
            IList<Room> catalog,
            IList<GroupRoomAssign> assigns,
            Dictionary<string, List<Room>> peVacancies,
            Dictionary<string, List<Room>> tpVacancies)
        {
            // The free rooms for this cell's day and hour come from GetAvailableRooms. Every
            // branch below picks from that list before the final fallbacks.
            List<Room> vacant = TimetableEditService.GetAvailableRooms(cells, cell.DayName, cell.HourName);
            Room home = FindHomeRoom(cell, catalog, assigns);
            int preferredType = PreferredRoomType(cell);

            if (vacant != null && vacant.Count > 0)
            {
                if (home != null && vacant.Any(r => string.Equals(r.Name, home.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    // A free home room is taken at once for type-0 subjects or when its type
                    // matches the preference. A lesson preferring type 2 therefore skips a type-0
                    // home room here and looks for a type-2 room first.
                    if (preferredType < 0 || home.TypeIndex == preferredType || preferredType == 0)
                        return home;
                }

                // فوج بلا قاعة: قاعة فوج غائب في التربية البدنية أو التطبيقية
                if (home == null && preferredType == 0)
                {
                    // PE donors come before practical-lesson donors, and a donor counts only if it
                    // also appears in the free list.
                    foreach (Room donor in DonorRoomsAt(peVacancies, cell.DayName, cell.HourName).Concat(DonorRoomsAt(tpVacancies, cell.DayName, cell.HourName)))
                    {
                        if (donor == null || string.IsNullOrWhiteSpace(donor.Name)) continue;
                        Room inFree = vacant.FirstOrDefault(r => r != null && string.Equals(r.Name, donor.Name, StringComparison.OrdinalIgnoreCase));
                        if (inFree != null)
                            return inFree;
                    }
                }

                if (preferredType >= 0)
                {
                    // Takes the first free room of the preferred type, in the order
                    // GetAvailableRooms returned them.
                    Room byType = vacant.FirstOrDefault(r => r.TypeIndex == preferredType);
                    if (byType != null)
                        return byType;
                }

                // A free home room of the wrong type is still chosen before an arbitrary free
                // room.
                if (home != null && vacant.Any(r => string.Equals(r.Name, home.Name, StringComparison.OrdinalIgnoreCase)))
                    return home;

                return vacant[0];
            }

            // With no free room at all, the home room, or else the first named catalog room, is
            // returned, so the cell is still given a room for that slot.
            if (home != null)
                return home;

            return (catalog ?? new Room[0]).FirstOrDefault(r => r != null && !string.IsNullOrWhiteSpace(r.Name));
        }

        /// <summary>
        /// Group cells parse their name first, other cells their students text; the fallback
        /// applies only to null. The parsed level and group number look up an assigned room id. A
        /// non-positive id, or one missing from the catalog, gives null.
        /// </summary>
        private static Room FindHomeRoom(TimetableCell cell, IList<Room> catalog, IList<GroupRoomAssign> assigns)
        {
            string code = cell.Kind != TimetableKind.Group ? (cell.Students ?? cell.Name) : (cell.Name ?? cell.Students);
            int levelIdx;
            int groupNum;
            if (!TryParseGroupCode(code, out levelIdx, out groupNum))
                return null;

            int roomId = FacilityService.GetGroupRoomId(assigns, levelIdx, groupNum);
            if (roomId <= 0)
                return null;

            return (catalog ?? new Room[0]).FirstOrDefault(r => r != null && r.Id == roomId);
        }

        /// <summary>
        /// Maps subject text to a room type index by keyword, checked in this order. PE text gives
        /// 4. Art keywords give the first configured art type within 0..4, else 3. The next keyword
        /// gives 1, practical keywords give 2, and anything else gives 0. The result is never
        /// negative.
        /// </summary>
        private static int PreferredRoomType(TimetableCell cell)
        {
            string subject = cell?.Subject ?? string.Empty;
            if (IsPeSubjectName(subject))
                return 4;
            if (subject.IndexOf("فنية", StringComparison.Ordinal) >= 0
                || subject.IndexOf("تشكيل", StringComparison.Ordinal) >= 0)
            {
                // تربية فنية/تشكيل: أول نوع قاعة مفضل في القيود الإضافية
                ExtraConstraints extra = ExtraConstraintsService.Load();
                // The extra constraints are loaded on every call for an art subject. Out-of-range
                // entries are skipped rather than invalidating the whole list.
                List<int> prefs = extra != null ? extra.ArtPreferredRoomTypes : null;
                if (prefs != null)
                {
                    foreach (int typeIdx in prefs)
                    {
                        if (typeIdx >= 0 && typeIdx < 5) return typeIdx;
                    }
                }
                return 3;
            }
            if (subject.IndexOf("إعلام", StringComparison.Ordinal) >= 0)
                return 1;
            if (subject.IndexOf("تطبيقية", StringComparison.Ordinal) >= 0
                || subject.IndexOf("مخبر", StringComparison.Ordinal) >= 0)
                return 2;
            return 0;
        }

        /// <summary>
        /// Strips a half letter, then splits at the first marker character: the digits before it
        /// are the study year and the digits after it the group number. For example, "2م3ب" becomes
        /// "2م3", giving year 2 and group 3, so levelIndex is 1 and groupNum is 3. On false, the
        /// out values may still hold parsed numbers.
        /// </summary>
        public static bool TryParseGroupCode(string code, out int levelIndex, out int groupNum)
        {
            levelIndex = -1;
            groupNum = -1;
            if (string.IsNullOrWhiteSpace(code)) return false;
            string trimmed = ParentGroupName(code.Trim());
            int marker = trimmed.IndexOf('م');
            // The marker must have text on both sides; at position 0 or as the last character the
            // code is rejected.
            if (marker <= 0 || marker >= trimmed.Length - 1) return false;
            int studyYear;
            if (!int.TryParse(trimmed.Substring(0, marker), out studyYear)
                || !int.TryParse(trimmed.Substring(marker + 1), out groupNum))
                return false;
            // Study years count from 1, so the level index is one less and must fall in
            // 0..LevelCount-1. The group number must be positive.
            levelIndex = studyYear - 1;
            return levelIndex >= 0 && levelIndex < SchoolConstants.LevelCount && groupNum > 0;
        }

        /// <summary>
        /// Joins day, hour, room, activity and who (students, else name), each trimmed, with "|".
        /// Used with case-insensitive sets, so two cells share a key only when all five parts agree
        /// ignoring case.
        /// </summary>
        private static string RoomCellKey(TimetableCell cell)
        {
            string who = !string.IsNullOrWhiteSpace(cell.Students) ? cell.Students : cell.Name;
            return (cell.DayName ?? string.Empty).Trim() + "|"
                + (cell.HourName ?? string.Empty).Trim() + "|"
                + (cell.Room ?? string.Empty).Trim() + "|"
                + (cell.ActivityId ?? string.Empty).Trim() + "|"
                + (who ?? string.Empty).Trim();
        }

        /// <summary>يعيد تعيين الفترات بعد قراءة النتائج من FET حسب إعدادات المشروع الحالية.</summary>
        public static void RemapImportedCells(List<TimetableCell> cells)
        {
            // Uses the same order as the import path: remap periods, then fill rooms, then mirror
            // room cells.
            RemapMorningsAfternoonsCells(cells);
            FillMissingRooms(cells);
            EnsureRoomCells(cells);
        }

        /// <summary>
        /// Acts only when the current schedule's time map is in mornings-and-afternoons mode. Cells
        /// whose day and hour the map cannot translate keep their names.
        /// </summary>
        private static void RemapMorningsAfternoonsCells(List<TimetableCell> cells)
        {
            if (cells == null || cells.Count == 0) return;
            FetTimeMap map = FetTimeMap.FromCurrentSchedule();
            if (map == null || !map.MorningsAfternoons) return;

            foreach (TimetableCell cell in cells)
            {
                if (cell == null) continue;
                string day;
                string hour;
                if (map.TryFromFet(cell.DayName, cell.HourName, out day, out hour))
                {
                    cell.DayName = day;
                    cell.HourName = hour;
                }
            }
        }

        /// <summary>
        /// Public wrapper around WriteUtf8, so callers get the same folder creation and BOM-less
        /// encoding.
        /// </summary>
        public static void WriteTextFile(string fileName, string content)
        {
            WriteUtf8(fileName, content);
        }

        /// <summary>
        /// Public wrapper around ConvertHtmlToPdf for HTML that callers have written themselves.
        /// </summary>
        public static void ExportHtmlToPdf(string htmlFile, string pdfFile)
        {
            ConvertHtmlToPdf(htmlFile, pdfFile);
        }

        /// <summary>
        /// Creates any missing folders and writes UTF-8 without a byte-order mark, replacing an
        /// existing file.
        /// </summary>
        private static void WriteUtf8(string fileName, string content)
        {
            string fullPath = Path.GetFullPath(fileName);
            string dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            File.WriteAllText(fullPath, content, new UTF8Encoding(false));
        }

        /// <summary>
        /// Also creates the PDF's folder. The fixed file name means each export overwrites the
        /// previous source HTML in that folder.
        /// </summary>
        private static string TemporaryHtmlPath(string pdfFile)
        {
            if (string.IsNullOrWhiteSpace(pdfFile))
                throw new ArgumentException("مسار ملف PDF غير صالح.", "pdfFile");
            string dir = Path.GetDirectoryName(Path.GetFullPath(pdfFile));
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            return Path.Combine(dir ?? AppPaths.WorkPrint, "zensalix_print_src.html");
        }

        /// <summary>
        /// Prints into a fixed temporary PDF beside the target and replaces the target with it. If
        /// the move throws an IOException, the file is copied and then deleted. The final file must
        /// appear within 2 s.
        /// </summary>
        private static void ConvertHtmlToPdf(string htmlFile, string pdfFile)
        {
            if (!File.Exists(htmlFile))
                throw new FileNotFoundException("ملف HTML للطباعة غير موجود.", htmlFile);
            string browser = FindBrowser();
            if (string.IsNullOrEmpty(browser))
                throw new InvalidOperationException("لا يمكن إنشاء PDF: لم يتم العثور على Chrome أو Edge." + Environment.NewLine +
                    "ثبّت Google Chrome أو Microsoft Edge ثم أعد المحاولة.");

            string fullPdf = Path.GetFullPath(pdfFile);
            string pdfDir = Path.GetDirectoryName(fullPdf);
            if (!string.IsNullOrEmpty(pdfDir))
                Directory.CreateDirectory(pdfDir);

            string tempPdf = Path.Combine(pdfDir ?? AppPaths.WorkPrint, "zensalix_print_out.pdf");
            // The temporary file is deleted first, so an old output cannot pass the non-empty
            // check below.
            if (File.Exists(tempPdf))
                File.Delete(tempPdf);

            // The newer headless switch is tried only when the first run produced no non-empty
            // file. Its own result is ignored because the wait below decides.
            if (!RunBrowser(browser, htmlFile, tempPdf, false))
                RunBrowser(browser, htmlFile, tempPdf, true);

            // Waits up to another 15 s for a non-empty temporary file before giving up.
            if (!WaitForFile(tempPdf, 15000))
                throw new IOException("لم يُنشأ ملف PDF عبر المتصفح." + Environment.NewLine + "المتصفح المستخدم: " + browser);

            // Any existing target is removed first, because File.Move does not overwrite.
            if (File.Exists(fullPdf))
                File.Delete(fullPdf);
            try
            {
                File.Move(tempPdf, fullPdf);
            }
            catch (IOException)
            {
                File.Copy(tempPdf, fullPdf, true);
                File.Delete(tempPdf);
            }

            if (!WaitForFile(fullPdf, 2000))
                throw new IOException("لم يُحفظ ملف PDF في المسار النهائي.");
        }

        /// <summary>
        /// Checks fixed install paths for two browsers, machine-wide 64-bit and 32-bit and then
        /// per-user for each, and returns the first that exists, or null.
        /// </summary>
        private static string FindBrowser()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string[] candidates =
            {
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                Path.Combine(local, @"Microsoft\Edge\Application\msedge.exe")
            };
            return candidates.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Starts the browser hidden with print-to-PDF options, passing the HTML as a file URI and
        /// setting a virtual time budget of 10000 ms. A process still running after 60 s is killed
        /// and counts as a failure. Any exception, including a failed start, returns false.
        /// </summary>
        private static bool RunBrowser(string browser, string htmlFile, string pdfFile, bool newHeadless)
        {
            if (File.Exists(pdfFile))
                File.Delete(pdfFile);
            try
            {
                string mode = newHeadless ? "--headless=new " : "--headless ";
                string arguments = mode +
                    "--disable-gpu --allow-file-access-from-files --no-pdf-header-footer " +
                    "--run-all-compositor-stages-before-draw --virtual-time-budget=10000 " +
                    "--print-to-pdf=\"" + Path.GetFullPath(pdfFile) + "\" " +
                    "\"" + new Uri(Path.GetFullPath(htmlFile)).AbsoluteUri + "\"";

                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = browser,
                    Arguments = arguments,
                    WorkingDirectory = Path.GetDirectoryName(browser),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (Process process = Process.Start(info))
                {
                    if (process == null)
                        return false;
                    if (!process.WaitForExit(60000))
                    {
                        try { process.Kill(); }
                        catch { }
                        return false;
                    }
                }
                // The process may exit before the file is complete, so the result also depends on
                // the file reaching a non-zero length.
                return WaitForFile(pdfFile, 15000);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Polls every 200 ms until the file exists with a non-zero length; an IOException while it
        /// is locked counts as not ready. With 15000 ms it checks 76 times (at 0, 200, …, 15000),
        /// so the wait lasts at most about 15.2 s, because only the sleeps are counted.
        /// </summary>
        private static bool WaitForFile(string path, int timeoutMilliseconds)
        {
            for (int elapsed = 0; elapsed <= timeoutMilliseconds; elapsed += 200)
            {
                try
                {
                    if (File.Exists(path) && new FileInfo(path).Length > 0)
                        return true;
                }
                catch (IOException)
                {
                }
                Thread.Sleep(200);
            }
            return false;
        }
    }
}

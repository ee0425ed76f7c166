using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Zensalix.Services
{
    /// <summary>
    /// Reads what the engine writes — its standard output lines, the timetables folder of a result
    /// or stage (&lt;base&gt;_activities.xml, &lt;base&gt;_soft_conflicts.txt) and the .fet input —
    /// into FetLiveProgress snapshots and FetRunStatistics, and formats them for the page.
    /// </summary>
    public static class FetStatisticsService
    {
        /// <summary>
        /// A conflict line adding at least this much comes from an activity the stage could not
        /// place (the engine charges 10000 each); soft constraints add their weight share.
        /// </summary>
        private const double HardConflictContribution = 100.0;

        /// <summary>How many conflict lines a snapshot keeps.</summary>
        private const int MaxKeptConflicts = 10;

        /// <summary>"label: number" lines of the conflicts file (no digit before the colon).</summary>
        private static readonly Regex LabelledNumber = new Regex(@"^[^\d]*:\s*(\d+(?:[.,]\d+)?)\s*$", RegexOptions.Compiled);
        private static readonly Regex TrailingNumber = new Regex(@"(\d+(?:[.,]\d+)?)\s*$", RegexOptions.Compiled);
        private static readonly Regex ActivityBlock = new Regex(@"<Activity>([\s\S]*?)</Activity>", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex ActivityIdAttribute = new Regex(@"<Activity\s+id\s*=\s*""(\d+)""", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Counts the active constraints of the .fet input: weight 100 is hard, anything lower is
        /// soft. A missing or unreadable file gives zero for both.
        /// </summary>
        public static void CountConstraints(string fetFile, out int softCount, out int hardCount)
        {
            softCount = 0;
            hardCount = 0;
            if (string.IsNullOrWhiteSpace(fetFile) || !File.Exists(fetFile))
            {
                return;
            }

            try
            {
                var doc = new XmlDocument();
                doc.Load(fetFile);
                foreach (string listName in new[] { "Time_Constraints_List", "Space_Constraints_List" })
                {
                    foreach (XmlNode list in doc.GetElementsByTagName(listName))
                    {
                        foreach (XmlNode constraint in list.ChildNodes)
                        {
                            if (constraint.NodeType != XmlNodeType.Element)
                            {
                                continue;
                            }

                            string active = constraint["Active"]?.InnerText?.Trim() ?? string.Empty;
                            if (active.Equals("false", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            double weight = ParseNumber(constraint["Weight_Percentage"]?.InnerText, 100);
                            if (weight >= 100.0 - 0.0001)
                            {
                                hardCount++;
                            }
                            else
                            {
                                softCount++;
                            }
                        }
                    }
                }
            }
            catch
            {
                softCount = 0;
                hardCount = 0;
            }
        }

        /// <summary>
        /// Statistics of one finished run. The constraint totals come from CountConstraints. A
        /// complete timetable breaks no hard constraint; a partial one is charged for the
        /// activities its conflicts file lists as unplaced.
        /// </summary>
        public static FetRunStatistics Collect(
            string resultDirectory,
            string inputFile,
            bool success,
            string message,
            int attemptIndex,
            int softCount,
            int hardCount)
        {
            var stats = new FetRunStatistics
            {
                AttemptIndex = attemptIndex,
                Success = success,
                ResultDirectory = resultDirectory ?? string.Empty,
                Message = message ?? string.Empty,
                SoftConstraintsTotal = Math.Max(0, softCount),
                HardConstraintsTotal = Math.Max(0, hardCount)
            };

            ConflictSummary conflicts = ReadConflicts(resultDirectory, inputFile);
            if (conflicts != null)
            {
                stats.SoftBrokenCount = conflicts.SoftBroken;
                stats.SoftConflictsWeight = conflicts.SoftWeight;
                stats.HardBrokenCount = success ? 0 : conflicts.HardBroken;
            }

            return stats;
        }

        /// <summary>
        /// The text of the statistics dialog after N runs: the count of successes, each run's
        /// figures, and which run was adopted.
        /// </summary>
        public static string BuildMultiRunSummary(List<FetRunStatistics> allStats, FetRunStatistics adopted)
        {
            var list = (allStats ?? new List<FetRunStatistics>()).Where(s => s != null).ToList();
            var sb = new StringBuilder();
            sb.AppendLine("عدد المحاولات: " + list.Count + "  |  الناجحة: " + list.Count(s => s.Success));
            if (adopted != null)
            {
                sb.AppendLine("الجدول المعتمد: رقم " + adopted.AttemptIndex
                              + " (أقل وزن للتعارضات اللينة: " + adopted.SoftConflictsWeight.ToString("0.##", CultureInfo.InvariantCulture) + ")");
            }

            foreach (FetRunStatistics s in list)
            {
                sb.AppendLine();
                sb.AppendLine(s.FormatForDialog());
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Activities that have a day in the folder's result: &lt;base&gt;_activities.xml, or the
        /// distinct activity ids of the teachers or subgroups timetable when that file is missing.
        /// An empty or missing folder gives 0.
        /// </summary>
        public static int CountPlacedActivities(string resultDirectory, string inputFile)
        {
            if (string.IsNullOrWhiteSpace(resultDirectory) || !Directory.Exists(resultDirectory))
            {
                return 0;
            }

            string baseName = BaseName(inputFile);
            try
            {
                string activities = FindResultFile(resultDirectory, baseName, "_activities.xml");
                if (activities != null)
                {
                    string text = File.ReadAllText(activities, Encoding.UTF8);
                    var placed = new HashSet<int>();
                    foreach (Match m in ActivityBlock.Matches(text))
                    {
                        string body = m.Groups[1].Value;
                        int id;
                        if (!string.IsNullOrWhiteSpace(TagValue(body, "Day"))
                            && int.TryParse(TagValue(body, "Id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        {
                            placed.Add(id);
                        }
                    }

                    return placed.Count;
                }

                foreach (string suffix in new[] { "_teachers.xml", "_subgroups.xml", "_groups.xml" })
                {
                    string file = FindResultFile(resultDirectory, baseName, suffix);
                    if (file == null)
                    {
                        continue;
                    }

                    var ids = new HashSet<int>();
                    foreach (Match m in ActivityIdAttribute.Matches(File.ReadAllText(file, Encoding.UTF8)))
                    {
                        ids.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
                    }

                    return ids.Count;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            return 0;
        }

        /// <summary>
        /// The snapshot a run starts from: the total of active activities in the input and nothing
        /// placed yet.
        /// </summary>
        public static FetLiveProgress CreateInitial(string inputFile, int workerIndex)
        {
            var live = new FetLiveProgress
            {
                WorkerIndex = workerIndex,
                TotalActivities = CountActivities(inputFile)
            };
            live.StatusLine = "جاري تجهيز محرك التوليد...";
            return live;
        }

        /// <summary>
        /// A copy of <paramref name="live"/> (or a fresh snapshot) updated from a result or stage
        /// folder: its placed activities, its soft conflicts and tips. The given object is not
        /// changed. An empty or missing folder returns the copy as it was.
        /// </summary>
        public static FetLiveProgress ReadSnapshot(string resultDirectory, string inputFile, FetLiveProgress live)
        {
            FetLiveProgress snapshot = live != null ? live.Clone() : CreateInitial(inputFile, 0);
            if (snapshot.TotalActivities <= 0)
            {
                snapshot.TotalActivities = CountActivities(inputFile);
            }

            if (string.IsNullOrWhiteSpace(resultDirectory) || !Directory.Exists(resultDirectory))
            {
                return snapshot;
            }

            snapshot.ResultDirectory = resultDirectory;
            int placed = CountPlacedActivities(resultDirectory, inputFile);
            if (placed > 0)
            {
                // The snapshot then describes this folder: a highest-stage folder holds the best
                // stage itself, so its count replaces the highest; any other folder only raises it.
                bool isHighest = (Path.GetFileName(resultDirectory.TrimEnd('/', '\\')) ?? string.Empty)
                    .IndexOf("highest", StringComparison.OrdinalIgnoreCase) >= 0;
                snapshot.CurrentPlaced = placed;
                snapshot.HighestPlaced = isHighest ? placed : Math.Max(snapshot.HighestPlaced, placed);
            }

            ConflictSummary conflicts = ReadConflicts(resultDirectory, inputFile);
            if (conflicts != null)
            {
                snapshot.SoftBrokenCount = conflicts.SoftBroken;
                snapshot.SoftConflictsWeight = conflicts.SoftWeight;
                snapshot.TopConflicts = conflicts.Lines.Take(MaxKeptConflicts).ToList();
                List<string> tips = TipsFor(conflicts.Lines);
                if (tips.Count > 0)
                {
                    snapshot.Tips = tips;
                }
            }

            snapshot.StatusLine = FormatLiveStatus(snapshot);
            return snapshot;
        }

        /// <summary>
        /// Reads one line of the engine's standard output (or error) into the live snapshot and
        /// says whether anything changed: the end states (successful, time exceeded, interrupted,
        /// data rejected), the start of the search, placed counts, and the engine's messages.
        /// </summary>
        public static bool TryParseStdoutLine(string line, FetLiveProgress live)
        {
            if (live == null || string.IsNullOrWhiteSpace(line))
            {
                return false;
            }

            string t = line.Trim().TrimStart('\uFEFF');
            if (t.IndexOf("Simulation successful", StringComparison.OrdinalIgnoreCase) >= 0
                || t.IndexOf("Generation successful", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (live.TotalActivities > 0)
                {
                    live.CurrentPlaced = live.TotalActivities;
                    live.HighestPlaced = live.TotalActivities;
                }

                live.StatusLine = "تم توليد الجدول بنجاح.";
                return true;
            }

            if (t.IndexOf("Time exceeded", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                live.StatusLine = "انتهى وقت التوليد قبل إيجاد جدول مناسب.";
                return true;
            }

            if (t.IndexOf("Simulation interrupted", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                live.StatusLine = "تم إيقاف التوليد بواسطة المستخدم.";
                return true;
            }

            if (t.IndexOf("Cannot precompute", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                live.StatusLine = "تعذّر تجهيز البيانات: تعارض قاسٍ بين القيود أو بيانات ناقصة.";
                return true;
            }

            if (t.IndexOf("Starting timetable generation", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                live.StatusLine = "جاري البحث عن جدول...";
                return true;
            }

            // "FET reached N activities placed" (logs/max_placed_activities.txt wording, in
            // Arabic too) and the verbose "added_act==N" (N activities already placed).
            Match placed = Regex.Match(t, @"(?:reached|إلى\s+وضع)\s+(\d+)", RegexOptions.IgnoreCase);
            if (!placed.Success)
            {
                placed = Regex.Match(t, @"added_act\s*==\s*(\d+)", RegexOptions.IgnoreCase);
            }

            int n;
            if (placed.Success && int.TryParse(placed.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                if (n == live.CurrentPlaced && n <= live.HighestPlaced)
                {
                    return false;
                }

                live.CurrentPlaced = n;
                live.HighestPlaced = Math.Max(live.HighestPlaced, n);
                live.StatusLine = FormatLiveStatus(live);
                return true;
            }

            // The engine's dialogs ("Message:" / "الرسالة:") name the data it rejects.
            if (t.StartsWith("الرسالة:", StringComparison.Ordinal) || t.StartsWith("Message:", StringComparison.OrdinalIgnoreCase))
            {
                string msg = t.Substring(t.IndexOf(':') + 1).Trim();
                if (msg.Length == 0 || live.TopConflicts.Contains(msg) || live.TopConflicts.Count >= MaxKeptConflicts)
                {
                    return false;
                }

                live.TopConflicts.Add(msg);
                return true;
            }

            return false;
        }

        /// <summary>One line for the progress card and the status bar.</summary>
        public static string FormatLiveStatus(FetLiveProgress progress)
        {
            if (progress == null)
            {
                return "جاري التوليد...";
            }

            if (progress.TotalActivities <= 0)
            {
                return string.IsNullOrWhiteSpace(progress.StatusLine) ? "جاري التوليد..." : progress.StatusLine;
            }

            int placed = Math.Max(progress.CurrentPlaced, progress.HighestPlaced);
            var sb = new StringBuilder();
            sb.Append("الإنجاز ");
            sb.Append(progress.CompletionPercent.ToString("0.#", CultureInfo.InvariantCulture));
            sb.Append("% — ");
            sb.Append(placed > 0
                ? "الحصص الموضوعة: " + Math.Min(placed, progress.TotalActivities) + " من " + progress.TotalActivities
                : "لم تُلتقط حصص بعد (" + progress.TotalActivities + " حصة مطلوبة)");
            if (progress.SoftBrokenCount > 0)
            {
                sb.Append(" — قيود لينة مكسورة: " + progress.SoftBrokenCount);
            }

            if (progress.WorkerIndex > 0)
            {
                sb.Append(" — العامل " + progress.WorkerIndex);
            }

            return sb.ToString();
        }

        /// <summary>The first <paramref name="max"/> conflicts as bullet lines.</summary>
        public static string FormatLiveConflicts(FetLiveProgress progress, int max)
        {
            if (progress == null)
            {
                return "جاري جمع التعارضات...";
            }

            if (progress.TopConflicts == null || progress.TopConflicts.Count == 0)
            {
                return "لا توجد تعارضات بارزة في اللقطة الحالية.";
            }

            return string.Join(Environment.NewLine,
                progress.TopConflicts.Take(Math.Max(1, max)).Select(c => "• " + UserTextFilter.Sanitize(c)));
        }

        /// <summary>
        /// The first <paramref name="max"/> tips as bullet lines: the snapshot's own, or the
        /// default tips when it has none.
        /// </summary>
        public static string FormatLiveTips(FetLiveProgress progress, int max)
        {
            IList<string> tips = progress != null && progress.Tips != null && progress.Tips.Count > 0
                ? progress.Tips
                : DefaultTips();
            return string.Join(Environment.NewLine, tips.Take(Math.Max(1, max)).Select(t => "• " + t));
        }

        /// <summary>The statistics text of a stopped run.</summary>
        public static string FormatStopReport(FetLiveProgress live)
        {
            if (live == null)
            {
                return "تم إيقاف التوليد بواسطة المستخدم.";
            }

            var sb = new StringBuilder();
            sb.AppendLine("تم إيقاف التوليد.");
            int placed = Math.Max(live.CurrentPlaced, live.HighestPlaced);
            sb.AppendLine("نسبة الإنجاز: " + live.CompletionPercent.ToString("0.#", CultureInfo.InvariantCulture) + "%");
            if (live.TotalActivities > 0)
            {
                sb.AppendLine("الحصص الموضوعة: " + Math.Min(placed, live.TotalActivities) + " من " + live.TotalActivities);
            }
            else if (placed > 0)
            {
                sb.AppendLine("الحصص الموضوعة: " + placed);
            }

            sb.AppendLine("القيود اللينة المكسورة: " + live.SoftBrokenCount);
            sb.AppendLine("وزن التعارضات: " + live.SoftConflictsWeight.ToString("0.##", CultureInfo.InvariantCulture));
            if (live.MeetsAdoptThreshold)
            {
                sb.AppendLine("نسبة الإنجاز تجاوزت 90٪ — يمكنك اعتماد أفضل مرحلة.");
            }

            if (!string.IsNullOrWhiteSpace(live.StatusLine) && live.StatusLine != FormatLiveStatus(live))
            {
                sb.AppendLine(live.StatusLine.Trim());
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>General advice shown while no snapshot gives its own.</summary>
        public static List<string> DefaultTips()
        {
            return new List<string>
            {
                "إذا بقيت نسبة الإنجاز ثابتة طويلاً فأوقف التوليد وراجع الحصص غير المبرمجة.",
                "خفّف القيود الإضافية أو قيود الأساتذة ثم أعد المحاولة.",
                "القيود الزمنية → فردي: وسّع أوقات توفر الأساتذة الأكثر تقييداً.",
                "التوليد المتعدد المتوازي يجرّب عدة بذور معاً ويعتمد أول جدول ناجح.",
                "يمكن اعتماد أفضل مرحلة إذا تجاوزت نسبة الإنجاز 90٪ ثم إضافة الحصص الناقصة يدوياً."
            };
        }

        private sealed class ConflictSummary
        {
            public int SoftBroken;
            public double SoftWeight;
            public int HardBroken;
            public List<string> Lines = new List<string>();
        }

        /// <summary>
        /// Reads &lt;base&gt;_soft_conflicts.txt: the two labelled numbers at its head (broken
        /// count, total), then one line per conflict, each ending with what it adds to the total,
        /// in decreasing order. Lines adding HardConflictContribution or more are activities the
        /// stage left unplaced; the rest are soft. Null when there is no such file.
        /// </summary>
        private static ConflictSummary ReadConflicts(string resultDirectory, string inputFile)
        {
            if (string.IsNullOrWhiteSpace(resultDirectory) || !Directory.Exists(resultDirectory))
            {
                return null;
            }

            string file = FindResultFile(resultDirectory, BaseName(inputFile), "_soft_conflicts.txt");
            if (file == null)
            {
                return null;
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(file, Encoding.UTF8);
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }

            var summary = new ConflictSummary();
            var header = new List<double>();
            int softLines = 0;
            double softSum = 0;
            foreach (string raw in lines)
            {
                string line = (raw ?? string.Empty).Trim().TrimStart('\uFEFF');
                if (line.Length == 0)
                {
                    continue;
                }

                if (header.Count < 2)
                {
                    Match h = LabelledNumber.Match(line);
                    if (h.Success)
                    {
                        header.Add(ParseNumber(h.Groups[1].Value, 0));
                    }

                    continue;
                }

                Match tail = TrailingNumber.Match(line);
                if (!tail.Success)
                {
                    continue;
                }

                double contribution = ParseNumber(tail.Groups[1].Value, 0);
                if (contribution >= HardConflictContribution)
                {
                    summary.HardBroken++;
                }
                else
                {
                    softLines++;
                    softSum += contribution;
                }

                // The text before the last " - " names the constraint; the rest is the amount.
                int cut = line.LastIndexOf(" - ", StringComparison.Ordinal);
                string text = cut > 0 ? line.Substring(0, cut).Trim() : line;
                if (text.Length > 200)
                {
                    text = text.Substring(0, 197) + "…";
                }

                summary.Lines.Add(text);
            }

            if (summary.Lines.Count > 0)
            {
                summary.SoftBroken = softLines;
                summary.SoftWeight = softSum;
            }
            else if (header.Count == 2)
            {
                summary.SoftBroken = (int)header[0];
                summary.SoftWeight = header[1];
            }

            return summary;
        }

        /// <summary>Advice for the kinds of conflicts a stage shows, most frequent kind first.</summary>
        private static List<string> TipsFor(IEnumerable<string> conflictLines)
        {
            var rules = new[]
            {
                new { Keys = new[] { "غير مُحتجَز", "غير محتجز", "غير مخصص", "unallocated" },
                      Tip = "بعض الحصص لم تجد مكاناً بعد: راجع إسناد الأساتذة والمقرر وعدد الأفواج." },
                new { Keys = new[] { "غير متاح", "not available" },
                      Tip = "القيود الزمنية → فردي: راجع شبكة عدم التوفر للأستاذ المعني." },
                new { Keys = new[] { "أدنى عدد من الأيام", "min days" },
                      Tip = "القيود الإضافية: «عدم تكرار نفس المادة في اليوم» — خفّفه أو عطّله مؤقتاً." },
                new { Keys = new[] { "قاعة", "room" },
                      Tip = "صفحة القاعات: راجع أنواع القاعات المفضلة لكل مادة." },
                new { Keys = new[] { "فجوات", "فراغ", "gaps" },
                      Tip = "القيود الإضافية: خفّف قيود الفراغات بين الحصص." }
            };

            var counts = new int[rules.Length];
            foreach (string line in conflictLines ?? Enumerable.Empty<string>())
            {
                for (int i = 0; i < rules.Length; i++)
                {
                    if (rules[i].Keys.Any(k => line.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        counts[i]++;
                    }
                }
            }

            return Enumerable.Range(0, rules.Length)
                .Where(i => counts[i] > 0)
                .OrderByDescending(i => counts[i])
                .Select(i => rules[i].Tip)
                .ToList();
        }

        /// <summary>Active activities of the input, as UnplacedLessonService counts them.</summary>
        private static int CountActivities(string inputFile)
        {
            if (string.IsNullOrWhiteSpace(inputFile) || !File.Exists(inputFile))
            {
                return 0;
            }

            return UnplacedLessonService.ParseFetActivities(inputFile).Count;
        }

        /// <summary>
        /// &lt;base&gt;&lt;suffix&gt; in the folder, or the newest *&lt;suffix&gt; there (a folder
        /// written for another input name). Null when neither exists.
        /// </summary>
        private static string FindResultFile(string directory, string baseName, string suffix)
        {
            string exact = Path.Combine(directory, baseName + suffix);
            if (File.Exists(exact))
            {
                return exact;
            }

            try
            {
                return Directory.GetFiles(directory, "*" + suffix)
                    .OrderByDescending(File.GetLastWriteTimeUtc)
                    .FirstOrDefault();
            }
            catch (IOException)
            {
                return null;
            }
            catch (UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static string BaseName(string inputFile)
        {
            string name = Path.GetFileNameWithoutExtension(inputFile ?? string.Empty);
            return string.IsNullOrWhiteSpace(name) ? "current" : name;
        }

        private static string TagValue(string body, string tag)
        {
            Match m = Regex.Match(body, "<" + tag + @">\s*([^<]*?)\s*</" + tag + ">", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        private static double ParseNumber(string text, double fallback)
        {
            double v;
            return double.TryParse((text ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v)
                ? v
                : fallback;
        }
    }
}

/*
 * Turns the error dialogs and result log written by the timetable generator into a short Arabic
 * report for the user. ToUserMessage is the entry point. It splits the errors text into message
 * blocks, runs each block through an ordered chain of TryInterpret matchers that each build a
 * ParsedIssue, merges issues that share a GroupKey, and renders them with BuildReport. When no
 * block is recognized, it tries the QuickPatterns marker table and then a fixed checklist. Nothing
 * is shared between calls except the read-only QuickPatterns table; ReadErrorsLog separately loads
 * the errors file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Zensalix.Services
{
    /// <summary>
    /// Converts FET dialog texts into user-friendly Arabic messages.
    /// </summary>
    public static class FetErrorMessageService
    {
        /// <summary>
        /// Every string returned here passes through UserTextFilter.Sanitize. A block that no
        /// matcher accepts is dropped; it matters again only when every block is dropped, because
        /// the quick patterns then search the raw blocks and the log together. A null or blank
        /// errorsText yields no blocks, so the report comes from the result log alone.
        /// </summary>
        public static string ToUserMessage(string errorsText, string resultLogText, int exitCode = -1)
        {
            var dialogMessages = ParseFetDialogMessages(errorsText);
            // Raw splitting is used only when marker parsing found nothing but text exists, such
            // as an errors file with title lines and no message lines.
            if (dialogMessages.Count == 0 && !string.IsNullOrWhiteSpace(errorsText))
                dialogMessages = SplitRawBlocks(errorsText);

            var issues = new List<ParsedIssue>();
            foreach (var block in dialogMessages)
            {
                if (TryInterpretBlock(block, out var issue))
                    issues.Add(issue);
            }

            // When no block was recognized, the marker table is tried over the blocks plus the
            // log. If no marker is found, FallbackFromResultLog builds the generic checklist.
            if (issues.Count == 0)
            {
                var quick = TryQuickPatterns(dialogMessages, resultLogText);
                if (quick != null) return UserTextFilter.Sanitize(quick);
                return UserTextFilter.Sanitize(FallbackFromResultLog(resultLogText ?? string.Empty));
            }

            // Merging happens before rendering, so repeated blocks for the same conflict appear as
            // one issue with their sample labels combined.
            return UserTextFilter.Sanitize(BuildReport(MergeIssues(issues)));
        }

        /// <summary>
        /// Collects the text after each "Message:" line (English, case-insensitive, or the Arabic
        /// equivalent) up to the next terminator or message line, joining continuation lines with
        /// spaces. Example: the lines "Title: T", "Message: A", "b", "Button: OK" give one block,
        /// "A b". Lines before the first message marker are ignored. The returned blocks are
        /// normalized, non-empty and distinct, in order of first appearance.
        /// </summary>
        public static List<string> ParseFetDialogMessages(string errorsText)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(errorsText)) return result;

            // Splitting on both CR and LF turns each CRLF into a line followed by an empty line.
            // Empty lines inside a message add at most a space, which NormalizeMessage later
            // collapses.
            var lines = errorsText.Split(new[] { '\r', '\n' }, StringSplitOptions.None);
            var current = new StringBuilder();
            bool collecting = false;

            // Closes the current block and does nothing when no block is open, so the extra calls
            // at terminators and at the end are harmless. State is reset before the empty and
            // duplicate checks, so a skipped block never leaks text into the next one.
            void Flush()
            {
                if (!collecting) return;
                var msg = NormalizeMessage(current.ToString());
                collecting = false;
                current.Clear();
                if (msg.Length == 0) return;
                if (!result.Contains(msg)) result.Add(msg);
            }

            foreach (var raw in lines)
            {
                var line = raw ?? string.Empty;
                if (line.StartsWith("الرسالة:", StringComparison.Ordinal) ||
                    line.StartsWith("Message:", StringComparison.OrdinalIgnoreCase))
                {
                    Flush();
                    collecting = true;
                    current.Clear();
                    // Cuts at the first ASCII colon, so text after the marker on the same line
                    // starts the block. A marker line with nothing after the colon leaves the
                    // builder empty until continuation lines arrive.
                    var idx = line.IndexOf(':');
                    var rest = idx >= 0 ? line.Substring(idx + 1).Trim() : line.Trim();
                    if (rest.Length > 0) current.Append(rest);
                    continue;
                }

                // Outside a block, every line is skipped until the next message marker.
                if (!collecting) continue;
                if (IsBlockTerminator(line)) { Flush(); continue; }
                // A blank line inside a message counts as a single space separator.
                if (string.IsNullOrWhiteSpace(line)) { if (current.Length > 0) current.Append(' '); continue; }
                if (current.Length > 0) current.Append(' ');
                current.Append(line.Trim());
            }

            Flush();
            return result;
        }

        /// <summary>
        /// Reads outputDir/logs/errors.txt; a null outputDir makes the path relative to the current
        /// directory. Returns an empty string when the file is missing or both reads throw, so the
        /// result can go straight to ToUserMessage. The read with Encoding.Default runs only when
        /// the UTF-8 read throws.
        /// </summary>
        public static string ReadErrorsLog(string outputDir)
        {
            var path = Path.Combine(outputDir ?? string.Empty, "logs", "errors.txt");
            if (!File.Exists(path)) return string.Empty;
            try { return File.ReadAllText(path, Encoding.UTF8); }
            catch { try { return File.ReadAllText(path, Encoding.Default); } catch { return string.Empty; } }
        }

        /// <summary>
        /// Used when no message markers exist. Every Arabic title line closes the text gathered so
        /// far as one block, and all other non-terminator lines are joined with spaces. Terminator
        /// lines, including the title lines themselves, add no text. Blocks are normalized and
        /// deduplicated as in ParseFetDialogMessages.
        /// </summary>
        private static List<string> SplitRawBlocks(string errorsText)
        {
            var list = new List<string>();
            var cur = new StringBuilder();
            foreach (var line in errorsText.Split(new[] { '\r', '\n' }, StringSplitOptions.None))
            {
                var t = line ?? string.Empty;
                if (t.StartsWith("العنوان:", StringComparison.Ordinal) && cur.Length > 0)
                {
                    var n = NormalizeMessage(cur.ToString());
                    if (n.Length > 0 && !list.Contains(n)) list.Add(n);
                    cur.Clear();
                }
                if (cur.Length > 0) cur.Append(' ');
                if (!IsBlockTerminator(t)) cur.Append(t.Trim());
            }
            if (cur.Length > 0)
            {
                var n = NormalizeMessage(cur.ToString());
                if (n.Length > 0 && !list.Contains(n)) list.Add(n);
            }
            return list;
        }

        /// <summary>
        /// Lines that end a message body: dialog title and button lines, matched ordinally in
        /// Arabic and case-insensitively in English. These lines close blocks, and SplitRawBlocks
        /// also keeps them out of block text.
        /// </summary>
        private static bool IsBlockTerminator(string line) =>
            line.StartsWith("الزر", StringComparison.Ordinal) ||
            line.StartsWith("العنوان:", StringComparison.Ordinal) ||
            line.StartsWith("Button", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("Title:", StringComparison.OrdinalIgnoreCase) ||
            line.StartsWith("الضغط", StringComparison.Ordinal) ||
            line.StartsWith("زر الفجوة", StringComparison.Ordinal) ||
            line.StartsWith("Default button", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Tries the matchers from most specific to most general and returns the first that
        /// accepts. The order matters because their keyword tests overlap: a min-days message that
        /// names a teacher is claimed by the min-days matcher first, and student-hours blocks are
        /// claimed before the broader student matcher. TryInterpretGenericConstraint accepts any
        /// text containing a constraint-like word.
        /// </summary>
        private static bool TryInterpretBlock(string text, out ParsedIssue issue)
        {
            issue = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            if (TryInterpretMinDaysConflict(text, out issue)) return true;
            if (TryInterpretStudentSlotOverload(text, out issue)) return true;
            if (TryInterpretTeacherAvailability(text, out issue)) return true;
            if (TryInterpretPreferredStarts(text, out issue)) return true;
            if (TryInterpretRoomConstraint(text, out issue)) return true;
            if (TryInterpretStudentConstraint(text, out issue)) return true;
            if (TryInterpretGenericConstraint(text, out issue)) return true;
            return false;
        }

        /// <summary>
        /// Handles the minimum-days-between-activities conflict, recognized by the Arabic phrase or
        /// "MinDays". Counts come from MatchInt, so 0 means not found. The group key includes the
        /// label and both counts, so blocks with different counts stay separate issues, while
        /// identical ones merge and pool their samples.
        /// </summary>
        private static bool TryInterpretMinDaysConflict(string text, out ParsedIssue issue)
        {
            issue = null;
            if (text.IndexOf("أدنى عدد من الأيام بين أنشطة", StringComparison.Ordinal) < 0 &&
                text.IndexOf("MinDays", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            int actCount = MatchInt(text, @"عدد\s*الأنشطة\s*=\s*(\d+)");
            int avail = MatchInt(text, @"على\s*الأكثر\s*(\d+)\s*أيام");
            string teacher = MatchOne(text, @"المدرس\s+(.+?)\s+له\s+على");
            string comments = MatchOne(text, @"تعليقات\s*=\s*(.+?)(?:\s+لا\s+يمكن|\s*$)");
            string subject = ExtractSubjectFromActivities(text);
            string group = ExtractGroupFromActivities(text);

            // Without a comment, the label uses a generic wording. MapMinDaysComment passes that
            // wording through unchanged, and GetMinDaysActions then gives the teacher-availability
            // advice.
            if (string.IsNullOrWhiteSpace(comments)) comments = "عدم توزيع حصص المادة على أيام متفرقة";
            var constraint = MapMinDaysComment(comments.Trim());
            var sample = BuildSampleLabel(teacher, subject, group);

            issue = new ParsedIssue
            {
                GroupKey = "MinDays|" + constraint + "|" + actCount + "|" + avail,
                Title = "تعارض: " + constraint,
                SampleLabels = new List<string> { sample }
            };

            // The specific summary needs both counts to be known and non-zero. Example: 5 weekly
            // activities with the teacher available on at most 3 days gives 5 > 3 and the "more
            // sessions than days" wording. With 3 and 5, or with either count missing, the generic
            // "cannot respect at full weight" wording is used.
            if (actCount > 0 && avail > 0 && actCount > avail)
            {
                issue.Summary = "عدد حصص المادة (" + actCount + " أسبوعياً) أكبر من أيام توفر الأستاذ (" + avail + " أيام).";
                issue.Details.Add("القيد المفعّل: «" + constraint + "» يفرض توزيع الحصص على أيام مختلفة.");
                issue.Details.Add("قيود أخرى تقلّص أيام الأستاذ: عدم التوفر، أوقات التوقف، أو الأيام البيداغوجية.");
            }
            else
            {
                issue.Summary = "لا يمكن احترام قيد «" + constraint + "» بالوزن الحالي (100%).";
                issue.Details.Add("تعارض بين هذا القيد وقيود التوفر أو أوقات الدراسة.");
            }

            issue.Actions.AddRange(GetMinDaysActions(constraint, subject, teacher, actCount, avail));
            return true;
        }

        /// <summary>
        /// Handles student subgroup hours that exceed the available slots. The text must name a
        /// subgroup or student set and also mention hours or being over-constrained. The key is
        /// constant, so all such blocks merge into one issue, and MergeIssues collects up to eight
        /// subgroup names as samples.
        /// </summary>
        private static bool TryInterpretStudentSlotOverload(string text, out ParsedIssue issue)
        {
            issue = null;
            if (text.IndexOf("المجموعة الفرعية", StringComparison.Ordinal) < 0 &&
                text.IndexOf("مجموعة طلاب", StringComparison.Ordinal) < 0)
                return false;
            if (text.IndexOf("عدد الساعات", StringComparison.Ordinal) < 0 &&
                text.IndexOf("العدد الاجمالي للساعات", StringComparison.Ordinal) < 0 &&
                text.IndexOf("مقيدون للغاية", StringComparison.Ordinal) < 0)
                return false;

            // Each count tries a second phrasing when the first gives 0. The summary quotes
            // numbers only when both were found, for example needed 34 and available 30; otherwise
            // it uses a fixed explanation.
            int needed = MatchInt(text, @"الساعات(?:\s+للمجموعة الفرعية)?\s+(?:هو\s+)?(\d+)");
            if (needed <= 0) needed = MatchInt(text, @"العدد الاجمالي للساعات.*?هو\s+(\d+)");
            // The available count is the first number placed directly before the Arabic word for
            // period.
            int avail = MatchInt(text, @"(\d+)\s*فترة");
            if (avail <= 0) avail = MatchInt(text, @"الفترات المتاحة هو،.*?،\s*(\d+)");
            // FET's command line words it "… للمجموعة الفرعية <name>، لأن …".
            string group = MatchOne(text, @"للمجموعة الفرعية\s+([^\s،,]+)\s*[،,]");

            issue = new ParsedIssue
            {
                GroupKey = "StudentSlots",
                Title = "حصص الأفواج الفرعية أكثر من الأوقات المتاحة",
                Summary = needed > 0 && avail > 0
                    ? "عدد حصص الفوج الفرعي (" + needed + ") أكبر من الفترات المتاحة (" + avail + ")."
                    : "تفويج الإعلام الآلي مع التربية الفنية يضيف حصصاً للنصفين لا تتسع لها أوقات الدراسة.",
                SampleLabels = !string.IsNullOrWhiteSpace(group) ? new List<string> { group } : new List<string>()
            };
            issue.Details.Add("عند التفويج تُجدول ساعة الإعلام وساعة الفنون في كتلة متلاصقة للنصفين؛ لا تُضاف ساعة إعلام أخرى للفوج كاملاً.");
            issue.Actions.Add("المقرر → التفويج: راجع «إعلام آلي / تربية فنية» وأن لكل مادة أستاذ مختلف.");
            issue.Actions.Add("أوقات الدراسة: زد الساعات النشطة أو خفّف الأوقات المحظورة للمستوى.");
            issue.Actions.Add("القيود الزمنية → جماعي: تحقق أن «نصف/يوم بيداغوجي» لا يحذف يوماً كاملاً بلا داعٍ.");
            return true;
        }

        /// <summary>
        /// Handles teacher not-available conflicts. It declines text about minimum days or students
        /// so those reach their own matchers, and it requires a teacher word to be present.
        /// </summary>
        private static bool TryInterpretTeacherAvailability(string text, out ParsedIssue issue)
        {
            issue = null;
            if (text.IndexOf("أوقات غير متاحة", StringComparison.Ordinal) < 0 &&
                text.IndexOf("Not available", StringComparison.OrdinalIgnoreCase) < 0)
                return false;
            if (text.IndexOf("أدنى عدد من الأيام", StringComparison.Ordinal) >= 0) return false;
            if (text.IndexOf("مجموعة طلاب", StringComparison.Ordinal) >= 0 ||
                text.IndexOf("المجموعة الفرعية", StringComparison.Ordinal) >= 0 ||
                text.IndexOf("للطلاب", StringComparison.Ordinal) >= 0) return false;
            if (text.IndexOf("المدرس", StringComparison.Ordinal) < 0 &&
                text.IndexOf("Teacher", StringComparison.OrdinalIgnoreCase) < 0) return false;

            // FET's command line words it "… للمدرس <name>، لأن المدرس مقيد …".
            string teacher = MatchOne(text, @"للمدرس\s+([^،,]+?)\s*[،,]")
                             ?? MatchOne(text, @"المدرس\s+(.+?)(?:\s+له|\s+لا|\s*$)");
            // The issue is keyed per teacher name. When no name is found, the key ends empty
            // because a null concatenates as empty, so all unnamed cases merge into one issue with
            // the generic summary.
            issue = new ParsedIssue
            {
                GroupKey = "TeacherNA|" + teacher,
                Title = "قيود عدم توفر الأستاذ",
                Summary = string.IsNullOrWhiteSpace(teacher)
                    ? "بعض الأساتذة محظورون في أوقات مطلوبة للتدريس."
                    : "الأستاذ «" + teacher + "» غير متاح في أوقات يحتاجها جدوله.",
                SampleLabels = !string.IsNullOrWhiteSpace(teacher) ? new List<string> { teacher } : new List<string>()
            };
            issue.Actions.Add("القيود الزمنية → فردي: راجع شبكة عدم التوفر للأستاذ المعني.");
            issue.Actions.Add("القيود الزمنية → جماعي: تحقق من تطبيق «نصف/يوم بيداغوجي» (قد يحظر يوماً كاملاً).");
            issue.Actions.Add("أوقات الدراسة: تأكد أن الأوقات المحظورة للمستويات لا تمنع كل الحصص.");
            return true;
        }

        /// <summary>
        /// Handles conflicts over preferred or rejected starting times. The subject is the single
        /// whitespace-delimited token after "Subject_Name =" or after the Arabic word for subject.
        /// The subject is part of the key, so each subject becomes its own issue.
        /// </summary>
        private static bool TryInterpretPreferredStarts(string text, out ParsedIssue issue)
        {
            issue = null;
            if (text.IndexOf("Preferred starting", StringComparison.OrdinalIgnoreCase) < 0 &&
                text.IndexOf("بدء مفضل", StringComparison.Ordinal) < 0 &&
                text.IndexOf("أوقات بدء", StringComparison.Ordinal) < 0) return false;
            string subject = MatchOne(text, @"Subject_Name\s*=\s*(.+?)(?:\s|$)") ?? MatchOne(text, @"المادة\s+(.+?)(?:\s|$)");
            issue = new ParsedIssue
            {
                GroupKey = "PreferredStarts|" + subject,
                Title = "أوقات بدء مفضلة أو مرفوضة",
                Summary = string.IsNullOrWhiteSpace(subject)
                    ? "أوقات البدء المفضلة/المرفوضة لا تتوافق مع جدول الساعات."
                    : "أوقات البدء للمادة «" + subject + "» لا تتوافق مع الحصص المتاحة."
            };
            issue.Actions.Add("القيود الإضافية: راجع «مواد بأوقات بدء مفضلة/مرفوضة».");
            issue.Actions.Add("حصص الاستدراك: تحقق من أوقات البرمجة اليدوية.");
            issue.Actions.Add("أوقات الدراسة: تأكد أن الساعات المختارة نشطة فعلاً.");
            return true;
        }

        /// <summary>
        /// Accepts any text that mentions a room in Arabic or English (case-insensitive). Because
        /// it runs before the student matcher, a block naming both rooms and students is reported
        /// as a room conflict. All room blocks merge into one issue that has no samples.
        /// </summary>
        private static bool TryInterpretRoomConstraint(string text, out ParsedIssue issue)
        {
            issue = null;
            if (text.IndexOf("قاعة", StringComparison.Ordinal) < 0 &&
                text.IndexOf("Room", StringComparison.OrdinalIgnoreCase) < 0 &&
                text.IndexOf("Home room", StringComparison.OrdinalIgnoreCase) < 0) return false;
            issue = new ParsedIssue
            {
                GroupKey = "Room",
                Title = "تعارض في القاعات",
                Summary = "تعذّر احترام قيود القاعات (نوع القاعة، التفويج، أو الإشغال)."
            };
            issue.Actions.Add("صفحة القاعات: راجع أنواع القاعات المفضلة لكل مادة.");
            issue.Actions.Add("تفويج الأفواج: تأكد من إسناد قاعة لكل فوج.");
            issue.Actions.Add("قلّل عدد الحصص المتزامنة في نفس نوع القاعة إن أمكن.");
            return true;
        }

        /// <summary>
        /// Broad student matcher covering limits, gaps and break times. It is reached only after
        /// the subgroup-overload, teacher and room matchers have declined, and it uses a single
        /// constant key with no samples.
        /// </summary>
        private static bool TryInterpretStudentConstraint(string text, out ParsedIssue issue)
        {
            issue = null;
            if (text.IndexOf("تلاميذ", StringComparison.Ordinal) < 0 &&
                text.IndexOf("Students", StringComparison.OrdinalIgnoreCase) < 0 &&
                text.IndexOf("طلبة", StringComparison.Ordinal) < 0 &&
                text.IndexOf("طلاب", StringComparison.Ordinal) < 0 &&
                text.IndexOf("أوقات توقف", StringComparison.Ordinal) < 0) return false;
            issue = new ParsedIssue
            {
                GroupKey = "Students",
                Title = "قيود التلاميذ أو أوقات التوقف",
                Summary = "تعارض في قيود التلاميذ (حد أدنى/أقصى ساعات، فراغات، أو أوقات محظورة)."
            };
            issue.Actions.Add("أوقات الدراسة: راجع الشبكة حسب المستوى (صباح/مساء).");
            issue.Actions.Add("القيود الإضافية: خفّف حدود الصباح/المساء أو قيود البداية المبكرة.");
            issue.Actions.Add("تأكد أن عدد الحصص اليومية لا يتجاوز الساعات النشطة.");
            return true;
        }

        /// <summary>
        /// Last resort, accepting any block that contains a constraint or impossibility word. A
        /// QuickPatterns marker found in the block takes precedence and is keyed by that marker.
        /// Otherwise the block itself, truncated and cleaned, becomes the summary.
        /// </summary>
        private static bool TryInterpretGenericConstraint(string text, out ParsedIssue issue)
        {
            issue = null;
            if (text.IndexOf("القيد", StringComparison.Ordinal) < 0 &&
                text.IndexOf("constraint", StringComparison.OrdinalIgnoreCase) < 0 &&
                text.IndexOf("Impossible", StringComparison.OrdinalIgnoreCase) < 0 &&
                text.IndexOf("cannot", StringComparison.OrdinalIgnoreCase) < 0) return false;

            foreach (var (marker, summary, actions) in QuickPatterns)
            {
                if (text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0) continue;
                issue = new ParsedIssue { GroupKey = "Quick|" + marker, Title = "تعذّر إكمال التوليد", Summary = summary };
                issue.Actions.AddRange(actions);
                return true;
            }

            // Blocks longer than 180 characters are cut to 177 characters plus an ellipsis.
            // Hashing the snippet gives identical blocks the same key so they merge, while
            // different blocks stay apart.
            var snippet = text.Length > 180 ? text.Substring(0, 177) + "…" : text;
            issue = new ParsedIssue
            {
                GroupKey = "Generic|" + snippet.GetHashCode(),
                Title = "تعارض في القيود",
                Summary = CleanTechnicalNoise(snippet)
            };
            issue.Actions.Add("راجع إسناد الأساتذة والمقرر وعدد الأفواج.");
            issue.Actions.Add("خفّف القيود الزمنية أو الإضافية خطوة بخطوة.");
            issue.Actions.Add("أعد التوليد بعد كل تعديل لمعرفة ما إذا زال التعارض.");
            return true;
        }

        /// <summary>
        /// Combines issues that share a GroupKey, or the Title when the key is null. The first
        /// issue for a key keeps its title, summary, details and actions; later ones add only new
        /// sample labels, capped at eight. Example: three min-days blocks with equal counts but
        /// different teachers become one issue with three samples.
        /// </summary>
        private static List<ParsedIssue> MergeIssues(List<ParsedIssue> issues)
        {
            var merged = new Dictionary<string, ParsedIssue>(StringComparer.Ordinal);
            foreach (var issue in issues)
            {
                var key = issue.GroupKey ?? issue.Title ?? "";
                if (!merged.TryGetValue(key, out var existing))
                {
                    merged[key] = issue;
                    continue;
                }
                foreach (var s in issue.SampleLabels)
                    if (!existing.SampleLabels.Contains(s) && existing.SampleLabels.Count < 8)
                        existing.SampleLabels.Add(s);
            }
            return merged.Values.ToList();
        }

        /// <summary>
        /// Writes a fixed header, then for each of at most five issues its title, summary, up to
        /// four samples and up to three details. Extra samples and extra issues are counted rather
        /// than listed: six samples print four plus "…and 2", and seven issues print five plus
        /// "…and 2 more". Trailing newlines are trimmed.
        /// </summary>
        private static string BuildReport(IList<ParsedIssue> issues)
        {
            var sb = new StringBuilder();
            sb.AppendLine("تعذّر توليد الجدول.");
            sb.AppendLine();

            for (int i = 0; i < issues.Count && i < 5; i++)
            {
                var issue = issues[i];
                if (i > 0) sb.AppendLine();

                sb.AppendLine("▌ " + issue.Title);
                if (!string.IsNullOrWhiteSpace(issue.Summary))
                {
                    sb.AppendLine();
                    sb.AppendLine(issue.Summary);
                }

                if (issue.SampleLabels != null && issue.SampleLabels.Count > 0)
                {
                    sb.AppendLine();
                    sb.Append("   • أمثلة: ");
                    sb.AppendLine(string.Join("، ", issue.SampleLabels.Take(4)));
                    if (issue.SampleLabels.Count > 4)
                        sb.AppendLine("     … و" + (issue.SampleLabels.Count - 4) + " حالة مشابهة.");
                }

                foreach (var d in issue.Details.Take(3))
                {
                    sb.AppendLine();
                    sb.Append("   • ");
                    sb.AppendLine(d);
                }

                if (issue.Actions.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("   ماذا تفعل؟");
                    // Only the first four actions print, so the order in which each matcher adds
                    // actions decides which ones reach the user.
                    foreach (var action in issue.Actions.Take(4))
                        sb.AppendLine("   ← " + action);
                }
            }

            if (issues.Count > 5)
            {
                sb.AppendLine();
                sb.AppendLine("… و" + (issues.Count - 5) + " مشكلة أخرى. راجع ملف السجل للتفاصيل.");
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Searches the joined blocks and log for the first QuickPatterns marker,
        /// case-insensitively and in table order. It renders that entry's summary and all of its
        /// actions as a complete report. Returns null when no marker appears, which tells callers
        /// to move to the next fallback; a null log joins as empty.
        /// </summary>
        private static string TryQuickPatterns(IList<string> rawBlocks, string log)
        {
            var combined = string.Join("\n", rawBlocks) + "\n" + log;
            foreach (var (marker, summary, actions) in QuickPatterns)
            {
                if (combined.IndexOf(marker, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var sb = new StringBuilder();
                sb.AppendLine("تعذّر توليد الجدول.");
                sb.AppendLine();
                sb.AppendLine("▌ " + summary);
                sb.AppendLine();
                sb.AppendLine("ماذا تفعل؟");
                foreach (var a in actions)
                    sb.AppendLine("← " + a);
                return sb.ToString().TrimEnd();
            }
            return null;
        }

        /// <summary>
        /// Maps the free-text constraint comment to a fixed label by keyword; the first matching
        /// test wins, and unmatched comments pass through unchanged. The labels also drive
        /// behaviour, because GetMinDaysActions chooses its advice by searching the label for
        /// substrings that these labels contain.
        /// </summary>
        private static string MapMinDaysComment(string comment)
        {
            if (comment.IndexOf("لا تكرار نفس المادة", StringComparison.Ordinal) >= 0)
                return "عدم تكرار نفس المادة في اليوم";
            if (comment.IndexOf("الاجتماعيات", StringComparison.Ordinal) >= 0 ||
                comment.IndexOf("تاريخ", StringComparison.Ordinal) >= 0)
                return "عدم تكرار الاجتماعيات في اليوم";
            if (comment.IndexOf("بدنية", StringComparison.Ordinal) >= 0)
                return "عدم تكرار التربية البدنية في اليوم";
            if (comment.IndexOf("فرنس", StringComparison.Ordinal) >= 0 ||
                comment.IndexOf("إنجليز", StringComparison.Ordinal) >= 0)
                return "عدم جمع الفرنسية والإنجليزية في نفس الفترة";
            return comment;
        }

        /// <summary>
        /// Chooses advice by label. The same-subject label gets five items, the social-studies
        /// label two, the physical-education label one, and any other label a prompt to widen the
        /// named teacher's availability, using a generic word when the teacher is null. Two general
        /// items are always appended. The counts are shown only when non-zero; otherwise generic
        /// words replace them.
        /// </summary>
        private static IList<string> GetMinDaysActions(string constraintLabel, string subject, string teacher, int activityCount, int availableDays)
        {
            var list = new List<string>();
            if (constraintLabel.IndexOf("نفس المادة", StringComparison.Ordinal) >= 0)
            {
                list.Add("السبب الشائع: أستاذ لديه " + (activityCount > 0 ? activityCount.ToString() : "عدة") + " حصص لكن متاح في " + (availableDays > 0 ? availableDays.ToString() : "عدد قليل") + " أيام فقط (بيداغوجي + عدم توفر).");
                list.Add("القيود الزمنية → جماعي: راجع «نصف/يوم بيداغوجي» — الإثنين صباحاً للعربية، الأحد للاجتماعيات…");
                list.Add("القيود الإضافية → قيود الأستاذ: «وجوب عدم تدريس حصتين…» — ألغِه ليصبح القيد 99% وقد يُحل التعارض.");
                list.Add("إن طُبِّق «يوم كامل بيداغوجي» يُحظر اليوم صباحاً ومساءً؛ قد تحتاج «نصف يوم» أو تعديل القيود يدوياً.");
                list.Add("تحقق أن مجموع حصص المادة في المقرر لا يتجاوز أيام توفر الأستاذ.");
            }
            else if (constraintLabel.IndexOf("اجتماعيات", StringComparison.Ordinal) >= 0)
            {
                list.Add("القيود الإضافية: «عدم تكرار الاجتماعيات في نفس اليوم» — عطّله مؤقتاً إن كان المقرر ضيقاً.");
                list.Add("القيود الزمنية: الأحد محظور لأساتذة الاجتماعيات (نصف يوم بيداغوجي).");
            }
            else if (constraintLabel.IndexOf("بدنية", StringComparison.Ordinal) >= 0)
            {
                list.Add("قلّل حصص التربية البدنية في المقرر أو وسّع أوقات توفر الأستاذ.");
            }
            else
            {
                list.Add("القيود الزمنية → فردي: وسّع أوقات توفر الأستاذ «" + (teacher ?? "المعني") + "».");
            }
            list.Add("أوقات الدراسة: تأكد أن الأيام المحظورة للمستويات لا تزيد التعارض.");
            list.Add("بعد التعديل أعد «توليد الجدول».");
            return list;
        }

        /// <summary>
        /// Reads the subject from an activity line shaped like "- X - 1M2", where a number followed
        /// by an Arabic or Latin M marks a group code. The first pattern requires that code and the
        /// second accepts any digit after the dash. Example: "- X - 1M2" gives "X". Returns null
        /// when neither pattern matches.
        /// </summary>
        private static string ExtractSubjectFromActivities(string text)
        {
            var m = Regex.Match(text, @"-\s+([^-\n\d]+?)\s+-\s+\d+\s*[مM]");
            if (m.Success) return m.Groups[1].Value.Trim();
            m = Regex.Match(text, @"-\s+([^-\n]+?)\s+-\s+\d");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Returns the first group code, such as "1M2", that follows a dash and space, or null.
        /// </summary>
        private static string ExtractGroupFromActivities(string text)
        {
            var m = Regex.Match(text, @"-\s+(\d+\s*[مM]\d+)");
            if (!m.Success) m = Regex.Match(text, @"-\s+(\d+\s*[مM]\d+)");
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Joins teacher, subject and group with " · ", skipping blank values. The subject is left
        /// out when the teacher text already contains it. Example: teacher "T", subject "S", group
        /// "1M2" gives "T · S · فوج 1M2". When all three are blank, the result is "—".
        /// </summary>
        private static string BuildSampleLabel(string teacher, string subject, string group)
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(teacher)) parts.Add(teacher.Trim());
            if (!string.IsNullOrWhiteSpace(subject) &&
                (string.IsNullOrWhiteSpace(teacher) || teacher.IndexOf(subject, StringComparison.Ordinal) < 0))
                parts.Add(subject.Trim());
            if (!string.IsNullOrWhiteSpace(group)) parts.Add("فوج " + group.Trim());
            return parts.Count > 0 ? string.Join(" · ", parts) : "—";
        }

        /// <summary>
        /// Strips activity-id and weight fragments from a raw block and collapses whitespace. The
        /// result is capped at 200 characters (197 plus an ellipsis).
        /// </summary>
        private static string CleanTechnicalNoise(string text)
        {
            var t = text;
            t = Regex.Replace(t, @"نشاط\s+معرفه\s+مع=\d+[^)]*\)", " ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"Activity_Id\s*=\s*\d+", " ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"الوزن\s*\(النسبي\)\s*=\s*\d+%?", " ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\s{2,}", " ").Trim();
            return t.Length > 200 ? t.Substring(0, 197) + "…" : t;
        }

        /// <summary>
        /// Returns the first capture group as an int, or 0 when nothing matches or the digits do
        /// not fit an int. Every caller therefore reads 0 as unknown.
        /// </summary>
        private static int MatchInt(string text, string pattern)
        {
            var m = Regex.Match(text ?? "", pattern, RegexOptions.IgnoreCase);
            return m.Success && int.TryParse(m.Groups[1].Value, out var v) ? v : 0;
        }

        /// <summary>
        /// Returns the trimmed first capture group, or null when nothing matches. Singleline lets
        /// "." span line breaks, so the lazy patterns of callers can reach a delimiter on a later
        /// line.
        /// </summary>
        private static string MatchOne(string text, string pattern)
        {
            var m = Regex.Match(text ?? "", pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return m.Success ? m.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Replaces tabs with spaces and trims, then loops until no double space and no
        /// comma-space-comma sequence remain, so any run of spaces ends as one. Blank input gives
        /// an empty string, which callers treat as no block.
        /// </summary>
        private static string NormalizeMessage(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            var t = text.Replace('\t', ' ').Trim();
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            while (t.Contains("، ،")) t = t.Replace("، ،", "،");
            return t;
        }

        /// <summary>
        /// Tries the marker table on the log alone. If no marker matches, it returns a fixed
        /// checklist covering assignments, time constraints, extra constraints and rooms.
        /// </summary>
        private static string FallbackFromResultLog(string log)
        {
            var q = TryQuickPatterns(Array.Empty<string>(), log);
            if (q != null) return q;

            var sb = new StringBuilder();
            sb.AppendLine("تعذّر توليد الجدول.");
            sb.AppendLine();
            sb.AppendLine("▌ تعارض في البيانات أو القيود");
            sb.AppendLine();
            sb.AppendLine("لم يُحدد السبب بدقة. تحقق من النقاط التالية:");
            sb.AppendLine();
            sb.AppendLine("← إسناد الأساتذة والمقرر وعدد الأفواج.");
            sb.AppendLine("← القيود الزمنية (فردي/جماعي/بيداغوجي).");
            sb.AppendLine("← القيود الإضافية وأوقات الدراسة.");
            sb.AppendLine("← القاعات والتفويج.");
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Known failure markers, each with a summary and actions. They are searched
        /// case-insensitively as substrings in array order, so the first listed marker found
        /// decides the message; for example "Cannot precompute" is tested before "Cannot open". The
        /// table serves both whole-report output and the generic block matcher.
        /// </summary>
        private static readonly (string Marker, string Summary, string[] Actions)[] QuickPatterns =
        {
            ("Cannot precompute",
                "تعذّر تجهيز البيانات: تعارض قاسٍ بين القيود أو بيانات ناقصة.",
                new[] { "راجع إسناد الأساتذة والمقرر وعدد الأفواج.", "خفّف القيود الإضافية أو قيود الأساتذة ثم أعد المحاولة." }),
            ("Duplicate room",
                "تكرار في أسماء القاعات.",
                new[] { "صفحة القاعات: تأكد أن كل قاعة لها اسم فريد." }),
            ("Duplicate teacher",
                "تكرار في أسماء الأساتذة.",
                new[] { "صفحة الأساتذة: عدّل الأسماء المكررة." }),
            ("Duplicate students",
                "تكرار في رموز الأفواج.",
                new[] { "صفحة الأفواج: تحقق من رموز الأفواج." }),
            ("no basic space constraint",
                "قيود القاعات الأساسية غير مكتملة.",
                new[] { "صفحة القاعات: راجع أنواع القاعات والتفويج.", "أعد توليد الجدول بعد التصحيح." }),
            ("no basic time constraint",
                "قيود الزمن الأساسية ناقصة.",
                new[] { "صفحة أوقات الدراسة: تحقق من الأيام والساعات النشطة." }),
            ("Time limit",
                "انتهى وقت التوليد قبل إيجاد جدول مناسب.",
                new[] { "أعد المحاولة.", "خفّف بعض القيود لتسريع إيجاد حل." }),
            ("timelimit",
                "انتهى وقت التوليد قبل إيجاد جدول مناسب.",
                new[] { "أعد المحاولة.", "خفّف بعض القيود لتسريع إيجاد حل." }),
            ("File cannot be opened",
                "تعذّر فتح ملف البيانات (ربما مفتوح في برنامج آخر).",
                new[] { "أغلق أي نسخة أخرى من التطبيق ثم أعد المحاولة." }),
            ("Cannot open",
                "تعذّر فتح ملف البيانات.",
                new[] { "أغلق أي نسخة أخرى من التطبيق ثم أعد المحاولة." }),
            ("Espace insuffisant",
                "القرص ممتلئ — لا مساحة لحفظ نتائج التوليد.",
                new[] { "الإعدادات → تنظيف ملفات التوليد القديمة.", "حرّر مساحة على القرص ثم أعد المحاولة." }),
            ("insufficient space",
                "القرص ممتلئ — لا مساحة لحفظ نتائج التوليد.",
                new[] { "الإعدادات → تنظيف ملفات التوليد القديمة.", "حرّر مساحة على القرص ثم أعد المحاولة." }),
            ("not enough space on the disk",
                "القرص ممتلئ.",
                new[] { "الإعدادات → تنظيف ملفات التوليد.old.", "حرّر مساحة على القرص." }),
            ("disk full",
                "القرص ممتلء.",
                new[] { "الإعدادات → تنظيف ملفات التوليد القديمة." }),
        };

        /// <summary>
        /// One interpreted problem, whose GroupKey decides merging. The list properties start
        /// non-null so matchers can add to them directly, and object initializers may replace
        /// SampleLabels with their own list.
        /// </summary>
        private sealed class ParsedIssue
        {
            public string GroupKey { get; set; }
            public string Title { get; set; }
            public string Summary { get; set; }
            public List<string> Details { get; set; } = new List<string>();
            public List<string> Actions { get; set; } = new List<string>();
            public List<string> SampleLabels { get; set; } = new List<string>();
        }
    }
}

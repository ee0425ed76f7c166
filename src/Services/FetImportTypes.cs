/*
 * Guesses a level index and group number for each group row read from a FET file, using its name
 * and then its year name, and splits activity student names into a parent group and one of two
 * halves. ApplyGuesses runs in a fixed order: each row's own guess, then filling gaps from rows of
 * the same year, then forcing rows used in the timetable to be included. The two later steps only
 * fill a level still below 0 or a group number still below 1, and the last also sets Include. The
 * classes at the end carry a finished import, the editable mapping draft before it, and one parsed
 * activity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>
    /// اقتراح مستوى ورقم فوج من اسم الفوج في FET دون تعيين يدوي إلزامي.
    /// </summary>
    internal static class FetGroupNameGuess
    {
        /// <summary>
        /// Digits at the very end, with trailing spaces allowed, so "3AP 12" gives 12.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TrailingNumber =
            new System.Text.RegularExpressions.Regex(@"(\d+)\s*$", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// A group word, an optional separator, then digits, ignoring case; the lone letter "g"
        /// also matches, so "G2" gives 2.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex GroupeWord =
            new System.Text.RegularExpressions.Regex(
                @"(?:فوج|مجموعة|groupe|group|grp|g)\s*[:\-_.]?\s*(\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.Compiled
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a leading digit from 1 to 5, but TryGuessLevel only accepts 1 to 4 from it.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex LeadingLevelDigit =
            new System.Text.RegularExpressions.Regex(@"^\s*([1-5])", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Changes the rows in place and returns nothing.
        /// </summary>
        public static void ApplyGuesses(IList<FetGroupMapRow> rows)
        {
            if (rows == null || rows.Count == 0) return;

            foreach (var r in rows)
            {
                // A successful guess sets level, group and Include together and skips the fallback
                // rule below.
                if (TryGuess(r.FetName, r.YearName, out int li, out int gn))
                {
                    r.LevelIndex = li;
                    r.GroupNum = gn;
                    r.Include = true;
                    continue;
                }

                // تعذّر الاقتراح: ضمّن إن كان يظهر في الجدول الزمني أو لم يكن سنة.
                r.Include = r.UsedInTimetable || !string.Equals(r.Kind, "Year", StringComparison.OrdinalIgnoreCase);
            }

            // Runs after every row's own guess, so sibling numbering can continue from group
            // numbers already set.
            FillMissingFromSiblings(rows);
            // Runs last, so a row that appears in the timetable is included even when nothing
            // could be guessed for it.
            AvoidEmptyRequired(rows);
        }

        /// <summary>اقتراح قوي: رمز زمن، ثم اسم الفوج، ثم مستوى السنة.</summary>
        public static bool TryGuess(string? name, string? yearName, out int levelIndex, out int groupNum)
        {
            // Defaults are set before any early return: -1 means no level is known, and group 1 is
            // the fallback.
            levelIndex = -1;
            groupNum = 1;
            var n = (name ?? string.Empty).Trim();
            var y = (yearName ?? string.Empty).Trim();
            if (n.Length == 0) return false;

            // A group code the program itself writes is tried first, and its level and group are
            // returned without the range check at the end.
            if (TimetableService.TryParseGroupCode(n, out levelIndex, out groupNum))
                return true;

            // 3AP G1 / 3AP.G2
            var parent = TimetableService.ParentGroupName(n);
            // The parent name is parsed only when ParentGroupName actually shortened the text, so
            // the same string is not parsed twice.
            if (!string.Equals(parent, n, StringComparison.Ordinal)
                && TimetableService.TryParseGroupCode(parent, out levelIndex, out groupNum))
                return true;

            // The level comes from the name first and from the year name only as a fallback; with
            // no level the guess fails even if a number is present.
            if (!TryGuessLevel(n, out levelIndex))
            {
                if (string.IsNullOrWhiteSpace(y) || !TryGuessLevel(y, out levelIndex))
                    return false;
            }

            // A level with no readable group number still succeeds, as group 1.
            if (!TryGuessGroupNum(n, y, out groupNum))
                groupNum = 1;

            // Final range check: the level must be below SchoolConstants.LevelCount and the group
            // at least 1.
            return levelIndex >= 0 && levelIndex < SchoolConstants.LevelCount && groupNum >= 1;
        }

        public static bool TryGuessLevel(string? text, out int levelIndex)
        {
            levelIndex = -1;
            var t = (text ?? string.Empty).Trim();
            if (t.Length == 0) return false;

            if (TimetableService.TryParseGroupCode(t, out levelIndex, out _))
                return true;

            // Compact drops spaces and punctuation, so "3 AP" and "3-AP" both become "3AP".
            var c = Compact(t);
            // Only the first four level codes and their aliases are checked here.
            for (int i = 0; i < 4; i++)
            {
                var code = SchoolConstants.LevelCodes[i];
                // A code counts only at the start and when no letter follows it, so "3AP2" matches
                // "3AP" but "3APX" does not.
                if (StartsLevelToken(c, Compact(code)) || StartsLevelToken(c, (i + 1) + "م") || StartsLevelToken(c, (i + 1) + "M"))
                {
                    levelIndex = i;
                    return true;
                }

                foreach (var alias in LevelAliases(i))
                {
                    // Aliases, unlike codes, may appear anywhere in the compacted text.
                    if (c.IndexOf(Compact(alias), StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        levelIndex = i;
                        return true;
                    }
                }
            }

            // Math.Min(4, 3) is 3, so these words give the same index as the next check.
            if (ContainsAny(t, "خامسة", "الخامسة", "5ap", "5م")) { levelIndex = Math.Min(4, 3); return true; }
            if (ContainsAny(t, "رابعة", "الرابعة", "4ème", "4eme")) { levelIndex = Math.Min(3, 3); return true; }
            if (ContainsAny(t, "ثالثة", "الثالثة", "3ème", "3eme")) { levelIndex = Math.Min(2, 3); return true; }
            if (ContainsAny(t, "ثانية", "الثانية", "2ème", "2eme")) { levelIndex = Math.Min(1, 3); return true; }
            if (ContainsAny(t, "أولى", "اولى", "الأولى", "الاولى", "1ère", "1ere", "1er")) { levelIndex = 0; return true; }

            // Last resort: a leading digit from 1 to 4 gives index digit minus 1, so "2 groupe"
            // gives 1.
            var leading = LeadingLevelDigit.Match(t);
            if (leading.Success && int.TryParse(leading.Groups[1].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int num) && num >= 1 && num <= 4)
            {
                levelIndex = num - 1;
                return true;
            }

            return false;
        }

        private static bool TryGuessGroupNum(string name, string yearName, out int groupNum)
        {
            groupNum = 0;
            var work = name.Trim();

            // Removes the year name prefix: with name "3AP-2" and year "3AP", "-2" remains and is
            // trimmed to "2".
            if (!string.IsNullOrWhiteSpace(yearName)
                && work.StartsWith(yearName.Trim(), StringComparison.OrdinalIgnoreCase))
                work = work.Substring(yearName.Trim().Length);

            work = work.Trim(' ', '-', '_', '.', '/', '\\', ':', '–');
            // A name equal to its year name leaves nothing, and the caller then uses group 1.
            if (work.Length == 0) return false;

            // The whole name is searched before the remainder, so "3AP groupe 4" gives 4.
            var gm = GroupeWord.Match(name);
            if (!gm.Success) gm = GroupeWord.Match(work);
            // Numbers outside 1 to 20 are rejected and the rules below are tried.
            if (gm.Success && int.TryParse(gm.Groups[1].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out groupNum) && groupNum >= 1 && groupNum <= 20)
                return true;

            var mm = TrailingNumber.Match(work);
            if (mm.Success && int.TryParse(mm.Groups[1].Value, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out groupNum) && groupNum >= 1 && groupNum <= 20)
                return true;

            // A final Latin letter A to T gives 1 to 20, so "3APC" gives 3.
            var last = work[work.Length - 1];
            if ((last >= 'A' && last <= 'T') || (last >= 'a' && last <= 't'))
            {
                groupNum = char.ToUpperInvariant(last) - 'A' + 1;
                return groupNum >= 1 && groupNum <= 20;
            }

            // A final Arabic letter gives its position in the constant below plus one, if that is
            // at most 20; letters not in the constant fall through to false.
            if (last >= '\u0623' && last <= '\u064A')
            {
                const string ar = "\u0623\u0627\u0628\u062A\u062B\u062C\u062D\u062E\u062F\u0630\u0631\u0632\u0633\u0634\u0635\u0636\u0637\u0638\u0639\u063A\u0641\u0642\u0643\u0644\u0645\u0646\u0647\u0648\u064A";
                var idx = ar.IndexOf(last);
                if (idx >= 0) { groupNum = idx + 1; return groupNum <= 20; }
            }

            return false;
        }

        /// <summary>
        /// For index 2 this yields "3AM", "3AS", "3AP", the two Arabic-suffixed forms, then the
        /// level's name from SchoolConstants.LevelNames.
        /// </summary>
        private static IEnumerable<string> LevelAliases(int levelIndex)
        {
            var n = (levelIndex + 1).ToString(CultureInfo.InvariantCulture);
            yield return n + "AM";
            yield return n + "AS";
            yield return n + "AP";
            yield return n + "ث";
            yield return n + "ا";
            yield return SchoolConstants.LevelNames[levelIndex];
        }

        private static bool StartsLevelToken(string compact, string token)
        {
            if (string.IsNullOrEmpty(compact) || string.IsNullOrEmpty(token)) return false;
            if (compact.Equals(token, StringComparison.OrdinalIgnoreCase)) return true;
            if (!compact.StartsWith(token, StringComparison.OrdinalIgnoreCase)) return false;
            if (compact.Length == token.Length) return true;
            return !char.IsLetter(compact[token.Length]);
        }

        private static bool ContainsAny(string text, params string[] parts)
        {
            for (int i = 0; i < parts.Length; i++)
                if (text.IndexOf(parts[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Keeps letters and digits upper-cased; the two listed code points are also kept
        /// explicitly.
        /// </summary>
        private static string Compact(string? s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var buf = new char[s.Length];
            int len = 0;
            foreach (var ch in s)
            {
                if (char.IsLetterOrDigit(ch) || ch == '\u0645' || ch == '\u062B')
                    buf[len++] = char.ToUpperInvariant(ch);
            }

            return new string(buf, 0, len);
        }

        /// <summary>
        /// Collects non-Year rows by trimmed year name, with blank year names grouped under "_".
        /// </summary>
        private static void FillMissingFromSiblings(IList<FetGroupMapRow> rows)
        {
            var byYear = new Dictionary<string, List<FetGroupMapRow>>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in rows)
            {
                if (r == null || string.Equals(r.Kind, "Year", StringComparison.OrdinalIgnoreCase)) continue;
                var key = string.IsNullOrWhiteSpace(r.YearName) ? "_" : r.YearName.Trim();
                if (!byYear.TryGetValue(key, out var list))
                {
                    list = new List<FetGroupMapRow>();
                    byYear[key] = list;
                }

                list.Add(r);
            }

            foreach (var kv in byYear)
            {
                // The year name's own level fills rows that still have none.
                var knownLevel = TryGuessLevel(kv.Key == "_" ? string.Empty : kv.Key, out int yearLevel);
                int nextNum = 1;
                foreach (var r in kv.Value)
                {
                    if (r.LevelIndex < 0 && knownLevel)
                        r.LevelIndex = yearLevel;
                    // Within one year, in list order, an unset group number takes the number after
                    // the highest seen so far: rows with 2, unset, unset end as 2, 3, 4.
                    if (r.GroupNum < 1)
                        r.GroupNum = nextNum;
                    if (r.GroupNum >= nextNum)
                        nextNum = r.GroupNum + 1;

                    // Include is set only when a level is known; other rows keep their earlier
                    // choice.
                    if (r.LevelIndex >= 0)
                        r.Include = true;
                }
            }
        }

        private static void AvoidEmptyRequired(IList<FetGroupMapRow> rows)
        {
            foreach (var r in rows)
            {
                if (r == null || !r.UsedInTimetable) continue;
                // Unknown values become level 0 and group 1 so a required row never has an empty
                // mapping.
                if (r.LevelIndex < 0) r.LevelIndex = 0;
                if (r.GroupNum < 1) r.GroupNum = 1;
                r.Include = true;
            }
        }
    }

    /// <summary>
    /// استخراج نصف الفوج من اسم أنشطة FET (1AM A، فوج 3 ب، 1AP.G2A، ...).
    /// </summary>
    internal static class FetHalfParser
    {
        /// <summary>
        /// Even on false, parent holds the trimmed input and half is empty.
        /// </summary>
        public static bool TrySplit(string? name, out string parent, out string half)
        {
            parent = (name ?? string.Empty).Trim();
            half = string.Empty;
            // Fewer than two characters cannot hold both a group and a half.
            if (parent.Length < 2) return false;

            // A caption from HalfLabel right after a digit, as in the program's own "1م3أ", takes
            // precedence over the letter rules below.
            var caption = TimetableService.HalfLabel(parent);
            if (!string.IsNullOrEmpty(caption) && char.IsDigit(parent[parent.Length - 2]))
            {
                half = caption;
                parent = TimetableService.ParentGroupName(parent);
                return parent.Length > 0;
            }

            var raw = parent;
            var last = raw[raw.Length - 1];
            var prev = raw[raw.Length - 2];
            var u = char.ToUpperInvariant(last);

            // A trailing A or B right after a digit or separator marks the half: "1AM A" gives
            // parent "1AM", and "3AP-B" gives "3AP" with the second half letter.
            if ((u == 'A' || u == 'B') && (char.IsDigit(prev) || IsSeparator(prev)))
            {
                parent = raw.Substring(0, raw.Length - 1).TrimEnd(' ', '-', '_', '.', '/', '\\');
                half = u == 'A' ? "أ" : "ب";
                return parent.Length > 0;
            }

            // Otherwise a final half letter is accepted after separators, with an optional word
            // such as half or group, or directly after a digit: "3AP group B" gives parent "3AP".
            var m = System.Text.RegularExpressions.Regex.Match(
                raw,
                @"(?:[\s_\-./]+(?:قسم|فرع|نصف|half|part|groupe|group)?[\s_\-./]*|(?:قسم|فرع|نصف|half|part|groupe|group)[\s_\-./]*|(?<=\d))(أ|ب|A|B)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase
                | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            // Index above 0 ensures some text precedes the half, so a parent always remains.
            if (m.Success && m.Index > 0)
            {
                var token = m.Groups[1].Value;
                parent = raw.Substring(0, m.Index).TrimEnd(' ', '-', '_', '.', '/', '\\');
                half = NormalizeHalfToken(token);
                return parent.Length > 0 && half.Length > 0;
            }

            return false;
        }

        /// <summary>
        /// A, 1 and two Arabic forms map to the first half letter; B, 2 and one Arabic form map to
        /// the second; anything else gives an empty string.
        /// </summary>
        public static string NormalizeHalfToken(string? token)
        {
            token = (token ?? string.Empty).Trim();
            if (token == "أ" || token == "ا" || token.Equals("A", StringComparison.OrdinalIgnoreCase) || token == "1")
                return "أ";
            if (token == "ب" || token.Equals("B", StringComparison.OrdinalIgnoreCase) || token == "2")
                return "ب";
            return string.Empty;
        }

        private static bool IsSeparator(char c)
        {
            return c == '-' || c == '_' || c == '.' || c == '/' || c == '\\' || char.IsWhiteSpace(c);
        }
    }

    /// <summary>
    /// نتيجة استيراد ملف FET.
    /// </summary>
    public sealed class FetImportResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string FetFile { get; set; } = string.Empty;
        public string ResultDirectory { get; set; } = string.Empty;
        public int GroupCount { get; set; }
        public int TeacherCount { get; set; }
        public int AssignmentCount { get; set; }
        public int RoomCount { get; set; }
        public int LessonCount { get; set; }
        /// <summary>
        /// The timetable cells produced by the import.
        /// </summary>
        public List<TimetableCell> Cells { get; set; } = new List<TimetableCell>();
    }

    /// <summary>
    /// مسودة جزئية (بدون قبول) لتخصيص أيام/ساعات FET واختيار الروابط قبل الاستيراد.
    /// </summary>
    public sealed class FetImportDraft
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        public string FetFile { get; set; } = string.Empty;
        public string ResultDirectory { get; set; } = string.Empty;
        /// <summary>
        /// One mapping row per FET group, edited by the user before the import is accepted.
        /// </summary>
        public List<FetGroupMapRow> Rows { get; set; } = new List<FetGroupMapRow>();

        public List<FetSubjectMapRow> SubjectRows { get; set; } = new List<FetSubjectMapRow>();
        public List<FetDayMapRow> DayRows { get; set; } = new List<FetDayMapRow>();
        public List<FetHourMapRow> HourRows { get; set; } = new List<FetHourMapRow>();

        /// <summary>
        /// The loaded FET document and its parsed activities and hours, kept on the draft so the
        /// import can go on from them.
        /// </summary>
        internal XDocument? Doc;
        internal List<FetActivity> Activities = new List<FetActivity>();
        internal List<string> Hours = new List<string>();
    }

    /// <summary>
    /// One activity from the FET file: teacher, subject, student sets, duration and the day, hour
    /// and room it was placed in.
    /// </summary>
    internal sealed class FetActivity
    {
        public int Id;
        public string Teacher = string.Empty;
        public string Subject = string.Empty;
        public List<string> Students = new List<string>();
        /// <summary>
        /// A duration of 1 is the default when none is read.
        /// </summary>
        public int Duration = 1;
        public string Day = string.Empty;
        public string Hour = string.Empty;
        public string Room = string.Empty;
        /// <summary>
        /// Activities count as active unless this is set to false.
        /// </summary>
        public bool Active = true;
    }
}

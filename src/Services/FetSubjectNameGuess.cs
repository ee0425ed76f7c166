/*
 * Assigns each imported FET subject row a subject index into SchoolConstants.SubjectNames, a
 * component index and a short list of suggested names, changing the rows in place. ApplyGuesses
 * strips a component prefix and tries SubjectCatalog.TryParse on the stripped name and then the
 * raw name. When both fail, it falls back to RankCloseSubjects, which folds Arabic text, keeps
 * only letters and digits, and scores every catalogue subject between 0 and 1. Names that form a
 * social-studies bundle get a fixed suggestion set instead of ranked ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zensalix.Models;

namespace Zensalix.Services;

/// <summary>
/// مطابقة أسماء المواد في FET مع قائمة المشروع (14 مادة) — تقريب عربي/لاتيني.
/// </summary>
internal static class FetSubjectNameGuess
{
    public static void ApplyGuesses(IList<FetSubjectMapRow> rows)
    {
        if (rows == null) return;
        foreach (var r in rows)
        {
            // Rows with a blank FetName are left untouched, so their earlier SubjectIndex,
            // ComponentIndex and Suggestions survive.
            if (r == null || string.IsNullOrWhiteSpace(r.FetName)) continue;
            var stripped = StripComponentPrefix(r.FetName, out var fromPrefix);
            var embedded = fromPrefix != SubjectComponent.None
                ? fromPrefix
                : SubjectCatalog.DetectEmbeddedComponent(r.FetName);
            // The stripped name is tried first so that a prefixed name can still parse, and the
            // raw name is the second chance; the parsed component kind is used only when neither
            // the prefix nor embedded detection found one.
            if (SubjectCatalog.TryParse(stripped, out var idx, out var compKind)
                || SubjectCatalog.TryParse(r.FetName, out idx, out compKind))
            {
                r.SubjectIndex = idx;
                r.ComponentIndex = embedded != SubjectComponent.None ? (int)embedded : (int)compKind;
            }
            else
            {
                // Unparsed names start unresolved at -1 and take the best fuzzy match only at a
                // score of 0.45 or more. A best score of 0.75 sets the index, while 0.40 leaves
                // -1, and that subject then shows up only in Suggestions.
                r.SubjectIndex = -1;
                r.ComponentIndex = (int)embedded;
                var close = RankCloseSubjects(stripped).FirstOrDefault();
                if (close != null && close.Item1 >= 0 && close.Item2 >= 0.45)
                    r.SubjectIndex = close.Item1;
            }

            // This runs after the parse and fuzzy steps, so a subject already resolved is kept.
            // Only an unresolved one defaults to index 7, and the suggestions become the fixed
            // names at 7, 8 and 10.
            if (SubjectCatalog.IsSocialStudiesBundle(r.FetName)
                || SubjectCatalog.IsSocialStudiesBundle(stripped))
            {
                if (r.SubjectIndex < 0)
                    r.SubjectIndex = 7;
                r.Suggestions = new List<string>
                {
                    SchoolConstants.SubjectNames[7],
                    SchoolConstants.SubjectNames[8],
                    SchoolConstants.SubjectNames[10],
                };
                continue;
            }

            // Ranking runs again here with a lower 0.28 cut-off; at most four entries are taken
            // before Distinct, so duplicate names can leave fewer than four suggestions.
            r.Suggestions = RankCloseSubjects(stripped)
                .Where(x => x.Item1 >= 0 && x.Item2 >= 0.28)
                .Take(4)
                .Select(x => SchoolConstants.SubjectNames[x.Item1])
                .Distinct()
                .ToList();
        }
    }

    /// <summary>
    /// Returns subjects with a positive score, best first; OrderByDescending is stable, so equal
    /// scores keep catalogue order. Input that folds to nothing returns an empty list without
    /// scoring.
    /// </summary>
    public static IEnumerable<Tuple<int, double>> RankCloseSubjects(string? raw)
    {
        var q = SubjectCatalog.FoldArabic(raw ?? string.Empty);
        var qCompact = CompactLetters(q);
        var list = new List<Tuple<int, double>>();
        if (q.Length == 0 && qCompact.Length == 0) return list;

        for (int i = 0; i < SchoolConstants.SubjectCount; i++)
        {
            var cand = SubjectCatalog.FoldArabic(SchoolConstants.SubjectNames[i]);
            var candCompact = CompactLetters(cand);
            var score = Score(q, cand, qCompact, candCompact);
            if (score > 0)
                list.Add(Tuple.Create(i, score));
        }

        return list.OrderByDescending(x => x.Item2);
    }

    /// <summary>
    /// Scores in tiers: 1.0 for equal folded or compacted text; 0.92 or 0.90 when one folded string
    /// contains the other (two characters or more); 0.88 or 0.86 for compacted containment (three
    /// or more). Otherwise it takes the larger of letter overlap and one minus normalized edit
    /// distance. For compacted "ABCD" against "ABXD", overlap is 3/4 and distance 1/4, so the score
    /// is 0.75.
    /// </summary>
    private static double Score(string a, string b, string ca, string cb)
    {
        if (a.Length == 0 && ca.Length == 0) return 0;
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            || string.Equals(ca, cb, StringComparison.OrdinalIgnoreCase))
            return 1.0;
        if (a.Length >= 2 && b.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0) return 0.92;
        if (b.Length >= 2 && a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0) return 0.90;
        if (ca.Length >= 3 && cb.IndexOf(ca, StringComparison.OrdinalIgnoreCase) >= 0) return 0.88;
        if (cb.Length >= 3 && ca.IndexOf(cb, StringComparison.OrdinalIgnoreCase) >= 0) return 0.86;
        var overlap1 = LetterOverlap(ca, cb);
        var dist = NormalizedDistance(ca, cb);
        var simDist = 1.0 - dist;
        return Math.Max(overlap1, simDist);
    }

    /// <summary>
    /// Counts every character of a, repeats included, that appears anywhere in b, then divides by
    /// the longer length, so the result stays in 0..1. "AAB" against "AB" counts 3 of 3 and scores
    /// 1.0 although the strings differ.
    /// </summary>
    private static double LetterOverlap(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return 0;
        var setB = new HashSet<char>(b);
        var common = a.Count(setB.Contains);
        return (double)common / Math.Max(a.Length, b.Length);
    }

    private static double NormalizedDistance(string a, string b)
    {
        if (a.Length == 0 && b.Length == 0) return 0;
        if (a.Length == 0 || b.Length == 0) return 1;
        var lev = Levenshtein(a, b);
        return (double)lev / Math.Max(a.Length, b.Length);
    }

    /// <summary>
    /// Two rolling rows keep memory at m+1 cells: prev holds row i-1, and curr is copied back into
    /// it after each row. When a is empty the loop is skipped and prev[m] equals m.
    /// </summary>
    private static int Levenshtein(string a, string b)
    {
        int n = a.Length, m = b.Length;
        var prev = new int[m + 1];
        var curr = new int[m + 1];
        for (int j = 0; j <= m; j++) prev[j] = j;
        for (int i = 1; i <= n; i++)
        {
            curr[0] = i;
            for (int j = 1; j <= m; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            Array.Copy(curr, prev, m + 1);
        }
        return prev[m];
    }

    /// <summary>
    /// Uppercases letters and digits invariantly and drops everything else, including spaces,
    /// punctuation and combining marks such as Arabic diacritics, so "Math - 1" becomes "MATH1".
    /// </summary>
    private static string CompactLetters(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var chars = new char[s.Length];
        int n = 0;
        foreach (var ch in s)
        {
            if (char.IsLetterOrDigit(ch))
                chars[n++] = char.ToUpperInvariant(ch);
        }
        return new string(chars, 0, n);
    }

    /// <summary>يزيل بادئة (تكميلي) / (تطبيق) قبل المطابقة.</summary>
    public static string StripComponentPrefix(string raw, out SubjectComponent component)
        => SubjectCatalog.TryStripComponent(raw, out component);
}

/*
 * Maps subject indices to codes and display names from SchoolConstants, builds component labels by
 * prefixing the base name, and parses free-form Arabic, French or English labels back into a
 * subject index and a component (course, TD, TP or rattrapage). TryParse drives parsing:
 * TryStripComponent first removes a component marker from the start, the end or the middle of the
 * label, then the remainder is tested as a social-studies label, against names and codes, by raw
 * name containment, and finally against an alias table. Two normalizers serve the comparisons:
 * FoldArabic unifies Arabic letter variants and drops spaces and a leading article, while Compact
 * yields an accent-free uppercase key of letters and digits. The class keeps no state, and each
 * call depends only on its arguments and SchoolConstants.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>
    /// Libellés matière / composante : le nom affiché reste la matière de base,
    /// la composante est préfixée (ex. <c>أعمال موجهة اللغة العربية</c>, <c>أعمال تطبيقية اللغة العربية</c>).
    /// </summary>
    public static class SubjectCatalog
    {
        /// <summary>
        /// The prefixes end with a space, so ComponentName can produce "prefix + base name"
        /// directly, and TryStripComponent tries these spaced forms before the spaceless spellings.
        /// </summary>
        public const string PrefixTd = "أعمال موجهة ";
        public const string PrefixTp = "أعمال تطبيقية ";
        public const string PrefixRat = "استدراك ";

        public static string Code(int subjectId)
        {
            // Ids that are negative or at least SubjectCount give an empty string rather than an
            // index exception.
            if (subjectId < 0 || subjectId >= SchoolConstants.SubjectCount) return "";
            return SchoolConstants.SubjectCodes[subjectId];
        }

        public static string BaseName(int subjectId)
        {
            if (subjectId < 0 || subjectId >= SchoolConstants.SubjectCount) return "";
            return SchoolConstants.SubjectNames[subjectId];
        }

        public static string ComponentName(int subjectId, SubjectComponent component)
        {
            string b = BaseName(subjectId);
            // An unknown subject yields an empty label even for TD or TP, never a bare prefix.
            if (string.IsNullOrEmpty(b)) return "";
            switch (component)
            {
                case SubjectComponent.Td: return PrefixTd + b;
                case SubjectComponent.Tp: return PrefixTp + b;
                case SubjectComponent.Rattrapage: return PrefixRat + b;
                // This branch covers Course and also any int passed through the overload below
                // that matches no listed member, so both get the bare base name.
                default: return b;
            }
        }

        public static string ComponentName(int subjectId, int componentKind)
        {
            return ComponentName(subjectId, (SubjectComponent)componentKind);
        }

        /// <summary>
        /// هل الاسم المعروض يعني مادة «العلوم الاجتماعية»؟
        /// </summary>
        public static bool IsSocialStudiesBundle(string displayName)
        {
            string s = (displayName ?? string.Empty).Trim();
            if (s.Length == 0) return false;
            string rest = TryStripComponent(s, out _);
            // Stripping can leave nothing: a label of just "TP" is detected as an embedded TP and
            // wholly removed, so the whole trimmed label is tested instead.
            if (string.IsNullOrWhiteSpace(rest)) rest = s;

            string fold = FoldArabic(rest);
            if (fold.IndexOf("اجتماعي", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Compact drops accents, spaces and punctuation and uppercases the rest, so "Hist-Géo"
            // becomes "HISTGEO" and matches below.
            string compact = Compact(rest);
            if (compact.Length == 0) return false;

            // HG and HGC must be the whole compacted label, while the longer keys may appear
            // anywhere in it.
            if (compact.Equals("HG", StringComparison.Ordinal) ||
                compact.Equals("HGC", StringComparison.Ordinal) ||
                compact.IndexOf("HISTGEO", StringComparison.Ordinal) >= 0 ||
                compact.IndexOf("HISTOIREGEO", StringComparison.Ordinal) >= 0)
                return true;

            if (compact.IndexOf("SOCIALSTUDIES", StringComparison.Ordinal) >= 0 ||
                compact.IndexOf("SCIENCESSOCIALES", StringComparison.Ordinal) >= 0 ||
                compact.Equals("SOCIALES", StringComparison.Ordinal) ||
                compact.Equals("SOCIAL", StringComparison.Ordinal))
                return true;

            return false;
        }

        /// <summary>
        /// يزيل بادئة/لاحقة TP/TD من الاسم ويعيد المكوّن المكتشف إن وُجد.
        /// المكوّن الافتراضي: مادة دراسية (بدون TP/TD).
        /// </summary>
        public static string TryStripComponent(string displayName, out SubjectComponent component)
        {
            // Course is the component reported whenever no marker is found.
            component = SubjectComponent.Course;
            string s = (displayName ?? string.Empty).Trim();
            if (s.Length == 0) return s;

            // لو الاسم يحوي مادة الأصل + TP/TD داخله (ثنائي اللغة)، نلتقط المكوّن قبل/بعد القص.
            SubjectComponent embeddedHint = DetectEmbeddedComponent(s);

            // Prefixes are tried before suffixes, and TP before TD before rattrapage, so the first
            // family that matches decides the component. Within a list, longer spellings come
            // first: "Travaux pratiques" must precede "Travaux pratique", or "Travaux pratiques
            // Maths" would leave "s Maths".
            if (TryTakePrefix(ref s, PrefixTp, "أعمال تطبيقية", "Travaux pratiques", "Travaux pratique", "T.P.", "T.P", "TP ", "TP-", "TP_"))
            {
                component = SubjectComponent.Tp;
                return s;
            }
            // Example: "TD - Maths" matches "TD ", and the leftover "- Maths" loses its dash and
            // spaces, giving "Maths" with component Td.
            if (TryTakePrefix(ref s, PrefixTd, "أعمال موجهة", "Travaux dirigés", "Travaux diriges", "T.D.", "T.D", "TD ", "TD-", "TD_", "AM "))
            {
                component = SubjectComponent.Td;
                return s;
            }
            if (TryTakePrefix(ref s, PrefixRat, "استدراك", "Rattrapage", "Recovery"))
            {
                component = SubjectComponent.Rattrapage;
                return s;
            }
            // A "Cours" or "Lesson" prefix does not fix the component itself; the component comes
            // from markers found anywhere in the label, and those markers are then removed from
            // the text.
            if (TryTakePrefix(ref s, "Cours ", "Lesson ", "درس "))
            {
                if (embeddedHint != SubjectComponent.Course) component = embeddedHint;
                return StripComponentTokens(s);
            }

            // Most suffix spellings carry a leading space, so a word that merely ends in these
            // letters is not cut. Example: "Physique (TP)" fails " TP" because it ends in ")",
            // then matches " (TP)", giving "Physique".
            if (TryTakeSuffix(s, out string rest2, "أعمال تطبيقية", "Travaux pratiques", " T.P.", " T.P", " TP", " (TP)", "(TP)"))
            {
                component = SubjectComponent.Tp;
                return rest2;
            }
            if (TryTakeSuffix(s, out string rest3, "أعمال موجهة", "Travaux dirigés", "Travaux diriges", " T.D.", " T.D", " TD", " (TD)", "(TD)", " AM"))
            {
                component = SubjectComponent.Td;
                return rest3;
            }
            if (TryTakeSuffix(s, out string rest4, "استدراك", "Rattrapage", "Recovery"))
            {
                component = SubjectComponent.Rattrapage;
                return rest4;
            }

            // No leading/trailing marker: derive TP/TD from mixed bilingual label, then remove tokens globally.
            if (embeddedHint != SubjectComponent.Course)
            {
                component = embeddedHint;
                return StripComponentTokens(s);
            }

            return s;
        }

        /// <summary>
        /// The checks run in a fixed priority of rattrapage, then TP, then TD, first on the
        /// Arabic-folded text and then on Latin markers, so a label carrying several markers
        /// reports the first family found.
        /// </summary>
        public static SubjectComponent DetectEmbeddedComponent(string displayName)
        {
            string s = displayName ?? string.Empty;
            if (s.Length == 0) return SubjectComponent.Course;

            string fold = FoldArabic(s);
            if (fold.IndexOf("استدراك", StringComparison.OrdinalIgnoreCase) >= 0)
                return SubjectComponent.Rattrapage;
            if (fold.IndexOf("تطبيقي", StringComparison.OrdinalIgnoreCase) >= 0)
                return SubjectComponent.Tp;
            if (fold.IndexOf("موجه", StringComparison.OrdinalIgnoreCase) >= 0)
                return SubjectComponent.Td;

            string compact = Compact(s);
            if (compact.IndexOf("RATTRAPAGE", StringComparison.Ordinal) >= 0 ||
                compact.IndexOf("RECOVERY", StringComparison.Ordinal) >= 0)
                return SubjectComponent.Rattrapage;
            // A label that compacts to exactly "TP" (such as "t.p") counts. Otherwise the regex
            // needs T and P, optionally separated by spaces and one dot, with no Latin letter on
            // either side, so "STEP" and "HTPL" fail while "3TP" matches.
            if (compact.Equals("TP", StringComparison.Ordinal) ||
                Regex.IsMatch(s, @"(?<![A-Za-z])T\s*\.?\s*P(?![A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return SubjectComponent.Tp;
            if (compact.Equals("TD", StringComparison.Ordinal) ||
                Regex.IsMatch(s, @"(?<![A-Za-z])T\s*\.?\s*D(?![A-Za-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return SubjectComponent.Td;

            return SubjectComponent.Course;
        }

        private static string StripComponentTokens(string s)
        {
            // Null gives an empty string; whitespace-only input is returned as it is.
            if (string.IsNullOrWhiteSpace(s)) return s ?? string.Empty;
            string x = s;
            // Generic + bilingual markers (mid-string).
            x = Regex.Replace(x, @"(?i)rattrapage|recovery|استدراك", " ");
            x = Regex.Replace(x, @"(?i)travaux\s+pratiques?", " ");
            x = Regex.Replace(x, @"(?i)travaux\s+dirig[eé]s?", " ");
            x = Regex.Replace(x, @"أعمال\s*تطبيقية", " ");
            x = Regex.Replace(x, @"أعمال\s*موجهة", " ");
            x = Regex.Replace(x, @"(?i)(?<![A-Za-z])T\s*\.?\s*P(?![A-Za-z])", " ");
            x = Regex.Replace(x, @"(?i)(?<![A-Za-z])T\s*\.?\s*D(?![A-Za-z])", " ");
            // Example: "Physique (T.P)" becomes "Physique ( )" after the TP rule, then "Physique"
            // here.
            x = Regex.Replace(x, @"[\s_\-./:()]+", " ").Trim();
            return x;
        }

        /// <summary>
        /// يطابق اسم مادة (عربي/فرنسي/إنجليزي أو رمز قديم) إلى الفهرس 0..13.
        /// </summary>
        public static bool TryParse(string displayName, out int subjectId, out SubjectComponent component)
        {
            // On failure subjectId stays -1, while component still reports whatever
            // TryStripComponent found.
            subjectId = -1;
            component = SubjectComponent.Course;
            string s = (displayName ?? "").Trim();
            if (s.Length == 0) return false;

            s = TryStripComponent(s, out component);
            if (s.Length == 0) return false;

            // Social-studies labels take index 7 ahead of every name, code and alias rule below.
            if (IsSocialStudiesBundle(s))
            {
                subjectId = 7;
                return true;
            }

            string sLocalFold = FoldArabic(s);
            // For each index, try an exact name or code match ignoring case, then a folded
            // comparison that allows containment either way when the contained side has at least 3
            // characters. The lowest matching index wins, so a short input found inside several
            // names resolves to the first of them.
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                if (string.Equals(SchoolConstants.SubjectNames[i], s, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(SchoolConstants.SubjectCodes[i], s, StringComparison.OrdinalIgnoreCase))
                {
                    subjectId = i;
                    return true;
                }
                string f1 = FoldArabic(SchoolConstants.SubjectNames[i]);
                if (f1.Length == 0) continue;
                if (string.Equals(f1, sLocalFold, StringComparison.OrdinalIgnoreCase) ||
                    (sLocalFold.Length >= 3 && f1.IndexOf(sLocalFold, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (f1.Length >= 3 && sLocalFold.IndexOf(f1, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    subjectId = i;
                    return true;
                }
            }

            // Containment (mixed bilingual string e.g. suffix TP + name in another language inside the same row)
            for (int i = 0; i < SchoolConstants.SubjectCount; i++)
            {
                string name = SchoolConstants.SubjectNames[i];
                // This pass uses the raw label without folding and needs the full stored name
                // inside it.
                if (s.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    subjectId = i;
                    return true;
                }
            }

            if (TryParseAlias(s, out int alias)) { subjectId = alias; return true; }
            return false;
        }

        public static int IndexByCodeOrName(string token)
        {
            if (TryParse(token, out int id, out _)) return id;
            return SchoolConstants.SubjectIndexByCode(token);
        }

        private static bool TryParseAlias(string raw, out int subjectId)
        {
            subjectId = -1;
            string c = Compact(raw);
            if (c.Length == 0) return false;

            // Row position is the subject index, 0 to 13. The digit strings in rows 3 to 13 let a
            // bare number such as "4" resolve to that index through the exact-match pass, because
            // they are too short for the containment pass.
            var rows = new[]
            {
                new[] { "ARABE", "ARABIC", "ARAB", "LANGUEARABE", "ARABI", "عربية", "لغةعربية" },
                new[] { "FRANCAIS", "FRANÇAIS", "FRENCH", "FRANCAISE", "FR" },
                new[] { "ANGLAIS", "ENGLISH", "ANGLAISE", "ENG", "EN" },
                new[] { "3", "TAMAZIGHT", "AMAZIGH", "AMAZIGHE", "BERBERE", "BERBER", "أمازيغية" },
                new[] { "4", "MATH", "MATHS", "MATHEMATIQUES", "MATHEMATIQUE", "MATHEMATICS" },
                new[] { "5", "PHYSIQUE", "PHYSICS", "PHYCHIMIE", "PHYSIQUECHIMIE", "TECHNOLOGIE", "TECHNOLOGY", "PHY" },
                new[] { "6", "SVT", "SNV", "SCIENCES", "SCIENCENATURELLE", "SCIENCESNATURELLES", "NATURALSCIENCE" },
                new[] { "7", "HISTOIRE", "HISTORY", "HISTOIREGEO", "HISTGEO", "HIST", "اجتماعيات", "اجتماعيه", "SOCIALES", "SOCIALSTUDIES" },
                new[] { "8", "GEOGRAPHIE", "GEOGRAPHY", "GEO" },
                new[] { "9", "ISLAMIQUE", "ISLAMIC", "EDUCATIONISLAMIQUE", "ISLAM", "تربيةاسلامية" },
                new[] { "10", "CIVIQUE", "CIVIC", "EDUCATIONCIVIQUE", "CIVICS", "تربيةمدنية" },
                new[] { "11", "INFORMATIQUE", "INFORMATICS", "INFO", "ICT", "COMPUTER" },
                new[] { "12", "ART", "ARTS", "DESSIN", "DRAWING", "MUSIC", "MUSIQUE", "MUSICAL", "ARTISTIQUE", "EDUCATIONARTISTIQUE", "تشكيلية", "الرسم", "رسم", "موسيقى", "موسيقي" },
                new[] { "13", "SPORT", "SPORTS", "EPS", "SPORTIVE", "EDUCATIONPHYSIQUE", "PHYSICAL", "PE", "بدنية", "الرياضة", "رياضة", "رياضه" }
            };

            // Aliases of 4 or more characters match anywhere, and the longest one found inside the
            // label wins over shorter ones from earlier rows; ties keep the earlier row. Example:
            // "Maths 3AS" compacts to "MATHS3AS", which contains "MATHS" and gives 4. Shorter
            // aliases must match exactly.
            int best = -1, bestLen = 0;
            for (int i = 0; i < rows.Length; i++)
                foreach (string a in rows[i])
                    if (a.Length >= 4 && a.Length > bestLen && c.IndexOf(a, StringComparison.Ordinal) >= 0) { best = i; bestLen = a.Length; }
            if (best >= 0) { subjectId = best; return true; }

            // In this second pass, the earliest row wins on an exact compact match, or when the
            // folded alias equals the folded label or, at 3 or more characters, is contained in
            // it. Example: "Geo 2" folds to "Geo2", no earlier row fits, and "GEO" is contained
            // ignoring case, giving 8.
            string cLocFold = FoldArabic(raw);
            for (int i = 0; i < rows.Length; i++)
            {
                foreach (string a in rows[i])
                {
                    if (c.Equals(a, StringComparison.Ordinal))
                    {
                        subjectId = i;
                        return true;
                    }

                    string af = FoldArabic(a);
                    if (af.Length == 0) continue;
                    if (string.Equals(cLocFold, af, StringComparison.OrdinalIgnoreCase))
                    {
                        subjectId = i;
                        return true;
                    }
                    if (af.Length >= 3 && cLocFold.IndexOf(af, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        subjectId = i;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>توحيد الألف والياء والتاء المربوطة وإزالة التطويل والفراغات وأداة التعريف في مطابقات الأسماء العربية.</summary>
        public static string FoldArabic(string s)
        {
            string t = (s ?? string.Empty).Trim();
            if (t.Length == 0) return string.Empty;
            var buf = new char[t.Length];
            int n = 0;
            foreach (char ch in t)
            {
                char x = ch;
                // Alef variants become a bare alef, alef maqsura becomes ya and ta marbuta becomes
                // ha, so common spelling variants compare equal.
                if (x == 'أ' || x == 'إ' || x == 'آ') x = 'ا';
                else if (x == 'ى') x = 'ي';
                else if (x == 'ة') x = 'ه';

                // Whitespace, '-', '_' and tatweel are dropped, so folded strings ignore word
                // breaks. Case is kept, and callers compare with OrdinalIgnoreCase.
                if (char.IsWhiteSpace(x) || x == '-' || x == '_' || x == '\u0640') continue;
                buf[n++] = x;
            }
            t = new string(buf, 0, n);
            // Leading article pairs are removed repeatedly while more than two characters remain,
            // so a string that is only the article is never emptied.
            while (t.Length > 2 && (t.StartsWith("ال", StringComparison.OrdinalIgnoreCase) || t.StartsWith("أل", StringComparison.OrdinalIgnoreCase)))
                t = t.Substring(2);
            return t;
        }

        private static string Compact(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            string x;
            // Normalize can throw on malformed text such as an unpaired surrogate, and the raw
            // string is used in that case.
            try { x = s.Normalize(NormalizationForm.FormD); }
            catch { x = s; }
            var sb = new char[x.Length];
            int n = 0;
            foreach (char ch in x)
            {
                // FormD splits accented letters into a base letter plus a combining mark; dropping
                // the marks turns "Français" into "FRANCAIS". Anything that is not a letter or
                // digit is then discarded.
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
                if (!char.IsLetterOrDigit(ch)) continue;
                sb[n++] = char.ToUpperInvariant(ch);
            }

            return new string(sb, 0, n);
        }

        private static bool TryTakePrefix(ref string s, params string[] prefixes)
        {
            foreach (string p in prefixes)
            {
                if (string.IsNullOrEmpty(p) || s.Length < p.Length) continue;
                // Prefixes starting with a non-ASCII character are compared ordinally, while ASCII
                // ones ignore case, so "tp maths" also matches "TP ".
                var cmp = p.Length > 0 && p[0] > 127 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                if (s.StartsWith(p, cmp))
                {
                    // Separators left after the prefix are trimmed. A prefix that would consume
                    // the whole label is rejected and the next one is tried, so s is never reduced
                    // to empty.
                    string rest = s.Substring(p.Length).Trim().TrimStart('-', ':', '_', '.', '–');
                    if (rest.Length > 0)
                    {
                        s = rest.Trim();
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool TryTakeSuffix(string s, out string rest, params string[] suffixes)
        {
            rest = s;
            foreach (string p in suffixes)
            {
                // The strict length check keeps at least one character before the suffix. As with
                // prefixes, a remainder that is empty after trimming rejects that suffix.
                if (string.IsNullOrEmpty(p) || s.Length <= p.Length) continue;
                var cmp = p.Length > 0 && p[0] > 127 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
                if (s.EndsWith(p, cmp))
                {
                    rest = s.Substring(0, s.Length - p.Length).Trim().TrimEnd('-', ':', '_', '.', '–');
                    if (rest.Length > 0) return true;
                }
            }
            return false;
        }
    }
}

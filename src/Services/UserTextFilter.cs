using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Zensalix.Services
{
    /// <summary>
    /// Cleans text before the user sees it: the engine's output, exception messages and the
    /// program's own status lines all pass through here. Markup tags and control characters are
    /// removed; line breaks, tabs, indentation and the Arabic text itself are kept, and runs of
    /// blank lines collapse to one.
    /// </summary>
    public static class UserTextFilter
    {
        private static readonly Regex MarkupTag = new Regex(@"</?[A-Za-z][^<>]*>", RegexOptions.Compiled);
        private static readonly Regex BlankLines = new Regex(@"(\r?\n[ \t]*){3,}", RegexOptions.Compiled);

        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Tags such as <br> from the engine's dialogs become a space, so words either side
            // stay apart.
            string t = MarkupTag.Replace(text, " ");
            var sb = new StringBuilder(t.Length);
            foreach (char c in t)
            {
                // Control characters (NUL, escape sequences and the like) are dropped; line breaks
                // and tabs stay. Format characters such as the right-to-left mark are not control
                // characters and are kept.
                if (char.IsControl(c) && c != '\n' && c != '\r' && c != '\t')
                {
                    continue;
                }

                // The byte-order mark that some engine files start with.
                if (c == '\uFEFF')
                {
                    continue;
                }

                sb.Append(c);
            }

            t = BlankLines.Replace(sb.ToString(), Environment.NewLine + Environment.NewLine);
            return t.Trim();
        }
    }
}

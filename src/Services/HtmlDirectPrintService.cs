/*
 * Builds timetable or vacant-room HTML through TimetablePrintService, writes it to a UTF-8 file in
 * the print work folder and opens it so that the print dialog appears without further clicks. Each
 * public print method hands its HTML and a file stem to PrintHtml. PrintHtml checks activation,
 * cleans the stem, injects a script that prints after load and closes the window after printing,
 * then passes the file to LaunchPrint. LaunchPrint prefers a browser found at fixed install paths
 * and otherwise lets the shell open the file with its default program. The caller gets back the
 * full path of the written file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Zensalix.Models;

namespace Zensalix.Services
{
    /// <summary>
    /// طباعة جداول التوقيت مباشرة (Chrome/Edge أو الطابعة الافتراضية) — بدون نافذة PDF داخل البرنامج.
    /// </summary>
    public static class HtmlDirectPrintService
    {
        /// <summary>
        /// Waits for the load event, plus 500 ms, so layout and fonts are ready before printing;
        /// after afterprint it waits 400 ms and then tries to close the window. The string ends
        /// with &lt;/body&gt; because InjectPrintScript uses it as the replacement for the closing
        /// body tag.
        /// </summary>
        private const string PrintScript =
            "<script>(function(){function go(){try{window.focus();window.print();}catch(e){}}" +
            "if(document.readyState==='complete')setTimeout(go,500);else window.addEventListener('load',function(){setTimeout(go,500);});" +
            "window.addEventListener('afterprint',function(){setTimeout(function(){try{window.close();}catch(e){}},400);});})();</script></body>";

        public static string PrintTimetable(
            IList<TimetableCell> cells,
            TimetableKind kind,
            string name,
            PrintTableLayout layout = PrintTableLayout.DaysAsRows)
        {
            var html = TimetablePrintService.BuildHtml(cells, kind, name, layout);
            // The stem depends only on the kind, so each print of that kind overwrites the same
            // file; for example, kind value 2 writes tt_direct_2.html.
            var stem = "tt_direct_" + ((int)kind);
            return PrintHtml(html, stem);
        }

        public static string PrintAllTimetables(
            IList<TimetableCell> cells,
            TimetableKind kind,
            PrintTableLayout layout = PrintTableLayout.DaysAsRows)
        {
            var html = TimetablePrintService.BuildAllHtml(cells, kind, layout);
            // The _all suffix keeps the combined printout from overwriting the single-timetable
            // file of the same kind.
            var stem = "tt_direct_" + ((int)kind) + "_all";
            return PrintHtml(html, stem);
        }

        public static string PrintVacantRooms(IList<TimetableCell> cells)
        {
            var html = TimetablePrintService.BuildVacantRoomsHtml(cells);
            return PrintHtml(html, "vacant_rooms_direct");
        }

        public static string PrintHtml(string html, string fileStem)
        {
            // Both checks run before any directory or file is touched, so a rejected call leaves
            // nothing on disk.
            if (!ActivationService.IsActivated())
                throw new InvalidOperationException("الطباعة تتطلب تفعيل البرنامج.");
            if (string.IsNullOrWhiteSpace(html))
                throw new ArgumentException("محتوى HTML فارغ.", nameof(html));

            AppPaths.EnsureWorkDirectories();
            // A blank stem falls back to a fixed name. Each character that the platform rejects in
            // file names becomes '_', so on Windows "a:b" becomes "a_b".
            var safeStem = string.IsNullOrWhiteSpace(fileStem)
                ? "zensalix_direct_print"
                : fileStem.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
                safeStem = safeStem.Replace(invalid, '_');

            var htmlPath = Path.Combine(AppPaths.WorkPrint, safeStem + ".html");
            var prepared = InjectPrintScript(html);
            // UTF8Encoding(false) writes no byte-order mark before the HTML.
            File.WriteAllText(htmlPath, prepared, new UTF8Encoding(false));
            LaunchPrint(htmlPath);
            return Path.GetFullPath(htmlPath);
        }

        private static string InjectPrintScript(string html)
        {
            if (string.IsNullOrEmpty(html))
                return PrintScript.Replace("</body>", "") + "</body>";

            // A page that already calls window.print (any case, optional spaces before the
            // parenthesis) is returned unchanged, so the dialog is not opened twice.
            if (Regex.IsMatch(html, @"window\.print\s*\(", RegexOptions.IgnoreCase))
                return html;

            // Regex.Replace puts the script in front of each closing body tag it matches,
            // case-insensitively and with optional whitespace before '>'.
            if (Regex.IsMatch(html, @"</body\s*>", RegexOptions.IgnoreCase))
            {
                return Regex.Replace(
                    html,
                    @"</body\s*>",
                    PrintScript,
                    RegexOptions.IgnoreCase);
            }

            // HTML with no closing body tag still gets the script, appended at the very end.
            return html + PrintScript;
        }

        private static void LaunchPrint(string htmlFile)
        {
            var full = Path.GetFullPath(htmlFile);
            if (!File.Exists(full))
                throw new FileNotFoundException("ملف الطباعة غير موجود.", full);

            var browser = FindBrowser();
            if (!string.IsNullOrEmpty(browser))
            {
                try
                {
                    // UseShellExecute false starts the browser executable directly with these
                    // arguments. The file path is quoted so that spaces in the work folder do not
                    // split it.
                    var startBrowser = new ProcessStartInfo
                    {
                        FileName = browser,
                        Arguments = "--new-window --allow-file-access-from-files \"" + full + "\"",
                        UseShellExecute = false,
                        WorkingDirectory = Path.GetDirectoryName(browser) ?? string.Empty
                    };
                    Process.Start(startBrowser);
                    return;
                }
                catch
                {
                    // حاول فتح الملف كالعادة
                }
            }

            // Reached when no browser was found or starting it threw. UseShellExecute true makes
            // the system open the .html with its associated program.
            Process.Start(new ProcessStartInfo
            {
                FileName = full,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Checks the per-machine 64-bit path, the 32-bit path and the per-user path of the first
        /// browser, then the same three for the second. It returns the first path that exists, or
        /// null when none does.
        /// </summary>
        private static string? FindBrowser()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var candidates = new[]
            {
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                Path.Combine(local, @"Microsoft\Edge\Application\msedge.exe")
            };
            foreach (var c in candidates)
            {
                if (File.Exists(c))
                    return c;
            }
            return null;
        }
    }
}

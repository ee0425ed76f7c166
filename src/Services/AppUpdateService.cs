using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zensalix.Services
{
    /// <summary>نتيجة تثبيت التحديث.</summary>
    public sealed class AppUpdateApplyResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Downloads the program's new exe from the address that the update check returned, then puts
    /// it in place of the running exe and starts it again once this process has ended.
    /// </summary>
    public static class AppUpdateService
    {
        /// <summary>
        /// Writes the download to targetExe + ".part" and renames it to targetExe only when it is
        /// complete, so a broken download never leaves a half file under the final name. Progress
        /// gets one Arabic status line per whole percent (or per megabyte when the size is not
        /// sent). Throws on an HTTP error; what the file holds is not checked.
        /// </summary>
        public static async Task DownloadUpdateAsync(
            string url,
            string targetExe,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new InvalidOperationException("رابط التحديث غير متوفر.");
            if (string.IsNullOrWhiteSpace(targetExe))
                throw new ArgumentException("targetExe");

            var dir = Path.GetDirectoryName(Path.GetFullPath(targetExe));
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var partFile = targetExe + ".part";
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) })
                using (var resp = await client.GetAsync(url.Trim(), HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException(
                            "تعذّر تحميل التحديث من الموقع (HTTP " + (int)resp.StatusCode + ").");

                    long? total = resp.Content.Headers.ContentLength;
                    using (var input = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var output = new FileStream(partFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[81920];
                        long done = 0;
                        long lastStep = -1;
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                            done += read;

                            long step = total.HasValue && total.Value > 0 ? done * 100 / total.Value : done / (1024 * 1024);
                            if (step != lastStep)
                            {
                                lastStep = step;
                                progress?.Report(total.HasValue && total.Value > 0
                                    ? "جاري تحميل التحديث... " + step + "% (" + Megabytes(done) + " / " + Megabytes(total.Value) + " ميغابايت)"
                                    : "جاري تحميل التحديث... " + Megabytes(done) + " ميغابايت");
                            }
                        }
                    }
                }

                if (File.Exists(targetExe))
                    File.Delete(targetExe);
                File.Move(partFile, targetExe);
                progress?.Report("اكتمل تحميل التحديث.");
            }
            catch
            {
                try { if (File.Exists(partFile)) File.Delete(partFile); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Windows lets a running exe be renamed but not overwritten: the running file becomes
        /// "name.exe.old", the download is copied in under the program's name, and a hidden
        /// PowerShell command waits for this process to end, starts the new exe and deletes the old
        /// one. On failure before the copy the old exe is put back. The caller shuts the program
        /// down when Success is true.
        /// </summary>
        public static AppUpdateApplyResult ApplyUpdateAndRestart(string downloadedExe)
        {
            if (string.IsNullOrWhiteSpace(downloadedExe) || !File.Exists(downloadedExe))
                return Fail("ملف التحديث غير موجود. أعد تحميل التحديث.");
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return Fail("التثبيت التلقائي للتحديث متوفر على ويندوز فقط.");

            string currentExe;
            int pid;
            try
            {
                using (var self = Process.GetCurrentProcess())
                {
                    currentExe = self.MainModule?.FileName ?? "";
                    pid = self.Id;
                }
            }
            catch (Exception ex)
            {
                return Fail("تعذّر تحديد مكان ملف البرنامج الحالي: " + ex.Message);
            }
            if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
                return Fail("تعذّر تحديد مكان ملف البرنامج الحالي.");

            var oldExe = currentExe + ".old";
            try
            {
                // A leftover of an earlier update belongs to a process that has ended.
                if (File.Exists(oldExe))
                    File.Delete(oldExe);
                File.Move(currentExe, oldExe);
            }
            catch (Exception ex)
            {
                return Fail("تعذّر تثبيت التحديث: لا يمكن تعديل ملف البرنامج في مجلده.\n" + ex.Message);
            }

            try
            {
                File.Copy(downloadedExe, currentExe, false);
            }
            catch (Exception ex)
            {
                try
                {
                    if (File.Exists(currentExe))
                        File.Delete(currentExe);
                    File.Move(oldExe, currentExe);
                }
                catch { }
                return Fail("تعذّر تثبيت التحديث: " + ex.Message);
            }

            try { File.Delete(downloadedExe); } catch { }

            try
            {
                StartAfterExit(pid, currentExe, oldExe);
            }
            catch (Exception ex)
            {
                return Fail("تم تثبيت التحديث لكن تعذّرت إعادة تشغيل البرنامج تلقائياً. أغلق البرنامج وافتحه من جديد.\n" + ex.Message);
            }

            return new AppUpdateApplyResult
            {
                Success = true,
                Message = "تم تثبيت التحديث. سيُعاد تشغيل البرنامج الآن."
            };
        }

        /// <summary>
        /// The command goes as -EncodedCommand (UTF-16 base64), so Arabic or spaced paths need no
        /// code-page or quoting care beyond PowerShell's doubled single quote.
        /// </summary>
        private static void StartAfterExit(int pid, string exe, string oldExe)
        {
            var script =
                "Wait-Process -Id " + pid + " -ErrorAction SilentlyContinue; " +
                "Start-Process -FilePath " + PsQuote(exe) + " -WorkingDirectory " + PsQuote(Path.GetDirectoryName(exe) ?? "") + "; " +
                "Start-Sleep -Seconds 2; " +
                "Remove-Item -LiteralPath " + PsQuote(oldExe) + " -Force -ErrorAction SilentlyContinue";
            var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (Process.Start(psi)) { }
        }

        private static string PsQuote(string s) => "'" + (s ?? "").Replace("'", "''") + "'";

        private static string Megabytes(long bytes) =>
            (bytes / (1024.0 * 1024.0)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);

        private static AppUpdateApplyResult Fail(string message) =>
            new AppUpdateApplyResult { Success = false, Message = message };
    }
}

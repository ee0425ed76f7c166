/*
 * Keeps a single row of sender settings (Gmail address, XOR-and-hex encoded app password, default
 * subject and body) and sends teacher timetables through Gmail's SMTP server. Load serves the
 * settings from DataCache and falls back to LoadUncached, which reads row Id=1; Save rewrites that
 * row and refreshes the cache. SendAllTeacherTimetables checks the settings with IsConfigured and
 * loads the teachers, plus the saved timetable when PDFs are attached. For each teacher it then
 * renders a PDF, fills the name placeholders and calls SendMailWithPdf. SendMailWithPdf adds an
 * institution signature and a subject-based attachment name, and reports validation and send
 * failures through its error out parameter.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    public static class MailService
    {
        private const byte XorKey = 73;

        public static MailSettings Default()
        {
            return new MailSettings();
        }

        /// <summary>
        /// Returns the cached settings when present; otherwise it queries once and caches the
        /// result, so later calls skip the database until Save replaces the cached value.
        /// </summary>
        public static MailSettings Load()
        {
            MailSettings cached;
            if (DataCache.TryGetMail(out cached))
                return cached;
            var s = LoadUncached();
            DataCache.SetMail(s);
            return s;
        }

        internal static MailSettings LoadUncached()
        {
            // Starts from defaults and overwrites only what the row supplies: with no Id=1 row
            // every field keeps its default, and an empty subject or body also keeps its default
            // rather than becoming empty.
            var s = Default();
            var dt = AccessDb.Query("SELECT GmailAddress, AppPasswordEnc, MailSubject, MailBody FROM MailSettings WHERE Id=1");
            if (dt.Rows.Count == 0)
                return s;
            var row = dt.Rows[0];
            s.GmailAddress = (Convert.ToString(row["GmailAddress"]) ?? "").Trim();
            var encRaw = (Convert.ToString(row["AppPasswordEnc"]) ?? "").Trim();
            if (encRaw.Length > 0)
            {
                s.AppPassword = Obfuscate(FromHex(encRaw));
            }
            var subj = Convert.ToString(row["MailSubject"]);
            if (!string.IsNullOrEmpty(subj))
                s.DefaultSubject = subj;
            var body = Convert.ToString(row["MailBody"]);
            if (!string.IsNullOrEmpty(body))
                s.DefaultBody = body.Replace("\\n", "\n");
            return s;
        }

        public static void Save(MailSettings s)
        {
            // Spaces are stripped so a password pasted in space-separated groups is stored as one
            // run of characters, the same form SendMailWithPdf and IsConfigured work with.
            var pass = (s.AppPassword ?? "").Replace(" ", "").Trim();
            // CRLF and lone CR both become LF, so the stored body uses a single line-ending form.
            var bodyStore = (s.DefaultBody ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
            // Row Id=1 is replaced by delete-then-insert inside one transaction, so the table
            // holds at most that one row.
            AccessDb.RunInTransaction((conn, tx) =>
            {
                AccessDb.Execute(conn, tx, "DELETE FROM MailSettings WHERE Id=1");
                AccessDb.Execute(conn, tx,
                    "INSERT INTO MailSettings (Id, GmailAddress, AppPasswordEnc, MailSubject, MailBody) VALUES (1, ?, ?, ?, ?)",
                    AccessDb.P("@a", (s.GmailAddress ?? "").Trim()),
                    AccessDb.P("@p", ToHex(Obfuscate(pass))),
                    AccessDb.P("@s", s.DefaultSubject ?? ""),
                    AccessDb.P("@b", bodyStore));
            });
            // Listeners are notified, then the saved object is put into the cache so the next Load
            // returns it without a query.
            AccessDb.NotifyDataChanged();
            DataCache.SetMail(s);
        }

        /// <summary>
        /// Requires an '@' that is not the first character of the address and at least 8 password
        /// characters once spaces are removed; an address starting with '@' fails, while a
        /// 16-letter password split by spaces passes.
        /// </summary>
        public static bool IsConfigured(MailSettings s)
        {
            if ((s.GmailAddress ?? "").IndexOf('@') <= 0)
                return false;
            return (s.AppPassword ?? "").Replace(" ", "").Trim().Length >= 8;
        }

        /// <summary>
        /// Replaces both the Arabic and the English name placeholder with the teacher name; a null
        /// template or name is treated as empty, so the result is never null.
        /// </summary>
        public static string ApplyPlaceholders(string template, string teacherName)
        {
            return (template ?? "")
                .Replace("{اسم}", teacherName ?? "")
                .Replace("{name}", teacherName ?? "");
        }

        /// <summary>
        /// Sends one plain-text message, optionally with a PDF, and returns true on success; any
        /// failure returns false with a readable message in error. When attachPdf is false, pdfFile
        /// is neither checked nor attached.
        /// </summary>
        public static bool SendMailWithPdf(
            string fromAddr,
            string appPassword,
            string toAddr,
            string subject,
            string body,
            string pdfFile,
            out string error,
            bool attachPdf = true)
        {
            error = "";
            var from = (fromAddr ?? "").Trim();
            var to = (toAddr ?? "").Trim();
            var pass = (appPassword ?? "").Replace(" ", "").Trim();
            // Resolved to an absolute path so the existence check and the attachment refer to the
            // same file whatever the working directory is.
            var attach = string.IsNullOrWhiteSpace(pdfFile) ? "" : Path.GetFullPath(pdfFile);

            // Checks run in order and stop at the first failure: sender, recipient, password, then
            // the PDF file when one is attached. The sender needs an '@' after at least one
            // character because the Message-Id domain is taken from after it.
            if (from.Length == 0 || from.IndexOf('@') < 1)
            {
                error = "عنوان المرسل (Gmail) فارغ أو غير صالح.";
                return false;
            }

            if (to.Length == 0)
            {
                error = "عنوان المستلم فارغ.";
                return false;
            }

            if (pass.Length == 0)
            {
                error = "كلمة مرور التطبيقات فارغة.";
                return false;
            }

            if (attachPdf && !File.Exists(attach))
            {
                error = "ملف PDF غير موجود: " + attach;
                return false;
            }

            try
            {
                // Institution details feed both the sender display name and the signature appended
                // to the body.
                var info = InstitutionService.Load();
                var senderDisplay = BuildSenderDisplayName(info);
                var domain = from.Substring(from.IndexOf('@') + 1);
                // Computed only when attaching; the name comes from the subject, or from the PDF's
                // own file name when the subject is empty.
                var attachmentFileName = attachPdf
                    ? BuildAttachmentFileName(Path.GetFileName(attach), subject)
                    : null;

                using (var msg = new MailMessage())
                {
                    // From, Sender and Reply-To all carry the same address and display name,
                    // encoded as UTF-8 so a non-ASCII display name survives in the headers.
                    msg.From = new MailAddress(from, senderDisplay, Encoding.UTF8);
                    msg.Sender = msg.From;
                    msg.ReplyToList.Add(new MailAddress(from, senderDisplay, Encoding.UTF8));
                    msg.To.Add(new MailAddress(to));
                    msg.Subject = (subject ?? string.Empty).Trim();
                    msg.SubjectEncoding = Encoding.UTF8;
                    msg.HeadersEncoding = Encoding.UTF8;
                    msg.BodyEncoding = Encoding.UTF8;
                    msg.Priority = MailPriority.Normal;
                    msg.DeliveryNotificationOptions = DeliveryNotificationOptions.None;
                    msg.IsBodyHtml = false;
                    // Base64 keeps the UTF-8 body intact across SMTP, which otherwise expects
                    // ASCII lines.
                    msg.BodyTransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                    msg.Body = EnrichBody(body, info, senderDisplay);
                    // Each message gets a unique id made of a 32-hex-digit GUID (format N) at the
                    // sender's domain.
                    msg.Headers.Add("Message-Id",
                        "<" + Guid.NewGuid().ToString("N") + "@" + domain + ">");
                    msg.Headers.Add("X-Mailer", "Telvoro Timetable");
                    msg.Headers.Add("X-Priority", "3");
                    msg.Headers.Add("Importance", "Normal");
                    if (attachPdf)
                    {
                        // The same file name is set on Name, ContentType and ContentDisposition so
                        // mail clients reading any of these headers show it.
                        var attachment = new Attachment(attach, "application/pdf");
                        attachment.Name = attachmentFileName;
                        attachment.NameEncoding = Encoding.UTF8;
                        attachment.ContentType = new System.Net.Mime.ContentType("application/pdf")
                        {
                            Name = attachmentFileName
                        };
                        attachment.ContentDisposition.DispositionType = System.Net.Mime.DispositionTypeNames.Attachment;
                        attachment.ContentDisposition.FileName = attachmentFileName;
                        attachment.TransferEncoding = System.Net.Mime.TransferEncoding.Base64;
                        msg.Attachments.Add(attachment);
                    }

                    // Port 587 with EnableSsl upgrades the connection by STARTTLS; login uses the
                    // sender address and space-stripped password, not the current user's
                    // credentials. Timeout is in milliseconds, here 90 seconds.
                    using (var smtp = new SmtpClient("smtp.gmail.com", 587))
                    {
                        smtp.EnableSsl = true;
                        smtp.Timeout = 90000;
                        smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(from, pass);
                        smtp.Send(msg);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // The inner exception's message is appended after ' | ' so a cause wrapped inside
                // the SMTP exception is reported as well.
                error = ex.Message;
                if (ex.InnerException != null)
                    error += " | " + ex.InnerException.Message;
                return false;
            }
        }

        /// <summary>
        /// Emails each teacher a timetable and returns true only if at least one message was sent;
        /// summary receives counts of sent, skipped and failed plus a per-teacher log. With
        /// attachPdf false it sends text only and needs no saved timetable; onProgress may be null.
        /// </summary>
        public static bool SendAllTeacherTimetables(
            MailSettings settings,
            string subjectTpl,
            string bodyTpl,
            Action<string> onProgress,
            out string summary,
            bool attachPdf = true)
        {
            summary = "";
            var ok = 0;
            var skip = 0;
            var err = 0;
            var log = new StringBuilder();

            if (!IsConfigured(settings))
            {
                summary = "احفظ أولاً بريد Gmail وكلمة مرور التطبيقات في الأعلى.";
                return false;
            }

            var teachers = SchoolDataService.LoadTeachers();
            if (teachers == null || teachers.Count == 0)
            {
                summary = "لا يوجد أساتذة في قاعدة البيانات.";
                return false;
            }

            // The timetable is loaded once and reused for every teacher's PDF; without attachments
            // it is never loaded, so its absence is not an error then.
            List<TimetableCell> loaded = null;
            if (attachPdf)
            {
                if (onProgress != null)
                    onProgress("جاري تحميل جداول التوقيت...");
                loaded = TimetableService.Load();
                if (loaded == null || loaded.Count == 0)
                {
                    summary = "لا يوجد جدول محفوظ. ولّد الجدول أولاً من صفحة جداول التوقيت.";
                    return false;
                }
            }

            // The work folders must exist before PDFs are written under AppPaths.WorkPrint.
            AppPaths.EnsureWorkDirectories();

            for (var i = 0; i < teachers.Count; i++)
            {
                var t = teachers[i];
                // A teacher without a name is labelled '#' plus its Id; this label fills the
                // placeholders and also selects the teacher's timetable for the PDF.
                var name = string.IsNullOrWhiteSpace(t.Name) ? "#" + t.Id : t.Name.Trim();
                var to = (t.Email ?? "").Trim();
                // A blank email counts as skipped, not failed, and no PDF is built for that
                // teacher.
                if (to.Length == 0)
                {
                    skip++;
                    log.AppendLine("تخطي (بدون بريد): " + name);
                    continue;
                }

                if (onProgress != null)
                    onProgress((attachPdf ? "إعداد PDF وإرسال: " : "إرسال نص تجريبي: ") + name + " (" + (i + 1) + "/" + teachers.Count + ")...");
                var pdfPath = "";
                if (attachPdf)
                {
                    // The file name uses the loop index, so every teacher in a run gets a distinct
                    // file and a later run overwrites it; the fourth teacher, for example, writes
                    // mail_teacher_3.pdf.
                    pdfPath = Path.Combine(AppPaths.WorkPrint, "mail_teacher_" + i + ".pdf");
                    try
                    {
                        TimetableService.WriteTimetablePdf(loaded, TimetableKind.Teacher, name, pdfPath, PrintTableLayout.DaysAsRows);
                    }
                    catch (Exception ex)
                    {
                        // A failed PDF counts as an error and that teacher gets no mail; the loop
                        // goes on with the next teacher.
                        err++;
                        log.AppendLine("فشل PDF لـ " + name + ": " + ex.Message);
                        continue;
                    }
                }
                var s1 = ApplyPlaceholders(subjectTpl, name);
                var b1 = ApplyPlaceholders(bodyTpl, name);
                string se;
                if (!SendMailWithPdf(settings.GmailAddress, settings.AppPassword, to, s1, b1, pdfPath, out se, attachPdf))
                {
                    err++;
                    log.AppendLine("فشل إرسال لـ " + name + " <" + to + ">: " + se);
                }
                else
                {
                    ok++;
                    log.AppendLine((attachPdf ? "تم الإرسال: " : "تم إرسال نص فقط: ") + name + " → " + to);
                    // Pauses 1.2 seconds after each successful send unless this teacher is the
                    // last in the list; failed sends do not wait.
                    if (i < teachers.Count - 1)
                        System.Threading.Thread.Sleep(1200);
                }
            }

            // For example, 10 teachers with 2 lacking email and 1 failed send give 7 sent, 2
            // skipped and 1 failed, followed by a blank line and the log.
            summary = "تم إرسال " + ok + " · تخطي " + skip + " · فشل " + err + (attachPdf ? "" : " · وضع التجربة: بدون PDF") + Environment.NewLine + Environment.NewLine + log;
            if (ok > 0)
                summary += Environment.NewLine + "ملاحظة: إن وصلت الرسائل إلى spam فاطلب من الأساتذة نقلها إلى الوارد وإضافة عنوان المرسل لجهات الاتصال.";
            return ok > 0;
        }

        /// <summary>
        /// Falls back to a fixed name when the institution name is empty; both results start with
        /// the word that EnrichBody searches for.
        /// </summary>
        private static string BuildSenderDisplayName(InstitutionInfo info)
        {
            var inst = (info?.Name ?? string.Empty).Trim();
            if (inst.Length == 0)
                return "إدارة المؤسسة — حصة";
            return "إدارة " + inst;
        }

        /// <summary>
        /// Appends a signature to the trimmed body: separator line, sender display name,
        /// institution name, commune and wilaya, phone, each left out when empty. An empty body is
        /// first replaced by a fixed default sentence.
        /// </summary>
        private static string EnrichBody(string body, InstitutionInfo info, string senderDisplay)
        {
            var text = (body ?? string.Empty).Trim();
            if (text.Length == 0)
                text = "مرفق جدول التوقيت الأسبوعي.";

            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("────────────────");
            sb.AppendLine(senderDisplay ?? "إدارة المؤسسة");
            var inst = (info?.Name ?? string.Empty).Trim();
            if (inst.Length > 0)
                sb.AppendLine(inst);
            // Commune and wilaya are joined by ' — ' only when non-empty, so one missing part
            // leaves no dangling separator.
            var parts = new[]
            {
                (info?.Commune ?? "").Trim(),
                (info?.Wilaya ?? "").Trim()
            }.Where(s => s.Length > 0).ToArray();
            if (parts.Length > 0)
                sb.AppendLine(string.Join(" — ", parts));
            var phone = (info?.Phone ?? string.Empty).Trim();
            if (phone.Length > 0)
                sb.AppendLine("هاتف: " + phone);

            // The signature is left off when the body already contains, anywhere, the word that
            // every name from BuildSenderDisplayName starts with.
            if (text.IndexOf("إدارة", StringComparison.OrdinalIgnoreCase) < 0)
                return text + Environment.NewLine + sb;
            return text;
        }

        /// <summary>
        /// Builds the attachment name from the subject: invalid file-name characters become '_',
        /// long and short dashes become '-', and the text is cut to 60 characters, so 'A/B' becomes
        /// 'A_B.pdf'. With no subject, the given file name is used, or 'timetable.pdf' if that is
        /// blank too.
        /// </summary>
        private static string BuildAttachmentFileName(string fallback, string subject)
        {
            var name = "timetable.pdf";
            var s = (subject ?? string.Empty).Trim();
            if (s.Length > 0)
            {
                foreach (var c in Path.GetInvalidFileNameChars())
                    s = s.Replace(c, '_');
                s = s.Replace('—', '-').Replace('–', '-');
                if (s.Length > 60)
                    s = s.Substring(0, 60).Trim();
                if (s.Length > 0)
                    name = s + ".pdf";
            }
            else if (!string.IsNullOrWhiteSpace(fallback))
            {
                name = Path.GetFileName(fallback);
            }
            return name;
        }

        /// <summary>
        /// XORs each UTF-16 character with XorKey, so running it twice returns the input; 'a' (97)
        /// becomes character 40, which ToHex writes as '28'.
        /// </summary>
        private static string Obfuscate(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            var b = s.ToCharArray();
            for (var i = 0; i < b.Length; i++)
                b[i] = (char)(b[i] ^ XorKey);
            return new string(b);
        }

        /// <summary>
        /// Writes each character code as uppercase hex, two digits for codes up to 255.
        /// </summary>
        private static string ToHex(string s)
        {
            var sb = new StringBuilder(s.Length * 2);
            foreach (var c in s)
                sb.Append(((int)c).ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// Reads one character per two hex digits; an empty or odd-length string gives an empty
        /// result, and a pair that does not parse is dropped while the rest continue.
        /// </summary>
        private static string FromHex(string h)
        {
            if (string.IsNullOrEmpty(h) || (h.Length % 2) != 0)
                return "";
            var sb = new StringBuilder(h.Length / 2);
            for (var i = 0; i + 1 < h.Length; i += 2)
            {
                int b;
                if (int.TryParse(h.Substring(i, 2), NumberStyles.HexNumber, null, out b))
                    sb.Append((char)b);
            }
            return sb.ToString();
        }
    }
}

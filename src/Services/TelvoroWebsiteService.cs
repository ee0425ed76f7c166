/*
 * Links the program to a website account. It keeps the account email and an XOR-then-hex encoded
 * password in AccessDb metadata, and it calls JSON endpoints to verify the account, recover a
 * password, check for updates, upload all exported data, ask the site to mail timetables and send
 * suggestions. Every POST is built by BuildAuthPayload and sent by PostJson. Its reply goes
 * through ParseResult, while the update GET goes through ParseUpdateResult; both turn JSON, HTML
 * error pages or blank replies into result objects. SyncAndSendTeachersMail runs SyncAll first and
 * asks for mail only after a successful sync, and SendSuggestion runs VerifyConnection before
 * posting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Zensalix.Models;
using Zensalix.Services.Access;

namespace Zensalix.Services
{
    /// <summary>نتيجة التحقق من التحديث في موقع حصة (بدون تثبيت).</summary>
    public sealed class TelvoroUpdateCheckResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// Set from the server's update_available, and also forced true by ParseUpdateResult when
        /// LatestVersion compares above CurrentVersion.
        /// </summary>
        public bool UpdateAvailable { get; set; }
        public string LatestVersion { get; set; } = string.Empty;
        /// <summary>
        /// Starts as the local display version and is replaced by a non-blank current_version sent
        /// by the server.
        /// </summary>
        public string CurrentVersion { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
    }

    /// <summary>
    /// Every public method turns network and HTTP failures into a failed result with a Message
    /// instead of throwing. Credentials go in both the JSON body and the X-Telvoro-* headers of every
    /// POST.
    /// </summary>
    public static class TelvoroWebsiteService
    {
        /// <summary>
        /// Every UTF-16 character of the saved password is XORed with this key; changing it makes
        /// previously saved passwords decode to different text.
        /// </summary>
        private const byte XorKey = 0x5B;

        static TelvoroWebsiteService()
        {
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this setting also
                // applies to every other HttpWebRequest in the process. A failure here is
                // swallowed so that the class can still load.
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// SaveSettings writes this key, but LoadSettings never reads it; the base URL always comes
        /// from the fixed value.
        /// </summary>
        private const string ApiUrlKey = "TelvoroApiUrl";
        private const string EmailKey = "TelvoroEmail";
        private const string PasswordKey = "TelvoroPasswordEnc";

        public static TelvoroWebsiteSettings LoadSettings()
        {
            // A missing or blank stored value gives an empty password instead of a decode attempt.
            var enc = (AccessDb.GetMeta(PasswordKey, "") ?? "").Trim();
            return new TelvoroWebsiteSettings
            {
                ApiBaseUrl = "https://timetables.example",
                Email = AccessDb.GetMeta(EmailKey, ""),
                Password = enc.Length > 0 ? Deobfuscate(FromHex(enc)) : ""
            };
        }

        public static void SaveSettings(TelvoroWebsiteSettings settings)
        {
            // A null argument saves an empty email and an empty password, which clears the stored
            // account.
            settings = settings ?? new TelvoroWebsiteSettings();
            AccessDb.SetMeta(ApiUrlKey, "https://timetables.example");
            AccessDb.SetMeta(EmailKey, (settings.Email ?? "").Trim());
            var pwd = settings.Password ?? "";
            // The password is stored as hex of the XORed characters, so the stored text is plain
            // hex digits. An empty password is stored as "", which LoadSettings reads back as "".
            AccessDb.SetMeta(
                PasswordKey,
                pwd.Length > 0 ? ToHex(Obfuscate(pwd)) : "");
        }

        public static TelvoroSyncResult VerifyConnection(TelvoroWebsiteSettings settings)
        {
            // Null settings fall back to the stored ones. When IsConfigured returns false, the
            // method fails without any network call.
            settings = settings ?? LoadSettings();
            if (!settings.IsConfigured())
                return Fail("أكمل عنوان الموقع والبريد وكلمة السر.");

            try
            {
                // Sends only email and password; the site's success flag and message become the
                // result.
                var json = PostJson(settings, "/api/telvoro/verify", BuildAuthPayload(settings, null));
                return ParseResult(json);
            }
            catch (Exception ex)
            {
                // Any exception from PostJson or ParseResult, not only network errors, becomes a
                // failed result that carries the exception message.
                return Fail("تعذّر الاتصال: " + ex.Message);
            }
        }

        /// <summary>يستعيد كلمة السر المخزّنة على الموقع لحساب مدير المؤسسة.</summary>
        public static TelvoroSyncResult RecoverLocalPassword(TelvoroWebsiteSettings settings)
        {
            settings = settings ?? LoadSettings();
            var email = (settings.Email ?? "").Trim();
            var password = settings.Password ?? "";
            // The email check is minimal: it must be non-blank and contain '@' after at least one
            // character, so "a@b" passes and "@b" fails. IsConfigured is not consulted here.
            if (email.Length == 0 || email.IndexOf('@') <= 0 || password.Length == 0)
                return Fail("أدخل البريد الإلكتروني وكلمة السر المستعملين في موقع حصة.");

            try
            {
                var json = PostJson(settings, "/api/telvoro/recover-local-password", BuildAuthPayload(settings, null));
                var result = ParseResult(json);
                // A failed reply that is blank, an HTML page, or text mentioning not found or 404
                // without JSON gets the route-missing notice instead of the site's message.
                if (!result.Success && LooksLikeMissingRoute(json))
                {
                    result.Message =
                        "مسار استعادة كلمة المرور غير متوفر على الموقع بعد.\n" +
                        "انشر تحديث الموقع الذي يضيف POST /api/telvoro/recover-local-password ثم أعد المحاولة.";
                }
                return result;
            }
            catch (Exception ex)
            {
                return Fail("تعذّر الاتصال: " + ex.Message);
            }
        }

        /// <summary>يتحقق من دليل التحديثات في موقع حصة (بدون تثبيت).</summary>
        public static TelvoroUpdateCheckResult CheckForUpdate()
        {
            // Uses the fixed site address rather than the stored settings, and sends no
            // credentials, so the update check works without a configured account.
            var baseUrl = TelvoroWebsiteSettings.WebsiteUrl("https://timetables.example");
            var current = AppVersionService.GetDisplayVersion();
            var arch = AppVersionService.GetProcessArchitecture();
            // Each query value is escaped, so a version such as "1.2 beta" is sent as
            // "1.2%20beta".
            var path = "/api/telvoro/update" +
                       "?current_version=" + Uri.EscapeDataString(current) +
                       "&architecture=" + Uri.EscapeDataString(arch) +
                       "&school_cycle=" + Uri.EscapeDataString(SchoolCycleService.CurrentKey);

            try
            {
                var json = GetJson(baseUrl, path);
                return ParseUpdateResult(json, current);
            }
            catch (Exception ex)
            {
                return UpdateFail("تعذّر التحقق من التحديث: " + ex.Message, current);
            }
        }

        /// <summary>يرجع معرّف مدير المؤسسة في موقع حصة بعد التحقق.</summary>
        public static bool TryGetUserId(
            TelvoroWebsiteSettings settings,
            out int userId,
            out string message)
        {
            // The out values are assigned first, so every return path leaves 0 and an empty
            // message unless verification fully succeeds.
            userId = 0;
            message = string.Empty;
            settings = settings ?? LoadSettings();
            if (!settings.IsConfigured())
            {
                message = "أكمل عنوان الموقع والبريد وكلمة السر.";
                return false;
            }

            try
            {
                var json = PostJson(settings, "/api/telvoro/verify", BuildAuthPayload(settings, null));
                var result = ParseResult(json);
                if (!result.Success)
                {
                    message = result.Message;
                    return false;
                }
                // A success reply without a positive data.user_id still fails, because ParseResult
                // sets UserId only when that key is present.
                if (result.UserId <= 0)
                {
                    message = "تعذّر الحصول على معرّف الحساب من الموقع.";
                    return false;
                }
                userId = result.UserId;
                return true;
            }
            catch (Exception ex)
            {
                message = "تعذّر الاتصال: " + ex.Message;
                return false;
            }
        }

        public static TelvoroSyncResult SyncAll(
            TelvoroWebsiteSettings settings,
            Action<string>? onProgress)
        {
            settings = settings ?? LoadSettings();
            if (!settings.IsConfigured())
                return Fail("أكمل إعدادات الربط بالموقع أولاً.");

            onProgress?.Invoke("جاري تجميع بيانات المؤسسة...");
            // The export must hold "teachers" and "timetable_cells" as List<object>. A missing
            // key, another type or an empty list stops the sync before any request is made.
            var data = TelvoroDataExportService.ExportAll();
            var teachers = data.ContainsKey("teachers")
                ? data["teachers"] as List<object>
                : null;
            if (teachers == null || teachers.Count == 0)
                return Fail("لا يوجد أساتذة. أضف الأساتذة أولاً.");

            var cellsRaw = data.ContainsKey("timetable_cells")
                ? data["timetable_cells"] as List<object>
                : null;
            if (cellsRaw == null || cellsRaw.Count == 0)
                return Fail("لا يوجد جدول محفوظ. ولّد الجدول أولاً من صفحة جداول التوقيت.");

            // The counts shown are local export counts from before the upload, not figures
            // confirmed by the site.
            onProgress?.Invoke("جاري إرسال " + teachers.Count + " أستاذ و "
                + cellsRaw.Count + " خلية جدول إلى الموقع...");

            // The whole export dictionary is merged into the payload next to the credentials and
            // serialized as one JSON object.
            var payload = BuildAuthPayload(settings, data);

            try
            {
                var json = PostJson(settings, "/api/telvoro/sync", payload);
                return ParseResult(json);
            }
            catch (Exception ex)
            {
                return Fail("فشلت المزامنة: " + ex.Message);
            }
        }

        /// <summary>
        /// يزامن المعلومات من برنامج زامن ثم يطلب من موقع حصة إرسال كل الجداول لبريد كل الأساتذة.
        /// البريد يُرسل من الموقع عبر POST /api/telvoro/send-mail.
        /// </summary>
        public static TelvoroSyncResult SyncAndSendTeachersMail(
            TelvoroWebsiteSettings settings,
            string subject,
            string body,
            Action<string>? onProgress)
        {
            settings = settings ?? LoadSettings();
            if (!settings.IsConfigured())
                return Fail("أكمل إعدادات الربط بالموقع من صفحة الإعدادات أولاً.");

            onProgress?.Invoke("جاري مزامنة المعلومات مع الموقع...");
            // SyncAll reports its own progress through the same callback. A failed sync is
            // returned as it is, and no mail request is sent.
            var syncResult = SyncAll(settings, onProgress);
            if (!syncResult.Success)
                return syncResult;

            onProgress?.Invoke("جاري طلب إرسال البريد من موقع حصة لكل الأساتذة...");
            // Null subject or body are sent as empty strings.
            var extra = new Dictionary<string, object>
            {
                { "subject", subject ?? "" },
                { "body", body ?? "" },
                { "send_to_all_teachers", true }
            };
            var payload = BuildAuthPayload(settings, extra);

            try
            {
                var json = PostJson(settings, "/api/telvoro/send-mail", payload);
                var sendResult = ParseResult(json);
                if (!sendResult.Success)
                {
                    // Distinguishes a missing route from a server-side refusal; a refusal keeps
                    // the site's message unless that message is blank.
                    if (LooksLikeMissingRoute(json))
                    {
                        sendResult.Message =
                            "تمت المزامنة، لكن مسار إرسال البريد غير متوفر على الموقع بعد.\n" +
                            "انشر تحديث الموقع الذي يضيف POST /api/telvoro/send-mail ثم أعد المحاولة.";
                    }
                    else if (string.IsNullOrWhiteSpace(sendResult.Message))
                    {
                        sendResult.Message = "تمت المزامنة لكن فشل طلب الإرسال من الموقع.";
                    }
                    return sendResult;
                }

                if (string.IsNullOrWhiteSpace(sendResult.Message))
                    sendResult.Message = "تمت المزامنة وإرسال الجداول من الموقع.";
                // Each count keeps the larger of the mail reply and the sync reply; for example, a
                // sync that reported 40 teachers and a mail reply with 35 gives 40.
                sendResult.TeachersCount = Math.Max(sendResult.TeachersCount, syncResult.TeachersCount);
                sendResult.TimetableCellsCount = Math.Max(sendResult.TimetableCellsCount, syncResult.TimetableCellsCount);
                return sendResult;
            }
            catch (Exception ex)
            {
                // The message states that the sync succeeded, because this catch is only reachable
                // after SyncAll returned success.
                return Fail("تمت المزامنة لكن تعذّر طلب إرسال البريد: " + ex.Message);
            }
        }

        /// <summary>يرسل اقتراحاً أو طلب تعديل إلى لوحة موقع حصة.</summary>
        public static TelvoroSyncResult SendSuggestion(
            TelvoroWebsiteSettings settings,
            string category,
            string message)
        {
            settings = settings ?? LoadSettings();
            if (!settings.IsConfigured())
                return Fail("أدخل البريد وكلمة السر لحساب موقع حصة.");

            var text = (message ?? "").Trim();
            // Length is counted after trimming, so "  too short " (9 characters once trimmed) is
            // rejected.
            if (text.Length < 10)
                return Fail("اكتب تفاصيل أكثر (10 أحرف على الأقل).");

            // Verifies the account first, so a wrong password returns the verify failure and the
            // suggestion is never posted; a successful suggestion costs two POSTs.
            var verify = VerifyConnection(settings);
            if (!verify.Success)
                return verify;

            var payload = BuildAuthPayload(settings, new Dictionary<string, object>
            {
                { "category", NormalizeSuggestionCategory(category) },
                { "message", text },
                { "app_version", AppVersionService.GetDisplayVersion() },
                { "school_cycle", SchoolCycleService.CurrentKey },
                { "architecture", AppVersionService.GetProcessArchitecture() }
            });

            try
            {
                var json = PostJson(settings, "/api/telvoro/suggestions", payload);
                var result = ParseResult(json);
                // The route notice replaces only non-JSON replies; a JSON error body that happens
                // to contain "Not Found" keeps the server's own message.
                if (!result.Success && LooksLikeMissingRoute(json) && !IsJsonResponse(json))
                {
                    result.Message =
                        "مسار إرسال الاقتراحات غير متوفر على الموقع بعد.\n" +
                        "انشر تحديث الموقع الذي يضيف POST /api/telvoro/suggestions ثم نفّذ php artisan migrate.";
                }
                return result;
            }
            catch (Exception ex)
            {
                return Fail("تعذّر إرسال الاقتراح: " + ex.Message);
            }
        }

        /// <summary>
        /// Only "feature" and "modification" are kept, in any case and with padding trimmed;
        /// anything else, including null, becomes "general".
        /// </summary>
        private static string NormalizeSuggestionCategory(string category)
        {
            category = (category ?? "").Trim().ToLowerInvariant();
            return category == "feature" || category == "modification"
                ? category
                : "general";
        }

        /// <summary>
        /// Credentials go in first and the extra entries are copied after them, so an extra key
        /// with the same name replaces the credential value.
        /// </summary>
        private static Dictionary<string, object> BuildAuthPayload(
            TelvoroWebsiteSettings settings,
            Dictionary<string, object>? extra)
        {
            var payload = new Dictionary<string, object>
            {
                { "email", (settings.Email ?? "").Trim() },
                { "password", settings.Password ?? "" }
            };
            if (extra == null)
                return payload;
            foreach (var kv in extra)
                payload[kv.Key] = kv.Value;
            return payload;
        }

        private static string GetJson(string baseUrl, string path)
        {
            var url = (baseUrl ?? "").Trim().TrimEnd('/') + path;
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.Accept = "application/json";
            // Thirty-second limit for the GET, much shorter than the ten minutes PostJson allows.
            req.Timeout = 30000;

            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException wex)
            {
                // Error statuses raise WebException. When the server sent a body, that body is
                // returned as if it were a normal reply, so the parser can read its JSON message
                // or detect an HTML 404 page.
                var errBody = "";
                if (wex.Response != null)
                {
                    using (var sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                        errBody = sr.ReadToEnd();
                }
                if (!string.IsNullOrWhiteSpace(errBody))
                    return errBody;
                // Only failures without a body, such as timeouts or unreachable hosts, are
                // rethrown, and `throw;` keeps the original stack.
                throw;
            }
        }

        private static string PostJson(
            TelvoroWebsiteSettings settings,
            string path,
            object payload)
        {
            // The path is appended to NormalizedBaseUrl, so callers pass paths that start with
            // '/'.
            var url = settings.NormalizedBaseUrl() + path;
            // MaxJsonLength is raised to int.MaxValue so that a full data export is not rejected
            // by the serializer's default length limit.
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var json = ser.Serialize(payload);
            var body = Encoding.UTF8.GetBytes(json);

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            // 600000 ms is ten minutes, which leaves room for large sync uploads.
            req.Timeout = 600000;
            req.Headers.Add("X-Telvoro-Email", (settings.Email ?? "").Trim());
            req.Headers.Add("X-Telvoro-Password", settings.Password ?? "");
            // ContentLength is the UTF-8 byte count, not the character count; Arabic text such as
            // "سلام" is 4 characters but 8 bytes.
            req.ContentLength = body.Length;

            // The body is written outside the try, so a failure while sending is thrown straight
            // to the caller's catch and is not read as an error body.
            using (var stream = req.GetRequestStream())
                stream.Write(body, 0, body.Length);

            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException wex)
            {
                var errBody = "";
                if (wex.Response != null)
                {
                    using (var sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                        errBody = sr.ReadToEnd();
                }
                if (!string.IsNullOrWhiteSpace(errBody))
                    return errBody;
                throw;
            }
        }

        /// <summary>
        /// Counts a reply as a missing route when it is blank, starts with "&lt;!" or "&lt;html",
        /// contains "could not be found" or "Not Found" in any case, or contains "404" with no '{'.
        /// So "404 page" matches, while {"code":404} does not.
        /// </summary>
        private static bool LooksLikeMissingRoute(string? body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return true;
            var trimmed = body.TrimStart();
            if (trimmed.StartsWith("<!", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
                return true;
            return trimmed.IndexOf("could not be found", StringComparison.OrdinalIgnoreCase) >= 0
                || trimmed.IndexOf("Not Found", StringComparison.OrdinalIgnoreCase) >= 0
                || (trimmed.IndexOf("404", StringComparison.Ordinal) >= 0 && trimmed.IndexOf('{') < 0);
        }

        /// <summary>
        /// Only the first non-space character is checked; the rest is not validated as JSON.
        /// </summary>
        private static bool IsJsonResponse(string? body)
        {
            if (string.IsNullOrWhiteSpace(body))
                return false;
            var trimmed = body.TrimStart();
            return trimmed.StartsWith("{", StringComparison.Ordinal)
                || trimmed.StartsWith("[", StringComparison.Ordinal);
        }

        private static TelvoroSyncResult ParseResult(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return Fail("الموقع لم يُرجع أي استجابة.");

            // Only replies that look like an HTML page get the 404 message here. Plain text such
            // as "Not Found" falls through to the JSON parse and fails with a preview.
            if (LooksLikeMissingRoute(json) && json.TrimStart().StartsWith("<", StringComparison.Ordinal))
                return Fail("مسار API غير موجود على الموقع (404). تأكد من نشر تحديث الموقع.");

            Dictionary<string, object>? root;
            try
            {
                root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .DeserializeObject(json) as Dictionary<string, object>;
            }
            catch
            {
                // The preview keeps the first 200 characters and adds an ellipsis, so a long HTML
                // error page does not flood the message.
                var preview = json.Length > 200 ? json.Substring(0, 200) + "…" : json;
                return Fail("استجابة غير متوقعة من الموقع: " + preview);
            }

            // A JSON array or scalar does not deserialize to a dictionary, so it is treated as an
            // unexpected reply.
            if (root == null)
                return Fail("استجابة غير متوقعة من الموقع.");

            // Only a JSON boolean true counts; "true" as a string or the number 1 is read as
            // failure, which differs from ParseUpdateResult.
            bool success = root.ContainsKey("success") && root["success"] is bool && (bool)root["success"];
            var message = root.ContainsKey("message") ? Convert.ToString(root["message"]) : "";
            var result = new TelvoroSyncResult
            {
                Success = success,
                Message = message ?? ""
            };

            // Counts are read only from the data object. A value Convert.ToInt32 cannot parse
            // throws, and the calling method's catch reports it as a connection failure.
            if (root.ContainsKey("data") && root["data"] is Dictionary<string, object> data)
            {
                if (data.ContainsKey("user_id"))
                    result.UserId = Convert.ToInt32(data["user_id"]);
                if (data.ContainsKey("teachers_count"))
                    result.TeachersCount = Convert.ToInt32(data["teachers_count"]);
                if (data.ContainsKey("timetable_cells_count"))
                    result.TimetableCellsCount = Convert.ToInt32(data["timetable_cells_count"]);
                if (data.ContainsKey("sent_count"))
                    result.SentCount = Convert.ToInt32(data["sent_count"]);
                if (data.ContainsKey("skipped_count"))
                    result.SkippedCount = Convert.ToInt32(data["skipped_count"]);
                if (data.ContainsKey("errors"))
                {
                    // JavaScriptSerializer turns JSON arrays into object[], which is why the Array
                    // cast works. Errors are joined onto the message, so "Partial" with ["a","b"]
                    // becomes "Partial a | b".
                    var errors = data["errors"] as Array;
                    if (errors != null && errors.Length > 0)
                    {
                        var parts = new List<string>();
                        foreach (var e in errors)
                            parts.Add(Convert.ToString(e));
                        if (parts.Count > 0)
                            result.Message = (result.Message + " " + string.Join(" | ", parts)).Trim();
                    }
                }
            }

            // Guarantees that every failed result carries some message.
            if (!success && string.IsNullOrWhiteSpace(result.Message))
                result.Message = "فشلت العملية.";

            return result;
        }

        private static TelvoroSyncResult Fail(string message)
        {
            return new TelvoroSyncResult { Success = false, Message = message };
        }

        private static TelvoroUpdateCheckResult UpdateFail(string message, string? current)
        {
            return new TelvoroUpdateCheckResult
            {
                Success = false,
                Message = message,
                CurrentVersion = current ?? AppVersionService.GetDisplayVersion()
            };
        }

        private static TelvoroUpdateCheckResult ParseUpdateResult(string json, string currentVersion)
        {
            if (string.IsNullOrWhiteSpace(json))
                return UpdateFail("الموقع لم يُرجع أي استجابة.", currentVersion);

            if (LooksLikeMissingRoute(json) && json.TrimStart().StartsWith("<", StringComparison.Ordinal))
            {
                return UpdateFail(
                    "مسار التحقق من التحديث غير متوفر على الموقع بعد. انشر تحديث الموقع الذي يضيف GET /api/telvoro/update.",
                    currentVersion);
            }

            Dictionary<string, object>? root;
            try
            {
                root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .DeserializeObject(json) as Dictionary<string, object>;
            }
            catch
            {
                var preview = json.Length > 200 ? json.Substring(0, 200) + "…" : json;
                return UpdateFail("استجابة غير متوقعة من الموقع: " + preview, currentVersion);
            }

            if (root == null)
                return UpdateFail("استجابة غير متوقعة من الموقع.", currentVersion);

            // Unlike ParseResult, a missing or unreadable success flag counts as true here, so a
            // reply holding only a data object still succeeds.
            bool success = ReadJsonBool(root, "success", true);
            var message = root.ContainsKey("message") ? Convert.ToString(root["message"]) : "";
            var result = new TelvoroUpdateCheckResult
            {
                Success = success,
                Message = message ?? "",
                CurrentVersion = currentVersion ?? AppVersionService.GetDisplayVersion()
            };

            var data = ReadJsonObject(root, "data");
            if (data != null)
            {
                if (data.ContainsKey("latest_version"))
                    result.LatestVersion = Convert.ToString(data["latest_version"]) ?? "";
                if (data.ContainsKey("current_version"))
                {
                    var apiVer = Convert.ToString(data["current_version"]);
                    if (!string.IsNullOrWhiteSpace(apiVer))
                        result.CurrentVersion = apiVer.Trim();
                }
                // Read leniently through ReadJsonBool; the version comparison below can still turn
                // it on.
                result.UpdateAvailable = ReadJsonBool(data, "update_available", false);
                if (data.ContainsKey("download_url"))
                    result.DownloadUrl = Convert.ToString(data["download_url"]) ?? "";
                if (data.ContainsKey("release_notes"))
                    result.ReleaseNotes = Convert.ToString(data["release_notes"]) ?? "";
            }

            // The comparison can only set UpdateAvailable, never clear it. It runs only when the
            // server gave a non-blank latest version.
            if (!string.IsNullOrWhiteSpace(result.LatestVersion) &&
                AppVersionService.CompareVersions(result.LatestVersion, result.CurrentVersion) > 0)
            {
                result.UpdateAvailable = true;
            }

            // A default message is supplied only when the server sent none, chosen by outcome and
            // by whether an update exists.
            if (success && string.IsNullOrWhiteSpace(result.Message))
            {
                result.Message = result.UpdateAvailable
                    ? "يتوفر تحديث جديد: " + result.LatestVersion
                    : "أنت تستخدم أحدث نسخة.";
            }
            if (!success && string.IsNullOrWhiteSpace(result.Message))
                result.Message = "تعذّر التحقق من التحديث.";

            return result;
        }

        /// <summary>
        /// Returns null when the key is missing, holds null, or holds something other than a JSON
        /// object.
        /// </summary>
        private static Dictionary<string, object>? ReadJsonObject(
            Dictionary<string, object>? data,
            string key)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
                return null;
            return data[key] as Dictionary<string, object>;
        }

        /// <summary>
        /// Accepts a JSON boolean or the texts "true", "1", "false" and "0" in any case; numbers 1
        /// and 0 convert to those texts. Any other value, such as "yes", returns defaultValue.
        /// </summary>
        private static bool ReadJsonBool(
            Dictionary<string, object>? data,
            string key,
            bool defaultValue)
        {
            if (data == null || !data.ContainsKey(key) || data[key] == null)
                return defaultValue;

            var raw = data[key];
            if (raw is bool b)
                return b;

            var text = Convert.ToString(raw)?.Trim();
            if (string.IsNullOrEmpty(text))
                return defaultValue;
            if (text.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("1", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text.Equals("false", StringComparison.OrdinalIgnoreCase) ||
                text.Equals("0", StringComparison.OrdinalIgnoreCase))
                return false;
            return defaultValue;
        }

        /// <summary>تعتيم نفسي لكلمة السر — ليس تشفيراً قوياً.</summary>
        private static string Obfuscate(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                chars[i] = (char)(chars[i] ^ XorKey);
            return new string(chars);
        }

        private static string Deobfuscate(string s)
        {
            return Obfuscate(s);
        }

        private static string ToHex(string s)
        {
            // Each character becomes its code as two or more uppercase hex digits; for example,
            // 'A' (65) gives "41".
            var sb = new StringBuilder(s.Length * 2);
            foreach (char c in s)
                sb.Append(((int)c).ToString("X2"));
            return sb.ToString();
        }

        private static string FromHex(string h)
        {
            // Empty or odd-length input decodes to an empty string.
            if (string.IsNullOrEmpty(h) || h.Length % 2 != 0) return "";
            var sb = new StringBuilder(h.Length / 2);
            for (int i = 0; i + 1 < h.Length; i += 2)
            {
                int v;
                // A pair that is not valid hex is skipped without an error, so "41ZZ42" decodes to
                // "AB".
                if (int.TryParse(h.Substring(i, 2), NumberStyles.HexNumber, null, out v))
                    sb.Append((char)v);
            }
            return sb.ToString();
        }
    }
}

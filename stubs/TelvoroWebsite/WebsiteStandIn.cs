// Stand-in for the program's website, which cannot be reached here. It answers over plain HTTP on
// 127.0.0.1 the calls that Zensalix.Services.TelvoroWebsiteService and AppUpdateService make:
// POST /api/telvoro/verify, /recover-local-password, /sync, /send-mail, /suggestions, and
// GET /api/telvoro/update with the download it names. Point the program at it with the
// TELVORO_WEBSITE_URL environment variable. It is not part of the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TelvoroWebsite
{
    /// <summary>What the stand-in is started with.</summary>
    public sealed class WebsiteOptions
    {
        /// <summary>0 picks a free port.</summary>
        public int Port { get; set; }

        /// <summary>The accounts, email → password; user ids follow the order they were added.</summary>
        public Dictionary<string, string> Accounts { get; } =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>send-mail writes one .eml file per teacher with an address here.</summary>
        public string MailDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "telvoro-website-mail");

        /// <summary>The version that the update call offers; empty means none is published.</summary>
        public string UpdateVersion { get; set; } = "";

        /// <summary>The file served as that version's download.</summary>
        public string UpdateFile { get; set; } = "";

        public string ReleaseNotes { get; set; } = "";
    }

    /// <summary>
    /// Handles one request at a time on its own thread. Every POST checks the email and password
    /// of the body against the accounts; answers are JSON {success, message, data} as the
    /// program reads them, and unknown paths get an HTML 404 page like the real site.
    /// </summary>
    public sealed class WebsiteStandIn : IDisposable
    {
        private const string Api = "/api/telvoro/";
        private const string BadLogin = "البريد الإلكتروني أو كلمة السر غير صحيحة.";

        private readonly WebsiteOptions _options;
        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly Dictionary<string, Dictionary<string, object>> _syncs =
            new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        private readonly List<Dictionary<string, object>> _suggestions = new List<Dictionary<string, object>>();
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private Thread _thread;

        public WebsiteStandIn(WebsiteOptions options)
        {
            _options = options ?? new WebsiteOptions();
        }

        /// <summary>Set by Start, e.g. "http://127.0.0.1:5080" (no trailing '/').</summary>
        public string BaseUrl { get; private set; } = "";

        /// <summary>Receives one line per call answered.</summary>
        public Action<string> Log { get; set; }

        public void Start()
        {
            var port = _options.Port > 0 ? _options.Port : FreePort();
            BaseUrl = "http://127.0.0.1:" + port;
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _thread = new Thread(Loop) { IsBackground = true, Name = "TelvoroWebsite" };
            _thread.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        /// <summary>What the last sync of that account sent (without the password), or null.</summary>
        public Dictionary<string, object> LastSync(string email)
        {
            lock (_lock)
            {
                Dictionary<string, object> data;
                return _syncs.TryGetValue((email ?? "").Trim(), out data) ? data : null;
            }
        }

        /// <summary>The suggestions received so far, oldest first.</summary>
        public List<Dictionary<string, object>> Suggestions
        {
            get { lock (_lock) return new List<Dictionary<string, object>>(_suggestions); }
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                try
                {
                    Handle(ctx);
                }
                catch (Exception ex)
                {
                    try { Reply(ctx, 500, false, "خطأ في الخادم: " + ex.Message, null); } catch { }
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var path = req.Url.AbsolutePath.TrimEnd('/');
            Log?.Invoke(req.HttpMethod + " " + req.Url.PathAndQuery);

            if (req.HttpMethod == "GET" && path == Api + "update")
            {
                Update(ctx);
                return;
            }
            if (req.HttpMethod == "GET" && path.StartsWith("/downloads/", StringComparison.Ordinal))
            {
                Download(ctx, path.Substring("/downloads/".Length));
                return;
            }
            if (req.HttpMethod != "POST" || !path.StartsWith(Api, StringComparison.Ordinal))
            {
                NotFound(ctx);
                return;
            }

            Dictionary<string, object> body;
            using (var sr = new StreamReader(req.InputStream, Encoding.UTF8))
                body = _json.DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object>
                    ?? new Dictionary<string, object>();

            var route = path.Substring(Api.Length);
            var email = Text(body, "email").Trim();
            string expected;
            bool known = _options.Accounts.TryGetValue(email, out expected);
            bool loggedIn = known && expected == Text(body, "password");

            if (route != "verify" && route != "recover-local-password" && route != "sync"
                && route != "send-mail" && route != "suggestions")
            {
                NotFound(ctx);
                return;
            }
            if (route == "recover-local-password" && !known)
            {
                Reply(ctx, 404, false, "لا يوجد حساب بهذا البريد الإلكتروني في موقع حصة.", null);
                return;
            }
            if (!loggedIn)
            {
                Reply(ctx, 401, false, BadLogin, null);
                return;
            }

            int userId = _options.Accounts.Keys.ToList().FindIndex(
                k => string.Equals(k, email, StringComparison.OrdinalIgnoreCase)) + 1;
            switch (route)
            {
                case "verify":
                    Reply(ctx, 200, true, "تم الاتصال بموقع حصة بنجاح.", new Dictionary<string, object> { { "user_id", userId } });
                    break;
                case "recover-local-password":
                    Reply(ctx, 200, true, "تم التحقق من حساب موقع حصة.", new Dictionary<string, object> { { "user_id", userId } });
                    break;
                case "sync":
                    Sync(ctx, email, body);
                    break;
                case "send-mail":
                    SendMail(ctx, email, body);
                    break;
                default:
                    Suggestion(ctx, email, body);
                    break;
            }
        }

        private void Sync(HttpListenerContext ctx, string email, Dictionary<string, object> body)
        {
            var teachers = body.ContainsKey("teachers") ? body["teachers"] as object[] : null;
            var cells = body.ContainsKey("timetable_cells") ? body["timetable_cells"] as object[] : null;
            if (teachers == null || cells == null)
            {
                Reply(ctx, 422, false, "بيانات المزامنة ناقصة: الأساتذة وخلايا الجدول مطلوبة.", null);
                return;
            }

            body.Remove("password");
            lock (_lock)
                _syncs[email] = body;
            Reply(ctx, 200, true, "تمت مزامنة بيانات المؤسسة مع موقع حصة.", new Dictionary<string, object>
            {
                { "teachers_count", teachers.Length },
                { "timetable_cells_count", cells.Length }
            });
        }

        /// <summary>
        /// A teacher's lessons are the teacher-timetable cells (kind 1) named by his id or name;
        /// without those, the group cells (kind 0) that carry his id.
        /// </summary>
        private void SendMail(HttpListenerContext ctx, string email, Dictionary<string, object> body)
        {
            var sync = LastSync(email);
            if (sync == null)
            {
                Reply(ctx, 422, false, "لا توجد بيانات مزامنة لهذا الحساب. زامن البيانات أولاً.", null);
                return;
            }

            var cells = ((object[])sync["timetable_cells"]).OfType<Dictionary<string, object>>().ToList();
            var subject = Text(body, "subject").Trim();
            var text = Text(body, "body").Trim();
            Directory.CreateDirectory(_options.MailDirectory);

            int sent = 0, skipped = 0;
            foreach (var t in ((object[])sync["teachers"]).OfType<Dictionary<string, object>>())
            {
                var to = Text(t, "email").Trim();
                if (to.Length == 0)
                {
                    skipped++;
                    continue;
                }

                var id = Number(t, "id");
                var name = Text(t, "name");
                var lessons = cells.Where(c => Number(c, "kind") == 1
                    && (Number(c, "entity_teacher_id") == id || Text(c, "entity_name") == name)).ToList();
                if (lessons.Count == 0)
                    lessons = cells.Where(c => Number(c, "kind") == 0 && Number(c, "teacher_id") == id).ToList();

                var sb = new StringBuilder();
                sb.Append("From: no-reply@telvoro.example\r\n");
                sb.Append("To: ").Append(to).Append("\r\n");
                sb.Append("Subject: ").Append(subject.Length > 0 ? subject : "جدول استعمال الزمن — " + name).Append("\r\n");
                sb.Append("Date: ").Append(DateTime.UtcNow.ToString("r")).Append("\r\n");
                sb.Append("MIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n");
                sb.Append(text.Length > 0 ? text : "السلام عليكم " + name + "،\r\nإليك جدول استعمال الزمن الخاص بك:").Append("\r\n\r\n");
                foreach (var c in lessons)
                {
                    sb.Append(Text(c, "day_name")).Append(" — ").Append(Text(c, "hour_name")).Append(": ")
                      .Append(Text(c, "subject")).Append(" · ").Append(Text(c, "students"));
                    if (Text(c, "room").Length > 0)
                        sb.Append(" · ").Append(Text(c, "room"));
                    sb.Append("\r\n");
                }

                var file = Text(t, "external_id") + "_" + to + ".eml";
                foreach (var bad in Path.GetInvalidFileNameChars())
                    file = file.Replace(bad, '_');
                File.WriteAllText(Path.Combine(_options.MailDirectory, file), sb.ToString(), new UTF8Encoding(false));
                sent++;
            }

            Reply(ctx, 200, true, "أرسل موقع حصة الجداول إلى بريد الأساتذة.", new Dictionary<string, object>
            {
                { "sent_count", sent },
                { "skipped_count", skipped },
                { "teachers_count", sent + skipped },
                { "timetable_cells_count", cells.Count }
            });
        }

        private void Suggestion(HttpListenerContext ctx, string email, Dictionary<string, object> body)
        {
            if (Text(body, "message").Trim().Length == 0)
            {
                Reply(ctx, 422, false, "نص الاقتراح فارغ.", null);
                return;
            }

            var kept = new Dictionary<string, object> { { "email", email }, { "received_at", DateTime.Now } };
            foreach (var key in new[] { "category", "message", "app_version", "school_cycle", "architecture" })
                kept[key] = Text(body, key);
            lock (_lock)
                _suggestions.Add(kept);
            Log?.Invoke("suggestion (" + kept["category"] + ") from " + email + ": " + kept["message"]);
            Reply(ctx, 200, true, "تم استلام اقتراحك. شكراً لمشاركتك!", null);
        }

        /// <summary>
        /// Echoes current_version and offers UpdateVersion when it is newer; the download link is
        /// given whenever an update file was set.
        /// </summary>
        private void Update(HttpListenerContext ctx)
        {
            var current = ctx.Request.QueryString["current_version"] ?? "";
            var latest = (_options.UpdateVersion ?? "").Trim();
            if (latest.Length == 0)
            {
                Reply(ctx, 200, true, "لا يوجد تحديث منشور على الموقع.", new Dictionary<string, object>
                {
                    { "current_version", current },
                    { "update_available", false }
                });
                return;
            }

            var data = new Dictionary<string, object>
            {
                { "latest_version", latest },
                { "current_version", current },
                { "update_available", CompareVersions(latest, current) > 0 },
                { "release_notes", _options.ReleaseNotes ?? "" }
            };
            if (!string.IsNullOrWhiteSpace(_options.UpdateFile))
                data["download_url"] = BaseUrl + "/downloads/" + Uri.EscapeDataString(Path.GetFileName(_options.UpdateFile));
            Reply(ctx, 200, true, null, data);
        }

        private void Download(HttpListenerContext ctx, string name)
        {
            var file = _options.UpdateFile;
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)
                || Uri.UnescapeDataString(name) != Path.GetFileName(file))
            {
                NotFound(ctx);
                return;
            }
            Send(ctx, 200, "application/octet-stream", File.ReadAllBytes(file));
        }

        private void Reply(HttpListenerContext ctx, int status, bool success, string message, Dictionary<string, object> data)
        {
            var root = new Dictionary<string, object> { { "success", success } };
            if (message != null)
                root["message"] = message;
            if (data != null)
                root["data"] = data;
            Send(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(_json.Serialize(root)));
        }

        private static void NotFound(HttpListenerContext ctx)
        {
            Send(ctx, 404, "text/html; charset=utf-8",
                Encoding.UTF8.GetBytes("<!DOCTYPE html><html><body><h1>404 Not Found</h1></body></html>"));
        }

        private static void Send(HttpListenerContext ctx, int status, string contentType, byte[] bytes)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        private static string Text(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : "";
        }

        private static int Number(Dictionary<string, object> d, string key)
        {
            int n;
            return int.TryParse(Text(d, key), out n) ? n : 0;
        }

        /// <summary>Dotted numbers compared part by part; a missing part counts as 0.</summary>
        public static int CompareVersions(string a, string b)
        {
            var pa = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
            var pb = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                int x, y;
                int.TryParse(i < pa.Length ? pa[i] : "0", out x);
                int.TryParse(i < pb.Length ? pb[i] : "0", out y);
                if (x != y)
                    return x.CompareTo(y);
            }
            return 0;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}

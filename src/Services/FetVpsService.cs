/*
 * Runs timetable generation on a remote server over HTTP. The current .fet file is posted as
 * multipart form data, the returned job is polled every two seconds until it reports completed or
 * failed, and the result ZIP is downloaded and extracted into a folder under the timetables
 * directory. RunRemoteGeneration drives these steps with one settings snapshot and turns their
 * exceptions into FetVpsRunResult values, while the public step methods throw. Settings are stored
 * through AccessDb meta entries, and requests are synchronous, so the token is checked only
 * between steps and chunks.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Zensalix.Models;

namespace Zensalix.Services;

/// <summary>
/// عميل HTTP لخادم جدولة الدروس على VPS.
///
/// تدفق العمل:
///   1) POST /api/jobs        ← رفع ملف .fet الحالي
///   2) GET  /api/jobs/{id}    ← متابعة الحالة (تظهر مدة المعالجة)
///   3) GET  /api/jobs/{id}/result ← تنزيل ZIP نتائج الجدول ثم استخراجه في مجلد الجداول
///
/// عنوان الـ VPS ومفتاح الـ API مخزنان في Access (المفتاح مُعمّى بصيغة Hex).
/// </summary>
public static class FetVpsService
{
    /// <summary>
    /// Each character of the API key is XOR-ed with this value before hex encoding, so changing it
    /// makes previously saved keys read back wrongly.
    /// </summary>
    private const byte XorKey = 0x49;
    /// <summary>
    /// These are the meta entry names for the base URL, the encoded API key and the time limit in
    /// seconds.
    /// </summary>
    private const string ApiUrlKey = "FetVpsApiUrl";
    private const string ApiKeyEncKey = "FetVpsApiKeyEnc";
    private const string TimeLimitKey = "FetVpsTimeLimit";

    /// <summary>
    /// Runs once before the class is first used and replaces the process-wide ServicePointManager
    /// protocol flags, which affects every HttpWebRequest in the process. An exception is swallowed
    /// so that the class still initialises.
    /// </summary>
    static FetVpsService()
    {
        // تفعيل TLS 1.2 صراحةً لاتصالات HTTPS.
        try
        {
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }
        catch
        {
        }
    }

    public static FetVpsSettings LoadSettings()
    {
        // An empty stored key gives an empty ApiKey, and a non-empty one is hex-decoded and then
        // XOR-ed back. An unparsable or negative time limit becomes 0.
        var encKey = (Access.AccessDb.GetMeta(ApiKeyEncKey, "") ?? "").Trim();
        _ = int.TryParse(Access.AccessDb.GetMeta(TimeLimitKey, "0"), out var timeLimit);
        return new FetVpsSettings
        {
            ApiBaseUrl = Access.AccessDb.GetMeta(ApiUrlKey, "http://203.0.113.10"),
            ApiKey = encKey.Length > 0 ? Deobfuscate(FromHex(encKey)) : "",
            TimeLimitSeconds = Math.Max(0, timeLimit),
        };
    }

    public static void SaveSettings(FetVpsSettings settings)
    {
        settings ??= new FetVpsSettings();
        // The key is stored as hex of its XOR-ed characters, or as an empty string when blank,
        // which are the two steps LoadSettings reverses.
        Access.AccessDb.SetMeta(ApiUrlKey, settings.NormalizedBaseUrl());
        var key = settings.ApiKey ?? "";
        Access.AccessDb.SetMeta(ApiKeyEncKey, key.Length > 0 ? ToHex(Obfuscate(key)) : "");
        Access.AccessDb.SetMeta(TimeLimitKey, Math.Max(0, settings.TimeLimitSeconds).ToString());
    }

    /// <summary>
    /// التنفيذ الكامل: رفع → انتظار → تنزيل + استخراج.
    /// التقدم يُبلَّغ عبر <paramref name="onProgress"/> نصياً.
    /// </summary>
    public static FetVpsRunResult RunRemoteGeneration(
        string inputFetFile,
        Action<string>? onProgress,
        CancellationToken cancellationToken)
    {
        // Settings are read once and passed to every step, so a save made during a run does not
        // affect that run.
        var settings = LoadSettings();
        if (!settings.IsConfigured())
            return Fail("إعدادات خادم التوليد غير مكتملة." + Environment.NewLine + "افتح الإعدادات وأدخل عنوان الـ VPS ومفتاح API.");

        if (string.IsNullOrWhiteSpace(inputFetFile) || !File.Exists(inputFetFile))
            return Fail("ملف البيانات غير موجود: " + inputFetFile);

        // This check and the one before the download sit outside the try blocks, so cancellation
        // at these points throws OperationCanceledException to the caller instead of returning
        // Cancelled().
        cancellationToken.ThrowIfCancellationRequested();
        onProgress?.Invoke("رفع ملف البيانات إلى الخادم...");

        string jobId;
        try
        {
            jobId = UploadFet(settings, inputFetFile, settings.TimeLimitSeconds, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return Cancelled();
        }
        catch (Exception ex)
        {
            return Fail("تعذّر رفع الملف إلى الخادم:" + Environment.NewLine + ex.Message);
        }

        if (string.IsNullOrWhiteSpace(jobId))
            return Fail("الخادم لم يُرجع معرّف مهمة.");

        onProgress?.Invoke("تم الرفع — بانتظار توليد الجدول على الخادم...");

        FetVpsJobStatus status;
        try
        {
            status = WaitUntilFinished(settings, jobId, onProgress, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return Cancelled();
        }
        catch (Exception ex)
        {
            return Fail("تعذّر متابعة حالة التوليد على الخادم:" + Environment.NewLine + ex.Message);
        }

        // A failed job, or a completed one whose result_ready was not a JSON true, ends here with
        // the job id and the server message, and nothing is downloaded.
        if (!string.Equals(status.Status, "completed", StringComparison.OrdinalIgnoreCase) ||
            !status.ResultReady)
        {
            return new FetVpsRunResult
            {
                Success = false,
                JobId = jobId,
                Message = string.IsNullOrWhiteSpace(status.Message)
                    ? "فشل التوليد على الخادم."
                    : status.Message,
            };
        }

        cancellationToken.ThrowIfCancellationRequested();
        onProgress?.Invoke("تنزيل نتائج الجدول من الخادم...");

        try
        {
            // The returned path may be a subfolder of the extraction target when the archive wraps
            // its files in a folder.
            var resultDir = DownloadAndExtract(settings, jobId, inputFetFile, cancellationToken);
            return new FetVpsRunResult
            {
                Success = true,
                JobId = jobId,
                ResultDirectory = resultDir,
                Message = string.IsNullOrWhiteSpace(status.Message)
                    ? "تم توليد الجدول على الخادم بنجاح."
                    : status.Message,
            };
        }
        catch (OperationCanceledException)
        {
            return Cancelled();
        }
        catch (Exception ex)
        {
            return Fail("تعذّر تنزيل/استخراج النتيجة:" + Environment.NewLine + ex.Message);
        }
    }

    /// <summary>رفع ملف .fet ويرجع معرّف المهمة.</summary>
    public static string UploadFet(
        FetVpsSettings settings,
        string fetFilePath,
        int timeLimitSeconds,
        CancellationToken cancellationToken)
    {
        // A null settings argument falls back to the stored settings; the time limit comes from
        // the parameter, not from settings.
        settings ??= LoadSettings();
        var url = settings.NormalizedBaseUrl() + "/api/jobs";

        // The boundary embeds the current UTC tick count in hex, so it changes between uploads.
        var boundary = "----ZensalixFetBoundary" + DateTime.UtcNow.Ticks.ToString("x");
        var fileName = Path.GetFileName(fetFilePath) ?? "current.fet";
        // The file and the whole multipart body are built in memory so that ContentLength is exact
        // before the request stream opens.
        var fileBytes = File.ReadAllBytes(fetFilePath);

        using var form = new MemoryStream();
        WriteMultipartFile(form, boundary, "fet_file", fileName, "application/octet-stream", fileBytes);
        WriteMultipartField(form, boundary, "time_limit_seconds", Math.Max(0, timeLimitSeconds).ToString());
        // A multipart/form-data body must end with the boundary followed by two dashes after the
        // last part.
        var tail = System.Text.Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
        form.Write(tail, 0, tail.Length);

        var requestBytes = form.ToArray();

        var request = (HttpWebRequest)WebRequest.Create(url);
        request.Method = "POST";
        request.Accept = "application/json";
        request.ContentType = "multipart/form-data; boundary=" + boundary;
        request.Headers.Add("X-Api-Key", settings.ApiKey ?? "");
        // Both timeouts are 600000 ms, ten minutes, covering a large upload and a slow reply.
        request.Timeout = 600000;
        request.ReadWriteTimeout = 600000;
        request.ContentLength = requestBytes.Length;
        cancellationToken.ThrowIfCancellationRequested();
        using (var stream = request.GetRequestStream())
            stream.Write(requestBytes, 0, requestBytes.Length);

        // ReadResponseBody also returns error bodies as text. When no job id can be read, the
        // server's validation or message text becomes the exception message.
        var responseBody = ReadResponseBody(request, cancellationToken);
        var status = ParseJob(responseBody);
        if (status == null || string.IsNullOrWhiteSpace(status.Id))
            throw new InvalidOperationException(TryReadMessage(responseBody) ?? "استجابة غير متوقعة من الخادم عند الرفع.");

        return status.Id!;
    }

    public static FetVpsJobStatus GetJob(FetVpsSettings settings, string jobId, CancellationToken cancellationToken)
    {
        settings ??= LoadSettings();
        // The job id is URL-escaped into the path, and a poll waits at most 120 seconds for a
        // reply.
        var request = (HttpWebRequest)WebRequest.Create(
            settings.NormalizedBaseUrl() + "/api/jobs/" + Uri.EscapeDataString(jobId ?? ""));
        request.Method = "GET";
        request.Accept = "application/json";
        request.Headers.Add("X-Api-Key", settings.ApiKey ?? "");
        request.Timeout = 120000;
        var body = ReadResponseBody(request, cancellationToken);
        var status = ParseJob(body);
        // An error body that is not job JSON throws with the server's message, which also ends the
        // polling loop in WaitUntilFinished.
        if (status == null)
            throw new InvalidOperationException(TryReadMessage(body) ?? "تعذّر قراءة حالة المهمة.");
        return status;
    }

    public static FetVpsJobStatus WaitUntilFinished(
        FetVpsSettings settings,
        string jobId,
        Action<string>? onProgress,
        CancellationToken cancellationToken)
    {
        // Elapsed time counts from the first poll and prints as whole minutes and seconds: 125
        // seconds shows "02:05", and minutes above 99 grow past two digits.
        var startedAt = DateTime.UtcNow;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var status = GetJob(settings, jobId, cancellationToken);
            var elapsed = DateTime.UtcNow - startedAt;
            var statusText = StatusLabel(status.Status);
            onProgress?.Invoke(
                "الخادم: " + statusText +
                " — " + ((int)elapsed.TotalMinutes).ToString("00") + ":" + elapsed.Seconds.ToString("00") +
                (string.IsNullOrWhiteSpace(status.Message) ? "" : " — " + status.Message));

            // Only completed and failed end the loop. Queued, running and unknown statuses keep
            // polling with no overall time limit, leaving cancellation or an exception as the
            // other exits.
            if (string.Equals(status.Status, "completed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(status.Status, "failed", StringComparison.OrdinalIgnoreCase))
            {
                return status;
            }

            // انتظار ثانيتين مع متابعة قابلة للإلغاء.
            for (var i = 0; i < 20; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                System.Threading.Thread.Sleep(100);
            }
        }
    }

    public static string DownloadAndExtract(
        FetVpsSettings settings,
        string jobId,
        string inputFetFile,
        CancellationToken cancellationToken)
    {
        settings ??= LoadSettings();
        AppPaths.EnsureWorkDirectories();

        // The input's file name without its extension names the output. For "school.fet", results
        // go to "school-vps", and the XML files are expected as "school_groups.xml" and similar.
        var baseName = Path.GetFileNameWithoutExtension(inputFetFile ?? "current");
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "current";

        var zipPath = Path.Combine(AppPaths.WorkDirectory, "vps-result-" + ToFileNamePart(jobId) + ".zip");
        var targetDir = Path.Combine(AppPaths.WorkTimetables, baseName + "-vps");
        // Earlier output for the same input is removed first so that old results cannot mix in,
        // and ExtractToDirectory without overwrite does not meet existing files.
        if (Directory.Exists(targetDir))
            Directory.Delete(targetDir, true);
        Directory.CreateDirectory(targetDir);

        var request = (HttpWebRequest)WebRequest.Create(
            settings.NormalizedBaseUrl() + "/api/jobs/" + Uri.EscapeDataString(jobId) + "/result");
        request.Method = "GET";
        request.Headers.Add("X-Api-Key", settings.ApiKey ?? "");
        request.Timeout = 600000;
        request.ReadWriteTimeout = 600000;
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            // A non-success HTTP status surfaces as a WebException from GetResponse and is
            // rethrown carrying the server's message text.
            using (var resp = (HttpWebResponse)request.GetResponse())
            using (var src = resp.GetResponseStream())
            using (var dst = File.Create(zipPath))
            {
                if (src == null)
                    throw new InvalidOperationException("الخادم لم يُرجع ملف النتيجة.");
                CopyTo(src, dst, cancellationToken);
            }
        }
        catch (WebException wex)
        {
            throw new InvalidOperationException(ReadWebExceptionMessage(wex), wex);
        }

        // Extraction starts only after the download streams are closed. The ZIP is then deleted on
        // a best-effort basis, and a failed delete is ignored.
        System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, targetDir);
        try { File.Delete(zipPath); } catch { }

        // قبول نتائج تُستخرج داخل مجلد فرعي (مثلاً current-vps/current/...)
        if (!HasTimetableXml(targetDir, baseName))
        {
            // When none of the expected XML files sit at the top level, the first subfolder
            // holding them is used; if none is found, the top folder is returned anyway.
            var nested = FindNestedResultDir(targetDir, baseName);
            if (!string.IsNullOrEmpty(nested))
                return nested;
        }

        return targetDir;
    }

    /// <summary>
    /// Replaces every character not allowed in file names with '_' so the job id can be part of the
    /// ZIP name; a null value gives an empty part.
    /// </summary>
    private static string ToFileNamePart(string? value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = (value ?? "").ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
                chars[i] = '_';
        }
        return new string(chars);
    }

    /// <summary>
    /// Any one of the three XML files named after the input marks a folder as holding results.
    /// </summary>
    private static bool HasTimetableXml(string directory, string baseName)
    {
        if (!Directory.Exists(directory)) return false;
        return File.Exists(Path.Combine(directory, baseName + "_subgroups.xml")) ||
               File.Exists(Path.Combine(directory, baseName + "_groups.xml")) ||
               File.Exists(Path.Combine(directory, baseName + "_teachers.xml"));
    }

    /// <summary>
    /// Searches all subfolders and returns the first match in enumeration order; an I/O or access
    /// error ends the search with an empty string.
    /// </summary>
    private static string FindNestedResultDir(string root, string baseName)
    {
        try
        {
            foreach (var dir in Directory.GetDirectories(root, "*", SearchOption.AllDirectories))
            {
                if (HasTimetableXml(dir, baseName))
                    return dir;
            }
        }
        catch
        {
        }
        return string.Empty;
    }

    // ---------------------------------------------------------------- parsing

    private static FetVpsJobStatus? ParseJob(string? json)
    {
        // Returns null for empty or non-JSON text and for an object with neither a "job" object
        // nor a top-level "id", so error replies are not taken for jobs.
        if (string.IsNullOrWhiteSpace(json)) return null;
        // MaxJsonLength is raised to int.MaxValue, lifting the serializer's default size limit.
        var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        object? parsed;
        try
        {
            parsed = serializer.DeserializeObject(json);
        }
        catch
        {
            return null;
        }
        if (parsed is not System.Collections.IDictionary topMap)
            return null;

        // قد تُغلَّف النتيجة داخل "job" — نقرأ الحقول منها مباشرة إن وُجدت.
        System.Collections.IDictionary? map = null;
        if (topMap.Contains("job") && topMap["job"] is System.Collections.IDictionary nested)
            map = nested;
        else if (topMap.Contains("id"))
            map = topMap;
        if (map == null) return null;

        // Missing or null fields become empty strings through Convert.ToString. ResultReady is set
        // only by a JSON boolean true, so the string "true" or the number 1 reads as false.
        return new FetVpsJobStatus
        {
            Id = Convert.ToString(map.Contains("id") ? map["id"] : ""),
            Status = Convert.ToString(map.Contains("status") ? map["status"] : ""),
            Message = Convert.ToString(map.Contains("message") ? map["message"] : ""),
            ResultReady = map.Contains("result_ready") && map["result_ready"] is bool rr && rr,
        };
    }

    /// <summary>
    /// Picks a readable message from a server reply in this order: the first "errors" entry holding
    /// a non-empty array (its first element) or a non-blank string, then a non-blank "message".
    /// Otherwise it uses the raw reply cut to 240 characters plus an ellipsis. Non-JSON text falls
    /// through to the raw reply, so any non-blank input yields a non-null result.
    /// </summary>
    private static string? TryReadMessage(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            if (serializer.DeserializeObject(json) is System.Collections.IDictionary map)
            {
                // صيغة أخطاء التحقق: { "errors": { "fet_file": ["…بالعربية…"] } }
                if (map.Contains("errors") && map["errors"] is System.Collections.IDictionary errors)
                {
                    foreach (System.Collections.DictionaryEntry entry in errors)
                    {
                        if (entry.Value is object[] arr && arr.Length > 0)
                            return Convert.ToString(arr[0]);
                        if (entry.Value is string es && !string.IsNullOrWhiteSpace(es))
                            return es;
                    }
                }
                if (map.Contains("message"))
                {
                    var msg = Convert.ToString(map["message"]);
                    if (!string.IsNullOrWhiteSpace(msg))
                        return msg;
                }
            }
        }
        catch
        {
        }
        // fallback — أول 240 حرفاً من الاستجابة الخام.
        var trimmed = json!.Trim();
        if (trimmed.Length > 240) trimmed = trimmed.Substring(0, 240) + "…";
        return trimmed;
    }

    // ---------------------------------------------------------------- io

    private static string ReadResponseBody(HttpWebRequest request, CancellationToken cancellationToken)
    {
        // The token is checked once before the blocking request; the request and the read
        // themselves do not observe it.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using var resp = (HttpWebResponse)request.GetResponse();
            using var stream = resp.GetResponseStream();
            using var reader = new StreamReader(stream ?? Stream.Null, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (WebException wex)
        {
            // 422/401 — نحاول قراءة نص الاستجابة لرسالة JSON من الخادم.
            string body = "";
            // For an HTTP error with a body, the body is returned as if it were a success, leaving
            // the caller to parse it. Only an error without a body throws, wrapping the original
            // WebException.
            if (wex.Response != null)
            {
                using var stream = wex.Response.GetResponseStream();
                using var reader = new StreamReader(stream ?? Stream.Null, System.Text.Encoding.UTF8);
                body = reader.ReadToEnd();
            }
            if (!string.IsNullOrWhiteSpace(body))
                return body; // خلّ المستدعي يعرض رسالة الخادم الفعلية.
            throw new InvalidOperationException(wex.Message, wex);
        }
    }

    /// <summary>
    /// Prefers the message extracted from the error body and falls back to the exception's own text
    /// when there is no response or reading it fails.
    /// </summary>
    private static string ReadWebExceptionMessage(WebException wex)
    {
        try
        {
            if (wex.Response != null)
            {
                using var stream = wex.Response.GetResponseStream();
                using var reader = new StreamReader(stream ?? Stream.Null, System.Text.Encoding.UTF8);
                var body = reader.ReadToEnd();
                var msg = TryReadMessage(body);
                if (!string.IsNullOrWhiteSpace(msg)) return msg!;
            }
        }
        catch
        {
        }
        return wex.Message;
    }

    /// <summary>
    /// Writes one text part: boundary line, Content-Disposition header, blank line, then the raw
    /// value and CRLF, with no escaping of name or value.
    /// </summary>
    private static void WriteMultipartField(Stream form, string boundary, string name, string value)
    {
        var section = "--" + boundary + "\r\n" +
                      "Content-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" +
                      value + "\r\n";
        var bytes = System.Text.Encoding.UTF8.GetBytes(section);
        form.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Writes the file part's headers as UTF-8 with the file name inserted as given, then the raw
    /// bytes, then a CRLF that ends the part before the next boundary line.
    /// </summary>
    private static void WriteMultipartFile(
        Stream form,
        string boundary,
        string name,
        string fileName,
        string contentType,
        byte[] content)
    {
        var header = "--" + boundary + "\r\n" +
                     "Content-Disposition: form-data; name=\"" + name + "\"; filename=\"" + (fileName ?? "file.fet") + "\"\r\n" +
                     "Content-Type: " + (contentType ?? "application/octet-stream") + "\r\n\r\n";
        var headerBytes = System.Text.Encoding.UTF8.GetBytes(header);
        form.Write(headerBytes, 0, headerBytes.Length);
        form.Write(content, 0, content.Length);

        var trailer = System.Text.Encoding.UTF8.GetBytes("\r\n");
        form.Write(trailer, 0, trailer.Length);
    }

    /// <summary>
    /// Copies in 80 KB chunks and checks the token after each read, so cancellation stops a
    /// download between chunks but not during a blocked read.
    /// </summary>
    private static void CopyTo(Stream source, Stream destination, CancellationToken cancellationToken)
    {
        var buffer = new byte[81920];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            destination.Write(buffer, 0, read);
        }
    }

    /// <summary>
    /// Turns the four known server statuses into Arabic labels for progress text; any other value
    /// is shown as received, and null becomes empty.
    /// </summary>
    private static string StatusLabel(string status)
    {
        if (string.Equals(status, "queued", StringComparison.OrdinalIgnoreCase))
            return "في الانتظار";
        if (string.Equals(status, "running", StringComparison.OrdinalIgnoreCase))
            return "جاري التوليد";
        if (string.Equals(status, "completed", StringComparison.OrdinalIgnoreCase))
            return "اكتمل";
        if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase))
            return "فشل";
        return status ?? "";
    }

    // ---------------------------------------------------------------- results

    private static FetVpsRunResult Fail(string message) => new()
    {
        Success = false,
        Message = message ?? "فشلت العملية.",
    };

    /// <summary>
    /// Sets Cancelled as well as Success = false so a caller can tell a user stop from a failure.
    /// </summary>
    private static FetVpsRunResult Cancelled() => new()
    {
        Success = false,
        Cancelled = true,
        Message = "تم إيقاف التوليد بواسطة المستخدم.",
    };

    // ---------------------------------------------------------------- obfuscation

    private static string Obfuscate(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var chars = s.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            chars[i] = (char)(chars[i] ^ XorKey);
        return new string(chars);
    }

    private static string Deobfuscate(string s) => Obfuscate(s);

    /// <summary>
    /// Writes each character code as uppercase hex with at least two digits, so "A" (65) becomes
    /// "41".
    /// </summary>
    private static string ToHex(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length * 2);
        foreach (var ch in s)
            sb.Append(((int)ch).ToString("X2"));
        return sb.ToString();
    }

    private static string FromHex(string h)
    {
        // Empty or odd-length input returns an empty string, and a pair that is not valid hex is
        // skipped without error.
        if (string.IsNullOrEmpty(h) || h.Length % 2 != 0) return "";
        var sb = new System.Text.StringBuilder(h.Length / 2);
        for (var i = 0; i + 1 < h.Length; i += 2)
        {
            if (int.TryParse(h.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null, out var v))
                sb.Append((char)v);
        }
        return sb.ToString();
    }
}

/// <summary>
/// Holds one progress reading as elapsed seconds and a percentage, with no behaviour or validation
/// of its own.
/// </summary>
public sealed class GenerationProgressSample
{
    public double Seconds { get; set; }
    public double Percent { get; set; }
}

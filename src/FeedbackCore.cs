using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FmLlm;

// The feedback send without the game: the log that goes with it, the secret scrub, the multipart
// body, the POST and how its answer is told. No Unity or game types, so it runs on a pool thread.
internal static class FeedbackCore
{
    // Log parts are read from their ends, so a huge log costs no more than this.
    const int BepInExTailBytes = 1024 * 1024;
    const int BepInExMaxLines = 1500;
    const int ServiceFiles = 3;
    const int ServiceTailBytes = 256 * 1024;
    const int SkinsListed = 20;

    // What the game thread gathers for the log; BuildLog reads the files named here.
    public sealed class LogInputs
    {
        public List<string> Header { get; } = new();
        public List<string> Chat { get; set; } = new();
        public string BepInExLog { get; set; } = "";
        public string ServiceLogsDir { get; set; } = "";
        public string SkinsDir { get; set; } = "";
        public string StylesBundle { get; set; } = "";
        // The account and profile-folder names, scrubbed from the whole log.
        public List<string> UserNames { get; } = new();
    }

    public sealed class FilePart
    {
        public string Name = "";
        public string FileName = "";
        public string ContentType = "application/octet-stream";
        public byte[] Data = [];
    }

    // Kind: "ok", "http" (the server said no), "answer" (2xx without a number), "timeout",
    // "network", or "prep" set by the caller when the body could not be built.
    public sealed class Result
    {
        public string Kind = "";
        public string Error = "";
        public int Status;
        public string Id = "";
        public bool Ok => Kind == "ok";
    }

    // Drop: a newer send has taken over. Full: the panel that sent it is still the open one.
    // Earlier: the panel was closed and opened again since.
    public enum Reply { Drop, Full, Earlier }

    public static Reply ReplyFor(int seq, int latestSeq, int session, int currentSession)
    {
        if (seq != latestSeq) return Reply.Drop;
        return session == currentSession ? Reply.Full : Reply.Earlier;
    }

    // The box is emptied only while it still holds what went (the sent text was trimmed); new
    // words typed since stay.
    public static bool ClearAfterSuccess(Reply reply, string now, string sentText)
        => reply != Reply.Drop && (now ?? "").Trim() == (sentText ?? "");

    public static string FailText(Result r, Func<string, string, string> t)
    {
        string err = string.IsNullOrEmpty(r?.Error) ? "" : r.Error;
        string kept = t("你写的内容还在，可以稍后再发。", " What you wrote is still here; you can send it later.");
        switch (r?.Kind)
        {
            case "prep":
                return t("没能整理好要发送的内容：" + err, "Couldn't put the feedback together: " + err) + kept;
            case "timeout":
                return t("发送超时：60 秒内没有回应。", "Timed out: no answer within 60 seconds.") + kept;
            case "answer":
                return t($"服务器收下了，但回答看不懂（HTTP {r.Status}）。", $"The server took it but its answer couldn't be read (HTTP {r.Status}).");
            case "http" when r.Status == 413:
                return t("太大了，服务器不收：去掉截图或日志再试。", "Too large for the server: try again without the screenshot or the log.") + kept;
            case "http" when r.Status == 429:
                return t("发得太频繁了，请过一会儿再试。", "Too many sends: please try again in a while.") + kept;
            case "http":
                return t($"服务器没收下（HTTP {r.Status}）", $"The server refused it (HTTP {r.Status})")
                    + (err.Length > 0 ? t("：" + err + "。", ": " + err + ".") : t("。", ".")) + kept;
            default:
                return t("连不上反馈服务器：" + err + "。", "Couldn't reach the feedback server: " + err + ".") + kept;
        }
    }

    // ---------------- secrets ----------------

    const RegexOptions Opt = RegexOptions.CultureInvariant | RegexOptions.Compiled;

    // Keys with a known lead (OpenAI/DeepSeek/OpenRouter/Claude sk-, Google AIza, Groq gsk_,
    // xAI xai-, Hugging Face hf_, GitHub ghp_/github_pat_, Replicate r8_, Perplexity pplx-,
    // NVIDIA nvapi-): the lead stays so the log still says which kind it was.
    static readonly Regex Prefixed = new(
        @"(?<![A-Za-z0-9])(sk-|AIza|gsk_|xai-|hf_|gh[pousr]_|github_pat_|glpat-|r8_|pplx-|nvapi-)[A-Za-z0-9_\-]{16,}", Opt);
    // A token after Bearer, and the value of a key-, token-, secret- or password-named setting.
    static readonly Regex Bearer = new(@"(?i)(?<![A-Za-z0-9])(bearer\s+)[A-Za-z0-9._~+/=\-]{8,}", Opt);
    static readonly Regex Named = new(
        @"(?i)((?:api[_-]?key|x-api-key|access[_-]?token|auth[_-]?token|secret|password|passwd)[""']?\s*[:=]\s*[""']?)([^\s""'&,;<>]{6,})", Opt);
    // A JSON web token.
    static readonly Regex Jwt = new(@"(?<![A-Za-z0-9_\-])eyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}", Opt);
    // An unmarked key: 32 or more letters and digits in one run, with upper case, lower case and
    // digits all in it. Hex ids (one case) and dashed model names never match.
    static readonly Regex Loose = new(@"(?<![A-Za-z0-9])(?=[A-Za-z0-9]*[A-Z])(?=[A-Za-z0-9]*[a-z])(?=[A-Za-z0-9]*[0-9])[A-Za-z0-9]{32,}(?![A-Za-z0-9])", Opt);

    // Masks key-like runs. Text with none comes back as the same string, which callers use as a
    // "looks like a key" test; a masked text passes through again unchanged.
    public static string RedactSecrets(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string s = Jwt.Replace(text, "***");
        s = Prefixed.Replace(s, m => m.Groups[1].Value + "***");
        s = Bearer.Replace(s, m => m.Groups[1].Value + "***");
        s = Named.Replace(s, m => m.Groups[1].Value + "***");
        s = Loose.Replace(s, "***");
        return s == text ? text : s;
    }

    // Each user name of 3 or more characters, standing alone (not inside a longer word), becomes
    // <user>, in any case. Shorter names would blank ordinary words.
    public static string RedactUserNames(string text, IEnumerable<string> names)
    {
        if (string.IsNullOrEmpty(text) || names == null) return text;
        foreach (var n in names.Where(n => !string.IsNullOrWhiteSpace(n) && n.Trim().Length >= 3)
                               .Select(n => n.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderByDescending(n => n.Length))
            text = Regex.Replace(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(n) + @"(?![\p{L}\p{N}])", "<user>",
                                 RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return text;
    }

    // ---------------- the log ----------------

    // Header, the chat column's last lines, the skins and the styles bundle, this plugin's lines of
    // the BepInEx log with other plugins' error lines, then the chat service's newest logs (the
    // prompts and the replies). Secrets and user names are taken out of the whole text. A part
    // that can't be read says so in its place.
    public static string BuildLog(LogInputs inp)
    {
        inp ??= new LogInputs();
        var sb = new StringBuilder();
        void Part(string title) => sb.Append(sb.Length > 0 ? "\n" : "").Append("===== ").Append(title).Append(" =====\n");
        void Guard(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { sb.Append("(").Append(what).Append(" failed: ").Append(e.GetType().Name).Append(": ").Append(e.Message).Append(")\n"); }
        }

        Part("header");
        foreach (var h in inp.Header) sb.Append(h).Append('\n');
        Part($"chat column, last {inp.Chat?.Count ?? 0} lines");
        foreach (var c in inp.Chat ?? new List<string>()) sb.Append(c).Append('\n');
        Part("skins");
        Guard("skins", () => sb.Append(Skins(inp.SkinsDir)).Append('\n'));
        Part("styles bundle");
        Guard("styles bundle", () => sb.Append(FileFact(inp.StylesBundle)).Append('\n'));
        Part("BepInEx log: this plugin's lines and other plugins' errors");
        Guard("BepInEx log", () => sb.Append(BepInExPart(inp.BepInExLog)));
        Part("chat service logs");
        Guard("chat service logs", () => sb.Append(ServicePart(inp.ServiceLogsDir)));
        string Clean(string t) => RedactUserNames(RedactSecrets(t), inp.UserNames);
        // A chat line is logged with its code points too: they are masked as the text they spell.
        return Clean(CodePoints.Replace(sb.ToString(), m =>
        {
            string spelt = string.Concat(m.Value.Trim('[', ']').Split(' ').Select(c => (char)Convert.ToInt32(c[2..], 16)));
            string clean = Clean(spelt);
            return clean == spelt ? m.Value : "[" + string.Join(" ", clean.Select(c => $"U+{(int)c:X4}")) + "]";
        }));
    }

    static readonly Regex CodePoints = new(@"\[U\+[0-9A-F]{4}(?: U\+[0-9A-F]{4})*\]", Opt);

    static string Skins(string dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "none (" + (dir ?? "") + " not found)";
        var names = Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        return $"{names.Count} in {dir}" + (names.Count > 0 ? ": " + string.Join(", ", names.Take(SkinsListed)) + (names.Count > SkinsListed ? ", …" : "") : "");
    }

    static string FileFact(string path)
    {
        if (string.IsNullOrEmpty(path)) return "(no path)";
        var fi = new FileInfo(path);
        return fi.Exists
            ? $"{path}: {fi.Length} bytes, written {fi.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} UTC"
            : path + ": not found";
    }

    // BepInEx writes "[Level  :   Source] text"; lines without that lead (stack traces) belong to
    // the line above and go with it.
    static readonly Regex LogLead = new(@"^\[(\w+)\s*:\s*([^\]]*)\]", Opt);

    static string BepInExPart(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "(" + (path ?? "") + " not found)\n";
        string text = Tail(path, BepInExTailBytes, out bool cut);
        var kept = new List<string>();
        bool keep = false;
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            var m = LogLead.Match(line);
            if (m.Success)
            {
                string level = m.Groups[1].Value, source = m.Groups[2].Value.Trim();
                keep = source == "FM LLM" || level.Equals("Error", StringComparison.OrdinalIgnoreCase) || level.Equals("Fatal", StringComparison.OrdinalIgnoreCase);
            }
            if (keep && line.Length > 0) kept.Add(line);
        }
        var sb = new StringBuilder();
        if (cut || kept.Count > BepInExMaxLines) sb.Append("(earlier lines left out)\n");
        foreach (var l in kept.Skip(Math.Max(0, kept.Count - BepInExMaxLines))) sb.Append(l).Append('\n');
        return sb.ToString();
    }

    static string ServicePart(string dir)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return "(" + (dir ?? "") + " not found)\n";
        var files = new DirectoryInfo(dir).GetFiles().OrderByDescending(f => f.LastWriteTimeUtc).Take(ServiceFiles).ToList();
        if (files.Count == 0) return "(no files in " + dir + ")\n";
        var sb = new StringBuilder();
        foreach (var f in files)
        {
            sb.Append("--- ").Append(f.Name).Append(" (").Append(f.Length).Append(" bytes, written ")
              .Append(f.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(" UTC) ---\n");
            try
            {
                string t = Tail(f.FullName, ServiceTailBytes, out bool cut);
                if (cut) sb.Append("(earlier lines left out)\n");
                sb.Append(t);
                if (t.Length > 0 && t[^1] != '\n') sb.Append('\n');
            }
            catch (Exception e) { sb.Append("(unreadable: ").Append(e.Message).Append(")\n"); }
        }
        return sb.ToString();
    }

    // The last `bytes` of a file that may still be open for writing, starting at a whole line.
    static string Tail(string path, int bytes, out bool cut)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long start = Math.Max(0, fs.Length - bytes);
        cut = start > 0;
        fs.Seek(start, SeekOrigin.Begin);
        var buf = new byte[fs.Length - start];
        int got = 0, n;
        while (got < buf.Length && (n = fs.Read(buf, got, buf.Length - got)) > 0) got += n;
        string s = Encoding.UTF8.GetString(buf, 0, got);
        if (cut) { int nl = s.IndexOf('\n'); s = nl >= 0 ? s.Substring(nl + 1) : ""; }
        return s;
    }

    // ---------------- the body and the post ----------------

    public static string NewBoundary() => "----fmllm" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    // multipart/form-data: each field as a part of its own, then each file with its name and type.
    public static byte[] BuildMultipart(string boundary, IEnumerable<KeyValuePair<string, string>> fields, IEnumerable<FilePart> files)
    {
        var ms = new MemoryStream();
        void W(string s) { var b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }
        // Quotes and line breaks can't stand inside a quoted header value.
        static string Q(string s) => (s ?? "").Replace("\"", "%22").Replace("\r", "").Replace("\n", "");
        foreach (var f in fields ?? [])
        {
            W($"--{boundary}\r\nContent-Disposition: form-data; name=\"{Q(f.Key)}\"\r\n\r\n");
            W(f.Value ?? "");
            W("\r\n");
        }
        foreach (var p in files ?? [])
        {
            W($"--{boundary}\r\nContent-Disposition: form-data; name=\"{Q(p.Name)}\"; filename=\"{Q(p.FileName)}\"\r\n");
            W($"Content-Type: {Q(string.IsNullOrEmpty(p.ContentType) ? "application/octet-stream" : p.ContentType)}\r\n\r\n");
            var d = p.Data ?? [];
            ms.Write(d, 0, d.Length);
            W("\r\n");
        }
        W($"--{boundary}--\r\n");
        return ms.ToArray();
    }

    // POSTs the body and reads the answer {"id": <number>} (a string or a number). Never throws:
    // every failure comes back as a Result.
    public static async Task<Result> Post(string url, string userAgent, byte[] body, string boundary, TimeSpan timeout)
    {
        var r = new Result();
        try
        {
            using var http = new HttpClient { Timeout = timeout };
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.TryAddWithoutValidation("User-Agent", userAgent ?? "");
            req.Content = new ByteArrayContent(body ?? []);
            req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
            using var resp = await http.SendAsync(req);
            r.Status = (int)resp.StatusCode;
            string text = await resp.Content.ReadAsStringAsync();
            JsonObject o = null;
            try { o = JsonNode.Parse(text) as JsonObject; } catch { }
            if (!resp.IsSuccessStatusCode)
            {
                r.Kind = "http";
                r.Error = Cut(Str(o?["error"]) ?? (o == null ? text : ""), 200);
                return r;
            }
            r.Id = Str(o?["id"]) ?? "";
            r.Kind = r.Id.Length > 0 ? "ok" : "answer";
            if (r.Id.Length == 0) r.Error = Cut(text, 200);
        }
        catch (TaskCanceledException) { r.Kind = "timeout"; r.Error = "no answer in " + timeout.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s"; }
        catch (HttpRequestException e) { r.Kind = "network"; r.Error = Cut(e.InnerException?.Message ?? e.Message, 200); }
        catch (Exception e) { r.Kind = "network"; r.Error = Cut(e.GetType().Name + ": " + e.Message, 200); }
        return r;
    }

    // A JSON string or integer as text; anything else is null.
    static string Str(JsonNode n)
    {
        if (n is not JsonValue v) return null;
        if (v.TryGetValue(out string s)) return s.Trim();
        if (v.TryGetValue(out long l)) return l.ToString(CultureInfo.InvariantCulture);
        return null;
    }

    static string Cut(string s, int n)
    {
        s = RedactSecrets((s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim());
        return s.Length <= n ? s : s.Substring(0, n) + "…";
    }
}

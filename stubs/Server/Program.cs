// Stands in for the plugin's update site ([Update] Url): the update manifest, the heartbeat, the
// usage metrics and the feedback inbox, on 127.0.0.1. Usage: Server <port> <folder for what it receives>
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

int port = int.Parse(args[0]);
string dir = Path.GetFullPath(args.Length > 1 ? args[1] : "received");
Directory.CreateDirectory(dir);
// The server's own key, made fresh at each start. The plugin checks the manifest against its
// release key, so this signature is refused, as any manifest not signed by the release is.
using var key = RSA.Create(3072);
var gate = new object();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"update/metrics/feedback stand-in on http://127.0.0.1:{port}/, storing in {dir}");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

void Handle(HttpListenerContext ctx)
{
    var req = ctx.Request;
    string path = req.Url!.AbsolutePath, ua = req.UserAgent ?? "";
    int status = 200;
    try
    {
        switch (req.HttpMethod + " " + path)
        {
            case "POST /feedback": (status, var answer) = Feedback(req, ua); Reply(ctx, status, answer); break;
            case "GET /ping":
                Append("pings.log", $"{Now()}\t{ua}");
                Reply(ctx, status, "ok", "text/plain");
                break;
            case "POST /metrics":
            {
                string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                try { JsonNode.Parse(body); }
                catch { Reply(ctx, status = 400, Err("the body is not JSON")); break; }
                lock (gate)
                {
                    var mdir = Directory.CreateDirectory(Path.Combine(dir, "metrics")).FullName;
                    int n = Directory.GetFiles(mdir, "*.json").Length + 1;
                    File.WriteAllText(Path.Combine(mdir, $"{n}.json"), body);
                    Append("metrics.log", $"{Now()}\t{ua}\t{n}.json\t{body.Length} chars");
                }
                Reply(ctx, status = 204, "");
                break;
            }
            case "GET /latest.json":
            {
                Append("latest.log", $"{Now()}\t{ua}\t{req.Url.Query}");
                string payload = new JsonObject
                {
                    ["version"] = "0.31.0", ["notes"] = "测试版本（替身服务器）", ["notes_en"] = "test version (stand-in server)", ["important"] = false,
                }.ToJsonString();
                var sig = key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                Reply(ctx, status, new JsonObject { ["payload"] = payload, ["sig"] = Convert.ToBase64String(sig) }.ToJsonString());
                break;
            }
            case "GET /received": Reply(ctx, status, Received()); break;
            default: Reply(ctx, status = 404, Err("no such address: " + req.HttpMethod + " " + path)); break;
        }
    }
    catch (Exception e)
    {
        status = 500;
        try { Reply(ctx, status, Err(e.GetType().Name + ": " + e.Message)); } catch { }
    }
    Console.WriteLine($"{req.HttpMethod} {req.Url!.PathAndQuery} -> {status} ({ua})");
}

// A multipart/form-data post: every part stored, fields into post.json and files beside it.
// The answer carries the post's number, {"ok":true,"id":"<n>"}.
(int, string) Feedback(HttpListenerRequest req, string ua)
{
    var m = Regex.Match(req.ContentType ?? "", @"^multipart/form-data;.*boundary=""?([^"";]+)""?", RegexOptions.IgnoreCase);
    if (!m.Success) return (400, Err("expected multipart/form-data with a boundary"));
    var ms = new MemoryStream();
    req.InputStream.CopyTo(ms);
    List<Part> parts;
    try { parts = Multipart(ms.ToArray(), m.Groups[1].Value); }
    catch (FormatException e) { return (400, Err("bad multipart body: " + e.Message)); }
    var fields = new JsonObject();
    foreach (var p in parts.Where(p => p.FileName == null)) fields[p.Name] = Encoding.UTF8.GetString(p.Data);
    if (string.IsNullOrWhiteSpace((string?)fields["text"])) return (400, Err("no text"));
    lock (gate)
    {
        var fdir = Directory.CreateDirectory(Path.Combine(dir, "feedback")).FullName;
        int id = Directory.GetDirectories(fdir).Select(d => int.TryParse(Path.GetFileName(d), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
        var pdir = Directory.CreateDirectory(Path.Combine(fdir, id.ToString())).FullName;
        var files = new JsonArray();
        foreach (var p in parts.Where(p => p.FileName != null))
        {
            string stored = Regex.Replace(p.Name + "-" + Path.GetFileName(p.FileName), @"[^A-Za-z0-9._-]", "_");
            File.WriteAllBytes(Path.Combine(pdir, stored), p.Data);
            files.Add(new JsonObject { ["name"] = p.Name, ["filename"] = p.FileName, ["contentType"] = p.ContentType, ["bytes"] = p.Data.Length, ["stored"] = stored });
        }
        var post = new JsonObject { ["id"] = id, ["time"] = Now(), ["userAgent"] = ua, ["fields"] = fields, ["files"] = files };
        File.WriteAllText(Path.Combine(pdir, "post.json"), post.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return (200, new JsonObject { ["ok"] = true, ["id"] = id.ToString() }.ToJsonString());
    }
}

// Splits the body at "--boundary" lines; each part is its headers, an empty line and its bytes.
static List<Part> Multipart(byte[] body, string boundary)
{
    byte[] delim = Encoding.ASCII.GetBytes("--" + boundary), next = Encoding.ASCII.GetBytes("\r\n--" + boundary), blank = "\r\n\r\n"u8.ToArray();
    var parts = new List<Part>();
    int pos = body.AsSpan().IndexOf(delim);
    if (pos < 0) throw new FormatException("no boundary");
    while (true)
    {
        pos += delim.Length;
        if (body.AsSpan(pos).StartsWith("--"u8)) return parts;
        if (!body.AsSpan(pos).StartsWith("\r\n"u8)) throw new FormatException("no line break after a boundary");
        pos += 2;
        int headEnd = At(body, blank, pos);
        if (headEnd < 0) throw new FormatException("a part without a blank line after its headers");
        string name = null, fileName = null, type = "text/plain";
        foreach (var h in Encoding.UTF8.GetString(body, pos, headEnd - pos).Split("\r\n"))
        {
            int colon = h.IndexOf(':');
            if (colon < 0) continue;
            string hn = h[..colon].Trim(), hv = h[(colon + 1)..].Trim();
            if (hn.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) type = hv;
            if (!hn.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase)) continue;
            foreach (Match a in Regex.Matches(hv, @";\s*(\w+)=""([^""]*)"""))
                if (a.Groups[1].Value == "name") name = a.Groups[2].Value;
                else if (a.Groups[1].Value == "filename") fileName = a.Groups[2].Value;
        }
        if (name == null) throw new FormatException("a part without a name");
        int end = At(body, next, headEnd + 4);
        if (end < 0) throw new FormatException("a part that is never closed");
        parts.Add(new Part(name, fileName, type, body[(headEnd + 4)..end]));
        pos = end + 2;
    }
}

static int At(byte[] hay, byte[] needle, int from)
{
    int i = hay.AsSpan(from).IndexOf(needle);
    return i < 0 ? -1 : from + i;
}

// Everything recorded so far, read back from the folder.
string Received()
{
    lock (gate)
    {
        string[] Lines(string f) => File.Exists(Path.Combine(dir, f)) ? File.ReadAllLines(Path.Combine(dir, f)) : [];
        var fb = new JsonArray();
        var fdir = Path.Combine(dir, "feedback");
        if (Directory.Exists(fdir))
            foreach (var d in Directory.GetDirectories(fdir).OrderBy(d => int.TryParse(Path.GetFileName(d), out var n) ? n : 0))
                if (File.Exists(Path.Combine(d, "post.json"))) fb.Add(JsonNode.Parse(File.ReadAllText(Path.Combine(d, "post.json"))));
        return new JsonObject
        {
            ["feedback"] = fb,
            ["pings"] = new JsonArray(Lines("pings.log").Select(l => (JsonNode)l).ToArray()),
            ["metrics"] = new JsonArray(Lines("metrics.log").Select(l => (JsonNode)l).ToArray()),
            ["latest"] = new JsonArray(Lines("latest.log").Select(l => (JsonNode)l).ToArray()),
        }.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }
}

void Append(string file, string line) { lock (gate) File.AppendAllText(Path.Combine(dir, file), line + "\n"); }

static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

static string Err(string msg) => new JsonObject { ["ok"] = false, ["error"] = msg }.ToJsonString();

static void Reply(HttpListenerContext ctx, int status, string body, string type = "application/json; charset=utf-8")
{
    var b = Encoding.UTF8.GetBytes(body);
    ctx.Response.StatusCode = status;
    if (b.Length > 0) ctx.Response.ContentType = type;
    ctx.Response.ContentLength64 = b.Length;
    ctx.Response.OutputStream.Write(b);
    ctx.Response.Close();
}

record Part(string Name, string FileName, string ContentType, byte[] Data);

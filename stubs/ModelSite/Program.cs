// Stands in for a third-party model site, the kind the settings tab's "third-party site" form points
// at, on 127.0.0.1: an OpenAI-compatible chat completions API (POST /v1/chat/completions), the
// Claude format (POST /v1/messages) and OpenAI Responses (POST /v1/responses). Each checks the key
// the site was given at start, in its style's header, and answers in its style's shape, errors
// included; the answer's text is built from the request (no model behind it).
// Usage: ModelSite <port> <file holding the site's key>
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

int port = int.Parse(args[0]);
string key = File.ReadAllText(args[1]).Trim();
long served = 0;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"model site stand-in on http://127.0.0.1:{port}/v1 (key from {Path.GetFullPath(args[1])})");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

void Handle(HttpListenerContext ctx)
{
    var req = ctx.Request;
    string path = req.Url!.AbsolutePath.TrimEnd('/');
    string style = path switch
    {
        "/v1/chat/completions" => "openai",
        "/v1/messages" => "anthropic",
        "/v1/responses" => "responses",
        _ => "",
    };
    (int status, JsonObject body) r;
    try
    {
        r = style == "" ? (404, Error("openai", "invalid_request_error", $"Invalid URL ({req.HttpMethod} {path})"))
            : req.HttpMethod != "POST" ? (405, Error(style, "invalid_request_error", $"Method {req.HttpMethod} not allowed on {path}"))
            : Answer(style, req);
    }
    catch (Exception e) { r = (500, Error(style == "" ? "openai" : style, style == "anthropic" ? "api_error" : "server_error", e.GetType().Name)); }
    var bytes = Encoding.UTF8.GetBytes(r.body.ToJsonString());
    ctx.Response.StatusCode = r.status;
    ctx.Response.ContentType = "application/json";
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
    Console.WriteLine($"{req.HttpMethod} {path} -> {r.status}");
}

// The request checked as the site does (key, version header, body), then answered.
(int, JsonObject) Answer(string style, HttpListenerRequest req)
{
    if (style == "anthropic")
    {
        var given = req.Headers["x-api-key"];
        if (string.IsNullOrEmpty(given)) return (401, Error(style, "authentication_error", "x-api-key header is required"));
        if (given != key) return (401, Error(style, "authentication_error", "invalid x-api-key"));
        if (string.IsNullOrEmpty(req.Headers["anthropic-version"])) return (400, Error(style, "invalid_request_error", "anthropic-version: header is required"));
    }
    else
    {
        var auth = req.Headers["Authorization"] ?? "";
        if (!auth.StartsWith("Bearer ", StringComparison.Ordinal))
            return (401, Error(style, "invalid_request_error", "You didn't provide an API key. You need to provide your API key in an Authorization header using Bearer auth (i.e. Authorization: Bearer YOUR_KEY).", null));
        if (auth[7..].Trim() != key) return (401, Error(style, "invalid_request_error", "Incorrect API key provided.", "invalid_api_key"));
    }
    JsonObject body;
    try { body = JsonNode.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd()) as JsonObject ?? throw new FormatException(); }
    catch { return (400, Error(style, "invalid_request_error", "We could not parse the JSON body of your request.")); }
    string model = S(body["model"]);
    if (model.Length == 0)
        return (400, Error(style, "invalid_request_error", style == "anthropic" ? "model: Field required" : "you must provide a model parameter"));

    // The last thing the user said, and how many words the answer may have.
    string said;
    int limit;
    if (style == "responses")
    {
        if (body["input"] is not { } input) return (400, Error(style, "invalid_request_error", "Missing required parameter: 'input'."));
        said = input is JsonArray items ? Text(items.OfType<JsonObject>().LastOrDefault(m => S(m["role"]) is "user" or "")?["content"]) : S(input);
        limit = (int?)body["max_output_tokens"] ?? int.MaxValue;
    }
    else
    {
        if (body["messages"] is not JsonArray { Count: > 0 } messages)
            return (400, Error(style, "invalid_request_error", style == "anthropic" ? "messages: Field required" : "'messages' is a required property"));
        if (style == "anthropic" && body["max_tokens"] == null) return (400, Error(style, "invalid_request_error", "max_tokens: Field required"));
        said = Text(messages.OfType<JsonObject>().LastOrDefault(m => S(m["role"]) == "user")?["content"]);
        limit = (int?)body["max_tokens"] ?? int.MaxValue;
    }
    // Instead of a model's reply, the answer repeats the last user message after "Heard:", and
    // max_tokens or max_output_tokens cut it at that many words, where the real APIs count tokens.
    var words = ("Heard: " + (said.Length > 0 ? said : "nothing")).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    bool cut = words.Length > limit;
    string text = string.Join(' ', words.Take(limit));
    // Usage reports word counts, and the input count covers only that last user message, whereas
    // the real services tokenize the whole prompt, system text and earlier turns included.
    int asked = said.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length, told = Math.Min(words.Length, limit);
    // Ids are a process-wide sequence number padded to six digits, not the random ids the real
    // services return.
    long n = Interlocked.Increment(ref served);
    long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    // Any stream flag in the body is ignored, so the reply is always one JSON object, where the
    // real APIs would answer a streaming request with server-sent events.
    return (200, style switch
    {
        "anthropic" => new JsonObject
        {
            ["id"] = $"msg_{n:D6}", ["type"] = "message", ["role"] = "assistant", ["model"] = model,
            ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
            ["stop_reason"] = cut ? "max_tokens" : "end_turn", ["stop_sequence"] = null,
            ["usage"] = new JsonObject { ["input_tokens"] = asked, ["output_tokens"] = told },
        },
        "responses" => new JsonObject
        {
            ["id"] = $"resp_{n:D6}", ["object"] = "response", ["created_at"] = now, ["model"] = model,
            ["status"] = cut ? "incomplete" : "completed",
            ["output"] = new JsonArray(new JsonObject
            {
                ["type"] = "message", ["id"] = $"msg_{n:D6}", ["status"] = cut ? "incomplete" : "completed", ["role"] = "assistant",
                ["content"] = new JsonArray(new JsonObject { ["type"] = "output_text", ["text"] = text, ["annotations"] = new JsonArray() }),
            }),
            ["usage"] = new JsonObject { ["input_tokens"] = asked, ["output_tokens"] = told, ["total_tokens"] = asked + told },
        },
        _ => new JsonObject
        {
            ["id"] = $"chatcmpl-{n:D6}", ["object"] = "chat.completion", ["created"] = now, ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0, ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
                ["finish_reason"] = cut ? "length" : "stop",
            }),
            ["usage"] = new JsonObject { ["prompt_tokens"] = asked, ["completion_tokens"] = told, ["total_tokens"] = asked + told },
        },
    });
}

// An error in the style's own shape.
static JsonObject Error(string style, string type, string message, string code = "") => style == "anthropic"
    ? new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } }
    : new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = type, ["param"] = null, ["code"] = code == "" ? null : code } };

// A message's content: a string, or parts whose text is joined.
static string Text(JsonNode content) => content is JsonArray parts
    ? string.Join(" ", parts.OfType<JsonObject>().Where(p => S(p["type"]) is "text" or "input_text").Select(p => S(p["text"])))
    : S(content);

static string S(JsonNode n) { try { return n?.GetValue<string>() ?? ""; } catch { return ""; } }

/*
 * Reads the saved chatgpt login file text into an Info record and turns it into one status line.
 * Parse sets Tokens and PlanScope by plain substring checks before any JSON parsing, so they
 * survive malformed JSON. E-mail and last error come from the JSON and stay empty on any parse
 * failure. HeaderLine then picks one of three messages from Exists and SignedIn.
 */
using System.Text.Json.Nodes;

namespace FmLlm;

/// <summary>
/// The chatgpt-provider sign-in state as the chat's status line shows it, read from the saved
/// login file: whether tokens and the plan permission are present, the account e-mail, and the
/// last sign-in error when one was recorded.
/// </summary>
internal static class ChatGptLoginInfo
{
    /// <summary>
    /// Exists stays false here, so HeaderLine gives the no-file line for this value.
    /// </summary>
    public static readonly Info NoFile = new();

    public sealed class Info
    {
        public bool Exists, Tokens, PlanScope;
        public bool SignedIn => Tokens && PlanScope;
        public string Email = "";
        public string LastError = "";
        public long LastErrorAt;
        public int Chars;
    }

    public static Info Parse(string text)
    {
        // Exists is true even for null or empty text, and Chars is 0 then.
        var info = new Info { Exists = true, Chars = text?.Length ?? 0 };
        if (string.IsNullOrEmpty(text)) return info;
        info.Tokens = text.Contains("\"refresh_token\"") || text.Contains("\"access_token\"");
        info.PlanScope = text.Contains("chatgpt.tokens.use.direct");
        try
        {
            if (JsonNode.Parse(text) is JsonObject root)
            {
                info.Email = Str(root["account"]?["email"]);
                if (root["last_error"] is JsonObject le)
                {
                    info.LastError = Clean(Str(le["text"]));
                    // A missing or non-numeric "at" leaves 0 without failing the rest of the
                    // parse.
                    try { info.LastErrorAt = le["at"]?.GetValue<long>() ?? 0; } catch { }
                }
            }
        }
        catch { }
        return info;
    }

    private static string Str(JsonNode n) { try { return n?.GetValue<string>() ?? ""; } catch { return ""; } }

    private static string Clean(string s)
    {
        // Splitting on a null separator array splits on whitespace, so runs of spaces and newlines
        // collapse to one space. Text over 300 characters is cut to 300 plus an ellipsis.
        var c = string.Join(" ", (s ?? "").Split(null as char[], System.StringSplitOptions.RemoveEmptyEntries));
        return c.Length <= 300 ? c : c[..300] + "…";
    }

    public static string HeaderLine(Info i)
    {
        if (!i.Exists) return "chatgpt login: no login file (never signed in on this PC)";
        if (i.SignedIn) return "chatgpt login: signed in (plan permission granted)";
        return $"chatgpt login: NOT signed in (tokens {(i.Tokens ? "yes" : "no")}, plan permission {(i.PlanScope ? "yes" : "no")}, file {i.Chars} chars); " +
               (i.LastError.Length > 0 ? $"last sign-in error: {i.LastError}" : "no sign-in error recorded (the sign-in never finished, or an older sign-in helper)");
    }
}

using System.Text.Json.Nodes;

namespace FmLlm;

/// <summary>Whether the API keys the chosen providers name are usable: each key_env is resolved
/// through the user, system and process scopes, and what is stored there is cleaned and judged.</summary>
static class KeyCheck
{
    // A name that looks like a variable name, not a key. Keys are alphanumeric and never have this
    // upper-snake shape, so checking the shape does not brand an oddly punctuated key a variable name.
    static readonly System.Text.RegularExpressions.Regex NameShape =
        new(@"^[A-Z][A-Z0-9]*(_[A-Z0-9]+)+$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // Invisible things a copy-paste can leave behind. None of them can be typed at cmd.
    static readonly char[] ZeroWidth = { '\u200b', '\u200c', '\u200d', '\u2060', '\ufeff' };
    /// <summary>
    /// Each pair is opening then closing character. Clean strips only a matched pair at both ends,
    /// while Flags reports a quote found at either end alone.
    /// </summary>
    static readonly (char a, char b)[] Quotes =
        { ('"', '"'), ('\'', '\''), ('“', '”'), ('‘', '’'), ('「', '」'), ('`', '`') };

    /// <summary>Clean what `set` probably stored: fold full-width forms, drop invisible characters,
    /// and strip wrapping quotes and a Bearer prefix until nothing changes.</summary>
    public static string Clean(string value)
    {
        // Null and empty both give "", so Judge reads either as NotSet.
        if (string.IsNullOrEmpty(value)) return "";
        // Full-width forms ("ＡＢ" for "AB") fold to their plain ones.
        string t;
        try { t = value.Normalize(System.Text.NormalizationForm.FormKC); }
        // A lone surrogate cannot be folded; the value is kept as it is.
        catch (ArgumentException) { t = value; }
        // The trim runs after the invisible characters go, so a space hidden behind a zero-width
        // character is trimmed too.
        t = new string(t.Where(c => Array.IndexOf(ZeroWidth, c) < 0).ToArray()).Trim();
        string before;
        // Layers can nest. "\"Bearer 'abc'\"" loses its double quotes and the prefix in the first
        // pass and the single quotes in the second, and a third pass confirms that nothing
        // changed. Every change shortens t, so the loop ends.
        do {
            before = t;
            foreach (var (q, r) in Quotes)
                if (t.Length >= 2 && t[0] == q && t[^1] == r) t = t[1..^1].Trim();
            if (t.Length >= 7 && t[..7].Equals("bearer ", StringComparison.OrdinalIgnoreCase))
                t = t[7..].Trim();
        } while (t != before);
        return t;
    }

    /// <summary>Whether a value is a variable name stored instead of a key: the upper-snake shape, and
    /// either a KEY/TOKEN/SECRET/API word-part or one of the given key_envs.</summary>
    public static bool LooksLikeVarName(string? value, IEnumerable<string>? keyEnvs = null)
    {
        // UPPER_SNAKE with a KEY/TOKEN/SECRET/API word-part: a key never has this shape
        return !string.IsNullOrEmpty(value) && NameShape.IsMatch(value)
               && (NameWords.Any(w => value.Contains(w)) || (keyEnvs != null && keyEnvs.Contains(value)));
    }

    /// <summary>
    /// These are matched as case-sensitive substrings of the whole name, not as whole word-parts.
    /// </summary>
    static readonly string[] NameWords = { "KEY", "TOKEN", "SECRET", "API" };

    public enum State { NotSet, VarName, Ok }

    /// <summary>
    /// Cleaning comes first, so a quoted variable name still reads as VarName, and a value of only
    /// spaces or invisible characters reads as NotSet.
    /// </summary>
    public static State Judge(string? raw, IEnumerable<string>? keyEnvs = null)
    {
        var v = Clean(raw);
        if (v.Length == 0) return State.NotSet;
        return LooksLikeVarName(v, keyEnvs) ? State.VarName : State.Ok;
    }

    /// <summary>
    /// User, System and Process hold the raw reads, with null for empty or failed reads.
    /// WinnerPlace is "" when no scope holds anything.
    /// </summary>
    public sealed class Resolved
    {
        public string Name = "", WinnerPlace = "";
        public string? User, System, Process;
        public State State;
    }

    /// <summary>Resolve one variable through all three scopes. read(name, place) reads the scope and
    /// returns null when nothing is there; place is "user", "system" or "process".</summary>
    public static Resolved Resolve(string? name, Func<string, string, string?> read, IEnumerable<string>? keyEnvs = null)
    {
        // A reader that throws or returns "" counts as nothing there, so one failing scope does
        // not hide the others. The name! is only reached after the empty-name return below.
        string? Safe(string place) { try { var v = read(name!, place); return string.IsNullOrEmpty(v) ? null : v; } catch { return null; } }
        var r = new Resolved { Name = name ?? "" };
        if (string.IsNullOrEmpty(name)) return r;
        r.User = Safe("user"); r.System = Safe("system"); r.Process = Safe("process");
        // User beats system, which beats process. Only the winner is judged, so a good key in a
        // lower scope does not help when a higher one holds a variable name.
        var winner = r.User ?? r.System ?? r.Process;
        // This must keep the same order as the line above.
        r.WinnerPlace = r.User != null ? "user" : r.System != null ? "system" : r.Process != null ? "process" : "";
        r.State = winner == null ? State.NotSet : Judge(winner, keyEnvs);
        return r;
    }

    /// <summary>The real reader: place picks the user, machine or process environment.</summary>
    public static string? ReadEnv(string name, string place) => place switch
    {
        "user" => Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User),
        "system" => Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.Machine),
        _ => Environment.GetEnvironmentVariable(name)
    };

    public static Resolved Resolve(string name, IEnumerable<string>? keyEnvs) => Resolve(name, ReadEnv, keyEnvs);
    /// <summary>
    /// A null or empty name always gives false, because Resolve leaves the state at NotSet.
    /// </summary>
    public static bool HasKey(string? name, IEnumerable<string>? keyEnvs) => Resolve(name, ReadEnv, keyEnvs).State == State.Ok;

    /// <summary>Every non-empty key_env named by an entry under providers in config.json, chosen or not.</summary>
    public static HashSet<string> AllKeyEnvs(JsonObject? cfg)
    {
        var s = new HashSet<string>();
        if (cfg?["providers"] is not JsonObject p) return s;
        foreach (var kv in p)
            try {
                // GetValue<string> throws on a number or other non-string key_env. The catch skips
                // just that entry, and the set keeps each name once.
                if (kv.Value is JsonObject e && e["key_env"]?.GetValue<string>() is { Length: > 0 } x) s.Add(x);
            } catch { }
        return s;
    }

    /// <summary>What else was seen in a raw read: surrounding spaces, quotes, non-ASCII characters,
    /// invisible characters, a Bearer prefix, or a variable name. Empty when there is nothing
    /// worth saying, which is the common case.</summary>
    public static List<string> Flags(string? raw, IEnumerable<string>? keyEnvs = null)
    {
        var f = new List<string>();
        if (string.IsNullOrEmpty(raw)) return f;
        // cmd's `set` keeps spaces either side of the '=', so " sk-..." reads back as " sk-..."
        // and is quietly not the same key. Ideographic and no-break spaces count anywhere.
        if (raw.Trim() != raw || raw.Any(c => c == '\u3000' || c == '\u00a0')) f.Add("surrounding-space");
        var t = raw.Trim();
        if (t.Length > 0 && (Quotes.Any(q => t[0] == q.a || t[^1] == q.b) || t[0] == '"' || t[^1] == '"')) f.Add("quotes");
        // Non-ASCII in an API key is never right: keys are alphanumeric plus - _ . and
        // roman letters typed as full-width ones are a common cause.
        if (raw.Any(c => c > 0x7e || c < 0x20)) f.Add("non-ascii");
        if (raw.IndexOfAny(ZeroWidth) >= 0) f.Add("zero-width");
        // This matches "bearer" anywhere and in any case, not only as a prefix.
        if (raw.IndexOf("bearer", StringComparison.OrdinalIgnoreCase) >= 0) f.Add("Bearer");
        // The test runs on the cleaned value, so quotes or spaces around a variable name do not
        // hide it.
        if (LooksLikeVarName(Clean(raw), keyEnvs)) f.Add("looks-like-variable-name");
        return f;
    }

    /// <summary>
    /// A missing or non-string node gives "", so callers read both as not set.
    /// </summary>
    internal static string? Q(JsonNode? n) { try { return n?.GetValue<string>() ?? ""; } catch { return ""; } }

    /// <summary>The providers config.json chooses (main, fast and each fallback) with their style and
    /// key_env. Throws InvalidOperationException when config.json is not valid JSON or not an object.
    /// A provider missing from providers gets style "?" and no key_env.</summary>
    public static List<(string Role, string Name, string Style, string Env)> ProviderEnvs(string configJson)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(configJson); }
        catch (Exception x) { throw new InvalidOperationException("config.json is not valid JSON (" + x.GetType().Name + ")"); }
        if (root is not JsonObject cfg) throw new InvalidOperationException("config.json is not an object");
        var res = new List<(string Role, string Name, string Style, string Env)>();
        var seen = new HashSet<string>();
        void Add(string role, string? name)
        {
            // Names that Q turned into "" are skipped, so an absent provider or fast_provider adds
            // no row.
            if (string.IsNullOrEmpty(name) || !seen.Add(role + "/" + name)) return;
            // When providers or the entry is missing, the row gets style "?" and an empty key_env.
            var it = cfg["providers"] as JsonObject; var par = it?[name] as JsonObject;
            res.Add((role, name!, par == null ? "?" : Q(par["style"])!, par == null ? "" : Q(par["key_env"])!));
        }
        Add("main", Q(cfg["provider"])); Add("fast", Q(cfg["fast_provider"]));
        // k counts every array position, including skipped empty ones: ["", "b"] gives "fallback2"
        // for b.
        if (cfg["fallback"] is JsonArray fb) { int k = 0; foreach (var n in fb) Add("fallback" + (++k), Q(n)); }
        return res;
    }

    /// <summary>
    /// The first character is a letter or underscore, and the name is at most 64 characters.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex EnvName =
        new(@"^[A-Za-z_][A-Za-z0-9_]{0,63}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    static readonly System.Text.RegularExpressions.Regex StyleName = new(@"^[a-z]{1,12}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    public static bool ValidEnvName(string? s) => s != null && EnvName.IsMatch(s);

    /// <summary>
    /// An odd value shows only its length: a style of "Sk-Abc" shows as "&lt;style of odd shape,
    /// len 6&gt;".
    /// </summary>
    static string Safe(string? s, System.Text.RegularExpressions.Regex shape, string what) =>
        s != null && shape.IsMatch(s) ? s : $"<{what} of odd shape, len {(s ?? "").Length}>";

    // A key_env is shown only when it looks like a variable name (ShowableEnv); otherwise only its
    // length, since a key_env of odd shape may be a key pasted into config.json.
    public static string ShownEnv(string? s) => ShowableEnv(s) ?? $"<key_env len {(s ?? "").Length}>";

    /// <summary>Replace <paramref name="home"/> anywhere it occurs in <paramref name="text"/> with
    /// %USERPROFILE%: a user-profile folder carries the Windows account name, and a screenshot or
    /// bug report should not carry it.</summary>
    public static string HideHome(string? text, string? home)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(home)) return text ?? "";
        // A trailing slash is trimmed so that "C:\Users\x\" still matches "C:\Users\x\file". "C:\"
        // trims to "C:", which is under three characters and is left alone, since replacing it
        // would hit every path on that drive.
        string h = home.TrimEnd('\\', '/');
        if (h.Length < 3) return text;
        // The same path can be written with forward or back slashes; each writing is replaced,
        // case-insensitively: Windows paths are not case-significant.
        foreach (var spine in new[] { h, h.Replace('\\', '/'), h.Replace('/', '\\') }.Distinct())
            for (int j; (j = text.IndexOf(spine, StringComparison.OrdinalIgnoreCase)) >= 0;)
                text = text[..j] + "%USERPROFILE%" + text[(j + spine.Length)..];
        return text;
    }

    /// <summary>
    /// The first item is always the Chinese text, and the second is English or Korean by
    /// LangKo.Pick. fileName is used only when present is true. Otherwise the install-package name
    /// is fixed.
    /// </summary>
    public static (string Pkg, string En) SetKeyWhere(bool present, string fileName = "设置API密钥.bat") => present
        ? ("对话服务文件夹上一层的「" + fileName + "」（本页“设置 API 密钥”一行点“打开文件夹”）",
           LangKo.Pick("\"" + fileName + "\" one level above the chat service folder (\"Open folder\" in this page's \"Set API key\" row)",
                       "대화 서비스 폴더의 한 단계 위에 있는 \"" + fileName + "\" (이 페이지의 \"API 키 설정\" 줄에서 \"폴더 열기\")"))
        : ("安装包里的「设置API密钥 Set API key.bat」",
           LangKo.Pick("\"设置API密钥 Set API key.bat\" in the install package", "설치 패키지의 \"设置API密钥 Set API key.bat\""));

    /// <summary>The name when its shape is a variable name's (upper snake with a KEY/TOKEN/SECRET/API
    /// word-part), otherwise null.</summary>
    public static string? ShowableEnv(string? s) =>
        s != null && NameShape.IsMatch(s) && NameWords.Any(w => s.Contains(w)) ? s : null;

    /// <summary>The message the API key row shows when the key is missing or holds a variable name;
    /// the key_env is named only when ShowableEnv allows it.</summary>
    public static string MissingKeyText(string env, bool holdsVarName,
        Func<string, string, string> T, string toolZh, string toolEn)
    {
        var shown = ShowableEnv(env);
        if (shown == null)
        {
            // env can still be null here, so its length is taken from "".
            int len = (env ?? "").Length;
            return T($"缺密钥：config.json 里它的 key_env 有 {len} 个字符、不像变量名，这里不显示；key_env 只填变量名，密钥本身用{toolZh}设置",
                     LangKo.Pick($"no key: its key_env in config.json is {len} characters and doesn't look like a variable name, so it isn't shown; key_env takes only a variable's name, the key itself is set with {toolEn}",
                                 $"키 없음: config.json의 key_env가 {len}자이고 변수 이름처럼 보이지 않아 여기에 표시하지 않습니다. key_env에는 변수 이름만 넣고, 키 자체는 {toolEn}에서 설정하세요"));
        }
        return holdsVarName
            ? T($"环境变量 {shown} 里存的是一个变量名，不是密钥：重新运行{toolZh}，在最后一步粘贴密钥本身",
                LangKo.Pick($"the variable {shown} holds a variable name, not a key: run {toolEn} again and paste the key itself in the last step",
                            $"변수 {shown}에 키가 아니라 변수 이름이 들어 있습니다: {toolEn} 다시 실행 후 마지막 단계에서 키 자체를 붙여넣으세요"))
            : T($"缺 {shown}", LangKo.Pick($"{shown} not set", $"{shown} 없음"));
    }

    /// <summary>Current state of the keys the chosen settings use.</summary>
    public static string Line(Func<string> readConfig, Func<string, string, string?> read)
    {
        try
        {
            // readConfig may throw IOException. The catch below prints its message, prints
            // ProviderEnvs' own InvalidOperationException messages, and gives only the type name
            // for anything else.
            var json = readConfig();
            var sel = ProviderEnvs(json);
            // All configured key_envs, chosen or not, count as variable names when found stored as
            // a value.
            var all = AllKeyEnvs(JsonNode.Parse(json) as JsonObject);
            if (sel.Count == 0) return "keys: none (no provider chosen in config.json)";
            var parts = new List<string>();
            // A provider entry's style is free text that reaches this line, so a style of odd
            // shape is named, not printed.
            foreach (var g in sel.Where(i => i.Env.Length > 0 && i.Style != "codex" && i.Style != "chatgpt")
                                 .GroupBy(i => i.Env))
            {
                // Roles sharing one key_env are looked up once and joined. A row reads like
                // "OPENAI_API_KEY (main/fast) user len 51, system -, process -; uses user, cleaned
                // len 51; flags none; usable".
                var roles = string.Join("/", g.Select(i => i.Role));
                // key_env is free text too, reaching this line out of config.json, and a
                // name of odd shape is named rather than printed.
                if (!ValidEnvName(g.Key)) { parts.Add($"<key_env is not a variable name, len {g.Key.Length}> ({roles}) not looked up"); continue; }
                var r = Resolve(g.Key, read, all);
                var place = r.State == State.NotSet ? "not set" : "uses " + r.WinnerPlace;
                // This is the winning scope's raw value, and null when no scope holds anything.
                var raw = r.WinnerPlace == "user" ? r.User : r.WinnerPlace == "system" ? r.System : r.Process;
                var flags = Flags(raw, all);
                // The cleaned length only when some scope holds a value.
                var cq = raw != null ? ", cleaned len " + Clean(raw).Length : "";
                var state = r.State == State.Ok ? "usable" : r.State == State.VarName ? "NOT usable: holds a variable name" : "NOT usable";
                parts.Add($"{ShownEnv(g.Key)} ({roles}) {Place("user", r.User)}, {Place("system", r.System)}, {Place("process", r.Process)}; {place}{cq}; flags {(flags.Count == 0 ? "none" : string.Join(",", flags))}; {state}");
            }
            foreach (var i in sel.Where(i => i.Style == "codex" || i.Style == "chatgpt"))
                parts.Add($"provider ({i.Role}) style {Safe(i.Style, StyleName, "style")}: no key variable needed");
            foreach (var i in sel.Where(i => i.Env.Length == 0 && i.Style != "codex" && i.Style != "chatgpt"))
                parts.Add("provider (" + i.Role + ") " + (i.Style == "?" ? "not in providers" : "no key_env"));
            return "keys: " + string.Join(" | ", parts);
        }
        catch (Exception x) { return "keys: unknown (" + (x is InvalidOperationException || x is System.IO.IOException ? x.Message : x.GetType().Name) + ")"; }
        string Place(string name, string? v) => v == null ? name + " -" : name + " len " + v.Length;
    }
}

/*
 * Checks and normalizes a user's site address, model name and key for one user-filled provider
 * slot, writes that slot into a parsed config.json tree, and turns a probe driver's reply into
 * messages in several languages. TryUrl, TryModel and TryKey stop at the first rule that fails and
 * return false with a (zh, en) message pair; otherwise they hand back cleaned values that Apply
 * writes under "providers". OurSlot guards both Apply and Remove: an entry under Slot whose
 * key_env isn't KeyEnv counts as foreign and is never changed. ParseResult caps and normalizes the
 * driver's fields, and Explain masks the typed key before showing any text from the site.
 */
using System.Text.Json.Nodes;

namespace FmLlm;

// "third-party sites": one user-filled slot that carries a user-named endpoint
// --- OpenAI-compatible / Claude's official format / OpenAI Responses.
//
// This file holds the pure logic only (no game types): the style list, url/model/key
// checks, the config.json slot, and the probe's result classification.
internal static class CustomApi
{
    public const string Slot = "fmllm_custom";
    /// <summary>
    /// KeyEnv also marks ownership: OurSlot claims an entry under Slot only when its key_env equals
    /// this value.
    /// </summary>
    public const string KeyEnv = "FMLLM_CUSTOM_KEY"; // env var only — never a config.json "api_key"
    public const string SecretFieldName = "fmllm-custom-key";
    public const float TestTimeoutSeconds = 45f;

    // style id -> (zh label, en label). "openai" is the default; the key storage is
    // the same for all three styles --- only the base_url's shape differs.
    public static readonly (string Key, string Zh, string En)[] Styles =
    {
        ("openai",    "OpenAI 兼容",        "OpenAI-compatible"),
        ("anthropic", "Claude 官方格式",     "Claude format"),
        ("responses", "OpenAI Responses",  "OpenAI Responses"),
    };

    /// <summary>
    /// An unknown or null key falls back to the first entry, so the result is always one of the
    /// Styles tuples and never a default tuple.
    /// </summary>
    public static (string, string, string) StyleOf(string key)
    {
        foreach (var s in Styles)
        {
            if (s.Key == key)
            {
                return s;
            }
        }
        return Styles[0];
    }

    /// <summary>
    /// Steps d places through Styles and wraps around, and an unknown cur counts as index 0.
    /// Example: from "responses" (i=2) with d=1, (2+1+3)%3=0 gives "openai"; from "openai" with
    /// d=-1, (0-1+3)%3=2 gives "responses". The sum stays non-negative only while d is at least
    /// -Styles.Length.
    /// </summary>
    public static string NextStyle(string cur, int d)
    {
        int i = System.Array.FindIndex(Styles, s => s.Key == cur);
        if (i < 0)
        {
            i = 0;
        }
        return Styles[(i + d + Styles.Length) % Styles.Length].Key;
    }

    public static bool IsSecretName(string name) => name == SecretFieldName;

    // one (zh, en) message pair
    static (string, string) E(string zh, string en) => (zh, en);

    // Site address -> a URL ready for the config.json slot, or an error.
    // Accepted: "https://api.example.com/v1", a pasted /v1/chat/completions,
    // or a "base URL only" site with no path at all. The scheme is lowercased,
    // trailing slashes are removed, and a pasted endpoint tail is trimmed off.
    // Never ';', '@', whitespace, a query or a '#'.
    public static bool TryUrl(string raw, string style, out string url, out (string Zh, string En) err)
    {
        url = "";
        err = default;
        string u = (raw ?? "").Trim();
        while (u.EndsWith("/"))
        {
            u = u.Substring(0, u.Length - 1).TrimEnd();
        }
        // Null input, blank input and input made only of slashes all reach this check as an empty
        // string.
        if (u.Length == 0)
        {
            err = E("没填站点地址", "The site address is empty");
            return false;
        }
        if (u.Length > 300)
        {
            err = E("站点地址太长了", "The site address is too long");
            return false;
        }
        if (u.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            err = E("站点地址里不能有空格或换行", "The site address can't contain spaces or line breaks");
            return false;
        }
        // Control characters were already refused above, so this catches every character above
        // ASCII 126, including full-width punctuation and Chinese text.
        if (u.Any(c => c > '~'))
        {
            err = E("站点地址里有中文或特殊字符：复制时多带了东西？", "The site address has non-ASCII characters: copied with something extra?");
            return false;
        }
        if (!u.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
            && !u.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
        {
            err = E("站点地址要以 http:// 或 https:// 开头", "The site address must start with http:// or https://");
            return false;
        }
        // The '@' is refused anywhere in the string, in the path as well as before the host.
        if (u.IndexOf('@') >= 0)
        {
            err = E("站点地址里不能带用户名密码（带 @ 的写法）：密钥请填在下面的密钥框里",
                    "The address can't carry a user name and password (the @ form): put the key in the key box below");
            return false;
        }
        if (u.IndexOf(';') >= 0)
        {
            err = E("站点地址里不能有分号 ;", "The site address can't contain a semicolon (;)");
            return false;
        }
        if (u.IndexOf('?') >= 0 || u.IndexOf('#') >= 0)
        {
            err = E("站点地址里不能带 ? 参数或 #：去掉它们，密钥请填在下面的密钥框里",
                    "The address can't have a ? query or a #: remove them, and put the key in the key box below");
            return false;
        }
        int authority = u.IndexOf("://", System.StringComparison.Ordinal);
        u = u.Substring(0, authority).ToLowerInvariant() + u.Substring(authority);
        // Passing the text checks is not enough: the string must also parse as an absolute Uri
        // with a host and no user info.
        if (!System.Uri.TryCreate(u, System.UriKind.Absolute, out var uri)
            || string.IsNullOrEmpty(uri.Host) || !string.IsNullOrEmpty(uri.UserInfo))
        {
            err = E("站点地址看不懂：应该像 https://api.example.com/v1",
                    "Can't read the site address: it should look like https://api.example.com/v1");
            return false;
        }
        // a part of the address that looks like a key is refused
        if (FeedbackCore.RedactSecrets(u) != u)
        {
            err = E("站点地址里有一段像密钥：密钥请填在下面的密钥框里", "Part of the address looks like a key: put the key in the key box below");
            return false;
        }
        // a pasted endpoint tail is trimmed off the path (one suffix at most)
        int tailSlash = u.IndexOf('/', u.IndexOf("://", System.StringComparison.Ordinal) + 3);
        foreach (var suffix in EndpointSuffixes)
        {
            if (tailSlash >= 0 && u.Length - suffix.Length >= tailSlash
                && u.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase))
            {
                u = u.Substring(0, u.Length - suffix.Length).TrimEnd('/');
                break;
            }
        }
        // a host with no path at all
        bool noPath = !System.Uri.TryCreate(u, System.UriKind.Absolute, out var base1)
                      || base1.AbsolutePath.Trim('/').Length == 0;
        if (style == "anthropic")
        {
            // the Claude-format base carries no /v1
            if (u.EndsWith("/v1", System.StringComparison.OrdinalIgnoreCase))
            {
                u = u.Substring(0, u.Length - 3).TrimEnd('/');
            }
        }
        else if (noPath)
        {
            // OpenAI-style APIs serve under /v1
            u = u + "/v1";
        }
        // The accepted URL has a lowercase scheme and no trailing slash, and it holds no query,
        // fragment, user info or semicolon.
        url = u;
        return true;
    }

    /// <summary>
    /// Returns "" for anything that isn't an absolute URI. The host it returns is the middle part
    /// of both labels that Apply writes.
    /// </summary>
    public static string HostOf(string url)
    {
        try
        {
            return System.Uri.TryCreate(url, System.UriKind.Absolute, out var u) ? u.Host : "";
        }
        catch
        {
            return "";
        }
    }

    public static string LabelZh(string host, string model) => $"第三方 · {host} · {model}";
    public static string LabelEn(string host, string model) => $"Custom · {host} · {model}";

    /// <summary>
    /// The trimmed name must match ModelShape: a letter or digit first, then up to 99 more letters,
    /// digits or . _ : / @ + - characters, so 1 to 100 characters in all. "gpt-4o" passes, while
    /// "my model" and "-x" fail.
    /// </summary>
    public static bool TryModel(string raw, out string model, out (string Zh, string En) err)
    {
        model = "";
        err = default;
        string m = (raw ?? "").Trim();
        if (m.Length == 0)
        {
            err = E("没填模型名", "The model name is empty");
            return false;
        }
        if (!ModelShape.IsMatch(m))
        {
            err = E("模型名只能有英文字母、数字和 . _ : / - 这类符号，不能有空格或中文：照站点后台列出的模型名抄",
                    "The model name can only have letters, digits and . _ : / - and no spaces: copy it as the site lists it");
            return false;
        }
        // If FeedbackCore.RedactSecrets changes the text at all, the name counts as key-like and
        // is refused, the same test TryUrl uses.
        if (FeedbackCore.RedactSecrets(m) != m)
        {
            err = E("模型名看起来像一串密钥：密钥请填在密钥框里", "The model name looks like a key: put the key in the key box");
            return false;
        }
        model = m;
        return true;
    }

    // Key form; cleaning is KeyCheck.Clean's.
    public static bool TryKey(string raw, out string key, out (string Zh, string En) err)
    {
        key = "";
        err = default;
        string k = KeyCheck.Clean(raw);
        if (k.Length == 0)
        {
            err = E("密钥是空的", "The key is empty");
            return false;
        }
        // The checks run on the text after KeyCheck.Clean: 512 characters still pass and 513 fail.
        if (k.Length > 512)
        {
            err = E("密钥太长了（超过 512 个字符），多半粘贴错了东西", "The key is too long (over 512 characters): probably pasted the wrong thing");
            return false;
        }
        // The allowed range '!'..'~' is printable ASCII 33 to 126, which excludes the space.
        if (k.Any(ch => ch < '!' || ch > '~'))
        {
            err = E("密钥里有空格、换行、中文或特殊字符：只粘贴密钥本身（本地服务不要密钥时，随便填一串英文字母或数字，比如 local）",
                    "The key has a space, line break or non-ASCII character: paste only the key itself (for a local server that needs none, type any letters or digits, such as local)");
            return false;
        }
        if (KeyCheck.LooksLikeVarName(k, null))
        {
            err = E("这是个变量名的样子，不是密钥：粘贴密钥本身", "That looks like a variable's name, not a key: paste the key itself");
            return false;
        }
        key = k;
        return true;
    }

    /// <summary>
    /// Builds the text the field would hold if the paste landed twice over the same selection, so
    /// IsDoublePaste can compare against it.
    /// </summary>
    public static string PasteTwice(string cur, int a, int b, string paste, int maxLength)
        => InsertAt(cur, a, b, paste + paste, maxLength, out _);

    /// <summary>
    /// The twice != want guard stops a case from counting as a double paste when the doubled and
    /// the intended results are the same text.
    /// </summary>
    public static bool IsDoublePaste(string now, string want, string twice)
        => now == twice && twice != want;

    // the clipboard's first non-empty line, CR removed and tabs turned into spaces
    public static string PasteText(string clipboard)
    {
        // Example: "\r\n  sk-abc\t\r\nmore" gives "sk-abc", because the first line is empty once
        // the CR is removed and trimmed. Null or all-blank input gives "".
        foreach (var rawLine in (clipboard ?? "").Split('\n'))
        {
            string l = rawLine.Replace("\r", "").Replace("\t", " ").Trim();
            if (l.Length > 0)
            {
                return l;
            }
        }
        return "";
    }

    // replace [a..b] (caret indexes) with the paste, clamp to maxLength by
    // truncating, and report where the caret lands (the end of the kept paste)
    public static string InsertAt(string cur, int a, int b, string paste, int maxLength, out int at)
    {
        // Null cur or paste count as empty, and the caret indexes are clamped and may come in
        // either order. Example: cur "abcdef", a=4, b=2, paste "XY" gives "abXYef" with at=4. With
        // cur "abc", a=b=3, paste "1234" and maxLength 5, the result "abc1234" is cut to "abc12"
        // and at=min(7,5)=5.
        cur ??= "";
        paste ??= "";
        a = System.Math.Clamp(a, 0, cur.Length);
        b = System.Math.Clamp(b, 0, cur.Length);
        int lo = System.Math.Min(a, b), hi = System.Math.Max(a, b);
        string tx = cur.Substring(0, lo) + paste + cur.Substring(hi);
        // A maxLength of zero or less means no cap.
        if (maxLength > 0 && tx.Length > maxLength)
        {
            tx = tx.Substring(0, maxLength);
        }
        at = System.Math.Min(lo + paste.Length, tx.Length);
        return tx;
    }

    /// <summary>
    /// Any node that isn't a string value reads as "": GetValue throws for numbers, objects and
    /// arrays, and a null node gives "" through the ?? operator.
    /// </summary>
    static string Str(JsonNode? n)
    {
        try
        {
            return n?.GetValue<string>() ?? "";
        }
        catch
        {
            return "";
        }
    }

    // The fmllm_custom entry in a config root, but ONLY if this slot wrote it
    // (it carries our key_env): an entry under that name written by someone
    // else is left alone and reported as foreign.
    public static JsonObject? OurSlot(JsonObject? cfg, out bool foreign)
    {
        // Three outcomes: with no providers object or no Slot key, it returns null and foreign
        // stays false; with a matching key_env, it returns the entry; with a Slot entry that isn't
        // an object or carries another key_env, it returns null and sets foreign to true.
        foreign = false;
        var provs = cfg?["providers"] as JsonObject;
        if (provs == null || !provs.ContainsKey(Slot))
        {
            return null;
        }
        var slot = provs[Slot] as JsonObject;
        if (slot != null && Str(slot["key_env"]) == KeyEnv)
        {
            return slot;
        }
        foreign = true;
        return null;
    }

    public static (string Zh, string En) ForeignSlotText()
        => E("config.json 里已经有一项叫 fmllm_custom，但不是这个页面写的（它的 key_env 不是 FMLLM_CUSTOM_KEY）：不覆盖也不删除。"
               + "想用这个页面，请先在 config.json 里把那一项改个名",
               LangKo.Pick("config.json already has an entry called fmllm_custom that this page didn't write (its key_env isn't FMLLM_CUSTOM_KEY): it is neither overwritten nor deleted. "
               + "To use this page, rename that entry in config.json first",
               "config.json에 이 페이지가 쓰지 않은 항목이 이미 있습니다 (이름 fmllm_custom, key_env ≠ FMLLM_CUSTOM_KEY): 덮어쓰지도 삭제하지도 않습니다. "
               + "이 페이지를 쓰려면 먼저 config.json에서 그 항목의 이름을 바꾸세요"));

    /// <summary>
    /// Returns false only for a null config or a foreign slot. It writes the six fields and leaves
    /// any other fields already in the slot. The url is expected in the form TryUrl returns.
    /// </summary>
    public static bool Apply(JsonObject? cfg, string style, string url, string model)
    {
        if (cfg == null)
        {
            return false;
        }
        // Only the foreign flag matters here. The slot is looked up again below, and it is created
        // if it is missing.
        OurSlot(cfg, out bool foreign);
        if (foreign)
        {
            return false;
        }
        // OurSlot treats a "providers" value that isn't an object as absent, so that value is
        // replaced with a new empty object.
        if (cfg["providers"] is not JsonObject provs)
        {
            provs = new JsonObject();
            cfg["providers"] = provs;
        }
        if (provs[Slot] is not JsonObject slot)
        {
            slot = new JsonObject();
            provs[Slot] = slot;
        }
        string host = HostOf(url);
        slot["style"] = style;
        slot["base_url"] = url;
        slot["key_env"] = KeyEnv;   // the whole point: env var, never config.json
        slot["model"] = model;
        slot["label"] = LabelZh(host, model);
        slot["label_en"] = LabelEn(host, model);
        return true;
    }

    // make v the main provider; the old main takes v's place in the fallback
    // list, then empty entries, v itself and duplicates drop out
    public static void SetMain(JsonObject o, string v)
    {
        // Example: provider "a", fallback ["b","x","a",null] and v="x". The "x" entry takes the
        // old main, giving ["b","a","a",null]; then the null and the second "a" drop out, leaving
        // ["b","a"]. If there was no old main, v's entry becomes null and drops out. With no
        // fallback array, only "provider" changes.
        string old = Str(o["provider"]);
        o["provider"] = v;
        var fb = o["fallback"] as JsonArray;
        if (fb == null)
        {
            return;
        }
        for (int i = 0; i < fb.Count; i++)
        {
            if (Str(fb[i]) == v)
            {
                fb[i] = old.Length > 0 ? JsonValue.Create(old) : null;
            }
        }
        var seen = new HashSet<string>();
        // The loop walks a copy, because entries are removed from fb as it goes.
        foreach (var item in fb.ToList())
        {
            if (item == null || Str(item) == v || !seen.Add(Str(item)))
            {
                fb.Remove(item);
            }
        }
    }

    // Removes the slot; a main or fast provider that named it moves to the first
    // other usable provider. Returns false iff the config is missing or the slot
    // is foreign.
    public static bool Remove(JsonObject? cfg, Func<string, bool> usable, out List<string> changes)
    {
        changes = new List<string>();
        if (cfg == null)
        {
            return false;
        }
        OurSlot(cfg, out bool foreign);
        if (foreign)
        {
            return false;
        }
        if (cfg["providers"] is not JsonObject provs || !provs.ContainsKey(Slot))
        {
            return true;
        }
        // keep is picked before the slot is removed. It is the first other provider, in config
        // order, that the caller's usable predicate accepts, and it stays null if there is none.
        string keep = null;
        foreach (var kv in provs)
        {
            if (kv.Key != Slot && usable(kv.Key))
            {
                keep = kv.Key;
                break;
            }
        }
        provs.Remove(Slot);
        changes.Add("slot");
        // changes records short codes ("slot", "main→x", "main-empty", "fast→x",
        // "fast-same-as-main", "fallback-n") that tell the caller what moved.
        bool primaryWasSlot = Str(cfg["provider"]) == Slot;
        if (primaryWasSlot)
        {
            cfg["provider"] = keep ?? "";
            changes.Add(keep == null ? "main-empty" : $"main→{keep}");
        }
        // If keep is null or equals the current main, "fast_provider" is removed instead of set.
        // This also applies when the main was never the slot.
        if (Str(cfg["fast_provider"]) == Slot)
        {
            if (keep != null && keep != Str(cfg["provider"]))
            {
                cfg["fast_provider"] = keep;
                changes.Add($"fast→{keep}");
            }
            else
            {
                // the fast provider would equal the main one
                cfg.Remove("fast_provider");
                changes.Add("fast-same-as-main");
            }
        }
        if (cfg["fallback"] is JsonArray fb)
        {
            // Removes null entries and slot entries. Only when the main moved, it also removes
            // entries equal to the new main, so the main does not also appear as its own fallback.
            // Example: ["fmllm_custom","b",null] with the main moved to "b" removes all three and
            // records "fallback-3".
            string pf = Str(cfg["provider"]);
            int w = 0;
            foreach (var item in fb.ToList())
            {
                if (item == null || Str(item) == Slot
                    || (primaryWasSlot && pf.Length > 0 && Str(item) == pf))
                {
                    fb.Remove(item);
                    w++;
                }
            }
            if (w > 0)
            {
                changes.Add($"fallback-{w}");
            }
        }
        return true;
    }

    /// <summary>
    /// "/v1/messages" comes before "/messages", so a pasted Claude endpoint loses its "/v1" along
    /// with the tail.
    /// </summary>
    static readonly string[] EndpointSuffixes =
    {
        "/v1/messages", "/chat/completions", "/messages", "/responses",
    };
    static readonly System.Text.RegularExpressions.Regex ModelShape =
        new(@"^[A-Za-z0-9][A-Za-z0-9._:/@+\-]{0,99}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public sealed class ProbeResult
    {
        public bool Ok;
        public double Seconds;
        /// <summary>
        /// Kind starts as "other", and ParseResult keeps it within the Kinds set.
        /// </summary>
        public string Kind = "other";
        public string Answer = "";
        public string Detail = "";
    }

    // the result kinds the driver may report
    static readonly System.Collections.Generic.HashSet<string> Kinds = new()
    {
        "ok", "ok_thinking", "auth", "notfound", "model",
        "timeout", "network", "rate", "server", "other",
    };

    // the driver's {ok, sec, kind, answer, detail} reply; an unknown kind
    // becomes "ok" or "other"
    public static ProbeResult ParseResult(System.Func<string, string> get)
    {
        // get returns the text of a named field, or null if the field is missing. Ok is true only
        // for the exact text "1". Invariant culture parses "1.5" the same way on every locale, and
        // a failed parse leaves Seconds at 0.
        var r = new ProbeResult
        {
            Ok = get("ok") == "1",
            Kind = get("kind") ?? "other",
        };
        double.TryParse(get("sec"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out r.Seconds);
        r.Answer = Cut(get("answer"), 60);
        r.Detail = Cut(get("detail"), 200);
        // The ok flag decides how an unlisted kind is mapped: a successful probe with an unknown
        // kind still reads as "ok", and a failed one reads as "other".
        if (!Kinds.Contains(r.Kind))
        {
            r.Kind = r.Ok ? "ok" : "other";
        }
        return r;
    }

    static string Cut(string s, int n)
    {
        // Line breaks become spaces before the text is measured. A 61-character answer keeps 60
        // characters plus "…", while exactly 60 characters pass unchanged.
        s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        return s.Length <= n ? s : s.Substring(0, n) + "…";
    }

    // the site's answer/detail go through secret redaction and a mask pass over
    // the just-typed key, so a site that echoes the key doesn't show it verbatim
    public static string Mask(string text, string key)
    {
        // A key under 8 characters, such as the placeholder "local", is not replaced, which keeps
        // short common words in the text. The key is replaced before RedactSecrets runs.
        text = text ?? "";
        if (!string.IsNullOrEmpty(key) && key.Length >= 8)
        {
            text = text.Replace(key, "***");
        }
        return FeedbackCore.RedactSecrets(text);
    }

    public static (string Zh, string En) Explain(ProbeResult r, string key = null)
    {
        // The site's detail is masked first and added after " — " only if it is not empty. Seconds
        // use "0.0#", so 2 shows as "2.0" and 1.234 as "1.23". The answer appears only for "ok",
        // and any kind that isn't listed falls to the default text.
        string d = Mask(r.Detail, key);
        string site = d.Length > 0 ? " — " + d : "";
        switch (r.Kind)
        {
            case "ok":
                return ($"试通了，用时 {r.Seconds:0.0#} 秒"
                        + (r.Answer.Length > 0 ? $"，对方回答：{Mask(r.Answer, key)}" : ""),
                        LangKo.Pick($"It works, {r.Seconds:0.0#} s"
                        + (r.Answer.Length > 0 ? $", the site answered: {Mask(r.Answer, key)}" : ""),
                        $"정상 작동합니다. 소요 시간 {r.Seconds:0.0#}초"
                        + (r.Answer.Length > 0 ? $", 사이트의 답: {Mask(r.Answer, key)}" : "")));
            case "ok_thinking":
                return ($"站点连通、密钥有效，用时 {r.Seconds:0.0#} 秒（这个模型只输出了思考过程、没来得及回答，不影响使用）",
                        LangKo.Pick($"The site answers and the key is accepted ({r.Seconds:0.0#} s; the model only wrote its reasoning in the short test, which doesn't matter)",
                        $"사이트가 응답하고 키가 받아들여졌습니다 ({r.Seconds:0.0#}초. 이 모델은 짧은 테스트에서 사고 과정만 출력했으며, 사용에는 영향이 없습니다)"));
            case "auth":
                return ("站点说密钥不对或没有权限（401/403）：检查密钥是否粘贴完整、前后没有多余的字符，以及这个密钥是不是这个站点的" + site,
                        LangKo.Pick("The site says the key is wrong or lacks permission (401/403): check the key was pasted whole with nothing extra, and that it belongs to this site" + site,
                        "사이트가 키가 틀렸거나 권한이 없다고 합니다 (401/403): 키를 빠짐없이, 앞뒤에 다른 글자 없이 붙여넣었는지, 이 사이트의 키가 맞는지 확인하세요" + site));
            case "notfound":
                return ("站点地址不对（404）：OpenAI 兼容的地址通常以 /v1 结尾；Claude 官方格式的地址不带 /v1；也检查接口类型选对了没有" + site,
                        LangKo.Pick("The address is wrong (404): an OpenAI-compatible address usually ends in /v1, a Claude-format one has no /v1; also check the interface type" + site,
                        "주소가 잘못되었습니다 (404): OpenAI 호환 주소는 보통 /v1로 끝나고 Claude 형식 주소에는 /v1이 없습니다. 인터페이스 종류도 확인하세요" + site));
            case "model":
                return ("站点说没有这个模型：模型名要和站点后台列出的完全一致（注意大小写和横杠）" + site,
                        LangKo.Pick("The site says it has no such model: the name must match the site's list exactly (mind capitals and dashes)" + site,
                        "사이트에 그런 모델이 없다고 합니다: 모델 이름이 사이트 목록과 정확히 같아야 합니다 (대소문자와 하이픈에 주의)" + site));
            case "timeout":
                return ("等了很久站点没回应：站点打不开、太慢，或被网络拦住了" + site,
                        LangKo.Pick("The site didn't answer for a long time: it is down, too slow, or blocked by the network" + site,
                        "사이트가 오랫동안 응답하지 않았습니다: 사이트가 열리지 않거나 너무 느리거나 네트워크에 막혔을 수 있습니다" + site));
            case "network":
                return ("连不上这个站点：检查地址有没有拼错、网络是否正常（国内连海外站点要开系统代理或 TUN）" + site,
                        LangKo.Pick("Can't reach this site: check the address for typos and the network (from mainland China, overseas sites need a proxy or TUN mode)" + site,
                        "이 사이트에 연결할 수 없습니다: 주소에 오타가 없는지, 네트워크가 정상인지 확인하세요 (중국 본토에서 해외 사이트에 접속하려면 프록시나 TUN 모드가 필요합니다)" + site));
            case "rate":
                return ("站点说请求太多或额度用完了（429）：稍后再试，或去站点看看余额" + site,
                        LangKo.Pick("The site says too many requests or the allowance is used up (429): try later, or check the balance on the site" + site,
                        "사이트가 요청이 너무 많거나 사용량을 다 썼다고 합니다 (429): 나중에 다시 시도하거나 사이트에서 잔액을 확인하세요" + site));
            case "server":
                return ("站点那边出错了（5xx）：稍后再试" + site,
                        LangKo.Pick("The site had an error (5xx): try again later" + site,
                        "사이트 쪽에서 오류가 났습니다 (5xx): 나중에 다시 시도하세요" + site));
            default:
                return ("站点返回了别的错误" + site,
                        LangKo.Pick("The site returned another error" + site,
                        "사이트가 다른 오류를 반환했습니다" + site));
        }
    }
}

namespace FmLlm;

// Pure logic of the quick-reply picker: 1-3 short system-offered manager lines above the input box.
// No shared state, no game types: the caller passes lines in, gets lines back.
internal static class QuickReplyCore
{
    public const int MaxItems = 3;
    public const int MaxChars = 160;

    // One suggestion per non-blank line, duplicates dropped and the length capped.
    public static List<string> Items(string raw)
    {
        var list = new List<string>();
        foreach (var l in (raw ?? "").Split('\n'))
        {
            // Trim already takes a trailing \r off a CRLF line; the Replace turns a lone \r inside
            // the line into a space.
            var t = l.Trim().Replace('\r', ' ').Trim();
            if (t.Length == 0) continue;
            // A capped line is 159 characters, less any trailing blanks, plus the ellipsis, so it
            // is never more than MaxChars.
            if (t.Length > MaxChars) t = t.Substring(0, MaxChars - 1).TrimEnd() + "…";
            // Duplicates are compared after capping, so two long lines sharing their first 159
            // characters collapse into one.
            if (list.Contains(t)) continue;
            list.Add(t);
            if (list.Count == MaxItems) break;
        }
        return list;
    }

    // Last transcript line that isn't mod-made. Mod lines start 系统：; everything else in this column is a talk line.
    public static string LastNonSystem(IReadOnlyList<string> transcript)
    {
        // A null transcript gives "", and null entries are skipped.
        for (int i = (transcript?.Count ?? 0) - 1; i >= 0; i--)
        {
            var t = transcript[i];
            if (t != null && !t.StartsWith("系统：")) return t;
        }
        return "";
    }

    // His own line in the column: the 我 prefix forms.
    public static bool IsMine(string line) => line != null && (line.StartsWith("我：") || line.StartsWith("我（"));

    // Why a queued reply may not be shown in the current column, "" when it may.
    public static string WhyNot(long answeredId, long lastQueuedId, uint suggestUid, uint contextUid,
        bool inputEmpty, string lastNonSystemLine, bool feedbackOpen, int itemCount, long endedThrough = 0)
    {
        // The first failing rule is the one reported, so this order decides the reason text.
        if (itemCount < 2) return "fewer than two lines";
        if (answeredId <= 0) return "no answered id";
        if (answeredId != lastQueuedId) return "a newer line was queued since";
        if (answeredId <= endedThrough) return "the talk has ended";
        // A uid of 0 on either side means unknown and does not block.
        if (suggestUid != 0 && contextUid != 0 && suggestUid != contextUid)
            return "the column is about someone else now";
        if (!inputEmpty) return "the manager is typing";
        // An empty or missing last line is refused like his own line.
        if (string.IsNullOrEmpty(lastNonSystemLine) || IsMine(lastNonSystemLine)) return "the column ends with his own line";
        if (feedbackOpen) return "the feedback panel is open";
        return "";
    }

    // Whether a key event may mean edited input text: everything that prints (and backspace/delete editing).
    // False for the null character and line breaks.
    public static bool IsTypingKey(char character, bool backspaceOrDelete)
    {
        if (backspaceOrDelete) return true;
        switch (character)
        {
            case '\0': case '\r': return false;
        }
        return character != '\n';
    }

    // Which suggestion a key picked: digits only, a position below the item count; -1 when it is not a pick.
    public static int AcceptIndex(string raw, int itemCount)
    {
        var k = (raw ?? "").Trim();
        // At most three ASCII digits pass, so int.Parse neither overflows nor throws. "01" picks
        // 1.
        if (k.Length == 0 || k.Length > 3) return -1;
        foreach (var ch in k) if (ch < '0' || ch > '9') return -1;
        var pick = int.Parse(k, System.Globalization.CultureInfo.InvariantCulture);
        return pick < itemCount ? pick : -1;
    }

    public static bool IsAccept(int picked, int acceptIndex) => acceptIndex >= 0 && picked == acceptIndex;
    public static Dictionary<string, object> WithAccept(Dictionary<string, object> extra, bool accept)
    {
        // Without an accept, the caller's dictionary comes back unchanged, null included. With
        // one, a passed dictionary is changed in place.
        if (!accept) return extra;
        var p = extra ?? new Dictionary<string, object>();
        p["quickAccept"] = true;
        return p;
    }
}

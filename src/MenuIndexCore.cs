using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FmLlm;

/// <summary>
/// The index an entry carries in the drop-down's own terms, and whether the bound names of a list's
/// entries agree with it. Anything that cannot count the same list the game keeps (a list with a
/// different number of entries, or names that are not 0…m-1) has no answer, and says why.
/// </summary>
internal static class MenuIndexCore
{
    /// <summary>What a second click on an add button does.</summary>
    public enum Again { ByText, Remembered, Fail }

    /// <summary>
    /// At most six digits each, so the parses below cannot overflow an int.
    /// </summary>
    static readonly Regex Level = new Regex("^@([0-9]{1,6})/([0-9]{1,6})$");

    /// <summary>e.g. "0", "1E" - how a dropdown's entries are bound.</summary>
    public static string Hex(int i) => i.ToString("X", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The entry's place in its list and how many entries the list holds, or false.</summary>
    public static bool TryParse(string level, out int n, out int m)
    {
        n = m = -1;
        var mt = Level.Match(level ?? "");
        // "@2/3" gives 2 and 3; "@3/3" or "@0/0" is rejected and n and m go back to -1.
        if (mt.Success) { n = int.Parse(mt.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture); m = int.Parse(mt.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture); if (m >= 1 && n < m) return true; n = m = -1; }
        return false;
    }

    /// <summary>
    /// Which entry is bound to position n of a list of m: the names must be exactly 0…m-1 in hex, one
    /// each, else there is no answer and why says so.
    /// </summary>
    public static int Pick(IReadOnlyList<string> names, int n, int m, out string why)
    {
        why = ""; if (names == null || names.Count == 0) { why = "the menu has no entries: it does not line up with the game's list"; return -1; }
        if (n < 0 || n >= m) { why = $"position {n} is outside the game's list of {m}"; return -1; }
        // a dropdown binds exactly one name per entry
        if (names.Count != m)
        { why = $"the menu has {names.Count} entries, the game's list {m}: the menu does not line up with the game's list"; return -1; }
        // the count is not enough: the names must be 0…m-1, one each
        var want = Enumerable.Range(0, m).Select(Hex).ToHashSet();
        // With m 3: {"2","0","1"} passes; {"0","0","2"} fails on the duplicate, {"0","1","3"} on
        // "3".
        if (names.Any(x => x == null) || names.Distinct().Count() != m || !names.All(want.Contains))
        { why = "the menu's entries are not bound to 0…" + Hex(m - 1) + " (" + string.Join(",", names.Select(x => x ?? "?")) + "): the menu does not line up with the game's list"; return -1; }
        // The place within names, not n itself: names ["2","0","1"] and n 0 give 1.
        return names.ToList().IndexOf(Hex(n));
    }

    /// <summary>
    /// What clicking Add Bonus or Add Clause again does: under an index level, the remembered list if it is
    /// open and a failure if not; under any other level, finding it by its text as before.
    /// </summary>
    public static Again ClickAgain(string parentLevel, bool rememberedOpen)
    {
        // An index level never falls back to finding the list by its text.
        if (TryParse(parentLevel, out _, out _)) return rememberedOpen ? Again.Remembered : Again.Fail;
        return Again.ByText;
    }

    /// <summary>Whether an attempt should be checked at all: the target has to carry an expected answer and
    /// a level that speaks of a position in the game's own list.</summary>
    public static bool Checks(string level, string expect) => !string.IsNullOrWhiteSpace(expect) && TryParse(level, out _, out _);

    /// <summary>The read-back in one plain form: a JSON string unwrapped, a JSON array's or object's values
    /// joined by commas, any other text as it is. Returns null where nothing can be read: an empty read,
    /// a reference, or JSON that does not parse.</summary>
    public static string Canon(string read)
    {
        string s = (read ?? "").Trim();
        // A reference read names no value to compare.
        if (s.Length == 0 || s.StartsWith("ReferenceTypedValue")) return null;
        // a JSON string is unwrapped
        if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
        {
            // A string that is empty after trimming counts as nothing read.
            try { var v = JsonNode.Parse(s)?.GetValue<string>()?.Trim(); return string.IsNullOrEmpty(v) ? null : v; }
            catch { return null; }
        }
        // Plain text is returned trimmed, not parsed.
        if (s[0] != '{' && s[0] != '[') return s;
        try
        {
            // an object's values or an array's elements, in order
            var node = JsonNode.Parse(s);
            IEnumerable<JsonNode> vs = node is JsonObject o ? o.Select(kv => kv.Value)
                                     : node is JsonArray a  ? (IEnumerable<JsonNode>)a : null;
            if (vs == null) return null;
            string flat = string.Join(",", vs.Select(v =>
                v is JsonValue jv && jv.TryGetValue<string>(out var w) ? w : v?.ToJsonString()));
            // An empty array or object counts as nothing read.
            return flat.Length == 0 ? null : flat;
        }
        catch { return null; }
    }

    /// <summary>Whether the read-back names the same persistent state the definition asked for.
    /// Empty and un-identifiable both fail - an attempt that got no read back is an attempt that changed nothing.</summary>
    public static bool TypeMatches(string read, string expect)
    {
        // With nothing expected, every read-back matches.
        if (string.IsNullOrWhiteSpace(expect)) return true;
        string t = Canon(read);
        // An exact, case-sensitive comparison; only the expectation is trimmed here, the read-back
        // already was.
        return t != null && t == expect.Trim();
    }
}

using System.Collections.Generic;
using System.Linq;

namespace FmLlm;

/// <summary>"Why didn't my tab appear?": tracks which preferences panels were seen, where the
/// settings tab was added, and why it couldn't be added, for the tab's tooltip and the log.</summary>
internal static class SettingsTabDiag
{
    /// <summary>
    /// Same time units as the now passed to NoteFail; a repeat of one panel's same reason logs at
    /// most once per this span.
    /// </summary>
    public const float LogEvery = 60f;

    static readonly Dictionary<string, int> Seen = new();
    static readonly Dictionary<string, (string Why, float At)> Failing = new();
    static int _added;
    static string _lastAddedIn = "";

    public static void Reset()
    {
        Seen.Clear();
        Failing.Clear();
        _added = 0;
        _lastAddedIn = "";
    }

    public static void NoteSeen(string panelId)
    {
        // First sighting stores 1; the tooltip shows these as "id xN".
        Seen[panelId] = Seen.TryGetValue(panelId, out var n) ? n + 1 : 1;
    }

    public static void NoteAdded(string panelId)
    {
        _added++;
        _lastAddedIn = panelId;
        // A panel that took the tab drops out of the failing list, so the tooltip stops showing
        // its old reason.
        Failing.Remove(panelId);
    }

    /// <summary>Remembers why a visible preferences panel couldn't take the fold; returns a
    /// log line to emit (rate-limited per panel per reason) or null.</summary>
    public static string NoteFail(string panelId, string why, float now)
    {
        // Same panel, same reason, still inside LogEvery: stay quiet. A different reason logs at
        // once and restarts that panel's window.
        if (
            Failing.TryGetValue(panelId, out var prev)
            && prev.Why == why
            && now - prev.At < LogEvery
        )
            return null;
        Failing[panelId] = (why, now);
        return $"Settings tab not added: {panelId} is shown but {why}";
    }

    /// <summary>Distinct names, comma-joined, capped so a stray huge tree can't flood a bubble.</summary>
    public static string Join(IEnumerable<string> items, int max = 10, int maxChars = 320)
    {
        var names = items.Where(s => !string.IsNullOrEmpty(s)).Distinct().ToList();
        var out_ = string.Join(", ", names.Take(max)) + (names.Count > max ? $", … (+{names.Count - max})" : "");
        // Empty input gives "(nothing)". Past maxChars the text is cut and "…" appended, so the
        // result can be one char longer than maxChars. With 12 names and max 10, the text ends ",
        // … (+2)".
        return out_.Length <= maxChars ? (out_.Length == 0 ? "(nothing)" : out_) : out_.Substring(0, maxChars) + "…";
    }

    /// <summary>The tab's tooltip, right now.</summary>
    public static string Line()
    {
        var seen = Seen.Count == 0 ? "" : string.Join(", ", Seen.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key} x{kv.Value}"));
        var failing = Failing.Count == 0 ? "" : string.Join(" | ", Failing.OrderBy(kv => kv.Key).Select(kv => $"{kv.Key}: {kv.Value.Why}"));
        // Once the tab was added, the success line leads and current failures are only appended.
        if (_added > 0)
            return $"settings tab: added {_added} time(s), last in {_lastAddedIn}" + (failing.Length > 0 ? $"; not added now: {failing}" : "");
        if (Seen.Count == 0)
            return "settings tab: no preferences panel was shown to the plugin since the game started (Preferences not opened, or not seen)";
        return "settings tab: NOT added; preferences panels seen: " + seen + "; why: " + (failing.Length > 0 ? failing : "(no reason recorded)");
    }
}

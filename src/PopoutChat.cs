using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>The pop-out chat window's state, free of Il2Cpp: request, open window, heartbeat,
/// the draft left behind and the background setting written while it is open.</summary>
internal sealed class PopoutState
{
    /// <summary>
    /// Phases move None → Requested → Out → None. Only a requested window may enter.
    /// </summary>
    public enum AckResult { Entered, AlreadyOut, Left, Refused, NotOut }
    public enum Event { None, RequestTimedOut, BeatLost }

    /// <summary>
    /// Tick drops a request with no answer after 25 s, and an open window that has not beaten for
    /// 15 s.
    /// </summary>
    public const double RequestTimeoutS = 25.0;
    public const double BeatLostS = 15.0;

    private readonly object _l = new();
    private PopPhase _phase = PopPhase.None;
    private double _requestedAt;
    private double _beatAt;
    private bool? _savedBg;
    private bool _wroteBg;
    private bool _draftOpen;                  // a draft waiting for Send message (see Ack)
    private double _leftAt;
    public const double DraftWindowS = 20.0;  // how long a left-open draft still counts as a Send message press

    /// <summary>The window's answer: on enters a requested window (or refreshes an open one), a
    /// window that was never requested is refused; off leaves it.</summary>
    public AckResult Ack(bool on, double now)
    {
        lock (_l)
        {
            if (on)
            {
                // A repeated on from an open window only refreshes its heartbeat.
                if (_phase == PopPhase.Out) { _beatAt = now; return AckResult.AlreadyOut; }
                if (_phase != PopPhase.Requested) return AckResult.Refused;
                _phase = PopPhase.Out; _beatAt = now;
                return AckResult.Entered;
            }
            if (_phase == PopPhase.None) return AckResult.NotOut;
            // A draft typed in the window survives its closing: the caller offers Send message
            // for a while.
            if (_phase == PopPhase.Out) { _draftOpen = true; _leftAt = now; }
            // An off while only Requested returns Left without a draft, since no window was out.
            _phase = PopPhase.None;
            return AckResult.Left;
        }
    }

    /// <summary>Force the window closed: its draft is offered under Send message for a while.
    /// A pending request is dropped too. True only when a window was out.</summary>
    public bool Recall(double now = double.NaN)
    {
        lock (_l)
        {
            bool wasOut = _phase == PopPhase.Out;
            // NaN means no time was given, so the steady clock is read instead.
            if (wasOut) { _draftOpen = true; _leftAt = double.IsNaN(now) ? PopClock.Now : now; }
            _phase = PopPhase.None;
            return wasOut;
        }
    }

    /// <summary>Whether a left-open draft may still take Send message (once only: it is closed).</summary>
    public bool TakeDraft(double now)
    {
        lock (_l)
        {
            // For example, a draft left at 100.0 can still be taken at 120.0 (exactly 20 s) but
            // not at 120.1. A new request or an open window also blocks it.
            if (!_draftOpen || _phase != PopPhase.None || now - _leftAt > DraftWindowS) return false;
            _draftOpen = false; return true;
        }
    }

    public PopPhase Phase { get { lock (_l) return _phase; } }
    public double RequestedAt { get { lock (_l) return _requestedAt; } }

    /// <summary>Start a request; false if one is out or a window is open.</summary>
    public bool Request(double now)
    {
        lock (_l)
        {
            if (_phase != PopPhase.None) return false;
            _phase = PopPhase.Requested; _requestedAt = _beatAt = now;
            _draftOpen = false;             // a fresh request drops a stale draft
            return true;
        }
    }

    public void Beat(double now) { lock (_l) _beatAt = now; }

    /// <summary>The heartbeat check: expire a stale request, drop a dead window (it stops beating).</summary>
    public Event Tick(double now)
    {
        lock (_l)
        {
            // The phases exclude each other, so one Tick returns at most one event. A lost window
            // keeps its draft, as a closed one does.
            if (_phase == PopPhase.Requested && now - _requestedAt > RequestTimeoutS)
            { _phase = PopPhase.None; return Event.RequestTimedOut; }
            if (_phase == PopPhase.Out && now - _beatAt > BeatLostS) // a window that never beats again
            { _phase = PopPhase.None; _draftOpen = true; _leftAt = now; return Event.BeatLost; }
            return Event.None;
        }
    }

    /// <summary>Opening the window: remember the setting; true when it must be switched on, null when it already is.</summary>
    public bool? EnterBackground(bool current)
    {
        // ??= keeps the value from the first entry until LeaveBackground clears it. A repeated
        // entry therefore cannot overwrite the user's own value with the setting this class
        // switched on.
        lock (_l) { _savedBg ??= current; if (current) return null; _wroteBg = true; return true; }
    }

    /// <summary>Closing the window: the value to put back, but only if we wrote it and it is
    /// still on; null leaves the setting alone.</summary>
    public bool? LeaveBackground(bool current)
    {
        lock (_l)
        {
            // Both fields are cleared whatever the answer, so an entry is undone at most once. For
            // example, saved false, written and still on gives back false. If the user switched it
            // off meanwhile, the answer is null.
            var saved = _savedBg; var wrote = _wroteBg;
            _savedBg = null; _wroteBg = false;
            return saved.HasValue && wrote ? (current ? saved : null) : null;
        }
    }

    internal bool? SavedBackground { get { lock (_l) return _savedBg; } }
}

/// <summary>A draft handed over from the pop-out window. Free of Il2Cpp, unit-testable.</summary>
internal static class PopoutDraft
{
    public const int MaxChars = 600;

    /// <summary>Strip what does not belong in a drafted message: control characters other than
    /// line breaks and tabs, and broken surrogates; CRLF becomes LF. Bounds the length to
    /// MaxChars; a result of only whitespace is empty.</summary>
    public static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(Math.Min(s.Length, MaxChars));
        for (int i = 0; i < s.Length && sb.Length < MaxChars; i++)
        {
            char c = s[i];
            // CRLF keeps only the LF, and a lone CR becomes LF.
            if (c == '\r') { if (i + 1 < s.Length && s[i + 1] == '\n') continue; c = '\n'; }
            if (c == '\n' || c == '\t') { sb.Append(c); continue; }
            // 127 is DEL and 128 to 159 is the C1 control range.
            if (c < 32 || c == 127 || (c >= 128 && c <= 159)) continue;   // control characters
            if (char.IsHighSurrogate(c))     // keep a surrogate pair whole, so emoji are not mangled
            {
                // A pair is appended only when both halves fit, so the MaxChars cap never splits
                // it. A high surrogate without a low one after it is dropped.
                if (i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                { if (sb.Length + 2 > MaxChars) break; sb.Append(c).Append(s[i + 1]); i++; }
                continue;
            }
            // A low surrogate that gets here has no high surrogate before it.
            if (char.IsLowSurrogate(c)) continue;
            sb.Append(c);
        }
        string t = sb.ToString();
        // The text itself is returned untrimmed. Only a result made entirely of whitespace becomes
        // "".
        return t.Trim().Length > 0 ? t : "";
    }

    /// <summary>Merge a draft taken from the window into what was already typed here.</summary>
    public static string Merge(string existing, string draft)
    {
        if (string.IsNullOrEmpty(draft)) return existing ?? "";
        // "Hi  " with the draft "there" gives "Hi\nthere". An empty draft leaves existing as it
        // is, with null giving "".
        return string.IsNullOrWhiteSpace(existing) ? draft : existing.TrimEnd() + "\n" + draft;
    }
}

/// <summary>System notes in the transcript the pop-out window is built from. Free of Il2Cpp.</summary>
internal static class PopoutNotes
{
    /// <summary>Index of each system note (a line starting with 系统：) in the transcript, matched
    /// from the end, each index at most once; ascending.</summary>
    public static List<int> Find(IReadOnlyList<string> transcript, IEnumerable<string> notes)
    {
        var hit = new SortedSet<int>();
        foreach (var n in notes ?? Array.Empty<string>())
        {
            if (string.IsNullOrEmpty(n) || !n.StartsWith("系统：", StringComparison.Ordinal)) continue;
            // Matching runs from the end and skips lines already taken, so two equal notes map to
            // the two latest equal lines. A note with no free match adds nothing.
            for (int i = transcript.Count - 1; i >= 0; i--)
                if (!hit.Contains(i) && transcript[i] == n) { hit.Add(i); break; }
        }
        return new List<int>(hit);
    }

    /// <summary>An index after removing the given lines: lowered by the number removed before it.</summary>
    public static int Shift(int index, IReadOnlyList<int> removed)
    {
        // A negative index passes through unchanged.
        if (index < 0) return index;
        int n = 0;
        // Index 7 with removed [2, 5] becomes 5. A removed index equal to index is not counted, so
        // the result then points at the line that followed it.
        foreach (int r in removed) if (r < index) n++;
        return index - n;
    }

    /// <summary>Remove the given lines (ascending indices) from the transcript; out-of-range ones are skipped.</summary>
    public static void RemoveAt(List<string> transcript, IReadOnlyList<int> removed)
    {
        // Removing from the highest index down keeps the lower indices valid. This relies on the
        // indices being ascending.
        for (int i = removed.Count - 1; i >= 0; i--)
            if (removed[i] >= 0 && removed[i] < transcript.Count) transcript.RemoveAt(removed[i]);
    }
}

/// <summary>A cache of the pop-out window's built lines, keyed by content and kept for a short
/// while, so repeated polls do not rebuild an unchanged list. Free of Il2Cpp and unit-testable.</summary>
internal sealed class PopoutLinesCache
{
    public const int MaxLines = 150;
    public const double MaxAgeS = 2.0;

    private string _key = "";
    private double _at = double.NegativeInfinity;
    private object? _value;

    /// <summary>How many times the list was built.</summary>
    public int Builds { get; private set; }

    /// <summary>The list from the last build if the key is unchanged and it is younger than
    /// MaxAgeS; otherwise a new build, stored. A result of another type is rebuilt.</summary>
    public T Get<T>(string key, double now, Func<T> build) where T : class
    {
        // A null value with _at at negative infinity means the first call always builds. now >=
        // _at forces a rebuild if the clock reads earlier than the stored time.
        if (_value is T cached && key == _key && now - _at < MaxAgeS && now >= _at) return cached;
        var fresh = build();
        _value = fresh; _key = key; _at = now; Builds++;
        return fresh;
    }

    /// <summary>The lines from index from up to the end, with the language, in one string. A hash
    /// collision returns a possibly stale list for up to MaxAgeS.</summary>
    public static string Key(IReadOnlyList<string> lines, int from, string lang)
    {
        int h = 17;
        // int arithmetic wraps on overflow here, since C# is unchecked by default. String hash
        // codes differ between processes, so a key holds only within one run.
        for (int i = from; i < lines.Count; i++) h = h * 31 + (lines[i]?.GetHashCode() ?? 0);
        // from and Count are part of the key as well, so a collision also needs the same start and
        // the same length.
        return lang + "|" + from + "|" + lines.Count + "|" + h;
    }
}

/// <summary>A steady clock for the pop-out window's timeouts.</summary>
internal static class PopClock
{
    private static readonly long Start = Stopwatch.GetTimestamp();
    /// <summary>Seconds since the clock was first used, on a steady clock.</summary>
    public static double Now => (Stopwatch.GetTimestamp() - Start) / (double)Stopwatch.Frequency;
}

/// <summary>How a chat line (its speaker) and its text are presented in the pop-out window.</summary>
internal static class PopoutLine
{
    /// <summary>The kind of a speaker (system, the player, a native chat line, another person)
    /// and its group: agents and clubs, the board, staff and whole team, or a player.</summary>
    public static void Classify(string who, out string kind, out string group)
    {
        if (who == "系统") { kind = "sys"; group = ""; return; }
        // "我（…" counts as both mine and native, which gives "native". A speaker containing 原生 that
        // is not mine gives "native-other".
        bool mine = who == "我" || who.StartsWith("我（", StringComparison.Ordinal);
        bool native = who.StartsWith("我（", StringComparison.Ordinal) || who.Contains("原生");
        kind = mine ? native ? "native" : "me" : native ? "native-other" : "other";
        // Every kind except system gets a group, and "我" falls through to "player".
        group = who.StartsWith("经纪人", StringComparison.Ordinal) || who.StartsWith("俱乐部", StringComparison.Ordinal) ? "agent"
            : who.StartsWith("董事会", StringComparison.Ordinal) || who.StartsWith("职员", StringComparison.Ordinal)
                || who.StartsWith("全队", StringComparison.Ordinal) ? "org"
            : "player";
    }

    /// <summary>The style name of a notice line by its kind.</summary>
    public static string NoteName(string shownText) => ChatTextRules.NoteKind(shownText) switch
    {
        ChatTextRules.Note.Ok => "ok",
        ChatTextRules.Note.Warn => "warn",
        _ => "info",
    };

    /// <summary>The text as shown: other people's lines get clause breaks, the rest is shown as it is.</summary>
    public static string Shown(string kind, string? text) =>
        kind is "other" or "native-other" ? ChatTextRules.BreakClauses(text) : text ?? "";
}

/// <summary>Portrait helpers behind the chat's speaker images (free of Il2Cpp).</summary>
internal static class PortraitCore
{
    internal const int Person = 1; // UniqueIdType 1: the person behind a named chat
    internal const int Club = 3;             // UniqueIdType.Team

    /// <summary>The name of the element that shows a portrait.</summary>
    internal static string ElementName(string id) => "fmllm-portrait-" + id;

    /// <summary>Whether an image id is empty or one of the game's default images.</summary>
    internal static bool IsDefault(string id) =>
        string.IsNullOrWhiteSpace(id) || id.IndexOf("default", StringComparison.OrdinalIgnoreCase) >= 0;

    internal static bool IsPortraitName(string? name) =>
        name != null && name.StartsWith("fmllm-portrait-", StringComparison.Ordinal);

    /// <summary>A speaker bound to a portrait: a player or staff member with a known uid whose
    /// shown name equals the chat's context name.</summary>
    internal static bool IsBoundSpeaker(string who, string context, string kind, uint uid)
    {
        // uid 0 means no known person. Only the player and staff kinds can bind.
        if (uid == 0 || kind is not ("player" or "staff")) return false;
        who = (who ?? "").Trim(); context = (context ?? "").Trim();
        // Names are trimmed and compared ordinally, and an empty name never binds, even to an
        // empty context.
        return who.Length > 0 && string.Equals(who, context, StringComparison.Ordinal);
    }

    /// <summary>Which rows touch the visible area, widened by margin at each end. tops and heights
    /// are the rows' layout in order; first -1 is none.</summary>
    internal static (int first, int last) VisibleRange(IList<float> tops, IList<float> heights,
        float offset, float viewH, float margin)
    {
        int first = -1, last = -1;
        // Offset 100, viewH 300 and margin 50 give the range 50..450. A row with top 0 and height
        // 60 is included, and a row with top 460 ends the scan.
        float lo = offset - margin, hi = offset + viewH + margin;
        for (int i = 0; i < tops.Count; i++)
        {
            if (tops[i] + heights[i] < lo) continue;
            // This relies on tops ascending, and heights must have at least as many entries as
            // tops.
            if (tops[i] > hi) break;   // rows in order, the rest are below the area too
            if (first < 0) first = i;
            last = i;
        }
        return (first, last);
    }

    internal enum Step { Wait, Opaque, GiveUp }

    /// <summary>Waiting for a picture to load: opaque once it is there, giving up after MaxPolls polls.</summary>
    internal sealed class PendingImage
    {
        public int Polls { get; private set; }

        public const int MaxPolls = 8;
        public Step Poll(bool hasPicture)
        {
            if (hasPicture) return Step.Opaque;
            // With MaxPolls 8, polls 1 to 7 without a picture wait, the 8th gives up, and any
            // later poll gives up too. A picture that is found returns Opaque without counting a
            // poll.
            return ++Polls < MaxPolls ? Step.Wait : Step.GiveUp;
        }
    }

    /// <summary>Image ids per (type, uid), remembered for one generation; a new generation forgets all.</summary>
    internal sealed class IdCache
    {
        private readonly Dictionary<(int type, uint uid), string> _ids = new();
        private int _gen = int.MinValue;

        /// <summary>Calls to fetch so far.</summary>
        public int Fetches { get; private set; }

        /// <summary>All remembered answers (introspection and tests only).</summary>
        public int Count => _ids.Count;

        /// <summary>The remembered id for (type, uid) at generation, or fetch()'s answer, stored.
        /// A fetch that throws or returns null yields "", which is remembered too.</summary>
        public string Get(int generation, int type, uint uid, Func<string> fetch)
        {
            // Any change of generation, up or down, forgets every id.
            if (generation != _gen) { _ids.Clear(); _gen = generation; }
            if (_ids.TryGetValue((type, uid), out var cached)) return cached;
            Fetches++;
            string id;
            // A failing fetch is remembered as "" and is not retried until the generation changes.
            // Fetches counts failed calls too.
            try { id = fetch() ?? ""; }
            catch { id = ""; }
            _ids[(type, uid)] = id;
            return id;
        }
    }
}

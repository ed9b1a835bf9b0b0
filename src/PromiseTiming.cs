namespace FmLlm;

using System;
using System.Collections.Generic;

// When a cached promise look counts: a match carries for Grace seconds after it is taken, and the watcher keeps looking at every pass
// while an absent verdict still follows a recent match. A different table or a failed look kills the match at once.
// Pure on the comparison and the clock: the caller passes what it looked at, and the caller's argument to Verdict is the same clock.
internal static class PromiseTiming
{
    /// <summary>
    /// A match taken at 2 still counts at 7 and is refused at 7.1. Verdict and EveryFrame both
    /// treat an age equal to Grace as inside the window.
    /// </summary>
    public const double Grace = 5.0;

    public enum Look { None, Match, Differs, Absent, Failed }

    internal sealed class State
    {
        public Look Last = Look.None;
        public double GoodAt = -1;   // the last Match, in seconds; < 0: none that still counts
        public double LookAt = -1;   // the last look of any kind
        public string Why = "not checked yet";
    }

    // Fold one completed look into the state: a Match is remembered (and its time), an Absent keeps the last Match's time, every other
    // verdict kills it (GoodAt < 0) so a new match has to come before anything is trusted again. `why` is what a refusal would say.
    public static State After(State s, Look look, double now, string why)
    {
        // A new State every time, and the old one is left untouched. A null previous state means
        // no earlier match. Example: Match at 2, then Absent at 2.5, keeps GoodAt 2; a Differs at
        // 3.2 then sets it to -1.
        return new State
        {
            Last = look,
            GoodAt = look == Look.Match ? now : look == Look.Absent ? (s != null ? s.GoodAt : -1) : -1,
            LookAt = now,
            Why = why ?? ""
        };
    }

    // Null when a cached look the manager is acting on is reliable: the last verdict matched, or an absent verdict follows a match this close.
    // Otherwise the refusal text: the last verdict's own words, or why there is no match at all (never looked at, or the last match outlived its grace).
    public static string Verdict(State s, double now, double grace = Grace)
    {
        // The order matters: Differs and Failed are checked before the match time, so their own
        // words win even while a match is still inside the window.
        if (s == null || s.Last == Look.None) return "table not checked yet";
        if (s.Last == Look.Differs) return $"table differs: {s.Why}";
        if (s.Last == Look.Failed) return s.Why.Length > 0 ? s.Why : "check failed";
        // Reached by an Absent with no counted match before it.
        if (s.GoodAt < 0) return s.Why.Length > 0 ? s.Why : "promises page not open";
        double age = now - s.GoodAt;
        // Example: GoodAt 2 and now 7.1 give age 5.1 and a refusal quoting 5.1s. A stale Match
        // with no look since gets the "not looked at" text instead.
        if (age > grace) return s.Last == Look.Absent
            ? $"{(s.Why.Length > 0 ? s.Why : "promises page not open")} (last matching look {Math.Round(age, 1)}s ago)"
            : $"table not looked at for {Math.Round(age, 1)}s";
        return null;
    }

    // One pass, classified from what it saw, nothing else. Buttons hidden: exactly the registered rows, all labelled and drawn, is a
    // difference when the comparison found one and otherwise only absent (no new match); anything else is not on the promises page.
    // Buttons shown: a difference when the comparison found one, otherwise a match.
    public static (Look, string) Classify(bool toolOpen, bool promiseButtons, IDictionary<string, string> registered,
        IDictionary<string, string> visible, string compareWhy, bool oddRow = false)
    {
        // Checked before the null defaults. As an Absent it keeps a recent match rather than
        // killing it.
        if (!toolOpen) return (Look.Absent, "negotiation screen not open");
        compareWhy ??= "";
        registered ??= new Dictionary<string, string>();
        visible ??= new Dictionary<string, string>();
        if (!promiseButtons)
        {
            // Equal counts plus every registered label present means the two label sets are
            // identical. Nothing registered never counts as the same rows, and oddRow always fails
            // it.
            bool sameRows = !oddRow && registered.Count > 0 && visible.Count == registered.Count && registered.Keys.All(visible.ContainsKey);
            // A row counts as drawn with a label and a value, or without a value where the registered one is empty too.
            bool allMatch = sameRows && visible.All((kv) => kv.Key.Trim().Length > 0 && (kv.Value.Trim().Length > 0 || (registered.TryGetValue(kv.Key, out var rv) && rv.Trim().Length == 0)));
            // With the buttons hidden, any mismatch is taken as a page transition, so compareWhy
            // is ignored here and the earlier match is not killed.
            if (!sameRows || !allMatch) return (Look.Absent, "not on the promises page");
            // Rows exactly as registered without buttons never produce a new Match; at best they
            // keep the old one alive.
            return compareWhy.Length > 0
                ? (Look.Differs, compareWhy)
                : (Look.Absent, "promise buttons not shown (the rows are as registered)");
        }
        if (compareWhy.Length > 0) return (Look.Differs, compareWhy);
        return (Look.Match, "");
    }

    // A shown old button bar stands as it is; when the negotiation node contradicts it and no reason was given, the reason says so.
    public static (bool, string) WithStage(bool oldButtons, bool stageOk, string why)
    {
        why ??= "";
        // Only the reason changes; the button flag passes through as given.
        if (oldButtons && !stageOk && why.Length == 0) why = "negotiation node says terms";
        return (oldButtons, why);
    }

    // Whether the file is to be looked at every frame: an absent verdict that is still reliable (a match inside the window follows it, and nothing
    // this class saw killed it since: a different table, a failed look).
    public static bool EveryFrame(State s, double now, double grace = Grace)
    {
        // A Match itself does not switch on per-frame looks; only an Absent riding on a match
        // inside the window does.
        return s != null && s.Last == Look.Absent && s.GoodAt >= 0 && now - s.GoodAt <= grace;
    }

    /// <summary>
    /// Returns the description of every check that failed; an empty list means all passed.
    /// </summary>
    internal static List<string> SelfTest()
    {
        var bad = new List<string>();
        void Chk(bool ok, string what) { if (!ok) bad.Add(what); }

        var s = new State();
        Chk(Verdict(s, 0) != null, "nothing looked at: refused");
        s = After(s, Look.Absent, 1, "not on the promises page");
        Chk(Verdict(s, 1) != null && !EveryFrame(s, 1), "absent with no match before: refused, no per-frame looks");
        s = After(s, Look.Match, 2, "");
        Chk(Verdict(s, 2) == null && Verdict(s, 6.9) == null, "a match counts for 5 s (a long frame on a slow PC)");
        Chk(Verdict(s, 7.1) != null, "a match 5.1 s old: refused");
        var gone = After(s, Look.Absent, 2.5, "not on the promises page");
        Chk(Verdict(gone, 3) == null, "the buttons gone for a moment after the click: the match still counts (the 0.29.0 refusal)");
        Chk(EveryFrame(gone, 3), "meanwhile the page is looked at every frame");
        Chk(Verdict(gone, 7.5) != null && !EveryFrame(gone, 7.5), "absent beyond the grace: refused, back to every 15 frames");
        var more = After(gone, Look.Absent, 3, "negotiation screen not open");
        Chk(more.GoodAt == 2 && Verdict(more, 4) == null, "more absent looks keep the time of the last match, not their own");
        var differs = After(more, Look.Differs, 3.2, "出场时间: 轮换球员 (registered 常规首发)");
        Chk(Verdict(differs, 3.3) != null && differs.GoodAt < 0, "a different table refuses at once");
        var undone = After(differs, Look.Absent, 3.4, "not on the promises page");
        Chk(Verdict(undone, 3.5) != null, "absent after a different table: still refused (the match was undone)");
        var failed = After(After(s, Look.Match, 4, ""), Look.Failed, 4.1, "check failed: boom");
        Chk(Verdict(failed, 4.2) != null && failed.GoodAt < 0, "a failed look refuses (the page may be up and changed)");
        Chk(Verdict(After(undone, Look.Match, 5, ""), 5.1) == null, "the table back as registered: allowed again");

        var reg = new Dictionary<string, string> { ["出场时间"] = "常规首发", ["开始日期"] = "立即", ["保证球员出任喜欢的位置"] = "" };
        var same = Rows(("出场时间", "常规首发"), ("开始日期", "立即"), ("保证球员出任喜欢的位置", ""));
        (Look, string) notOnPage = (Look.Absent, "not on the promises page");
        Chk(Classify(false, false, reg, same, "").Item1 == Look.Absent, "no negotiation screen: absent");
        var seen = Classify(true, true, reg, same, "");
        Chk(seen.Item1 == Look.Match && seen.Item2 == "", "buttons and rows as registered: match");
        Chk(Classify(true, true, reg, Rows(("出场时间", "轮换球员"), ("开始日期", "立即"), ("保证球员出任喜欢的位置", "")), "出场时间: 轮换球员").Item1 == Look.Differs,
            "buttons, a value changed: differs");
        Chk(Classify(true, true, reg, Rows(("出场时间", "常规首发")), "开始日期 removed").Item1 == Look.Differs, "buttons, a row missing: differs (as before)");
        Chk(Classify(true, false, reg, Rows(("出场时间", "轮换球员"), ("开始日期", "立即"), ("保证球员出任喜欢的位置", "")), "出场时间: 轮换球员").Item1 == Look.Differs,
            "buttons hidden, exactly the registered rows, a value changed: differs");
        var hidden = Classify(true, false, reg, same, "");
        Chk(hidden.Item1 == Look.Absent && hidden.Item2.Contains("buttons"), "buttons hidden, rows as registered: only absent (no new match)");
        Chk(Classify(true, false, reg, Rows(("出场时间", "轮换球员"), ("开始日期", "立即")), "保证球员出任喜欢的位置 removed") == notOnPage,
            "transition: a row already taken down");
        Chk(Classify(true, false, reg, Rows(("出场时间", "常规首发"), ("开始日期", "立即"), ("保证球员出任喜欢的位置", ""), ("周薪", "€30万")), "周薪: not registered") == notOnPage,
            "transition: mixed with a terms row");
        Chk(Classify(true, false, reg, Rows(("周薪", "€30万"), ("合同长度", "2年")), "出场时间 removed") == notOnPage,
            "the terms page: not on the promises page");
        Chk(Classify(true, false, reg, Rows(("出场时间", ""), ("开始日期", "立即"), ("保证球员出任喜欢的位置", "")), "出场时间:  (registered 常规首发)") == notOnPage,
            "transition: a value not drawn yet");
        Chk(Classify(true, false, reg, Rows(("出场时间", "常规首发"), ("开始日期", "立即"), ("保证球员出任喜欢的位置", "")), "a row without a label shows 立即", true) == notOnPage,
            "transition: a row without its label");
        Chk(Classify(true, false, reg, Rows(("出场时间", "常规首发"), ("开始日期", "立即"), (" ", "x")), "") == notOnPage,
            "transition: an empty label");
        Chk(Classify(true, false, reg, new Dictionary<string, string>(), "") == notOnPage
            && Classify(true, false, new Dictionary<string, string>(), same, "") == notOnPage,
            "no rows / nothing registered: not on the page");
        Chk(Classify(true, false, reg, Rows(("出场时间", "常规首发"), ("开始日期", "立即"), ("保证球员出任喜欢的位置", "")), "").Item1 == Look.Absent,
            "a promise registered without a value shows none: that is drawn, not a transition");
        Chk(After(After(new State(), Look.Match, 1, ""), hidden.Item1, 2, hidden.Item2).GoodAt == 1,
            "rows as registered without buttons keep the last match's time");
        Chk(After(After(new State(), Look.Match, 1, ""), Look.Absent, 2, "not on the promises page").GoodAt == 1,
            "a transition frame keeps the last match too");
        return bad;
    }

    /// <summary>
    /// A label given twice keeps its last value.
    /// </summary>
    internal static Dictionary<string, string> Rows(params (string, string)[] kv)
    {
        var rows = new Dictionary<string, string>();
        foreach (var (label, value) in kv) rows[label] = value;
        return rows;
    }
}

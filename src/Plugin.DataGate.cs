using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace FmLlm;

//   When more than one way can answer a question, both answers are compared and the outcomes are counted, so that a safe answer is used instead
//   of a wrong one. Tiers: unverified / ok / failed, with the counts on /datagate/status; when failed, the old way is used.
internal static class DataGate
{
    /// <summary>
    /// Off is never stored: State and Status report it only while the toggle is off, and the stored
    /// tier is kept underneath. The structure readers report finer states: NotReady (nothing to read yet),
    /// Pending (read, not yet confirmed by the elements), Confirmed (read and confirmed), Mismatch (read, does not fit).
    /// </summary>
    internal enum St { Off, Unverified, Ok, Failed, NotReady, Pending, Confirmed, Mismatch }

    /// <summary>
    /// One reader's counts and tier. Last keeps at most the 8 newest difference lines, and Gen
    /// int.MinValue means no generation was given.
    /// </summary>
    sealed class Feature
    {
        public string Name;
        public int Agree, OldNone, NewNone, Differ;
        public ConfigEntry<bool> On;
        public St State = St.Unverified;
        public string Why = "";
        public int Gen = int.MinValue;
        public readonly Dictionary<string, int> Watched = new(StringComparer.Ordinal);
        public readonly List<string> Last = new();
    }
    static readonly object Lock = new();
    static readonly Dictionary<string, Feature> Features = new(StringComparer.Ordinal);

    // A null description means the reader gets no config toggle.
    static readonly Dictionary<string, string> Known = new(StringComparer.Ordinal)
    {
        ["gamedate"] = "Game date read from the game's memory (checked against an inbox item's own date) instead of the title bar's text.",
        ["msgage"] = null,
        ["offertype"] = "Transfer offer form: loan or transfer from the offer's TransferOfferType (checked against the form's element names) beside its headings' words.",
        ["offerhead"] = "Transfer offer form: the other club and the player from the offer's bindings (checked by which side is the manager's club) beside the \"To:\" line's words.",
        ["negostage"] = "Contract negotiation: promises page or terms page by the negotiation binding node's type beside the buttons' words.",
        ["playtime"] = "Promises page: the playing time compared by the game's value (lower than registered = no match) beside the level names; it can only say no.",
        ["inboxtype"] = null,
        ["contractlen"] = "Contract terms page: the contract length from the game's start / end dates (checked against the end dates the game allows) beside the length row's words; it can only say no.",
        ["rowvalue"] = "Contract terms page: each amount as the game holds it (the row's own binding) beside the number read from the table; a difference over 0.5% can only say no.",
        ["offerclause"] = null,
        ["menupick"] = null,
        ["menubutton"] = "Contract table / offer form: the add bonus / add clause / add buttons also found by the elements around them (AddBonusSelectedValue, fees-add-dropdown ...) beside their words; the words' button wins when both find one, and the elements alone are used only in a game language the words don't cover.",
        ["boardtopic"] = null,
        ["offeramount"] = null,
        ["consent.loan"] = null,
        ["retract"] = "Taking back a chat line cancels a contract / promises registration made after that line (by when it was made), not only when the line's words say \"registered\"."
    };

    static Feature Get(string name)
    {
        lock (Lock)
        {
            if (Features.TryGetValue(name, out var f)) return f;
            f = new Feature { Name = name };
            // This reader reads nothing from the game, so it starts Ok; every other reader starts
            // Unverified.
            if (name == "retract")
            {
                f.State = St.Ok;
                f.Why = "our own record of when it was registered: nothing read from the game";
            }
            // A toggle is bound only if Plugin.Instance exists when the reader is first asked for.
            // Because the feature is cached, one made earlier never gets a toggle and counts as
            // on. A failed bind is ignored the same way.
            try
            {
                if (Plugin.Instance != null && Known.TryGetValue(name, out var desc) && desc != null)
                    f.On = Plugin.Instance.Config.Bind("DataRead", name, true, desc);
            }
            catch { }
            Features[name] = f;
            return f;
        }
    }

    /// <summary>
    /// A reader with no toggle always counts as on.
    /// </summary>
    internal static bool On(string name) { var f = Get(name); return f.On == null || f.On.Value; }

    // Usable only while the toggle is on, the state is Ok and, when a generation is given, it is the one the state was set for.
    internal static bool Usable(string name, int gen = int.MinValue)
    {
        var f = Get(name);
        if (!On(name)) return false;
        // The default gen skips the generation check. A given gen must equal the one passed to the
        // last Set.
        lock (Lock) return f.State == St.Ok && (gen == int.MinValue || f.Gen == gen);
    }

    // The reader's current state. [DataRead] <name> = false makes it Off.
    internal static St State(string name) { var f = Get(name); if (!On(name)) return St.Off; lock (Lock) return f.State; }

    // why: one short line for /datagate/status, not a secret.
    internal static void Set(string name, St st, string why = "", int gen = int.MinValue)
    {
        var f = Get(name);
        bool changed;
        // A change in gen alone still stores the new gen, but it is not treated as a change, so
        // nothing is logged.
        lock (Lock) { changed = f.State != st || f.Why != (why ?? ""); f.State = st; f.Why = why ?? ""; f.Gen = gen; }
        // Repeating the same state and reason logs nothing and counts no further failed metric.
        if (!changed) return;
        if (st == St.Failed)
        {
            Plugin.L.LogWarning($"DataGate {name}: failed ({why}); the old way is used");
            Metrics.Count(MetricsCore.DataGateKey(name, "failed"), 1L);
            return;
        }
        Plugin.L.LogInfo($"DataGate {name}: {st}" + (string.IsNullOrEmpty(why) ? "" : $" ({why})"));
    }

    //   Compare and count in the same call.
    //   Called as DataGate.Compare("name", memoryValue, oldReaderValue) → "agree" / "differ" / "oldnone" / "newnone" / "none"; context is a short hint shown with a difference.
    internal static string Compare(string name, string newV, string oldV, string ctx = "")
    {
        bool nv = !string.IsNullOrEmpty(newV), ov = !string.IsNullOrEmpty(oldV);
        // Empty counts as missing. For example new "3" with old "" gives "oldnone", meaning only
        // the new way answered.
        string o = nv && ov ? (newV == oldV ? "agree" : "differ") : nv ? "oldnone" : ov ? "newnone" : "none";
        Count(name, o, newV, oldV, ctx);
        return o;
    }

    //   The same pair of values as last time for this reader counts once; a changed pair is compared and counted again.
    //   The state is not decided here (Set).
    internal static string Watch(string name, string newV, string oldV, string ctx = "")
    {
        // The cache holds one pair per reader, and null and "" are the same value. A repeated pair
        // returns the cached outcome without counting again.
        lock (Lock) if (Seen.TryGetValue(name, out var w) && w.new0 == (newV ?? "") && w.old0 == (oldV ?? "")) return w.outcome;
        string outcome = Compare(name, newV, oldV, ctx);
        lock (Lock) Seen[name] = (newV ?? "", oldV ?? "", outcome);
        return outcome;
    }
    static readonly Dictionary<string, (string new0, string old0, string outcome)> Seen = new(StringComparer.Ordinal);

    static void Count(string name, string o, string newV, string oldV, string ctx, int n = 1)
    {
        (newV, oldV, ctx) = DataGatePrivacy.Shown(name, newV, oldV, ctx);
        var f = Get(name);
        lock (Lock)
        {
            switch (o)
            {
                case "agree": f.Agree += n; break;
                case "oldnone": f.OldNone += n; break;
                case "newnone": f.NewNone += n; break;
                case "differ":
                    f.Differ += n;
                    f.Last.Add($"{DateTime.Now:HH:mm:ss} new={Cut(newV)} old={Cut(oldV)}" + (string.IsNullOrEmpty(ctx) ? "" : " " + Cut(ctx)));
                    if (f.Last.Count > 8) f.Last.RemoveAt(0);
                    break;
                case "none": break;
                default:
                    // Other outcomes (such as "unverified_*") are only watched: they don't change the main counts or the feature's tier.
                    f.Watched[o] = (f.Watched.TryGetValue(o, out var c) ? c : 0) + n;
                    // An unverified difference still goes into Last, marked as not used, so it
                    // shows on /datagate/status.
                    if (o == "unverified_differ")
                    {
                        f.Last.Add($"{DateTime.Now:HH:mm:ss} (unverified, not used) new={Cut(newV)} old={Cut(oldV)}" + (string.IsNullOrEmpty(ctx) ? "" : " " + Cut(ctx)));
                        if (f.Last.Count > 8) f.Last.RemoveAt(0);
                    }
                    break;
            }
        }
        // The log and the metric run outside the lock. The logged values are the ones replaced for
        // privacy.
        if (o == "differ") { Plugin.L.LogInfo($"DataGate {name}: the two ways differ: new={Cut(newV)} old={Cut(oldV)} {Cut(ctx)} (the safer answer is used)"); Metrics.Count(MetricsCore.DataGateKey(name, "differ"), n); }
    }

    /// <summary>
    /// Keeps at most 80 characters. A 100-character value becomes its first 80 plus "…".
    /// </summary>
    static string Cut(string s) => s == null ? "" : (s.Length > 80 ? s[..80] + "…" : s);

    internal static Dictionary<string, object> Status()
    {
        foreach (var k in Known.Keys) Get(k);       // show every known feature, even one nothing has reported yet
        lock (Lock) return Features.Values.OrderBy(f => f.Name).ToDictionary(f => f.Name, f => (object)new Dictionary<string, object>
        {
            ["on"] = f.On == null || f.On.Value,
            ["state"] = (f.On != null && !f.On.Value ? St.Off : f.State).ToString().ToLowerInvariant(),
            ["why"] = f.Why, ["gen"] = f.Gen == int.MinValue ? null : (object)f.Gen,
            ["agree"] = f.Agree, ["oldNone"] = f.OldNone, ["newNone"] = f.NewNone, ["differ"] = f.Differ,
            ["watched"] = new Dictionary<string, int>(f.Watched), ["last"] = f.Last.ToList()
        });
    }

    static string S(Dictionary<string, string> q, string k) => q.TryGetValue(k, out var v) ? v : "";

    internal static string Route(string path, Dictionary<string, string> q) => path switch
    {
        "/datagate/status" => Json.Ok(Status()),
        // Counts an outcome reported from outside:
        //   name=<reader> outcome=[unverified_]agree|oldnone|newnone|differ|none new=<memory value> old=<other way's value> [n=1] [ctx=<hints>]
        "/datagate/report" => ((Func<string>)(() =>
        {
            // Only known readers are accepted, so a report cannot create a new feature entry.
            string name = S(q, "name"); if (!Known.ContainsKey(name)) return Json.Err("unknown reader " + name);
            // The prefix is stripped only to validate. The full outcome is counted, so
            // "unverified_agree" goes to Watched and not to Agree.
            string outcome = S(q, "outcome"), core = outcome.StartsWith("unverified_") ? outcome["unverified_".Length..] : outcome;
            if (core is not ("agree" or "oldnone" or "newnone" or "differ" or "none")) return Json.Err("outcome?");
            // A missing, unparsable or out-of-range n (outside 1..999999) counts as 1.
            int n = int.TryParse(S(q, "n"), out var nn) && nn > 0 && nn < 1000000 ? nn : 1;
            Count(name, outcome, S(q, "new"), S(q, "old"), S(q, "ctx"), n);
            return Json.Ok("counted");
        }))(),
        //   name=<reader> state=ok|failed|unverified [why=<one line>] [gen]; answers the resulting state, which is off while the toggle is off.
        "/datagate/state" => ((Func<string>)(() =>
        {
            string name = S(q, "name"); if (!Known.ContainsKey(name)) return Json.Err("unknown reader " + name);
            var st0 = S(q, "state");
            if (st0 is not ("ok" or "failed" or "unverified")) return Json.Err("state?");
            var st = st0 == "ok" ? St.Ok : st0 == "failed" ? St.Failed : St.Unverified;
            // Without a parsable gen, the current GameData.Generation is used, so an ok set here
            // is usable only in that generation.
            Set(name, st, S(q, "why"), int.TryParse(S(q, "gen"), out var g) ? g : GameData.Generation);
            // The answer is the effective state. It says off while the toggle is off even though
            // the requested state was stored.
            return Json.Ok(State(name).ToString().ToLowerInvariant());
        }))(),
        // Observe only: reads the currently open offer / negotiation form on the main thread without changing anything.
        "/datagate/probe" => Runner.RunOnMain(() =>
        {
            var o = new Dictionary<string, object>();
            // Any exception is returned in the error field alongside whatever was already read.
            try
            {
                var offer = OfferUi.Tool();
                if (offer != null)
                {
                    var (kind, kindChecked) = OfferData.KindChecked(offer);
                    var (club, player, headerChecked) = OfferData.Header(offer);
                    o["offer"] = new Dictionary<string, object>
                    {
                        ["kind"] = kind, ["kindChecked"] = kindChecked,
                        ["loanElements"] = OfferData.LoanElements(offer.El),
                        ["club"] = club, ["player"] = player, ["headerChecked"] = headerChecked,
                        ["wordsLoan"] = OfferUi.IsLoanFormText(offer.El),
                        ["wordsHeader"] = OfferUi.Header(offer.El).Item1
                    };
                }
                var nd = NegoUi.Tool();
                if (nd != null) o["nego"] = NegoStage.FromRows(NegoUi.Rows(nd.El));
            }
            catch (Exception e) { o["error"] = e.Message; }
            return Json.Ok(o);
        }, 10000),
        // The game's date as memory holds it, read on the main thread.
        "/gamedate" => Runner.RunOnMain(() => Json.Ok(GameClock.Read()), 10000),
        _ => Json.Err("unknown route " + path),
    };
}

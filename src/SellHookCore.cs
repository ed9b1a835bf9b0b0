using System;
using System.Collections.Generic;

namespace FmLlm;

// Pure helpers behind the sale popup hook: matching a registered reply to the game's own bid and ask,
// the price bounds the game checks, and the register's state changes (each taken under the register's lock).
// The decision point returns 1 for an accept.
internal static class SellHookCore {
    internal const int NormalBidFloor = 5001;   // below this bid the ceiling is simply twice the bid
    internal const float CapK = 1.15f;
    internal const double AcceptSlack = 1.05;
    internal const double MaxvSlack = 1.25;

    internal sealed class Reg {
        public int Id;
        public volatile string State = "registered"; // registered -> deciding | cancelled -> used | unconfirmed | void
        public string Why = "";                  // recording why it was discarded
        public uint Uid;
        public long Person;
        public int Buyer, Seller, Gen;           // Seller <= 0 matches any seller
        public long Ask, Bid;                    // as shown in the popup
        public DateTime Created, Expires;
        public volatile bool Cancelled, Announced;
        public int BidInternal, AskInternal;     // what the game decided with
        public string Result = "";
        /// <summary>
        /// int.MinValue marks a limit that was never recorded; Show prints it as "-".
        /// </summary>
        public int MaxvOrig = int.MinValue, MaxvGiven = int.MinValue, ExtraOrig = int.MinValue, ExtraGiven = int.MinValue;
    }

    // The observation data for one D2DC40 pass: what was seen inside the scope, and the return it gave.
    internal sealed class Scope {
        public Reg Reg;
        public string Outcome = "", Note = "";
        public int NewFee = int.MinValue;
        public long Offer, Counter, Bid, Ask;
        public int DepthMaxv, DepthExtra;
        public bool MaxvDone, ExtraDone;
        /// <summary>
        /// Stays -1 until Settle stores the normalized decision result.
        /// </summary>
        public int Ret = -1;
        public long OutcomeRet;
    }

    internal sealed class ScopeSlot {
        public Scope Current;
        /// <summary>
        /// Returns the scope it replaces; hand that back to Leave so nested passes restore the
        /// outer scope in reverse order.
        /// </summary>
        public Scope Enter(Scope s) {
            Scope prev = Current;
            Current = s;
            return prev;
        }
        public void Leave(Scope prev) { Current = prev; }
    }

    internal static bool Cancel(Reg r, string why) {
        lock (r) {
            if (r.State != "registered" && r.State != "deciding") return false;
            r.Cancelled = true;
            r.Why = why;
            // A cancel while deciding leaves the state alone and only sets Cancelled; SettleLocked
            // then turns a pass with no decision into "cancelled".
            if (r.State == "registered") r.State = "cancelled";
            return true;
        }
    }

    internal static bool BeginDecide(Reg r) {
        lock (r) {
            if (r.State != "registered" || r.Cancelled) return false;
            r.State = "deciding";
            return true;
        }
    }

    internal static bool Fail(Reg r, string result) {
        lock (r) {
            if (r.State != "registered" && r.State != "deciding") return false;
            r.Why = "plugerr";
            r.Result = result;
            r.State = "void";
            return true;
        }
    }

    internal static bool Void(Reg r, string why, string result) {
        lock (r) {
            // Unlike Fail, this refuses a register that is already deciding or has been cancelled.
            if (r.State != "registered" || r.Cancelled) return false;
            r.Why = why;
            r.Result = result;
            r.State = "void";
            return true;
        }
    }

    static void SettleLocked(Scope s, long decideRet) {
        Reg r = s.Reg;
        int normalized = DecideResult(decideRet);
        s.Ret = normalized;
        // Ret is stored even when a Fail or an earlier settle has moved the register on; only a
        // register still deciding is settled. Callers must hold the register's lock.
        if (r.State != "deciding") return;

        string origText = $"maxv {Show(r.MaxvOrig)} → {Show(r.MaxvGiven)}, extra {Show(r.ExtraOrig)} → {Show(r.ExtraGiven)}, D2DC40 returned {normalized}";
        bool priceChecksDone = s.MaxvDone && s.ExtraDone;
        string note = s.Note.Length > 0 ? $" ({s.Note})" : "";
        // A return that contradicts what was observed parks the register as unconfirmed rather
        // than used or void. A "raise" is not checked against the return.
        if ((s.Outcome == "accept" && normalized != 1)
            || (s.Outcome == "withdraw" && normalized == 1)
            || (s.Outcome == "" && normalized == 1)) {
            r.Why = "unconfirmed";
            string observed = s.Outcome == "accept" ? "the accept path was seen"
                : s.Outcome == "withdraw" ? "a withdraw was seen"
                : priceChecksDone ? "nothing was seen after the price checks (an accept or the buyer's raised bid: both return 1)"
                : "nothing was seen and the price checks were not reached";
            r.Result = $"unconfirmed: {observed} but D2DC40 returned {normalized}{note}; {origText}";
            r.State = "unconfirmed";
            return;
        }
        switch (s.Outcome) {
            case "accept":
                r.State = "used";
                r.Result = $"accepted: new bid {(s.NewFee == int.MinValue ? "-" : s.NewFee.ToString())} (ask {s.Ask}){note}; {origText}";
                return;
            case "withdraw":
            case "raise":
                r.Why = s.Outcome == "withdraw" ? "withdrawn" : "raised";
                r.Result = $"{(s.Outcome == "withdraw" ? "withdrawn" : $"the buyer bid {s.NewFee} instead")} (ret 0x{s.OutcomeRet:X}); {origText}";
                r.State = "void";
                return;
            default:
                r.Result = $"no decision seen{note}; {origText}";
                // An open decision that a player cancel raced past first keeps the cancel's reason.
                if (r.Cancelled) { r.Why = r.Why.Length > 0 ? r.Why : "cancelled"; r.State = "cancelled"; }
                else r.State = "registered";
                return;
        }
    }

    static string Show(int v) { return v == int.MinValue ? "-" : v.ToString(); }

    internal static void Settle(Scope s, long decideRet) {
        // This is the same lock that Cancel, BeginDecide, Fail and Void take, so a settle cannot
        // interleave with them.
        lock (s.Reg) SettleLocked(s, decideRet);
    }

    internal static long Ceiling(long bid) {
        if (bid <= 0) return 0;
        long main = 2 * bid;
        // The float product is truncated before the slack is applied. Bid 10000 gives 11500 × 1.05
        // = 12075, under 2 × 10000. Bid 5000 still gets 10000, so the ceiling drops at the floor.
        if (bid >= NormalBidFloor) main = Math.Min(main, (long)Math.Floor((long)(bid * CapK) * AcceptSlack));
        return main;
    }

    // The internal ask expected from the internal bid and the popup's shown ask-to-bid ratio, rounded.
    internal static long ExpectedAsk(long bidInternal, long askShown, long bidShown) {
        // Example: internal bid 1000, shown ask 1500 and shown bid 1200 give 1250. Any input that
        // is not positive gives -1.
        if (bidInternal <= 0 || askShown <= 0 || bidShown <= 0) return -1;
        return (long)Math.Round((double)bidInternal * askShown / bidShown);
    }

    internal static long AskTolerance(long expected, long bidShown) {
        if (expected <= 0 || bidShown <= 0) return 0;
        // The tolerance is 2 + ceil(expected / shown bid), or expected / 2000 if that is larger.
        // Expected 1250 with shown bid 1200 allows ±4; 10,000,000 with 1,000,000 allows ±5000.
        return Math.Max(2 + (expected + bidShown - 1) / bidShown, expected / 2000);
    }

    internal static bool AskMatches(long bidInternal, long askInternal, long askShown, long bidShown) {
        if (bidInternal <= 0 || askInternal <= 0 || askShown <= 0 || bidShown <= 0) return false;
        long expected = ExpectedAsk(bidInternal, askShown, bidShown);
        return expected > 0 && Math.Abs(askInternal - expected) <= AskTolerance(expected, bidShown);
    }

    internal static long MaxvNeed(long ask, long bid) {
        // ceil(ask / 1.25) + 1 plus a small rounding allowance, and at least bid+1.
        return Math.Max((long)Math.Ceiling(ask / MaxvSlack) + 1 + ask / 4000000, bid + 1);
    }

    internal static int MaxvFor(int orig, long ask, long bid) {
        long need = MaxvNeed(ask, bid);
        // This only ever raises the original, capped at int.MaxValue.
        return orig < need ? (int)Math.Min(int.MaxValue, need) : orig;
    }

    internal static bool BidHasTerms(long bidTotal, long bidFee) {
        // A fee of zero or less, or a total equal to the fee, means no extra terms.
        return bidFee > 0 && bidTotal != bidFee;
    }

    internal static int ExtraFor(int orig, long ask, int maxvHeld) {
        long need = Math.Min(int.MaxValue, ask) - maxvHeld;
        // This never lowers the original, and the cap keeps maxvHeld plus the result within int.
        // Example: ask 1,000,000 with 800,001 held needs 199,999.
        return orig >= need ? orig : (int)Math.Min(maxvHeld > 0 ? int.MaxValue - maxvHeld : int.MaxValue, need);
    }

    // bot status: disabled, a failure (prefixed "failed"), or ok.
    internal static string Word(bool on, string located, string status) {
        if (!on) return "disabled";
        if (located != null) return located.StartsWith("failed") ? located : $"failed: {located}";
        return status != null && status.StartsWith("failed") ? status : "ok";
    }

    // Install all of these or none: earlier patches are put back in reverse order if a later one fails.
    internal static string AllOrNone(IList<(string Name, Func<Action> Apply)> steps) {
        var undo = new List<Action>();
        foreach (var (name, apply) in steps) {
            try {
                // A step with nothing to undo still gets a no-op, so rollback walks every applied
                // step.
                undo.Add(apply() ?? delegate { });
            } catch (Exception ex) {
                // Only completed steps are undone, newest first. A step that throws has no undo
                // entry, and an undo that throws does not stop the rest.
                for (int k = undo.Count - 1; k >= 0; k--) { try { undo[k](); } catch { } }
                return $"failed: {name}: {ex.Message}";
            }
        }
        return null;
    }

    // The first waiting register for this person and buyer (and seller, when known); code names why it
    // may not be used: a reload, expiry, an ask that does not match the popup, or an ask over the ceiling.
    internal static Reg Find(Reg[] regs, long person, int buyer, int seller, long bidInternal, long askInternal, int gen, DateTime now, out string code) {
        code = null;
        foreach (var r in regs) {
            // State is read here without the lock, so a register found here must still pass
            // BeginDecide.
            if (r.State == "registered" && r.Person == person && r.Buyer == buyer
                && (r.Seller <= 0 || r.Seller == seller)) {
                // The register is returned even when a code is set, and no later register is
                // tried. The first failing check, in this order, names the code.
                if (r.Gen != gen) code = "reload";
                else if (now > r.Expires) code = "expired";
                else if (!AskMatches(bidInternal, askInternal, r.Ask, r.Bid)) code = "ask";
                else if (askInternal > Ceiling(bidInternal)) code = "ceiling";
                return r;
            }
        }
        return null;
    }

    // Only the outermost, not yet handled pass reached from the decision with a sound frame may be adjusted.
    internal static bool Adjustable(Scope s, bool outermost, bool done, bool fromDecision, bool frameOk) {
        return s != null && outermost && !done && fromDecision && frameOk;
    }

    // The decision's result is the low byte of the 64-bit return.
    internal static int DecideResult(long ret) {
        // Example: 0x1_0000_0001 gives 1; -1 gives 255.
        return (int)unchecked(ret & 0xFF);
    }
}

using System;
using System.Collections.Generic;

namespace FmLlm;

/// <summary>Pure decisions about the native chat card. This class uses no game types, so
/// SelfTest can run anywhere.
/// Verify(): the object at the remembered address must still be the one the card recorded.
/// That means the same object vtable, the same Person vtable, the same uid and, when known,
/// the same grid index.
/// VerifyStaff(): the same check for a staff card, with a second subobject vtable checked
/// instead of the object's.
/// NoOneToTalkTo(): an automatic or player target with nobody bound and no other flow open
/// has no right owner.
/// CanMirrorNative() / CanDeliverNative(): the native chat is used only while it is shown and
/// belongs to the same player or conversation.
/// Limiter.Allow(): at most one rebuild per uid per PerUid, and none within Global of the
/// last one.</summary>
internal static class IdentityGuard
{
    /// <param name="objVt">The vtable now at the remembered object's address (0 if freed).</param>
    /// <param name="wantObjVt">The vtable the remembered object had.</param>
    /// <param name="personVt">The vtable now at that object's embedded Person.</param>
    /// <param name="wantPersonVt">The expected vtable of that Person.</param>
    /// <param name="personUid">Uid field of that Person.</param>
    /// <param name="wantUid">Uid the card captured.</param>
    /// <param name="personIdx">Grid index of that Person.</param>
    /// <param name="wantIdx">Grid index the card captured; -1 if unknown and not compared.</param>
    public static string Verify(long objVt, long wantObjVt, long personVt, long wantPersonVt, uint personUid, uint wantUid, int personIdx, int wantIdx)
    {
        // Vtables are compared before the uid and index, so a freed object (vtable 0) is rejected
        // before its fields are compared.
        if (objVt != wantObjVt) return "object vtable changed";
        if (personVt != wantPersonVt) return "person vtable changed";
        if (personUid != wantUid) return "uid at that address is another one";
        // A wantIdx of -1 skips the index check, so such a card is matched on uid alone.
        if (wantIdx >= 0 && personIdx != wantIdx) return "database index at that address is another one";
        return null;
    }

    /// <summary>Verify() for a staff card: the Person vtable, then the vtable of the staff
    /// subobject, then the uid and, when known, the grid index.</summary>
    public static string VerifyStaff(long personVt, long wantPersonVt, long secondVt, long wantSecondVt, uint personUid, uint wantUid, int personIdx, int wantIdx)
    {
        // Same order as Verify(): both vtables first, then uid, then the index only when wantIdx
        // is not -1.
        if (personVt != wantPersonVt) return "person vtable changed";
        if (secondVt != wantSecondVt) return "staff subobject vtable changed";
        if (personUid != wantUid) return "uid at that address is another one";
        if (wantIdx >= 0 && personIdx != wantIdx) return "database index at that address is another one";
        return null;
    }

    /// <summary>True when an automatic or player target would be sent with nobody bound and
    /// no other flow open: the message has no right owner.</summary>
    public static bool NoOneToTalkTo(string target, bool bound, bool otherFlowOpen) =>
        !bound && !otherFlowOpen && (target == "auto" || target == "player" || target == "agent" || target == "both");

    /// <summary>The native chat may be mirrored only while it is shown and its player is the
    /// card's known player.</summary>
    public static bool CanMirrorNative(bool chatShown, uint cardUid, uint contextUid) =>
        chatShown && cardUid != 0 && cardUid == contextUid;

    /// <summary>The native reply is delivered only while the chat is shown and the original
    /// conversation still owns it.</summary>
    public static bool CanDeliverNative(bool chatShown, string expected, string current) =>
        chatShown && !string.IsNullOrEmpty(expected) && expected == current;

    /// <summary>
    /// Returns the names of the checks that failed; an empty list means every check passed. No game
    /// state is touched.
    /// </summary>
    public static List<string> SelfTest()
    {
        var bad = new List<string>();
        void Chk(bool ok, string what) { if (!ok) bad.Add(what); }
        Chk(Verify(0x1000, 0x1000, 0x2000, 0x2000, 7, 7, 14322, 14322) == null, "same player passes");
        Chk(Verify(0x1000, 0x1000, 0x2000, 0x2000, 7, 7, 99, -1) == null, "unknown index is not compared");
        Chk(Verify(0x1000, 0x1000, 0x2000, 0x2000, 8, 7, 14322, 14322) != null, "other uid rejected");
        Chk(Verify(0x1000, 0x1000, 0x2000, 0x2000, 7, 7, 5, 14322) != null, "same uid, other index rejected");
        Chk(Verify(0, 0x1000, 0x2000, 0x2000, 7, 7, 14322, 14322) != null, "freed object (vtable 0) rejected");
        Chk(Verify(0x3000, 0x1000, 0x2000, 0x2000, 7, 7, 14322, 14322) != null, "other class rejected");
        Chk(Verify(0x1000, 0x1000, 0x4000, 0x2000, 7, 7, 14322, 14322) != null, "person vtable of another layout rejected");

        // staff
        Chk(VerifyStaff(0x3000, 0x3000, 0x4000, 0x4000, 9, 9, 500, 500) == null, "staff: same person passes");
        Chk(VerifyStaff(0x3000, 0x3000, 0x4000, 0x4000, 9, 9, 77, -1) == null, "staff: unknown index is not compared");
        Chk(VerifyStaff(0x3000, 0x3000, 0x4000, 0x4000, 10, 9, 500, 500) != null, "staff: other uid at the address rejected");
        Chk(VerifyStaff(0x3000, 0x3000, 0x4000, 0x4000, 9, 9, 501, 500) != null, "staff: same uid, other index rejected");
        Chk(VerifyStaff(0, 0x3000, 0x4000, 0x4000, 9, 9, 500, 500) != null, "staff: freed person (vtable 0) rejected");
        Chk(VerifyStaff(0x3000, 0x3000, 0, 0x4000, 9, 9, 500, 500) != null, "staff: not a whole ACTUAL_NON_PLAYER rejected");
        Chk(VerifyStaff(0x2000, 0x3000, 0x4000, 0x4000, 9, 9, 500, 500) != null, "staff: a player's person at the address rejected");

        // who the conversation goes to
        Chk(NoOneToTalkTo("auto", false, false), "auto, nobody bound: blocked");
        Chk(NoOneToTalkTo("player", false, false) && NoOneToTalkTo("agent", false, false) && NoOneToTalkTo("both", false, false),
            "player / agent / both, nobody bound: blocked");
        Chk(!NoOneToTalkTo("board", false, false) && !NoOneToTalkTo("staff", false, false) && !NoOneToTalkTo("club", false, false),
            "board / staff / club never blocked");
        Chk(!NoOneToTalkTo("auto", true, false), "bound: not blocked");
        Chk(!NoOneToTalkTo("auto", false, true), "negotiation / card / team talk open: not blocked");
        Chk(CanMirrorNative(true, 7, 7), "native pick: shown chat matches the card player");
        Chk(!CanMirrorNative(false, 7, 7), "native pick: hidden chat stays quiet");
        Chk(!CanMirrorNative(true, 8, 7), "native pick: last player's visible chat stays quiet");
        // Card uid 0 means unknown, so two zeros never match, and a context uid of 0 blocks
        // mirroring until it resolves.
        Chk(!CanMirrorNative(true, 0, 0), "native pick: unknown card and chat players are not a match");
        Chk(!CanMirrorNative(true, 7, 0), "native pick: wait for the chat player to resolve");
        // The conversation key must match exactly; a difference in any part of it rejects the
        // reply.
        Chk(CanDeliverNative(true, "launch:1:3:AC", "launch:1:3:AC"), "native reply: original chat accepts the reply");
        Chk(!CanDeliverNative(true, "launch:1:3:AC", "launch:1:7:AC"),
            "native reply: returning to a player leaves the old reply stale");
        Chk(!CanDeliverNative(true, "launch:1:3:AC", "launch:2:3:AC"),
            "native reply: a new save invalidates the reply");
        Chk(!CanDeliverNative(false, "launch:1:3:AC", "launch:1:3:AC"),
            "native reply: hidden chat rejects the reply");

        // the rebuild budget
        var t0 = new DateTime(2026, 11, 15, 12, 0, 0, DateTimeKind.Utc);
        // At 10 s the 30 s global gap refuses any uid. At 31 s a new uid passes. At 45 s uid 1 is
        // only 45 s past its own rebuild, inside the one-minute limit.
        var m = new Limiter();
        Chk(m.Allow(1, t0), "first rebuild allowed");
        Chk(!m.Allow(2, t0.AddSeconds(10)), "any uid within 30 s refused");
        Chk(m.Allow(2, t0.AddSeconds(31)), "another uid after 30 s allowed");
        Chk(!m.Allow(1, t0.AddSeconds(45)), "same uid within 1 min refused");
        // an endless mismatch: once a minute at most
        var m2 = new Limiter();
        int rebuilds = 0;
        // One uid every 5 s for an hour passes at 0, 60, … 3540 s, which is 60 rebuilds.
        for (int s = 0; s < 3600; s += 5) if (m2.Allow(42, t0.AddSeconds(s))) rebuilds++;
        Chk(rebuilds == 60 || rebuilds == 61, "endless mismatch rebuilds once a minute at most (got " + rebuilds + " in an hour)");
        // many different uids still at most one rebuild per 30 s
        var m3 = new Limiter();
        rebuilds = 0;
        // With 500 uids cycling once per second, the global gap sets the rate: passes at 0, 30, …
        // 3570 s, which is 120 rebuilds.
        for (int s = 0; s < 3600; s++) if (m3.Allow((uint)(s % 500 + 1), t0.AddSeconds(s))) rebuilds++;
        Chk(rebuilds <= 121, "many different uids still at most one rebuild per 30 s (got " + rebuilds + ")");
        return bad;
    }

    /// <summary>
    /// All state is read and written under _gate. Times come from the caller, so the self-test can
    /// replay a clock.
    /// </summary>
    public sealed class Limiter
    {
        public TimeSpan PerUid = TimeSpan.FromMinutes(1);
        public TimeSpan Global = TimeSpan.FromSeconds(30);
        readonly object _gate = new();
        readonly Dictionary<uint, DateTime> _uid = new();
        /// <summary>
        /// MinValue makes the first call clear the global gap whatever the time.
        /// </summary>
        DateTime _last = DateTime.MinValue;

        public bool Allow(uint uid, DateTime now)
        {
            lock (_gate)
            {
                // Refusals record nothing, so a refused call never pushes either window forward;
                // _last moves only on success.
                if (now - _last < Global) return false;
                // Uid 0 is never tracked per uid and is limited only by the global gap.
                if (uid != 0 && _uid.TryGetValue(uid, out var t0) && now - t0 < PerUid) return false;
                _last = now;
                if (uid != 0)
                {
                    // Past 2000 entries the whole map is dropped. Memory stays bounded, but every
                    // per-uid window is forgotten at once.
                    if (_uid.Count > 2000) _uid.Clear();
                    _uid[uid] = now;
                }
                return true;
            }
        }

        /// <summary>True while the global gap since the last rebuild is still open.</summary>
        public bool GlobalBlocked(DateTime now)
        {
            lock (_gate) return now - _last < Global;
        }
    }
}

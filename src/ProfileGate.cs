using System;
using System.Collections.Generic;
using System.Linq;
using SI.Bindable;

namespace FmLlm;

/// Give the person's uid a chance to arrive before sending data alongside — for both the player's
/// data and the agent's own.
///
/// Holding lasts at most `HoldSeconds`; then the data goes out anyway.  The function is
/// pure; the caller sets the stopwatch.
internal static class ProfileGate
{
    /// <summary>
    /// HoldSeconds caps one hold. EndedLookS is how long the ended look lasts.
    /// </summary>
    public const double HoldSeconds = 30.0;
    public const double EndedLookS = 120.0;
    public enum Release { Wait, Send, SendIncomplete }
    /// Whether a send waits for the person's uid.  `offerForm` adds the transfer offer form to what
    /// the agent's club data is held for.
    public static bool ShouldHold(string target, string contextKind, bool dataReady, bool bound,
                                  bool pending, uint uid, bool gaveUp, bool offerForm = false)
    {
        // Any missing precondition means no hold. These are: data unreadable (would never
        // resolve), nobody bound, no resolution running, uid already known, or this binding
        // already waited the full time.
        if (!dataReady || !bound || !pending || uid != 0 || gaveUp) return false;
        // "self" is checked before the target, so it wins over every target.
        if (contextKind == "self") return false;     // his own profile page: no hold
        if (target is "auto" or "player" or "agent" or "both") return true;
        // club: held only on the transfer offer form, where the service needs the agent's own uid.
        // board is out of the gate.
        if (target == "club") return offerForm;
        // staff: held only on a staff page.
        if (target == "staff" && contextKind == "staff") return true;
        return false;
    }
    /// <summary>
    /// Resolution wins over time: resolving after the limit is still a plain Send. The limit is
    /// inclusive: 30.0 of 30.0 gives SendIncomplete.
    /// </summary>
    public static Release Decide(bool stillWaiting, double heldFor, double limit = HoldSeconds)
    {
        if (!stillWaiting) return Release.Send;
        return heldFor >= limit ? Release.SendIncomplete : Release.Wait;
    }

    /// Where a player's profile segment starts in the sender's finished-lines list.
    /// `current` is the first answer index the player has sent across this click; `segUid` is
    /// the uid this message resolved to (0 = nobody).  With a uid already known the segment starts
    /// at the end of the list; otherwise at `current`, kept inside the list.
    public static int SegmentStart(int current, uint segUid, int transcriptCount)
        => segUid != 0 ? transcriptCount : Math.Max(0, Math.Min(current, transcriptCount));

    /// What the end settlement does with an open profile segment: end it now when the person is
    /// known, defer it while something was said and the person is still being resolved, and
    /// otherwise do nothing.
    public enum EndKind { Nothing, Now, Defer }
    public static EndKind End(uint segUid, bool spoke, bool waitingForPerson) =>
        // A segment whose uid already came out is full: the lines go out now.
        segUid != 0 ? EndKind.Now
        // No person yet and a resolution is running: carry the message.
        // No person and nothing running: nothing.
        : spoke && waitingForPerson ? EndKind.Defer
        : EndKind.Nothing;

    /// The finished lines from `start` up to `end` (both kept inside the transcript), leaving out
    /// the positions in `skip`.
    public static List<string> LinesOf(IList<string> transcript, int start, int end, ICollection<int> skip)
    {
        var lines = new List<string>();
        // The end is cut to the transcript and the start raised to 0. When start is not below end,
        // the list is empty. Skipping goes by position, so equal text at another position still
        // counts.
        end = Math.Min(end, transcript.Count);
        for (var i = Math.Max(0, start); i < end; i++)
            if (skip == null || !skip.Contains(i)) lines.Add(transcript[i]);
        return lines;
    }

    /// Whether the player said anything from `start` on, never-sent lines left out.
    public static bool Spoke(IList<string> transcript, int start, ICollection<int> skip)
        => LinesOf(transcript, start, transcript.Count, skip).Any(l => l.StartsWith("我"));

    /// The ended look lasts `EndedLookS` seconds from the end, until he speaks again.
    public static bool EndedLook(bool ended, double endedAt, double now, bool spokeSince)
        => ended && !spokeSince && now >= endedAt && now - endedAt < EndedLookS;
}

/// Items held behind the resolution gate, in order, each with its binding and whether it was
/// gated itself.  An item that arrives while others are held waits behind them.
internal sealed class HoldQueue<T> where T : class
{
    /// <summary>
    /// Since is the time the queue last went from empty to held, and -1 while nothing is held.
    /// </summary>
    private readonly List<(T Item, long What, bool Gated)> _held = new();

    public int Count => _held.Count;
    public IEnumerable<T> Items => _held.Select(h => h.Item);
    public bool AnyGated => _held.Any(h => h.Gated);

    /// Decide where an item goes and record it in the same step: false = nothing is held
    /// (the item went straight to the outbox), true = it waits its turn behind the queue.
    public bool Add(T item, bool gated, long binding, double now, List<T> outbox)
    {
        // An ungated item passes only while the queue is empty. Otherwise it queues so it never
        // overtakes a held one.
        if (!gated && _held.Count == 0) { outbox.Add(item); return false; }
        // Since is set only by the first held item. Later adds leave it alone.
        if (_held.Count == 0) Since = now;
        _held.Add((item, binding, gated));
        return true;
    }

    /// The gate has opened (resolved, or the give-up ran out): the whole queue goes
    /// through in order.
    public int Release(List<T> outbox, Action<T> fix = null)
    {
        var n = _held.Count;
        // fix runs on each item just before it reaches the outbox, in queue order.
        foreach (var (item, _, _) in _held) { fix?.Invoke(item); outbox.Add(item); }
        _held.Clear(); Since = -1;
        return n;
    }

    /// Queued items not bound to the given binding are dropped.  Returns them for the log.
    public List<T> DropOtherBindings(long binding)
    {
        var dropped = _held.Where(h => h.What != binding).Select(h => h.Item).ToList();
        // The same predicate that built the list removes the items, so dropped and removed match.
        _held.RemoveAll(h => h.What != binding);
        if (_held.Count == 0) Since = -1;
        return dropped;
    }

    /// Remove queued items matching the predicate; returns the count.
    public int RemoveWhere(Func<T, bool> pick)
    {
        var n = _held.RemoveAll(h => pick(h.Item));
        // Since is reset only when the queue empties. Otherwise it keeps the first add's time,
        // even after that item is removed.
        if (_held.Count == 0) Since = -1;
        return n;
    }

    /// Remove the queued items matching the predicate and hand them to the caller, in order;
    /// the rest stays held in its order.
    public List<T> TakeWhere(Func<T, bool> pick)
    {
        // pick runs twice per item, once to collect and once to remove, so it must answer the same
        // both times.
        var taken = _held.Where(h => pick(h.Item)).Select(h => h.Item).ToList();
        _held.RemoveAll(h => pick(h.Item));
        if (_held.Count == 0) Since = -1;
        return taken;
    }

    /// Move the matching items to another binding and to gated.
    public int Retag(Func<T, bool> pick, long to, Action<T> fix = null)
    {
        var n = 0;
        for (var i = 0; i < _held.Count; i++)
            if (pick(_held[i].Item)) { fix?.Invoke(_held[i].Item); _held[i] = (_held[i].Item, to, true); n++; }
        return n;
    }

    /// Queued items not bound to the given binding (the log line, without removing anything).
    public List<T> ItemsOfOtherBindings(long binding) =>
        _held.Where(h => h.What != binding).Select(h => h.Item).ToList();

    public long? FirstBinding => _held.Count > 0 ? _held[0].What : null;
    public double Since { get; private set; } = -1;

    /// <summary>
    /// Returns the names of the failed checks. An empty list means all passed. Later checks depend
    /// on the queue state left by earlier ones.
    /// </summary>
    internal static List<string> SelfTest()
    {
        var bad = new List<string>();
        void Chk(bool ok, string what) { if (!ok) bad.Add(what); }

        var q = new HoldQueue<string>();
        var outbox = new List<string>();
        Chk(!q.Add("a", false, 1, 0, outbox) && outbox.SequenceEqual(new[] { "a" }), "nothing held: straight out");
        Chk(q.Add("b", true, 1, 5, outbox) && q.Count == 1 && q.Since == 5, "gated: held, since noted");
        Chk(q.Add("c", false, 1, 6, outbox) && q.Count == 2, "behind a held one: held too (order)");
        Chk(q.Since == 5, "since stays at the first");
        Chk(q.Release(outbox, _ => { }) == 2 && outbox.SequenceEqual(new[] { "a", "b", "c" })
            && q.Count == 0 && q.Since < 0, "release in order");
        Chk(!q.Add("d", false, 1, 7, outbox), "after release: straight out again");
        q.Add("e", true, 1, 8, outbox);
        q.Add("f", true, 2, 9, outbox);
        Chk(q.DropOtherBindings(2).SequenceEqual(new[] { "e" }) && q.Items.SequenceEqual(new[] { "f" }),
            "another binding's items dropped, the current one's kept");
        q.Add("g", false, 3, 9.5, outbox);
        Chk(q.ItemsOfOtherBindings(2).SequenceEqual(new[] { "g" }) && q.Count == 2,
            "items of other bindings listed, not removed");
        // Leaves only "f" (binding 2) in q for the FirstBinding and retract checks below.
        q.RemoveWhere(x => x == "g");

        var lines = new HoldQueue<string>();
        var sent = new List<string>();
        lines.Add("say:a", true, 1, 1, sent);
        lines.Add("end:x", false, 1, 2, sent);
        lines.Add("say:b", false, 1, 3, sent);
        Chk(lines.AnyGated, "a gated line held: something waits for the person");
        // Since stays 1 even though "say:a", added at 1, has been taken out.
        Chk(lines.TakeWhere(x => x.StartsWith("say:")).SequenceEqual(new[] { "say:a", "say:b" })
            && lines.Items.SequenceEqual(new[] { "end:x" }) && lines.Since == 1,
            "take the lines out, the rest stays held in order");
        // The remaining "end:x" was added ungated, so nothing held is gated any more.
        Chk(!lines.AnyGated, "only an item queued behind is left: nothing waits for the person (it goes at once)");
        lines.TakeWhere(_ => true);
        Chk(lines.Count == 0 && lines.Since < 0, "all taken: nothing held");
        Chk(q.FirstBinding == 2, "first binding");

        var retag = new HoldQueue<string>();
        var retagOut = new List<string>();
        retag.Add("say:old", true, 7, 1, retagOut);
        retag.Add("say:new", false, 7, 2, retagOut);
        retag.Add("end:x", false, 7, 3, retagOut);
        Chk(retag.Retag(x => x == "say:new", 9) == 1
            && retag.ItemsOfOtherBindings(9).SequenceEqual(new[] { "say:old", "end:x" }),
            "retag: only the picked item moves");
        Chk(retag.DropOtherBindings(9).SequenceEqual(new[] { "say:old", "end:x" })
            && retag.Items.SequenceEqual(new[] { "say:new" }) && retag.AnyGated,
            "retag: kept (and waits for him) when the old page's go");

        Chk(q.RemoveWhere(x => x == "f") == 1 && q.Count == 0 && q.Since < 0 && q.FirstBinding == null,
            "remove (retract)");
        return bad;
    }

    /// The queue's own checks followed by those of the gate's decisions.
    internal static List<string> GateSelfTest()
    {
        // The gate's failures are appended to the queue's own list.
        var bad = SelfTest();
        void Chk(bool ok, string what) { if (!ok) bad.Add(what); }

        // ShouldHold — when the gate holds
        Chk(ProfileGate.ShouldHold("auto", "",       true, true, true, 0, false), "auto, bound, pending, no uid: hold");
        Chk(ProfileGate.ShouldHold("player", "player", true, true, true, 0, false)
            && ProfileGate.ShouldHold("agent", "", true, true, true, 0, false)
            && ProfileGate.ShouldHold("both", "", true, true, true, 0, false), "player / agent / both: hold");
        Chk(ProfileGate.ShouldHold("staff", "staff", true, true, true, 0, false), "staff on a staff page: hold");
        Chk(!ProfileGate.ShouldHold("staff", "", true, true, true, 0, false),
            "staff on a player page (the assistant manager): no hold");
        Chk(!ProfileGate.ShouldHold("board", "", true, true, true, 0, false)
            && !ProfileGate.ShouldHold("club", "", true, true, true, 0, false),
            "board / club elsewhere: not held");
        Chk(ProfileGate.ShouldHold("club", "", true, true, true, 0, false, offerForm: true),
            "club on the transfer offer form: held (the service needs his uid)");
        Chk(!ProfileGate.ShouldHold("board", "", true, true, true, 0, false, offerForm: true),
            "board on the offer form: not held");
        Chk(!ProfileGate.ShouldHold("club", "", true, true, true, 55, false, offerForm: true),
            "club on the offer form, uid known: not held");
        Chk(!ProfileGate.ShouldHold("auto", "", true, true, true, 1234, false), "uid known: no hold");
        Chk(!ProfileGate.ShouldHold("auto", "", true, true, false, 0, false), "resolution over (uid 0 for good): no hold");
        Chk(!ProfileGate.ShouldHold("auto", "", false, true, true, 0, false),
            "game data not readable (would never resolve): no hold");
        Chk(!ProfileGate.ShouldHold("auto", "", true, false, true, 0, false),
            "nobody bound: not this gate's business (0.29.2 blocks it)");
        Chk(!ProfileGate.ShouldHold("auto", "", true, true, true, 0, true), "this binding already waited the whole time once: no hold");
        Chk(!ProfileGate.ShouldHold("auto", "self", true, true, true, 0, false), "his own profile page: no hold");

        // Decide — what happens at each moment of the wait
        Chk(ProfileGate.Decide(true, 3.0) == ProfileGate.Release.Wait, "waiting 3 s: wait");
        Chk(ProfileGate.Decide(false, 3.0) == ProfileGate.Release.Send, "resolved: send");
        Chk(ProfileGate.Decide(true, ProfileGate.HoldSeconds) == ProfileGate.Release.SendIncomplete
            && ProfileGate.Decide(true, 45.0) == ProfileGate.Release.SendIncomplete, "30 s: send, may be incomplete");
        Chk(ProfileGate.Decide(false, 45.0) == ProfileGate.Release.Send, "resolved late: plain send");

        // SegmentStart — which lines a profile has to answer when its uid arrives
        Chk(ProfileGate.SegmentStart(0, 0, 5) == 0, "first segment covers the lines before his uid came out");
        Chk(ProfileGate.SegmentStart(3, 0, 2) == 2, "never past the end");
        Chk(ProfileGate.SegmentStart(0, 77, 5) == 5, "a following segment starts at the end");

        // End — what the end settlement does with an open segment
        Chk(ProfileGate.End(77, false, false) == ProfileGate.EndKind.Now && ProfileGate.End(77, true, true) == ProfileGate.EndKind.Now,
            "known person: end now");
        Chk(ProfileGate.End(0, true, true) == ProfileGate.EndKind.Defer, "said something, he is being resolved: defer");
        Chk(ProfileGate.End(0, true, false) == ProfileGate.EndKind.Nothing, "said something, nobody will be resolved: nothing (as before)");
        Chk(ProfileGate.End(0, false, true) == ProfileGate.EndKind.Nothing, "nothing said: nothing");

        // LinesOf — which finished lines a segment answers, by position not by text
        var transcript = new List<string> { "系统：开始", "我：你好", "系统：没发出", "我：你好", "对方：嗯", "我：还在吗" };
        // Positions 1 and 3 hold the same text. Skipping 1 and 5 keeps position 3.
        Chk(ProfileGate.LinesOf(transcript, 0, transcript.Count, new HashSet<int> { 1, 5 }).SequenceEqual(new[] { "系统：开始", "系统：没发出", "我：你好", "对方：嗯" }),
            "never-sent lines left out by position: the same words sent later still count");
        Chk(ProfileGate.LinesOf(transcript, 0, transcript.Count, null).Count == 6 && ProfileGate.LinesOf(transcript, 2, 99, new HashSet<int>()).Count == 4,
            "no skip / end past the transcript");
        Chk(ProfileGate.LinesOf(transcript, 4, 3, null).Count == 0 && ProfileGate.LinesOf(transcript, -3, 2, null).Count == 2,
            "empty range / start below 0");
        var onlyCancelled = ProfileGate.LinesOf(new List<string> { "系统：开始", "我：生日是哪天", "系统：正在读取" }, 0, 3, new HashSet<int> { 1 });
        // The only "我" line is skipped, so nothing counts as spoken and End gives Nothing though a
        // resolution is running.
        Chk(ProfileGate.End(0, onlyCancelled.Any(l => l.StartsWith("我")), true) == ProfileGate.EndKind.Nothing,
            "only never-sent lines: no settlement, not even a waiting one");
        return bad;
    }
}

using System;
using System.Linq;

namespace FmLlm;

//   The direct-conversation rules as pure functions: no UI, no game calls, no background thread. Every value comes in
//   as a parameter, so the answer is decided by these functions alone; the callers read the values and ask here.
internal static class DirectBind
{
    /// <summary>
    /// Cap, Screen and ModeDirect share the same word but are compared in different places, so
    /// changing one does not change the others.
    /// </summary>
    internal const string Cap = "direct";     //   the capability a service lists when it handles direct conversations
    internal const string Screen = "direct";
    internal const string ModePage = "page";
    internal const string ModeDirect = "direct";
    internal const float PageAwaitS = 60f;    //   how long an awaited page line still counts as open
    internal sealed class Facts
    {
        public uint Uid;
        public bool? WorksForManager;    //   null = not read
        public bool IsManager;
        public int Index = -1;
        public string Name = "";
        public string Dob = "";
    }

    internal sealed class Bound
    {
        public uint Uid;
        public int Gen;
        public int Epoch;
        public string Kind = "";
        public string Name = "";
        public string Shown = "";        //   the label the list drew
        public int Index = -1;
    }

    /// <summary>
    /// Look's verdict for an open conversation: the page took over the screen, the data reloaded,
    /// or the manager changed.
    /// </summary>
    internal enum Watch { Stay, PageTook, Reload, NewManager }

    //   The refusal reasons, one per check.
    internal const string WhyKind = "kind", WhyService = "service", WhyGone = "gone", WhyUid = "uid",
        WhyIndex = "index", WhySelf = "self", WhyName = "name", WhyGen = "gen",
        WhyNoIdent = "noident", WhyEpoch = "epoch", WhyMemMismatch = "memmismatch";

    // --- entry rules -------------------------------------------------------------------------

    internal static bool Eligible(string kind, bool isManager) =>
        isManager == false && (kind == "player" || kind == "staff");

    internal static bool IsOwn(bool? worksForManager) => worksForManager == true;

    /// <summary>
    /// A loan of "in" or "out" counts as own even when worksForManager is false or unread.
    /// </summary>
    internal static bool IsOwn(bool? worksForManager, string loan) =>
        worksForManager == true || loan == "in" || loan == "out";

    /// <summary>
    /// kind wins over who. When neither is player or staff the result is "".
    /// </summary>
    internal static string TalkKind(string kind, string who) =>
        kind is "player" or "staff" ? kind : who is "player" or "staff" ? who : "";

    /// <summary>
    /// The pattern binds tighter than &amp;&amp;, so it reads kind == "other" &amp;&amp; (talkKind
    /// is player or staff).
    /// </summary>
    internal static bool RowEnters(string kind, bool own, string talkKind = "") =>
        own ? kind is "player" or "staff" : kind == "other" && talkKind is "player" or "staff";

    /// <summary>
    /// Comparison is trimmed, ordinal and case-sensitive. A blank value on either side never
    /// matches.
    /// </summary>
    internal static bool SameName(string a, string b) =>
        !string.IsNullOrWhiteSpace(a) && !string.IsNullOrWhiteSpace(b) && a.Trim() == b.Trim();

    // Why this list row cannot be entered over the direct service, or null when it can.
    // A row read from memory is checked by its name and date of birth instead of the drawn label.
    internal static string CheckEntry(uint uid, string kind, string shownName, Facts f, bool serviceRefuses, bool checkName = true,
        bool fromMemory = false, string memName = "", string memDob = "")
    {
        // uid 0 and non-person kinds are refused before anything else is looked at.
        if (uid == 0 || (kind != "player" && kind != "staff")) return WhyKind;
        if (serviceRefuses) return WhyService;     //   another reason outranks the empty-name ones below: a refused read cannot mean "my record is gone"
        // A memory row lacking either name or date of birth is refused before the facts are
        // checked.
        if (fromMemory && !HasIdentity(memName, memDob)) return WhyNoIdent;
        if (f == null) return WhyGone;
        if (f.Uid != uid) return WhyUid;
        if (f.Index < 0) return WhyIndex;
        if (f.IsManager) return WhySelf;
        // checkName=false skips only the drawn-label check. Memory rows are always checked by name
        // and date of birth below.
        if (checkName && !fromMemory && !SameName(f.Name, shownName)) return WhyName;
        if (fromMemory && !SameIdentity(f, memName, memDob)) return WhyName;
        if (!Eligible(kind, f.IsManager)) return WhyKind;     //   fail closed if the fresh list disagrees with it
        return null;
    }

    // A name mismatch on a memory row, shown before sending, gets its own reason.
    internal static string EntryWhyShown(string why, bool fromMemory, bool sending) =>
        fromMemory && !sending && why == WhyName ? WhyMemMismatch : why;

    internal static bool HasIdentity(string memName, string memDob) =>
        !string.IsNullOrWhiteSpace(memName) && !string.IsNullOrWhiteSpace(memDob);

    /// <summary>
    /// The date of birth is also compared as trimmed exact text.
    /// </summary>
    internal static bool SameIdentity(Facts f, string memName, string memDob) =>
        f != null && SameName(f.Name, memName) && SameName(f.Dob, memDob);

    // --- negotiation beside a direct conversation ---------------------------------------------

    internal static bool NegoUndecided(bool directNow, bool negoOnScreen, bool showingDecided) =>
        directNow && negoOnScreen && !showingDecided;

    /// <summary>
    /// An unread negotiation uid (0) always takes the column.
    /// </summary>
    internal static bool NegoTakesColumn(bool directNow, uint negUidRead, uint directUid) =>
        directNow && (negUidRead == 0 || negUidRead != directUid);

    // --- binding and its checks ----------------------------------------------------------------

    internal static Bound Bind(uint uid, string kind, Facts f, int gen, int epoch = 0) => new Bound
    {
        Uid = uid,
        Kind = kind ?? "",
        Name = (f?.Name ?? "").Trim(),
        Index = f?.Index ?? -1,
        Gen = gen,
        Epoch = epoch
    };

    /// <summary>
    /// A negative epochNow means the epoch is unknown and never counts as a change.
    /// </summary>
    internal static bool EpochChanged(Bound b, int epochNow) => b != null && epochNow >= 0 && epochNow != b.Epoch;

    // Why the bound conversation can no longer go on, or null when it can.
    internal static string Recheck(Bound b, int genNow, Facts f, bool serviceRefuses, int epochNow = -1)
    {
        if (b == null) return WhyGone;
        // The order sets the reason given: generation first, then epoch, then service, then the
        // person's facts.
        if (genNow != b.Gen) return WhyGen;
        if (EpochChanged(b, epochNow)) return WhyEpoch;
        if (serviceRefuses) return WhyService;
        if (f == null) return WhyGone;
        if (f.Uid != b.Uid) return WhyUid;
        // The person must keep the list index recorded at bind time, so a reordered list ends the
        // conversation.
        if (f.Index != b.Index) return WhyIndex;
        if (f.IsManager) return WhySelf;
        // This compares against the trimmed name stored by Bind.
        if (!SameName(f.Name, b.Name)) return WhyName;
        return null;
    }

    internal static bool Active(Bound b, string contextScreen) => b != null && contextScreen == Screen;

    internal static string ModeOf(Bound b) => b == null ? ModePage : ModeDirect;

    internal static Watch Look(Bound b, int genNow, string contextScreen, int epochNow = -1)
    {
        if (b == null) return Watch.Stay;
        // Leaving the direct screen is reported ahead of a reload or a manager change.
        if (contextScreen != Screen) return Watch.PageTook;
        if (genNow != b.Gen) return Watch.Reload;
        return EpochChanged(b, epochNow) ? Watch.NewManager : Watch.Stay;
    }

    /// <summary>
    /// With no segment there is always a yes. Otherwise the uid must be nonzero and bound, in the
    /// same generation and epoch.
    /// </summary>
    internal static bool EndAllowed(Bound seg, uint segUid, int genNow, int epochNow = -1) =>
        seg == null || (segUid != 0 && segUid == seg.Uid && genNow == seg.Gen && !EpochChanged(seg, epochNow));

    /// <summary>
    /// The segment is the active binding only while it is active and bound to the same nonzero uid.
    /// </summary>
    internal static Bound SegmentOf(Bound active, bool activeNow, uint segUid) =>
        !activeNow || active == null || active.Uid != segUid || segUid == 0 ? null : active;

    /// <summary>
    /// Only direct mode refuses. Every other mode, including null, may hold.
    /// </summary>
    internal static bool MayHold(string mode) => mode != ModeDirect;

    internal static bool MayCarry(string mode) => mode != ModeDirect;

    // --- which lines are shown -----------------------------------------------------------------

    // A direct line carries its session's token; only the open session with that token shows it.
    internal static string Token(Bound b) => b == null ? "" : $"{b.Uid}:{b.Gen}:{b.Index}";
    /// <summary>
    /// An empty token is never accepted. For uid 42, gen 3 and index 7 the token is "42:3:7", so a
    /// rebind in a new generation rejects old lines.
    /// </summary>
    internal static bool Accepts(Bound activeOrNull, string token)
        => activeOrNull != null && !string.IsNullOrEmpty(token) && token == Token(activeOrNull);

    // A morale / relationship change made to the segment's person moves the segment's values by the same amount; a value below 0 is not known and stays.
    internal static (int Morale, int Rel) AfterPoke(uint segUid, int segMorale, int segRel, uint pokedUid, string field, int before, int after)
    {
        // Example: morale 60, poked from 10 to 15, becomes 65. A poke to someone else changes
        // nothing.
        if (pokedUid != segUid) return (segMorale, segRel);
        if (field == "morale" && segMorale >= 0) segMorale += after - before;
        if (field == "relationship" && segRel >= 0) segRel += after - before;
        return (segMorale, segRel);
    }

    internal static bool MayShow(Bound activeOrNull, string token)
    {
        // A line with a token shows only in its own session, never when no session is open.
        if (!string.IsNullOrEmpty(token)) return Accepts(activeOrNull, token);
        return activeOrNull == null;       //   a page line (no token) is refused while a direct conversation is open
    }

    //   The typing marker: turning it off without a token is always allowed; otherwise the same rule as a line.
    internal static bool MayShowTyping(Bound activeOrNull, string token, bool on)
        => (!on && string.IsNullOrEmpty(token)) || MayShow(activeOrNull, token);

    // A line answers when it has a speaker that is neither the system nor the manager's own line.
    internal static bool Answers(string who) => !string.IsNullOrEmpty(who) && who != "系统" && !who.StartsWith("我");

    // Whether the page still has a line in flight for this direct line, on any of its three signals: the QUEUED marker, the cleared marker witnessed while parked in SAY, or the typing state, or while still inside the await window.
    internal static bool PageLineOpen(bool pageSayQueued, bool sayHeld, bool typingShown, float awaitSince, float now, float window = PageAwaitS)
        => pageSayQueued || sayHeld || typingShown || (awaitSince >= 0 && now - awaitSince < window);

    // --- the service's capabilities ------------------------------------------------------------

    internal static bool ServiceKnows(string caps) =>
        !string.IsNullOrEmpty(caps) && caps.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries).Contains(Cap);

    /// <summary>
    /// Non-direct items are always taken. Direct ones need "direct" among caps split on comma,
    /// space or semicolon, as in "page, direct".
    /// </summary>
    internal static bool PollMayTake(string itemMode, string caps) => itemMode != ModeDirect || ServiceKnows(caps);
}

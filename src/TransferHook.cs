/*
 * Keeps a transfer fee agreed in chat honoured by the game's native offer code, through four
 * detours: the offer submit call, the offer status write, the selling club's answer routine and
 * the valuation that routine calls. Allow records a registration from the open form's fee and
 * signature. Tick polls the UI so the form must stay open and unchanged. HookSubmit moves the
 * registration to binding at 开价 and records the offer number and committed object, and Tick then
 * promotes it to submitted. At the answer, HookRespond re-checks the offer through Refuse and
 * opens a thread-static Scope in which HookValue caps one valuation call; Settle and HookSetStatus
 * then mark the registration used or void. Registrations sit in an array swapped whole and read
 * without locks, and any plugin error voids the registration while the game's own call still runs
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP.Hook;
using UnityEngine.UIElements;
using BepInEx.Logging;

namespace FmLlm;

/// <summary>
/// Transfer offers that keep the price agreed in chat and written on the form.
/// </summary>
internal static class TransferHook
{
    /// <summary>
    /// Byte patterns with ?? wildcards scanned in GameAssembly; Locate needs each to match exactly
    /// once and disables the whole hook on zero or several hits.
    /// </summary>
    const string PatRespond = "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 58 01 00 00 66 44 0F 29 94 24 40 01 00 00 66 44 0F 29 8C 24 30 01 00 00 66 44 0F 29 84 24 20 01 00 00 66 0F 29 BC 24 10 01 00 00 66 0F 29 B4 24 00 01 00 00 48 8B 05 ?? ?? ?? ?? 48 31 E0 48 89 84 24 F8 00 00 00 48 85 D2 0F 84 ?? ?? ?? ?? 4C 89 C7 48 89 D3 48 89 CD 44 88 4C 24 44 48 8B 42 08 48 63 40 08 4C 8B A4 02 88 00 00 00 4D 85 E4 74 11 49 8B 04 24 4C 89 E1 FF 90 88 00 00 00 84 C0 74 03 45 31 E4 4C 8B 37 49 8B 76 40 4D 8B 7E 50";
    const string PatValue = "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 48 01 00 00 0F 29 B4 24 30 01 00 00 44 89 CB 44 89 C5 49 89 D4 48 89 CF 48 8B B4 24 B0 01 00 00 48 8B 05";
    internal const string PatSubmit = "55 41 57 41 56 41 55 41 54 56 57 53 48 81 EC 28 01 00 00 48 8D AC 24 80 00 00 00 0F 29 B5 90 00 00 00 48 C7 85 88 00 00 00 FE FF FF FF 48 89 CF 48 8B 0A 48 85 C9 0F 84 ?? ?? ?? ?? 48 89 D6 45 89 C7";
    const string PatSetStatus = "41 57 41 56 41 55 41 54 56 57 55 53 48 83 EC 58 48 8B 05 ?? ?? ?? ?? 48 31 E0 48 89 44 24 50 0F B6 81 8D 00 00 00 38 C2";
    /// <summary>
    /// Locate checks that the five bytes at this offset in the responder form a call whose target
    /// is exactly RvaValue.
    /// </summary>
    const int OffValueCall     = 0x402;   // E8 call of the valuation inside the responder
    /// <summary>
    /// Equals OffValueCall + 5 (0x402 + 5 = 0x407), the length of the call instruction; Arm adds it
    /// to the responder's address to build the return address that RetOnStack looks for.
    /// </summary>
    const int OffValueRet      = 0x407;   // and its return address
    /// <summary>
    /// The pattern is thirteen bytes long, so matching it 12 bytes before the call puts its last
    /// byte on the call's own opcode byte.
    /// </summary>
    const string PatValueCallSite = "4C 89 EA 41 B8 FF FF FF FF 45 31 C9 E8";  // 12 bytes before
    /// <summary>
    /// Locate requires PatNamedPrice and PatNamedPriceUse at these responder offsets; if either
    /// differs, the hook stays disabled rather than running against code whose checks may have
    /// moved.
    /// </summary>
    const int OffNamedPrice    = 0xD8A;
    const int OffNamedPriceUse = 0x148C;
    const string PatNamedPrice = "48 8B B3 F8 00 00 00 48 85 F6 0F 84 ?? ?? ?? ?? 48 8B 4E 50 48 85 C9 0F 84 ?? ?? ?? ?? 4C 39 71 08 0F 85 ?? ?? ?? ?? 4C 39 69 10";
    const string PatNamedPriceUse = "48 8B 46 50 48 85 C0 74 17 8B 40 04 3B 44 24 60";
    /// <summary>
    /// RTTI type name passed to NativeScan.Vtables to find the one vtable of the offer class that
    /// all offer checks compare against.
    /// </summary>
    const string RttiOffer     = ".?AVFULL_TRANSFER_OFFER@@";

    // Slot 7 values the offer, slot 14 returns its kind (2 on FULL_TRANSFER_OFFER), slot 33
    // counts the players in exchange. Offsets are relative to GameAssembly.
    const int SlotValue = 7, SlotType = 14, SlotCount = 33;
    /// <summary>
    /// All relative to GameData.Base and filled by Locate only after every check passes; Install,
    /// PrintOf, Match and Arm add the base back before use.
    /// </summary>
    internal static long RvaRespond, RvaValue, RvaSubmit, RvaSetStatus, RvaOfferVt, RvaOfferValue, RvaOfferCount;

    // Offer object: +0x38 = person, +0x40 buyer team, +0x50 seller team, +0x58 fee(int),
    // +0x5C number(int), +0x8D = status(byte, 0 = proposed, 5 = accepted).
    const int OffPlayer = 0x38, OffBuyTeam = 0x40, OffSellTeam = 0x50,
              OffFee = 0x58, OffNumber = 0x5C, OffStatus = 0x8D, StatusPending = 0, StatusAccepted = 5;
    /// <summary>
    /// Path from a player object to the club's named-price record: the pointer at +0xF8, then the
    /// record pointer at +0x50 of that object; Named reads the same two offsets.
    /// </summary>
    const int OffPlayerTransfer = 0xF8, OffNamedRec = 0x50;

    /// <summary>One registration: one call of "make offer" under armed conditions.</summary>
    internal sealed class Reg
    {
        /// <summary>
        /// Taken from Interlocked.Increment on _nextId, so ids start at 1 and are unique per
        /// process; Ack finds registrations by it.
        /// </summary>
        public int Id;
        /// <summary>
        /// Allow cancels any live registration with the same uid, so at most one per uid is in
        /// registered, binding or submitted.
        /// </summary>
        public uint Uid;
        public long Person;        // person object, checked against offer +0x38
        public int SellerClub, BuyerClub;
        public long FeeShown;      // the agreed fee, checked against the form
        /// <summary>
        /// Moves registered (Allow) → binding (OnSubmit at 开价) → submitted (Tick, once the form is
        /// seen again) → used (Settle or HookSetStatus); void and cancelled end it. Volatile
        /// because hook threads and the tick write it.
        /// </summary>
        public volatile string State = "registered";  // registered/binding/submitted/used/void/cancelled
        public string Why = "", Result = "";
        public string Summary = "";
        public ulong Root;            // the offer form's root: to find the same form again
        public DateTime Created;
        /// <summary>
        /// Refreshed by every Tick that reaches the registrations; OnSubmit reads them at 开价, and
        /// FormMatches is forced false whenever the form is not open.
        /// </summary>
        public volatile bool FormOpen, FormMatches;
        public long LastSeenTicks;    // when the form was last seen open
        /// <summary>
        /// Copied from FormMatches only while the form is open, so unlike FormMatches it keeps the
        /// last seen verdict after the form closes; the commit check in OnSubmit relies on that.
        /// </summary>
        public volatile bool LastMatches;
        public Print Pending;      // read at 开价
        public Print Bound;        // bound once the form matched again
        /// <summary>
        /// The manager pointer given to the 开价 call; Refuse voids the registration when an answer
        /// arrives with a different one.
        /// </summary>
        public long Mgr;
        /// <summary>
        /// Zero between 开价 and the game's return; HookSubmit sets it only when the number at +0x5C
        /// equals the game's return value. Ours and Refuse compare offers against it.
        /// </summary>
        public int OfferNo;
        public long Committed;     // the offer object seen committed
        public DateTime Submitted;
        /// <summary>
        /// Written by Refuse on every answer it checks, even one it then refuses; the respond trace
        /// note shows it next to Bound.Value.
        /// </summary>
        public int AnswerValue;    // the offer's value at the club's answer
        public string Sig = "";    // the form's signature at registration
        /// <summary>
        /// Set when a registration is cancelled, replaced, found gone or acknowledged through Ack;
        /// State reports it to the service.
        /// </summary>
        public volatile bool Announced;
    }

    /// <summary>
    /// Fingerprint of one offer object, read by PrintOf: vtable, fee, the slot-7 value and the
    /// count of players in exchange.
    /// </summary>
    internal struct Print
    {
        public long Vt;
        public int Fee, Value;
        public long Count;
        public bool Ok;

        /// <summary>
        /// Both sides must be Ok, so a default Print never equals anything, not even another
        /// default one; a registration with no Bound print always fails the commit check.
        /// </summary>
        public bool Same(Print o) =>
            Ok && o.Ok && Vt == o.Vt && Fee == o.Fee && Value == o.Value && Count == o.Count;
        public override string ToString() =>
            Ok ? $"fee {Fee}, value {Value}, exchanged {Count}" : "-";
    }

    /// <summary>
    /// Text returned by Install and shown by State; Allow only proceeds when it starts with
    /// "installed".
    /// </summary>
    internal static string Status = "not installed";
    /// <summary>
    /// Writers build a new array and assign it; readers copy the field to a local once, so one pass
    /// sees one set, while the Reg objects inside are still changed in place.
    /// </summary>
    static volatile Reg[] _regs = Array.Empty<Reg>();   // swapped whole by other threads
    /// <summary>
    /// Tick voids a registration left in registered past ExpireHours since Created, or in submitted
    /// past SubmittedHours since Submitted.
    /// </summary>
    internal static int ExpireHours = 12, SubmittedHours = 24;

    /// <summary>
    /// False until the config entry is bound; gates the debug routes, debug arming in HookRespond,
    /// the trace of unregistered calls and the probe and scan fields in State.
    /// </summary>
    internal static bool Debug => _debugCfg?.Value ?? false;

    static ConfigEntry<bool> _debugCfg;

    static void BindConfig()
    {
        // Binds only once, and only after the plugin instance exists; Locate calls it, so the
        // entry appears on the first locate.
        if (_debugCfg != null || Plugin.Instance == null) return;
        try
        {
            _debugCfg = Plugin.Instance.Config.Bind("Debug", "TransferHookDebug", false,
                "Test routes of the transfer offer hook (/transferhook/arm, probe, scanmax, watchperson, traceall). Leave off.");
        }
        catch (Exception e) { Plugin.L.LogWarning("TransferHook config: " + e.Message); }
    }

    static int _nextId;
    /// <summary>
    /// A null _dR means the responder is not hooked; Install and Locate both test it.
    /// </summary>
    static INativeDetour _dR, _dV, _dS;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void RespondFn(nint mgr, nint player, nint offerRef, long onlyEvaluate);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ValueFn(nint player, nint club, long a3, long a4, long a5, long a6);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void SetStatusFn(nint offer, long status, long flags, long a4);
    /// <summary>
    /// Keeping every delegate handed to native code in a static field keeps it reachable for as
    /// long as the detours point at it.
    /// </summary>
    static RespondFn _oR, _hR;
    static ValueFn _oV, _hV;
    static SubmitTap.SubmitFn _oSub, _hSub;
    static SetStatusFn _oS, _hS;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate long VFn1(nint self);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int VFn3(nint self, long a, long b);
    /// <summary>
    /// Bound to the offer vtable's slot-7 function; every caller passes the offer and two zeros and
    /// reads the int result as the offer's value.
    /// </summary>
    static VFn3 _offerValue;
    static VFn1 _offerCount;  // count of offered players: bound with the fee and add-ons
    /// <summary>
    /// Once set, Install returns the stored failure status and never tries again in this process.
    /// </summary>
    static bool _installFailed;
    /// <summary>
    /// Null until the first Locate, then "ok" or the reason the hook is disabled; it is never
    /// reset, so the scan runs at most once per process.
    /// </summary>
    static string _located;

    /// <summary>
    /// Thread-static so that Why, called inside Refuse, and HookRespond, which reads the code right
    /// after, share it only within one call on one thread.
    /// </summary>
    [ThreadStatic] static string _refuseCode;
    /// <summary>
    /// Non-null only while HookRespond runs the game's responder for an armed offer; HookValue on
    /// any other thread or outside that window sees null.
    /// </summary>
    [ThreadStatic] static Scope _scope;
    /// <summary>
    /// RetOnStack looks no more than 8 KB above its own frame for the responder's return address.
    /// </summary>
    const int RetScanBytes = 8192;
    /// <summary>
    /// Tick counter driving the heartbeat every 20th tick and the every-third-tick check for
    /// committed-pending registrations.
    /// </summary>
    static int _tickFrame;

    public static string Locate()
    {
        // Returns null for success and the disabled reason otherwise, reusing the cached result
        // after the first call.
        if (_located != null) return _located == "ok" ? null : _located;
        BindConfig();
        // The game data layout must be verified first, because the offer checks read game memory
        // through it.
        if (GameData.Init() != "ok") return "disabled: game data layout not verified";
        long gp = GameData.Base;
        var sw = Stopwatch.StartNew();
        List<long> respond = NativeScan.Aob(gp, PatRespond, 2);
        List<long> value = NativeScan.Aob(gp, PatValue, 2);
        List<long> submit = SubmitTap.Locate(gp);
        List<long> status = NativeScan.Aob(gp, PatSetStatus, 2);
        // Each scan must give exactly one hit; the message lists the counts so a missing or
        // ambiguous pattern can be told apart.
        if (respond.Count != 1 || value.Count != 1 || submit.Count != 1 || status.Count != 1)
            _located = $"disabled: transfer offer code not found (game updated?): respond {respond.Count}, value {value.Count}, submit {submit.Count}, status {status.Count}";
        else if (!CallsAt(gp, respond[0], OffValueCall, value[0])
                 || !NativeScan.Matches(gp, respond[0] + OffValueCall - 12, PatValueCallSite))
            _located = "disabled: the club's valuation call is not where expected (game updated?)";
        else if (!NativeScan.Matches(gp, respond[0] + OffNamedPrice, PatNamedPrice)
                 || !NativeScan.Matches(gp, respond[0] + OffNamedPriceUse, PatNamedPriceUse))
            _located = "disabled: the club's named-price check is not where expected (game updated?)";
        else
        {
            // Keeps vtable entries whose second item is zero, without duplicates; exactly one must
            // remain.
            var vts = NativeScan.Vtables(gp, new[] { RttiOffer })[RttiOffer]
                .Where(x => x.Item2 == 0).Select(x => x.Item1).Distinct().ToList();
            long vt = vts.Count == 1 ? vts[0] : 0;
            // The slot-14 function's code must match a fixed three-byte sequence before the vtable
            // is trusted as the offer type's and its other slots are read.
            long kind = vt != 0 ? NativeScan.Slot(gp, vt, SlotType) : 0;
            if (vt == 0 || kind == 0 || !NativeScan.Matches(gp, kind, "B0 02 C3"))
                _located = $"disabled: FULL_TRANSFER_OFFER not found (game updated?): {vts.Count} vtables";
            else
            {
                RvaRespond = respond[0];
                RvaValue = value[0];
                RvaSubmit = submit[0];
                RvaSetStatus = status[0];
                RvaOfferVt = vt;
                RvaOfferValue = NativeScan.Slot(gp, vt, SlotValue);
                RvaOfferCount = NativeScan.Slot(gp, vt, SlotCount);
                // Only "ok" when both the value and count slots resolved to non-zero addresses.
                _located = RvaOfferValue != 0 && RvaOfferCount != 0 ? "ok" : "disabled: FULL_TRANSFER_OFFER slots not found";
            }
        }
        // Status is overwritten only when no responder detour exists, so a disabled result never
        // replaces an installed status.
        if (_located != "ok" && _dR == null) Status = _located;
        Plugin.L.LogInfo($"TransferHook: located in {sw.ElapsedMilliseconds} ms: {_located}");
        return _located == "ok" ? null : _located;
    }

    /// <summary>Whether the code at fn+off is a rel32 CALL to target.</summary>
    static bool CallsAt(long gp, long fn, int off, long target)
    {
        // Reads the opcode byte and its 32-bit displacement; a short read gives false.
        byte[] b = GameData.Read(gp + fn + off, 5);
        // A rel32 target is the address after the instruction plus the signed displacement: off
        // 0x402 and displacement 0x100 give fn + 0x507. The base cancels out, so the comparison is
        // done in RVAs.
        return b.Length == 5 && b[0] == 0xE8 && fn + off + 5 + BitConverter.ToInt32(b, 1) == target;
    }

    public static string Install()
    {
        // Idempotent: an installed hook or an earlier failure returns the current status without
        // touching memory.
        if (_dR != null || _installFailed) return Status;
        string where = Locate();
        if (where != null) return Status = where;
        long gp = GameData.Base;
        var applied = new List<INativeDetour>();
        try
        {
            // Delegates over the offer's own virtual functions, used by PrintOf, Refuse and Arm to
            // read value and exchange count.
            _offerValue = Marshal.GetDelegateForFunctionPointer<VFn3>((nint)(gp + RvaOfferValue));
            _offerCount = Marshal.GetDelegateForFunctionPointer<VFn1>((nint)(gp + RvaOfferCount));
            _hR = HookRespond;
            _hV = HookValue;
            _hSub = HookSubmit;
            _hS = HookSetStatus;
            // The status detour goes first and the responder last, so by the time any answer can
            // open a scope the valuation detour is already in place.
            _dS = INativeDetour.CreateAndApply((IntPtr)(gp + RvaSetStatus), _hS, out _oS);
            applied.Add(_dS);
            // SubmitTap owns the submit detour; Next is the game's original, and Transfer routes
            // calls into HookSubmit.
            SubmitTap.Install(RvaSubmit);
            _oSub = SubmitTap.Next;
            SubmitTap.Transfer = _hSub;
            _dV = INativeDetour.CreateAndApply((IntPtr)(gp + RvaValue), _hV, out _oV);
            applied.Add(_dV);
            _dR = INativeDetour.CreateAndApply((IntPtr)(gp + RvaRespond), _hR, out _oR);
            applied.Add(_dR);
            Plugin.L.LogInfo($"TransferHook installed: respond 0x{RvaRespond:X} (value 0x{RvaValue:X}), submit 0x{RvaSubmit:X}, status 0x{RvaSetStatus:X}, offer vtable 0x{RvaOfferVt:X}");
            return Status = $"installed (respond 0x{RvaRespond:X}, value 0x{RvaValue:X}, submit 0x{RvaSubmit:X}, status 0x{RvaSetStatus:X})";
        }
        catch (Exception e)
        {
            // On any failure, everything already applied is taken back off so the game runs
            // without a partial set of hooks.
            _installFailed = true;
            // Transfer is cleared before the tap is released so no call reaches HookSubmit while
            // its original is being undone.
            SubmitTap.Transfer = null;
            try { SubmitTap.Release(); }
            catch (Exception e2) { Plugin.L.LogWarning("TransferHook: undoing Submit: " + e2.Message); }
            foreach (var d in applied)
            {
                try { d.Dispose(); }
                catch (Exception e3) { Plugin.L.LogWarning("TransferHook: undoing a hook: " + e3.Message); }
            }
            // Nulling the fields keeps _dR null, so Locate and State report the disabled state
            // rather than a stale install.
            _dS = null; _dV = null; _dR = null;
            Plugin.L.LogWarning("TransferHook install failed (all hooks taken back off): " + e.Message);
            return Status = "install failed: " + e.Message;
        }
    }

    /// <summary>Raw reads of game memory.</summary>
    static long Q(long a) => Marshal.ReadInt64((nint)a);
    /// <summary>
    /// Raw reads with no checks; callers test pointers against 0x10000 before following them.
    /// </summary>
    static int D(long a) => Marshal.ReadInt32((nint)a);
    static int B(long a) => Marshal.ReadByte((nint)a);

    /// <summary>The club behind a team: the pointer at +0x30 when the flag byte at +0x2F is
    /// zero, else none.</summary>
    static long ClubPtr(long team) => team >= 0x10000 && B(team + 0x2F) == 0 ? Q(team + 0x30) : 0;

    /// <summary>
    /// Returns -1 when the team has no club, which never equals a positive registered club id, so
    /// Match rejects such offers.
    /// </summary>
    static int ClubOfTeam(long team)
    {
        // A club pointer below 0x10000 counts as none, the same null threshold used throughout
        // this class.
        long c = ClubPtr(team);
        return c < 0x10000 ? -1 : D(c + 0x08);   // CInfo::id
    }

    static Print PrintOf(long o)
    {
        // Vt is filled even when the print is not Ok, so the trace and log can show what was
        // found.
        Print p = new() { Vt = Q(o) };
        // Only objects whose vtable is the offer type's are read further; anything else gives Ok
        // false, and OnSubmit voids on it.
        if (p.Vt != GameData.Base + RvaOfferVt || _offerValue == null) return p;
        // The same fee field as OffFee.
        p.Fee = D(o + 0x58);
        p.Value = _offerValue((nint)o, 0, 0);     // slot 7: the offer's value
        p.Count = _offerCount((nint)o);
        p.Ok = true;
        return p;
    }

    /// <summary>
    /// Returns the first registration, in array order, that matches the offer's person, one of the
    /// given states, the seller club, and the buyer club when BuyerClub is set.
    /// </summary>
    static Reg Match(long offer, Reg[] regs, params string[] states)
    {
        // Non-offer objects are skipped before any field is read, so other offer kinds never match
        // a registration.
        if (Q(offer) != GameData.Base + RvaOfferVt) return null;
        long person = Q(offer + OffPlayer);
        foreach (var r in regs)
        {
            if (r.Person != person || !states.Contains(r.State)) continue;
            if (ClubOfTeam(Q(offer + OffSellTeam)) != r.SellerClub) continue;
            // A BuyerClub of zero or below skips the buyer check; Allow always stores a positive
            // one.
            if (r.BuyerClub > 0 && ClubOfTeam(Q(offer + OffBuyTeam)) != r.BuyerClub) continue;
            return r;
        }
        return null;
    }

    /// <summary>Records the refusal's code for the caller and returns its text.</summary>
    static string Why(string code, string text)
    {
        // Refuse returns through this so every refusal sets the code HookRespond passes to Void.
        _refuseCode = code;
        return text;
    }

    /// <summary>Count a registration losing its protection, once per registration.</summary>
    static void CountVoid(Reg r, string code)
    {
        try
        {
            // The state test makes a second Void on the same registration count nothing; metric
            // errors are swallowed so they never interrupt a hook.
            if (r == null || r.State == "void") return;   // once per registration
            Metrics.Count("offer_void." + code, 1);
        }
        catch { }
    }

    /// <summary>
    /// CountVoid runs before the state is set to void, so its once-only test sees the earlier
    /// state.
    /// </summary>
    static void Void(Reg r, string why, string code)
    {
        // Why and State are then overwritten, so the latest reason is the one shown.
        CountVoid(r, code);
        r.Why = why; r.State = "void";
        Plugin.L.LogInfo($"TransferHook: uid {r.Uid} registration void: {why}");
    }

    /// <summary>
    /// Debug helper for the trace: true when the offer's person is in the watched list.
    /// </summary>
    static bool PersonWatched(long offer)
    {
        // Copied to a local once, as the route can swap the array at any time.
        long[] watched = _watchPerson;
        if (watched.Length == 0 || offer < 0x10000) return false;
        long person = Q(offer + OffPlayer);
        foreach (long w in watched)
            if (w == person) return true;
        return false;
    }

    /// <summary>
    /// The game's valuation is always returned unchanged unless a scope is open on this thread and
    /// not yet used.
    /// </summary>
    static int HookValue(nint player, nint club, long a3, long a4, long a5, long a6)
    {
        Scope s = _scope;                          // thread-static: this frame's only
        if (s == null || s.Done) { _cV++; return _oV(player, club, a3, a4, a5, a6); }
        // Interlocked here but a plain increment on the pass-through path; the counter only feeds
        // State.
        Interlocked.Increment(ref _cV);
        return ScopedValue(s, player, club, a3, a4, a5, a6);
    }

    /// <summary>The valuation call made while a scope is open. Only the outermost call for this
    /// player and buying club, with the expected arguments and returning into the offer
    /// responder, is capped at the scope's cap; every other call keeps its value.</summary>
    static int ScopedValue(Scope s, nint player, nint club, long a3, long a4, long a5, long a6)
    {
        // Depth counts valuation calls nested inside each other on this thread; only the outermost
        // one may be capped.
        bool outer = s.Depth == 0;
        s.Depth++;
        int ret;
        // The game's value is computed first in every case; the finally restores Depth even if the
        // original throws.
        try { ret = _oV(player, club, a3, a4, a5, a6); }
        finally { s.Depth--; }
        // Inner calls and any call after the scope's one capped call return the game's value.
        if (!outer || s.Done) return ret;
        try
        {
            // The call must be for the scope's player and buying club, with a3 = -1 and a4 = 0 in
            // their low 32 bits, and the responder's return address must be on the stack;
            // otherwise it is a different valuation and keeps its value.
            if (player.ToInt64() != s.Player || club.ToInt64() != s.BuyClub
                || (int)a3 != -1 || (int)a4 != 0 || !RetOnStack(s.Ret))
                return ret;
            // Done is set before deciding, so this scope caps at most one call even when the value
            // already meets the cap.
            s.Done = true;
            s.Orig = ret;
            // Non-positive values and values at or below the cap are kept. With an offer value of
            // 10,000,000 the cap is 5,000,000: a valuation of 7,000,000 becomes 5,000,000, while
            // 4,000,000 stays as it is.
            if (ret <= 0 || ret <= s.Cap) { s.Given = ret; return ret; }   // the bid met it
            s.Given = (int)s.Cap;
            return s.Given;
        }
        catch { return ret; }
    }

    /// <summary>
    /// Finds whether a given return address lies in the 8 KB of stack above this frame, so the
    /// capped valuation must have been called from the responder's own call site.
    /// </summary>
    static unsafe bool RetOnStack(long ret)
    {
        int marker = 0;
        // The address of a local gives the current stack position.
        long sp = (long)&marker;
        GetCurrentThreadStackLimits(out nint low, out nint high);
        // The upper limit is the thread's stack top or 8 KB above here, whichever is lower.
        long top = Math.Min(high.ToInt64(), sp + RetScanBytes);
        // Rounds the start up to 8 bytes: from 0x1003 the scan begins at 0x1008, then tests every
        // 8-byte slot below the limit.
        for (long a = (sp + 7) & ~7L; a + 8 <= top; a += 8)
            if (*(long*)a == ret) return true;
        return false;
    }

    /// <summary>Why the registration may no longer set the price aside for this answer, or
    /// null when it may. The code goes to _refuseCode.</summary>
    static string Refuse(Reg r, long o, long mgr, long player)
    {
        // Checks run in a fixed order and the first failure decides both the text and the code;
        // null means the answer may be capped.
        if (player < 0x10000) return Why("gone", Lang.T("游戏没给出球员", "the game passed no player"));
        // Mgr is zero only when 开价 was never seen; otherwise the answer must come through the same
        // manager.
        if (r.Mgr != 0 && mgr != r.Mgr) return Why("gone", Lang.T("换了存档", "another save was loaded"));
        if (r.Committed == 0)  // commit was never observed
            return Why("mismatch", Lang.T("没看到这份报价正式递交", "the offer's commit wasn't seen"));
        if (o != r.Committed) return Why("mismatch", Lang.T("对方答复的报价对象不是递交的那一个", "the offer answered is not the object committed"));
        // Besides being the committed object, the offer must still carry the number the game
        // returned at 开价.
        if (D(o + OffNumber) != r.OfferNo) return Why("mismatch", Lang.T("报价编号和开价时不同", "the offer's number differs from the 开价"));
        int status = B(o + OffStatus);
        // Only a pending offer (status 0) is being answered; any other status is left to the game.
        if (status != StatusPending) return Why("status", Lang.T($"报价已经不是待答复（状态 {status}）", $"the offer is no longer pending (status {status})", $"제의가 더 이상 답변 대기 상태가 아닙니다 (상태 {status})"));
        // --- the offer itself must still be the one that was registered ---
        if (D(o + OffFee) < r.Bound.Fee)
            return Why("feelow", Lang.T("转会费比开价时低", "the fee is lower than at 开价"));
        // The fee may rise after 开价 but not fall, and the number of exchanged players must be
        // exactly the bound count.
        if (_offerCount((nint)o) != r.Bound.Count)
            return Why("exchange", Lang.T("报价里的交换球员变了", "the players in exchange changed"));
        // The value may differ from the one at 开价, but not fall by more than 2%.
        int answerValue = _offerValue((nint)o, 0, 0);
        // Stored before the 2% test so the trace can show the value even when it refuses.
        r.AnswerValue = answerValue;
        // The floor is Bound.Value minus |Bound.Value| / 50 in integer division: a bound value of
        // 1,000,000 gives 980,000, so 979,999 is refused and 980,000 passes.
        if (answerValue < r.Bound.Value - Math.Abs(r.Bound.Value) / 50)   // -2%
            return Why("addons", Lang.T($"报价的附加条款比开价时少了（价值 {answerValue} < {r.Bound.Value}）", $"the add-ons are less than at Make Offer (value {answerValue} < {r.Bound.Value})", $"추가 금액이 “제의하기”를 누를 때보다 적습니다 (가치 {answerValue} < {r.Bound.Value})"));
        // --- the club's state ---
        long contract = Q(player + D(Q(player + 8) + 8) + 0x88);
        // The player's contract is found at a player-dependent offset; when its virtual function
        // at +0x88 returns zero in the low byte, the contract's club must still be the selling
        // club.
        if (contract > 0x10000 && (VCall1(Q(Q(contract) + 0x88), contract) & 0xFF) == 0)
        {
            long t = Q(contract + 0x10);
            // Same flag and pointer rule as ClubPtr, applied to the contract's team.
            long team = t > 0x10000 && B(t + 0x2F) == 0 ? Q(t + 0x30) : 0;
            if (team != ClubPtr(Q(o + OffSellTeam)))
                return Why("moved", Lang.T("球员已经不在卖方俱乐部了", "the player is no longer at the selling club"));
        }
        // A higher price the selling club lately named to this buyer: the game turns down a
        // lower bid, so the offer is left to it.
        long r5 = Q(player + OffPlayerTransfer);
        // The club's named-price record for this player, or zero when either pointer in the chain
        // is missing.
        long rec = r5 > 0x10000 ? Q(r5 + OffNamedRec) : 0;
        // The record counts only when its seller and buyer pointers are exactly the offer's two
        // clubs and its price at +4 is above the offer's current value.
        if (rec > 0x10000 && Q(rec + 0x8) == ClubPtr(Q(o + OffSellTeam))
            && Q(rec + 0x10) == ClubPtr(Q(o + OffBuyTeam)) && D(rec + 0x4) > answerValue)
            return Why("namedprice", Lang.T("卖方最近对你答应过（或报过）更高的价，游戏记着这个价，30 天内低于它的报价会被直接拒绝；插件不改游戏里的这条记录，这份报价交给游戏判断", "the selling club lately agreed to (or named) a higher price to you; the game remembers it and turns down a lower bid within 30 days. The plugin doesn't touch that record, so the game judges this offer"));
        // Every check passed: HookRespond may now arm the scope.
        return null;
    }

    /// <summary>
    /// Delegates built once per native function address; the lock guards the dictionary because
    /// hooks run on whatever thread the game uses.
    /// </summary>
    static readonly Dictionary<long, VFn1> _vcalls = new();

    /// <summary>A virtual call with only the object as argument, its delegate cached.</summary>
    static long VCall1(long fn, long self)
    {
        VFn1 c;
        // Lookup and insert happen under one lock, so two threads never build the same entry at
        // once.
        lock (_vcalls) if (!_vcalls.TryGetValue(fn, out c))
                _vcalls[fn] = c = Marshal.GetDelegateForFunctionPointer<VFn1>((nint)fn);
        return c((nint)self);
    }

    /// <summary>
    /// Builds the scope for an answer: the player, the buying club pointer, the cap and the
    /// responder return address that RetOnStack must find.
    /// </summary>
    static Scope Arm(long o, long player)
    {
        long sellerClub = ClubPtr(Q(o + OffSellTeam));
        long buyerClub  = ClubPtr(Q(o + OffBuyTeam));
        // Without both club pointers no scope is made; HookRespond voids the registration on that
        // null.
        if (sellerClub == 0 || buyerClub == 0) return null;
        // The cap is half the offer's current value, floored at 1: value 7 gives 3, while 1, 0 or
        // a negative value all give 1.
        int bound = _offerValue((nint)o, 0, 0);
        return new Scope { Player = player, BuyClub = buyerClub, Cap = Math.Max(1, bound / 2),
                           Ret = GameData.Base + RvaRespond + OffValueRet };
    }
    // ===== hook calls: plugin work wrapped per callback, body fail-open =====

    /// <summary>Whether an offer is the registration's own: the object seen committed, or the
    /// number it was given at 开价.</summary>
    static bool Ours(Reg r, long o) =>
        r.Committed != 0 && o == r.Committed || r.OfferNo != 0 && D(o + OffNumber) == r.OfferNo;

    /// <summary>
    /// Runs around every call of the club's answer routine; only non-evaluate calls on a submitted
    /// registration's own offer get a scope.
    /// </summary>
    static void HookRespond(nint mgr, nint player, nint offerRef, long onlyEvaluate)
    {
        // r, s, o and note are declared outside the try so the catch can void r and the code after
        // it can still run the original.
        Reg r = null;
        Scope s = null;
        long o = 0;
        string note = null;
        try
        {
            // Counts every responder call, the same counter State reports as the first of "calls".
            Interlocked.Increment(ref _cE);
            // One snapshot of the registrations for this whole call.
            var regs = _regs;
            // offerRef points to the offer pointer; a small or null reference leaves o at zero and
            // nothing is matched.
            o = offerRef.ToInt64() > 0x10000 ? Q(offerRef.ToInt64()) : 0;
            // evaluate-only calls are left alone
            if (o > 0x10000 && (onlyEvaluate & 0xFF) == 0)
            {
                if (regs.Length > 0)
                {
                    // Only registrations already promoted by Tick to submitted can be armed at an
                    // answer.
                    r = Match(o, regs, "submitted");
                    // Another offer for the same player, such as a second bid, is left to the game
                    // and the registration stays live for its own offer.
                    if (r != null && !Ours(r, o)) { note = $"another offer for him (no. 0x{D(o + OffNumber):X}): left to the game, registration kept"; r = null; }
                    if (r != null)
                    {
                        // Cleared first so a code left by an earlier Refuse on this thread is
                        // never reused.
                        _refuseCode = null;
                        string refusal = Refuse(r, o, mgr.ToInt64(), player.ToInt64());
                        // A refusal with no recorded code falls back to "mismatch".
                        if (refusal != null) { Void(r, refusal, _refuseCode ?? "mismatch"); note = "void: " + refusal; r = null; }
                        else if ((s = Arm(o, player.ToInt64())) == null)
                        {
                            Void(r, Lang.T("报价里没有两边的俱乐部", "the offer has no clubs"), "mismatch");
                            note = "void: no clubs"; r = null;
                        }
                    }
                }
                // Debug arming: any offer for a person in _armPerson gets a scope even without a
                // registration, so Settle then runs with r null.
                if (s == null && Debug && Array.IndexOf(_armPerson, Q(o + 0x38)) >= 0)
                {
                    s = Arm(o, player.ToInt64());            // debug: any offer for an armed person
                    note = "armed (debug)";
                }
            }
            // Registered, noted or traced calls are recorded; in plain use only the first two.
            if (r != null || note != null || Debug && (TraceAll || PersonWatched(o)))
            {
                Add(new Rec { Kind = "respond", Obj = o, A2 = player.ToInt64(), A3 = onlyEvaluate & 0xFF,
                    Fee = o > 0x10000 ? D(o + OffFee) : 0, Before = o > 0x10000 ? B(o + OffStatus) : -1,
                    Note = note ?? (r != null ? $"registered: price set aside (cap {s?.Cap}; value {r.AnswerValue}, at 开价 {r.Bound.Value})" : null),
                    Stack = StackScan() });
            }
        }
        catch (Exception e)
        {
            // On any error the scope is dropped, so the game answers with its own valuation.
            s = null;
            if (r != null) Void(r, Lang.T("插件出错，交给游戏判断", "plugin error: left to the game") + $" ({e.GetType().Name})", "plugerr");
            r = null;
        }
        // Without a scope the game's responder runs directly and nothing is settled.
        if (s == null) { _oR(mgr, player, offerRef, onlyEvaluate); return; }

        // The scope is visible only to valuation calls made on this thread while the original
        // runs, and the finally clears it even if the original throws.
        _scope = s;          // thread-static: the valuation call happens on this thread
        try { _oR(mgr, player, offerRef, onlyEvaluate); }
        finally { _scope = null; }
        // Settle reads the outcome after the game's answer; its errors are swallowed so they never
        // reach native code.
        try { Settle(r, s, o, mgr.ToInt64()); } catch { }
    }

    /// <summary>How the answer turned out, logged from the offer's own fields.</summary>
    static void Settle(Reg r, Scope s, long o, long mgr)
    {
        // Read after the game's answer, so it is the answer's status: 5 accepted, 0 still pending.
        int status = B(o + OffStatus);
        // A byte in the manager, logged and shown in the void reason only.
        int reply = B(mgr + 0x800);
        // Three outcomes: the valuation was never capped, it was lowered from Orig to Given, or it
        // already met the cap.
        string how = !s.Done ? "valuation call not seen"
            : s.Given < s.Orig ? $"price {s.Orig} → {s.Given}"
            : $"price {s.Orig} kept (the bid met it)";
        Add(new Rec { Kind = "answer", Obj = o, A2 = status, A3 = reply, Fee = D(o + OffFee),
            Before = s.Orig, After = s.Given, Note = how });
        // A debug-armed answer has no registration, so only the trace record is kept.
        if (r == null) return;
        if (status == StatusAccepted)
        {
            r.State = "used"; r.Result = "accepted: " + how;
            Interlocked.Increment(ref _set);
            // counted only when the cap moved the price
            if (s.Done && s.Given < s.Orig) Metrics.Count("hook.transfer", 1);
            Plugin.L.LogInfo($"TransferHook: uid {r.Uid}: the selling club accepted (offer {o:X}; {how})");
        }
        else
        {
            r.Result = $"not accepted: status {status}, reply {reply}; {how}";
            // Not accepted: "plugerr" when the valuation call never qualified, "gamerule" when it
            // did and the club still turned the offer down.
            Void(r, !s.Done ? Lang.T("这次答复插件没能介入，由游戏自己判断", "the plugin couldn't take part in this answer; the game decided")
                 : Lang.T($"对方俱乐部因为价格以外的原因没有接受（游戏的回复码 {reply}）", $"the club turned it down for a reason other than the price (the game's reply code {reply})", $"상대 구단이 가격 외의 이유로 거절했습니다 (게임의 응답 코드 {reply})"), !s.Done ? "plugerr" : "gamerule");
            Plugin.L.LogInfo($"TransferHook: uid {r.Uid}: {r.Result}");
        }
    }

    /// <summary>
    /// The low byte of a3 tells the two calls apart: 1 is 开价 on the form, 0 the commit of the
    /// offer; OnSubmit judges both.
    /// </summary>
    static long HookSubmit(nint mgr, nint offerRef, long a3, nint a4, long a5)
    {
        // --- plugin part: wrapped, a failure fails open ---
        Reg r = null;
        long o = 0;
        string state = null;
        string verdict = "";
        try
        {
            Interlocked.Increment(ref _cSub);
            var regs = _regs;
            o = offerRef.ToInt64() > 0x10000 ? Q(offerRef.ToInt64()) : 0;
            if (o > 0x10000 && regs.Length > 0)
            {
                // Live registrations in any of the three states can match, since 开价 and commit
                // come at different stages.
                r = Match(o, regs, "registered", "binding", "submitted");
                // OnSubmit may set the state to binding or void before the game's call; verdict
                // carries the commit judgement after it.
                if (r != null) state = OnSubmit(r, o, mgr.ToInt64(), (int)(a3 & 0xFF), out verdict);
            }
        }
        catch (Exception e)
        {
            // A plugin error voids only the registration; the game's submit call below still runs.
            if (r != null) Void(r, Lang.T("插件出错", "plugin error") + $" ({e.GetType().Name})", "plugerr");
        }

        // --- the game's own call, never wrapped: it returns the offer number we need ---
        long ret = _oSub(mgr, offerRef, a3, a4, a5);

        try
        {
            // After 开价 the game's return value and the number at +0x5C must agree and be positive;
            // only then is the number kept as the registration's.
            if (r != null && (a3 & 0xFF) == 1 && r.State is "binding" or "submitted")
            {
                int no = D(o + OffNumber);
                // Example: a return of 0x1A with 0x1A at +0x5C stores 0x1A; a mismatch voids with
                // "noprint".
                if (no > 0 && no == (int)ret) r.OfferNo = no;
                else
                {
                    Void(r, Lang.T("读不到这份报价的编号（游戏更新？）", "the offer's number couldn't be read (game updated?)"), "noprint");
                    state += $"; void: number {ret:X} vs [+0x5C] {no:X}";
                }
            }
            // An empty verdict means OnSubmit had nothing to judge, so only commits that OnSubmit
            // judged go further.
            if (r != null && (a3 & 0xFF) == 0 && verdict != ""
                && r.State is "binding" or "submitted")
            {
                int no = D(o + OffNumber);
                // The commit must be for the number recorded at 开价, both on the object and as the
                // game's return; otherwise it is another offer and the registration is untouched.
                if (r.OfferNo == 0 || no != r.OfferNo || (int)ret != r.OfferNo)
                    state += $"; another offer (no. 0x{no:X}): left alone";
                else if (verdict != null) { Void(r, verdict, "formchg"); state += "; void"; }
                else
                {
                    // Refuse later requires the answered offer to be exactly this object.
                    r.Committed = o;
                    state += $"; committed as no. 0x{no:X}";
                    Plugin.L.LogInfo($"TransferHook: uid {r.Uid} committed (offer {o:X}, no. 0x{no:X}, {r.Bound})");
                }
            }
            // Registered calls are always traced; unregistered ones only in debug.
            if (r != null || (Debug && (TraceAll || PersonWatched(o))))
                Add(new Rec { Kind = "submit", Obj = o, A2 = mgr.ToInt64(), A3 = a3 & 0xFF,
                    Fee = o > 0x10000 ? D(o + OffFee) : 0, Ret = ret, Note = (state ?? (r != null ? r.State : "")) + (r != null ? IndexAt(o, ret) : ""),
                    Stack = StackScan() });
        }
        catch { }
        return ret;
    }

    /// <summary>
    /// Trace aid: lists every 4-byte-aligned offset in the first 512 bytes of the offer that holds
    /// the returned number, such as "+0x5C".
    /// </summary>
    static string IndexAt(long o, long ret)
    {
        int no = (int)ret;
        // A zero or negative return is not an offer number, so nothing is listed.
        if (no <= 0) return "";
        byte[] sample = GameData.Read(o, 512);
        List<string> off = new();
        for (int i = 0; i + 4 <= sample.Length; i += 4)
            if (System.BitConverter.ToInt32(sample, i) == no) off.Add($"+0x{i:X}");
        return $"; offer no. 0x{no:X} at [{string.Join(",", off)}]";
    }

    /// <summary>Judge a 开价/提交 call against its registration.</summary>
    static string OnSubmit(Reg r, long o, long mgr, int a3, out string verdict)
    {
        // Returns a note for the trace; verdict stays "" unless a commit is judged, is set to null
        // when it passes and to a reason when it fails.
        string state = r.State;
        verdict = "";
        // At 开价, the last tick must have seen the registered form open and matching its signature.
        if (a3 == 1)
        {
            if (!r.FormOpen)
            {
                Void(r, Lang.T("不是从登记的那张报价表开的价", "the offer was not made from the registered form"), "notform");
                return "void: not the registered form";
            }
            if (!r.FormMatches)
            {
                Void(r, Lang.T("开价前表上的条件改过", "the form was changed before 开价"), "formchg");
                return "void: form changed before 开价";
            }
            // The offer itself must be readable as the offer type before it can be bound.
            Print p = PrintOf(o);
            if (!p.Ok)
            {
                Void(r, Lang.T("读不了这份报价", "the offer couldn't be read"), "noprint");
                return "void: no print";
            }
            // Number and committed object are reset so values from an earlier 开价 never carry over;
            // Pending waits for Tick to confirm the form.
            r.Pending = p; r.Mgr = mgr; r.OfferNo = 0; r.Committed = 0;
            r.State = "binding";
            Plugin.L.LogInfo($"TransferHook: uid {r.Uid} 开价 from the registered form ({p}): checking the form again");
            return $"开价 ({p}): binding";
        }
        if (a3 == 0)
        {
            // A commit with no 开价 is ignored and the registration stays registered.
            if (state == "registered") return "a commit without 开价: nothing to judge";
            // Still binding means no tick has run since 开价, so the form was never confirmed and
            // the commit fails.
            if (state == "binding")
            {
                // the form was not checked again between 开价 and the commit
                verdict = Lang.T("开价后马上离开了报价表，来不及核对", "the form was left right after 开价, before it could be checked");
                return "commit while binding";
            }
            // The committed offer must print the same as the bound one: vtable, fee, value and
            // exchange count all equal.
            Print p = PrintOf(o);
            if (!p.Same(r.Bound))
            {
                verdict = Lang.T("开价后报价改过（转会费、附加条款或交换球员）", "the offer changed after 开价 (fee, add-ons or players in exchange)");
                return $"commit: print {p} ≠ {r.Bound}";
            }
            // LastMatches keeps the last verdict seen while the form was open, so a change made
            // just before leaving the form still fails the commit.
            if (!r.LastMatches)
            {
                verdict = Lang.T("开价后表上的条件改过", "the form was changed after 开价");
                return "commit: the form was changed after 开价";
            }
            verdict = null;
            return $"commit: same print ({p})";
        }
        // Any other a3 value leaves the registration unchanged.
        return $"a3 = {a3}: ignored";
    }

    /// <summary>Status writes on a registered offer: accepted uses the registration up, any
    /// change other than pending voids it; offers that are not its own are only noted.</summary>
    static void HookSetStatus(nint offer, long status, long flags, long a4)
    {
        // Watches the game's status writes on offers of binding or submitted registrations,
        // marking them used or void.
        Reg r = null;
        int status0 = -1;
        long o = offer.ToInt64();
        try
        {
            Interlocked.Increment(ref _cS);
            var regs = _regs;
            if (o > 0x10000 && regs.Length > 0)
            {
                // The match runs before the write so the status before it can be recorded.
                r = Match(o, regs, "binding", "submitted");
                // the status before the write
                if (r != null) status0 = B(o + OffStatus);
            }
        }
        catch { r = null; }
        // The game's own write always runs, even when matching failed.
        _oS(offer, status, flags, a4);
        if (r == null) return;
        try
        {
            int s1 = (int)(status & 0xFF);
            string how = null;
            // An offer for the same player that is not the registration's own is only noted.
            if (!Ours(r, o)) how = $"another offer for him (no. 0x{D(o + OffNumber):X}): noted only";
            else if (s1 == StatusAccepted)
            {
                // the selling club accepted
                if (r.Committed == 0 || o == r.Committed)
                {
                    r.State = "used";
                    how = "accepted: registration used up";
                }
                else how = "accepted on another object for him: noted only";
            }
            else if (s1 != StatusPending)   // rejected, withdrawn, expired or countered
            {
                Void(r, Lang.T($"报价状态变了（{s1}：被拒、撤回、过期或还价）", $"the offer's status changed ({s1}: rejected, withdrawn, expired or countered)", $"제의 상태가 바뀌었습니다 ({s1}: 거절, 철회, 만료 또는 역제안)"), "status");
                how = "void";
            }
            else how = "pending: noted only";
            // Void already logs, so only the other outcomes are logged here.
            if (how != null && how != "void")
                Plugin.L.LogInfo($"TransferHook: uid {r.Uid} status {s1} on {o:X}: {how}");
            Add(new Rec { Kind = "status", Obj = o, A2 = s1, A3 = flags & 0xFF, Before = status0,
                After = B(o + OffStatus), Fee = D(o + OffFee), Note = how, Stack = StackScan() });
        }
        catch { }
    }

    /// <summary>Polled from the service tick: the form's window must still be open and its
    /// controls unchanged while a registration waits for 开价, then 开价 itself is checked
    /// against the registration and the open form.</summary>
    public static void Tick()
    {
        // Snapshot of the registrations; with none there is nothing to poll.
        var regs = _regs;
        if (regs.Length == 0) return;
        // binding: some registration awaits confirmation after 开价; submitted: one was promoted but
        // its commit has not been seen while the form is still open.
        bool binding = false, submitted = false;
        foreach (var r in regs)
            if (r.State == "binding") binding = true;
            else if (r.State == "submitted" && r.Committed == 0 && r.FormOpen) submitted = true;
        _tickFrame++;
        // Every 20th tick re-checks the players and the expiry even when nothing else is due.
        bool heartbeat = _tickFrame % 20 == 0;   // re-check the players and the expiry
        // Scanning forces a fresh form signature rather than a cached one.
        bool scanning = binding || submitted;
        double now = Clock.Elapsed.TotalSeconds;
        bool forSearch = Scan.Due(now);
        // The tick returns early unless something is binding, a submitted registration awaits its
        // commit on every third tick, a heartbeat or a periodic scan is due.
        if (!binding && !(submitted && _tickFrame % 3 == 0) && !heartbeat && !forSearch) return;
        // The scan is marked as passed whether or not a form is found.
        if (forSearch) Scan.Passed(now);   // the tick is observed, found or not

        // Registrations in used, void or cancelled need no UI work.
        if (!regs.Any(r => r.State is "registered" or "submitted" or "binding")) return;
        UiTracker.SiPanel tool = OfferUi.Tool();
        // The signature and root are built at most once per tick and shared by every registration.
        string sig = null;          // built from the panel once a form is open
        ulong root = 0;
        bool anyOpen = false;
        foreach (var r in regs)
        {
            if (r.State is not ("registered" or "submitted" or "binding")) continue;
            // On a heartbeat, a registration whose person no longer resolves to this player is
            // voided as gone.
            if (heartbeat && !GameData.IsPlayerPerson(r.Person, r.Uid))
            {
                r.Announced = true;
                Void(r, Lang.T("找不到这名球员了（换了存档？）", "the player is gone (another save loaded?)"), "gone");
                continue;
            }
            // Registered for longer than ExpireHours: with 12 hours, a registration made 12.5
            // hours ago is voided.
            if (r.State == "registered" && (DateTime.UtcNow - r.Created).TotalHours > ExpireHours)
            {
                Void(r, Lang.T($"登记后 {ExpireHours} 小时没有提交", $"not submitted within {ExpireHours} hours", $"등록 후 {ExpireHours}시간 안에 “제의하기”를 누르지 않았습니다"), "nosubmit");
                continue;
            }
            if (r.State == "submitted" && (DateTime.UtcNow - r.Submitted).TotalHours > SubmittedHours)
            {
                Void(r, Lang.T($"提交后 {SubmittedHours} 小时对方没有答复", $"the club didn't answer within {SubmittedHours} hours", $"제의한 뒤 {SubmittedHours}시간 안에 상대 구단이 답하지 않았습니다"), "noanswer");
                continue;
            }
            // Open = an offer form is shown and it is this player's, or the same form as the
            // one registered.
            bool formOpen = false;
            if (tool != null)
            {
                // The root key is read once per tick, the first time a registration needs it.
                if (root == 0) root = OfferUi.RootKey(tool);
                // The form counts as open when the chat context is this player's offer tool, or
                // when its root is the one registered.
                formOpen = (ChatPanel.ContextScreen == "TransferOfferTool" && ChatPanel.ContextUid == r.Uid)
                    || (root != 0 && root == r.Root);
            }
            // Written for every live registration each tick, so OnSubmit always reads the latest
            // tick's view.
            r.FormOpen = formOpen;
            if (formOpen)
            {
                anyOpen = true;
                if (sig == null) sig = FormSigNow(tool, root, scanning, forSearch);
                // An empty signature never matches, so a form that could not be read counts as
                // changed.
                r.FormMatches = sig.Length > 0 && sig == r.Sig;
                r.LastMatches = r.FormMatches;
                // Only a registration still waiting for 开价 reports a mismatch to the scan cache.
                if (!r.FormMatches && sig.Length > 0 && r.State == "registered") Scan.Mismatch();
                // Written volatile because State reads it from another thread.
                Volatile.Write(ref r.LastSeenTicks, DateTime.UtcNow.Ticks);
            }
            else r.FormMatches = false;
            // Only a binding registration has its 开价 confirmed here.
            if (r.State != "binding") continue;
            if (scanning)
            {
                // 开价 was seen: the form must still be open and unchanged
                if (formOpen && r.FormMatches)
                {
                    // The print taken at 开价 becomes the bound print only once the form was seen
                    // open and unchanged afterwards.
                    r.Bound = r.Pending;
                    r.Submitted = DateTime.UtcNow;
                    r.State = "submitted";
                    Plugin.L.LogInfo($"TransferHook: uid {r.Uid} submitted from the registered form ({r.Bound})");
                }
                else
                    Void(r, formOpen ? Lang.T("开价时表上的条件不是登记的那份", "the form at 开价 was not the registered package")
                        : Lang.T("开价后报价表马上关了，来不及核对", "the form closed before 开价 could be checked"),
                        "formchg");
            }
        }
        // With no form open, the scan cache drops what it held.
        if (!anyOpen) Scan.Forget();
    }

    /// <summary>The key a form's digests are cached under.</summary>
    static long FormKey(UiTracker.SiPanel tool, ulong root) =>
        tool.El.Pointer.ToInt64() * 31 + (long)root;

    /// <summary>
    /// Returns the form's signature from the scan cache, which decides whether the cheap print, the
    /// loan check or a full FormSig is needed.
    /// </summary>
    static string FormSigNow(UiTracker.SiPanel tool, ulong root, bool forced, bool periodic)
    {
        // The loan form is recognised by element in the "other" language mode and by its text
        // otherwise.
        Func<bool> loan = Lang.Game == "other"
            ? (() => OfferUi.IsLoanForm(tool.El))
            : (() => OfferUi.IsLoanFormText(tool.El));
        string d = Scan.Sig(FormKey(tool, root), forced, periodic,
            () => CheapPrint(tool.El),
            loan,
            () => FormSig(tool), out var how);
        // Counts how each signature was obtained, indexed by the How value.
        Interlocked.Increment(ref _scans[(int)how]);
        return d;
    }

    /// <summary>
    /// A fast fingerprint of the form: its size plus the shown state, type and value of every text
    /// and field element, folded with HookScanCore.Mix.
    /// </summary>
    static string CheapPrint(VisualElement root)
    {
        try
        {
            ulong h = 14695981039346656037UL;   // FNV-1a 64 offset basis
            int n = 0, c = 0;
            var b = root.worldBound;
            // The rounded size is mixed first, so the same contents at another size give another
            // print.
            h = HookScanCore.Mix(h, $"{Math.Round(b.width)}x{Math.Round(b.height)}");
            // At most 60000 descendants are visited; n counts all of them, c only the text and
            // field elements hashed.
            foreach (var v in NegoUi.Descendants(root, 60000))
            {
                n++;
                string t = UiTracker.TypeName(v);
                string val;
                if (t == "SIText")
                    val = v.TryCast<TextElement>()?.text;
                else if (t.EndsWith("Field", StringComparison.Ordinal))
                {
                    var lf = v.TryCast<LongField>();
                    val = lf != null ? lf.value.ToString() : v.TryCast<TextField>()?.value;
                }
                else continue;
                c++;
                // The shown flag is hashed too, so hiding an element changes the print even when
                // its value stays.
                h = HookScanCore.Mix(h, (UiTracker.Shown(v) ? "1" : "0") + t + ":" + val);
            }
            // Result "n:c:hash"; null on any exception.
            return $"{n}:{c}:{h:X16}";
        }
        catch { return null; }
    }

    /// <summary>
    /// Full signature over the form's term rows; rows with a Setting or judged not a term by NoTerm
    /// are left out.
    /// </summary>
    static string FormSig(UiTracker.SiPanel tool)
    {
        try
        {
            // Each row's person suffix is joined to its target, so the same terms for another
            // player give another signature.
            return FormSigCore.Sig(OfferUi.Rows(tool.El)
                .Where(r => r.Setting.Length == 0 && !FormSigCore.NoTerm(r.Section, r.Kind, r.Value, r.Raw))
                .Select(r => (r.Label, r.Target + OfferUi.PersonSuffix(r), r.Value, r.Raw, r.Kind)));
        }
        catch { return ""; }
    }

    // ===== service routes: /transferhook/* =====

    /// <summary>Register the agreed offer for one player, once the open form is his and shows
    /// the agreed fee. The result carries the registration's id, or the refusal's code and
    /// reason.</summary>
    public static Dictionary<string, object> Allow(uint uid, int club, int buyer, long fee,
        string summary)
    {
        // registered stays false unless every check passes; a refusal adds code and why.
        var res = new Dictionary<string, object> { ["uid"] = uid, ["registered"] = false };
        void cab(string code, string why)
        {
            res["code"] = code;
            res["why"] = why;
            Plugin.L.LogInfo($"TransferHook: uid {uid} not registered: {why}");
        }
        // Registering also installs the hooks on first use.
        string status = Install();
        res["status"] = status;
        if (!status.StartsWith("installed")) { cab("missing", Lang.T("游戏更新后找不到报价判定的代码", "the game's offer evaluation code wasn't found (game updated?)")); return res; }
        var p = GameData.Player(uid, -1);
        if (p == null) { cab("unread", Lang.T("插件的球员索引里没有他", "he isn't in the plugin's player index")); return res; }
        if (club <= 0) { cab("unread", Lang.T("没有卖方俱乐部", "no selling club")); return res; }
        // A missing buyer falls back to the human club index.
        if (buyer <= 0) buyer = InterestHook.HumanClubIndex;
        if (buyer <= 0) { cab("unread", Lang.T("不知道你的俱乐部", "your club isn't known")); return res; }

        UiTracker.SiPanel tool = OfferUi.Tool();
        // The form must be open and the chat context must be this player's offer tool.
        if (tool == null) { cab("noform", Lang.T("报价表没开着", "the offer form isn't open")); return res; }
        if (ChatPanel.ContextScreen != "TransferOfferTool" || ChatPanel.ContextUid != uid)
        { cab("noform", Lang.T("开着的报价表不是这名球员的", "the open offer form is not for this player")); return res; }
        var rows = OfferUi.Rows(tool.El);
        // The fee row is found by its label in any of the game's languages.
        var feeRow = rows.FirstOrDefault(r => r.Label == "费用" || r.Label.Equals("Fee", StringComparison.OrdinalIgnoreCase) || r.Label is "금액" or "이적료");
        if (feeRow == null || feeRow.Raw == null) { cab("fee", Lang.T("读不到表上的转会费", "the fee on the form couldn't be read")); return res; }
        // The shown fee may differ from the agreed one by 0.5% for display rounding, at least 1: a
        // fee of 20,000,000 allows 100,000, and a fee of 150 allows 1.
        if (Math.Abs(feeRow.Raw.Value - fee) > Math.Max(1, fee / 200))   // rounding in the display
        { cab("fee", Lang.T("表上的转会费（" + feeRow.Value + "）和谈好的不一样", "the fee on the form (" + feeRow.Value + ") isn't the agreed one", "제안서의 이적료(" + feeRow.Value + ")가 합의한 금액과 다릅니다")); return res; }

        // The person address comes from the player index as a hex string.
        var reg = new Reg { Id = Interlocked.Increment(ref _nextId), Uid = uid,
                            Person = Convert.ToInt64((string)p["person_addr"], 16),
                            SellerClub = club, BuyerClub = buyer, FeeShown = fee,
                            Summary = summary ?? "" };
        // Signature and root of the form as it stands now; Tick compares later forms against them.
        reg.Sig = FormSig(tool);
        reg.Root = OfferUi.RootKey(tool);
        reg.Created = DateTime.UtcNow;
        // A form whose signature could not be read is never counted as matching.
        reg.FormOpen = true; reg.FormMatches = reg.LastMatches = reg.Sig.Length > 0;
        reg.LastSeenTicks = DateTime.UtcNow.Ticks;
        // Seed the scan cache with this form's digests: the next read of the still-open
        // form needs no sweep.
        Scan.Seed(FormKey(tool, reg.Root), CheapPrint(tool.El), reg.Sig, Clock.Elapsed.TotalSeconds);
        // A deliberate second registration for the same player supersedes the first.
        foreach (var old in _regs.Where(r => r.Uid == uid &&
            r.State is "registered" or "binding" or "submitted"))
        { old.State = "cancelled"; old.Why = "replaced"; old.Announced = true; }
        // Swapped whole: the tick thread sees either the old set or the new one.
        _regs = _regs.Where(r => r.Uid != uid || r.State == "used").Concat(new[] { reg }).ToArray();
        // Logged before the response so each registration appears in the log.
        Plugin.L.LogInfo($"TransferHook: registered uid {uid} (person {reg.Person:X}) club {club} ← buyer {buyer}, fee {fee}: {reg.Summary}");
        // The id returned here is what Ack later takes.
        res["registered"] = true; res["id"] = reg.Id; res["person"] = reg.Person.ToString("X");
        res["rows"] = rows.Count;
        return res;
    }

    /// <summary>
    /// Cancels only live registrations; they stay in the array until the next Allow for the uid
    /// rebuilds it.
    /// </summary>
    public static Dictionary<string, object> Cancel(uint uid, string why)
    {
        int n = 0;
        foreach (var r in _regs.Where(r => r.Uid == uid &&
            r.State is "registered" or "binding" or "submitted"))
        { r.State = "cancelled"; r.Why = why; r.Announced = true; n++; }
        if (n > 0) Plugin.L.LogInfo($"TransferHook: uid {uid} registration cancelled ({why})");
        return new() { ["uid"] = uid, ["cancelled"] = n };
    }

    /// <summary>
    /// Marks every registration with this id as announced; unknown ids give 0.
    /// </summary>
    public static Dictionary<string, object> Ack(int id)
    {
        int n = 0;
        foreach (var r in _regs.Where(r => r.Id == id)) { r.Announced = true; n++; }
        return new() { ["id"] = id, ["acked"] = n };
    }

    /// <summary>The player's named-price record: day and year at +0, the price at +4, the
    /// seller club at +8 and the buyer club at +16.</summary>
    static Dictionary<string, object> Named(uint uid)
    {
        // Debug view of the named-price record that Refuse checks, read through GameData rather
        // than raw pointers.
        var p = GameData.Player(uid, -1);
        if (p == null) return null;
        long addr = p.TryGetValue("addr", out var a) ? Convert.ToInt64((string)a, 16) : 0;
        if (addr < 0x10000) return new() { ["record"] = "no player object" };
        // The same 0xF8 and 0x50 offsets as OffPlayerTransfer and OffNamedRec.
        long pt = GameData.U64(addr + 0xF8);
        long rec = pt > 0x10000 ? GameData.U64(pt + 0x50) : 0;
        if (rec < 0x10000) return new() { ["record"] = false };
        // The record must yield all 0x18 bytes: day and year, price, seller and buyer pointers.
        var b = GameData.Read(rec, 0x18);
        if (b.Length < 0x18) return new() { ["record"] = "unreadable" };
        long sp = BitConverter.ToInt64(b, 8), bp = BitConverter.ToInt64(b, 16);
        // The club id is read at +8 of each club pointer, as ClubOfTeam does.
        var sb = GameData.Read(sp + 8, 4);
        var bb = GameData.Read(bp + 8, 4);
        return new()
        {
            ["record"] = true,
            ["price"] = BitConverter.ToInt32(b, 4),
            ["day"] = BitConverter.ToUInt16(b, 0) & 0x1FF,
            ["year"] = BitConverter.ToUInt16(b, 2),
            ["seller"] = sb.Length == 4 ? BitConverter.ToInt32(sb, 0) : -1,
            ["buyer"] = bb.Length == 4 ? BitConverter.ToInt32(bb, 0) : -1,
        };
    }

    /// <summary>
    /// Service view: install status, call counters, scan counts and every registration, plus the
    /// named-price record when a uid is given.
    /// </summary>
    public static Dictionary<string, object> State(uint uid = 0)
    {
        // Calling Locate here may run the scan the first time State is asked.
        var d = new Dictionary<string, object>
        {
            ["status"] = Status,
            ["located"] = Locate() == null,
            ["debug"] = Debug,
            ["calls"] = new long[] { Interlocked.Read(ref _cE), Interlocked.Read(ref _cV),
                                    Interlocked.Read(ref _cSub), Interlocked.Read(ref _cS) },
            ["accepted"] = Interlocked.Read(ref _set),
            ["recorded"] = Interlocked.Read(ref _seq),
            ["scans"] = Enum.GetNames(typeof(HookScanCore.How))
                .Select((n, i) => (n, i)).ToDictionary(x => x.n, x => (object)Interlocked.Read(ref _scans[x.i])),
            ["registrations"] = _regs.Select(r => (object)new Dictionary<string, object>
            {
                // Person, offer number and committed object are shown in hex, as in the log.
                ["id"] = r.Id, ["uid"] = r.Uid, ["person"] = r.Person.ToString("X"),
                ["club"] = r.SellerClub, ["buyer"] = r.BuyerClub, ["fee"] = r.FeeShown,
                ["state"] = r.State, ["why"] = r.Why, ["announced"] = r.Announced, ["result"] = r.Result,
                ["formOpen"] = r.FormOpen, ["formMatches"] = r.FormMatches, ["bound"] = r.Bound.ToString(),
                ["offerNo"] = r.OfferNo.ToString("X"), ["committed"] = r.Committed.ToString("X"),
                ["formSeenAgo_s"] = r.LastSeenTicks == 0 ? -1
                    : Math.Round((DateTime.UtcNow.Ticks - Volatile.Read(ref r.LastSeenTicks)) / 1e7, 1),
                ["summary"] = r.Summary, ["age_min"] = Math.Round((DateTime.UtcNow - r.Created).TotalMinutes, 1),
            }).ToList(),
        };
        // The named-price record is included only when a uid was given.
        if (uid != 0) d["named"] = Named(uid);
        if (Debug)
        {
            d["traceAll"] = TraceAll;
            d["probes"] = Probes.Select(p => $"{p.Rva:X} calls {p.Calls}").ToList();
            d["lastScan"] = LastScan;
        }
        return d;
    }

    // Ring of hook calls, newest last, for the trace route.
    static readonly object Lock = new();
    /// <summary>
    /// Ring of trace records shared by the hooks and the trace route; all access holds Lock.
    /// </summary>
    static readonly List<Rec> Recs = new();
    /// <summary>
    /// Time base for trace records and the scan cache.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();

    static void Add(Rec r)
    {
        // Seq orders records across threads; T is seconds since the clock started.
        r.Seq = Interlocked.Increment(ref _seq); r.T = Math.Round(Clock.Elapsed.TotalSeconds, 3);
        r.Thread = Environment.CurrentManagedThreadId;
        // Only the newest 2000 records are kept; the oldest are removed first.
        lock (Lock) { Recs.Add(r); if (Recs.Count > 2000) Recs.RemoveRange(0, Recs.Count - 2000); }
    }
    /// <summary>
    /// Counters for responder, valuation, submit and status calls, accepted answers and trace
    /// records, read through Interlocked in State.
    /// </summary>
    static long _seq, _cE, _cV, _cSub, _cS, _set;

    /// <summary>The form digests, cached; _scans counts them by how they were made.</summary>
    static readonly HookScanCore Scan = new();
    /// <summary>
    /// State pairs each How enum name with the slot at the same position.
    /// </summary>
    static readonly long[] _scans = new long[5];
    internal static string LastScan = "";
    /// <summary>
    /// Maximum return addresses StackScan collects; the scanmax route clamps it between 4 and 200.
    /// </summary>
    internal static int ScanMax = 48;

    /// <summary>
    /// Native stack bounds of the current thread, used by RetOnStack and StackScan.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern void GetCurrentThreadStackLimits(out nint low, out nint high);

    /// <summary>
    /// One trace entry; A2, A3 and A4 hold whatever each hook passes.
    /// </summary>
    internal sealed class Rec
    {
        public long Seq; public double T; public string Kind; public int Thread;
        public long Obj, A2, A3, A4, Ret;
        public int Fee, Before, After;
        public string Note;
        public List<string> Stack;
    }

    /// <summary>The answer being judged: which valuation call to cap, and what became of it.</summary>
    sealed class Scope
    {
        /// <summary>
        /// Player and BuyClub must equal the valuation call's arguments before the cap applies.
        /// </summary>
        public long Player, BuyClub;
        public long Cap, Ret;
        /// <summary>
        /// Restored by ScopedValue in a finally, so it returns to zero after every call.
        /// </summary>
        public int Depth;   // nested valuation calls, on the thread that owns this scope
        /// <summary>
        /// Set by the first qualifying call; later calls on the scope pass through.
        /// </summary>
        public bool Done;
        /// <summary>
        /// Int32.MinValue until the capped call is seen; Settle only reads them when Done is set.
        /// </summary>
        public int Orig = Int32.MinValue, Given = Int32.MinValue;
    }

    // ---- debug probes: /transferhook/probe?rva=...&deref=... ----
    // A detour on any function in GameAssembly; its calls are recorded for the watched
    // persons, or all of them when traceall is on.

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate long ProbeFn(long a1, long a2, long a3, long a4, long a5, long a6, long a7, long a8, long a9,
        long a10, long a11, long a12);

    /// <summary>
    /// Debug: traces every hooked call and probe, not only watched persons.
    /// </summary>
    internal static volatile bool TraceAll;
    /// <summary>
    /// Debug person addresses whose calls are traced; replaced whole by the route.
    /// </summary>
    static volatile long[] _watchPerson = Array.Empty<long>();
    /// <summary>
    /// Debug person addresses for which HookRespond arms a scope without a registration.
    /// </summary>
    static volatile long[] _armPerson = Array.Empty<long>();
    /// <summary>
    /// Detours any GameAssembly function with a twelve-argument hook that records calls for watched
    /// persons.
    /// </summary>
    static string AddProbe(long rva, int deref)
    {
        // Debug only; probes also need the verified game data.
        if (!Debug) return "debug off";
        if (GameData.Init() != "ok") return "no game data";
        // One probe per address; a second request returns "already".
        lock (Probes) if (Probes.Any(p => p.Rva == rva)) return "already";
        var pr = new Probe { Rva = rva, DerefArg = deref };
        pr.Hook = (a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12) =>
        {
            Rec rec = null;
            try
            {
                Interlocked.Increment(ref pr.Calls);
                long[] args = { a1, a2, a3, a4 };
                // DerefArg 1 to 4 picks which argument is read as a reference to an offer; its
                // person at +0x38 decides whether the call is traced.
                long obj = pr.DerefArg >= 1 && pr.DerefArg <= 4 && args[pr.DerefArg - 1] > 0x10000
                    ? GameData.U64(args[pr.DerefArg - 1]) : 0;
                long person = obj > 0x10000 ? GameData.U64(obj + 0x38) : 0;
                if (TraceAll || (person != 0 && Array.IndexOf(_watchPerson, person) >= 0))
                    rec = new Rec { Kind = $"probe {pr.Rva:X}", Obj = obj, A2 = a2, A3 = a3, A4 = a4,
                                    Note = $"{a1:X} {a5:X} {a6:X}", Stack = StackScan() };
            }
            catch { }
            // The original runs whatever happened before, and its result is returned unchanged.
            long ret = pr.Orig(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12);
            try { if (rec != null) { rec.Ret = ret; Add(rec); } } catch { }
            return ret;
        };
        pr.Det = INativeDetour.CreateAndApply<ProbeFn>((IntPtr)(GameData.Base + rva), pr.Hook, out pr.Orig);
        // Kept in the list so its delegates and detour stay reachable.
        lock (Probes) Probes.Add(pr);
        return $"probe on 0x{rva:X}";
    }

    sealed class Probe
    {
        public long Rva;
        public INativeDetour Det;
        public ProbeFn Orig, Hook;
        public long Calls;
        public int DerefArg = -1;
    }
    static readonly List<Probe> Probes = new();

    /// <summary>
    /// Routes refused unless Debug is on.
    /// </summary>
    static readonly HashSet<string> DebugRoutes = new()
    {
        "/transferhook/traceall", "/transferhook/watchperson", "/transferhook/arm", "/transferhook/probe", "/transferhook/scanmax"
    };

    /// <summary>Comma-separated hex addresses of persons.</summary>
    static long[] Hexes(string csv) =>
        csv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(a => Convert.ToInt64(a.Trim(), 16)).ToArray();

    public static string Route(string path, Dictionary<string, string> q)
    {
        string Arg(string k) => q.TryGetValue(k, out var v) ? v : "";
        int IntArg(string k, int d) => q.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : d;

        // Debug routes give an error naming the config entry when debug is off.
        if (DebugRoutes.Contains(path) && !Debug)
            return Json.Err("transferhook debug routes are off ([Debug] TransferHookDebug in the BepInEx config)");
        switch (path)
        {
            case "/transferhook/install":
                // Install and the other game-touching routes run on the main thread through
                // Runner.
                return Runner.RunOnMain(() => Json.Ok(Install()), 60000);
            case "/transferhook/state":
                return Runner.RunOnMain(() => Json.Ok(State(uint.TryParse(Arg("uid"), out var u) ? u : 0)), 60000);
            case "/transferhook/allow":
                return Runner.RunOnMain(() =>
                {
                    uint uid = uint.Parse(Arg("uid"));
                    // on=0 cancels the uid's registration, with a default reason when none is
                    // given.
                    if (Arg("on") == "0")
                        return Json.Ok(Cancel(uid, Arg("why").Length > 0 ? Arg("why") : "cancelled by the service"));
                    // A missing or unreadable fee is passed as 0.
                    return Json.Ok(Allow(uid, IntArg("club", 0), IntArg("buyer", 0),
                        long.TryParse(Arg("fee"), out var fee) ? fee : 0, Arg("summary")));
                }, 60000);
            case "/transferhook/ack":
                return Runner.RunOnMain(() => Json.Ok(Ack(IntArg("id", 0))), 60000);
            case "/transferhook/trace":
            {
                // `n`: how many, newest last (default 100). `kind`: a prefix filter.
                int n = IntArg("n", 100);
                string kind = Arg("kind");
                lock (Lock)
                {
                    // Filtered by kind prefix under the lock, then the last n are returned, newest
                    // last.
                    var recs = Recs.Where(r => kind == "" || r.Kind.StartsWith(kind)).ToList();
                    return Json.Ok(recs.Skip(Math.Max(0, recs.Count - n)).Select(r => (object)new Dictionary<string, object>
                    {
                        ["seq"] = r.Seq, ["t"] = r.T, ["k"] = r.Kind, ["th"] = r.Thread,
                        ["obj"] = r.Obj.ToString("X"), ["a2"] = r.A2.ToString("X"), ["a3"] = r.A3.ToString("X"),
                        ["a4"] = r.A4.ToString("X"), ["fee"] = r.Fee, ["ret"] = r.Ret.ToString("X"),
                        ["before"] = r.Before, ["after"] = r.After, ["note"] = r.Note, ["stack"] = r.Stack,
                    }).ToList());
                }
            }
            case "/transferhook/clear":
                // Empties the trace ring; counters and Seq keep counting.
                lock (Lock) Recs.Clear();
                return Json.Ok("cleared");
            case "/transferhook/traceall":
                // Any value other than "1" turns tracing off.
                TraceAll = Arg("on") == "1";
                return Json.Ok((object)TraceAll);
            case "/transferhook/watchperson":
                _watchPerson = Hexes(Arg("addr"));
                return Json.Ok(_watchPerson.Select(x => x.ToString("X")).ToList());
            case "/transferhook/arm":
                // Arming also installs the hooks, as HookRespond must be in place.
                _armPerson = Hexes(Arg("addr"));
                return Runner.RunOnMain(() => Json.Ok(new Dictionary<string, object>
                {
                    ["status"] = Install(),
                    ["armed"] = _armPerson.Select(x => x.ToString("X")).ToList(),
                }), 60000);
            case "/transferhook/probe":
                return Runner.RunOnMain(() => Json.Ok(AddProbe(Convert.ToInt64(Arg("rva"), 16), IntArg("deref", -1))), 60000);
            case "/transferhook/scanmax":
                // Kept between 4 and 200; a missing n sets the default 48.
                ScanMax = Math.Clamp(IntArg("n", 48), 4, 200);
                return Json.Ok((object)ScanMax);
            default:
                return Json.Err("unknown transferhook route");
        }
    }

    // ---- call stacks: filtered to GameAssembly frames on this thread ----

    /// <summary>Up to ScanMax return addresses into GameAssembly found on this thread's stack,
    /// within 32 KB above the current frame: values that follow a 5-byte rel32 CALL or a
    /// CALL indirect through memory. False positives are harmless; this is for the trace,
    /// not a trust decision.</summary>
    static unsafe List<string> StackScan()
    {
        int marker = 0;
        // The address of a local gives the current stack position.
        long sp = (long)&marker;
        GetCurrentThreadStackLimits(out nint low, out nint high);
        // The scan covers at most 32 KB above here, and never past the stack's top.
        long originLimit = Math.Min(high.ToInt64(), sp + 0x8000);
        // Only values between these two bounds above the base are treated as possible return
        // addresses.
        long b = GameData.Base, ga = b + 0x1000, ge = b + 0x182BE000;
        var outp = new List<string>();
        int Scanned = 0, max = ScanMax;
        // Walks 8-byte-aligned slots up from the current frame and stops once ScanMax addresses
        // are found.
        for (long a = (sp + 7) & ~7L; a + 8 <= originLimit && outp.Count < max; a += 8)
        {
            long v = *(long*)a; Scanned++;
            if (v <= ga + 8 || v >= ge) continue;
            // The seven bytes before a candidate are read to see whether a call instruction ends
            // right there.
            byte[] s = GameData.Read(v - 7, 7);
            if (s.Length < 7) continue;
            // s[2] is five bytes before the candidate, where a rel32 CALL opcode would start; each
            // FF test checks the ModRM reg field (bits 3 to 5) for 2, the indirect CALL form, at
            // one of several instruction lengths.
            if (s[2] == 0xE8 || (s[4] == 0xFF && (s[5] & 0x38) == 0x10) || (s[1] == 0xFF && (s[2] & 0x38) == 0x10) || (s[5] == 0xFF && (s[6] & 0x38) == 0x10) || (s[3] == 0xFF && (s[4] & 0x38) == 0x10))
                outp.Add($"{v - b:X}@{a - sp:X}");   // offset:depth
        }
        // Kept for State in debug: the stack bounds, how many slots were read and how many hits
        // were found.
        LastScan = $"stack {low.ToInt64():X}..{high.ToInt64():X} scanned {Scanned} found {outp.Count}";
        return outp;
    }
}

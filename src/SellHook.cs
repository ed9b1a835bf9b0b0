/*
 * Makes the game's sale decision accept a fee agreed outside the game for one registered player.
 * Locate finds the native functions by byte pattern, then checks the call sites inside the
 * decision function so that every hooked function is the one the decision itself calls. Install
 * detours them all or none. OnDecide wraps each decision pass: Arm matches the offer against a
 * live registration and opens a per-thread scope, so OnMaxv and OnExtra change the ceiling only
 * inside that pass while OnWithdraw and OnSubmit record how it ended, and the scope is settled
 * once the original returns. Registrations sit in the _regs array, which Allow swaps whole, and
 * Route exposes allow, clear, state and ack through Runner.RunOnMain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP.Hook;

namespace FmLlm;

/// <summary>
/// Selling a player: the fee agreed in the chat with the buyer passes the game's price check.
/// Registering one arms a single sale decision for that player, so that the buying club's
/// ceiling for the counter-offer is raised to the agreed fee. The raised bid and the accept
/// that follow are observed and settled against the registration. Any other sale (another
/// club, another fee, a plugin that's off) passes through unchanged.
/// </summary>
internal static class SellHook
{
    /// <summary>
    /// Byte patterns with ?? wildcards, passed to NativeScan.Aob; Locate accepts each one only when
    /// it occurs exactly once in the game module.
    /// </summary>
    private const string PatDecide =
        "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC 48 02 00 00 66 44 0F 29 84 24 30 02 00 00 " +
        "66 0F 29 BC 24 20 02 00 00 0F 29 B4 24 10 02 00 00 48 89 CF 48 8B 05 ?? ?? ?? ?? 48 31 " +
        "E0 48 89 84 24 08 02 00 00 48 8B 0A 48 85 C9 74 ?? 48 83 79 40 00 0F 84 ?? ?? ?? ?? 48 " +
        "8B 41 38 48 85 C0 0F 84 ?? ?? ?? ?? 48 89 D6 83 78 0C FF 74 ?? 45 89 C4 45 89 CD";
    private const string PatMaxv =
        "41 57 41 56 41 55 41 54 56 57 55 53 48 81 EC A8 00 00 00 " +
        "0F 29 BC 24 90 00 00 00 0F 29 B4 24 80 00 00 00 " +
        "48 8B 05 ?? ?? ?? ?? 48 31 E0 48 89 44 24 78 44 89 4C 24 6C";
    private const string PatExtra =
        "55 41 56 56 57 53 48 81 EC 60 01 00 00 48 8D AC 24 80 00 00 00 " +
        "0F 29 B5 D0 00 00 00 48 C7 85 C8 00 00 00 FE FF FF FF 44 89 C7";
    private const string PatWithdraw =
        "41 57 41 56 41 55 41 54 56 57 55 53 48 83 EC 48 44 89 C7 48 89 D6 48 89 CB 48 8B 05";
    /// <summary>
    /// Offsets from the start of the decision function. Each Off*Site must match its pattern, and
    /// the matching Off*Call is where that pattern's E8 byte sits: 0x174A - 0x1736 = 0x14, the 20
    /// bytes before E8 in PatMaxvSite, and likewise 6 for extra and 12 for withdraw.
    /// </summary>
    private const int OffCounterFetch = 0x22E;
    private const string PatCounterFetch =
        "48 63 40 64 48 85 C0 0F 88 ?? ?? ?? ?? 48 8B 51 38 48 8B 49 40 48 29 D1 48 C1 F9 03 48 " +
        "39 C1 0F 86 ?? ?? ?? ?? 48 8B 1C C2";
    private const int OffCounterSlot = 0x286;
    private const string PatCounterSlot =
        "48 89 9C 24 F8 01 00 00";
    private const int OffMaxvSite = 0x1736;
    private const int OffMaxvCall = 0x174A;
    private const string PatMaxvSite =
        "4C 89 64 24 20 48 89 D9 48 89 EA 44 0F B6 44 24 68 45 89 F1 E8 ?? ?? ?? ?? 89 44 24 68";
    private const int OffExtraSite = 0x18E8;
    private const int OffExtraCall = 0x18EE;
    private const string PatExtraSite =
        "48 89 DA 45 89 F8 E8 ?? ?? ?? ?? 41 89 C6 41 89 C4 44 03 64 24 68 48 8B 8C 24 F8 01 00 " +
        "00";
    private const int OffWithdrawSite = 0xFEB;
    private const int OffWithdrawCall = 0xFF7;
    private const string PatWithdrawSite =
        "48 89 F9 4C 89 FA 45 31 C0 45 89 E9 E8";
    /// <summary>
    /// OffAcceptCall is a call in the decision function to a stub that starts with a jmp;
    /// OffAcceptSubmit is the call to submit inside that jump's target; OffRaiseCall is the
    /// decision function's own call to submit.
    /// </summary>
    private const int OffAcceptCall = 0x2E00;
    private const int OffAcceptSubmit = 0x233;
    private const int OffRaiseCall = 0x35EA;

    // slots in the decision's own frame: the counter-offer and the ceiling it holds
    private const int FrameCounter = 0x1F8, FrameMaxv = 0x68;

    // FULL_TRANSFER_OFFER: found by its RTTI name; its type slot returns 2
    private const string RttiOffer = ".?AVFULL_TRANSFER_OFFER@@";
    /// <summary>
    /// Locate reads this vtable slot with NativeScan.Slot and requires its code to match the bytes
    /// noted here.
    /// </summary>
    private const int SlotType = 14;                              // getType: B0 02 C3
    /// <summary>
    /// Field offsets inside an offer object, read through Q, D and B; OnDecide also treats a status
    /// byte of 3 after the pass as a withdrawal.
    /// </summary>
    private const int OffPlayer = 0x38, OffBuyTeam = 0x40, OffSellTeam = 0x50, OffFee = 0x58,
        OffNumber = 0x5C, OffCounterIdx = 0x64, OffStatus = 0x8D, StatusNegotiating = 1;
    // the offer manager's counter-offers: begin and end at +38h and +40h
    private const int MgrCounters = 0x38;

    /// <summary>
    /// Module-relative addresses, assigned only after every Locate check passed; the hooks add
    /// GameData.Base before comparing them with live pointers or return addresses.
    /// </summary>
    internal static long RvaDecide, RvaMaxv, RvaExtra, RvaWithdraw,
        RvaSubmit, RvaOfferVt, RvaAcceptRet;
    /// <summary>
    /// _dX are the applied detours, _oX the delegates that call the original code, and _hX the
    /// managed hooks, held in static fields so they stay reachable while native code points at
    /// them.
    /// </summary>
    private static INativeDetour? _dD, _dM, _dE, _dW;
    private static DecideFn? _oD, _hD;
    private static Int6Fn? _oM, _hM, _oE, _hE;
    private static WithdrawFn? _oW, _hW;
    private static SubmitTap.SubmitFn? _hSub;
    /// <summary>
    /// Install does its work once; after success or failure it only returns Status.
    /// </summary>
    private static bool _installed, _installFailed;
    /// <summary>
    /// Set once by Break and read by hooks on any thread; while it is set, every hook calls
    /// straight through to the original.
    /// </summary>
    private static volatile string? _broken;
    /// <summary>
    /// Cached Locate result, either "ok" or a "failed: ..." text, so the scan runs at most once per
    /// process.
    /// </summary>
    private static string? _located;
    /// <summary>
    /// Call counters reported by State; _accepted counts registrations that settled as "used".
    /// </summary>
    private static long _cD, _cArmed, _cM, _cE, _accepted;
    private static ConfigEntry<bool>? _cfg;
    /// <summary>
    /// Registration ids come from Interlocked.Increment, so the first is 1 and ack treats 0 as no
    /// id.
    /// </summary>
    private static int _nextId;
    /// <summary>
    /// Allow maps hours of 0 or less to 12 and caps the rest, so 100 becomes 72.
    /// </summary>
    internal const int DefaultHours = 12;
    internal const int MaxHours = 72;

    // per thread: the game may decide sales off the main thread, and each pass keeps its own scope
    [ThreadStatic]
    private static SellHookCore.ScopeSlot? _slot;

    /// <summary>
    /// Limits the return-address search to 8192 bytes above the current stack position.
    /// </summary>
    private const int RetScanBytes = 8192;

    /// <summary>
    /// Gives the low and high bounds of the calling thread's stack; raw stack reads are kept inside
    /// them.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadStackLimits")]
    private static extern void GetCurrentThreadStackLimits(out IntPtr low, out IntPtr high);

    /// <summary>
    /// Stays false until Start has bound the config entry.
    /// </summary>
    internal static bool Enabled => _cfg?.Value ?? false;

    /// <summary>
    /// Binds the switch once; with no plugin instance nothing is bound and Enabled stays false.
    /// </summary>
    internal static void Start()
    {
        if (_cfg is not null || Plugin.Instance is null) return;
        _cfg = Plugin.Instance.Config.Bind("Hooks", "SellHook", false,
            "Selling a player: the fee agreed in the chat with the buying club passes the game's price check when that club decides on your counteroffer " +
            "(it then bids again at that fee and you accept). Off by default: the game's own +20 % ceiling for normal fees has no in-game sample yet. " +
            "Works only with the dialogue service's features.sell_hook on too. The game's own ceilings (at most 2 x the bid; from GBP 5001 also about +20 %) and its other checks still apply.");
    }

    // --- Locate / Install ---

    public static string? Locate()
    {
        // Returns null on success, otherwise the reason; the result is cached even when it is a
        // failure.
        if (!Enabled) return "disabled";
        if (_located is not null) return _located == "ok" ? null : _located;
        if (GameData.Init() != "ok") return "failed: game data layout not verified";
        var gp = GameData.Base;
        // Any count other than one, zero or several, fails the lookup.
        var decides = NativeScan.Aob(gp, PatDecide, 2);
        var maxvs = NativeScan.Aob(gp, PatMaxv, 2);
        var extras = NativeScan.Aob(gp, PatExtra, 2);
        var withdraws = NativeScan.Aob(gp, PatWithdraw, 2);
        var submits = SubmitTap.Locate(gp);
        string? miss = null;
        if (decides.Count != 1 || maxvs.Count != 1 || extras.Count != 1 || withdraws.Count != 1 ||
            submits.Count != 1)
            miss = "sale decision code not found (game updated?): decide " + decides.Count + ", maxv "
                + maxvs.Count + ", extra " + extras.Count + ", withdraw " + withdraws.Count +
                ", submit " + submits.Count;
        else
        {
            // The accept chain runs call, then jmp, then the call at OffAcceptSubmit, and Locate
            // requires that chain to land on the same submit function SubmitTap.Locate found.
            var decide = decides[0];
            var accept = CallTarget(gp, decide + OffAcceptCall);
            var accSubmit = accept > 0 ? JmpTarget(gp, accept) : 0;
            // Each check needs both the expected bytes at the site and a call there whose target
            // is the separately scanned function, so a shifted layout fails here instead of
            // hooking the wrong code.
            if (!NativeScan.Matches(gp, decide + OffCounterFetch, PatCounterFetch) ||
                !NativeScan.Matches(gp, decide + OffCounterSlot, PatCounterSlot))
                miss = "the counter-offer lookup is not where expected (game updated?)";
            else if (!NativeScan.Matches(gp, decide + OffMaxvSite, PatMaxvSite) ||
                CallTarget(gp, decide + OffMaxvCall) != maxvs[0])
                miss = "the buyer's ceiling call is not where expected (game updated?)";
            else if (!NativeScan.Matches(gp, decide + OffExtraSite, PatExtraSite) ||
                CallTarget(gp, decide + OffExtraCall) != extras[0])
                miss = "the ceiling's extra call is not where expected (game updated?)";
            else if (!NativeScan.Matches(gp, decide + OffWithdrawSite, PatWithdrawSite) ||
                CallTarget(gp, decide + OffWithdrawCall) != withdraws[0])
                miss = "the withdraw call is not where expected (game updated?)";
            else if (CallTarget(gp, decide + OffRaiseCall) != submits[0])
                miss = "the raised-bid call is not where expected (game updated?)";
            else if (accSubmit <= 0 || CallTarget(gp, accSubmit + OffAcceptSubmit) != submits[0])
                miss = "the accept path is not where expected (game updated?)";
            else
            {
                // Keeps only vtables whose second item is 0, without duplicates; exactly one must
                // be left.
                var offers = NativeScan.Vtables(gp, new[] { RttiOffer })[RttiOffer]
                    .Where(x => x.Item2 == 0).Select(x => x.Item1).Distinct().ToList();
                var vt = offers.Count == 1 ? offers[0] : 0;
                var slot = vt != 0 ? NativeScan.Slot(gp, vt, SlotType) : 0;
                if (vt == 0 || slot == 0 || !NativeScan.Matches(gp, slot, "B0 02 C3"))
                    miss = "FULL_TRANSFER_OFFER not found (game updated?): " + offers.Count + " vtables";
                else
                {
                    // Assigned together only when all checks passed, so the hooks never see a mix
                    // of old and new addresses.
                    RvaDecide = decide; RvaMaxv = maxvs[0]; RvaExtra = extras[0];
                    RvaWithdraw = withdraws[0]; RvaSubmit = submits[0]; RvaOfferVt = vt;
                    // +5 skips the five-byte call instruction, giving the return address that
                    // submit sees when the accept path calls it.
                    RvaAcceptRet = accSubmit + OffAcceptSubmit + 5;
                }
            }
        }
        _located = miss is null ? "ok" : "failed: " + miss;
        // Status is overwritten only on failure; on success Install sets it.
        if (miss is not null) Status = _located;
        Plugin.L.LogInfo($"SellHook: located: {_located}");
        return miss is null ? null : _located;
    }

    /// <summary>
    /// Reads five bytes; if the first is E8 (call rel32) the target is the next instruction plus
    /// the signed offset, so E8 at 0x1000 with offset 0x200 gives 0x1205. Returns 0 if unreadable
    /// or not a call.
    /// </summary>
    private static long CallTarget(long gp, long rva)
    {
        var b = GameData.Read(gp + rva, 5);
        return b.Length != 5 || b[0] != 0xE8 ? 0 : rva + 5 + BitConverter.ToInt32(b, 1);
    }

    /// <summary>
    /// Same as CallTarget for an E9 jmp rel32.
    /// </summary>
    private static long JmpTarget(long gp, long rva)
    {
        var b = GameData.Read(gp + rva, 5);
        return b.Length != 5 || b[0] != 0xE9 ? 0 : rva + 5 + BitConverter.ToInt32(b, 1);
    }

    public static string Install()
    {
        if (!Enabled) return "disabled";
        // Failure is permanent for the process: a later call returns the stored message instead of
        // retrying.
        if (_installed || _installFailed) return Status;
        var why = Locate();
        if (why is not null) return Status = why;
        var gp = GameData.Base;
        // Delegates are stored in fields before the detours take their pointers.
        _hD = OnDecide; _hM = OnMaxv; _hE = OnExtra; _hW = OnWithdraw; _hSub = OnSubmit;
        // Each entry applies one hook and returns an action that takes it off again. The decision
        // hook goes on last, so a wrapped decision pass never runs while the inner hooks are
        // missing.
        var err = SellHookCore.AllOrNone(new List<(string, Func<Action?>)>
        {
            ("withdraw", () => { _dW = INativeDetour.CreateAndApply(new IntPtr(gp + RvaWithdraw), _hW!, out _oW); var d = _dW; return () => { d?.Dispose(); _dW = null; }; }),
            ("submit", () => { SubmitTap.Install(RvaSubmit); SubmitTap.Sell = _hSub; return () => { SubmitTap.Sell = null; SubmitTap.Release(); }; }),
            ("extra", () => { _dE = INativeDetour.CreateAndApply(new IntPtr(gp + RvaExtra), _hE!, out _oE); var d = _dE; return () => { d?.Dispose(); _dE = null; }; }),
            ("maxv", () => { _dM = INativeDetour.CreateAndApply(new IntPtr(gp + RvaMaxv), _hM!, out _oM); var d = _dM; return () => { d?.Dispose(); _dM = null; }; }),
            ("decide", () => { _dD = INativeDetour.CreateAndApply(new IntPtr(gp + RvaDecide), _hD!, out _oD); var d = _dD; return () => { d?.Dispose(); _dD = null; }; }),
        });
        if (err is not null)
        {
            // Marks the failure so Install doesn't try again.
            _installFailed = true;
            Plugin.L.LogWarning($"SellHook install {err} (all hooks taken back off)");
            return Status = err;
        }
        _installed = true;
        Plugin.L.LogInfo($"SellHook installed: decide 0x{RvaDecide:X}, maxv 0x{RvaMaxv:X}, extra 0x{RvaExtra:X}" +
                         $", withdraw 0x{RvaWithdraw:X}, submit 0x{RvaSubmit:X}, accept ret 0x{RvaAcceptRet:X}");
        return Status = $"installed (decide 0x{RvaDecide:X}, maxv 0x{RvaMaxv:X}, extra 0x{RvaExtra:X}" +
                         $", withdraw 0x{RvaWithdraw:X}, submit 0x{RvaSubmit:X})";
    }

    // one switch for this hook, so every consumer states the same word the same way
    internal static string Word() => SellHookCore.Word(Enabled, Locate(), _broken is not null ? "failed: " + _broken : Status);

    /// <summary>
    /// Only the first error counts: it fails every registration and leaves the game deciding
    /// unaided; the log call is guarded so Break itself cannot throw out of a hook.
    /// </summary>
    private static void Break(string where, Exception e)
    {
        if (_broken is not null) return;
        _broken = where + ": " + e.GetType().Name;
        Status = "failed: " + _broken;
        foreach (var r in _regs) SellHookCore.Fail(r, _broken);
        try { Plugin.L.LogWarning($"SellHook switched off after an error in {_broken}: the game decides on its own"); }
        catch { }
    }

    // --- reads (native memory, unsynchronized snapshots, bounded) ---

    private static long Q(long a) => GameData.U64(a);
    /// <summary>
    /// Returns int.MinValue when the four bytes can't be read, a value the checks that use it then
    /// fail.
    /// </summary>
    private static int D(long a)
    {
        var b = GameData.Read(a, 4);
        return b.Length != 4 ? int.MinValue : BitConverter.ToInt32(b, 0);
    }

    /// <summary>
    /// Returns -1 when the byte can't be read, which never equals a valid status.
    /// </summary>
    private static int B(long a)
    {
        var b = GameData.Read(a, 1);
        return b.Length != 1 ? -1 : b[0];
    }

    /// <summary>
    /// A pointer below 0x10000 is treated as absent; -1 means no club, for a bad team, a nonzero
    /// byte at +0x2F or a bad club pointer.
    /// </summary>
    private static int ClubOfTeam(long team)
    {
        if (team < 0x10000 || B(team + 0x2F) != 0) return -1;
        var club = Q(team + 0x30);
        return club < 0x10000 ? -1 : D(club + 8);
    }

    // --- decide(manager, offerRef, context, phase) ---

    private static SellHookCore.Scope? Current => _slot?.Current;

    /// <summary>
    /// Wraps every decision call. When nothing is registered, the hook is off or it is broken, the
    /// original runs untouched except for clearing an outer scope.
    /// </summary>
    private static long OnDecide(IntPtr mgr, IntPtr offerRef, long a3, long a4)
    {
        Interlocked.Increment(ref _cD);
        var regs = _regs;
        var inert = _broken is not null || regs.Length == 0 || !Enabled;
        if (inert)
        {
            // a nested pass must not inherit a live scope
            var sl = _slot;
            // Entering null hides an outer pass's scope, so inner hooks don't change a nested
            // decision on that outer registration's behalf.
            if (sl?.Current is null) return _oD!(mgr, offerRef, a3, a4);
            var shs = sl.Enter(null);
            try { return _oD!(mgr, offerRef, a3, a4); }
            finally { sl.Leave(shs); }
        }
        SellHookCore.Scope? mine = null;
        // If Arm throws, the hook breaks but the game's own decision still runs.
        try { mine = Arm(mgr.ToInt64(), offerRef.ToInt64(), a3, a4, regs); }
        catch (Exception ex) { Break("decide", ex); mine = null; }
        var slot = _slot ?? (_slot = new SellHookCore.ScopeSlot());
        // Enter returns the previous scope and Leave in finally restores it, so nested passes
        // unwind correctly even if the original throws.
        var prev = slot.Enter(mine);
        long result;
        try { result = _oD!(mgr, offerRef, a3, a4); }
        finally { slot.Leave(prev); }
        if (mine is null) return result;
        try
        {
            // If no hook saw an outcome but the offer's status byte is 3 afterwards, the pass is
            // settled as a withdrawal.
            if (mine.Outcome == "" && B(mine.Offer + OffStatus) == 3)
            { mine.Outcome = "withdraw"; mine.Note = "status 3"; }
            SellHookCore.Settle(mine, result);
            if (mine.Reg.State == "used") Interlocked.Increment(ref _accepted);
            if (mine.Reg.State == "unconfirmed")
                Plugin.L.LogWarning($"SellHook: uid {mine.Reg.Uid} (registration {mine.Reg.Id}): the outcome seen and D2DC40's return value disagree: {mine.Reg.Result}");
            else Plugin.L.LogInfo($"SellHook: uid {mine.Reg.Uid} (registration {mine.Reg.Id}): {mine.Reg.Result}");
        }
        catch (Exception ex) { Break("settle", ex); }
        return result;
    }

    // The step before everything: whether this pass is the one a registration waited for.
    private static SellHookCore.Scope? Arm(long mgr, long offerRef, long a3, long a4, SellHookCore.Reg[] regs)
    {
        // Only passes whose last two arguments have a zero low byte can arm.
        if ((a3 & 0xFF) != 0 || (a4 & 0xFF) != 0) return null;
        var offer = Q(offerRef);
        // The offer must carry the FULL_TRANSFER_OFFER vtable and the negotiating status, or the
        // pass is left alone.
        if (offer < 0x10000 || Q(offer) != RvaOfferVt + GameData.Base || B(offer + OffStatus) != StatusNegotiating) return null;
        var person = Q(offer + OffPlayer);
        // Cheap exit before the remaining reads when no registration of this player is still
        // waiting.
        var live = regs.Any(r => r.Person == person && r.State == "registered");
        if (!live) return null;
        var buy = ClubOfTeam(Q(offer + OffBuyTeam));
        var sell = ClubOfTeam(Q(offer + OffSellTeam));
        var ask = D(offer + OffCounterIdx);
        var begin = Q(mgr + MgrCounters);
        var end = Q(mgr + MgrCounters + 8);
        // The counter index must fall inside the manager's list of eight-byte pointers: begin
        // 0x1000 and end 0x1040 give 8 entries, so valid indexes are 0 to 7.
        if (ask < 0 || begin < 0x10000 || ask >= (end - begin) / 8) return null;
        var counter = Q(begin + ask * 8);
        // The counter-offer must be the same type for the same player with the same offer number.
        if (counter < 0x10000 || Q(counter) != RvaOfferVt + GameData.Base || Q(counter + OffPlayer) != person ||
            D(counter + OffNumber) != D(offer + OffNumber)) return null;
        var bid = D(offer + OffFee);
        var askFee = D(counter + OffFee);
        // A registration returned together with a reason matched this player but may not arm; null
        // means no match at all.
        var r = SellHookCore.Find(regs, person, buy, sell, bid, askFee, GameData.Generation, DateTime.UtcNow, out var why);
        if (r is null) return null;
        // The game's own record must still be this player.
        if (why is null && !GameData.IsPlayerPerson(person, r.Uid)) why = "reload";
        // The game's internal fees are stored even for a voided registration, so State can show
        // what was seen.
        r.BidInternal = bid; r.AskInternal = askFee;
        if (why is not null)
        {
            if (SellHookCore.Void(r, why, $"not armed: {why} (bid {bid}, counter-offer {askFee}, expected {SellHookCore.ExpectedAsk(bid, r.Ask, r.Bid)}, ceiling {SellHookCore.Ceiling(bid)})"))
                Plugin.L.LogInfo($"SellHook: uid {r.Uid} (registration {r.Id}) void: {r.Result}");
            return null;
        }
        // BeginDecide may refuse, and then the pass runs unchanged.
        if (!SellHookCore.BeginDecide(r)) return null;
        Interlocked.Increment(ref _cArmed);
        return new() { Reg = r, Offer = offer, Counter = counter, Bid = bid, Ask = askFee };
    }

    // The stack slot holding the given return address, searched upward from this thread's
    // own stack pointer, so another thread's call never passes for ours.
    private static unsafe long RetSlot(long ret)
    {
        // The address of a local stands in for the current stack position.
        long probe = 0;
        var sp = (long)&probe;
        GetCurrentThreadStackLimits(out _, out var top);
        var stop = Math.Min(top.ToInt64(), sp + RetScanBytes);
        // Starts at the next multiple of 8, so 0x...3C becomes 0x...40, and returns the first slot
        // holding ret, or 0.
        for (var a = (sp + 7) & ~7L; a + 8 <= stop; a += 8)
            if (*(long*)a == ret) return a;
        return 0;
    }

    // a value in the frame above a found return slot, only within this thread's stack
    private static unsafe long FrameQ(long slot, int off)
    {
        GetCurrentThreadStackLimits(out var lo, out var hi);
        // slot + 8 is the first byte above the return address; anything outside this thread's
        // stack reads as 0.
        var a = slot + 8 + off;
        return a < lo.ToInt64() || a + 8 > hi.ToInt64() ? 0 : *(long*)a;
    }

    private static unsafe int FrameD(long slot, int off)
    {
        GetCurrentThreadStackLimits(out var lo, out var hi);
        var a = slot + 8 + off;
        // Returns int.MinValue outside the stack, the same miss value D uses.
        return a < lo.ToInt64() || a + 4 > hi.ToInt64() ? int.MinValue : *(int*)a;
    }

    private static unsafe long OwnFrame(SellHookCore.Scope s, long ret, out bool fromDecision,
        out bool frameOk)
    {
        // fromDecision means the return address into the decision function is on the stack;
        // frameOk also needs that frame to hold this scope's counter-offer.
        fromDecision = frameOk = false;
        long probe = 0;
        var sp = (long)&probe;
        GetCurrentThreadStackLimits(out var lo0, out var hi0);
        var lo = lo0.ToInt64();
        var hi = hi0.ToInt64();
        var stop = Math.Min(hi, sp + RetScanBytes);
        // The scan continues past a matching slot whose frame doesn't hold the counter-offer, and
        // returns 0 when no slot qualifies.
        for (var a = (sp + 7) & ~7L; a + 8 <= stop; a += 8)
            if (*(long*)a == ret)
            {
                fromDecision = true;
                var slot = a + 8;
                if (slot + FrameCounter >= lo && slot + FrameCounter + 8 <= hi &&
                    *(long*)(slot + FrameCounter) == s.Counter) { frameOk = true; return a; }
            }
        return 0;
    }

    // --- the ceiling's calls, only within a registration's own pass ---

    private static int OnMaxv(IntPtr club, IntPtr player, long a3, long a4, long a5, long a6)
    {
        // The counter is increased on both paths.
        var s = Current;
        if (s is null) { Interlocked.Increment(ref _cM); return _oM!(club, player, a3, a4, a5, a6); }
        Interlocked.Increment(ref _cM);
        // Only the outermost call on this scope may adjust; DepthMaxv counts re-entry and is
        // lowered in finally even if the original throws.
        var depth = s.DepthMaxv == 0;
        s.DepthMaxv++;
        int result;
        try { result = _oM!(club, player, a3, a4, a5, a6); }
        finally { s.DepthMaxv--; }
        // Each scope changes the ceiling once; later or nested calls return the game's value.
        if (_broken is not null || !depth || s.MaxvDone) return result;
        try
        {
            // The return address is the call site plus the five-byte call.
            OwnFrame(s, GameData.Base + RvaDecide + OffMaxvCall + 5, out var fromDecision, out var frameOk);
            if (!SellHookCore.Adjustable(s, depth, s.MaxvDone, fromDecision, frameOk)) return result;
            s.MaxvDone = true;
            s.Reg.MaxvOrig = result;
            // The value from MaxvFor replaces the game's ceiling; both values are kept for State.
            s.Reg.MaxvGiven = SellHookCore.MaxvFor(result, s.Ask, s.Bid);
            return s.Reg.MaxvGiven;
        }
        catch (Exception ex) { Break("maxv", ex); return result; }
    }

    private static int OnExtra(IntPtr player, IntPtr club, long a3, long a4, long a5, long a6)
    {
        var s = Current;
        if (s is null) { Interlocked.Increment(ref _cE); return _oE!(player, club, a3, a4, a5, a6); }
        Interlocked.Increment(ref _cE);
        var depth = s.DepthExtra == 0;
        s.DepthExtra++;
        int result;
        try { result = _oE!(player, club, a3, a4, a5, a6); }
        finally { s.DepthExtra--; }
        if (_broken is not null || !depth || s.ExtraDone) return result;
        try
        {
            // Besides checking the caller, reads the ceiling the decision frame holds at FrameMaxv
            // and feeds it to ExtraFor.
            var slot = OwnFrame(s, GameData.Base + RvaDecide + OffExtraCall + 5, out var fromDecision,
                out var frameOk);
            var given = frameOk ? FrameD(slot, FrameMaxv) : int.MinValue;
            // An unreadable frame value counts as a frame mismatch, so nothing is changed.
            if (!SellHookCore.Adjustable(s, depth, s.ExtraDone, fromDecision, frameOk && given != int.MinValue)) return result;
            s.ExtraDone = true;
            s.Reg.ExtraOrig = result;
            s.Reg.ExtraGiven = SellHookCore.ExtraFor(result, s.Ask, given);
            // Notes when the frame holds something other than what OnMaxv returned.
            if (given != s.Reg.MaxvGiven) s.Note = $"maxv held {given}";
            // The third argument, taken as an int, is compared with the offer's fee through
            // BidHasTerms and noted when it has terms.
            if (SellHookCore.BidHasTerms((int)a3, s.Bid)) s.Note = (s.Note.Length > 0 ? s.Note + "; " : "") + $"bid total {(int)a3} is not its fee {s.Bid}";
            return s.Reg.ExtraGiven;
        }
        catch (Exception ex) { Break("extra", ex); return result; }
    }

    private static long OnWithdraw(IntPtr mgr, IntPtr offerRef, long a3, long a4, long a5, long a6, long a7)
    {
        var s = Current;
        if (s is not null && _broken is null)
        {
            try
            {
                // Records only the first outcome and only for this scope's offer.
                if (s.Outcome == "" && Q(offerRef.ToInt64()) == s.Offer)
                {
                    s.Outcome = "withdraw";
                    // Tells whether the withdrawal came from the decision function's own withdraw
                    // call or from somewhere else.
                    var wret = RetSlot(GameData.Base + RvaDecide + OffWithdrawCall + 5);
                    s.OutcomeRet = wret != 0 ? RvaDecide + OffWithdrawCall + 5 : 0;
                    s.Note = wret != 0 ? "the price check" : "another check";
                }
            }
            catch (Exception ex) { Break("withdraw", ex); }
        }
        // The original always runs; the hook only observes.
        return _oW!(mgr, offerRef, a3, a4, a5, a6, a7);
    }

    // --- the raised bid and the acceptance ---

    private static long OnSubmit(IntPtr mgr, IntPtr offerRef, long a3, IntPtr a4, long a5)
    {
        // Outside an armed pass, or once broken, submit goes straight through.
        var s = Current;
        if (s is null || _broken is not null) return SubmitTap.Orig(mgr, offerRef, a3, a4, a5);
        string? how = null;
        try
        {
            // The caller is identified by which known return address is on this thread's stack,
            // the accept path first and then the raise call; anything else leaves how null and
            // records nothing.
            if (s.Outcome == "")
                how = RetSlot(GameData.Base + RvaAcceptRet) != 0 ? "accept"
                    : RetSlot(GameData.Base + RvaDecide + OffRaiseCall + 5) != 0 ? "raise" : null;
        }
        catch (Exception ex) { Break("submit", ex); }
        // The original runs whether or not the classification above failed.
        var res = SubmitTap.Orig(mgr, offerRef, a3, a4, a5);
        if (how is not null)
        {
            try
            {
                // The fee is read after the original returns and only for the registered player's
                // offer.
                var offer = Q(offerRef.ToInt64());
                if (offer > 0x10000 && Q(offer + OffPlayer) == s.Reg.Person)
                {
                    s.NewFee = D(offer + OffFee);
                    s.OutcomeRet = how == "accept" ? RvaAcceptRet : RvaDecide + OffRaiseCall + 5;
                    s.Outcome = how;
                    // An accept at a fee other than the counter-offer is kept but noted.
                    if (how == "accept" && s.NewFee != s.Ask) s.Note = $"new bid {s.NewFee} is not the counter-offer's {s.Ask}";
                }
            }
            catch (Exception ex) { Break("submit", ex); }
        }
        return res;
    }

    // --- registry management and accessors ---

    public static Dictionary<string, object?> Allow(uint uid, int buyer, int seller, long ask, long bid, int hours)
    {
        // Every answer carries the uid and registered; Deny adds a code and reason.
        var res = new Dictionary<string, object?> { ["uid"] = uid, ["registered"] = false };

        Dictionary<string, object?> Deny(string code, string why)
        {
            res["code"] = code;
            res["why"] = why;
            Plugin.L.LogInfo($"SellHook: uid {uid} not registered: {why}");
            return res;
        }

        // a player may be registered again before the previous registration was used:
        // the newer one replaces it
        if (uid != 0)
            foreach (var old in _regs.Where(r => r.Uid == uid && r.State == "registered"))
                SellHookCore.Cancel(old, "replaced");
        // The replacement above runs before any check, so even a denied re-registration cancels
        // the earlier one.
        if (!Enabled) return Deny("off", "the plugin's SellHook switch is off");
        var status = Install();
        res["status"] = status;
        if (_broken is not null || !status.StartsWith("installed"))
            return Deny("missing", "the game's sale decision code wasn't found or the hook is off (" + status + ")");
        // Seller may be zero or negative; it is stored as at least 0.
        if (uid == 0 || buyer <= 0 || ask <= 0 || bid <= 0) return Deny("bad", "uid, buyer, ask and bid are needed");
        if (!GameData.PlayerAddrs(uid, out _, out var person) || person == 0) return Deny("unread", "he isn't in the plugin's player index");
        // An ask above SellHookCore.Ceiling for this bid is refused here rather than failing in
        // the game.
        if (ask > SellHookCore.Ceiling(bid))
            return Deny("ceiling", $"the ask {ask} is above what the game itself accepts for a bid of {bid} ({SellHookCore.Ceiling(bid)})");
        hours = hours <= 0 ? DefaultHours : Math.Min(hours, MaxHours);
        var now = DateTime.UtcNow;
        var r = new SellHookCore.Reg {
            Id = Interlocked.Increment(ref _nextId), Uid = uid, Person = person, Buyer = buyer,
            Seller = Math.Max(0, seller), Ask = ask, Bid = bid, Gen = GameData.Generation,
            Created = now, Expires = now.AddHours(hours) };
        // Replaces the array whole: earlier registrations of this uid are dropped unless used or
        // deciding, so a pass in progress keeps its registration.
        _regs = _regs.Where(x => x.Uid != uid || x.State is "used" or "deciding").Append(r).ToArray();
        Plugin.L.LogInfo($"SellHook: registered uid {uid} (registration {r.Id}) buyer {buyer}, ask {ask}, bid {bid}, {hours} h");
        // The answer includes the id needed later for ack.
        res["registered"] = true; res["id"] = r.Id; res["ceiling"] = SellHookCore.Ceiling(bid);
        return res;
    }

    public static Dictionary<string, object?> Clear(uint uid, string why)
    {
        var n = 0;
        // uid 0 cancels every registration; only those Cancel reports as cancelled are counted.
        foreach (var r in _regs.Where(r => uid == 0 || r.Uid == uid))
            if (SellHookCore.Cancel(r, why)) n++;
        if (n > 0) Plugin.L.LogInfo($"SellHook: {n} registration(s) cancelled{(uid != 0 ? $" for uid {uid}" : "")} ({why})");
        return new() { ["uid"] = uid, ["cancelled"] = n };
    }

    public static Dictionary<string, object?> State()
    {
        var now = DateTime.UtcNow;
        // Expiry and reload are applied here, voiding waiting registrations whose generation
        // changed or whose time ran out.
        foreach (var r in _regs)
            if (r.State == "registered" && (r.Gen != GameData.Generation || now > r.Expires))
                SellHookCore.Void(r, r.Gen != GameData.Generation ? "reload" : "expired", "not armed: " + (r.Gen != GameData.Generation ? "reload" : "expired"));
        return new() {
            ["enabled"] = Enabled, ["status"] = _broken is not null ? "failed: " + _broken : Status,
            ["word"] = Word(), ["located"] = Enabled && Locate() is null,
            ["installed"] = _installed && _broken is null,
            ["calls"] = new long[] { Interlocked.Read(ref _cD), Interlocked.Read(ref _cArmed), _cM, _cE },
            ["accepted"] = Interlocked.Read(ref _accepted),
            ["registrations"] = _regs.Select(r => (object?)new Dictionary<string, object?> {
                // maxv and extra pair the game's value with the one given; age and time left are
                // in minutes to one decimal.
                ["id"] = r.Id, ["uid"] = r.Uid, ["buyer"] = r.Buyer, ["seller"] = r.Seller,
                ["ask"] = r.Ask, ["bid"] = r.Bid, ["state"] = r.State, ["why"] = r.Why,
                ["announced"] = r.Announced, ["result"] = r.Result, ["gen"] = r.Gen,
                ["bidInternal"] = r.BidInternal, ["askInternal"] = r.AskInternal,
                ["maxv"] = new int[] { r.MaxvOrig, r.MaxvGiven },
                ["extra"] = new int[] { r.ExtraOrig, r.ExtraGiven },
                ["age_min"] = Math.Round((now - r.Created).TotalMinutes, 1),
                ["left_min"] = Math.Round((r.Expires - now).TotalMinutes, 1) }).ToList(),
        };
    }

    public static string Route(string path, Dictionary<string, string> q)
    {
        // A missing key gives "", and a missing or unparsable number gives the default (0 for PL).
        string P(string k) => q.TryGetValue(k, out var v) ? v : "";
        int PI(string k, int d) => q.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : d;
        long PL(string k) => q.TryGetValue(k, out var v) && long.TryParse(v, out var n) ? n : 0;

        return path switch
        {
            "/sellhook/state" => Runner.RunOnMain(() => Json.Ok(State()), 60000),
            "/sellhook/allow" => Runner.RunOnMain(() =>
            {
                var uid = uint.TryParse(P("uid"), out var x) ? x : 0u;
                // on=0 cancels; with no valid uid it answers with zero cancelled and touches
                // nothing.
                return P("on") == "0"
                    ? Json.Ok(uid > 0 ? Clear(uid, P("why").Length > 0 ? P("why") : "cancelled by the service")
                        : new Dictionary<string, object?> { ["uid"] = 0u, ["cancelled"] = 0 })
                    : Json.Ok(Allow(uid, PI("buyer", 0), PI("seller", 0), PL("ask"), PL("bid"), PI("hours", DefaultHours)));
            }, 60000),
            "/sellhook/clear" => Runner.RunOnMain(() =>
            {
                var s = P("uid");
                var why = P("why").Length > 0 ? P("why") : "cleared by the service";
                // No uid clears every registration; an unparsable or zero uid clears none.
                if (s.Length == 0) return Json.Ok(Clear(0u, why));
                return Json.Ok(uint.TryParse(s, out var u) && u > 0 ? Clear(u, why) : new Dictionary<string, object?> { ["uid"] = 0u, ["cancelled"] = 0 });
            }, 60000),
            "/sellhook/ack" => Runner.RunOnMain(() =>
            {
                // the pass that used the hook says its line aloud: a registration announces once
                var id = PI("id", 0);
                var n = 0;
                // Each registration is acknowledged once; id 0 or an unknown id acknowledges
                // nothing.
                foreach (var x in _regs) if (id > 0 && x.Id == id && !x.Announced) { x.Announced = true; n++; }
                return Json.Ok(new Dictionary<string, object?> { ["id"] = id, ["acked"] = n });
            }, 60000),
            _ => Json.Err("unknown sellhook route"),
        };
    }

    // --- delegates ---

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long DecideFn(IntPtr mgr, IntPtr offerRef, long a3, long a4);
    /// <summary>
    /// Six-argument shape shared by the ceiling function and its extra call; arguments pass through
    /// unchanged.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int Int6Fn(IntPtr a1, IntPtr a2, long a3, long a4, long a5, long a6);
    /// <summary>
    /// Withdraw's seven arguments are forwarded to the original as received.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long WithdrawFn(IntPtr mgr, IntPtr offerRef, long a3, long a4, long a5, long a6, long a7);

    /// <summary>
    /// Swapped whole by Allow; readers take one snapshot, as OnDecide does, while fields of each
    /// Reg change in place.
    /// </summary>
    private static volatile SellHookCore.Reg[] _regs = Array.Empty<SellHookCore.Reg>();
    /// <summary>
    /// Last message from Locate, Install or Break.
    /// </summary>
    internal static string Status = "not installed";
}

/*
 * Wraps a native game predicate that returns an integer interest value for a caller object, a
 * player and a club, and raises that value for players the service has named when the asking club
 * is the human club. Locate and LocateChoice find the predicate, the scoring function that calls
 * it and a loop that re-checks the winner, using byte patterns and .pdata entries; Install then
 * detours the predicate. Allow, SetClub and Tick keep a uid list stamped with the save generation,
 * and Resolve turns it into a snapshot of addresses that Hook reads without locks. Hook settles
 * each result through InterestRule.Decide, using a stack scan or the optional ScoreProbe detour to
 * tell whether the call comes from choosing, and records calls into fixed rings that the
 * diagnostic routes read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Unity.IL2CPP.Hook;

namespace FmLlm
{
    /// <summary>
    /// The predicate behind "who is willing to talk". Players the service has named are
    /// raised for the human club; every other call returns the game's own value.
    /// </summary>
    internal static class InterestHook
    {
        /// <summary>
        /// Byte pattern, with ?? as wildcards, that the start of a candidate function must match
        /// before Fits accepts it. Fits also requires HasImmediates, given 5120 and Marks, to
        /// succeed for the same function.
        /// </summary>
        private const string Prologue =
            "41 57 41 56 41 55 41 54 56 57 55 53 48 83 EC 78 48 8B 05 ?? ?? ?? ??";

        // The vtable slot of GAME_ACTUAL_PLAYER tried first; the others are scanned only when it doesn't fit.
        private const int PreferSlot = 26;

        /// <summary>
        /// Offset of the located predicate from GameData.Base, not an absolute address; Install
        /// adds the base back before detouring.
        /// </summary>
        internal static long Rva;

        internal const int Boost = 1048575;

        /// <summary>
        /// Detour of the predicate; non-null means installed, which makes Install return early and
        /// keeps Locate from overwriting Status.
        /// </summary>
        private static INativeDetour _det;
        private static InterestFn _orig;
        private static InterestFn _hook;

        /// <summary>
        /// When set, Hook writes every call into the trace ring, not only changed or watched ones.
        /// </summary>
        internal static volatile bool TraceAll;

        /// <summary>
        /// Absolute address of the human club object for the current generation; zero means
        /// unknown, and IsHumanClub then falls back to HumanClubIndex.
        /// </summary>
        internal static long HumanClub;

        /// <summary>
        /// Compared with the 32-bit value at offset 8 of a club object; only values above zero ever
        /// match.
        /// </summary>
        internal static int HumanClubIndex;

        /// <summary>
        /// Copy of _names.Count kept outside the lock so Tick can return early without taking it.
        /// </summary>
        private static volatile int _nameCount;

        // Set when a named player could not be matched; the tick resolves again while it is.
        private static volatile bool _needResolve;

        /// <summary>
        /// Size of the trace ring: record s lives in slot s % 4096, so record 4097 overwrites
        /// record 1.
        /// </summary>
        private const int Ring = 4096;
        /// <summary>
        /// Counters bumped with Interlocked on whatever thread runs the hook and read by State:
        /// _seq numbers trace records, _calls counts hook calls, _forced counts changed results,
        /// _hitsN and _pathN count named players on the human club and those seen on the choosing
        /// path, _staleN and _liveFailN count matches skipped for an old snapshot or a failed live
        /// check.
        /// </summary>
        private static long _seq;
        private static long _calls;
        private static long _forced;
        private static long _hitsN;
        private static long _pathN;
        private static long _staleN;
        private static long _liveFailN;

        /// <summary>
        /// Size of the hit ring, filled by AddHit with the same sequence-modulo slots.
        /// </summary>
        private const int HitRing = 2048;
        private static long _hitSeq;

        /// <summary>
        /// Copy of RivalsProbe.Debug refreshed by Install and Resolve; when set, each hit also
        /// stores a short return-address scan.
        /// </summary>
        private static volatile bool _dbg;
        /// <summary>
        /// Cached result of Locate: null before a completed search, "ok" on success, otherwise the
        /// disabled message, which later calls return without searching again.
        /// </summary>
        private static string _located;

        /// <summary>
        /// Call sites leading into the scoring function. Each must match exactly once in the image;
        /// the second and third are kept only when their call lands on the same target as the
        /// first.
        /// </summary>
        private const string ChoiceSite = "E8 ?? ?? ?? ?? 4D 8B 26 41 8B 44 24 2C 41 8B 4C 24 30 85 C0 0F 99 C2";
        private const string ChoiceSite2 = "E8 ?? ?? ?? ?? 49 C7 46 10 00 00 00 00 41 8B 46 2C 41 8B 4E 30";
        private const string ChoiceSite3 = "E8 ?? ?? ?? ?? 4C 8B 45 70 4C 8D 4D E0 48 89 F1";
        /// <summary>
        /// Pattern that must appear within the first 96 bytes of the scoring function.
        /// </summary>
        private const string ScoreInit = "C7 42 2C 82 69 67 FF 4C 8B 6A 10";
        /// <summary>
        /// Indirect interest calls inside the scoring function; the first is required, the second
        /// optional, and the return address after each is recorded.
        /// </summary>
        private const string InterestCall1 = "41 FF 92 D0 00 00 00 89 C7";
        private const string InterestCall2 = "FF 90 D0 00 00 00 39 C3";

        // How many stack words above the current frame are searched for the choosing path.
        private const int ChoiceWindowWords = 1024;

        /// <summary>
        /// .pdata bounds of the scoring function and its absolute entry, which IsInner uses to
        /// classify return addresses found on the stack.
        /// </summary>
        private static long _cLo, _cHi, _cFnAbs;

        /// <summary>
        /// The interest call inside the loop function; its return address marks the re-check of the
        /// winner.
        /// </summary>
        private const string RecheckCall =
            "41 FF 92 D0 00 00 00 89 85 A8 01 00 00 8B 85 A8 01 00 00 2B 85 78 01 00 00";
        /// <summary>
        /// Pattern at the loop function's caller; the five bytes at offset 10 of the match must be
        /// a direct call into that loop function.
        /// </summary>
        private const string LoopCaller =
            "0F B7 95 ?? ?? 00 00 4C 89 E9 E8 ?? ?? ?? ?? 0F B6 05 ?? ?? ?? ?? 04 FD 3C FD";
        /// <summary>
        /// Return address after the re-check call, its pair distance in 8-byte words, and whether
        /// LocateRecheck found both.
        /// </summary>
        private static long _rRet;
        private static int _rPairWords;
        private static volatile bool _rOk;

        /// <summary>
        /// Pair distance of the scoring function in 8-byte words, and whether LocateChoice
        /// finished; OnChoicePath returns false until _cOk is set.
        /// </summary>
        private static int _cPairWords;
        private static volatile bool _cOk;

        /// <summary>
        /// Offset of the scoring function from GameData.Base, the target of the probe detour.
        /// </summary>
        internal static long ChoiceFn;

        /// <summary>
        /// Set once an override is added; while clear, Hook skips reading _ovr and the club index.
        /// </summary>
        private static volatile bool _ovrArmed;

        /// <summary>
        /// Optional detour on the scoring function. Once created it is never removed, and
        /// ChoosingNow then trusts _tsDepth instead of the stack.
        /// </summary>
        private static INativeDetour _probeDet;
        private static ScoreFn _probeOrig;
        private static ScoreFn _probeHook;
        private static volatile bool _probeOn;

        /// <summary>
        /// Per-thread state of the scoring call in progress under the probe: nesting depth, up to
        /// two hit sequence numbers, the count of noted interest calls with the original, used and
        /// on-path values of the first and the latest, and the player and club index of the latest.
        /// </summary>
        [ThreadStatic] private static int _tsDepth;
        [ThreadStatic] private static long _tsHit1;
        [ThreadStatic] private static long _tsHit2;
        [ThreadStatic] private static int _tsN;
        [ThreadStatic] private static int _tsO1;
        [ThreadStatic] private static int _tsU1;
        [ThreadStatic] private static int _tsO2;
        [ThreadStatic] private static int _tsU2;
        [ThreadStatic] private static int _tsClub;
        [ThreadStatic] private static bool _tsD1;
        [ThreadStatic] private static bool _tsD2;
        [ThreadStatic] private static long _tsPlayer;

        /// <summary>
        /// Size of the candidate ring filled by ScoreProbe.
        /// </summary>
        private const int CandRing = 4096;
        private static long _candSeq;

        /// <summary>
        /// Whether GameData.IndexCurrent was true at the last Resolve; Tick retries early when it
        /// turns true while uids are still unresolved.
        /// </summary>
        private static bool _indexWasCurrent;
        /// <summary>
        /// Tick timing: when the generation last changed, the earliest retry, and the next periodic
        /// re-resolve.
        /// </summary>
        private static DateTime _genSeenAt;
        private static DateTime _nextTry;
        private static DateTime _nextVerify;

        /// <summary>
        /// Win32 call giving the current thread's stack bounds, so the stack scan never reads past
        /// the stack.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadStackLimits")]
        private static extern void GetCurrentThreadStackLimits(out nint low, out nint high);

        /// <summary>
        /// Win32 lookup of the x64 .pdata entry covering an address; no history table is passed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "RtlLookupFunctionEntry")]
        private static extern nint RtlLookupFunctionEntry(ulong controlPc, out ulong imageBase, nint historyTable);

        /// <summary>
        /// Finds the predicate among the GAME_ACTUAL_PLAYER vtable slots and caches the answer in
        /// _located; returns null on success and the reason otherwise.
        /// </summary>
        public static string Locate()
        {
            if (_located != null) return _located == "ok" ? null : _located;
            // This early return leaves _located null, so a later call tries again once the layout
            // is verified.
            if (GameData.Init() != "ok") return "disabled: game data layout not verified";
            long gp = GameData.Base;
            bool Fits(long fn) =>
                fn != 0 && NativeScan.Matches(gp, fn, Prologue) && NativeScan.HasImmediates(gp, fn, 5120, Marks);

            long vt = GameData.VtGamePlayer;
            // A missing vtable is cached like any other failure, so it is not looked for again.
            if (vt == 0)
            {
                _located = "disabled: GAME_ACTUAL_PLAYER vtable not found";
            }
            else
            {
                // Slot 26 is taken as soon as it passes Fits, without looking at the other slots.
                long fn = Fits(NativeScan.Slot(gp, vt, PreferSlot)) ? NativeScan.Slot(gp, vt, PreferSlot) : 0L;
                if (fn == 0)
                {
                    var found = new List<long>();
                    // Otherwise up to 160 slots are read, stopping at the first empty one.
                    // Duplicates are folded, and only a single distinct fitting function is
                    // accepted, because with several the code has no way to pick one.
                    for (int slot = 0; slot < 160; slot++)
                    {
                        long candidate = NativeScan.Slot(gp, vt, slot);
                        if (candidate == 0) break;
                        if (Fits(candidate) && !found.Contains(candidate)) found.Add(candidate);
                    }
                    if (found.Count == 1) fn = found[0];
                    else _located = $"disabled: interest code not found (game updated?): {found.Count} candidates";
                }
                if (fn != 0)
                {
                    Rva = fn;
                    _located = "ok";
                }
            }
            // The failure becomes Status only while no detour exists, so an installed hook keeps
            // reporting itself as installed.
            if (_located != "ok" && _det == null) Status = _located;
            return _located == "ok" ? null : _located;
        }

        /// <summary>
        /// A second call returns the current Status. Otherwise it locates the predicate, then the
        /// choosing path, then applies the detour; an exception leaves _det null, so a later call
        /// tries again.
        /// </summary>
        public static string Install()
        {
            if (_det != null) return Status;
            try
            {
                _dbg = RivalsProbe.Debug;
                var outcome = Locate();
                if (outcome != null) return Status = outcome;
                var gp = GameData.Base;
                LocateChoice();   // named before the hook, so the log reads in order.
                var nat = new nint(gp + Rva);
                // The delegate is kept in a static field so it is not collected while native code
                // still calls it.
                _hook = Hook;
                // _orig receives a callable for the original code, which Hook runs first on every
                // call.
                _det = INativeDetour.CreateAndApply(nat, _hook, out _orig);
                Plugin.L.LogInfo($"InterestHook installed at game_plugin+0x{Rva:X}; choosing path: {_choiceStatus}");
                return Status = $"installed (0x{Rva:X})";
            }
            catch (Exception e) { return Status = "install failed: " + e.Message; }
        }

        /// <summary>
        /// Finds the scoring function and the return addresses that identify a call from it,
        /// filling the bounds, entry, pair distance and address sets before setting _cOk. It runs
        /// once: any failure writes _choiceStatus, and the early return then skips later tries.
        /// </summary>
        private static void LocateChoice()
        {
            string Fail(string why) =>
                _choiceStatus = "disabled: " + why + " — talk counts as 'willing to talk' everywhere (as before 0.30)";
            if (_cOk || _choiceStatus != "not located") return;
            try
            {
                var gp = GameData.Base;
                // Decodes a five-byte relative call at an image offset as site + 5 + rel32; a call
                // at 0x1000 with rel32 0x200 targets 0x1205. An unreadable call gives 0.
                long Target(long site)
                {
                    var c = GameData.Read(gp + site, 5);
                    if (c.Length != 5) return 0;
                    return site + 5 + BitConverter.ToInt32(c, 1);
                }
                string Rel(long x) => "0x" + (x - gp).ToString("X");

                // Aob is asked for at most two matches, so a count of one means the pattern is
                // unique.
                var sites = NativeScan.Aob(gp, ChoiceSite, 2);
                if (sites.Count != 1) { Fail($"candidate loop not found ({sites.Count} matches)"); return; }
                var entry = Target(sites[0]);
                // A shorter read means the function's bytes could not all be read, and the search
                // stops.
                var body = GameData.Read(gp + entry, 1792);
                if (body.Length < 1792) { Fail("scoring function not readable"); return; }
                if (!InterestRule.ParsePrologue(body, out var pushes, out var frame, out _))
                {
                    Fail("scoring function's prologue changed");
                    return;
                }
                if (InterestRule.IndexOf(body, ScoreInit, 0, 96) < 0)
                {
                    Fail("scoring function doesn't start by marking the candidate invalid");
                    return;
                }
                var call1 = InterestRule.IndexOf(body, InterestCall1, 0, int.MaxValue);
                var call2 = InterestRule.IndexOf(body, InterestCall2, 0, int.MaxValue);
                if (call1 < 0) { Fail("interest call not found in the scoring function"); return; }
                // The .pdata entry must begin exactly at the call target, confirming a function
                // start; its end bounds the range IsInner accepts.
                if (!PdataEntry(gp + entry, out var lo, out var hi) || lo != gp + entry)
                {
                    Fail("no .pdata entry starting at the scoring function");
                    return;
                }
                // Return addresses just past each interest call, one pattern length after its
                // match (7 and 6 bytes), plus the return address after the five-byte call at the
                // first site.
                var inner = new List<long> { gp + entry + call1 + 7 };
                if (call2 >= 0) inner.Add(gp + entry + call2 + 6);
                var outer = new List<long> { gp + sites[0] + 5 };

                // Further callers of the scoring function count only when they call exactly it.
                foreach (var p in new[] { ChoiceSite2, ChoiceSite3 })
                {
                    var hits = NativeScan.Aob(gp, p, 2);
                    if (hits.Count == 1 && Target(hits[0]) == entry) outer.Add(gp + hits[0] + 5);
                }
                _cInner = inner.ToArray();
                _cOuter = outer.ToArray();
                // PairDistance, computed from push count and frame size, is in bytes; dividing by
                // 8 gives stack words, which OnStack passes to FindPath.
                _cPairWords = InterestRule.PairDistance(pushes, frame) / 8;
                _cLo = lo; _cHi = hi; _cFnAbs = gp + entry; ChoiceFn = entry;
                // _cOk is set only after every field above is written.
                _cOk = true;
                _choiceStatus = $"ok: scoring 0x{entry:X}..0x{hi - gp:X} (.pdata; every call made inside counts) ({pushes} pushes, frame 0x{frame:X}, pair 0x{_cPairWords * 8:X}); direct interest calls return to " +
                                string.Join(", ", _cInner.Select(Rel)) +
                                "; callers return to " +
                                string.Join(", ", _cOuter.Select(Rel));
                // The re-check is looked for only once the scoring path is known, starting from
                // the same loop site.
                LocateRecheck(gp, sites[0]);
            }
            catch (Exception e) { Fail(e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Finds the loop function around the candidate loop site, its re-check interest call and
        /// the call that enters it, so that a call made by the re-check can also count as choosing.
        /// Any failure only leaves _rOk false and writes _recheckStatus.
        /// </summary>
        private static void LocateRecheck(long gp, long loopSite)
        {
            string Fail(string why) =>
                _recheckStatus = "disabled: " + why + " — the winner re-check counts as off the path (as in 0.29.3)";
            try
            {
                if (!PdataEntry(gp + loopSite, out var loopBegin, out var loopEnd))
                {
                    Fail("no .pdata entry for the loop function");
                    return;
                }
                // Only the first 32 bytes are read, enough for the prologue parse that yields the
                // loop's push count and frame size.
                if (!InterestRule.ParsePrologue(GameData.Read(loopBegin, 32), out var pushes, out var frame, out _))
                {
                    Fail("the loop function's prologue changed");
                    return;
                }
                var calls = NativeScan.Aob(gp, RecheckCall, 2);
                // The call must be unique and lie strictly inside the loop function's .pdata
                // range.
                if (calls.Count != 1 || gp + calls[0] <= loopBegin || gp + calls[0] >= loopEnd)
                {
                    Fail($"re-check call not found in the loop function ({calls.Count})");
                    return;
                }
                var callers = NativeScan.Aob(gp, LoopCaller, 2);
                if (callers.Count != 1)
                {
                    Fail($"the loop function's caller not found ({callers.Count})");
                    return;
                }
                // Five bytes at offset 10 of the caller match must be an E8 call whose target,
                // match + 15 + rel32, equals the loop function's start.
                var call = GameData.Read(gp + callers[0] + 10, 5);
                if (call.Length != 5 || call[0] != 0xE8 || gp + callers[0] + 15 + BitConverter.ToInt32(call, 1) != loopBegin)
                {
                    Fail("that call doesn't go to the loop function");
                    return;
                }
                // The return after the seven-byte re-check call marks the inner frame, and the
                // return after the caller's call the outer one.
                _rRet = gp + calls[0] + 7;
                _rOuter = new[] { gp + callers[0] + 15 };
                _rPairWords = InterestRule.PairDistance(pushes, frame) / 8;
                _rOk = true;
                _recheckStatus = $"ok: re-check returns to 0x{_rRet - gp:X} under 0x{_rOuter[0] - gp:X} (loop 0x{loopBegin - gp:X}, pair 0x{_rPairWords * 8:X}); the winner's own interest and the hand-over stay off the path";
            }
            catch (Exception e) { Fail(e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Turns the RUNTIME_FUNCTION covering pc into absolute begin and end addresses by adding
        /// the image base; returns false with both zero when no entry covers pc.
        /// </summary>
        private static unsafe bool PdataEntry(long pc, out long begin, out long end)
        {
            begin = 0;
            end = 0;
            nint entry = RtlLookupFunctionEntry((ulong)pc, out var imageBase, IntPtr.Zero);
            if (entry == IntPtr.Zero) return false;
            var fn = *(RuntimeFunction*)entry;
            begin = (long)imageBase + fn.Begin;
            end = (long)imageBase + fn.End;
            return true;
        }

        // The begin of the primary function a chained .pdata entry belongs to.
        private static unsafe long RootBegin(long pc)
        {
            // Without an entry for pc the result is 0, which never equals a real function start.
            nint entry = RtlLookupFunctionEntry((ulong)pc, out var imageBase, IntPtr.Zero);
            if (entry == IntPtr.Zero) return 0;
            var fn = *(RuntimeFunction*)entry;
            // At most 8 links of a chain are followed; a deeper chain gives 0.
            for (int depth = 0; depth < 8; depth++)
            {
                // An odd unwind field is an indirect reference: clearing bit 0 gives the RVA of
                // another RUNTIME_FUNCTION to follow.
                if ((fn.Unwind & 1u) != 0)
                {
                    fn = *(RuntimeFunction*)(imageBase + (fn.Unwind & ~1u));
                }
                else
                {
                    // Otherwise the field points to UNWIND_INFO; the flags sit in the top five
                    // bits of byte 0, and without the chain-info flag (4) this entry is the
                    // primary one.
                    byte* info = (byte*)(imageBase + fn.Unwind);
                    if (((info[0] >> 3) & 4) == 0) return (long)imageBase + fn.Begin;
                    // With chain info, the parent RUNTIME_FUNCTION follows the unwind code array:
                    // 4 header bytes plus CountOfCodes rounded up to even, times 2. For 3 codes
                    // that is 4 + 4 × 2 = 12 bytes.
                    fn = *(RuntimeFunction*)(info + 4 + ((info[2] + 1) & ~1) * 2);
                }
            }
            return 0;
        }

        /// <summary>
        /// A return address counts as inner when it lies in the scoring function's .pdata range or,
        /// above 0x10000, when its chained .pdata leads back to the scoring function's start, which
        /// covers code split out of that function.
        /// </summary>
        private static bool IsInner(long v) =>
            InterestRule.InRange(v, _cLo, _cHi) || (v > 0x10000 && RootBegin(v) == _cFnAbs);

        /// <summary>
        /// Decides whether the current interest call comes from choosing. Once the probe detour
        /// exists, the per-thread depth from ScoreProbe answers alone and no slot or caller is
        /// reported; otherwise the scoring path is tried first and the re-check path second.
        /// </summary>
        private static bool ChoosingNow(out int innerAt, out long outer)
        {
            if (_probeDet != null)
            {
                innerAt = -1;
                outer = 0;
                return _tsDepth > 0;
            }
            if (OnChoicePath(out innerAt, out outer)) return true;
            return _rOk && OnStack(RecheckPred, _rOuter, _rPairWords, out innerAt, out outer);
        }

        private static bool OnChoicePath(out int innerAt, out long outer)
        {
            innerAt = -1;
            outer = 0;
            return _cOk && OnStack(InnerPred, _cOuter, _cPairWords, out innerAt, out outer);
        }

        /// <summary>
        /// Scans raw stack words upward from this frame and lets InterestRule.FindPath look for an
        /// inner return address paired with an outer one; innerAt is the word index of the inner
        /// match, or -1 when none is found.
        /// </summary>
        private static unsafe bool OnStack(Func<long, bool> isInner, long[] outerSet, int pairWords, out int innerAt, out long outer)
        {
            innerAt = -1;
            outer = 0;
            long anchor = 0;
            // The address of a local, rounded up to a multiple of 8, is the scan start; a local at
            // ...1234 gives ...1238.
            long top = ((long)&anchor + 7) & ~7L;
            GetCurrentThreadStackLimits(out var low, out var high);
            if (top < low.ToInt64() || top >= high.ToInt64()) return false;
            long available = (high.ToInt64() - top) / 8;
            // The window is 1024 words plus the pair distance plus one, cut to the words left
            // below the stack's upper bound.
            int words = (int)Math.Min(ChoiceWindowWords + pairWords + 1, available);
            // With no more words than the pair distance no pair can fit, so the scan is skipped.
            if (words <= pairWords) return false;
            innerAt = InterestRule.FindPath(new ReadOnlySpan<long>((void*)top, words), isInner, outerSet, pairWords, ChoiceWindowWords, out outer);
            return innerAt >= 0;
        }

        /// <summary>
        /// Debug-only: sets the base value Hook passes to Decide for one player object asked about
        /// by one club index, or clears all overrides. A second override for the same player and
        /// club replaces the first. The array is rebuilt and swapped, so Hook, reading without a
        /// lock, sees the old set or the new one, never a mix.
        /// </summary>
        internal static object Override(uint uid, int club, int value, bool clear)
        {
            if (!RivalsProbe.Debug) return "rivals debug off";
            if (clear) { _ovr = Array.Empty<Ovr>(); _ovrArmed = false; return "cleared"; }
            var p = GameData.Player(uid, -1);
            // The player's address comes back as a hex string; a missing player or address gives 0
            // and the call stops.
            var addr = p != null && p.TryGetValue("addr", out var a) ? Convert.ToInt64((string)a, 16) : 0L;
            if (addr == 0) return "no such player";
            var kept = _ovr.Where(o => o.Player != addr || o.Club != club).ToList();
            kept.Add(new Ovr { Player = addr, Club = club, Value = value });
            _ovr = kept.ToArray();
            _ovrArmed = true;
            return new { hook = Install(), player = addr.ToString("X"), overrides = _ovr.Length };
        }

        /// <summary>
        /// Returns the last n override lines, or all of them when fewer exist.
        /// </summary>
        internal static List<string> OverrideLog(int n)
        {
            lock (OvrLog) return OvrLog.Skip(Math.Max(0, OvrLog.Count - n)).ToList();
        }

        private static bool Has(long[] set, long a, long b)
        {
            foreach (var v in set)
                if (v == a || v == b) return true;
            return false;
        }

        /// <summary>
        /// Returns the first entry whose object or person address equals player or self; within one
        /// entry player is tested first. which names the matched address for Alive.
        /// </summary>
        private static int Find(Entry[] entries, long self, long player, out long which)
        {
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].Obj == player || entries[i].Person == player) { which = player; return i; }
                if (entries[i].Obj == self || entries[i].Person == self) { which = self; return i; }
            }
            which = 0;
            return -1;
        }

        // The object still carries the vtable and uid it had when it was resolved.
        private static bool Alive(in Entry e, long which)
        {
            // The first eight bytes of the matched object must still equal the vtable recorded by
            // Resolve, otherwise that memory now holds something else.
            if (Marshal.ReadInt64(new IntPtr(which)) != (which == e.Obj ? e.ObjVt : e.PersonVt)) return false;
            // The 32-bit value at offset 12 of the person object must equal the uid; when the
            // object matched, the recorded person address is read instead.
            return Marshal.ReadInt32(new IntPtr((which == e.Obj ? e.Person : which) + 12)) == (int)e.Uid;
        }

        /// <summary>
        /// Replacement for the predicate. It always calls the original first, so the game's own
        /// work runs unchanged, and then may return another value. Any exception in the bookkeeping
        /// is swallowed and the value chosen so far is returned, which is the original when the
        /// failure comes before Decide.
        /// </summary>
        private static int Hook(nint self, nint a2, nint club,
            long a4, long a5, long a6, long a7, long a8, long a9, long a10, long a11, long a12)
        {
            int orig = _orig(self, a2, club, a4, a5, a6, a7, a8, a9, a10, a11, a12);
            int used = orig;
            try
            {
                Interlocked.Increment(ref _calls);
                long selfAddr = self;
                long player = a2;
                long clubAddr = club;
                int baseValue = orig;
                int clubIdx = int.MinValue;
                bool overridden = false;
                if (_ovrArmed)
                {
                    var overrides = _ovr;
                    // The club index is the 32-bit value at offset 8 of the club object; pointers
                    // at or below 0x10000 give -1.
                    clubIdx = clubAddr > 0x10000 ? Marshal.ReadInt32(new IntPtr(clubAddr + 8)) : -1;
                    foreach (var o in overrides)
                    {
                        // The first matching override wins; Override keeps at most one per player
                        // and club.
                        if (o.Club == clubIdx && o.Player == player)
                        {
                            baseValue = o.Value;
                            overridden = true;
                            break;
                        }
                    }
                }

                // The snapshot is read once so the entries and the generation checked below come
                // from the same Resolve.
                var snap = _snap;
                var level = InterestRule.Level.None;
                bool listed = false, human = false, onPath = false;
                int innerAt = -1;
                long outer = 0, which = 0;
                uint uid = 0;
                int at = snap.E.Length != 0 ? Find(snap.E, selfAddr, player, out which) : -1;
                if (at >= 0)
                {
                    // A snapshot from another save generation, or an object that fails the live
                    // check, raises nothing and asks Tick to resolve again.
                    if (snap.Gen != GameData.Generation)
                    {
                        Interlocked.Increment(ref _staleN);
                        _needResolve = true;
                    }
                    else if (!Alive(in snap.E[at], which))
                    {
                        Interlocked.Increment(ref _liveFailN);
                        _needResolve = true;
                    }
                    else if (IsHumanClub(clubAddr))
                    {
                        level = snap.E[at].Level;
                        uid = snap.E[at].Uid;
                        listed = human = true;
                        onPath = ChoosingNow(out innerAt, out outer);
                    }
                }

                // Decide gets the override value, not orig, as its base; any difference from orig
                // counts as forced.
                used = InterestRule.Decide(level, human, onPath, baseValue, Floor);
                if (used != orig) Interlocked.Increment(ref _forced);
                if (used != orig && listed) Metrics.Hook("interest", (long)uid);

                if (listed || overridden)
                {
                    if (listed)
                    {
                        Interlocked.Increment(ref _hitsN);
                        if (onPath) Interlocked.Increment(ref _pathN);
                    }
                    // The club index is read here only when the override branch did not already
                    // read it.
                    if (clubIdx == int.MinValue)
                        clubIdx = clubAddr > 0x10000 ? Marshal.ReadInt32(new IntPtr(clubAddr + 8)) : -1;
                    // An override on a club other than the human one still gets a path check, so
                    // its hit record shows it.
                    if (overridden && !listed) onPath = ChoosingNow(out innerAt, out outer);
                    AddHit(new Hit
                    {
                        Player = player, Uid = uid, ClubIdx = clubIdx, Level = level, Human = human,
                        Orig = orig, Base = baseValue, Used = used, Ovr = overridden, OnPath = onPath,
                        Inner = innerAt, Outer = outer,
                        Truth = _probeOn ? (_tsDepth > 0 ? 1 : 0) : -1,
                        Stack = _dbg ? string.Join<string>(' ', RivalsProbe.RetScanPublic(12)) : null,
                    });
                    if (overridden)
                    {
                        string line = $"t={Clock.Elapsed.TotalSeconds:F3} player={player:X} club={clubIdx} orig={orig} override={baseValue} used={used} path={onPath} a4={a4 & 0xFF} a5={a5 & 0xFFFF}";
                        lock (OvrLog)
                        {
                            OvrLog.Add(line);
                            // Above 1500 lines the oldest 500 are dropped, leaving 1000.
                            if (OvrLog.Count > 1500) OvrLog.RemoveRange(0, 500);
                        }
                    }
                }

                // During a probed scoring call, listed or watched calls are noted for ScoreProbe.
                if (_probeOn && _tsDepth > 0) NoteForProbe(selfAddr, player, clubAddr, orig, used, listed || overridden);

                if (TraceAll || used != orig || Has(_watch, selfAddr, player))
                {
                    long seq = Interlocked.Increment(ref _seq);
                    // Slot seq % 4096; readers compare Seq to skip slots that were overwritten or
                    // never written.
                    Recs[(int)(seq % Ring)] = new Rec
                    {
                        Seq = seq, Self = selfAddr, A2 = player, Club = clubAddr,
                        A4 = a4 & 0xFF, A5 = a5 & 0xFF, A9 = a9 & 0xFFFF,
                        Ret = orig, Used = used,
                        ClubIdx = clubAddr > 0x10000 ? Marshal.ReadInt32(new IntPtr(clubAddr + 8)) : 0,
                        Thread = Environment.CurrentManagedThreadId,
                        T = Math.Round(Clock.Elapsed.TotalSeconds, 3),
                    };
                }
            }
            catch { }
            return used;
        }

        /// <summary>
        /// Numbers a hit, stamps time and thread, and stores it in the hit ring. Inside a probed
        /// scoring call the first two hit numbers are kept per thread so ScoreProbe can attach the
        /// score afterwards; a third or later hit overwrites the second.
        /// </summary>
        private static void AddHit(Hit h)
        {
            long seq = Interlocked.Increment(ref _hitSeq);
            h.Seq = seq;
            h.T = Math.Round(Clock.Elapsed.TotalSeconds, 3);
            h.Thread = Environment.CurrentManagedThreadId;
            Hits[(int)(seq % HitRing)] = h;
            if (_probeOn && _tsDepth > 0)
            {
                if (_tsHit1 == 0) { _tsHit1 = seq; return; }
                _tsHit2 = seq;
            }
        }

        /// <summary>
        /// A club counts only when the human club was named in the current generation. A known
        /// address decides alone; otherwise the index at offset 8 is compared, and an index of zero
        /// or below matches nothing.
        /// </summary>
        private static bool IsHumanClub(long club)
        {
            if (club == 0 || _clubGen != GameData.Generation) return false;
            if (HumanClub != 0) return club == HumanClub;
            return HumanClubIndex > 0 && Marshal.ReadInt32(new IntPtr(club + 8)) == HumanClubIndex;
        }

        /// <summary>
        /// Counts interest calls inside the current scoring call: the first fills the first slot,
        /// each later one overwrites the second. The on-path flag comes from the stack scan alone,
        /// so it can be set against the probe's answer.
        /// </summary>
        private static void NoteForProbe(long self, long player, long club, int ret, int used, bool listed)
        {
            if (!listed && !Has(_watch, self, player)) return;
            bool onPath = OnChoicePath(out _, out _);
            _tsN++;
            _tsPlayer = player;
            _tsClub = club > 0x10000 ? Marshal.ReadInt32(new IntPtr(club + 8)) : -1;
            if (_tsN == 1)
            {
                _tsO1 = ret;
                _tsU1 = used;
                _tsD1 = onPath;
                return;
            }
            _tsO2 = ret;
            _tsU2 = used;
            _tsD2 = onPath;
        }

        /// <summary>
        /// Detour on the scoring function. It saves and clears the per-thread state so a nested
        /// scoring call starts fresh and the outer one gets its state back, raises the depth around
        /// the original call so ChoosingNow and NoteForProbe see choosing, and afterwards logs the
        /// candidate when any interest call was noted.
        /// </summary>
        private static long ScoreProbe(long a1, long a2, long a3, long a4, long a5, long a6,
            long a7, long a8, long a9, long a10, long a11, long a12)
        {
            int savedN = _tsN;
            long savedHit1 = _tsHit1, savedHit2 = _tsHit2;
            _tsN = 0;
            _tsHit1 = _tsHit2 = 0;
            _tsDepth++;
            long result;
            try { result = _probeOrig(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12); }
            finally { _tsDepth--; }
            try
            {
                if (_tsN > 0 && a2 > 0x10000)
                {
                    // The 32-bit values at offsets 0x2C and 0x30 of the second argument are read
                    // as score and flags.
                    int score = Marshal.ReadInt32(new IntPtr(a2 + 0x2C));
                    int flags = Marshal.ReadInt32(new IntPtr(a2 + 0x30));
                    long seq = Interlocked.Increment(ref _candSeq);
                    Cands[(int)(seq % CandRing)] = new Cand
                    {
                        Seq = seq, T = Math.Round(Clock.Elapsed.TotalSeconds, 3),
                        Thread = Environment.CurrentManagedThreadId,
                        Player = _tsPlayer, Item = a2, ClubIdx = _tsClub, Count = (int)(a4 & 0xFFFF),
                        N = _tsN, O1 = _tsO1, U1 = _tsU1, O2 = _tsO2, U2 = _tsU2, D1 = _tsD1, D2 = _tsD2,
                        Score = score, Flags = flags,
                    };
                    foreach (long hit in new[] { _tsHit1, _tsHit2 })
                    {
                        if (hit == 0) continue;
                        int slot = (int)(hit % HitRing);
                        // A hit that has already left the ring has another Seq in its slot and is
                        // not touched.
                        if (Hits[slot].Seq != hit) continue;
                        Hits[slot].Score = score;
                        Hits[slot].Flags = flags;
                        Hits[slot].Item = a2;
                        Hits[slot].Scored = true;
                    }
                }
            }
            catch { }
            _tsN = savedN;
            _tsHit1 = savedHit1;
            _tsHit2 = savedHit2;
            return result;
        }

        /// <summary>
        /// Debug-only switch for the score probe. The detour is created at most once and only after
        /// the choosing path is located; turning the probe off clears _probeOn but keeps the
        /// detour, so ChoosingNow keeps using the depth counter.
        /// </summary>
        private static string Probe(bool on)
        {
            if (!RivalsProbe.Debug) return "rivals debug off";
            Install();
            if (!_cOk) return _choiceStatus;
            if (on && _probeDet == null)
            {
                _probeHook = ScoreProbe;
                _probeDet = INativeDetour.CreateAndApply(new nint(GameData.Base + ChoiceFn), _probeHook, out _probeOrig);
            }
            _probeOn = on && _probeDet != null;
            if (!_probeOn) return "probe off";
            return $"probe on 0x{ChoiceFn:X} (until the game restarts the choosing path is decided by the probe, not by the stack)";
        }

        /// <summary>
        /// Returns a new array with the nonzero values appended and duplicates removed; the input
        /// array is left as it was, so readers holding it are unaffected.
        /// </summary>
        private static long[] Add(long[] set, params long[] xs) =>
            set.Concat(xs.Where(x => x != 0)).Distinct().ToArray();

        /// <summary>
        /// Adds both the player object and its person object to the watch set, so either address in
        /// a call triggers a trace record.
        /// </summary>
        public static Dictionary<string, object> Watch(uint uid)
        {
            var p = GameData.Player(uid, -1);
            if (p == null) return new Dictionary<string, object> { ["error"] = "player not in index" };
            long obj = Convert.ToInt64((string)p["addr"], 16);
            long person = Convert.ToInt64((string)p["person_addr"], 16);
            _watch = Add(_watch, obj, person);
            return new Dictionary<string, object>
            {
                ["watching"] = _watch.Select(x => x.ToString("X")).ToList(),
                ["player"] = p["addr"],
                ["person"] = p["person_addr"],
            };
        }

        /// <summary>
        /// Adds or removes a uid, stamped with the current generation so Tick can drop it after a
        /// save change, then resolves at once and reports whether the uid was found and whether the
        /// human club is known. Turning on needs a level that parses; turning off ignores it.
        /// </summary>
        public static Dictionary<string, object> Allow(uint uid, bool on, string levelText)
        {
            var level = InterestRule.Parse(levelText);
            if (on && !level.HasValue)
                return new Dictionary<string, object> { ["error"] = "level must be talk or choose", ["uid"] = uid };
            lock (_names)
            {
                if (on) _names[uid] = (level.Value, GameData.Generation);
                else _names.Remove(uid);
                _nameCount = _names.Count;
            }
            var result = new Dictionary<string, object>
            {
                ["uid"] = uid,
                ["on"] = on,
                ["level"] = on ? InterestRule.Name(level.Value) : "none",
                ["status"] = Install(),
                ["club"] = HumanClub.ToString("X"),
            };
            Resolve("allow");
            // A missing entry yields the default struct with Uid 0, which the comparison below
            // reads as not found.
            var entry = _snap.E.FirstOrDefault(x => x.Uid == uid);
            if (on)
            {
                result["resolved"] = entry.Uid == uid;
                if (entry.Uid != uid)
                    result["warning"] = "not in the player index right now: kept by uid, applied once he is found";
            }
            // Without a club known for this generation IsHumanClub is false, so the named level is
            // never applied.
            if (HumanClub == 0 && HumanClubIndex <= 0)
                result["warning_club"] = "human club not known yet: nothing is raised until it is";
            else if (_clubGen != GameData.Generation)
                result["warning_club"] = "human club not named since the last load (/interest/club): nothing is raised until it is";
            return result;
        }

        /// <summary>
        /// Stamping the generation makes the address count in IsHumanClub until the next save
        /// change.
        /// </summary>
        public static void SetClub(long addr)
        {
            HumanClub = addr;
            _clubGen = GameData.Generation;
        }

        public static void SetClubIndex(int index)
        {
            HumanClubIndex = index;
            _clubGen = GameData.Generation;
        }

        /// <summary>
        /// Periodic upkeep. On a generation change it empties the snapshot and drops names and the
        /// club address of the old generation. It then resolves when the snapshot is stale, when
        /// the index has just become current, or once _nextTry and _nextVerify allow, but never
        /// while a load is pending or within 3 seconds of the change. Example: after one uid was
        /// missing, the next try waits 60 seconds unless the index comes up first.
        /// </summary>
        internal static void Tick()
        {
            if (_nameCount == 0 && _snap.E.Length == 0) return;
            int gen = GameData.Generation;
            var now = DateTime.UtcNow;
            if (gen != _genSeen)
            {
                _genSeen = gen;
                _genSeenAt = now;
                // The new Snap has no entries and Gen int.MinValue, so Hook matches nothing until
                // Resolve runs.
                if (_snap.Gen != gen && _snap.E.Length != 0) _snap = new Snap { Gen = int.MinValue };
                int dropped;
                lock (_names)
                {
                    var stale = _names.Where(x => x.Value.Item2 != gen).Select(x => x.Key).ToList();
                    foreach (var uid in stale) _names.Remove(uid);
                    dropped = stale.Count;
                    _nameCount = _names.Count;
                }
                if (dropped > 0)
                    Plugin.L.LogInfo($"InterestHook: save generation {gen}: {dropped} persuaded player(s) of the previous save dropped (the service pushes the current career's again)");
                // Only the address is dropped; the index stays, but IsHumanClub ignores it until
                // the club is named again in this generation.
                if (HumanClub != 0 && _clubGen != gen)
                {
                    HumanClub = 0;
                    Plugin.L.LogInfo("InterestHook: the human club's address was of the old save: dropped");
                }
            }
            // A current snapshot with nothing missing is left alone until the 60-second re-verify.
            if (_snap.Gen == gen && !_needResolve && now < _nextVerify) return;
            if (GameData.LoadPending || now - _genSeenAt < TimeSpan.FromSeconds(3)) return;
            // True only on the tick where the index turns current while uids are still unresolved.
            bool indexCameUp = _unresolved.Count > 0 && !_indexWasCurrent && GameData.IndexCurrent;
            if (_snap.Gen == gen && !indexCameUp && now < _nextTry) return;
            Resolve("tick");
        }

        /// <summary>
        /// Turns the named uids of the current generation into object and person addresses with
        /// their vtables and publishes them as one new Snap for Hook. Lookups run outside the lock,
        /// and a lookup that throws counts as missing. If the generation moves during the lookups,
        /// the result is discarded and a retry is set one second later.
        /// </summary>
        private static void Resolve(string why)
        {
            _dbg = RivalsProbe.Debug;
            int gen = GameData.Generation;
            var now = DateTime.UtcNow;
            KeyValuePair<uint, (InterestRule.Level, int)>[] named;
            lock (_names) named = _names.Where(x => x.Value.Item2 == gen).ToArray();

            var entries = new List<Entry>();
            var missing = new List<uint>();
            _indexWasCurrent = GameData.IndexCurrent;
            foreach (var (uid, (level, _)) in named)
            {
                long obj = 0, person = 0;
                bool found;
                try { found = GameData.PlayerAddrs(uid, out obj, out person); }
                catch { found = false; }
                if (!found) missing.Add(uid);
                else
                    entries.Add(new Entry
                    {
                        Obj = obj, Person = person,
                        ObjVt = GameData.U64(obj), PersonVt = GameData.U64(person),
                        Uid = uid, Level = level,
                    });
            }
            if (GameData.Generation != gen)
            {
                _nextTry = now.AddSeconds(1);
                return;
            }
            _snap = new Snap { E = entries.ToArray(), Gen = gen };
            _unresolved = missing;
            _needResolve = missing.Count > 0;
            // Retry spacing: 60 seconds while some uid is missing, otherwise 1 second; a full
            // re-resolve is due 60 seconds from now.
            _nextTry = now.AddSeconds(missing.Count > 0 ? 60 : 1);
            _nextVerify = now.AddSeconds(60);
            _resolveNote = $"{why} at {DateTime.Now:HH:mm:ss}: {entries.Count} resolved in generation {gen}" +
                           (missing.Count > 0 ? ", not in the index yet: " + string.Join(",", missing) : "");
        }

        /// <summary>
        /// Reports counters, settings and named uids with their resolved addresses; generations
        /// still at int.MinValue are shown as null.
        /// </summary>
        public static Dictionary<string, object> State()
        {
            var snap = _snap;
            KeyValuePair<uint, (InterestRule.Level, int)>[] named;
            lock (_names) named = _names.ToArray();
            var allow = named.OrderBy(x => x.Key).Select(x =>
            {
                var e = snap.E.FirstOrDefault(y => y.Uid == x.Key);
                bool resolved = e.Uid == x.Key;
                return (object)new Dictionary<string, object>
                {
                    ["uid"] = x.Key,
                    ["level"] = InterestRule.Name(x.Value.Item1),
                    ["gen"] = x.Value.Item2,
                    ["resolved"] = resolved,
                    ["addr"] = resolved ? e.Obj.ToString("X") : null,
                    ["person"] = resolved ? e.Person.ToString("X") : null,
                };
            }).ToList();
            return new Dictionary<string, object>
            {
                ["status"] = Status,
                ["calls"] = Interlocked.Read(ref _calls),
                ["forced"] = Interlocked.Read(ref _forced),
                ["recorded"] = Interlocked.Read(ref _seq),
                ["traceAll"] = TraceAll,
                ["club"] = HumanClub.ToString("X"),
                ["clubIndex"] = HumanClubIndex,
                ["watch"] = _watch.Select(x => x.ToString("X")).ToList(),
                ["allow"] = allow,
                ["loadGeneration"] = GameData.Generation,
                ["generation"] = new Dictionary<string, object>
                {
                    ["game"] = GameData.Generation,
                    ["whitelist"] = snap.Gen == int.MinValue ? null : (object)snap.Gen,
                    ["club"] = _clubGen == int.MinValue ? null : (object)_clubGen,
                    ["loadPending"] = GameData.LoadPending,
                },
                ["resolve"] = _resolveNote,
                ["choice"] = _choiceStatus,
                ["recheck"] = _recheckStatus,
                ["floor"] = Floor,
                ["hits"] = Interlocked.Read(ref _hitsN),
                ["hitsOnChoice"] = Interlocked.Read(ref _pathN),
                ["staleSkipped"] = Interlocked.Read(ref _staleN),
                ["liveCheckFailed"] = Interlocked.Read(ref _liveFailN),
                ["probe"] = _probeOn,
            };
        }

        /// <summary>
        /// Returns up to n of the latest trace records, oldest first, never more than the ring
        /// holds. With 10 records and n = 100 the loop runs from 1 to 10; slots whose Seq differs
        /// were overwritten and are skipped.
        /// </summary>
        public static List<object> Trace(int n)
        {
            long last = Interlocked.Read(ref _seq);
            var list = new List<object>();
            for (long s = Math.Max(1L, last - Math.Min(n, Ring) + 1); s <= last; s++)
            {
                var r = Recs[(int)(s % Ring)];
                if (r.Seq != s) continue;
                list.Add(new Dictionary<string, object>
                {
                    ["seq"] = r.Seq, ["t"] = r.T,
                    ["self"] = r.Self.ToString("X"), ["a2"] = r.A2.ToString("X"), ["club"] = r.Club.ToString("X"),
                    ["clubIdx"] = r.ClubIdx, ["a4"] = r.A4, ["a5"] = r.A5, ["a9"] = r.A9.ToString("X"),
                    ["ret"] = r.Ret, ["used"] = r.Used, ["thread"] = r.Thread,
                });
            }
            return list;
        }

        /// <summary>
        /// Same walk over the hit ring. innerSlot is the byte offset of the inner match from the
        /// scan start, caller is relative to the image base, and truth is null unless the probe was
        /// on.
        /// </summary>
        public static List<object> HitLog(int n)
        {
            long last = Interlocked.Read(ref _hitSeq);
            long gp = GameData.Base;
            var list = new List<object>();
            for (long s = Math.Max(1L, last - Math.Min(n, HitRing) + 1); s <= last; s++)
            {
                var h = Hits[(int)(s % HitRing)];
                if (h.Seq != s) continue;
                var row = new Dictionary<string, object>
                {
                    ["seq"] = h.Seq, ["t"] = h.T, ["thread"] = h.Thread, ["uid"] = h.Uid,
                    ["player"] = h.Player.ToString("X"), ["clubIdx"] = h.ClubIdx,
                    ["level"] = InterestRule.Name(h.Level), ["human"] = h.Human, ["orig"] = h.Orig,
                    ["override"] = h.Ovr ? (object)h.Base : null,
                    ["used"] = h.Used, ["choosing"] = h.OnPath,
                    ["innerSlot"] = h.Inner >= 0 ? "+0x" + (h.Inner * 8).ToString("X") : null,
                    ["caller"] = h.Outer != 0 ? "0x" + (h.Outer - gp).ToString("X") : null,
                    ["truth"] = h.Truth < 0 ? null : (object)(h.Truth == 1),
                };
                if (h.Scored)
                {
                    row["score"] = h.Score;
                    // A hit counts as valid when its score is not negative or flag 0x80000 is set.
                    row["valid"] = h.Score >= 0 || (h.Flags & 0x80000) != 0;
                    row["flags"] = h.Flags.ToString("X");
                }
                if (h.Stack != null) row["stack"] = h.Stack;
                list.Add(row);
            }
            return list;
        }

        /// <summary>
        /// Same walk over the candidate ring; the second call's fields are null when only one
        /// interest call was noted.
        /// </summary>
        private static List<object> CandLog(int n)
        {
            long last = Interlocked.Read(ref _candSeq);
            var list = new List<object>();
            for (long s = Math.Max(1L, last - Math.Min(n, CandRing) + 1); s <= last; s++)
            {
                var c = Cands[(int)(s % CandRing)];
                if (c.Seq != s) continue;
                list.Add(new Dictionary<string, object>
                {
                    ["seq"] = c.Seq, ["t"] = c.T, ["thread"] = c.Thread,
                    ["player"] = c.Player.ToString("X"), ["item"] = c.Item.ToString("X"),
                    ["clubIdx"] = c.ClubIdx, ["count"] = c.Count, ["calls"] = c.N,
                    ["orig1"] = c.O1, ["used1"] = c.U1, ["choosing1"] = c.D1,
                    ["orig2"] = c.N > 1 ? (object)c.O2 : null,
                    ["used2"] = c.N > 1 ? (object)c.U2 : null,
                    ["choosing2"] = c.N > 1 ? (object)c.D2 : null,
                    ["score"] = c.Score,
                    ["valid"] = c.Score >= 0 || (c.Flags & 0x80000) != 0,
                    ["flags"] = c.Flags.ToString("X"),
                });
            }
            return list;
        }

        /// <summary>
        /// /interest/hits and /interest/selftest always answer; every other route needs
        /// RivalsProbe.Debug. Integer parameters fall back to their default when missing or not
        /// numeric.
        /// </summary>
        public static string Route(string path, Dictionary<string, string> q)
        {
            string Str(string k) => q.TryGetValue(k, out var v) ? v : "";
            int Int(string k, int d) => q.TryGetValue(k, out var v) && int.TryParse(v, out var i) ? i : d;

            switch (path)
            {
                case "/interest/hits":
                    return Json.Ok(HitLog(Int("n", 100)));
                case "/interest/selftest":
                    var failures = InterestRule.SelfTest();
                    return Json.Ok(new Dictionary<string, object> { ["passed"] = failures.Count == 0, ["failures"] = failures });
            }
            if (!RivalsProbe.Debug)
                return Json.Err("rivals debug routes are off ([Debug] RivalsDebug in the BepInEx config)");
            switch (path)
            {
                case "/interest/floor":
                    // Without v the floor stays; a v that does not parse sets it to 0.
                    if (q.ContainsKey("v")) Floor = Int("v", 0);
                    return Json.Ok(new Dictionary<string, object> { ["floor"] = Floor });
                case "/interest/probe":
                    // Runs through Runner.RunOnMain with 60000 as the limit; any 'on' other than
                    // "0", including a missing one, turns the probe on.
                    return Runner.RunOnMain(new Func<string>(() => Json.Ok(Probe(Str("on") != "0"))), 60000);
                case "/interest/cands":
                    return Json.Ok(CandLog(Int("n", 200)));
                default:
                    return Json.Err("unknown interest route");
            }
        }

        /// <summary>
        /// For the latest n trace rows, names the class behind each self, a2 and club address, then
        /// scans the first 4096 bytes of the manager object in 8-byte steps and lists each offset
        /// holding a club address seen in those rows.
        /// </summary>
        public static Dictionary<string, object> Explain(int n)
        {
            var result = new Dictionary<string, object>();
            var rows = Trace(n).Cast<Dictionary<string, object>>().ToList();
            var classes = new Dictionary<string, string>();
            foreach (var row in rows)
            {
                foreach (var key in new[] { "self", "a2", "club" })
                {
                    var addr = (string)row[key];
                    if (!classes.ContainsKey(addr)) classes[addr] = GameData.ClassOf(Convert.ToInt64(addr, 16));
                }
            }
            result["classes"] = classes;
            long manager = GameData.ManagerObject;
            result["manager"] = manager.ToString("X");
            var clubs = rows.Select(r => Convert.ToInt64((string)r["club"], 16)).Where(c => c != 0).Distinct().ToHashSet();
            var fields = new List<string>();
            if (manager != 0)
            {
                var bytes = GameData.Read(manager, 4096);
                for (int off = 0; off + 8 <= bytes.Length; off += 8)
                {
                    long v = BitConverter.ToInt64(bytes, off);
                    if (clubs.Contains(v)) fields.Add($"+0x{off:X} -> {v:X}");
                }
            }
            result["managerFieldsPointingAtClubs"] = fields;
            return result;
        }

        /// <summary>
        /// Immediate values Fits requires near a candidate function.
        /// </summary>
        private static readonly uint[] Marks = { 65556u, 1048816u, 100000u, 18351u };

        internal static string Status = "not installed";

        /// <summary>
        /// Watched addresses, replaced as a whole array by Add so Hook can read it without a lock.
        /// </summary>
        private static volatile long[] _watch = Array.Empty<long>();
        /// <summary>
        /// Generation in which the human club was last named; int.MinValue until then.
        /// </summary>
        private static volatile int _clubGen = int.MinValue;
        /// <summary>
        /// Passed to Decide on every hook call; set by /interest/floor.
        /// </summary>
        internal static volatile int Floor = 0;
        /// <summary>
        /// Latest published snapshot; swapped whole by Resolve and Tick, never edited in place.
        /// </summary>
        private static volatile Snap _snap = new Snap();
        /// <summary>
        /// uid to (level, generation when named); every access locks the dictionary itself.
        /// </summary>
        private static readonly Dictionary<uint, (InterestRule.Level, int)> _names =
            new Dictionary<uint, (InterestRule.Level, int)>();
        private static string _resolveNote = "nothing to resolve";
        /// <summary>
        /// uids missing at the last Resolve; Tick only looks at its count.
        /// </summary>
        private static List<uint> _unresolved = new List<uint>();
        private static readonly Rec[] Recs = new Rec[Ring];
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly Hit[] Hits = new Hit[HitRing];
        private static long[] _cInner = Array.Empty<long>();
        private static long[] _cOuter = Array.Empty<long>();
        private static long[] _rOuter = Array.Empty<long>();
        private static string _recheckStatus = "not located";
        /// <summary>
        /// Predicates for OnStack: the re-check path matches only the exact return address _rRet,
        /// the scoring path uses IsInner.
        /// </summary>
        private static readonly Func<long, bool> RecheckPred = v => v == _rRet;
        private static readonly Func<long, bool> InnerPred = IsInner;
        private static string _choiceStatus = "not located";
        private static volatile Ovr[] _ovr = Array.Empty<Ovr>();
        private static readonly List<string> OvrLog = new List<string>();
        private static readonly Cand[] Cands = new Cand[CandRing];
        /// <summary>
        /// Last generation Tick saw; int.MinValue makes the first tick treat the game's generation
        /// as a change.
        /// </summary>
        private static int _genSeen = int.MinValue;

        /// <summary>
        /// Published whole, so a reader holding one sees an entry list and a generation from the
        /// same Resolve.
        /// </summary>
        private sealed class Snap
        {
            public Entry[] E = Array.Empty<Entry>();
            public int Gen = int.MinValue;
        }

        /// <summary>
        /// One scoring call under the probe: the player and club of its latest noted interest call,
        /// its item, the first and latest original, used and on-path values, and the score and
        /// flags read afterwards.
        /// </summary>
        private struct Cand
        {
            public long Seq;
            public long Player;
            public long Item;
            public double T;
            public int Thread;
            public int ClubIdx;
            public int Count;
            public int N;
            public int O1;
            public int U1;
            public int O2;
            public int U2;
            public int Score;
            public int Flags;
            public bool D1;
            public bool D2;
        }

        /// <summary>
        /// One resolved named player: object and person addresses, their vtables at resolve time
        /// for Alive, uid and level.
        /// </summary>
        private struct Entry
        {
            public long Obj;
            public long Person;
            public long ObjVt;
            public long PersonVt;
            public uint Uid;
            public InterestRule.Level Level;
        }

        /// <summary>
        /// One hook call for a named player or an override, later given the scoring call's score by
        /// ScoreProbe when Scored is set.
        /// </summary>
        private struct Hit
        {
            public long Seq;
            public long Player;
            public long Outer;
            public long Item;
            public double T;
            public int Thread;
            public int ClubIdx;
            public int Orig;
            public int Base;
            public int Used;
            public int Inner;
            public int Truth;
            public int Score;
            public int Flags;
            public uint Uid;
            public InterestRule.Level Level;
            public bool Human;
            public bool OnPath;
            public bool Ovr;
            public bool Scored;
            public string Stack;
        }

        /// <summary>
        /// Signature used both to call and to replace the predicate; Hook passes all twelve
        /// arguments straight through.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InterestFn(
            nint self, nint a2, nint club,
            long a4, long a5, long a6, long a7, long a8, long a9, long a10, long a11, long a12);

        /// <summary>
        /// Forced base value for one player object asked about by one club index.
        /// </summary>
        private struct Ovr
        {
            public long Player;
            public int Club;
            public int Value;
        }

        /// <summary>
        /// Trace record; A4 and A5 keep the low byte and A9 the low 16 bits of those arguments.
        /// </summary>
        private struct Rec
        {
            public long Seq;
            public long Self;
            public long A2;
            public long Club;
            public long A4;
            public long A5;
            public long A9;
            public int Ret;
            public int Used;
            public int Thread;
            public int ClubIdx;
            public double T;
        }

        /// <summary>
        /// Layout of an x64 RUNTIME_FUNCTION: begin, end and unwind information, all RVAs from the
        /// image base.
        /// </summary>
        private struct RuntimeFunction
        {
            public uint Begin;
            public uint End;
            public uint Unwind;
        }

        /// <summary>
        /// Signature of the scoring function used by the probe detour; all twelve arguments pass
        /// through unchanged.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate long ScoreFn(long a1, long a2, long a3, long a4, long a5, long a6,
            long a7, long a8, long a9, long a10, long a11, long a12);
    }
}

/*
 * Wraps a native chooser function and may replace its returned value. Locate scans the game module
 * for the function, checks it and finds one class vtable; Install then places the detour, and
 * Watch and Allow call Install themselves. Each call first runs the original, then returns element
 * 0 of the statement's candidate array instead if one side is on the allow list, the other has the
 * human vtable, and the statement's type is enabled. The hook reads the watch, allow and type
 * lists as whole arrays that writers replace rather than edit, and writes records into a fixed
 * ring that Trace reads back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP.Hook;

namespace FmLlm;

/// <summary>Hook on the game's talk outcome chooser. While a person's allow window is open
/// and the statement's type is enabled, the chooser's first candidate is forced; calls on
/// watched persons (or all, with TraceAll) are recorded in a ring for tracing.</summary>
internal static class TalkHook
{
    /// <summary>Prologue of the chooser function.</summary>
    const string Prologue =
        "55 41 57 41 56 41 55 41 54 56 57 53 48 81 EC 98 00 00 00 48 8D AC 24 80 00 00 00 48 C7 45"
        + " 10 FE FF FF FF 4D 89 CF 4C 89 C3 48 89 55 C8 48 89 CF 48 83 3D ?? ?? ?? ?? 00 4C 89 4D D8";

    /// <summary>The read of the statement type byte (+0x80) inside the chooser.</summary>
    const string TypeRead = "0F B6 93 80 00 00 00 48 89 F9 41 89 F0 E8";

    /// <summary>
    /// Values that HasImmediates must find within 0x780 bytes of the prologue hit; if any differ,
    /// Locate refuses to hook.
    /// </summary>
    static readonly uint[] Marks = { 311U, 0x487U, 0xf00007u, 0x5dbU, 0x28a0u, 0x28a1u };

    /// <summary>
    /// Module-relative address of the chooser, set only when Locate fully succeeds.
    /// </summary>
    internal static long Rva;

    /// <summary>Install state for status output.</summary>
    internal static string Status = "not installed";

    /// <summary>
    /// Null until a located-or-failed verdict is reached, then "ok" or the failure reason, which is
    /// returned on every later call.
    /// </summary>
    static string _located;
    static long _vtHuman;
    /// <summary>
    /// Non-null once hooked; Install returns early while it is set.
    /// </summary>
    static INativeDetour _det;
    /// <summary>
    /// _hook keeps the delegate passed to the detour reachable, so the native side never calls a
    /// collected delegate.
    /// </summary>
    static ChooseFn _orig, _hook;

    /// <summary>
    /// Volatile arrays that are replaced whole, never edited in place, so the hook always iterates
    /// one consistent snapshot.
    /// </summary>
    static volatile long[] _watch = Array.Empty<long>();

    internal static volatile bool TraceAll;

    /// <summary>
    /// Only statement type 2 is enabled until SetTypes is called.
    /// </summary>
    static volatile int[] _types = { 2 };
    static volatile long[] _allow = Array.Empty<long>();
    /// <summary>
    /// Deadline on Clock's millisecond scale, read and written through Interlocked because it is a
    /// 64-bit value shared with the hook thread.
    /// </summary>
    static long _allowUntilMs;

    /// <summary>Auto-expiry for the allow list, in milliseconds after the last grant.</summary>
    internal const int AllowMs = 20000;

    static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Record slot is seq % Ring; sequence numbers start at 1, so slot 0 first fills at seq 4096.
    /// </summary>
    const int Ring = 4096;
    readonly static Rec[] Recs = new Rec[Ring];
    static long _seq, _calls, _forced;

    /// <summary>Finds the chooser by its prologue, checks its constants and the statement
    /// type read, and finds the human manager vtable. Returns null when located, else the
    /// reason; the result is kept once the game data is verified.</summary>
    public static string Locate()
    {
        if (_located != null)
            return _located == "ok" ? null : _located;
        // Failure here returns without setting _located, so a later call retries once the game
        // data verifies.
        var init = GameData.Init();
        if (init != "ok")
            return "disabled: game data layout not verified";
        long gp = GameData.Base;
        var hits = NativeScan.Aob(gp, Prologue, 3);
        // Exactly one prologue match is required; zero or several disables the hook.
        if (hits.Count != 1)
            _located = $"disabled: talk code not found (game updated?): {hits.Count} candidates";
        else if (!NativeScan.HasImmediates(gp, hits[0], 0x780, Marks))
            _located = "disabled: talk code constants differ";
        else if (!NativeScan.Matches(gp, hits[0] + 0xf1, TypeRead))
            _located = "disabled: statement type field moved";
        else
        {
            // Of the vtables found for that class name, only those whose second value is 0x440 are
            // kept, and exactly one must remain.
            var vts = NativeScan.Vtables(gp, new[] { ".?AVHUMAN_NON_PLAYER@db@@" })[".?AVHUMAN_NON_PLAYER@db@@"]
                .Where(v => v.Item2 == 0x440u).ToList();
            if (vts.Count != 1)
                _located = $"disabled: human manager vtable not found ({vts.Count})";
            else
            {
                Rva = hits[0];
                _vtHuman = gp + vts[0].Item1;
                _located = "ok";
            }
        }
        // A failed Locate does not overwrite Status while a detour is live.
        if (_located != "ok" && _det == null)
            Status = _located;
        return _located == "ok" ? null : _located;
    }

    /// <summary>Locates and hooks the chooser once; returns the status line either way.</summary>
    public static string Install()
    {
        if (_det != null)
            return Status;
        try
        {
            var err = Locate();
            // Status is assigned the reason and returned in one step.
            if (err != null)
                return Status = err;
            _hook = Hook;
            // The detour targets module base plus Rva; _orig receives the callable original.
            _det = INativeDetour.CreateAndApply(new(GameData.Base + Rva), _hook, out _orig);
            Plugin.L.LogInfo($"TalkHook installed at game_plugin+0x{Rva:X}");
            Status = $"installed (0x{Rva:X})";
        }
        catch (Exception e)
        {
            // _det stays null on failure, so the next Install tries again.
            Status = "install failed: " + e.Message;
        }
        return Status;
    }

    static bool Has(long[] set, long a)
    {
        for (int i = 0; i < set.Length; i++)
            if (set[i] == a)
                return true;
        return false;
    }

    /// <summary>Whether the statement type is one of the enabled types (see SetTypes).</summary>
    static bool TypeOk(byte t)
    {
        var set = _types;
        for (int i = 0; i < set.Length; i++)
            if (set[i] == t)
                return true;
        return false;
    }

    static int Hook(
        nint db,
        nint ctx,
        nint stmt,
        nint pa,
        nint pb,
        nint a6,
        long a7,
        nint a8,
        long a9,
        long a10,
        long a11
    )
    {
        // The original always runs first, so the game's own work happens unchanged; only the
        // returned value may differ.
        int ret = _orig(db, ctx, stmt, pa, pb, a6, a7, a8, a9, a10, a11);
        int used = ret;
        int rule = 0;
        try
        {
            Interlocked.Increment(ref _calls);
            long st = stmt.ToInt64(),
                ka = pa.ToInt64(),
                kb = pb.ToInt64();
            var allow = _allow;
            long s = 0,
                e = 0;
            // Addresses at or below 0x10000 are treated as invalid throughout the hook.
            if (st > 0x10000)
            {
                s = Marshal.ReadInt64(new(st + 0x18)); // +0x18 start
                e = Marshal.ReadInt64(new(st + 0x20)); // +0x20 end
                // The candidate span must be ordered and at most 0x4000 bytes (4096 ints);
                // otherwise s and e are zeroed, which disables both forcing and candidate capture.
                if (s < 0x10000 || e < s || e - s > 0x4000)
                    s = e = 0;
            }
            // Once AllowMs has passed since the last grant, the hook itself empties the allow
            // list.
            if (allow.Length != 0 && Clock.ElapsedMilliseconds > Interlocked.Read(ref _allowUntilMs))
            {
                _allow = Array.Empty<long>();
                allow = _allow;
            }
            if (allow.Length != 0 && s != 0 && e - s >= 4 && ka > 0x10000 && kb > 0x10000)
            {
                // Whichever side is allowed, the other side is the one that must carry the human
                // vtable; if neither side is allowed, cand is 0.
                long cand = Has(allow, ka) ? kb : (Has(allow, kb) ? ka : 0);
                if (cand != 0 && Marshal.ReadInt64(new(cand)) == _vtHuman)
                {
                    int v = Marshal.ReadInt32(new(s)); // element 0 of the candidate array
                    int force = -1;
                    // Example: candidates [7, 3] with ret 3 and an enabled type give force 7, so 7
                    // is returned and rule is 1.
                    if (v > 0 && TypeOk(Marshal.ReadByte(new(st + 0x80))))
                    {
                        force = v;
                        rule = 1;
                    }
                    // When the forced value equals ret, nothing changes, rule goes back to 0 and
                    // _forced is not counted.
                    if (force > 0 && force != ret)
                    {
                        used = force;
                        Interlocked.Increment(ref _forced);
                    }
                    else
                        rule = 0;
                }
            }
            // A call is recorded when tracing everything, when its result was changed, or when
            // either side is watched.
            if (TraceAll || used != ret || Has(_watch, ka) || Has(_watch, kb))
            {
                long sq = Interlocked.Increment(ref _seq);
                var r = new Rec
                {
                    Seq = sq,
                    Stmt = st,
                    Pa = ka,
                    Pb = kb,
                    A6 = a6.ToInt64(),
                    A8 = a8.ToInt64(),
                    A7 = (byte)a7,
                    A9 = (ushort)a9,
                    A10 = (byte)a10,
                    A11 = (byte)a11,
                    Ret = ret,
                    Used = used,
                    Rule = rule,
                    Thread = Environment.CurrentManagedThreadId,
                    T = Math.Round(Clock.Elapsed.TotalSeconds, 3),
                };
                if (st > 0x10000)
                {
                    r.Id70 = Marshal.ReadInt32(new(st + 0x70));
                    r.Id74 = Marshal.ReadInt32(new(st + 0x74));
                    r.W7C = (ushort)Marshal.ReadInt16(new(st + 0x7c));
                    r.W7E = (ushort)Marshal.ReadInt16(new(st + 0x7e));
                    r.Type = Marshal.ReadByte(new(st + 0x80));
                }
                if (s != 0)
                {
                    // Example: s = 0x20000 and e = 0x20014 give n = 5; C fills C5 to C7 with 0
                    // because k is at least n.
                    int n = (int)((e - s) / 4);
                    int C(int k) => k < n ? Marshal.ReadInt32(new(s + 4 * k)) : 0;
                    r.N = n;
                    r.C0 = C(0);
                    r.C1 = C(1);
                    r.C2 = C(2);
                    r.C3 = C(3);
                    r.C4 = C(4);
                    r.C5 = C(5);
                    r.C6 = C(6);
                    r.C7 = C(7);
                }
                if (ka > 0x10000)
                {
                    // Vtable addresses are kept relative to the module base, so traces can be
                    // compared across runs.
                    r.VtA = Marshal.ReadInt64(new(ka)) - GameData.Base;
                    r.IdxA = Marshal.ReadInt32(new(ka + 0x8));
                }
                if (kb > 0x10000)
                {
                    r.VtB = Marshal.ReadInt64(new(kb)) - GameData.Base;
                    r.IdxB = Marshal.ReadInt32(new(kb + 0x8));
                }
                Recs[sq % Ring] = r;
            }
        }
        catch { }
        // used is still ret unless forcing completed before any exception.
        return used;
    }

    /// <summary>The person address for a player uid, from the game data index.</summary>
    static long[] Persons(uint uid, out string err)
    {
        err = null;
        var r = GameData.Player(uid, -1);
        if (r == null)
        {
            err = "player not in index";
            return Array.Empty<long>();
        }
        // The index stores the address as a hex string; the result always holds one address.
        return new[] { Convert.ToInt64((string)r["person_addr"], 16) };
    }

    /// <summary>Adds a person to the watch list: his talk calls are recorded.</summary>
    public static Dictionary<string, object> Watch(uint uid)
    {
        var ps = Persons(uid, out var err);
        if (err != null)
            return new Dictionary<string, object> { ["error"] = err };
        // Watching also installs the hook, through Install in the returned status.
        _watch = _watch.Concat(ps).Distinct().ToArray();
        return new Dictionary<string, object>
        {
            ["status"] = Install(),
            ["watching"] = _watch.Select(x => x.ToString("X")).ToList(),
        };
    }

    /// <summary>Opens (on) or closes a person's allow window; opening restarts the expiry.</summary>
    public static Dictionary<string, object> Allow(uint uid, bool on)
    {
        var ps = Persons(uid, out var err);
        if (err != null)
            return new Dictionary<string, object> { ["error"] = err };
        var cur = _allow;
        // An expired list is dropped first, so a new grant never brings back old entries.
        if (cur.Length != 0 && Clock.ElapsedMilliseconds > Interlocked.Read(ref _allowUntilMs))
            cur = Array.Empty<long>();
        _allow = on
            ? cur.Concat(ps).Distinct().ToArray()
            : cur.Where(x => !ps.Contains(x)).ToArray();
        // Only opening restarts the shared deadline, which extends the window for every allowed
        // person at once; closing leaves it as it is.
        if (on)
            Interlocked.Exchange(ref _allowUntilMs, Clock.ElapsedMilliseconds + AllowMs);
        return new Dictionary<string, object>
        {
            ["uid"] = uid,
            ["on"] = on,
            ["status"] = Install(),
            ["allow"] = _allow.Select(x => x.ToString("X")).ToList(),
        };
    }

    /// <summary>Sets the enabled statement types from a comma-separated list (decimal or 0x hex).</summary>
    public static void SetTypes(string csv)
    {
        var parts = csv.Split(',', StringSplitOptions.RemoveEmptyEntries);
        // Example: "2, 0x10" gives {2, 16}. A bad entry throws before the assignment, so _types is
        // left unchanged; a string with no entries empties it, and then nothing is forced.
        _types = parts.Select(x => Convert.ToInt32(x.Trim(), x.Trim().StartsWith("0x") ? 16 : 10)).ToArray();
    }

    /// <summary>Current counters and the hook's watch/allow state (read-only).</summary>
    public static Dictionary<string, object> State() =>
        new Dictionary<string, object>
        {
            ["status"] = Status,
            ["calls"] = Interlocked.Read(ref _calls),
            ["forced"] = Interlocked.Read(ref _forced),
            ["recorded"] = Interlocked.Read(ref _seq),
            ["traceAll"] = TraceAll,
            ["types"] = _types.ToList(),
            ["watch"] = _watch.Select(x => x.ToString("X")).ToList(),
            ["allow"] = _allow.Select(x => x.ToString("X")).ToList(),
            ["humanVt"] = (_vtHuman == 0 ? 0L : _vtHuman - GameData.Base).ToString("X"),
        };

    /// <summary>The newest n recorded invocations, oldest first.</summary>
    public static List<object> Trace(int n)
    {
        long top = Interlocked.Read(ref _seq);
        var rows = new List<object>();
        // Example: top = 5000 and n = 10 read sequences 4991 to 5000; n above Ring is capped to
        // one full turn of the ring.
        for (long i = Math.Max(1, top - Math.Min(n, Ring) + 1); i <= top; i++)
        {
            var r = Recs[i % Ring];
            if (r.Seq != i)
                continue; // ring slot already overwritten
            // Only the first min(N, 8) candidates were stored, so the list stops there.
            var cands = new[] { r.C0, r.C1, r.C2, r.C3, r.C4, r.C5, r.C6, r.C7 }.Take(Math.Min(r.N, 8)).ToList();
            rows.Add(new Dictionary<string, object>
            {
                ["seq"] = r.Seq,
                ["t"] = r.T,
                ["stmt"] = r.Stmt.ToString("X"),
                ["type"] = r.Type,
                ["id70"] = r.Id70,
                ["id74"] = r.Id74,
                ["w7c"] = r.W7C,
                ["w7e"] = r.W7E,
                ["n"] = r.N,
                ["cands"] = cands,
                ["pa"] = r.Pa.ToString("X"),
                ["vtA"] = r.VtA.ToString("X"),
                ["idxA"] = r.IdxA,
                ["pb"] = r.Pb.ToString("X"),
                ["vtB"] = r.VtB.ToString("X"),
                ["idxB"] = r.IdxB,
                ["a6"] = r.A6.ToString("X"),
                ["a7"] = r.A7,
                ["a8"] = r.A8 != 0,
                ["a9"] = r.A9,
                ["a10"] = r.A10,
                ["a11"] = r.A11,
                ["ret"] = r.Ret,
                ["used"] = r.Used,
                ["rule"] = r.Rule,
                ["thread"] = r.Thread,
            });
        }
        return rows;
    }

    /// <summary>
    /// One traced call: the raw arguments, the statement fields read at fixed offsets, up to eight
    /// candidates, and both results.
    /// </summary>
    struct Rec
    {
        public long Seq, Stmt, Pa, Pb, VtA, VtB, A6, A8;
        public int Id70, Id74, N, C0, C1, C2, C3, C4, C5, C6, C7, IdxA, IdxB, Ret, Used, Thread, Rule;
        public ushort W7C, W7E, A9;
        public byte Type, A7, A10, A11;
        public double T;
    }

    /// <summary>Signature of the talk outcome chooser.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ChooseFn(
        nint db,
        nint ctx,
        nint stmt,
        nint pa,
        nint pb,
        nint a6,
        long a7,
        nint a8,
        long a9,
        long a10,
        long a11
    );
}

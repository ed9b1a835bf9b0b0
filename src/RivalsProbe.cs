using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP.Hook;

namespace FmLlm;

// RIVALS research probes for the rival-clubs work.
//   /rivals/probe?rva=&name=&stack=1&fa=&fk=&fv=   — install a detour on game+rva, logging
//                                                     calls with a1..a6 described, twelve slots passed through.
//   /rivals/probes                                 — installed probes + call counts
//   /rivals/off?rva=&on=0|1                        — disable/enable recording for a probe (keeps
//                                                     counting; hooks cannot be removed).
//   /rivals/clear
//   /rivals/trace?n=&rva=                          — recent hit records.
//   /rivals/scan?vt=16F19E70&max=                  — objects with that vtable.
//   /rivals/describe?addr=                         — pointer chase from one address.
//   /rivals/queue?uid=, /rivals/due?uid=&days=&code=
// Each record carries the stack return addresses (when stack=1) and the described arguments, so the
// caller of a hooked function can be mapped.
internal static partial class RivalsProbe
{
    private static readonly List<Probe> Probes = new();
    /// <summary>
    /// Hit records in arrival order, guarded by Lock; Add trims the oldest entries so at most 6000
    /// remain.
    /// </summary>
    private static readonly List<Rec> Recs = new();
    private static readonly object Lock = new();
    /// <summary>
    /// Started once when the type loads; Rec.T is seconds since then, rounded to milliseconds.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static ConfigEntry<bool>? _cfg;
    /// <summary>
    /// Bumped atomically in Add, so records from different threads get distinct sequence numbers.
    /// </summary>
    private static long _seq;

    /// <summary>
    /// Binds the config entry lazily on first read, once Plugin.Instance exists. Until then, or
    /// while binding keeps throwing, it reads false; a failed bind leaves _cfg null and is retried
    /// on the next read.
    /// </summary>
    internal static bool Debug
    {
        get
        {
            if (_cfg == null && Plugin.Instance != null)
            {
                try
                {
                    _cfg = Plugin.Instance.Config.Bind("Debug", "RivalsDebug", false,
                        "Research probes for the rival-clubs study (/rivals/*). Leave off.");
                }
                catch (Exception ex) { Plugin.L.LogWarning("RivalsProbe config: " + ex.Message); }
            }
            return _cfg?.Value ?? false;
        }
    }

    [ThreadStatic] private static int _depth;  // reentrancy guard: describing args inside a detour can call hooked code

    /// <summary>
    /// Shared between the installing thread, game threads running the detour and the routes. Rec is
    /// volatile so /rivals/off reaches running hooks, and Calls is bumped with Interlocked.
    /// </summary>
    private sealed class Probe
    {
        public long Rva;
        public string Name = "";
        public INativeDetour? Det;
        /// <summary>
        /// Trampoline to the original code, filled by CreateAndApply; the hook forwards every call
        /// through it.
        /// </summary>
        public ProbeFn? Orig;
        /// <summary>
        /// Kept in a field so the delegate stays referenced for as long as the native detour points
        /// at it.
        /// </summary>
        public ProbeFn? Hook;
        // FArg picks the arg to filter on, FKind how to read the value off it.
        public int FArg;
        public string FKind = "";  // "person" (person subobject → +8 → person#) | "club" (CLUB directly, +8) | "deref" (*a → +0x38 → +8) | "" = value equality
        /// <summary>
        /// Compared with the 32-bit id read at +8 for the club, person and deref kinds, or with the
        /// raw argument when FKind is empty.
        /// </summary>
        public int FVal;
        public volatile bool Rec = true;
        public long Calls;
        public bool Stack;
        /// <summary>
        /// Calls rejected by Passes, whether by a mismatch or by an exception while reading the
        /// argument.
        /// </summary>
        public long Skipped;
    }

    // Only addresses inside the game image count as vtable pointers.
    private static bool InRange(long v) { long b = GameData.Base; return v > b && v < b + 0x19000000; }

    // Class name, or "" — an object starts with its vtable pointer, which must lie in the game image;
    // RTTI names (.?AVName@@) are trimmed to the bare name.
    internal static string ClassName(long obj)
    {
        // Small values and addresses that are not 8-byte aligned return "" before any memory read.
        if (obj < 0x10000 || (obj & 7) != 0) return "";
        if (!InRange(GameData.U64(obj))) return "";
        string c; try { c = GameData.ClassOf(obj); } catch { return ""; }
        if (string.IsNullOrEmpty(c)) return "";
        // A name like .?AVTEAM@@ loses its four-character prefix and everything from the first @,
        // leaving TEAM.
        if (c.StartsWith(".?AV")) { c = c.Substring(4); int i = c.IndexOf('@'); if (i > 0) c = c.Substring(0, i); }
        return c;
    }
    /// <summary>
    /// Returns -1 when fewer than 4 bytes come back, so -1 in the output marks an unreadable id.
    /// </summary>
    private static int U32(long a) { var b = GameData.Read(a, 4); return b.Length == 4 ? BitConverter.ToInt32(b, 0) : -1; }
    private static string ClubOfTeam(long team)  // Team@ → +0x30 contract → +8 club
    {
        long contract = GameData.U64(team + 0x30);
        if (contract <= 0x10000) return "club?";  // club-less team
        return "club#" + U32(contract + 8);
    }
    // Pointer chase from a Club@/Person@/Team@/transfer object to the values, depth-limited.
    internal static string Describe(long v, int depth = 1)
    {
        // Values from -1 through 0xFFFF are taken as plain numbers rather than pointers and
        // printed in decimal.
        if (v >= -1 && v < 0x10000) return v.ToString();
        string cls = ClassName(v);
        if (cls == "")
        {
            // Not an object itself: if it points at one, show that one behind "&->".
            if (depth > 0 && v > 0x10000 && (v & 7) == 0)
            {
                long under = GameData.U64(v);
                if (under > 0x10000 && (under & 7) == 0)
                {
                    // Depth 0 limits this to one hop. The result is used only if the target is a
                    // named object, because an unnamed target comes back as hex.
                    string u = Describe(under, 0);
                    if (!u.StartsWith("0x")) return "&->" + u;
                }
            }
            // The 0x prefix is also what the caller above checks to reject a target that is not an
            // object.
            return "0x" + v.ToString("X");
        }
        var sb = new StringBuilder($"{cls}@{v:X}");
        try
        {
            // Offer objects are read at fixed offsets: player at +0x38, buying and selling teams
            // at +0x40 and +0x50, fee at +0x58, a number at +0x5C and two bytes at +0x8C. Each
            // part falls back to -1 or - when null or unreadable.
            if (cls.StartsWith("FULL_TRANSFER_OFFER") || cls.EndsWith("_OFFER") || cls.Contains("TRANSFER_OFFER"))
            {
                long player = GameData.U64(v + 0x38);
                var fee = GameData.Read(v + 0x58, 4);
                var flags = GameData.Read(v + 0x8C, 2);   // kind, status
                long buy = GameData.U64(v + 0x40), sell = GameData.U64(v + 0x50);
                sb.Append($" player#{(player > 0x10000 ? U32(player + 8) : -1)} buy={(buy > 0x10000 ? ClubOfTeam(buy) : "-")} sell={(sell > 0x10000 ? ClubOfTeam(sell) : "-")} fee={(fee.Length == 4 ? BitConverter.ToInt32(fee, 0) : -1)} kind={(flags.Length == 2 ? flags[0] : -1)} status={(flags.Length == 2 ? flags[1] : -1)} no={U32(v + 0x5C)}");
            }
            else if (GameData.PersonSubobject(v) is { } ps && ps != 0)
                sb.Append($" person#{U32(ps + 8)}");
            else if (cls.StartsWith("CLUB@") || cls == "CLUB")
                sb.Append($" club#{U32(v + 8)}");
            else if (cls.StartsWith("TEAM@") || cls == "TEAM")
                sb.Append(" " + ClubOfTeam(v));
        }
        catch { }
        // At depth > 0, scans the words from +8 through +0x60 and lists up to four that are named
        // objects, each with its short id from Describe2. These children are not expanded further.
        if (depth > 0)
        {
            var sub = new List<string>();
            for (int off = 0x08; off <= 0x60 && sub.Count < 4; off += 0x08)
            {
                long p = GameData.U64(v + off);
                string c = ClassName(p);
                if (c != "") sub.Add($"+{off:X}:{c}@{p:X}" + Describe2(p));
            }
            if (sub.Count > 0) sb.Append(" [" + string.Join(" ", sub) + "]");
        }
        return sb.ToString();
    }
    /// <summary>
    /// Short id for an embedded object, tried in the same order as Describe: person, then club,
    /// then team. A read exception yields an empty suffix.
    /// </summary>
    private static string Describe2(long q)
    {
        try
        {
            if (GameData.PersonSubobject(q) is not 0 and var ps) return " person#" + U32(ps + 8);
            string c = ClassName(q);
            if (c.StartsWith("CLUB@") || c == "CLUB") return " club#" + U32(q + 8);
            if (c.StartsWith("TEAM@") || c == "TEAM") return " " + ClubOfTeam(q);
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Internal entry point to the same stack snapshot RetScan takes inside a detour.
    /// </summary>
    internal static List<string> RetScanPublic(int max) => RetScan(max);
    // Walk the current thread's stack and keep the words that land inside the game image right after
    // a call instruction (E8 rel32 or FF /2 in its usual lengths) — what a saved return address looks like.
    private static unsafe List<string> RetScan(int max)
    {
        // The address of a local gives the current stack position; on x64 Windows the stack grows
        // down, so callers' frames lie at higher addresses.
        long probe = 0; long sp = (long)&probe;
        GetCurrentThreadStackLimits(out nint lo, out nint hi);
        // Scans at most 0x6000 bytes above the current position, capped at the stack's upper
        // limit. Candidates must fall inside the fixed text bounds computed from the image base.
        long top = Math.Min(hi.ToInt64(), sp + 0x6000); long b = GameData.Base, text = b + 0x1000, texte = b + 0x182BE000;
        var outp = new List<string>();
        for (long p = (sp + 7) & ~7L; p + 8 <= top && outp.Count < max; p += 8)
        {
            long w = *(long*)p;
            if (w <= text + 8 || w >= texte) continue;
            var pre = GameData.Read(w - 7, 7);
            if (pre.Length < 7) continue;
            // The seven bytes before w are pre[0..6]. A 5-byte E8 call puts its opcode at index 2.
            // FF /2 calls of 3, 6, 2 and 4 bytes put FF at indices 4, 1, 5 and 3, with the ModRM
            // reg bits (mask 0x38) equal to 2.
            bool call = (pre[2] == 0xE8) || (pre[4] == 0xFF && (pre[5] & 0x38) == 0x10) || (pre[1] == 0xFF && (pre[2] & 0x38) == 0x10) || (pre[5] == 0xFF && (pre[6] & 0x38) == 0x10) || (pre[3] == 0xFF && (pre[4] & 0x38) == 0x10);
            // Each entry is the offset from the image base, then @ and the distance above the
            // current stack position, both in hex.
            if (call) outp.Add($"{w - b:X}@{p - sp:X}");
        }
        return outp;
    }

    private static void Add(Rec r)
    {
        r.Seq = Interlocked.Increment(ref _seq);
        r.T = Math.Round(Clock.Elapsed.TotalSeconds, 3);
        r.Thread = Environment.CurrentManagedThreadId;
        // Trimming happens under the same lock as the insert, so a list that reaches 6001 entries
        // drops exactly its oldest one.
        lock (Lock) { Recs.Add(r); if (Recs.Count > 6000) Recs.RemoveRange(0, Recs.Count - 6000); }
    }
    private static bool Passes(Probe pr, long a1, long a2, long a3, long a4, long a5, long a6)
    {
        // An FArg of zero or below disables filtering; any value above 5 selects a6.
        if (pr.FArg <= 0) return true;
        long a = pr.FArg switch { 1 => a1, 2 => a2, 3 => a3, 4 => a4, 5 => a5, _ => a6 };
        try
        {
            switch (pr.FKind)
            {
                case "club":
                    if (a > 0x10000 && U32(a + 8) == pr.FVal) return true;
                    break;
                case "person":
                {
                    long ps = GameData.PersonSubobject(a);
                    if (ps != 0 && U32(ps + 8) == pr.FVal) return true;
                    break;
                }
                case "deref":
                {
                    long d = a > 0x10000 ? GameData.U64(a) : 0;
                    long team = d > 0x10000 ? GameData.U64(d + 0x38) : 0;
                    if (team > 0x10000 && U32(team + 8) == pr.FVal) return true;
                    break;
                }
                default:
                    // Compares the raw argument with an int, so only arguments that fit in 32 bits
                    // can match.
                    if (a == pr.FVal) return true;
                    break;
            }
        }
        catch { }
        // Reached both on a mismatch and after a read threw, so an unreadable argument counts as
        // filtered out.
        pr.Skipped++;
        return false;
    }

    private static string AddProbe(long rva, string name, bool stack, int fArg = 0, string fKind = "", int fVal = 0)
    {
        // These checks run before anything is hooked, and the RVA check refuses a second detour at
        // an address that already has a probe.
        if (!Debug) return "debug off";
        if (GameData.Init() != "ok") return "no game data";
        lock (Probes) if (Probes.Any(p => p.Rva == rva)) return "already";
        var p = new Probe { Rva = rva, Name = string.IsNullOrEmpty(name) ? rva.ToString("X") : name, Stack = stack, FArg = fArg, FKind = fKind, FVal = fVal };
        p.Hook = (a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12) =>
        {
            Interlocked.Increment(ref p.Calls);
            Rec? rec = null;
            // Describing needs recording on, this thread not already inside a describe step, and
            // the filter passing. The call counter above is bumped regardless.
            if (p.Rec && _depth == 0 && Passes(p, a1, a2, a3, a4, a5, a6))
            {
                // Raising _depth first means hooked functions reached while reading the arguments
                // go straight to their originals without recording.
                _depth++;
                try
                {
                    rec = new Rec { Name = p.Name, Rva = p.Rva,
                        Args = string.Join(" | ", new[] { a1, a2, a3, a4, a5, a6 }.Select((x, i) => $"a{i + 1}={Describe(x)}")),
                        Stack = p.Stack ? RetScan(20) : null };
                } catch (Exception ex) { rec = new Rec { Name = p.Name, Rva = p.Rva, Args = "describe failed: " + ex.Message }; }
                finally { _depth--; }
            }
            // All twelve slots are forwarded after describing, so the arguments are captured
            // before the call can change what they point to.
            long ret = p.Orig!(a1, a2, a3, a4, a5, a6, a7, a8, a9, a10, a11, a12);
            // The record is stored only after the original returns, so Ret holds the result.
            if (rec != null) { rec.Ret = ret; Add(rec); }
            return ret;
        };
        // Hooks the absolute address base+rva; CreateAndApply fills Orig with the trampoline the
        // hook calls.
        p.Det = INativeDetour.CreateAndApply(new IntPtr(GameData.Base + rva), p.Hook, out p.Orig);
        lock (Probes) Probes.Add(p);
        return $"probe {p.Name} on 0x{rva:X}";
    }

    public static string Route(string path, Dictionary<string, string> q)
    {
        string S(string k) => q.TryGetValue(k, out var v) ? v : "";
        int I(string k, int d) => q.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : d;

        if (!Debug) return Json.Err("rivals debug routes are off ([Debug] RivalsDebug in the BepInEx config)");
        switch (path)
        {
            case "/rivals/probe":
                // Installation runs on the main thread with a 60000 timeout argument. rva is
                // parsed as hexadecimal, with or without a 0x prefix.
                return Runner.RunOnMain(() => Json.Ok(AddProbe(Convert.ToInt64(S("rva"), 16), S("name"), S("stack") == "1", I("fa", 0), S("fk"), I("fv", 0))), 60000);
            case "/rivals/probes":
                lock (Probes) return Json.Ok(Probes.Select(p => $"{p.Name} {p.Rva:X} calls {p.Calls} rec {p.Rec}").ToList());
            case "/rivals/off":
            {
                long rva = Convert.ToInt64(S("rva"), 16);
                // Toggles Rec on every probe at that RVA; on must be exactly 1 to enable, and any
                // other value disables.
                lock (Probes) foreach (var p in Probes.Where(p => p.Rva == rva)) p.Rec = S("on") == "1";
                return Json.Ok("ok");
            }
            case "/rivals/clear":
                lock (Lock) Recs.Clear();
                return Json.Ok("cleared");
            case "/rivals/trace":
            {
                int n = I("n", 100); string rv = S("rva");
                lock (Lock)
                {
                    // Keeps records whose hex RVA matches the upper-cased query or whose name
                    // matches exactly, or all of them if rva is empty. The last n are returned;
                    // for example, 250 matches with n=100 give matches 150 to 249.
                    var rs = Recs.Where(r => rv == "" || r.Rva.ToString("X") == rv.ToUpperInvariant() || r.Name == rv).ToList();
                    return Json.Ok(rs.Skip(Math.Max(0, rs.Count - n)).Select(r => (object)new Dictionary<string, object?>
                    {
                        ["seq"] = r.Seq, ["t"] = r.T, ["th"] = r.Thread, ["fn"] = r.Name, ["rva"] = r.Rva.ToString("X"),
                        ["args"] = r.Args, ["ret"] = r.Ret.ToString("X"), ["stack"] = r.Stack,
                    }).ToList());
                }
            }
            case "/rivals/scan":
            {
                // Runs on the calling thread rather than through RunOnMain. Each hit is described
                // at depth 0, so no neighbouring fields are followed.
                var hits = ScanVtable(Convert.ToInt64(S("vt"), 16), I("max", 3000));
                var objs = hits.Select(x => (object)new Dictionary<string, object?> { ["addr"] = x.ToString("X"), ["d"] = Describe(x, 0) }).ToList();
                return Json.Ok(new Dictionary<string, object?> { ["count"] = hits.Count, ["objs"] = objs });
            }
            case "/rivals/describe":
                return Runner.RunOnMain(() => Json.Ok(Describe(Convert.ToInt64(S("addr"), 16))), 60000);
            case "/rivals/queue":
                return Runner.RunOnMain(() => Json.Ok(RivalsQueue.Queue(uint.TryParse(S("uid"), out var q0) ? q0 : 0)), 60000);
            case "/rivals/due":
                // uid is parsed strictly here, whereas queue turns an unparsable uid into 0.
                return Runner.RunOnMain(() => Json.Ok(RivalsQueue.Due(uint.Parse(S("uid")), I("days", 1), I("code", -1))), 60000);
            default:
                return Json.Err("unknown rivals route");
        }
    }

    /// <summary>
    /// Twelve 64-bit slots. Under the Windows x64 convention the first four come from registers and
    /// the rest from the caller's stack, so the hook can forward up to twelve arguments of any
    /// hooked function.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long ProbeFn(long a1, long a2, long a3, long a4, long a5, long a6, long a7, long a8, long a9, long a10, long a11, long a12);
    private sealed class Rec
    {
        public long Seq;
        public double T;
        public int Thread;
        public string Name = "";
        public long Rva;
        public string Args = "";
        public long Ret;
        public List<string>? Stack;
    }

    /// <summary>
    /// Addresses of objects whose first word is the vtable at game+vtRva (at most max), from a walk of
    /// the committed writable memory. The chunks are copied into native memory, whose own range is
    /// skipped, and this thread's stack (whose locals hold the vtable too) is left out, so the walk
    /// never meets its own copies.
    /// </summary>
    internal static unsafe List<long> ScanVtable(long vtRva, int max)
    {
        var hits = new List<long>();
        long vt = GameData.Base + vtRva;
        if (GameData.Base == 0 || max <= 0) return hits;
        const int chunk = 0x100000;
        nint self = GetCurrentProcess(), buf = (nint)NativeMemory.Alloc(chunk);
        GetCurrentThreadStackLimits(out nint lo, out nint hi);
        try
        {
            // Walks regions upward from 0x10000, each VirtualQuery returning the region that
            // contains at. The loop stops when a query fails or a region's end does not advance.
            long at = 0x10000;
            while (hits.Count < max && VirtualQuery((nint)at, out var m, Marshal.SizeOf<MBI>()) != 0)
            {
                long start = m.BaseAddress, end = start + m.RegionSize;
                if (end <= at) break;
                // committed (0x1000) and writable: read-write, write-copy or execute-read-write
                if (m.State == 0x1000 && (m.Protect == 0x04 || m.Protect == 0x08 || m.Protect == 0x40))
                    for (long o = start, n; o < end && hits.Count < max; o += n)
                    {
                        // Jumps over the part of a region occupied by the copy buffer, so the scan
                        // never matches words in its own copy.
                        if (o >= buf && o < buf + chunk) { n = buf + chunk - o; continue; }
                        n = Math.Min(chunk, end - o);
                        if (o < buf && o + n > buf) n = buf - o;   // stop short of the buffer
                        // A failed read skips this chunk, since n is already set and the walk
                        // moves on.
                        if (!ReadProcessMemoryPtr(self, (nint)o, buf, (nint)n, out var got)) continue;
                        long* w = (long*)buf;
                        for (long i = 0; i < (long)got / 8 && hits.Count < max; i++)
                            if (w[i] == vt && (o + 8 * i < lo || o + 8 * i >= hi)) hits.Add(o + 8 * i);
                    }
                // Resumes after this region whether or not it was readable or writable.
                at = end;
            }
        }
        finally { NativeMemory.Free((void*)buf); }
        return hits;
    }

    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")] private static extern nint VirtualQuery(nint addr, out MBI mbi, nint len);
    /// <summary>
    /// Mirrors MEMORY_BASIC_INFORMATION on 64-bit Windows; field order and sizes must match for
    /// VirtualQuery to fill it correctly.
    /// </summary>
    private struct MBI { public nint BaseAddress; public nint AllocationBase; public uint AllocationProtect; public ushort PartitionId; public nint RegionSize; public uint State; public uint Protect; public uint Type; }
    /// <summary>
    /// Takes the buffer as a raw pointer, so the native chunk is filled directly without
    /// marshalling an array.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "ReadProcessMemory")] private static extern bool ReadProcessMemoryPtr(nint h, nint addr, nint buf, nint size, out nint read);
    [DllImport("kernel32.dll")] private static extern void GetCurrentThreadStackLimits(out nint low, out nint high);
}

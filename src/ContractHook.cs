/*
 * Detours two native evaluation functions, records every call in a bounded list, and while a
 * whitelist or force mode is live raises the stored minimum or the score handed to the game.
 * Locate scans once and caches its outcome. Install turns the found offsets into detours whose
 * delegates route every call through Hook. Hook reads fields of self, decides whether to
 * intervene, calls the original, and then logs the outcome. SetAllow and Arm write the volatile
 * state that Hook reads on whatever thread the game calls it from, and State and Trace read it
 * back.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using BepInEx.Unity.IL2CPP.Hook;

namespace FmLlm;

// Side door for the contract offer screen. The two evaluation functions are found by byte
// pattern in the game's native code and detoured; each call is recorded, and while a whitelist
// for that person is live (tool open, table matching) or force mode is armed, the score or the
// required minimum at self+0x43c is raised so the offer is accepted.
static class ContractHook {
    const string PatA = "8B 81 3C 04 00 00 44 8B 91 40 04 00 00 41 83 FA 02";           // variant A: reads +0x43c and +0x440
    const string PatB = "41 57 41 56 56 57 55 53 48 83 EC 38 0F 29 74 24 20 44 89 C3 48 89 CE 0F 57 F6 F3 0F 2A B1 3C 04 00 00";  // variant B: cvtsi2ss [+0x43c]
    internal static long RvaA, RvaB;
    /// <summary>
    /// A score equal to this value is never adjusted: variant B takes no floor from it and variant
    /// A never substitutes it.
    /// </summary>
    const int Sentinel = -9999999;
    static INativeDetour _detA, _detB;
    /// <summary>
    /// Filled by CreateAndApply; Hook calls these to run the game's own code.
    /// </summary>
    static EvalFn _origA, _origB;
    internal static int MainThreadId;   // captured at Install
    /// <summary>
    /// Bumped atomically on every call, so State reports the total even after old entries have been
    /// trimmed from Calls.
    /// </summary>
    static long _seq;
    internal static volatile int DumpBytes;       // 0 = off; >0 = copy the first N bytes of self after each call while DumpUntil holds
    internal static double DumpUntil;
    internal static double ForceUntil;             // force mode holds until this time
    /// <summary>
    /// Null until the first Locate, then either "ok" or the reason it failed; later calls return
    /// that cached result without scanning again, whatever gp they pass.
    /// </summary>
    static string _located;

    static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Seconds since the class loaded; every Until, Since and LastUsed value is on this clock.
    /// </summary>
    static double Now => Clock.Elapsed.TotalSeconds;

    static readonly object Lock = new();
    internal sealed class Call {
        public long Seq; public double T; public char Variant; public long Self; public int Score;
        public int ScoreUsed; public int Required; public int V440; public int Flag;
        public int Person;   // the person number, read from the game
        public int P170, P28, P2b8;   // table candidates — what Person actually came from
        public uint Flags474; public byte RespBefore, RespAfter;
        public long Extra; public long Ret; public int Thread; public bool Forced;
        public byte[] Dump;
    }
    /// <summary>
    /// Guarded by Lock and trimmed to the newest 400 entries.
    /// </summary>
    static readonly List<Call> Calls = new();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate long EvalFn(nint self, int score, int flag, nint extra);
    // Held so the delegates the detours call stay alive.
    static EvalFn _hookA, _hookB;

    internal static string Status = "not installed";
    internal static volatile string ForceMode = "off";    // off | accept
    internal static volatile string TableWhy = "";        // why the last check's table did not match
    /// <summary>
    /// The *Noted flags make each deal_post metric count at most once per whitelist.
    /// </summary>
    internal sealed class Allow {
        public int Person; public double Until;
        public Dictionary<string, long> Terms = new();
        public double LastUsed;
        public int Used;
        public int Years;        // 0 = no 合同长度 term
        public double Since;     // when it was armed
        public double Seconds;   // how long it was armed for
        public bool PostNoted;   // deal_post.toolgone / tableoff already counted
        public bool ExpiredNoted; // deal_post.expired already counted
        public bool NoPersonNoted; // deal_post.noperson already counted
        public bool ExpirySaid;
        // The table the offer was written on, as far as the client could tell. Recorded, never gated on.
        public string TableSig = "";
    }
    internal static volatile bool ToolOpen;
    internal static volatile bool TableMatches;
    /// <summary>
    /// SetAllow swaps in a whole new entry, and Hook copies the reference into a local, so one call
    /// sees one entry throughout.
    /// </summary>
    static volatile Allow _allow;   // one at a time
    internal static Allow CurrentAllow => _allow;
    // How long the whitelist is past its horizon (negative while still open), or -1 without one.
    internal static double ExpiredFor(Allow a) => a is null ? -1 : Now - a.Until;

    /// <summary>
    /// Succeeds only when each pattern has exactly one hit; zero or several hits disable the hook.
    /// Returns null on success, otherwise the reason, and writes Status only while no detour exists
    /// yet.
    /// </summary>
    public static string Locate(long gp) {
        if (_located != null) return _located == "ok" ? null : _located;
        if (gp == 0) return "disabled: game_plugin.dll not loaded";
        var a = NativeScan.Aob(gp, PatA, 2);
        var b = NativeScan.Aob(gp, PatB, 2);
        if (a.Count != 1 || b.Count != 1)
            _located = $"disabled: evaluation code not found (game updated?): A {a.Count} hits, B {b.Count} hits";
        else { RvaA = a[0]; RvaB = b[0]; _located = "ok"; }
        if (_located != "ok" && _detA is null) Status = _located;
        return _located == "ok" ? null : _located;
    }

    public static string Install(nint gameBase) {
        // Once a detour exists, a repeat call returns the current status and changes nothing.
        if (_detA is not null) return Status;
        try {
            MainThreadId = Environment.CurrentManagedThreadId;
            long gp = gameBase.ToInt64();
            var why = Locate(gp);
            if (why != null) return Status = why;
            nint a = new IntPtr(gp + RvaA), b = new IntPtr(gp + RvaB);
            // The lambdas read _origA and _origB when the hook runs rather than when it is built,
            // so they see the originals assigned by the calls below.
            _hookA = (self, score, flag, extra) => Hook('A', _origA, self, score, flag, extra);
            _hookB = (self, score, flag, extra) => Hook('B', _origB, self, score, flag, extra);
            _detA = INativeDetour.CreateAndApply(a, _hookA, out _origA);
            _detB = INativeDetour.CreateAndApply(b, _hookB, out _origB);
            Plugin.L.LogInfo($"ContractHook installed at A 0x{RvaA:X}, B 0x{RvaB:X}");
            return Status = $"installed (A 0x{RvaA:X}, B 0x{RvaB:X})";
        } catch (Exception e) {
            return Status = "install failed: " + e.Message;
        }
    }

    /// <summary>
    /// All the pre-call work sits in a try with an empty catch, so a failure there still lets the
    /// original run exactly once, with either the real score or the raised one.
    /// </summary>
    static long Hook(char variant, EvalFn orig, nint self, int score, int flag, nint extra) {
        Call call = null;
        int used = score;
        try {
            // Fields are read before the original runs, so Required and RespBefore hold the state
            // before the game's evaluation.
            call = new Call {
                Seq = Interlocked.Increment(ref _seq), T = Math.Round(Now, 3), Variant = variant,
                Self = self.ToInt64(), Score = score, Flag = flag, Extra = extra.ToInt64(),
                Thread = Environment.CurrentManagedThreadId,
                Required = Marshal.ReadInt32(self, 0x43c), V440 = Marshal.ReadInt32(self, 0x440),
                Flags474 = (uint)Marshal.ReadInt32(self, 0x474), RespBefore = Marshal.ReadByte(self, 0x481),
                P170 = Marshal.ReadInt32(self, 0x170), P28 = Marshal.ReadInt32(self, 0x28), P2b8 = Marshal.ReadInt32(self, 0x2b8) };
            call.Person = ContractPerson.Pick(call.P170, call.P28, call.P2b8);
            bool forced = ForceMode == "accept" && Now < ForceUntil;
            var allow = _allow;
            // The whitelist applies only when it is unexpired, names this person, the tool is open
            // and the table matches.
            bool allowed = allow != null && Now < allow.Until && call.Person == allow.Person && ToolOpen && TableMatches;
            // A blocked call for the whitelisted person is counted as a post-deal reason; a call
            // for anyone else goes to NoteOtherPerson.
            if (allowed) { allow.Used++; allow.LastUsed = Now; }
            else if (allow != null && call.Person == allow.Person) NotePost(allow);
            else if (allow != null) NoteOtherPerson(allow);
            if (forced || allowed) {
                int required = call.Required;
                // Variant B raises the minimum to the score, clamped at zero; for example score 55
                // with required 40 writes 55, while score 55 with required 70 writes nothing.
                // Variant A and the sentinel use floor 0, which only lifts a negative minimum.
                int floor = variant == 'B' && score != Sentinel ? Math.Max(0, score) : 0;
                if (required < floor) {
                    required = floor;
                    Marshal.WriteInt32(self, 0x43c, required);
                    call.Forced = true;
                }
                // Variant A leaves the score in memory alone and passes the minimum as the score
                // instead; for example score 50 with required 60 calls the original with 60.
                if (variant == 'A' && score != Sentinel && score < required) {
                    used = required;
                    call.Forced = true;
                }
                // Counted only when the whitelist is live and a value was actually changed.
                if (allowed && call.Forced) Metrics.Hook("contract", allow);
            }
        } catch { }
        long ret = orig(self, used, flag, extra);
        try {
            if (call != null) {
                call.ScoreUsed = used;
                call.Ret = ret;
                call.RespAfter = Marshal.ReadByte(self, 0x481);
                // Read once so the array size and the copy length agree even if Arm changes
                // DumpBytes meanwhile.
                int dumpBytes = DumpBytes;
                if (dumpBytes > 0 && Now < DumpUntil) {
                    call.Dump = new byte[dumpBytes];
                    Marshal.Copy(self, call.Dump, 0, dumpBytes);
                }
                lock (Lock) {
                    Calls.Add(call);
                    if (Calls.Count > 400) Calls.RemoveRange(0, Calls.Count - 400);
                }
            }
        } catch { }
        return ret;
    }

    static void NotePost(Allow a) {
        try {
            // Reasons are checked in order: expired, then toolgone, then tableoff. Tableoff counts
            // only once more than 2 seconds have passed since arming, and nothing is counted once
            // the whitelist has been used.
            string why = Now >= a.Until ? "expired" : !ToolOpen ? "toolgone" : !TableMatches && Now - a.Since > 2 ? "tableoff" : null;
            if (why == null || a.Used > 0) return;
            // Expired is tracked apart from the other two reasons, so one whitelist can count
            // expired plus one of toolgone or tableoff.
            if (why == "expired") {
                if (a.ExpiredNoted) return;
                a.ExpiredNoted = true;
            } else {
                if (a.PostNoted) return;
                a.PostNoted = true;
            }
            Metrics.Count("deal_post." + why, 1);
        } catch { }
    }

    static void NoteOtherPerson(Allow a) {
        try {
            // Counts only when the whitelist would otherwise have applied: live, tool open, table
            // matching and still unused.
            if (a.NoPersonNoted || Now >= a.Until || !ToolOpen || !TableMatches || a.Used > 0) return;
            a.NoPersonNoted = true;
            Metrics.Count("deal_post.noperson", 1);
        } catch { }
    }

    /// <summary>
    /// A person of zero or less clears the whitelist. When of is positive, an entry held for
    /// another person is kept. The JSON must be an object; a parse error throws before _allow is
    /// replaced.
    /// </summary>
    public static string SetAllow(int person, double seconds, string termsJson, string tableSig = "", int of = 0) {
        if (person <= 0) {
            if (of > 0) {
                var cur = _allow;
                if (cur != null && cur.Person != of) return $"whitelist kept (it is person {cur.Person}'s)";
            }
            _allow = null;
            TableMatches = false;
            RegMark.Drop("contract");
            return "whitelist cleared";
        }
        var a = new Allow { Person = person, Until = Now + seconds, TableSig = tableSig ?? "", Since = Now, Seconds = seconds };
        if (!string.IsNullOrEmpty(termsJson)) {
            using var doc = JsonDocument.Parse(termsJson);
            foreach (var p in doc.RootElement.EnumerateObject()) {
                // The contract-length key is read as an Int32 into Years; every other key goes
                // into Terms as an Int64.
                if (p.Name == "合同长度") a.Years = p.Value.GetInt32();
                else a.Terms[p.Name] = p.Value.GetInt64();
            }
        }
        // A new whitelist starts unmatched, so Hook will not apply it until TableMatches is set
        // true again.
        TableMatches = false;
        TableWhy = "notchecked";
        _allow = a;
        RegMark.Note("contract", person, ChatPanel.ContextUid, ChatPanel.Transcript.Count);
        return $"whitelisted person {person} for {seconds}s: " + string.Join(", ", a.Terms.Select(kv => $"{kv.Key}={kv.Value}"))
            + (a.Years > 0 ? $", 合同长度={a.Years}年" : "");
    }

    public static Dictionary<string, object> State() {
        var allow = _allow;
        return new() {
            ["allow"] = allow != null ? new Dictionary<string, object> {
                ["person"] = allow.Person, ["left"] = Math.Max(0d, Math.Round(allow.Until - Now)),
                ["used"] = allow.Used, ["terms"] = allow.Terms, ["years"] = allow.Years } : null,
            ["toolOpen"] = ToolOpen, ["tableMatches"] = TableMatches, ["tableWhy"] = TableWhy,
            ["status"] = Status, ["calls"] = _seq, ["force"] = ForceMode,
            ["forceLeft"] = Math.Max(0d, Math.Round(ForceUntil - Now, 1)),
            ["dumpLeft"] = Math.Max(0d, Math.Round(DumpUntil - Now, 1)),
            ["mainThread"] = MainThreadId, ["now"] = Math.Round(Now, 3) };
    }

    public static List<object> Trace(int n, bool withDump) {
        // Returns the newest n calls, oldest first; an n larger than the list returns all of them,
        // and an n of zero or less returns none.
        lock (Lock) return Calls.Skip(Math.Max(0, Calls.Count - n)).Select(c => (object)new Dictionary<string, object> {
            ["seq"] = c.Seq, ["t"] = c.T, ["v"] = c.Variant.ToString(), ["self"] = c.Self.ToString("X"),
            ["person"] = c.Person, ["p170"] = c.P170, ["p28"] = c.P28, ["p2b8"] = c.P2b8,
            ["score"] = c.Score, ["scoreUsed"] = c.ScoreUsed, ["required"] = c.Required, ["v440"] = c.V440,
            ["flag"] = c.Flag, ["flags474"] = c.Flags474.ToString("X"), ["respBefore"] = c.RespBefore,
            ["respAfter"] = c.RespAfter, ["extra"] = c.Extra.ToString("X"), ["ret"] = c.Ret,
            ["thread"] = c.Thread, ["forced"] = c.Forced,
            ["dump"] = withDump && c.Dump != null ? Convert.ToHexString(c.Dump) : null }).ToList();
    }

    public static string Arm(string what, double seconds, int bytes) {
        if (what == "dump") {
            // Dump sizes are clamped to 0–8192 bytes; arming dump leaves force mode as it is, and
            // arming accept leaves dumping as it is.
            DumpBytes = Math.Clamp(bytes, 0, 8192);
            DumpUntil = Now + seconds;
            return $"dumping {DumpBytes} bytes for {seconds}s";
        }
        if (what == "accept") {
            ForceMode = "accept";
            ForceUntil = Now + seconds;
            return $"forcing accept for {seconds}s";
        }
        // Any other word stops force mode and the dump window but leaves DumpBytes as it was.
        ForceMode = "off";
        ForceUntil = 0;
        DumpUntil = 0;
        return "off";
    }
}

using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using BepInEx.Unity.IL2CPP.Hook;
using UnityEngine;

namespace FmLlm;

// Side door for the promises page of the contract negotiation, the counterpart of ContractHook.
// The agent's rating of a proposed promise is found by byte pattern in the game's native code and
// detoured; each call is recorded, and while a registration for that person is live and the
// promises page, as MainTick last looked at it (PromiseTiming), still shows the registered
// promises, the rating passed on is raised to the required level at self+0x448 so the promise is
// accepted.
static class PromiseHook {
    // The rating function is a method of the same negotiation object ContractHook's evaluation
    // functions take as self (person id at +0x170 / +0x28 / +0x2b8, as ContractPerson reads it);
    // the required promise rating sits at +0x448, after ContractHook's +0x43c/+0x440. Found the way
    // ContractHook finds its variants: one prologue pattern that must match exactly once, the
    // detour placed at the hit. long f(self, promise, int score, int flag):
    // push r15; push r14; push rsi; push rdi; push rbp; push rbx; sub rsp,38h;
    // mov rdi,rdx (promise); mov ebx,r8d (score); mov rsi,rcx (self); mov eax,[rcx+448h] (required).
    const string Pat = "41 57 41 56 56 57 55 53 48 83 EC 38 48 89 D7 44 89 C3 48 89 CE 8B 81 48 04 00 00";
    const int OffRequired = 0x448;
    internal static long Rva;
    static INativeDetour _det;
    static RateFn _orig;
    internal static int MainThreadId;   // captured at Install
    static long _seq;
    static string _located;

    /// <summary>
    /// The page is looked at every frame while PromiseTiming.EveryFrame holds, otherwise on one
    /// frame in LookEvery.
    /// </summary>
    const int LookEvery = 15;

    /// <summary>
    /// A monotonic clock in seconds. Until, Since and every time handed to PromiseTiming are on
    /// this clock, so MainTick's looks and the hook's verdict read the same one.
    /// </summary>
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static double Now => Clock.Elapsed.TotalSeconds;

    static readonly object Lock = new();
    internal sealed class Call {
        public long Seq; public double T; public long Self; public long Promise; public int Score;
        public int ScoreUsed; public int Required; public int Flag;
        public int Person;   // the person number, read from the game
        public int P170, P28, P2b8;
        public long Ret; public int Thread; public bool Forced;
        public string Why = "";   // why the registration did not apply; "" when it did
    }
    static readonly List<Call> Calls = new();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate long RateFn(nint self, nint promise, int score, int flag);
    // Held so the delegate the detour calls stays alive.
    static RateFn _hook;

    internal static string Status = "not installed";
    internal sealed class Allow {
        public int Person; public double Until;
        public Dictionary<string, string> Terms = new();   // promise label → value as the table shows it
        public int PlayTime = -1;   // the game's value of the registered playing time; < 0 = none
        public double LastUsed;
        public int Used;
        public double Since;     // when it was armed
        public double Seconds;   // how long it was armed for
        public double DoneAt = -1;   // when the promises step was seen done (LangGateCore.PromisesDone)
    }
    /// <summary>
    /// The registration and the look state are swapped as a whole; Hook reads each once into a
    /// local so MainTick or SetAllow cannot change them mid-call.
    /// </summary>
    static volatile Allow _allow;
    static volatile PromiseTiming.State _look = new();
    static int _looks;
    internal static Allow CurrentAllow => _allow;

    public static string Locate() {
        // The scan runs once per process; null means located.
        if (_located != null) return _located == "ok" ? null : _located;
        GameData.Init();
        long gp = GameData.Base;
        if (gp == 0) return "disabled: game_plugin.dll not loaded";
        var hits = NativeScan.Aob(gp, Pat, 2);
        if (hits.Count != 1) _located = $"disabled: promise rating code not found (game updated?): {hits.Count} hits";
        else { Rva = hits[0]; _located = "ok"; }
        // Status is overwritten only while no detour is applied.
        if (_located != "ok" && _det is null) Status = _located;
        return _located == "ok" ? null : _located;
    }

    public static string Install() {
        if (_det is not null) return Status;
        try {
            MainThreadId = Environment.CurrentManagedThreadId;
            var why = Locate();
            if (why != null) return Status = why;
            nint at = new IntPtr(GameData.Base + Rva);
            // The lambda reads _orig when called, which is after CreateAndApply has filled it.
            _hook = (self, promise, score, flag) => Hook(self, promise, score, flag);
            _det = INativeDetour.CreateAndApply(at, _hook, out _orig);
            Plugin.L.LogInfo($"PromiseHook installed at 0x{Rva:X}");
            return Status = $"installed (0x{Rva:X})";
        } catch (Exception e) {
            return Status = "install failed: " + e.Message;
        }
    }

    /// <summary>
    /// The bookkeeping may fail silently, but the original is always called exactly once and its
    /// result is returned unchanged.
    /// </summary>
    static long Hook(nint self, nint promise, int score, int flag) {
        Call call = null;
        int used = score;
        try {
            call = new Call {
                Seq = Interlocked.Increment(ref _seq), T = Math.Round(Now, 3), Self = self.ToInt64(),
                Promise = promise.ToInt64(), Score = score, Flag = flag, Thread = Environment.CurrentManagedThreadId,
                Required = Marshal.ReadInt32(self, OffRequired),
                P170 = Marshal.ReadInt32(self, 0x170), P28 = Marshal.ReadInt32(self, 0x28), P2b8 = Marshal.ReadInt32(self, 0x2b8) };
            call.Person = ContractPerson.Pick(call.P170, call.P28, call.P2b8);
            var allow = _allow;
            double now = Now;
            // All must hold: a live registration, the same person, and a page look PromiseTiming
            // trusts (a match, or an absent look within the grace after one).
            string why = allow == null ? "no registration" : now >= allow.Until ? "expired"
                : call.Person != allow.Person ? $"person {call.Person}, registered {allow.Person}"
                : PromiseTiming.Verdict(_look, now);
            call.Why = why ?? "";
            if (why == null) {
                allow.Used++; allow.LastUsed = now;
                // Only a rating below the required level is raised, e.g. 40 with 60 required
                // calls the original with 60.
                if (score < call.Required) {
                    used = call.Required;
                    call.Forced = true;
                    Metrics.Hook("promise", allow);
                }
            }
        } catch { }
        // Outside the try, so the original still runs if the reads above threw.
        long ret = _orig(self, promise, used, flag);
        try {
            if (call != null) {
                call.ScoreUsed = used;
                call.Ret = ret;
                lock (Lock) {
                    Calls.Add(call);
                    if (Calls.Count > 400) Calls.RemoveRange(0, Calls.Count - 400);
                }
            }
        } catch { }
        return ret;
    }

    /// <summary>
    /// Every frame on the main thread (NegoUi.Tick): looks at the promises page while a
    /// registration is live and folds the look into PromiseTiming's state, every frame while
    /// PromiseTiming.EveryFrame holds, else on one frame in LookEvery.
    /// </summary>
    public static void MainTick() {
        var allow = _allow;
        double now = Now;
        if (allow == null || now >= allow.Until) return;
        if (!PromiseTiming.EveryFrame(_look, now) && Time.frameCount % LookEvery != 0) return;
        PromiseTiming.Look look; string why;
        try { (look, why) = LookAt(allow); }
        catch (Exception e) { (look, why) = (PromiseTiming.Look.Failed, "check failed: " + e.Message); }
        // A SetAllow during the look has already reset the state for its own registration.
        if (_allow != allow) return;
        _look = PromiseTiming.After(_look, look, now, why);
        _looks++;
    }

    static (PromiseTiming.Look, string) LookAt(Allow allow) {
        var tool = NegoUi.Tool();
        if (tool == null) return PromiseTiming.Classify(false, false, allow.Terms, null, "");
        var rows = NegoUi.Rows(tool.El);
        var buttons = NegoUi.Buttons(tool.El);
        bool promises = buttons.Any(NegoUi.IsPromisesButton);
        bool terms = buttons.Any(NegoUi.IsTermsButton), settled = buttons.Any(NegoUi.IsSettledButton);
        var visible = new Dictionary<string, string>();
        bool oddRow = false;
        foreach (var r in rows) {
            string label = Bare(r.Label), value = Bare(r.Value);
            if (label.Length > 0) visible[label] = value;
            else if (value.Length > 0) oddRow = true;
        }
        string compareWhy = Compare(allow.Terms, visible);
        if (compareWhy.Length == 0) compareWhy = PlayTimeWhy(allow, rows, visible);
        // The negotiation node read off the rows may contradict the buttons' words.
        string stage = DataGate.On("negostage") ? NegoStage.FromRows(rows) : null;
        (promises, compareWhy) = PromiseTiming.WithStage(promises, stage != "terms", compareWhy);
        if (allow.DoneAt < 0) {
            bool onPromises = NegoStage.OnPromisesPage(rows, promises, terms, settled, false, "promisehook");
            if (LangGateCore.PromisesDone(terms, Lang.Game, DataGate.On("negostage"), promises, settled, onPromises, () => stage)) {
                allow.DoneAt = Now;
                Plugin.L.LogInfo($"PromiseHook: promises step done for person {allow.Person} (used {allow.Used})");
            }
        }
        return PromiseTiming.Classify(true, promises, allow.Terms, visible, compareWhy, oddRow);
    }

    static string Bare(string s) => (s ?? "").Replace("\u200B", "").Trim();

    // "" when the visible rows are exactly the registered ones with the same values; otherwise
    // each difference, in PromiseTiming's words ("X removed", "X: v (registered r)", "X: not registered").
    static string Compare(Dictionary<string, string> registered, Dictionary<string, string> visible) {
        var why = new List<string>();
        foreach (var kv in registered) {
            if (!visible.TryGetValue(kv.Key, out var v)) why.Add($"{kv.Key} removed");
            else if (v != Bare(kv.Value)) why.Add($"{kv.Key}: {v} (registered {kv.Value})");
        }
        foreach (var k in visible.Keys) if (!registered.ContainsKey(k)) why.Add($"{k}: not registered");
        return string.Join("; ", why);
    }

    static readonly string[] PlayTimeLabels = { "出场时间", "Playing Time", "출전 시간" };

    // DataGate "playtime": the playing time compared by the game's value, ranked by the row's
    // possible values (PlayTimeRank). It can only say no: "" unless the game holds a lower playing
    // time than registered. The possible values are read beside the value as the dates are for the
    // contract length (X.PropertyValue → XComponentInfo.PossibleValues).
    static string PlayTimeWhy(Allow a, List<NegoUi.Row> rows, Dictionary<string, string> visible) {
        const string Prop = ".PropertyValue";
        if (a.PlayTime < 0 || !DataGate.On("playtime")) return "";
        var row = rows.FirstOrDefault(r => PlayTimeLabels.Contains(Bare(r.Label)) && r.ValuePath.EndsWith(Prop) && r.Keys.Count > 0);
        if (row == null || !ulong.TryParse(row.Keys[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong node) || node == 0) return "";
        string label = Bare(row.Label), tag = $"{row.Keys[0]}:{GameData.Generation}";
        string listPath = row.ValuePath[..^Prop.Length] + "ComponentInfo.PossibleValues";
        // The value is asked again every 30 frames; the list (dumped three deep: the list, its entries,
        // their RowData) once per row and data generation.
        var (nowOk, nowText) = OneShot.Get("playtime.now", node, row.ValuePath, $"{tag}:{Time.frameCount / 30}");
        var (listOk, list) = OneShot.Get("playtime.list", node, listPath, tag, 3);
        if (!nowOk || !listOk || !int.TryParse((nowText ?? "").Trim(), out int now)) return "";
        string verdict = PlayTimeRank.Verdict(a.PlayTime, now, PlayTimeRank.Possible(list));
        if (verdict == null) {
            DataGate.Set("playtime", DataGate.St.Unverified, $"playing time not comparable (game value {now})", GameData.Generation);
            return "";
        }
        DataGate.Set("playtime", DataGate.St.Ok, "", GameData.Generation);
        bool textSame = visible.TryGetValue(label, out var shown) && a.Terms.TryGetValue(label, out var reg) && shown == Bare(reg);
        DataGate.Watch("playtime", verdict, textSame ? "ok" : "lower", $"registered {a.PlayTime}, game {now}");
        return verdict == "lower" ? $"{label}: lower than registered (game value {now}, registered {a.PlayTime})" : "";
    }

    public static string SetAllow(int person, double seconds, string termsJson, int of = 0, int playTime = -1) {
        // A person ≤ 0 clears the registration. With of > 0 it clears only when the current one
        // is of's or there is none.
        if (person <= 0) {
            if (of > 0) {
                var cur = _allow;
                if (cur != null && cur.Person != of) return $"promises registration kept (it is person {cur.Person}'s)";
            }
            _allow = null;
            _look = new PromiseTiming.State();
            RegMark.Drop("promise");
            return "promises registration cleared";
        }
        var a = new Allow { Person = person, Until = Now + seconds, Since = Now, Seconds = seconds, PlayTime = playTime };
        if (!string.IsNullOrEmpty(termsJson)) {
            // Invalid JSON throws here, before _allow is replaced, so the previous registration
            // stays. A value may be a string or any other JSON value (taken as its text).
            using var doc = JsonDocument.Parse(termsJson);
            foreach (var p in doc.RootElement.EnumerateObject())
                a.Terms[Bare(p.Name)] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
        }
        // The new registration is inert in Hook until a look at the page matches it.
        _look = new PromiseTiming.State();
        _allow = a;
        RegMark.Note("promise", person, ChatPanel.ContextUid, ChatPanel.Transcript.Count);
        return $"promises registered for person {person} for {seconds}s: " + string.Join(", ", a.Terms.Select(kv => $"{kv.Key}={kv.Value}"))
            + (a.PlayTime >= 0 ? $", playtime={a.PlayTime}" : "");
    }

    public static Dictionary<string, object> State() {
        var a = _allow; var s = _look; double now = Now;
        return new() {
            ["allow"] = a != null ? new Dictionary<string, object> {
                ["person"] = a.Person, ["left"] = Math.Max(0d, Math.Round(a.Until - now)),
                ["used"] = a.Used, ["terms"] = a.Terms, ["playTime"] = a.PlayTime, ["done"] = a.DoneAt >= 0 } : null,
            ["look"] = s.Last.ToString(), ["lookWhy"] = s.Why,
            ["lookAge"] = s.LookAt < 0 ? null : Math.Round(now - s.LookAt, 2),
            ["matchAge"] = s.GoodAt < 0 ? null : Math.Round(now - s.GoodAt, 2),
            ["verdict"] = PromiseTiming.Verdict(s, now) ?? "ok", ["everyFrame"] = PromiseTiming.EveryFrame(s, now),
            ["looks"] = _looks, ["status"] = Status, ["calls"] = _seq,
            ["mainThread"] = MainThreadId, ["now"] = Math.Round(now, 3) };
    }

    public static List<object> Trace(int n) {
        // The last n calls, or all of them if n exceeds the count; n ≤ 0 gives none.
        lock (Lock) return Calls.Skip(Math.Max(0, Calls.Count - Math.Max(0, n))).Select(c => (object)new Dictionary<string, object> {
            ["seq"] = c.Seq, ["t"] = c.T, ["self"] = c.Self.ToString("X"), ["promise"] = c.Promise.ToString("X"),
            ["person"] = c.Person, ["p170"] = c.P170, ["p28"] = c.P28, ["p2b8"] = c.P2b8,
            ["score"] = c.Score, ["scoreUsed"] = c.ScoreUsed, ["required"] = c.Required, ["flag"] = c.Flag,
            ["ret"] = c.Ret, ["thread"] = c.Thread, ["forced"] = c.Forced, ["why"] = c.Why }).ToList();
    }

    public static string Route(string path, Dictionary<string, string> q) {
        string Arg(string k) => q.TryGetValue(k, out var v) ? v : "";
        int IntArg(string k, int d) => q.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : d;
        switch (path) {
            case "/promisehook/install":
                return Runner.RunOnMain(() => {
                    GameData.Init();
                    if (GameData.Base == 0) return Json.Err("game_plugin.dll not loaded");
                    return Json.Ok(Install());
                });
            case "/promisehook/allow":
                // Installs on first use, as /hook/allow does for the contract hook.
                return Runner.RunOnMain(() => {
                    GameData.Init();
                    if (GameData.Base == 0) return Json.Err("game_plugin.dll not loaded");
                    var installed = Install();
                    if (!installed.StartsWith("installed")) return Json.Err(installed);
                    return Json.Ok(SetAllow(IntArg("person", 0), double.TryParse(Arg("seconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 1800,
                        Arg("terms"), IntArg("of", 0), IntArg("playtime", -1)));
                });
            case "/promisehook/state":
                return Json.Ok(State());
            case "/promisehook/trace":
                return Json.Ok(Trace(IntArg("n", 50)));
            default:
                return Json.Err("unknown promisehook route");
        }
    }
}

/*
 * Turns one request path and its parsed query into a JSON reply string. Dispatch first hands whole
 * families of paths to other classes' Route methods by prefix or exact match. Anything left goes
 * through a switch of exact paths. Most handlers wrap their work in Runner.RunOnMain, some with an
 * explicit wait in milliseconds (InboxWaitMs, 30000, 60000). A few read or set state directly on
 * the calling thread. Query values come through the I, S and F helpers, which fall back to
 * defaults, but many handlers call int.Parse, uint.Parse, float.Parse or Convert directly, and
 * those throw when a value is missing or malformed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

// Control surface: the tool, not the game, wraps these.
internal static class Routes
{
    // Main-thread timeout for /chat/inbox.
    internal const int InboxWaitMs = 7000;

    // Parameter readers: lookups into the query dictionary, with defaults.
    static int I(Dictionary<string, string> q, string k, int d)
    { return q.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : d; }
    /// <summary>
    /// Returns "" rather than null for an absent key, so handlers test absence with Length &gt; 0
    /// or == "". I, just above, needs both the key and a valid int to override its default: I(q,
    /// "max", 1500) with max=abc gives 1500.
    /// </summary>
    static string S(Dictionary<string, string> q, string k)
    { return q.TryGetValue(k, out var v) ? v : ""; }
    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same on any locale; "1,5" fails and
    /// yields the default, e.g. F(q, "dy", 3) gives 3.
    /// </summary>
    static float F(Dictionary<string, string> q, string k, float d)
    { return q.TryGetValue(k, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : d; }

    // Route dispatcher: every entry point the api/CLI can hit, most of them
    // run on the main thread through Runner.RunOnMain.
    public static string Dispatch(string path, Dictionary<string, string> q)
    {
        // Checked before everything else, so in the classic layout a skipped route answers Ok with
        // a note instead of running or reporting an unknown route.
        if (ClassicLayout.SkipsRoute(path, ChatPanel.Classic)) return Json.Ok("classic layout: not used");
        if (path == "/debug/frames") return FrameStats.Route(q);
        if (path.StartsWith("/identity/") || path == "/chat/fault" || path == "/chat/unbind" || path == "/chat/health" || path == "/fault/error") return DebugRoutes.Route(path, q);
        // The exact "/gamedate" shares DataGate with the /datagate/ prefix.
        if (path.StartsWith("/datagate/") || path == "/gamedate") return DataGate.Route(path, q);
        // Any path matching one of these prefixes returns here and never reaches the switch, so a
        // case added below under one of these prefixes would be unreachable.
        if (path.StartsWith("/custom/")) return SettingsTab.CustomRoute(path, q);
        if (path.StartsWith("/update/")) return UpdateFlow.Route(path, q);
        if (path.StartsWith("/reserve/")) return ReserveProbe.Route(path, q);
        if (path.StartsWith("/metrics/")) return Metrics.Route(path, q);
        if (path.StartsWith("/offer/")) return OfferUi.Route(path, q);
        if (path.StartsWith("/popout/")) return ChatPanel.PopoutRoute(path, q);
        if (path.StartsWith("/feedback/")) return ChatPanel.FeedbackRoute(path, q);
        if (path.StartsWith("/promisehook/")) return PromiseHook.Route(path, q);
        if (path.StartsWith("/transferhook/")) return TransferHook.Route(path, q);
        if (path.StartsWith("/sellhook/")) return SellHook.Route(path, q);
        if (path.StartsWith("/rivals/")) return RivalsProbe.Route(path, q);
        if (path == "/interest/hits" || path == "/interest/selftest" ||
            path == "/interest/floor" || path == "/interest/probe" || path == "/interest/cands")
            return InterestHook.Route(path, q);
        switch (path)
        {
            // Liveness probe; it also reports the frame count and panel count read on the main
            // thread.
            case "/ping":
                return Runner.RunOnMain(() => Json.Ok(new Dictionary<string, object?>
                {
                    ["frame"] = Time.frameCount, ["session"] = ChatPanel.Session,
                    ["panels"] = UiTracker.Panels.Count,
                    ["screen"] = $"{Screen.width}x{Screen.height}",
                }));
            case "/panels":
                return Runner.RunOnMain(() =>
                {
                    // Refreshes the tracked panel list first so the listing reflects the current
                    // UI rather than a stale cache.
                    UiTracker.RefreshPanels();
                    var list = new List<object?>();
                    for (int i = 0; i < UiTracker.Panels.Count; i++)
                    {
                        var p = UiTracker.Panels[i];
                        // i is the position in UiTracker.Panels at the time of this refresh.
                        list.Add(new Dictionary<string, object?> { ["i"] = i, ["children"] = p.hierarchy.childCount, ["rect"] = UiTracker.Fmt(p.worldBound) });
                    }
                    return Json.Ok(list);
                });
            case "/panels/runtime": return Runner.RunOnMain(() => Json.Ok(UiTracker.RuntimePanelInfo()));
            case "/tree":
                return Runner.RunOnMain(() =>
                {
                    // Defaults pick panel 0 with no path or ptr; budget is a local passed by ref
                    // so Node can draw it down across the whole walk, capped at 1500 unless max is
                    // given, with depth 3 by default.
                    var el = UiTracker.Resolve(I(q, "panel", 0), S(q, "path"), S(q, "ptr"));
                    int budget = I(q, "max", 1500);
                    return Json.Ok(UiTracker.Node(el, S(q, "path"), I(q, "depth", 3), ref budget));
                });
            case "/find":
                // panel defaults to -1 here, unlike the 0 used elsewhere; shown stays true unless
                // shown=0, and at most 40 results by default.
                return Runner.RunOnMain(() => Json.Ok(UiTracker.Find(
                    I(q, "panel", -1), S(q, "text"), S(q, "name"), S(q, "type"), S(q, "class"),
                    S(q, "shown") != "0", I(q, "max", 40))));
            case "/click":
                return Runner.RunOnMain(() => Json.Ok(UiTracker.Click(UiTracker.Resolve(I(q, "panel", 0), S(q, "path"), S(q, "ptr")), S(q, "mode"))));
            case "/input/drag":
                // Press at (x1,y1), move to (x2,y2), release unless noup=1.
                return Runner.RunOnMain(() => Json.Ok(InputSim.Drag(
                    UiTracker.Resolve(I(q, "panel", 0), "", null),
                    float.Parse(S(q, "x1"), CultureInfo.InvariantCulture), float.Parse(S(q, "y1"), CultureInfo.InvariantCulture),
                    float.Parse(S(q, "x2"), CultureInfo.InvariantCulture), float.Parse(S(q, "y2"), CultureInfo.InvariantCulture),
                    I(q, "clicks", 1), S(q, "noup") != "1")));
            // Click at (x,y), or at the centre of the element at path/ptr.
            case "/input/click":
                // Coordinates come from x/y when an x key is present, otherwise from the centre of
                // the resolved element; the presence of x alone picks the branch, so x without y
                // throws in float.Parse("").
                return Runner.RunOnMain(() =>
                {
                    // Empty path and null ptr resolve to the panel itself, which serves as the
                    // event target for the simulated click.
                    var host = UiTracker.Resolve(I(q, "panel", 0), "", null);
                    float cx, cy;
                    if (q.ContainsKey("x"))
                    {
                        cx = float.Parse(S(q, "x"), CultureInfo.InvariantCulture); cy = float.Parse(S(q, "y"), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        var w = UiTracker.Resolve(I(q, "panel", 0), S(q, "path"), S(q, "ptr")).worldBound;
                        // Centre of worldBound: x=100, y=200, width=50, height=20 gives (125,
                        // 210).
                        cx = w.x + w.width / 2f; cy = w.y + w.height / 2f;
                    }
                    return Json.Ok(InputSim.Click(host, cx, cy));
                });
            case "/input/type":
                return Runner.RunOnMain(() => Json.Ok(InputSim.Type(
                    UiTracker.Resolve(I(q, "panel", 0), "", null), S(q, "text"),
                    S(q, "enter") == "1")));
            // Set a text field's value programmatically (focus+value+blur).
            case "/input/settext":
                return Runner.RunOnMain(() =>
                {
                    // Unlike other routes this one checks Resolve for null before use.
                    var host = UiTracker.Resolve(I(q, "panel", 0), S(q, "path"), null);
                    if (host == null) return Json.Err("element not found");
                    // Accepts the element itself if it is a TextField, otherwise searches its
                    // descendants and takes the first TextField Q finds.
                    var tf = host.TryCast<TextField>() ?? host.Q<TextField>();
                    if (tf == null) return Json.Err("no TextField at or under " + UiTracker.TypeName(host));
                    tf.Focus();
                    tf.value = S(q, "text");
                    tf.Blur();
                    // The reported value is read back from the field after Blur, not echoed from
                    // the query.
                    return Json.Ok(new Dictionary<string, object?> { ["field"] = tf.name, ["value"] = tf.value });
                });
            case "/input/submit":
                return Runner.RunOnMain(() => Json.Ok(InputSim.Submit(UiTracker.Resolve(I(q, "panel", 0), S(q, "path"), S(q, "ptr")))));
            case "/chat/focus":
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.FocusInput()));
            // ---- game data -----------------------------------------------
            case "/data/status":
                return Runner.RunOnMain(() =>
                {
                    // SelfCheck runs before Status, and both results are merged into the one
                    // dictionary that Status returns.
                    var check = SelfCheck.Run();
                    var status = GameData.Status();
                    status["selfcheck"] = check;
                    status["startup"] = Plugin.Startup.Failed;
                    return Json.Ok(status);
                });
            case "/data/index":
                return Runner.RunOnMain(() =>
                {
                    // Indexing only starts when Init reports "ok"; the status is returned either
                    // way so the caller sees why nothing started. force=1 is passed through to
                    // StartIndex.
                    if (GameData.Init() == "ok") GameData.StartIndex(S(q, "force") == "1");
                    return Json.Ok(GameData.Status());
                });
            case "/data/poke":
                return Runner.RunOnMain(() =>
                {
                    uint uid = uint.Parse(S(q, "uid"));
                    // Without expect, int.MinValue is passed as the expected value. scope=other
                    // and scope=own are mutually exclusive, and neither is set when scope is
                    // absent. OnPoked is only told when the result has no error key and carries
                    // both before and after.
                    var res = GameData.Poke(uid, S(q, "field"),
                        S(q, "expect").Length > 0 ? int.Parse(S(q, "expect")) : int.MinValue,
                        int.Parse(S(q, "value")),
                        S(q, "staff") == "1",
                        S(q, "scope") == "other",
                        S(q, "scope") == "own");
                    // Tell the chat panel about a successful write.
                    if (!res.ContainsKey("error") && res.TryGetValue("before", out var b0) && res.TryGetValue("after", out var a0))
                        ChatPanel.OnPoked(uid, S(q, "field"), Convert.ToInt32(b0), Convert.ToInt32(a0));
                    return Json.Ok(res);
                });
            case "/data/raw":
                // Runs on the request thread. addr is hex, and Convert with base 16 also accepts a
                // 0x prefix: "0x1A2B" reads as 6699. n defaults to 64.
                return Json.Ok(GameData.RawRead(Convert.ToInt64(S(q, "addr"), 16), I(q, "n", 64)));
            case "/data/rawwrite":
                // Unlike /data/poke, expect is required here; size defaults to 4.
                return Json.Ok(GameData.RawWrite(Convert.ToInt64(S(q, "addr"), 16),
                    I(q, "size", 4), int.Parse(S(q, "expect")), int.Parse(S(q, "value"))));
            case "/data/human":
                // Runs on the request thread, not through RunOnMain.
                return Json.Ok(GameData.SetHuman(uint.Parse(S(q, "uid"))));
            case "/debug/arrows":
                return Runner.RunOnMain(() => Json.Ok(KeyboardBlock.Arrows()));
            case "/chat/drag":
                // Move/dock the chat column.
                return Runner.RunOnMain(() =>
                {
                    // Modes are tried in order: what=dock, then any edge value, then a plain
                    // Simulate using what.
                    var root = ChatPanel.RootEl;
                    if (root == null) return Json.Err("no chat column");
                    if (S(q, "what") == "dock") { ChatDrag.Dock(root); return Json.Ok("docked"); }
                    // For an edge drag a missing dx or dy counts as 0, while the plain Simulate
                    // below requires both and throws without them.
                    if (S(q, "edge").Length > 0)
                        return Json.Ok(ChatDrag.SimulateEdge(root, S(q, "edge"),
                            S(q, "dx").Length > 0 ? float.Parse(S(q, "dx"), CultureInfo.InvariantCulture) : 0,
                            S(q, "dy").Length > 0 ? float.Parse(S(q, "dy"), CultureInfo.InvariantCulture) : 0));
                    return Json.Ok(ChatDrag.Simulate(root, S(q, "what"),
                        float.Parse(S(q, "dx"), CultureInfo.InvariantCulture), float.Parse(S(q, "dy"), CultureInfo.InvariantCulture)));
                });
            case "/debug/relations":
                return Json.Ok(GameData.Relations(uint.Parse(S(q, "uid"))));
            case "/players/byindex":
                // Batch of person records by index.
                return Json.Ok(GameData.PlayersByIndex(S(q, "ids")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse)));
            case "/player":
                return Json.Ok(GameData.Player(uint.Parse(S(q, "uid"))));
            case "/staff":
                return Json.Ok(GameData.Staff(uint.Parse(S(q, "uid"))));
            case "/debug/class":
                return Json.Ok(GameData.ClassOf(Convert.ToInt64(S(q, "addr"), 16)));
            case "/binding":
                // UI-binding table probe (see BindingProbe).
                return Runner.RunOnMain(() => Json.Ok(BindingProbe.Describe(
                    Convert.ToUInt64(S(q, "key"), 16), I(q, "children", 40), I(q, "up", 0))));
            case "/interop":
            case "/interop/set":
                // Read an interop object by key, or write one of its properties.
                return Runner.RunOnMain(() => Json.Ok(path == "/interop"
                    ? BindingProbe.Interop(Convert.ToUInt64(S(q, "key"), 16))
                    : BindingProbe.InteropSet(Convert.ToUInt64(S(q, "key"), 16),
                        Convert.ToUInt32(S(q, "prop"), 16), int.Parse(S(q, "value")))));
            case "/mind/ask":
                // See Mind.
                return Runner.RunOnMain(() => Json.Ok(Mind.Ask(Convert.ToUInt64(S(q, "key"), 16), S(q, "paths").Split(','))));
            case "/mind/result":
                return Runner.RunOnMain(() => Json.Ok(Mind.Results()));
            case "/mind/owners":
                // Passes a 60000 ms wait to RunOnMain, longer than the default used by most
                // routes.
                return Runner.RunOnMain(() => Json.Ok(Mind.Owners(S(q, "rx"), I(q, "max", 400))), 60000);
            case "/mind/props":
                return Runner.RunOnMain(() => Json.Ok(Mind.PropsOf(S(q, "type"))), 60000);
            case "/mind/each":
                // Async, with start/names/done/check/results steps.
                return Runner.RunOnMain(() => Json.Ok(S(q, "start") == "1"
                    ? Mind.EachStart(Convert.ToUInt64(S(q, "key"), 16),
                        S(q, "list"), S(q, "fields").Split(','), I(q, "max", 40))
                    : S(q, "names") == "1"
                        ? Mind.EachNames(S(q, "paths").Split(','), S(q, "keep") == "1")
                    : S(q, "done") == "1" ? Mind.EachDone()
                    : S(q, "check") == "1" ? Mind.EachCheck()
                    : Mind.EachResults()));
            case "/mind/names":
                return Runner.RunOnMain(() => Json.Ok(Mind.Names(S(q, "rx"), I(q, "max", 500))));
            case "/bindkeys":
                // Binding keys of the elements under an element, with the uid
                // each key resolves to.
                return Runner.RunOnMain(() => Json.Ok(
                    UiTracker.BindKeysUnder(UiTracker.Resolve(I(q, "panel", 0), S(q, "path"), S(q, "ptr")), I(q, "max", 20))
                        .Select(k => new Dictionary<string, object?> { ["key"] = k.Key.ToString("X"), ["path"] = k.Path, ["rect"] = k.R, ["asUid"] = GameData.UidFromKey(k.Key).uid, ["how"] = GameData.UidFromKey(k.Key).how }) .ToList()));
            case "/convo/state":
                return Runner.RunOnMain(() => Json.Ok(ConvoUi.State(S(q, "player") == "1")));
            case "/convo/choose":
                // Pick a conversation answer by index.
                return Runner.RunOnMain(() => Json.Ok(ConvoUi.Choose(I(q, "i", -1))));
            // Native contract-negotiation window: state, input and operations.
            case "/nego/state":
                return Runner.RunOnMain(() => Json.Ok(NegoUi.State()));
            case "/nego/set":
                // label plus nth (default 0) select which control; value is a required long, and a
                // missing value throws.
                return Runner.RunOnMain(() => Json.Ok(NegoUi.Set(S(q, "label"), I(q, "nth", 0), long.Parse(S(q, "value")))));
            case "/nego/type":
                return Runner.RunOnMain(() => Json.Ok(NegoUi.Type(S(q, "label"), I(q, "nth", 0), long.Parse(S(q, "value")))));
            case "/nego/step":
                // delta defaults to 1, so a bare call steps the control by one.
                return Runner.RunOnMain(() => Json.Ok(NegoUi.Step(S(q, "label"), I(q, "nth", 0), I(q, "delta", 1))));
            case "/nego/add":
                return Runner.RunOnMain(() => Json.Ok(NegoUi.StartAdd(S(q, "menu"), S(q, "path"), S(q, "expect"))));
            case "/nego/pick":
                return Runner.RunOnMain(() => Json.Ok(NegoUi.StartPick(S(q, "label"), I(q, "nth", 0), S(q, "option"))));
            case "/nego/remove":
                return Runner.RunOnMain(() => Json.Ok(NegoUi.StartRemove(S(q, "label"), I(q, "nth", 0))));
            case "/nego/op":
                return Runner.RunOnMain(() => Json.Ok(NegoUi.OpState()));
            case "/convo/picks":
                return Runner.RunOnMain(() => Json.Ok(ConvoTracker.Recent(I(q, "n", 20))));
            case "/sipanels":
                return Runner.RunOnMain(() => Json.Ok(UiTracker.SiPanelList(S(q, "shown") == "1")));
            case "/sievents":
                return Runner.RunOnMain(() => Json.Ok(UiTracker.SiEvents(I(q, "n", 60))));
            case "/config/reload":
                return Runner.RunOnMain(() =>
                {
                    // Reloads the BepInEx config from disk; the two values below are read after
                    // the reload, so they show what the file now says.
                    Plugin.Instance.Config.Reload();
                    return Json.Ok(new Dictionary<string, object?> { ["AllowScreenshot"] = Plugin.AllowScreenshot.Value, ["ShotDir"] = Plugin.ShotDir.Value });
                });
            case "/screens":
                return Runner.RunOnMain(() => Json.Ok(UiTracker.RecentShots(I(q, "n", 60))));
            case "/assets":
                return Runner.RunOnMain(() => Json.Ok(UiTracker.Counts()));
            case "/chat/state":
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.State()));
            case "/chat/show":
                return Runner.RunOnMain(() =>
                {
                    // Only on=0 hides; any other value, or no value, shows the panel. force=1 is
                    // passed to the hide.
                    if (S(q, "on") == "0")
                    {
                        ChatPanel.AutomationHide(S(q, "force") == "1");
                        return Json.Ok(ChatPanel.State());
                    }
                    ChatPanel.AutomationShow();
                    return Json.Ok(ChatPanel.State());
                });
            case "/chat/attach":
                // panel defaults to -1 here.
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.AttachTo(I(q, "panel", -1))));
            case "/chat/say":
                return Runner.RunOnMain(() =>
                {
                    // When a native context is given and the panel cannot take a reply for it, the
                    // route answers Ok(false) rather than an error, so the caller can tell a
                    // suppressed line from "ok".
                    string nativeContext = S(q, "nativeContext");
                    if (nativeContext != "" && !ChatPanel.CanReceiveNativeReply(nativeContext))
                        return Json.Ok(false);
                    string directTo = S(q, "directTo");
                    // The fallback speaker name is used only for Say; MayShowLine still receives
                    // the raw who, which may be "".
                    string who = S(q, "who") == "" ? "对方" : S(q, "who"), text = S(q, "text");
                    if (!ChatPanel.MayShowLine(directTo, S(q, "who"), text)) return Json.Ok(false);
                    ChatPanel.Say(who, text); return Json.Ok("ok");
                });
            case "/hook/install":
                return Runner.RunOnMain(() =>
                {
                    // Init is called on every request; a Base of 0 means the module was not found,
                    // and nothing is installed.
                    GameData.Init();
                    if (GameData.Base == 0) return Json.Err("game_plugin.dll not loaded");
                    return Json.Ok(ContractHook.Install(new IntPtr(GameData.Base)));
                });
            case "/hook/allow":
                return Runner.RunOnMain(() =>
                {
                    GameData.Init();
                    if (GameData.Base == 0) return Json.Err("game_plugin.dll not loaded");
                    // Install runs before SetAllow, and its reply must start with "installed".
                    // seconds defaults to 1800 when absent or unparsable.
                    var installed = ContractHook.Install(new IntPtr(GameData.Base));
                    if (!installed.StartsWith("installed")) return Json.Err(installed);
                    return Json.Ok(ContractHook.SetAllow(I(q, "person", 0), double.TryParse(S(q, "seconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ac) ? ac : 1800, S(q, "terms"), S(q, "tableSig"), I(q, "of", 0)));
                });
            case "/debug/addr":
                // rva is a comma list resolved on the request thread.
                return Json.Ok(AddrMap.Resolve(S(q, "rva").Split(',')));
            case "/debug/wheel":
                return Runner.RunOnMain(() =>
                {
                    // guard, sethi and fixoff only change state when present, but light is always
                    // assigned and is reset to false by any call that omits light=1.
                    string g = S(q, "guard");
                    if (g is { Length: > 0 }) ChatPanel.WheelGuard = g == "1";
                    ChatPanel.DebugLight = S(q, "light") == "1";
                    string shi = S(q, "sethi");
                    if (shi is { Length: > 0 }) ChatPanel.DebugSetHigh(float.Parse(shi, CultureInfo.InvariantCulture));
                    string fo = S(q, "fixoff");
                    // Changing fixoff immediately re-runs RepairLayout so the layout reflects the
                    // new setting.
                    if (fo is { Length: > 0 }) { ChatPanel.ScrollFixOff = fo == "1"; ChatPanel.RepairLayout(); }
                    // Wheel probe point defaults to (1480, 500) with dy 3.
                    return Json.Ok(ChatPanel.DebugWheel(F(q, "x", 1480), F(q, "y", 500), F(q, "dy", 3)));
                });
            // Font pipeline A/B + the emergency reset.
            case "/debug/font":
                return Runner.RunOnMain(() => Json.Ok(Fonts.Debug(
                    S(q, "reset") == "1", S(q, "nocjk") == "1", S(q, "system") == "1",
                    S(q, "fail") == "1")));
            case "/debug/gc":
                return Runner.RunOnMain(() =>
                {
                    // Memory is sampled before collecting. The second Collect picks up objects
                    // released by finalizers during WaitForPendingFinalizers. Sizes are shown in
                    // whole KB by integer division.
                    long before = System.GC.GetTotalMemory(false);
                    System.GC.Collect(); System.GC.WaitForPendingFinalizers(); System.GC.Collect();
                    return Json.Ok($"gc done: {before / 1024} KB -> {System.GC.GetTotalMemory(false) / 1024} KB");
                });
            case "/hook/state":
                // The hook state, trace and arm routes run on the request thread.
                return Json.Ok(ContractHook.State());
            case "/hook/trace":
                return Json.Ok(ContractHook.Trace(I(q, "n", 50), S(q, "dump") == "1"));
            case "/hook/arm":
                // seconds defaults to 10 and bytes to 1280.
                return Json.Ok(ContractHook.Arm(S(q, "what"), double.TryParse(S(q, "seconds"), NumberStyles.Float, CultureInfo.InvariantCulture, out var ag) ? ag : 10, I(q, "bytes", 1280)));
            case "/chat/target":
                return Runner.RunOnMain(() => { ChatPanel.SetTarget(S(q, "to")); return Json.Ok(ChatPanel.Target); });
            case "/debug/stalebackspace":
                // clamp is on unless clamp=0.
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.DebugStaleBackspace(S(q, "clamp") != "0")));
            // ---- UI click interest ----------------------------------------
            case "/interest/install":
                // Installing runs on the main thread, while state and trace below are read on the
                // request thread.
                return Runner.RunOnMain(() => Json.Ok(InterestHook.Install()));
            case "/interest/state":
                return Json.Ok(InterestHook.State());
            case "/interest/trace":
                return Json.Ok(InterestHook.Trace(I(q, "n", 50)));
            case "/interest/traceall":
                // The flag is set from the request thread; any value but on=1 turns full tracing
                // off.
                InterestHook.TraceAll = S(q, "on") == "1";
                return Json.Ok(InterestHook.State());
            case "/interest/watch":
                return Runner.RunOnMain(() => Json.Ok(InterestHook.Watch(uint.Parse(S(q, "uid")))));
            case "/interest/allow":
                return Runner.RunOnMain(() => Json.Ok(InterestHook.Allow(uint.Parse(S(q, "uid")), S(q, "on") != "0", S(q, "level"))));
            case "/interest/override":
                // A missing or invalid uid becomes 0; club and value default to 0, and clear=1 is
                // passed through.
                return Runner.RunOnMain(() => Json.Ok(InterestHook.Override(uint.TryParse(S(q, "uid"), out var oui) ? oui : 0, I(q, "club", 0), I(q, "value", 0), S(q, "clear") == "1")));
            case "/interest/overridelog":
                return Json.Ok(InterestHook.OverrideLog(I(q, "n", 100)));
            case "/interest/club":
                {
                    // addr (hex) and index are independent and each is applied only when given;
                    // neither goes through RunOnMain.
                    string a = S(q, "addr");
                    if (a is { Length: > 0 }) InterestHook.SetClub(Convert.ToInt64(a, 16));
                    string ix = S(q, "index");
                    if (ix is { Length: > 0 }) InterestHook.SetClubIndex(int.Parse(ix));
                    return Json.Ok(InterestHook.State());
                }
            // ---- Talk-vetoes ------------------------------------------------
            case "/talk/install":
                // Install, watch and allow for talk vetoes all pass a 60000 ms main-thread wait.
                return Runner.RunOnMain(() => Json.Ok(TalkHook.Install()), 60000);
            case "/talk/state":
                return Json.Ok(TalkHook.State());
            case "/talk/trace":
                return Json.Ok(TalkHook.Trace(I(q, "n", 50)));
            case "/talk/traceall":
                // Like interest tracing, this flag is set directly on the request thread.
                TalkHook.TraceAll = S(q, "on") == "1";
                return Json.Ok(TalkHook.State());
            case "/talk/watch":
                return Runner.RunOnMain(() => Json.Ok(TalkHook.Watch(uint.Parse(S(q, "uid")))), 60000);
            case "/talk/allow":
                return Runner.RunOnMain(() => Json.Ok(TalkHook.Allow(uint.Parse(S(q, "uid")), S(q, "on") != "0")), 60000);
            case "/talk/types":
                // The raw set string is handed over; State is returned so the caller sees the
                // result.
                TalkHook.SetTypes(S(q, "set"));
                return Json.Ok(TalkHook.State());
            case "/interest/explain":
                // Explain gets a 30000 ms wait and 200 entries by default.
                return Runner.RunOnMain(() => Json.Ok(InterestHook.Explain(I(q, "n", 200))), 30000);
            case "/chat/testname":
                // Set on the request thread; the reply echoes the new flag value.
                ChatPanel.TestIgnorePageName = S(q, "on") == "1";
                return Json.Ok(ChatPanel.TestIgnorePageName);
            case "/settings/state":
                return Runner.RunOnMain(() => Json.Ok(SettingsTab.State()));
            case "/debug/inputmgr":
                return Runner.RunOnMain(() => Json.Ok(InputProbe.State(S(q, "keyboardFocus"))));
            case "/chat/end":
                // Leave a conversation; `reason` labels the end, empty keeps
                // the generic 结束谈话.
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.EndTalk(
                    S(q, "reason").Length > 0 ? S(q, "reason") : "结束谈话")));
            case "/chat/inbox":
                // ServiceRoundOver runs before TakeInbox, and the count of taken items is passed
                // to NotePoll along with svc and caps. The main-thread wait is InboxWaitMs.
                return Runner.RunOnMain(() => {
                    ChatPanel.ServiceRoundOver();
                    var list = ChatPanel.TakeInbox(S(q, "caps"));
                    UpdateFlow.NotePoll(S(q, "svc"), S(q, "caps"), list.Count);
                    return Json.Ok(list);
                }, InboxWaitMs);
            case "/chat/typing":
                return Runner.RunOnMain(() =>
                {
                    // Uses the same native-context gate as /chat/say. on counts as true unless
                    // on=0, and the last Typing argument records whether a native context was
                    // given.
                    string nativeContext = S(q, "nativeContext");
                    if (nativeContext != "" && !ChatPanel.CanReceiveNativeReply(nativeContext))
                        return Json.Ok(false);
                    string directTo = S(q, "directTo");
                    if (!ChatPanel.MayShowTyping(directTo, S(q, "on") != "0")) return Json.Ok(false);
                    ChatPanel.Typing(S(q, "on") != "0", S(q, "who"), nativeContext != ""); return Json.Ok("ok");
                });
            case "/chat/suggest":
                // A missing or invalid id or uid becomes 0.
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.QuickSuggest(
                    long.TryParse(S(q, "id"), out var qid) ? qid : 0,
                    (uint)(uint.TryParse(S(q, "uid"), out var qu) ? qu : 0),
                    S(q, "items"), S(q, "accept"))));
            case "/chat/quick/pick":
                // Click row n of the quick-reply panel.
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.QuickPick(I(q, "n", 0))));
            case "/chat/contacts":
                // Contact-list record update.
                return Json.Ok(ContactsData.SetTalked(S(q, "text")));
            case "/contacts/own":
                // The user's own person record.
                return Runner.RunOnMain(() => Json.Ok(ContactsData.OwnJson(S(q, "force") == "1")));
            case "/contacts/state":
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.ContactsState()));
            case "/chat/direct":
                // Enter a direct chat from the contacts list.
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.EnterDirectFromList(
                    uint.TryParse(S(q, "uid"), out var oui) ? oui : 0)));
            case "/chat/submit":
                // Submit text through our own send path.
                return Runner.RunOnMain(() => Json.Ok(ChatPanel.SubmitText(S(q, "text"), false)));
            case "/anchor/add":
                // Register a UI anchor rule and (re)apply now.
                return Runner.RunOnMain(() =>
                {
                    // Each call appends a new rule without checking for an equal one, so repeating
                    // a call adds duplicates; ApplyAnchorsNow then runs at once.
                    UiTracker.Anchors.Add(new UiTracker.AnchorRule
                        { Asset = S(q, "asset"), Into = S(q, "into"),
                          Label = S(q, "label") == "" ? "私下谈谈" : S(q, "label") });
                    return Json.Ok(new Dictionary<string, object?> { ["rules"] = UiTracker.Anchors.Count, ["appliedNow"] = UiTracker.ApplyAnchorsNow() });
                });
            case "/inject":
                // Inject an interactive row at an element.
                return Runner.RunOnMain(() => Json.Ok(UiTracker.InjectButton(
                    UiTracker.Resolve(I(q, "panel", 0), S(q, "path"), S(q, "ptr")),
                    new UiTracker.AnchorRule { Label = S(q, "label") == "" ? "私下谈谈" : S(q, "label") })));
            case "/screenshot":
                // The setting is checked on the request thread before any main-thread work is
                // queued.
                if (!Plugin.AllowScreenshot.Value)
                    return Json.Err("screenshots are off (Debug.AllowScreenshot=false)");
                return Runner.RunOnMain(() =>
                {
                    Directory.CreateDirectory(Plugin.ShotDir.Value);
                    // The file name carries only local hours, minutes and seconds, so two shots in
                    // the same second share a name.
                    string file = Path.Combine(Plugin.ShotDir.Value, $"shot-{DateTime.Now:HHmmss}.png");
                    // Unity writes the capture at the end of the frame, so the returned path may
                    // not exist yet when the reply is sent.
                    ScreenCapture.CaptureScreenshot(file);
                    return Json.Ok(file);
                });
            default:
                // Unmatched paths answer with an error naming the path, not an exception.
                return Json.Err("unknown route " + path);
        }
    }
}

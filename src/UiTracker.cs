/*
 * Records the game's UI Toolkit trees through Harmony postfixes on
 * VisualTreeAsset.Instantiate/CloneTree and on SI.Bindable Panel Show, Bind and OnAttachToPanel.
 * Results go into a bounded list of recent instantiations and a map of SI panels keyed by native
 * pointer. Tick is called repeatedly: it runs the throttled anchor sweep and, every five seconds,
 * rebuilds the indexed list of page roots from runtime panels, PanelSettings, UIDocuments,
 * recorded trees and SI panels. Resolve, Walk, Node and Find read those roots by panel index and
 * slash-separated child-index paths for dumps and searches, and Click acts on what they return.
 * Anchor rules place a talk button at once when a matching tree or panel is recorded, then again
 * through a per-event retry watch and a low-rate check, with per-page maps for hosts, backoff and
 * walk throttling; TalkButtonSwitched removes or reapplies the buttons when the setting changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Core.Logging.Interpolation;       // C#10 interpolated logging handler (BepInEx perf analyzer)
using FmLlm;                                    // GameData, Metrics, Plugin, ChatPanel
using HarmonyLib;
using Il2CppInterop.Runtime;
using SI.Bindable;
using UnityEngine;
using UnityEngine.UIElements;
using BK = SI.Bindable.Bindings.Key;            // binding key type

namespace FmLlm;

// Tracks the game's UI Toolkit trees: every instantiated VisualTreeAsset and every
// SI.Bindable panel is recorded, the trees can be dumped, searched and clicked, and
// a talk button is added to the pages named by the anchor rules.
internal static class UiTracker
{
    // SI panels seen so far, by native pointer.
    internal static readonly Dictionary<IntPtr, SiPanel> SiPanels = [];
    /// <summary>
    /// Rolling text log of SI panel events, read by SiEvents; RecordSi trims it to the newest 400
    /// lines, so a Bind's extra line can briefly make it 401 until the next event.
    /// </summary>
    private static readonly List<string> SiLog = [];

    // Text under a password field, or under an element whose name marks a secret,
    // is never reported.
    internal static bool InSecretField(VisualElement el)
    {
        try
        {
            // The element plus at most seven ancestors are checked (steps 0 through 7), so a
            // secret marker eight or more levels up is not seen.
            int steps = 0;
            for (VisualElement cur = el; cur != null && steps < 8; cur = cur.parent, steps++)
            {
                if (CustomApi.IsSecretName(cur.name)) return true;
                // TryCast yields null for anything that is not a TextField, so the property
                // pattern matches only real password fields.
                if (cur.TryCast<TextField>() is { isPasswordField: true }) return true;
            }
        }
        catch { return true; } // when unsure, hide
        return false;
    }

    /// <summary>
    /// One record per SI panel pointer: how many Show, Bind and Attach calls were seen, the time
    /// and kind of the latest, the last bound key and the panel itself; Id and Instance are filled
    /// once, at creation.
    /// </summary>
    internal sealed class SiPanel
    {
        public string Id, Instance;
        public int Shows, Binds, Attaches;
        /// <summary>
        /// Value of realtimeSinceStartup at the latest event; SiPanelList sorts on it newest first
        /// and TalkAnchorPage prefers the highest.
        /// </summary>
        public float LastT;
        public string LastVia;
        /// <summary>
        /// Set only in PostPanelBind, so it stays 0 until a Bind has been seen for this panel.
        /// </summary>
        public ulong Key;
        public Panel El;
    }

    /// <summary>
    /// One recorded instantiation; Root is the returned TemplateContainer for Instantiate and the
    /// filled target element for CloneTree.
    /// </summary>
    internal sealed class Shot
    {
        public int Frame;
        public float T;
        public string Asset;
        public string Via;                  // Instantiate / CloneTree
        public VisualElement Root;
    }

    /// <summary>
    /// Capped at the newest 400 shots; besides RecentShots it is a source of roots for
    /// RefreshPanels, RecentTree, RemoveTalkButtons and ApplyAnchorsNow.
    /// </summary>
    private static readonly List<Shot> Recent = [];
    /// <summary>
    /// Total instantiations per asset name, never trimmed; Counts hands out a copy.
    /// </summary>
    private static readonly Dictionary<string, int> AssetCounts = [];
    /// <summary>
    /// AddPanel only appends and skips pointers already present, so the index Resolve, Walk and
    /// Find take keeps naming the same root.
    /// </summary>
    internal static readonly List<VisualElement> Panels = [];   // whole-page roots, by index

    // Where the talk button goes: on pages from Asset, inside the element named Into
    // (or the page itself when Into is empty), with the given label.
    internal sealed class AnchorRule { public string Asset, Into, Label; }
    /// <summary>
    /// Rule assets are compared ordinally against both VisualTreeAsset names and SI panel ids.
    /// </summary>
    internal static readonly List<AnchorRule> Anchors = [];
    private static readonly HashSet<string> Logged = [];    // anchor warnings already said once

    /// <summary>
    /// Zero at start, so the first Tick scans for panels at once.
    /// </summary>
    private static float _nextPanelScan;

    /// <summary>
    /// Length of the retry window that each SI event on a ruled page opens.
    /// </summary>
    private const float WatchSeconds = 4f;
    /// <summary>
    /// Minimum gap between two SweepAnchors runs.
    /// </summary>
    private const float SweepEvery = 0.25f;
    /// <summary>
    /// Gap between the steady checks over all SI panels that have no active watch.
    /// </summary>
    private const float CheckSeconds = 2f;
    /// <summary>
    /// Pause after a walk that failed to find the Into element, or found the button only off
    /// screen, before the steady check walks that page again.
    /// </summary>
    private const float NotFoundBackoff = 10f;

    /// <summary>
    /// Counts buttons that EnsureButton added after the page's own events, as opposed to at record
    /// time; shown in the sweep log.
    /// </summary>
    internal static int LateAdds;
    /// <summary>
    /// Sweep cost statistics; _sweepWalksLogged holds the walk count at the last log line so a new
    /// line is written only when walks happened since.
    /// </summary>
    private static int _sweepRuns;
    private static int _sweepWalks;
    private static double _sweepMsSum;
    private static double _sweepMsMax;
    private static float _sweepLogNext;
    private static int _sweepWalksLogged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InstallPanels(Harmony h)
    {
        // Each hook goes through TryPatch, so a missing method logs a warning and the remaining
        // hooks still install.
        TryPatch(h, AccessTools.Method(typeof(Panel), nameof(Panel.Show)),     nameof(PostPanelShow));
        TryPatch(h, AccessTools.Method(typeof(Panel), nameof(Panel.Bind)),     nameof(PostPanelBind));
        TryPatch(h, AccessTools.Method(typeof(Panel), nameof(Panel.OnAttachToPanel)), nameof(PostPanelAttach));
    }

    public static ulong? BindKey(VisualElement el)
    {
        // The Il2Cpp runtime type name decides which cast to try; any other type, a failed cast or
        // an exception gives null, while a zero key comes back as 0, not null.
        string n = TypeName(el);
        try
        {
            if (n == "BindingRoot")
                return el.TryCast<BindingRoot>()?.Key.m_key;
            if (n == "BindingRemapper")
                return el.TryCast<BindingRemapper>()?.Key.m_key;
        }
        catch { }
        return null;
    }

    // The non-zero binding keys under a subtree, in document order, at most `max` entries.
    public static List<(ulong Key, string Path, string R)> BindKeysUnder(VisualElement root, int max)
    {
        // Paths are slash-separated child indices, the same format Resolve accepts; the root's
        // path is empty and R is its worldBound through Fmt.
        var found = new List<(ulong, string, string)>();
        var stack = new Stack<(VisualElement el, string path)>();
        stack.Push((root, ""));
        int seen = 0;
        // Besides `max` results, the walk stops after 20000 visited nodes; seen++ is evaluated
        // only when the first two tests pass, so it counts popped nodes.
        while (stack.Count > 0 && found.Count < max && seen++ < 20000)
        {
            var (el, path) = stack.Pop();
            if (BindKey(el) is ulong k && k != 0)
                found.Add((k, path, Fmt(el.worldBound)));
            // Children go on the stack last-to-first, so child 0 pops next and the result is in
            // document order, e.g. "0", "0/0", "0/1", "1".
            for (int i = el.hierarchy.childCount - 1; i >= 0; i--)
                stack.Push((el.hierarchy.ElementAt(i), path.Length == 0 ? i.ToString() : path + "/" + i));
        }
        return found;
    }

    // The tracked SI panel an element belongs to, if any.
    public static SiPanel OwningSiPanel(VisualElement el)
    {
        // No depth limit: the nearest ancestor whose native pointer is a tracked SI panel wins,
        // and null means none up to the top.
        for (VisualElement cur = el; cur != null; cur = cur.parent)
            if (SiPanels.TryGetValue(cur.Pointer, out var sp)) return sp;
        return null;
    }

    // Harmony postfixes on SI.Bindable.Panel.
    public static void PostPanelShow(Panel __instance)     => RecordSi(__instance, "Show");

    public static void PostPanelBind(Panel __instance, BK key)
    {
        // RecordSi runs first so the record exists when the key is stored below.
        RecordSi(__instance, "Bind");
        try
        {
            if (__instance != null && SiPanels.TryGetValue(__instance.Pointer, out SiPanel sp))
            {
                sp.Key = key.m_key;
                SiLog.Add($"{Time.realtimeSinceStartup:F1} BindKey {sp.Id} 0x{key.m_key:X}");
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("Bind key: " + e.Message); }
    }

    public static void PostPanelAttach(Panel __instance) => RecordSi(__instance, "Attach");

    /// <summary>
    /// Gets or creates the record by pointer, updates counts, logs the event, then injects the talk
    /// button for every matching rule and opens a retry watch.
    /// </summary>
    private static void RecordSi(Panel p, string via)
    {
        try
        {
            if (p == null) return;
            if (!SiPanels.TryGetValue(p.Pointer, out SiPanel rec))
            {
                rec = new SiPanel { El = p };
                // Each getter sits in its own try, so one that throws leaves a placeholder instead
                // of dropping the record.
                try { rec.Id = p.PanelID?.name ?? "?"; } catch { rec.Id = "?"; }
                try { rec.Instance = p.ToString(); } catch { rec.Instance = ""; }
                SiPanels[p.Pointer] = rec;
            }
            // Any `via` other than Show or Bind is counted as an attach.
            if (via == "Show") rec.Shows++; else if (via == "Bind") rec.Binds++; else rec.Attaches++;
            rec.LastT = Time.realtimeSinceStartup;
            rec.LastVia = via;
            // Only Show events are passed on as screen changes, to both GameData and Metrics.
            if (via == "Show") GameData.NoteScreen(rec.Id);   // screen-change log, SI screens included
            if (via == "Show") Metrics.NoteScreen(rec.Id);

            SiLog.Add($"{Time.realtimeSinceStartup:F1} {via} {rec.Id}");
            // Example: at 401 lines RemoveRange(0, 1) drops the oldest, leaving 400.
            if (SiLog.Count > 400) SiLog.RemoveRange(0, SiLog.Count - 400);

            foreach (var rule in Anchors)
            {
                // The setting is checked per rule, so when it is off no rule injects or opens a
                // watch.
                if (!string.Equals(rule.Asset, rec.Id, StringComparison.Ordinal) || !Plugin.ShowTalkButton.Value) continue;
                InjectButton(p, rule, out var host, preferOnScreen: false);
                // host is null only when the Into element was not found; otherwise it is
                // remembered so the sweep can see the button is already mounted.
                if (host != null) AnchorHosts[p.Pointer] = host;
                // The watch is opened or restarted even after a successful injection; EnsureButton
                // then sees the mounted button in AnchorHosts and returns early.
                WatchAnchor(rec, rule, via);
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("RecordSi: " + e.Message); }
    }

    public static List<object> SiPanelList(bool onlyShown)
    {
        var list = new List<object>();
        foreach (var r in SiPanels.Values.OrderByDescending(r => r.LastT))
        {
            // A panel removed from the tree is reported as not attached rather than hidden.
            bool attached = SafeAttached(r.El);
            // A detached panel is reported as not shown without consulting Shown, which answers
            // true when style reads fail.
            bool shown = attached && Shown(r.El);
            if (onlyShown && !shown) continue;
            list.Add(new Dictionary<string, object>
            {
                ["id"] = r.Id, ["inst"] = r.Instance, ["attached"] = attached, ["shown"] = shown,
                ["shows"] = r.Shows, ["binds"] = r.Binds, ["last"] = r.LastVia, ["t"] = Math.Round(r.LastT, 1),
                ["rect"] = attached ? Fmt(r.El.worldBound) : "",
                ["ptr"] = r.El.Pointer.ToInt64().ToString("X"),
                ["key"] = r.Key.ToString("X")
            });
        }
        return list;
    }
    /// <summary>
    /// Returns the newest n lines oldest first; n at or above the count gives all, n of zero or
    /// less gives none.
    /// </summary>
    public static List<string> SiEvents(int n) => SiLog.Skip(Math.Max(0, SiLog.Count - n)).ToList();
    public static Panel SiByPtr(string hex)
    {
        // Parses the hex that SiPanelList writes under "ptr"; malformed hex throws from Convert,
        // an unknown pointer returns null.
        var p = new IntPtr(Convert.ToInt64(hex, 16));
        return SiPanels.TryGetValue(p, out var rec) ? rec.El : null;
    }

    // --- hook installation ---------------------------------------------------

    private static void TryPatch(Harmony h, MethodInfo target, string postfix)
    {
        try
        {
            // A missing target logs and returns, so one absent overload does not stop the others.
            if (target == null) { Plugin.L.LogWarning("Patch target missing for " + postfix); return; }
            // The postfix is looked up by name on UiTracker; any patch failure goes to Plugin.Err
            // with the exception.
            h.Patch(target, postfix: new HarmonyMethod(AccessTools.Method(typeof(UiTracker), postfix)));
            // Parameter type names are logged so overloads of the same method can be told apart.
            Plugin.L.LogInfo($"Patched {target.DeclaringType?.Name}.{target.Name}({string.Join(",", target.GetParameters().Select(p => p.ParameterType.Name))})");
        }
        catch (Exception e) { Plugin.Err("Patch " + target?.Name + " failed", e); }
    }

    public static void Install(Harmony h)
    {
        // Both Instantiate overloads: Instantiate() (whole page) and
        // Instantiate(String rootName), and two CloneTree overloads.
        TryPatch(h, AccessTools.Method(typeof(VisualTreeAsset), "Instantiate", Array.Empty<Type>()), nameof(PostInstantiate));
        TryPatch(h, AccessTools.Method(typeof(VisualTreeAsset), "Instantiate", new[] { typeof(string) }), nameof(PostInstantiate));
        // Harmony binds the postfix parameter `target` by name to the original's argument, so the
        // recorded root is the element the tree was cloned into.
        TryPatch(h, AccessTools.Method(typeof(VisualTreeAsset), "CloneTree", new[] { typeof(VisualElement) }), nameof(PostCloneInto));
        TryPatch(h, AccessTools.Method(typeof(VisualTreeAsset), "CloneTree", new[] { typeof(VisualElement), typeof(CreationContext) }), nameof(PostCloneInto));
    }

    /// <summary>
    /// __result is the TemplateContainer the original returned, recorded as the shot root.
    /// </summary>
    public static void PostInstantiate(VisualTreeAsset __instance, TemplateContainer __result)
        => Record(__instance, __result, "Instantiate");

    public static void PostCloneInto(VisualTreeAsset __instance, VisualElement target)
        => Record(__instance, target, "CloneTree");

    /// <summary>
    /// Unlike RecordSi, no watch is opened here: the sweep only covers SI panels, so later retries
    /// for these trees come through ApplyAnchorsNow.
    /// </summary>
    private static void Record(VisualTreeAsset asset, VisualElement root, string via)
    {
        try
        {
            if (asset == null || root == null) return;
            // A nameless asset is counted and matched under "?".
            string name = asset.name ?? "?";
            AssetCounts[name] = AssetCounts.TryGetValue(name, out int c) ? c + 1 : 1;
            Recent.Add(new Shot { Frame = Time.frameCount, T = Time.realtimeSinceStartup, Asset = name, Via = via, Root = root });
            // Same cap as the SI log: the newest 400 shots are kept.
            if (Recent.Count > 400) Recent.RemoveRange(0, Recent.Count - 400);
            foreach (var rule in Anchors)
                if (string.Equals(rule.Asset, name, StringComparison.Ordinal)) InjectButton(root, rule);
        }
        catch (Exception e) { Plugin.L.LogWarning("Record: " + e.Message); }
    }

    // --- top-level panel discovery (whole-page roots, e.g. the title menu) ---

    public static void Tick()
    {
        // SweepAnchors throttles itself to every 0.25 s; TickTalkFit runs on every call.
        SweepAnchors();
            ChatPanel.TickTalkFit();
        if (Time.realtimeSinceStartup < _nextPanelScan) return;
        // The next scan time is set before scanning, so scans start five seconds apart however
        // long one takes.
        _nextPanelScan = Time.realtimeSinceStartup + 5f;
        RefreshPanels();
    }

    public static void RefreshPanels()
    {
        // A local function, so the same delegate can be handed to AddSiTrees.
        void add(VisualElement vt) => AddPanel(vt);

        // Five sources are tried, each in its own try, so one failing source does not stop the
        // rest; AddPanel drops nulls and repeats, so rescans only append new roots.
        try
        {
            var over = new Il2CppSystem.Collections.Generic.List<BaseRuntimePanel>();
            var world = new Il2CppSystem.Collections.Generic.List<BaseRuntimePanel>();
            // Fills one list with screen-overlay panels and one with world-space panels.
            UIElementsRuntimeUtility.GetPlayerPanelsByRenderMode(over, world);
            for (int i = 0; i < over.Count; i++) add(over[i]?.visualTree);
            for (int i = 0; i < world.Count; i++) add(world[i]?.visualTree);
        }
        catch (Exception e) { LogOnce("runtime panel list: " + e.Message); }

        try
        {
            // The internal access fields reach the runtime panel behind each PanelSettings asset;
            // null-conditionals turn unset ones into null, which AddPanel ignores.
            foreach (var ps in Resources.FindObjectsOfTypeAll<PanelSettings>())
                add(ps?.m_PanelAccess?.m_RuntimePanel?.visualTree);
        }
        catch (Exception e) { LogOnce("PanelSettings scan: " + e.Message); }

        try
        {
            foreach (var doc in Resources.FindObjectsOfTypeAll<UIDocument>())
                add(doc?.rootVisualElement?.panel?.visualTree);
        }
        catch (Exception e) { LogOnce("UIDocument scan: " + e.Message); }

        // Adds the page root each recorded tree currently sits in.
        foreach (var s in Recent)
        {
            try { add(s.Root?.panel?.visualTree); } catch { } // a disposed element can throw
        }
        // The trees of the SI.Bindable screens, too.
        try { AddSiTrees(add); } catch { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AddSiTrees(Action<VisualElement> add)
    {
        // Adds the page root of each tracked SI panel.
        foreach (var rec in SiPanels.Values)
        {
            try { add(rec.El?.panel?.visualTree); } catch { }
        }
    }

    // Registers a page root once, under the next panel index.
    internal static void AddPanel(VisualElement vt)
    {
        if (vt == null) return;
        // Duplicate check by native pointer, a linear scan over all known roots.
        foreach (var e in Panels)
            if (e.Pointer == vt.Pointer) return;
        Panels.Add(vt);
        // Count minus one is the index just assigned, the number Resolve expects.
        Plugin.L.LogInfo($"Found UI panel #{Panels.Count - 1}: children={vt.hierarchy.childCount} rect={Fmt(vt.worldBound)}");
    }

    // The page tree that most of the recent, still shown instantiations live in,
    // ignoring the assets in `skip`; on a tie the later one wins.
    internal static VisualElement RecentTree(ICollection<string> skip)
    {
        // Counts qualifying shots per page pointer; best moves whenever a page's running count
        // reaches the current top, so on a tie the page that reached it later wins.
        var counts = new Dictionary<IntPtr, int>();
        VisualElement best = null;
        int bestN = 0;
        foreach (var s in Recent)
        {
            try
            {
                // Example: pages A, A, B, B give A 1, A 2 (best A), B 1, then B 2, which meets
                // bestN and makes B best; null comes back when no shot qualifies.
                if (s.Root == null || skip.Contains(s.Asset) || !SafeAttached(s.Root) || !Shown(s.Root)) continue;
                var pg = s.Root.panel?.visualTree; // Shown(s.Root) above says this is attached
                if (pg == null) continue;
                int n = counts[pg.Pointer] = (counts.TryGetValue(pg.Pointer, out int x) ? x : 0) + 1;
                if (n >= bestN) { best = pg; bestN = n; }
            }
            catch { }
        }

        return best;
    }

    /// <summary>
    /// Diagnostic report: every drawn runtime panel with its settings, plus every PanelSettings
    /// asset and whether it has a runtime panel; each read has its own try so one failing getter
    /// only leaves its key out.
    /// </summary>
    public static Dictionary<string, object> RuntimePanelInfo()
    {
        var ret = new Dictionary<string, object>();
        var drawn = new List<object>();

        void one(BaseRuntimePanel bp, string mode)
        {
            var d = new Dictionary<string, object> { ["mode"] = mode };
            try { d["children"] = bp.visualTree.hierarchy.childCount; d["rect"] = Fmt(bp.visualTree.worldBound); } catch { }
            try { d["sort"] = bp.sortingPriority; } catch { }
            try { d["target"] = bp.targetTexture != null; } catch { }
            try { d["owner"] = bp.ownerObject?.name ?? ""; } catch { }
            // The settings behind it.
            try
            {
                // TryCast gives null for other panel types, which leaves the settings keys out.
                var rp = bp.TryCast<RuntimePanel>();
                var ps = rp?.panelSettings;
                if (ps != null)
                {
                    d["settings"] = ps.name; d["clear"] = ps.clearColor; d["clearValue"] = ps.colorClearValue.ToString();
                    d["settingsSort"] = ps.sortingOrder; d["renderMode"] = ps.renderMode.ToString();
                }
            }
            catch (Exception e) { d["settingsErr"] = e.Message; }
            drawn.Add(d);
        }
        try
        {
            var over = new Il2CppSystem.Collections.Generic.List<BaseRuntimePanel>();
            var world = new Il2CppSystem.Collections.Generic.List<BaseRuntimePanel>();
            UIElementsRuntimeUtility.GetPlayerPanelsByRenderMode(over, world);
            for (int i = 0; i < over.Count; i++) one(over[i], "overlay");
            for (int i = 0; i < world.Count; i++) one(world[i], "world");
        }
        catch (Exception e) { ret["drawnErr"] = e.Message; }
        ret["drawn"] = drawn;

        var assets = new List<object>();
        try
        {
            foreach (var ps in Resources.FindObjectsOfTypeAll<PanelSettings>())
            {
                var d = new Dictionary<string, object>
                {
                    ["name"] = ps.name, ["clear"] = ps.clearColor, ["sort"] = ps.sortingOrder
                };
                try { d["hasPanel"] = ps.m_PanelAccess?.m_RuntimePanel != null; } catch (Exception e) { d["hasPanelErr"] = e.Message; }
                assets.Add(d);
            }
        }
        catch (Exception e) { ret["assetsErr"] = e.Message; }
        ret["assets"] = assets;
        return ret;
    }

    // --- reflection & dump ---------------------------------------------------

    // A path of child indices under a panel given by index, or under an SI panel
    // given by its pointer string when `ptr` is set.
    public static VisualElement Resolve(int panel, string path, string ptr = null)
    {
        VisualElement root;
        // A non-empty ptr takes precedence over the panel index.
        if (!string.IsNullOrEmpty(ptr)) root = SiByPtr(ptr) ?? throw new ArgumentException("unknown SI panel ptr");
        else
        {
            if (panel < 0 || panel >= Panels.Count) throw new ArgumentException("bad panel index");
            root = Panels[panel];
        }
        if (string.IsNullOrEmpty(path)) return root;
        // Empty segments are dropped, so "0//2" equals "0/2"; a non-numeric segment throws from
        // int.Parse. Example: "1/0" is child 1 of the root, then that child's child 0.
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = int.Parse(part);
            if (i < 0 || i >= root.hierarchy.childCount) throw new ArgumentException("path out of range at " + part);
            root = root.hierarchy.ElementAt(i);
        }
        return root;
    }

    public static string TypeName(VisualElement el)
    {
        // The Il2Cpp runtime type is reported, so subclasses show their own name; BindKey and
        // Find's type filter depend on this.
        try { return ((Il2CppSystem.Object)el).GetIl2CppType().Name; }
        catch { return "?"; }
    }

    public static string TextOf(VisualElement el)
    {
        // The secret check comes first, so password text is never read.
        if (InSecretField(el)) return null;
        // Labels and Buttons are TextElements and report their text; a TextField reports its
        // value.
        if (el.TryCast<TextElement>() is { } te) return te.text;
        if (el.TryCast<TextField>() is { } tf) return tf.value;
        return null;
    }

    // The element's style classes, space separated.
    public static string Classes(VisualElement el)
    {
        try
        {
            // Class names are copied into a managed list before joining; any failure gives an
            // empty string.
            var list = el.GetClassesForIteration();
            if (list == null) return "";
            var parts = new List<string>();
            for (int i = 0; i < list.Count; i++) parts.Add(list[i]);
            return string.Join(" ", parts);
        }
        catch { return ""; }
    }

    public static bool Shown(VisualElement el)
    {
        // Only this element's own display and visibility are read; a style read that throws counts
        // as shown.
        try { return el.resolvedStyle.display != DisplayStyle.None && el.visible; }
        catch { return true; }
    }

    /// <summary>
    /// Rounds each value, e.g. x 10.4, y 20.6, width 100, height 50 gives "10,21,100,50".
    /// </summary>
    public static string Fmt(Rect r) => $"{r.x:F0},{r.y:F0},{r.width:F0},{r.height:F0}";

    public static Dictionary<string, object> Node(VisualElement el, string path, int depth, ref int budget)
    {
        // budget is shared by ref through the recursion, so each node emitted, at any depth, uses
        // one unit of the caller's total.
        budget--;
        // Short keys: p path, t type, n name, c classes, x text, r rect, k child count, ch
        // children, key binding key.
        var d = new Dictionary<string, object> { ["p"] = path, ["t"] = TypeName(el) };
        if (!string.IsNullOrEmpty(el.name)) d["n"] = el.name;
        var cls = Classes(el);
        if (cls.Length > 0) d["c"] = cls;
        var txt = TextOf(el);
        // Rich-text tags such as <b> are stripped first, so the 200-character limit counts visible
        // text.
        if (!string.IsNullOrEmpty(txt)) txt = Regex.Replace(txt, "<[^>]+>", "");
        if (!string.IsNullOrEmpty(txt)) d["x"] = txt.Length > 200 ? txt.Substring(0, 200) + "…" : txt;
        if (!Shown(el)) d["hidden"] = true;
        d["r"] = Fmt(el.worldBound);
        // A zero key is still written here as "0", whereas BindKeysUnder skips zero keys.
        if (BindKey(el) is ulong bk) d["key"] = bk.ToString("X");
        int ch = el.hierarchy.childCount;
        if (ch > 0) d["k"] = ch;
        if (depth > 0 && ch > 0 && budget > 0)
        {
            var kids = new List<object>();
            // Budget is checked before each child, so a large tree stops part way; k still reports
            // the full child count.
            for (int i = 0; i < ch && budget > 0; i++)
                kids.Add(Node(el.hierarchy.ElementAt(i), path.Length == 0 ? i.ToString() : path + "/" + i, depth - 1, ref budget));
            d["ch"] = kids;
        }
        return d;
    }

    /// <summary>
    /// A lazy pre-order walk; a negative onlyPanel means all panels, and seen runs across panels,
    /// so maxNodes caps the total.
    /// </summary>
    public static IEnumerable<(int panel, string path, VisualElement el)> Walk(int onlyPanel, int maxNodes)
    {
        int seen = 0;
        for (int p = 0; p < Panels.Count; p++)
        {
            if (onlyPanel >= 0 && p != onlyPanel) continue;
            var stack = new Stack<(VisualElement el, string path)>();
            stack.Push((Panels[p], ""));
            // Once the total cap is hit, later panels push their root but yield nothing.
            while (stack.Count > 0 && seen < maxNodes)
            {
                var (el, path) = stack.Pop();
                seen++;
                yield return (p, path, el);
                for (int i = el.hierarchy.childCount - 1; i >= 0; i--)
                    stack.Push((el.hierarchy.ElementAt(i), path.Length == 0 ? i.ToString() : path + "/" + i));
            }
        }
    }

    public static List<object> Find(int panel, string text, string name, string type, string cls, bool onlyShown, int max)
    {
        var outp = new List<object>();
        // The text filter is a case-insensitive regex, so an invalid pattern throws here before
        // any walk.
        Regex rx = string.IsNullOrEmpty(text) ? null : new Regex(text, RegexOptions.IgnoreCase);
        foreach (var (p, path, el) in Walk(panel, 300000))
        {
            // All filters must pass; name, type and class are case-insensitive substrings, and the
            // walk is capped at 300000 nodes.
            if (onlyShown && !Shown(el)) continue;
            if (!string.IsNullOrEmpty(name) && !(el.name ?? "").Contains(name, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrEmpty(type) && !TypeName(el).Contains(type, StringComparison.OrdinalIgnoreCase)) continue;
            if (!string.IsNullOrEmpty(cls) && !Classes(el).Contains(cls, StringComparison.OrdinalIgnoreCase)) continue;
            string txt = null;
            if (rx != null)
            {
                // Text is read only when a pattern is given; secret fields give null and so never
                // match.
                txt = TextOf(el);
                if (string.IsNullOrEmpty(txt) || !rx.IsMatch(txt)) continue;
            }
            // Depth 0 with a budget of 1 yields one entry with no children, tagged with its panel
            // index.
            int budget = 1;
            var d = Node(el, path, 0, ref budget);
            d["panel"] = p;
            outp.Add(d);
            if (outp.Count >= max) break;
        }
        return outp;
    }

    // --- interaction ---------------------------------------------------------

    // Clicks the nearest Button at the element or among its five closest ancestors.
    public static string Click(VisualElement el, string mode)
    {
        VisualElement cur = el;
        for (int up = 0; up < 6 && cur != null; up++, cur = cur.parent)
        {
            // The walk covers the element and five ancestors (up 0 to 5) and stops at the first
            // Button.
            if (cur.TryCast<Button>() is not { } b) continue;
            // "submit" sends a pooled NavigationSubmitEvent targeted at the button and disposes it
            // after sending; any other mode invokes the button's clickable directly.
            if (mode == "submit")
            {
                using var e = NavigationSubmitEvent.GetPooled(EventModifiers.None);
                e.target = b.Cast<IEventHandler>();
                InputSim.NoteAim(b);
                b.SendEvent(e);
            }
            else b.clickable?.Invoke(null);
            // up is how many levels above the given element the button was, 0 meaning the element
            // itself.
            return $"clicked {TypeName(b)} '{b.text}' (up {up})";
        }
        throw new InvalidOperationException("no Button at or above this element");
    }

    // --- bookkeeping ---------------------------------------------------------

    public static List<object> RecentShots(int n) =>
        Recent.Skip(Math.Max(0, Recent.Count - n)).Select(s => (object)new Dictionary<string, object>
        {
            // The newest n shots, oldest first.
            ["f"] = s.Frame, ["t"] = Math.Round(s.T, 1), ["asset"] = s.Asset, ["via"] = s.Via,
            ["root"] = s.Root?.name ?? "", ["attached"] = SafeAttached(s.Root)
        }).ToList();

    private static bool SafeAttached(VisualElement e)
    {
        // A null element or a throwing panel getter both count as detached.
        try { return e?.panel != null; } catch { return false; }
    }

    /// <summary>
    /// A copy, so callers cannot change the tally.
    /// </summary>
    public static Dictionary<string, int> Counts() => new(AssetCounts);

    // --- talk-button injection ----------------------------------------------

    private static void LogOnce(string msg) { if (Logged.Add(msg)) Plugin.L.LogWarning(msg); }

    /// <summary>
    /// Public form: no on-screen preference, and the host found is dropped.
    /// </summary>
    public static string InjectButton(VisualElement container, AnchorRule rule) =>
        InjectButton(container, rule, out _, preferOnScreen: false);

    /// <summary>
    /// Returns one of "off", "into-element not found", "already there" or "injected"; host is the
    /// container unless Into is set, and EnsureButton and RecordSi branch on these exact strings.
    /// </summary>
    private static string InjectButton(VisualElement container, AnchorRule rule, out VisualElement host, bool preferOnScreen)
    {
        host = container;
        if (!Plugin.ShowTalkButton.Value) return "off";

        if (!string.IsNullOrEmpty(rule.Into))
        {
            host = null;
            VisualElement any = null;
            int onScreenSkipped = 0;
            // The search looks at up to 20000 nodes; with preferOnScreen, subtrees hidden by
            // display:none are skipped.
            foreach (var (_, _, el) in WalkFrom(container, 20000, preferOnScreen))
            {
                if (el.name != rule.Into) continue;
                any ??= el;
                // When an on-screen copy is preferred, off-screen matches are passed over,
                // at most four of them; the first match is the fallback.
                if (preferOnScreen && !OnScreen(el))
                {
                    // Trace: the first three off-screen matches continue the search (counter 1, 2,
                    // 3); the fourth reaches 4 and breaks, leaving host null so the first match is
                    // used.
                    if (++onScreenSkipped < 4) continue; // off screen, keep looking for a live one
                    else break;
                }
                host = el; break;
            }
            host ??= any;
            if (host == null) return "into-element not found";
        }

        // Only direct children of host are checked, so injection is repeated per host but never
        // twice into the same host.
        if (HasTalkButton(host)) return "already there";

        // The click opens the chat from the container, the page or tree root, not from the inner
        // host.
        var b = ChatPanel.MakeTalkButton(rule.Label, () => ChatPanel.OpenFrom(container, true, true));
        // This name is the marker HasTalkButton and RemoveTalkButtons search for.
        b.name = "fmllm-talk-button";
        host.Add(b);
        ChatPanel.FitTalkButton(b, host);
        return "injected";
    }

    private static bool OnScreen(VisualElement el)
    {
        try
        {
            Rect r = el.worldBound;
            // Needs a shown element with a laid-out size over one pixel each way; a 0×0 or not yet
            // laid-out element is off screen, and exceptions also give false.
            return Shown(el) && !float.IsNaN(r.width) && r.width > 1 && r.height > 1;
        }
        catch { return false; }
    }

    private static bool HasTalkButton(VisualElement host)
    {
        for (int i = 0; i < host.hierarchy.childCount; i++)
            if (host.hierarchy.ElementAt(i).name == "fmllm-talk-button") return true;
        return false;
    }

    /// <summary>
    /// One retry window: Until is Since plus four seconds, and Via names the event that opened it,
    /// for the log.
    /// </summary>
    private sealed class AnchorWatch
    {
        public SiPanel Rec;
        public AnchorRule Rule;
        public float Since;
        public float Until;
        public string Via = "";
    }

    // SI pages can finish building after their events, so the button is retried on a
    // watched page for a few seconds after each event.
    private static readonly Dictionary<IntPtr, AnchorWatch> Watched = [];

    // Pages with an anchor rule are also checked at a low rate for as long as they live.
    private static float _nextSweep, _nextCheck;

    private static void WatchAnchor(SiPanel rec, AnchorRule rule, string via)
    {
        float now = Time.realtimeSinceStartup;
        // One watch per page pointer: a later event, or a second matching rule, replaces the
        // previous watch and restarts the four seconds.
        Watched[rec.El.Pointer] = new AnchorWatch { Rec = rec, Rule = rule, Since = now, Until = now + WatchSeconds, Via = via };
        // Clearing the backoff lets the steady check try this page again as soon as its watch
        // ends.
        NotFoundUntil.Remove(rec.El.Pointer);
    }

    private static void SweepAnchors()
    {
        float now = Time.realtimeSinceStartup;
        if (now < _nextSweep) return;
        _nextSweep = now + SweepEvery;

        // While the setting is off, pending watches are dropped and nothing else runs.
        if (!Plugin.ShowTalkButton.Value)
        {
            if (Watched.Count > 0) Watched.Clear();
            return;
        }

        // This return comes before the stopwatch, so idle calls are not counted in the statistics.
        if (Watched.Count == 0 && now < _nextCheck)
            return; // nothing tracked and the steady-state rate says not yet

        var run = Stopwatch.StartNew();
        try
        {
            if (Watched.Count > 0)
            {
                // A snapshot of the keys lets watches be removed inside the loop.
                foreach (var ptr in Watched.Keys.ToList())
                {
                    var w = Watched[ptr];
                    // Expired or detached watches end; a hidden page keeps its watch and is
                    // retried until the window closes.
                    if (now > w.Until || !SafeAttached(w.Rec.El))
                    {
                        Watched.Remove(ptr); continue;
                    }
                    if (Shown(w.Rec.El))
                        EnsureButton(w.Rec, w.Rule, $"{now - w.Since:0.0} s after {w.Via}");
                }
            }
            // Returning here still runs the finally block, so watch-only runs are counted too.
            if (now < _nextCheck) return;
            _nextCheck = now + CheckSeconds;

            // Pages with a rule that are on screen but whose button is not mounted.
            foreach (var rec in SiPanels.Values.ToList())
            {
                // Pages under a watch were handled above; the rest need a rule, an attached
                // on-screen panel, no mounted button at the remembered host and no active backoff.
                if (Watched.ContainsKey(rec.El.Pointer)) continue;
                AnchorRule rule = null;
                foreach (var r in Anchors) if (string.Equals(r.Asset, rec.Id, StringComparison.Ordinal)) { rule = r; break; }
                if (rule == null || !SafeAttached(rec.El) || !OnScreen(rec.El)) continue;
                if (AnchorHosts.TryGetValue(rec.El.Pointer, out var host) && SafeAttached(host) && OnScreen(host) && HasTalkButton(host)) continue;
                if (NotFoundUntil.TryGetValue(rec.El.Pointer, out float wait) && now < wait) continue;

                EnsureButton(rec, rule, "the 2 s check (no event)");
            }
        }
        catch (Exception e) { LogOnce("Talk button sweep: " + e.Message); }
        finally
        {
            // Sweep cost, logged at most once a minute and only after new page walks.
            double ms = run.Elapsed.TotalMilliseconds;
            // Every run that got past the early returns is timed.
            _sweepRuns++; _sweepMsSum += ms; if (ms > _sweepMsMax) _sweepMsMax = ms;
            // Example: a log at 100 s with 3 walks sets the next eligible time to 160 s; if walks
            // are still 3 then, nothing is logged until a new walk.
            if (now >= _sweepLogNext && _sweepWalks != _sweepWalksLogged)
            {
                _sweepLogNext = now + 60;
                _sweepWalksLogged = _sweepWalks;
                Plugin.L.LogInfo($"Talk button sweep: {_sweepRuns} runs, {_sweepWalks} page walks, avg {_sweepMsSum / _sweepRuns:F2} ms, max {_sweepMsMax:F2} ms, late adds {LateAdds}");
            }
        }
    }

    private static void EnsureButton(SiPanel rec, AnchorRule rule, string how)
    {
        if (!Plugin.ShowTalkButton.Value) return;
        // Returns early when the remembered host is attached, on screen and holds the button.
        if (AnchorHosts.TryGetValue(rec.El.Pointer, out var h) && SafeAttached(h) && OnScreen(h) && HasTalkButton(h)) return; // already there, mounted
        float now = Time.realtimeSinceStartup;
        if (NextWalk.TryGetValue(rec.El.Pointer, out float next) && now < next) return;
        // Set before walking, so a failing walk also waits a second before the next try.
        NextWalk[rec.El.Pointer] = now + 1f; // at most a page walk a second per page
        _sweepWalks++;

        var result = InjectButton(rec.El, rule, out var host, preferOnScreen: true);
        // A missing Into element, or a button found only on an off-screen host, starts the 10 s
        // backoff; only the missing case returns without recording the host.
        if (result == "into-element not found" ||
            (result == "already there" && host != null && !OnScreen(host)))
        {
            NotFoundUntil[rec.El.Pointer] = Time.realtimeSinceStartup + NotFoundBackoff;
            if (result == "into-element not found") return; // row not built yet; the timed checks retry
        }
        if (host != null) AnchorHosts[rec.El.Pointer] = host;
        if (result == "injected")
        {
            LateAdds++;
            Plugin.L.LogInfo($"Talk button added late on {rec.Id} ({how}); late adds so far: {LateAdds}");
        }
        // Above 64 remembered hosts, detached ones are purged together with their backoff and walk
        // entries.
        if (AnchorHosts.Count > 64)
        {
            foreach (var k in AnchorHosts.Keys.ToList())
                if (!SafeAttached(AnchorHosts[k])) { AnchorHosts.Remove(k); NotFoundUntil.Remove(k); NextWalk.Remove(k); }
        }
    }

    // Depth-first walk under one root; with skipHidden, subtrees hidden by display:none
    // (other than the root) are left out.
    private static IEnumerable<(int panel, string path, VisualElement el)> WalkFrom(VisualElement root, int max, bool skipHidden = false)
    {
        // Yields panel 0 and an empty path for every element; only the element is meaningful.
        int seen = 0;
        var stack = new Stack<VisualElement>();
        stack.Push(root);
        while (stack.Count > 0 && seen < max)
        {
            var el = stack.Pop();
            seen++;
            // The root is never skipped, so a hidden page is still searched; a skipped node's
            // children are not pushed, though it still counts toward max.
            if (skipHidden && el != root && IsDisplayNone(el)) continue;
            yield return (0, "", el);
            for (int i = el.hierarchy.childCount - 1; i >= 0; i--)
                stack.Push(el.hierarchy.ElementAt(i));
        }
    }

    private static bool IsDisplayNone(VisualElement el)
    {
        // A style read that throws counts as displayed.
        try { return el.resolvedStyle.display == DisplayStyle.None; }
        catch { return false; }
    }

    /// <summary>
    /// Page pointer to the element where the button was last placed or found.
    /// </summary>
    private static readonly Dictionary<IntPtr, VisualElement> AnchorHosts = [];
    /// <summary>
    /// Page pointer to the time before which the steady check skips that page.
    /// </summary>
    private static readonly Dictionary<IntPtr, float> NotFoundUntil = [];
    /// <summary>
    /// Page pointer to the earliest time EnsureButton may walk that page again.
    /// </summary>
    private static readonly Dictionary<IntPtr, float> NextWalk = [];
    internal static void TalkButtonSwitched(bool on)
    {
        try
        {
            // Switching off keeps the backoff and walk maps; switching on clears them so every
            // page is eligible at once.
            if (!on)
            {
                Watched.Clear();
                AnchorHosts.Clear();
                int n = RemoveTalkButtons();
                Plugin.L.LogInfo($"Talk button switched off: {n} removed");
            }
            else
            {
                // A page that failed its last check may be answerable now.
                NextWalk.Clear(); NotFoundUntil.Clear(); _nextCheck = 0;
                int n = ApplyAnchorsNow();
                Plugin.L.LogInfo($"Talk button switched on: {n} added");
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("TalkButtonSwitched: " + e.Message); }
    }

    private static int RemoveTalkButtons()
    {
        // Roots to walk: every tracked page plus every recorded tree, each visited once.
        var roots = new List<VisualElement>();
        // Roots are de-duplicated by pointer; only SI panels and recorded trees are walked, not
        // the roots found by RefreshPanels.
        var seen = new HashSet<IntPtr>();
        foreach (var rec in SiPanels.Values)
            if (SafeAttached(rec.El) && seen.Add(rec.El.Pointer)) roots.Add(rec.El);
        foreach (var s in Recent)
            if (s.Root != null && SafeAttached(s.Root) && seen.Add(s.Root.Pointer)) roots.Add(s.Root);

        int removed = 0;
        foreach (var root in roots)
        {
            // Matches are collected first and removed after the walk, so the hierarchy is not
            // changed while it is being walked.
            var victims = new List<VisualElement>();
            // No hidden-subtree skipping here, so buttons in hidden parts are removed too; at most
            // 20000 nodes per root.
            foreach (var (_, _, el) in WalkFrom(root, 20000))
                if (el.name == "fmllm-talk-button") victims.Add(el);
            foreach (var v in victims)
            {
                try { v.RemoveFromHierarchy(); removed++; }
                catch (Exception e) { LogOnce("Remove talk button: " + e.Message); }
            }
        }
        return removed;
    }

    internal static VisualElement TalkAnchorPage(string onlyAsset = null)
    {
        // Among attached, on-screen SI panels with a rule, optionally limited to one id, the one
        // with the latest event wins; null when none qualifies.
        SiPanel best = null;
        foreach (var rec in SiPanels.Values)
        {
            if (onlyAsset != null && rec.Id != onlyAsset) continue;
            bool rule = false;
            foreach (var r in Anchors) if (string.Equals(r.Asset, rec.Id, StringComparison.Ordinal)) { rule = true; break; }
            if (!rule || !SafeAttached(rec.El) || !OnScreen(rec.El)) continue;
            if (best == null || rec.LastT > best.LastT) best = rec;
        }
        return best?.El;
    }

    // Apply every rule to every attached page right now; returns the buttons added.
    public static int ApplyAnchorsNow()
    {
        // Counts only "injected" results, so pages already holding the button add nothing;
        // AnchorHosts is not updated here.
        int n = 0;
        foreach (var rec in SiPanels.Values)
        {
            if (!SafeAttached(rec.El)) continue;
            foreach (var rule in Anchors)
                if (rule.Asset == rec.Id && InjectButton(rec.El, rule) == "injected") n++;
        }
        foreach (var s in Recent)
        {
            // A shot with a null root is skipped, since SafeAttached(null) is false.
            if (!SafeAttached(s.Root)) continue;
            foreach (var rule in Anchors)
                if (rule.Asset == s.Asset && InjectButton(s.Root, rule) == "injected") n++;
        }
        return n;
    }
}

/*
 * Serves diagnostic routes that read the UI Toolkit panels and the chat reserve state and return
 * JSON built by Json.Ok. Each route runs its work through Runner.RunOnMain with a 10000 limit. The
 * panels route summarises every panel that UiTracker knows about and marks which index holds the
 * chat panel's root. The tree and overflow routes start from an element picked by the panel and
 * path query values, using the chat panel when no panel is given. The tree route builds nested
 * dictionaries through Node and Inline, and the overflow route collects one text line per element
 * that sticks out.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

/// Read-only probes of the UI Toolkit panels and of the ChatReserve state. The snapshots are
/// meant to be diffed against a known-good tree. They only report; they change nothing.
/// Routes: /reserve/{panels,tree,overflow,state}.
internal static class ReserveProbe
{
    /// <summary>
    /// Returns an empty string when the key is missing, so an absent path resolves from the panel
    /// root.
    /// </summary>
    private static string S(Dictionary<string, string> q, string k) => q.TryGetValue(k, out var v) ? v : "";
    /// <summary>
    /// Falls back to d when the key is missing or does not parse as an integer, so "depth=abc"
    /// gives the caller's default.
    /// </summary>
    private static int I(Dictionary<string, string> q, string k, int d) => q.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : d;

    /// <summary>
    /// A Null keyword yields null, which Inline then drops. Other keywords such as Auto yield their
    /// name. A set length yields its value with no decimals plus "%" for percent, so 33.6 percent
    /// becomes "34%".
    /// </summary>
    private static string Len(StyleLength l)
        => l.keyword == StyleKeyword.Null ? null
            : l.keyword != StyleKeyword.Undefined ? l.keyword.ToString()
            : l.value.value.ToString("F0") + (l.value.unit == LengthUnit.Percent ? "%" : "");

    /// <summary>
    /// Reports only style values set on the element itself, under short keys. The enum properties
    /// are added only when their keyword is Undefined, and any read that throws is skipped.
    /// </summary>
    private static Dictionary<string, object> Inline(VisualElement el)
    {
        var d = new Dictionary<string, object>();
        // Null values leave no key behind, so an unset length simply does not appear.
        void A(string i, string v) { if (v != null) d[i] = v; }
        var s = el.style;
        try { if (s.position.keyword == StyleKeyword.Undefined) A("position", s.position.value.ToString()); } catch { }
        A("left", Len(s.left)); A("right", Len(s.right)); A("top", Len(s.top)); A("bottom", Len(s.bottom)); A("width", Len(s.width)); A("height", Len(s.height));
        A("mL", Len(s.marginLeft)); A("mR", Len(s.marginRight)); A("mT", Len(s.marginTop)); A("mB", Len(s.marginBottom));
        A("pL", Len(s.paddingLeft)); A("pR", Len(s.paddingRight));
        try { if (s.flexGrow.keyword == StyleKeyword.Undefined) A("flexGrow", s.flexGrow.value.ToString()); } catch { }
        try { if (s.flexShrink.keyword == StyleKeyword.Undefined) A("flexShrink", s.flexShrink.value.ToString()); } catch { }
        try { if (s.flexDirection.keyword == StyleKeyword.Undefined) A("flexDir", s.flexDirection.value.ToString()); } catch { }
        try { if (s.overflow.keyword == StyleKeyword.Undefined) A("overflow", s.overflow.value.ToString()); } catch { }
        try { if (s.display.keyword == StyleKeyword.Undefined) A("display", s.display.value.ToString()); } catch { }
        return d;
    }

    /// <summary>
    /// The budget is shared by reference across the whole recursion and each call spends one. With
    /// max 3 and depth 2, the root, its first child and that child's first child use it all, so
    /// every other child is left out.
    /// </summary>
    private static Dictionary<string, object> Node(VisualElement el, string path, int depth, ref int budget)
    {
        budget--;
        var o = new Dictionary<string, object> { ["p"] = path, ["t"] = UiTracker.TypeName(el) };
        if (!string.IsNullOrEmpty(el.name)) o["n"] = el.name;
        // Class lists longer than 160 characters are cut and end with an ellipsis.
        var cls = UiTracker.Classes(el); if (cls.Length > 0) o["c"] = cls.Length > 160 ? cls.Substring(0, 160) + "…" : cls;
        var inl = Inline(el); if (inl.Count > 0) o["inline"] = inl;
        try
        {
            var r = el.resolvedStyle;
            o["res"] = $"pos={r.position} disp={r.display} w={r.width:F0} h={r.height:F0} mR={r.marginRight:F0} r={r.right:F0} l={r.left:F0}";
        }
        catch { }
        o["world"] = UiTracker.Fmt(el.worldBound);
        // The key appears only for elements that are not shown.
        if (!UiTracker.Shown(el)) o["hidden"] = true;

        var kids = el.hierarchy.childCount;
        // The real child count is kept even when children are not walked, so comparing k with the
        // length of ch shows where depth or budget cut the tree.
        if (kids > 0) o["k"] = kids;
        if (depth > 0 && kids > 0 && budget > 0)
        {
            var arr = new List<object>();
            for (int i = 0; i < kids && budget > 0; i++)
                arr.Add(Node(el.hierarchy.ElementAt(i), path.Length == 0 ? i.ToString() : path + "/" + i, depth - 1, ref budget));
            o["ch"] = arr;
        }
        return o;
    }

    /// <summary>
    /// Matches the exact route string, and anything else returns an error message.
    /// </summary>
    public static string Route(string path, Dictionary<string, string> q)
    {
        switch (path)
        {
            case "/reserve/panels":
                return Runner.RunOnMain(() =>
                {
                    UiTracker.RefreshPanels();
                    var o = new Dictionary<string, object> { ["screen"] = $"{Screen.width}x{Screen.height}", ["dpi"] = Screen.dpi };
                    var arr = new List<object>();
                    // Stays -1 when there is no chat root, when no panel matches, or when the
                    // lookup throws.
                    int chat = -1;
                    try
                    {
                        var local = ChatPanel.RootPanelTree();
                        if (local != null)
                            for (int j = 0; j < UiTracker.Panels.Count; j++)
                                if (UiTracker.Panels[j].Pointer == local.Pointer) chat = j;
                    }
                    catch { }
                    o["chatPanel"] = chat;
                    for (int i = 0; i < UiTracker.Panels.Count; i++)
                    {
                        var p = UiTracker.Panels[i];
                        var e = new Dictionary<string, object>
                        {
                            ["i"] = i, ["children"] = p.hierarchy.childCount,
                            ["world"] = UiTracker.Fmt(p.worldBound), ["layout"] = UiTracker.Fmt(p.layout)
                        };
                        // Screen width over panel layout width, with the divisor floored at 1:
                        // 1920 over 1280 gives 1.5.
                        try { e["scale"] = System.Math.Round((double)Screen.width / System.Math.Max(1f, p.layout.width), 3); } catch { }
                        try
                        {
                            // When the cast gives null, the sort, ppp and owner keys are left out.
                            var panel = p.panel.TryCast<BaseRuntimePanel>();
                            if (panel != null)
                            {
                                e["sort"] = panel.sortingPriority;
                                try { e["ppp"] = panel.scaledPixelsPerPoint; } catch { }
                                try { e["owner"] = panel.ownerObject?.name ?? ""; } catch { }
                            }
                        }
                        catch { }
                        var tops = new List<string>();
                        // Lists at most 40 top-level children per panel.
                        for (int k = 0; k < p.hierarchy.childCount && k < 40; k++)
                        {
                            var c = p.hierarchy.ElementAt(k);
                            tops.Add($"{k}:{UiTracker.TypeName(c)}:{c.name}");
                        }
                        e["top"] = tops;
                        arr.Add(e);
                    }
                    o["panels"] = arr;
                    return Json.Ok(o);
                }, 10000);

            case "/reserve/tree":
                return Runner.RunOnMain(() =>
                {
                    var panel = I(q, "panel", -1);
                    // A missing or negative panel means the chat panel. If no panel matches, the
                    // value stays -1 and is passed to Resolve unchanged.
                    if (panel < 0)
                    {
                        var local = ChatPanel.RootPanelTree();
                        for (int i = 0; i < UiTracker.Panels.Count; i++)
                            if (local != null && UiTracker.Panels[i].Pointer == local.Pointer) panel = i;
                    }
                    var root = UiTracker.Resolve(panel, S(q, "path"), null);
                    var budget = I(q, "max", 400);  // total nodes across the whole walk
                    var o = Node(root, S(q, "path"), I(q, "depth", 2), ref budget);
                    o["panel"] = panel;
                    return Json.Ok(o);
                }, 10000);

            case "/reserve/overflow":
                // Any visible element that sticks out past the right limit or the left edge.
                return Runner.RunOnMain(() =>
                {
                    var panel = I(q, "panel", -1);
                    if (panel < 0)
                    {
                        var local = ChatPanel.RootPanelTree();
                        for (int i = 0; i < UiTracker.Panels.Count; i++)
                            if (local != null && UiTracker.Panels[i].Pointer == local.Pointer) panel = i;
                    }
                    var root = UiTracker.Resolve(panel, S(q, "path"), null);
                    // Width limit in world units, 1280 by default, with a one-unit tolerance on
                    // each edge.
                    var limit = I(q, "limit", 1280);
                    var max = I(q, "max", 40);
                    var outl = new List<string>();

                    void Walk(VisualElement el, string pth, int depth)
                    {
                        // Stops once max lines are collected, and a hidden element skips its whole
                        // subtree.
                        if (outl.Count >= max || !UiTracker.Shown(el)) return;
                        var b = el.worldBound;
                        // Elements with zero width or height are never reported, but their
                        // children are still walked. With limit 1280, an xMax of 1281.5 is
                        // reported and 1280.8 is not.
                        if (b.width > 0 && b.height > 0 && (b.xMax > limit + 1f || b.x < -1f))
                            outl.Add($"{pth} {UiTracker.TypeName(el)}:{el.name} world={UiTracker.Fmt(b)} minW={el.resolvedStyle.minWidth.value:F0} pos={el.resolvedStyle.position} cls={UiTracker.Classes(el)}");
                        // Below depth 40 an element can still be reported, but its children are
                        // not visited.
                        if (depth > 40) return;
                        for (int i = 0; i < el.hierarchy.childCount; i++)
                            Walk(el.hierarchy.ElementAt(i), pth.Length == 0 ? i.ToString() : pth + "/" + i, depth + 1);
                    }

                    Walk(root, S(q, "path"), 0);
                    return Json.Ok(outl);
                }, 10000);

            case "/reserve/state":
                return Runner.RunOnMain(() =>
                {
                    var root = ChatPanel.RootPanelTree();
                    // Without a chat root, the reply holds only a null host entry.
                    return Json.Ok(root != null ? ChatReserve.State(root) : new Dictionary<string, object> { ["host"] = null });
                }, 10000);

            default:
                return Json.Err("unknown reserve route " + path);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>
/// The pick option: an entry named by its place in the game's own list ("@n/m"), or by its text otherwise.
/// The entries are grouped by the list they are bound in, and the bound names of a list's entries say
/// which entry sits at which place.
/// </summary>
internal static class MenuIndex
{
    /// <summary>How high up the tree the bound node or the list's container may be from the entry.</summary>
    const int MaxUp = 8;

    /// <summary>The path read back to check an entry's type.</summary>
    public const string EntryTypePath = "row.PropertyValue";

    /// <summary>The entry the level names: by its place in the game's list when the level is an index,
    /// else by its text.</summary>
    public static ((string text, VisualElement el, bool sel) it, string why) Entry(
        List<(string text, VisualElement el, bool sel)> items, string level)
        => MenuIndexCore.TryParse(level, out int n, out int m) ? Find(items, n, m)
            : ((items ?? new List<(string, VisualElement, bool)>()).FirstOrDefault(x => x.text == level), null);

    /// <summary>The entry's text with the level after it when the level is an index, else the level.</summary>
    public static string Shown(string level, string text)
        => MenuIndexCore.TryParse(level, out int n, out int m) ? text + " (" + level + ")" : level;

    /// <summary>The entries grouped by the list they are bound in; the entry is picked from the first list
    /// found, by the bound names of its entries.</summary>
    public static ((string text, VisualElement el, bool sel) it, string why) Find(
        List<(string text, VisualElement el, bool sel)> items, int n, int m)
    {
        var groups = new List<(IntPtr list, List<(string text, VisualElement el, bool sel)> items, List<string> names)>();
        foreach (var x in items ?? new List<(string text, VisualElement el, bool sel)>())
        {
            if (x.el == null) continue;
            // Entries whose list cannot be found are left out, so they do not count towards m.
            var (list, why, _) = Bound(x.el);
            if (list == IntPtr.Zero) continue;
            // Lists are told apart by their native pointer, in the order first seen.
            int g = groups.FindIndex(z => z.list == list);
            if (g < 0) { groups.Add((list, new List<(string text, VisualElement el, bool sel)>(), new List<string>())); g = groups.Count - 1; }
            groups[g].items.Add(x); groups[g].names.Add(why);
        }
        if (groups.Count == 0) return ((default, null, default), "the menu's entries are not in a list: the menu does not line up with the game's list");
        // Only the first list found is used; entries bound in any other list are ignored.
        var g0 = groups[0];
        int i = MenuIndexCore.Pick(g0.names, n, m, out string why2);
        // Items and names are added in step, so the index from Pick is valid for items.
        return i >= 0 ? (g0.items[i], "") : ((default, null, default), why2);
    }

    /// <summary>The key of the node an entry is bound to, or 0.</summary>
    public static ulong KeyOf(VisualElement text) => text != null ? Bound(text).key : 0;

    /// <summary>The list the element is bound in, as named from its nearest node (both read off its own
    /// bindings, nothing under it is walked) and the node's key.</summary>
    static (IntPtr list, string why, ulong key) Bound(VisualElement text)
    {
        VisualElement sub = null, bound = null;
        string name = null; ulong key = 0; int depth = 0, subAt = -1, boundAt = -1;
        // The text itself is depth 0; the walk ends at MaxUp or once both the bound node and the
        // sub-dropdown container are found.
        for (var e = text; e != null && depth < MaxUp && (sub == null || bound == null); e = e.parent, depth++)
        {
            if (bound == null)
            {
                var nodes = UiTracker.BindKeysUnder(e, 1);
                // The first key found is the node's key; its name may be null when the lookup
                // fails.
                if (nodes.Count > 0) { bound = e; boundAt = depth; key = nodes[0].Item1; name = NodeName(key); }
            }
            if (sub == null && UiTracker.Classes(e).Contains("sub-dropdown-content-container")) { sub = e; subAt = depth; }
        }
        // The farther of the two is the entry's own row: bound at 1 and container at 3 make the
        // container's parent the list. With neither found, the list is zero.
        var owner = subAt >= boundAt ? sub : bound;
        var list = owner?.parent;
        return (list == null ? IntPtr.Zero : list.Pointer, name, key);
    }

    /// <summary>Whether the entry's control carries the type the rule named, and whether there is an answer
    /// for it to be checked against. Not applying is not a failure: only a lookup that could be done and
    /// ruled against is one.</summary>
    public static (bool should, bool ok, string why) CheckType(VisualElement entry, string expect, string tag, bool last)
    {
        ulong key = KeyOf(entry);
        // An entry with no bound node is ruled against, not skipped.
        if (key == 0) return (true, false, "(no bound node)");
        var (has, value) = OneShot.Get("menupick.expect", key, EntryTypePath, tag, 1);
        // No answer yet is not a failure until the last attempt.
        if (!has && !last) return (false, false, "");
        bool ok = has && MenuIndexCore.TypeMatches(value, expect);
        return (true, ok, has ? (MenuIndexCore.Canon(value) == null ? "(unreadable '" + value + "')" : value) : "(not answered)");
    }

    static string NodeName(ulong k)
    {
        // A failure is logged and gives a null name, which Pick then rejects.
        try { var gs = GameSubsystems.Get<BindingSubsystem>(); var key = new Key(k); return gs?.GetNode(ref key)?.Name; }
        catch (Exception e) { Plugin.L.LogWarning("MenuIndex node: " + e.Message); return null; }
    }
}

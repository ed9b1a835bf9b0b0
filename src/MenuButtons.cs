using System;
using System.Collections.Generic;
using System.Linq;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>
/// Finds which of a page's menu buttons the rule names, by matching each button's text against the
/// place the rule describes.
/// </summary>
internal static class MenuButtons
{
    static readonly int Depth = 6;

    /// <summary>The text of a button is its own, not its parent's too: a header can hold two views at once.</summary>
    public static VisualElement Find(IEnumerable<VisualElement> texts, MenuButtonCore.Rule rule)
    {
        if (rule == null || texts == null) return null;
        // Only elements with text left after cleaning are candidates.
        var hits = texts.Where(t => ConvoUi.Clean(t.TryCast<TextElement>()?.text).Length > 0 &&
            MenuButtonCore.Matches(rule, Chain(t, Math.Max(rule.MaxUp, Depth)))).ToList();
        int pick = MenuButtonCore.PickOne(hits.Select(h => h.name).ToList(), rule.TextName);
        return pick >= 0 ? hits[pick] : null;
    }
    static List<(string, string)> Chain(VisualElement text, int up)
    {
        var c = new List<(string, string)>();
        // Holds up+1 entries: the text at 0 and up to `up` ancestors.
        for (var e = text; e != null && c.Count <= up; e = e.parent) c.Add((UiTracker.TypeName(e), e.name));
        return c;
    }

    /// <summary>
    /// The button to click: the one found by its words, or, where there are none, the gate is on and the
    /// game's language is another, the one found by its element. Both findings are reported to the gate.
    /// </summary>
    public static VisualElement Choose(string where, string menu, VisualElement byText,
                                       MenuButtonCore.Rule rule, Func<VisualElement> byElement)
    {
        var on = rule != null && DataGate.On("menubutton");
        VisualElement byElem = null;
        if (on)
        {
            // A failing element lookup is logged and counts as no finding, so the words can still
            // decide.
            try { byElem = byElement(); }
            catch (Exception e) { Plugin.L.LogWarning("menubutton: " + e.Message); }
            DataGate.Watch("menubutton", Id(byElem), Id(byText), $"{where} {menu}: words {Desc(byText)}, elements {Desc(byElem)}");
        }
        // Set only when the words found nothing.
        bool other = on && byText == null && Lang.Game == "other";
        switch (MenuButtonCore.Use(byText != null, byElem != null, other, on))
        {
            case MenuButtonCore.Pick.Words: return byText;
            case MenuButtonCore.Pick.Elements: return byElem;
            default: return null;
        }
    }

    static string Id(VisualElement e) => e != null ? e.Pointer.ToString("X") : "";
    static string Desc(VisualElement e)
    {
        if (e == null) return "none";
        try { var b = e.worldBound; return $"'{ConvoUi.Clean(e.TryCast<TextElement>()?.text)}' at {b.x:0},{b.y:0}"; }
        catch { return "?"; }
    }
}

// Stands in for the game's screen building blocks: how its screens make their elements (labels,
// buttons, boxes placed by style), click handling on non-button controls, and the money format. Its
// labels carry the game's font, a face with Latin and the Chinese ideographs (no Korean).
using System.Globalization;
using SI.Bindable;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace StandIn.Screens;

public static class Ui
{
    static readonly FontAsset Font = FontAsset.Create("Game Sans SDF",
        Enumerable.Range(0x20, 0x5F).Concat(Enumerable.Range(0x4E00, 0x5200)).Select(c => (char)c));

    /// An element with a name and classes.
    public static T Make<T>(string name, params string[] classes) where T : VisualElement, new()
    {
        var e = new T { name = name ?? "" };
        foreach (var c in classes) e.AddToClassList(c);
        return e;
    }

    public static VisualElement Box(string name = "", params string[] classes) => Make<VisualElement>(name, classes);

    /// A box laying its children out in a row, centred across.
    public static VisualElement Row(string name = "", float height = 0, params string[] classes)
    {
        var e = Box(name, classes);
        e.style.flexDirection = FlexDirection.Row;
        e.style.alignItems = Align.Center;
        if (height > 0) e.style.height = height;
        return e;
    }

    /// A game label; width 0 leaves it the width of its text.
    public static SIText Text(string name, string text, float width = 0, float fontSize = 0, params string[] classes)
    {
        var t = Make<SIText>(name, classes);
        t.text = text ?? "";
        t.style.unityFontDefinition = new StyleFontDefinition(Font);
        if (width > 0) t.style.width = width;
        if (fontSize > 0) t.style.fontSize = fontSize;
        return t;
    }

    /// A game button: an SIButton holding its caption as a label.
    public static SIButton Button(string name, string caption, Action clicked, float width = 0)
    {
        var b = Make<SIButton>(name);
        b.clicked += clicked;
        b.style.height = 32;
        b.style.marginRight = 8;
        if (width > 0) b.style.width = width;
        b.Add(Text("button-text", caption));
        return b;
    }

    /// A plain button with a glyph of its own (steppers, the field opener, delete icons).
    public static Button Glyph(string name, string glyph, float size, Action clicked, params string[] classes)
    {
        var b = Make<UnityEngine.UIElements.Button>(name, classes);
        b.text = glyph;
        b.style.width = size;
        b.style.height = size;
        b.clicked += clicked;
        return b;
    }

    /// Places an element at a fixed spot inside its parent.
    public static T At<T>(this T e, float x, float y, float w, float h) where T : VisualElement
    {
        e.style.position = Position.Absolute;
        e.style.left = x; e.style.top = y;
        if (w > 0) e.style.width = w;
        if (h > 0) e.style.height = h;
        return e;
    }

    public static T Sized<T>(this T e, float w, float h) where T : VisualElement
    {
        if (w > 0) e.style.width = w;
        if (h > 0) e.style.height = h;
        return e;
    }

    public static T Gap<T>(this T e, float left = 0, float top = 0) where T : VisualElement
    {
        if (left != 0) e.style.marginLeft = left;
        if (top != 0) e.style.marginTop = top;
        return e;
    }

    public static void Shown(VisualElement e, bool on) => e.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

    /// Runs the action on a left press and release on the element (a click), as the game's
    /// non-button controls (dropdowns, menu entries) take one; nothing while it is disabled.
    public static void OnClick(VisualElement e, Action clicked)
    {
        int pressed = -1;
        e.RegisterCallback<PointerDownEvent>((Action<PointerDownEvent>)(ev =>
        {
            if (ev.button != 0 || !e.enabledInHierarchy) return;
            pressed = ev.pointerId;
            e.CapturePointer(ev.pointerId);
        }));
        e.RegisterCallback<PointerUpEvent>((Action<PointerUpEvent>)(ev =>
        {
            if (ev.button != 0 || pressed != ev.pointerId) return;
            pressed = -1;
            e.ReleasePointer(ev.pointerId);
            if (e.enabledInHierarchy && e.worldBound.Contains(ev.position)) clicked();
        }));
    }

    /// An amount as the game shows it: "€14,500".
    public static string Money(long v) => "€" + v.ToString("#,0", CultureInfo.InvariantCulture);

    /// The game's date text: "30/6/2026".
    public static string Date(string iso) =>
        DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? $"{d.Day}/{d.Month}/{d.Year}" : iso ?? "";
}

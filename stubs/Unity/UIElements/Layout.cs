// Stand-in for UIElements layout, without a renderer: element geometry follows the inline styles.
// Rules: a panel's visualTree fills the screen (Screen size / the panel's scaledPixelsPerPoint).
// Children with position Absolute sit at left/top (or right/bottom) from the parent's padding box,
// sized by width/height, by both opposite offsets, or by their content. Other children are laid
// out in flexDirection inside the parent's content box (size minus padding and borders): the main
// size is flexBasis, else width/height, else the content size; free space is shared by flexGrow,
// missing space taken by flexShrink (weighted by size); the cross size is width/height, else the
// whole cross space when the parent's alignItems is Stretch (the default), else the content size;
// justifyContent and alignItems place them; margins add space; min/max clamp; left/top then offset
// a relative child. No wrapping of rows. display None takes no space (its layout is empty at the
// content box's corner). Content size: text is measured with TextMetrics below, other elements hold
// their flowing children plus padding and borders. Percentages are of the parent's content size
// (its padding box for absolute children). worldBound adds the parents' positions, scroll offsets
// and scale (about transformOrigin). Layout is recomputed from the root whenever something changed
// since it was last computed.
namespace UnityEngine.UIElements;

public partial class VisualElement
{
    private static int _version = 1;
    private int _layoutVersion;
    private Rect _layout;
    private Rect? _reported;

    /// Marks every layout stale (a style, text, child, or screen size changed).
    internal static void Invalidate() => _version++;

    private VisualElement Root { get { var e = this; while (e._parent != null) e = e._parent; return e; } }

    /// Position and size in the parent's space.
    public Rect layout
    {
        get
        {
            var root = Root;
            if (root._layoutVersion != _version) root.LayoutAsRoot();
            return _layout;
        }
    }

    /// The layout in panel coordinates, with transforms and scroll offsets applied.
    public Rect worldBound
    {
        get
        {
            var (sx, sy, tx, ty) = WorldTransform();
            var l = layout;
            return new Rect(tx, ty, l.width * sx, l.height * sy);
        }
    }

    /// The layout in the parent's space with this element's transform applied.
    public Rect localBound
    {
        get
        {
            var (sx, sy, tx, ty) = LocalTransform();
            return new Rect(tx, ty, layout.width * sx, layout.height * sy);
        }
    }

    /// The content box, in this element's own space.
    public Rect contentRect
    {
        get
        {
            var l = layout; var b = Box(l.width);
            return new Rect(b.l, b.t, Math.Max(0, l.width - b.l - b.r), Math.Max(0, l.height - b.t - b.b));
        }
    }

    /// This element's box united with its descendants' boxes, in its own space.
    public Rect boundingBox
    {
        get
        {
            var l = layout; float x0 = 0, y0 = 0, x1 = l.width, y1 = l.height;
            foreach (var c in _children)
            {
                if (!c.IsShown) continue;
                var (sx, sy, tx, ty) = c.LocalTransform(); var b = c.boundingBox;
                x0 = Math.Min(x0, tx + b.x * sx); y0 = Math.Min(y0, ty + b.y * sy);
                x1 = Math.Max(x1, tx + b.xMax * sx); y1 = Math.Max(y1, ty + b.yMax * sy);
            }
            return Rect.MinMaxRect(x0, y0, x1, y1);
        }
    }

    public Rect paddingRect
    {
        get
        {
            var l = layout; float bl = Fl(style.borderLeftWidth), bt = Fl(style.borderTopWidth);
            return new Rect(bl, bt, Math.Max(0, l.width - bl - Fl(style.borderRightWidth)), Math.Max(0, l.height - bt - Fl(style.borderBottomWidth)));
        }
    }

    /// Offset given to children's positions (a scroll view's viewport moves its content by it).
    internal virtual Vector2 ChildOffset => Vector2.zero;

    // Scale sx, sy and offset tx, ty taking this element's own space into its parent's.
    private (float sx, float sy, float tx, float ty) LocalTransform()
    {
        var l = layout;
        float sx = 1, sy = 1, ox = 0, oy = 0;
        if (style.Has("scale"))
        {
            var v = style.scale.value.value; sx = v.x; sy = v.y;
            var o = style.transformOrigin;
            if (style.Has("transformOrigin")) { ox = o.value.x.Px(l.width); oy = o.value.y.Px(l.height); }
            else { ox = l.width / 2; oy = l.height / 2; }
        }
        var c = _parent?.ChildOffset ?? Vector2.zero;
        return (sx, sy, l.x + c.x + ox - ox * sx, l.y + c.y + oy - oy * sy);
    }

    private (float sx, float sy, float tx, float ty) WorldTransform()
    {
        var (sx, sy, tx, ty) = LocalTransform();
        if (_parent == null) return (sx, sy, tx, ty);
        var (psx, psy, ptx, pty) = _parent.WorldTransform();
        return (psx * sx, psy * sy, ptx + psx * tx, pty + psy * ty);
    }

    // ---- computing ----

    private static float Fl(StyleFloat v) => v.keyword == StyleKeyword.Undefined ? v.value : 0;
    private float? L(string prop, float basis)
        => style.LengthOf(prop) is { } v ? v.value.Px(float.IsFinite(basis) ? basis : 0) : null;

    private (float l, float t, float r, float b) Box(float basis) => (
        (L("paddingLeft", basis) ?? 0) + Fl(style.borderLeftWidth), (L("paddingTop", basis) ?? 0) + Fl(style.borderTopWidth),
        (L("paddingRight", basis) ?? 0) + Fl(style.borderRightWidth), (L("paddingBottom", basis) ?? 0) + Fl(style.borderBottomWidth));

    private (float l, float t, float r, float b) Margins(float basis)
        => (L("marginLeft", basis) ?? 0, L("marginTop", basis) ?? 0, L("marginRight", basis) ?? 0, L("marginBottom", basis) ?? 0);

    private float ClampW(float w, float basis) => Math.Max(L("minWidth", basis) ?? 0, Math.Min(w, L("maxWidth", basis) ?? float.MaxValue));
    private float ClampH(float h, float basis) => Math.Max(L("minHeight", basis) ?? 0, Math.Min(h, L("maxHeight", basis) ?? float.MaxValue));

    internal bool IsShown => resolvedStyle.display != DisplayStyle.None;
    private bool IsAbsolute => resolvedStyle.position == Position.Absolute;

    /// The font size in pixels: set inline, else the parent's, else 14.
    internal float FontSize
    {
        get
        {
            float parentSize = _parent?.FontSize ?? 14f;
            return style.Has("fontSize") ? style.fontSize.value.Px(parentSize) : parentSize;
        }
    }

    /// Text this element draws itself (labels, buttons, a text field's input); null for none.
    internal virtual string DrawnText => null;

    private void LayoutAsRoot()
    {
        Rect r;
        if (OwnerPanel != null)
        {
            float ppp = Math.Max(0.01f, OwnerPanel.scaledPixelsPerPoint);
            r = new Rect(0, 0, Screen.width / ppp, Screen.height / ppp);
        }
        else
        {
            var size = Measure(float.PositiveInfinity, float.PositiveInfinity);
            r = new Rect(L("left", 0) ?? 0, L("top", 0) ?? 0, size.x, size.y);
        }
        Arrange(r);
    }

    /// The element's own size from its styles and content (border box, margins excluded).
    internal Vector2 Measure(float availW, float availH)
    {
        if (_measuredAt == _version && _measuredW.Equals(availW) && _measuredH.Equals(availH)) return _measured;
        _measured = MeasureNow(availW, availH);
        (_measuredAt, _measuredW, _measuredH) = (_version, availW, availH);
        return _measured;
    }

    private int _measuredAt;
    private float _measuredW, _measuredH;
    private Vector2 _measured;

    private Vector2 MeasureNow(float availW, float availH)
    {
        float? fw = L("width", availW), fh = L("height", availH);
        if (!float.IsFinite(availW)) fw = style.Has("width") && style.width.value.unit == LengthUnit.Percent ? null : fw;
        if (!float.IsFinite(availH)) fh = style.Has("height") && style.height.value.unit == LengthUnit.Percent ? null : fh;
        var b = Box(float.IsFinite(availW) ? availW : 0);
        float w, h;
        if (fw.HasValue && fh.HasValue) { w = fw.Value; h = fh.Value; }
        else
        {
            float innerW = (fw ?? availW) - b.l - b.r;
            var c = ContentSize(Math.Max(0, innerW), (fh ?? availH) - b.t - b.b);
            w = fw ?? c.x + b.l + b.r;
            h = fh ?? c.y + b.t + b.b;
        }
        return new Vector2(ClampW(w, availW), ClampH(h, availH));
    }

    private Vector2 ContentSize(float innerW, float innerH)
    {
        string text = DrawnText;
        var flow = _children.Where(c => c.IsShown && !c.IsAbsolute).ToList();
        Vector2 size = Vector2.zero;
        if (!string.IsNullOrEmpty(text) || flow.Count == 0 && text != null)
            size = TextMetrics.Measure(text, FontSize, resolvedStyle.whiteSpace == WhiteSpace.Normal ? innerW : float.PositiveInfinity);
        bool row = resolvedStyle.flexDirection is FlexDirection.Row or FlexDirection.RowReverse;
        float main = 0, cross = 0;
        foreach (var c in flow)
        {
            var m = c.Margins(innerW);
            var s = c.Measure(float.IsFinite(innerW) ? Math.Max(0, innerW - m.l - m.r) : innerW, innerH);
            if (row) { main += s.x + m.l + m.r; cross = Math.Max(cross, s.y + m.t + m.b); }
            else { main += s.y + m.t + m.b; cross = Math.Max(cross, s.x + m.l + m.r); }
        }
        var kids = row ? new Vector2(main, cross) : new Vector2(cross, main);
        return new Vector2(Math.Max(size.x, kids.x), Math.Max(size.y, kids.y));
    }

    /// Sets this element's layout and lays out its children inside it.
    internal void Arrange(Rect r)
    {
        _layout = r;
        _layoutVersion = _version;
        var b = Box(r.width);
        float cx = b.l, cy = b.t, cw = Math.Max(0, r.width - b.l - b.r), ch = Math.Max(0, r.height - b.t - b.b);
        var rs = resolvedStyle;
        bool row = rs.flexDirection is FlexDirection.Row or FlexDirection.RowReverse;
        bool reverse = rs.flexDirection is FlexDirection.RowReverse or FlexDirection.ColumnReverse;
        float mainSpace = row ? cw : ch, crossSpace = row ? ch : cw;

        var flow = new List<(VisualElement e, float basis, float ml, float mr, float cl, float cr)>();
        foreach (var c in _children)
        {
            if (!c.IsShown) { c.Arrange(new Rect(cx, cy, 0, 0)); continue; }
            if (c.IsAbsolute) { c.ArrangeAbsolute(r.width, r.height, b); continue; }
            var m = c.Margins(cw);
            float crossAvail = Math.Max(0, crossSpace - (row ? m.t + m.b : m.l + m.r));
            float? basis = c.L("flexBasis", mainSpace) ?? c.L(row ? "width" : "height", mainSpace);
            if (basis == null)
            {
                var s = row ? c.Measure(Math.Max(0, cw - m.l - m.r), crossAvail) : c.Measure(crossAvail, float.PositiveInfinity);
                basis = row ? s.x : s.y;
            }
            flow.Add(row ? (c, basis.Value, m.l, m.r, m.t, m.b) : (c, basis.Value, m.t, m.b, m.l, m.r));
        }

        float used = flow.Sum(f => f.basis + f.ml + f.mr), free = mainSpace - used;
        var sizes = flow.Select(f => f.basis).ToArray();
        if (free > 0)
        {
            float grow = flow.Sum(f => f.e.resolvedStyle.flexGrow);
            if (grow > 0) { for (int i = 0; i < flow.Count; i++) sizes[i] += free * flow[i].e.resolvedStyle.flexGrow / grow; free = 0; }
        }
        else if (free < 0)
        {
            float weight = flow.Sum(f => f.e.resolvedStyle.flexShrink * f.basis);
            if (weight > 0) { for (int i = 0; i < flow.Count; i++) sizes[i] = Math.Max(0, sizes[i] + free * flow[i].e.resolvedStyle.flexShrink * flow[i].basis / weight); free = 0; }
        }
        for (int i = 0; i < flow.Count; i++) sizes[i] = row ? flow[i].e.ClampW(sizes[i], cw) : flow[i].e.ClampH(sizes[i], ch);
        free = mainSpace - Enumerable.Range(0, flow.Count).Sum(i => sizes[i] + flow[i].ml + flow[i].mr);

        float start = 0, gap = 0;
        switch (rs.justifyContent)
        {
            case Justify.Center: start = free / 2; break;
            case Justify.FlexEnd: start = free; break;
            case Justify.SpaceBetween: gap = flow.Count > 1 ? Math.Max(0, free) / (flow.Count - 1) : 0; break;
            case Justify.SpaceAround: gap = flow.Count > 0 ? Math.Max(0, free) / flow.Count : 0; start = gap / 2; break;
            case Justify.SpaceEvenly: gap = Math.Max(0, free) / (flow.Count + 1); start = gap; break;
        }

        float pos = start;
        for (int i = 0; i < flow.Count; i++)
        {
            var (c, _, ml, mr, cl, cr) = flow[i];
            float crossAvail = Math.Max(0, crossSpace - cl - cr);
            float? fixedCross = c.L(row ? "height" : "width", crossSpace);
            float cross;
            if (fixedCross.HasValue) cross = fixedCross.Value;
            else if (Stretches(rs)) cross = crossAvail;
            else { var s = c.Measure(row ? sizes[i] : crossAvail, row ? crossAvail : sizes[i]); cross = row ? s.y : s.x; }
            cross = row ? c.ClampH(cross, ch) : c.ClampW(cross, cw);
            float crossPos = rs.alignItems switch
            {
                Align.Center => cl + (crossAvail - cross) / 2,
                Align.FlexEnd => crossSpace - cr - cross,
                _ => cl,
            };
            float mainPos = reverse ? mainSpace - pos - ml - sizes[i] : pos + ml;
            pos += ml + sizes[i] + mr + gap;
            var box = row ? new Rect(cx + mainPos, cy + crossPos, sizes[i], cross) : new Rect(cx + crossPos, cy + mainPos, cross, sizes[i]);
            box.x += c.L("left", cw) ?? -(c.L("right", cw) ?? 0);
            box.y += c.L("top", ch) ?? -(c.L("bottom", ch) ?? 0);
            c.Arrange(box);
        }
    }

    private static bool Stretches(IResolvedStyle parentStyle) => parentStyle.alignItems == Align.Stretch;

    private void ArrangeAbsolute(float pw, float ph, (float l, float t, float r, float b) parentBox)
    {
        var m = Margins(pw);
        float bl = parentBox.l - (_parent.L("paddingLeft", pw) ?? 0), bt = parentBox.t - (_parent.L("paddingTop", pw) ?? 0);
        float br = parentBox.r - (_parent.L("paddingRight", pw) ?? 0), bb = parentBox.b - (_parent.L("paddingBottom", pw) ?? 0);
        float iw = pw - bl - br, ih = ph - bt - bb;
        float? left = L("left", iw), right = L("right", iw), top = L("top", ih), bottom = L("bottom", ih);
        float? w = L("width", iw), h = L("height", ih);
        if (w == null && left.HasValue && right.HasValue) w = ClampW(iw - left.Value - right.Value - m.l - m.r, iw);
        if (h == null && top.HasValue && bottom.HasValue) h = ClampH(ih - top.Value - bottom.Value - m.t - m.b, ih);
        if (w == null || h == null)
        {
            var s = Measure(w ?? Math.Max(0, iw - (left ?? 0) - (right ?? 0) - m.l - m.r), h ?? float.PositiveInfinity);
            w ??= s.x; h ??= s.y;
        }
        w = ClampW(w.Value, iw); h = ClampH(h.Value, ih);
        float x = left.HasValue ? bl + left.Value + m.l : right.HasValue ? pw - br - right.Value - m.r - w.Value : parentBox.l + m.l;
        float y = top.HasValue ? bt + top.Value + m.t : bottom.HasValue ? ph - bb - bottom.Value - m.b - h.Value : parentBox.t + m.t;
        Arrange(new Rect(x, y, w.Value, h.Value));
    }

    /// Sends GeometryChangedEvent to each element of this tree whose layout changed since the last call.
    internal void ReportGeometry()
    {
        foreach (var e in SelfAndDescendants())
        {
            var now = e.layout;
            if (e._reported == now) continue;
            var old = e._reported ?? Rect.zero;
            e._reported = now;
            using var evt = GeometryChangedEvent.GetPooled(old, now);
            evt.target = e;
            e.Deliver(evt);
        }
    }

    /// The size the text takes in this element's font, as laid out here.
    public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
    {
        float max = widthMode == MeasureMode.Undefined || resolvedStyle.whiteSpace == WhiteSpace.NoWrap ? float.PositiveInfinity : width;
        var s = TextMetrics.Measure(textToMeasure ?? "", FontSize, max);
        float w = widthMode == MeasureMode.Exactly ? width : widthMode == MeasureMode.AtMost ? Math.Min(width, s.x) : s.x;
        float h = heightMode == MeasureMode.Exactly ? height : heightMode == MeasureMode.AtMost ? Math.Min(height, s.y) : s.y;
        return new Vector2(w, h);
    }
}

/// Text size without a font renderer: a wide (CJK, full-width) character is one font size wide,
/// any other 0.55 of it; a line is 1.3 font sizes high. Lines wrap at the last space that fits
/// (or anywhere in a word longer than the line) and at each newline.
internal static class TextMetrics
{
    public static float CharWidth(char c, float fontSize) => (IsWide(c) ? 1f : 0.55f) * fontSize;

    public static bool IsWide(char c) => c >= 0x1100 && (c <= 0x115F || c >= 0x2E80 && c <= 0xA4CF || c >= 0xAC00 && c <= 0xD7A3 || c >= 0xF900 && c <= 0xFAFF || c >= 0xFE30 && c <= 0xFE4F || c >= 0xFF00 && c <= 0xFF60 || c >= 0xFFE0 && c <= 0xFFE6);

    public static Vector2 Measure(string text, float fontSize, float maxWidth)
    {
        float lineH = MathF.Ceiling(fontSize * 1.3f);
        if (string.IsNullOrEmpty(text)) return new Vector2(0, lineH);
        var lines = Wrap(text, fontSize, maxWidth);
        return new Vector2(lines.Max(l => Width(l, fontSize)), lines.Count * lineH);
    }

    public static float Width(string s, float fontSize) { float w = 0; foreach (var c in s) w += CharWidth(c, fontSize); return w; }

    public static List<string> Wrap(string text, float fontSize, float maxWidth)
    {
        var lines = new List<string>();
        foreach (var para in text.Replace("\r\n", "\n").Split('\n'))
        {
            if (!float.IsFinite(maxWidth) || maxWidth <= 0) { lines.Add(para); continue; }
            int start = 0;
            while (start < para.Length)
            {
                float w = 0; int i = start, lastSpace = -1;
                for (; i < para.Length; i++)
                {
                    float cw = CharWidth(para[i], fontSize);
                    if (w + cw > maxWidth && i > start) break;
                    if (para[i] == ' ') lastSpace = i;
                    w += cw;
                }
                if (i >= para.Length) { lines.Add(para[start..]); break; }
                int end = lastSpace > start ? lastSpace : i;
                lines.Add(para[start..end]);
                start = lastSpace > start ? lastSpace + 1 : i;
            }
            if (para.Length == 0) lines.Add("");
        }
        return lines;
    }
}

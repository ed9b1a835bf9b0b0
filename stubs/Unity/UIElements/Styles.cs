// Stand-in for the UIElements style values: Length and the Style* values (a value or a keyword),
// the inline style of an element (IStyle, every property stored as set and read back) and the
// resolved style (IResolvedStyle: the inline value, else a default; sizes from the layout).
using System.Runtime.CompilerServices;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements;

/// A style value's keyword (Undefined when it holds a value).
internal interface IKeyworded { StyleKeyword Keyword { get; } }

public struct Length
{
    public float value;
    public LengthUnit unit;
    public Length(float value) : this(value, LengthUnit.Pixel) { }
    public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
    public static Length Percent(float value) => new(value, LengthUnit.Percent);
    public static implicit operator Length(float value) => new(value);
    /// Pixels, with a percentage taken of the given base size.
    internal float Px(float basis) => unit == LengthUnit.Percent ? basis * value / 100f : value;
    public override string ToString() => unit == LengthUnit.Percent ? $"{value}%" : $"{value}px";
}

public struct StyleLength : IKeyworded
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public Length value;
    public StyleKeyword keyword;
    public StyleLength(float v) { value = new Length(v); keyword = StyleKeyword.Undefined; }
    public StyleLength(int v) : this((float)v) { }
    public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleLength(StyleKeyword k) { value = default; keyword = k; }
    public static implicit operator StyleLength(float v) => new(v);
    public static implicit operator StyleLength(Length v) => new(v);
    public static implicit operator StyleLength(StyleKeyword k) => new(k);
    public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
}

public struct StyleFloat : IKeyworded
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public float value;
    public StyleKeyword keyword;
    public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleFloat(int v) : this((float)v) { }
    public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
    public static implicit operator StyleFloat(float v) => new(v);
    public static implicit operator StyleFloat(StyleKeyword k) => new(k);
    public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
}

public struct StyleInt : IKeyworded
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public int value;
    public StyleKeyword keyword;
    public StyleInt(int v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleInt(StyleKeyword k) { value = 0; keyword = k; }
    public static implicit operator StyleInt(int v) => new(v);
    public static implicit operator StyleInt(StyleKeyword k) => new(k);
}

public struct StyleColor : IKeyworded
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public Color value;
    public StyleKeyword keyword;
    public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleColor(StyleKeyword k) { value = default; keyword = k; }
    public static implicit operator StyleColor(Color v) => new(v);
    public static implicit operator StyleColor(StyleKeyword k) => new(k);
    public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
}

public struct StyleEnum<T> : IKeyworded where T : struct, Enum
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public T value;
    public StyleKeyword keyword;
    public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
    public static implicit operator StyleEnum<T>(T v) => new(v);
    public static implicit operator StyleEnum<T>(StyleKeyword k) => new(k);
    public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
}

public struct Scale
{
    private Vector3 _v;
    public Scale(Vector2 s) { _v = new Vector3(s.x, s.y, 1); }
    public Scale(Vector3 s) { _v = s; }
    public Vector3 value { get => _v; set => _v = value; }
    public static Scale None() => new(Vector3.one);
    public override string ToString() => _v.ToString();
}

public struct StyleScale : IKeyworded
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public Scale value;
    public StyleKeyword keyword;
    public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleScale(Vector2 v) : this(new Scale(v)) { }
    public StyleScale(StyleKeyword k) { value = Scale.None(); keyword = k; }
    public static implicit operator StyleScale(Scale v) => new(v);
    public static implicit operator StyleScale(StyleKeyword k) => new(k);
    public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
}

public struct TransformOrigin
{
    public Length x, y;
    public float z;
    public TransformOrigin(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
    public TransformOrigin(Length x, Length y) : this(x, y, 0) { }
    public static TransformOrigin Initial() => new(Length.Percent(50), Length.Percent(50), 0);
    public override string ToString() => $"{x} {y} {z}";
}

public struct StyleTransformOrigin : IKeyworded
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public TransformOrigin value;
    public StyleKeyword keyword;
    public StyleTransformOrigin(TransformOrigin v) { value = v; keyword = StyleKeyword.Undefined; }
    public StyleTransformOrigin(StyleKeyword k) { value = TransformOrigin.Initial(); keyword = k; }
    public static implicit operator StyleTransformOrigin(TransformOrigin v) => new(v);
    public static implicit operator StyleTransformOrigin(StyleKeyword k) => new(k);
    public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString() : value.ToString();
}

public class Cursor : Il2CppSystem.Object
{
    public Texture2D texture { get; set; }
    public Vector2 hotspot { get; set; }
    public int defaultCursorId { get; set; }
}

public class StyleCursor : Il2CppSystem.Object, IKeyworded
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public Cursor value { get; set; }
    public StyleKeyword keyword { get; set; }
    public StyleCursor(Cursor v) { value = v; }
    public StyleCursor(StyleKeyword k) { keyword = k; }
}

public class FontDefinition : Il2CppSystem.Object
{
    public FontAsset fontAsset { get; set; }
    public static FontDefinition FromSDFFont(FontAsset f) => new() { fontAsset = f };
}

public class StyleFontDefinition : Il2CppSystem.Object, IKeyworded
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public FontDefinition value { get; set; }
    public StyleKeyword keyword { get; set; }
    public StyleFontDefinition(FontDefinition v) { value = v; }
    public StyleFontDefinition(FontAsset f) { value = FontDefinition.FromSDFFont(f); }
    public StyleFontDefinition(StyleKeyword k) { keyword = k; }
}

public class Background : Il2CppSystem.Object
{
    public Texture2D texture { get; set; }
    public Sprite sprite { get; set; }
    public RenderTexture renderTexture { get; set; }
    public static Background FromTexture2D(Texture2D t) => new() { texture = t };
    public static Background FromSprite(Sprite s) => new() { sprite = s };
    public static Background FromRenderTexture(RenderTexture t) => new() { renderTexture = t };
}

public class StyleBackground : Il2CppSystem.Object, IKeyworded
{
    StyleKeyword IKeyworded.Keyword => keyword;
    public Background value { get; set; } = new();
    public StyleKeyword keyword { get; set; }
    public StyleBackground(Background v) { value = v ?? new(); }
    public StyleBackground(Texture2D t) { value = Background.FromTexture2D(t); }
    public StyleBackground(Sprite s) { value = Background.FromSprite(s); }
    public StyleBackground(StyleKeyword k) { keyword = k; }
}

/// The inline style of one element: each property holds what was last set (never set: keyword
/// Null); setting one marks the layout stale.
public sealed class IStyle : Il2CppSystem.Object
{
    /// <summary>
    /// Unity declares IStyle and IResolvedStyle as interfaces that an element exposes through its
    /// style and resolvedStyle properties. This stub makes both sealed classes, and IStyle keeps
    /// the last value set for each property in this dictionary, keyed by the property's name.
    /// </summary>
    private readonly Dictionary<string, object> _values = new();

    internal IStyle() { }

    private static class Unset<T> { public static readonly T Value = (T)Activator.CreateInstance(typeof(T), StyleKeyword.Null); }

    /// The value set, or (never set) the type's value with keyword Null.
    private T Get<T>([CallerMemberName] string name = null)
    {
        if (_values.TryGetValue(name, out var v)) return (T)v;
        return typeof(T).IsValueType ? Unset<T>.Value : (T)Activator.CreateInstance(typeof(T), StyleKeyword.Null);
    }

    private void Set<T>(T value, [CallerMemberName] string name = null) { _values[name] = value; VisualElement.Invalidate(); }

    /// Whether the property holds a value (not unset, not a keyword).
    internal StyleLength? LengthOf(string name) => _values.TryGetValue(name, out var v) && v is StyleLength l && l.keyword == StyleKeyword.Undefined ? l : null;

    internal bool Has(string name) => _values.TryGetValue(name, out var v) && v is IKeyworded k && k.Keyword == StyleKeyword.Undefined;

    public StyleLength width { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength height { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength minWidth { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength minHeight { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength maxWidth { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength maxHeight { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength left { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength top { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength right { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength bottom { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength marginRight { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength flexBasis { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Set(value); }
    public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Set(value); }
    public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
    public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
    public StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
    public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value); }
    public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value); }
    public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
    public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
    public StyleColor color { get => Get<StyleColor>(); set => Set(value); }
    public StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
    public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value); }
    public StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value); }
    public StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
    public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
    public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
    public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
    public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
    public StyleEnum<Wrap> flexWrap { get => Get<StyleEnum<Wrap>>(); set => Set(value); }
    public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Set(value); }
    public StyleEnum<Justify> justifyContent { get => Get<StyleEnum<Justify>>(); set => Set(value); }
    public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Set(value); }
    public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value); }
    public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Set(value); }
    public StyleEnum<TextOverflow> textOverflow { get => Get<StyleEnum<TextOverflow>>(); set => Set(value); }
    public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Set(value); }
    public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Set(value); }
    public StyleScale scale { get => Get<StyleScale>(); set => Set(value); }
    public StyleTransformOrigin transformOrigin { get => Get<StyleTransformOrigin>(); set => Set(value); }
    public StyleCursor cursor { get => Get<StyleCursor>(); set => Set(value); }
    public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
    public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(); set => Set(value); }
}

/// The values an element is drawn with: its inline style where set (a keyword or unset gives the
/// default; colour and font are inherited from the parent, as text properties are), sizes and
/// offsets from its layout.
public sealed class IResolvedStyle : Il2CppSystem.Object
{
    private readonly VisualElement _e;
    internal IResolvedStyle(VisualElement e) { _e = e; }

    /// <summary>
    /// Unity's resolved style reflects the element's USS style sheets and classes as well as its
    /// inline values. This stub reads only the inline style, so a value that would come from a
    /// style sheet never shows here, and the fallback default in each property below is used
    /// instead.
    /// </summary>
    private IStyle S => _e.style;
    private float PW => _e.parent?.contentRect.width ?? _e.layout.width;
    private float PH => _e.parent?.contentRect.height ?? _e.layout.height;

    private T En<T>(string prop, StyleEnum<T> v, T d) where T : struct, Enum => S.Has(prop) ? v.value : d;
    private float Fl(string prop, StyleFloat v, float d) => S.Has(prop) ? v.value : d;
    private float Ln(string prop, StyleLength v, float basis, float d) => S.Has(prop) ? v.value.Px(basis) : d;

    public float width => _e.layout.width;
    public float height => _e.layout.height;
    public float left => _e.layout.x;
    public float top => _e.layout.y;
    public float right => Ln("right", S.right, PW, float.NaN);
    public float bottom => Ln("bottom", S.bottom, PH, float.NaN);
    public StyleFloat minWidth => new(Ln("minWidth", S.minWidth, PW, 0));
    public StyleFloat minHeight => new(Ln("minHeight", S.minHeight, PH, 0));
    public StyleFloat maxWidth => S.Has("maxWidth") ? new(S.maxWidth.value.Px(PW)) : new StyleFloat(StyleKeyword.None);
    public StyleFloat maxHeight => S.Has("maxHeight") ? new(S.maxHeight.value.Px(PH)) : new StyleFloat(StyleKeyword.None);
    public StyleFloat flexBasis => S.Has("flexBasis") ? new(S.flexBasis.value.Px(PW)) : new StyleFloat(StyleKeyword.Auto);
    public float marginLeft => Ln("marginLeft", S.marginLeft, PW, 0);
    public float marginTop => Ln("marginTop", S.marginTop, PW, 0);
    public float marginRight => Ln("marginRight", S.marginRight, PW, 0);
    public float marginBottom => Ln("marginBottom", S.marginBottom, PW, 0);
    public float flexGrow => Fl("flexGrow", S.flexGrow, 0);
    public float flexShrink => Fl("flexShrink", S.flexShrink, 1);
    public float fontSize => _e.FontSize;
    /// <summary>
    /// Any keyword counts as not set here, Initial included, so color, visibility, whiteSpace and
    /// unityFontDefinition then take the parent's resolved value. In Unity, the Initial keyword
    /// gives the property's initial value instead of the inherited one.
    /// </summary>
    public Color color => S.Has("color") ? S.color.value : _e.parent?.resolvedStyle.color ?? new Color(0.77f, 0.77f, 0.77f, 1);
    public Color backgroundColor => S.Has("backgroundColor") ? S.backgroundColor.value : Color.clear;
    public DisplayStyle display => En("display", S.display, DisplayStyle.Flex);
    public Position position => En("position", S.position, Position.Relative);
    public FlexDirection flexDirection => En("flexDirection", S.flexDirection, FlexDirection.Column);
    public Align alignItems => En("alignItems", S.alignItems, Align.Stretch);
    public Justify justifyContent => En("justifyContent", S.justifyContent, Justify.FlexStart);
    public Visibility visibility => S.Has("visibility") ? S.visibility.value : _e.parent?.resolvedStyle.visibility ?? Visibility.Visible;
    public WhiteSpace whiteSpace => S.Has("whiteSpace") ? S.whiteSpace.value : _e.parent?.resolvedStyle.whiteSpace ?? WhiteSpace.Normal;
    public Overflow overflow => En("overflow", S.overflow, Overflow.Visible);
    public Background backgroundImage => S.Has("backgroundImage") ? S.backgroundImage.value : new Background();
    public FontDefinition unityFontDefinition => S.Has("unityFontDefinition") ? S.unityFontDefinition.value : _e.parent?.resolvedStyle.unityFontDefinition ?? _e.RuntimePanel?.defaultFont;
}

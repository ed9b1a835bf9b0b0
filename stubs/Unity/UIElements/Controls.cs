// Stand-in for the UIElements controls: TextElement, Label, Button (Clickable), the text fields
// (TextField, LongField: an editable text with cursor and selection, typed into
// through key events), ScrollView with its Scrollers, Image, TemplateContainer, VisualTreeAsset
// (its elements made by a builder the host gives it) and the Q query.
using System.Runtime.CompilerServices;

namespace UnityEngine.UIElements;

public class TextElement : VisualElement
{
    private string _text = "";

    public TextElement() { AddToClassList("unity-text-element"); }
    public TextElement(IntPtr pointer) : base(pointer) { AddToClassList("unity-text-element"); }

    public virtual string text
    {
        get => _text;
        set { value ??= ""; if (_text == value) return; _text = value; Invalidate(); }
    }

    /// The editing state, on the text element inside a text field only.
    public TextEditingManipulator editingManipulator { get; internal set; }

    internal override string DrawnText => _text;
}

/// The keyboard editing of a text field's text element.
public sealed class TextEditingManipulator : Il2CppSystem.Object
{
    internal TextEditingManipulator(TextEditingUtilities u) { editingUtilities = u; }
    public TextEditingUtilities editingUtilities { get; }
}

public class Label : TextElement
{
    public Label() : this("") { }
    public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    public Label(IntPtr pointer) : base(pointer) { }
}

/// Runs a button's click actions.
public class Clickable : Il2CppSystem.Object
{
    private readonly List<System.Action> _actions = new();

    public Clickable(Il2CppSystem.Action handler) { if (handler != null) _actions.Add(handler.Invoke); }
    public Clickable(System.Action handler) { if (handler != null) _actions.Add(handler); }

    public event System.Action clicked { add { if (value != null) _actions.Add(value); } remove => _actions.Remove(value); }

    /// Runs every click action (the event may be null).
    public void Invoke(EventBase evt) { foreach (var a in _actions.ToArray()) a(); }
}

/// A button. Its own callbacks (registered first, bubbling phase) run its click actions for a
/// ClickEvent or a left-button press and release on it (the press captures the pointer; the release
/// must land on it), so an ancestor that stops the event's propagation earlier keeps the click from
/// it; a NavigationSubmitEvent clicks it as its default action. Nothing clicks while disabled.
public class Button : TextElement
{
    private int _pressedPointer = -1;

    public Button() : this((Il2CppSystem.Action)null) { }
    public Button(Il2CppSystem.Action clickEvent) { AddToClassList("unity-button"); Init(new Clickable(clickEvent)); }
    public Button(IntPtr pointer) : base(pointer) { Init(new Clickable((System.Action)null)); }

    private void Init(Clickable c)
    {
        focusable = true;
        clickable = c;
        RegisterCallback<ClickEvent>((System.Action<ClickEvent>)(e => { if (enabledInHierarchy) clickable?.Invoke(e); }));
        RegisterCallback<PointerDownEvent>((System.Action<PointerDownEvent>)(e =>
        {
            if (e.button != 0 || !enabledInHierarchy) return;
            _pressedPointer = e.pointerId;
            this.CapturePointer(e.pointerId);
        }));
        RegisterCallback<PointerUpEvent>((System.Action<PointerUpEvent>)(e =>
        {
            if (e.button != 0 || _pressedPointer != e.pointerId) return;
            _pressedPointer = -1;
            this.ReleasePointer(e.pointerId);
            if (enabledInHierarchy && worldBound.Contains(e.position)) clickable?.Invoke(e);
        }));
    }

    public Clickable clickable { get; set; }
    public event System.Action clicked { add => clickable.clicked += value; remove => clickable.clicked -= value; }

    internal override bool DefaultAction(EventBase e)
    {
        if (e is not NavigationSubmitEvent) return false;
        if (enabledInHierarchy) clickable?.Invoke(e);
        return true;
    }
}

public class Image : VisualElement
{
    public Image() { AddToClassList("unity-image"); }
    public Texture image { get; set; }
    public Sprite sprite { get; set; }
}

// ---- fields ----

/// A control with a value; setting a different value sends ChangeEvent<T> from it.
public abstract class BaseField<TValueType> : VisualElement
{
    private TValueType _value;

    protected BaseField(string label)
    {
        labelElement = new Label { name = "unity-label" };
        labelElement.AddToClassList("unity-base-field__label");
        this.label = label;
    }

    /// The label; in the hierarchy (first) only while the text is not empty.
    public Label labelElement { get; }
    public string label
    {
        get => labelElement.text;
        set
        {
            labelElement.text = value;
            bool inTree = labelElement.hierarchy.parent == this;
            if (string.IsNullOrEmpty(value)) { if (inTree) hierarchy.Remove(labelElement); }
            else if (!inTree) hierarchy.Insert(0, labelElement);
        }
    }

    public virtual TValueType value
    {
        get => _value;
        set
        {
            if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
            var old = _value;
            SetValueWithoutNotify(value);
            using var e = ChangeEvent<TValueType>.GetPooled(old, value);
            e.target = this;
            Dispatch(e);
        }
    }

    public virtual void SetValueWithoutNotify(TValueType newValue) { _value = newValue; Invalidate(); }
}

/// The part of a text field that holds the text, takes the focus and the typing.
public class TextInputBase : VisualElement
{
    private readonly ITextEdited _field;

    internal TextInputBase(ITextEdited field, TextEditingUtilities editing)
    {
        _field = field;
        name = "unity-text-input";
        AddToClassList("unity-base-text-field__input");
        focusable = true;
        scrollView = new ScrollView { name = "unity-text-input__scroll-view" };
        scrollView.verticalScrollerVisibility = ScrollerVisibility.Hidden;
        textElement = new TextElement { name = "unity-text-element", pickingMode = PickingMode.Ignore };
        textElement.editingManipulator = new TextEditingManipulator(editing);
        scrollView.Add(textElement);
        hierarchy.Add(scrollView);
    }

    internal ScrollView scrollView { get; }
    internal TextElement textElement { get; }

    private bool _pressing, _pressFocused;

    internal override void OnFocusGained() { _pressFocused = _pressing; _field.FocusGained(); }

    internal override bool DefaultAction(EventBase e)
    {
        switch (e)
        {
            case KeyDownEvent k: return _field.Key(k);
            case PointerDownEvent: _pressing = true; _pressFocused = false; return false;
            case PointerUpEvent: _pressing = false; if (_pressFocused) _field.MouseUpAfterFocus(); _pressFocused = false; return false;
        }
        return false;
    }
}

internal interface ITextEdited
{
    void FocusGained();
    void MouseUpAfterFocus();
    bool Key(KeyDownEvent e);
}

/// A field edited as text: the text, cursor and selection live in a TextEditingUtilities shared
/// with the inner text element. Key events on the focused input edit it (characters, Backspace,
/// Delete, arrows, Home/End, Ctrl+A/C/V with the clipboard) unless a callback called
/// PreventDefault; maxLength (-1: none) caps what is typed or pasted. Gaining focus selects all
/// with selectAllOnFocus; the release of the press that focused it does with selectAllOnMouseUp.
/// Setting the value leaves the cursor and selection indices as they were.
public abstract class TextInputBaseField<TValueType> : BaseField<TValueType>, ITextEdited
{
    internal readonly TextEditingUtilities Editing = new();

    protected TextInputBaseField(string label) : base(label)
    {
        textInput = new TextInputBase(this, Editing);
        hierarchy.Add(textInput);
    }

    public TextInputBase textInput { get; }
    public int maxLength { get; set; } = -1;
    public bool isReadOnly { get; set; }
    private bool _password;
    private char _mask = '*';
    public bool isPasswordField { get => _password; set { _password = value; Show(); } }
    public char maskChar { get => _mask; set { _mask = value; Show(); } }
    public bool selectAllOnFocus { get; set; } = true;
    public bool selectAllOnMouseUp { get; set; } = true;
    public int cursorIndex => Editing.stringCursorIndex;
    public int selectIndex => Editing.stringSelectIndex;
    public ScrollerVisibility verticalScrollerVisibility
    {
        get => textInput.scrollView.verticalScrollerVisibility;
        set => textInput.scrollView.verticalScrollerVisibility = value;
    }

    protected abstract string ToText(TValueType v);
    protected abstract bool TryParse(string s, out TValueType v);
    internal virtual bool Multiline => false;

    public override void SetValueWithoutNotify(TValueType newValue)
    {
        base.SetValueWithoutNotify(newValue);
        Editing.text = ToText(newValue) ?? "";
        Show();
    }

    private void Show()
    {
        var t = Editing.text;
        textInput.textElement.text = isPasswordField ? new string(maskChar, t.Length) : t;
    }

    public override bool canGrabFocus => textInput.canGrabFocus;
    public override void Focus() => textInput.Focus();
    public override void Blur() => textInput.Blur();

    public void SelectAll() { Editing.stringSelectIndex = 0; Editing.stringCursorIndex = Editing.text.Length; }
    public void SelectRange(int cursorIndex, int selectionIndex) { Editing.stringCursorIndex = cursorIndex; Editing.stringSelectIndex = selectionIndex; }

    void ITextEdited.FocusGained() { if (selectAllOnFocus) SelectAll(); }
    void ITextEdited.MouseUpAfterFocus() { if (selectAllOnMouseUp) SelectAll(); }

    bool ITextEdited.Key(KeyDownEvent e)
    {
        if (isReadOnly) return true;
        string before = Editing.text;
        var ed = Editing;
        int len = ed.text.Length;
        if (e.actionKey && e.keyCode == KeyCode.A) SelectAll();
        else if (e.actionKey && e.keyCode == KeyCode.C) { if (ed.hasSelection && !isPasswordField) GUIUtility.systemCopyBuffer = Selected(); }
        else if (e.actionKey && e.keyCode == KeyCode.V || e.shiftKey && e.keyCode == KeyCode.Insert) Insert(GUIUtility.systemCopyBuffer ?? "");
        else if (e.keyCode == KeyCode.Backspace) { if (e.actionKey) ed.DeleteWordBack(); else ed.Backspace(); }
        else if (e.keyCode == KeyCode.Delete) { if (e.actionKey) ed.DeleteWordForward(); else ed.Delete(); }
        else if (e.keyCode == KeyCode.LeftArrow) MoveTo(Math.Max(0, Math.Min(ed.stringCursorIndex, len) - 1), e.shiftKey);
        else if (e.keyCode == KeyCode.RightArrow) MoveTo(Math.Min(len, ed.stringCursorIndex + 1), e.shiftKey);
        else if (e.keyCode == KeyCode.Home) MoveTo(0, e.shiftKey);
        else if (e.keyCode == KeyCode.End) MoveTo(len, e.shiftKey);
        else if (e.character is '\n' or '\r') { if (Multiline) Insert("\n"); else return false; }
        else if (e.character != '\0' && !char.IsControl(e.character) && !e.actionKey) Insert(e.character.ToString());
        else return false;
        if (ed.text != before) Edited();
        return true;
    }

    private string Selected()
    {
        int a = Math.Clamp(Math.Min(Editing.stringCursorIndex, Editing.stringSelectIndex), 0, Editing.text.Length);
        int b = Math.Clamp(Math.Max(Editing.stringCursorIndex, Editing.stringSelectIndex), 0, Editing.text.Length);
        return Editing.text[a..b];
    }

    private void MoveTo(int index, bool extend)
    {
        Editing.stringCursorIndex = index;
        if (!extend) Editing.stringSelectIndex = index;
    }

    private void Insert(string s)
    {
        if (!Multiline) s = s.Replace("\r", "").Replace("\n", "");
        var t = Editing.text;
        int a = Math.Clamp(Math.Min(Editing.stringCursorIndex, Editing.stringSelectIndex), 0, t.Length);
        int b = Math.Clamp(Math.Max(Editing.stringCursorIndex, Editing.stringSelectIndex), 0, t.Length);
        if (maxLength >= 0) s = s[..Math.Max(0, Math.Min(s.Length, maxLength - (t.Length - (b - a))))];
        Editing.text = t[..a] + s + t[b..];
        Editing.stringCursorIndex = Editing.stringSelectIndex = a + s.Length;
    }

    /// After typing: the value follows the text when it parses (sending ChangeEvent).
    private void Edited()
    {
        string now = Editing.text;
        int c = Editing.stringCursorIndex, s = Editing.stringSelectIndex;
        if (TryParse(now, out var v)) value = v;
        Editing.text = now; Editing.stringCursorIndex = c; Editing.stringSelectIndex = s;
        Show();
        Invalidate();
    }
}

public class TextField : TextInputBaseField<string>
{
    public TextField() : this(null) { }
    public TextField(string label) : base(label) { AddToClassList("unity-text-field"); SetValueWithoutNotify(""); }

    public bool multiline { get; set; }
    internal override bool Multiline => multiline;

    public override string value { get => base.value ?? ""; set => base.value = value ?? ""; }

    protected override string ToText(string v) => v;
    protected override bool TryParse(string s, out string v) { v = s; return true; }
}

public class LongField : TextInputBaseField<long>
{
    public LongField() : this(null) { }
    public LongField(string label) : base(label) { AddToClassList("unity-long-field"); SetValueWithoutNotify(0); }
    protected override string ToText(long v) => v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    protected override bool TryParse(string s, out long v) => long.TryParse(s, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v);
}

// ---- scrolling ----

/// A scroll bar's value between lowValue and highValue.
public class Scroller : VisualElement
{
    private float _value, _low, _high;

    public Scroller() { AddToClassList("unity-scroller"); }

    public float lowValue { get => _low; set { _low = value; this.value = _value; } }
    public float highValue { get => _high; set { _high = value; this.value = _value; } }

    public float value
    {
        get => _value;
        set
        {
            float v = Math.Clamp(value, Math.Min(_low, _high), Math.Max(_low, _high));
            if (v == _value) return;
            _value = v;
            valueChanged?.Invoke(v);
        }
    }

    public event Action<float> valueChanged;
}

/// A viewport showing its content container moved by scrollOffset; the scrollers' highValue is
/// the content's overflow, updated when their geometry changes (each frame, as Engine.Frame lays
/// out). Its own wheel callback (bubbling phase) scrolls 18 px per unit of delta and stops the
/// event, when there is room to scroll.
public class ScrollView : VisualElement
{
    public const float WheelStep = 18f;
    private readonly VisualElement _content;

    public ScrollView() : this(ScrollViewMode.Vertical) { }

    public ScrollView(ScrollViewMode scrollViewMode)
    {
        mode = scrollViewMode;
        AddToClassList("unity-scroll-view");
        contentViewport = new Viewport(this) { name = "unity-content-viewport" };
        contentViewport.style.flexGrow = 1; contentViewport.style.flexShrink = 1;
        contentViewport.style.overflow = Overflow.Hidden;
        _content = new VisualElement { name = "unity-content-container" };
        _content.AddToClassList("unity-scroll-view__content-container");
        _content.style.flexShrink = 0;
        contentViewport.hierarchy.Add(_content);
        hierarchy.Add(contentViewport);
        verticalScroller = new Scroller { name = "unity-vertical-scroller" };
        horizontalScroller = new Scroller { name = "unity-horizontal-scroller" };
        foreach (var s in new[] { verticalScroller, horizontalScroller }) { s.style.position = Position.Absolute; s.style.display = DisplayStyle.None; hierarchy.Add(s); }
        verticalScroller.style.right = 0; verticalScroller.style.top = 0; verticalScroller.style.bottom = 0; verticalScroller.style.width = 10;
        horizontalScroller.style.left = 0; horizontalScroller.style.right = 0; horizontalScroller.style.bottom = 0; horizontalScroller.style.height = 10;
        EventCallback<GeometryChangedEvent> update = (System.Action<GeometryChangedEvent>)(_ => UpdateScrollers());
        contentViewport.RegisterCallback(update);
        _content.RegisterCallback(update);
        RegisterCallback<WheelEvent>((System.Action<WheelEvent>)OnWheel);
    }

    public ScrollViewMode mode { get; set; }
    public VisualElement contentViewport { get; }
    public override VisualElement contentContainer => _content;
    public Scroller verticalScroller { get; }
    public Scroller horizontalScroller { get; }
    private ScrollerVisibility _v = ScrollerVisibility.Auto, _h = ScrollerVisibility.Auto;
    public ScrollerVisibility verticalScrollerVisibility { get => _v; set { _v = value; UpdateScrollers(); } }
    public ScrollerVisibility horizontalScrollerVisibility { get => _h; set { _h = value; UpdateScrollers(); } }
    public float mouseWheelScrollSize { get; set; } = WheelStep;

    public Vector2 scrollOffset
    {
        get => new(horizontalScroller.value, verticalScroller.value);
        set { horizontalScroller.value = value.x; verticalScroller.value = value.y; }
    }

    /// Sets the scrollers' ranges from the content's and viewport's sizes; AlwaysVisible shows a bar.
    internal void UpdateScrollers()
    {
        var vp = contentViewport.layout; var c = _content.layout;
        verticalScroller.highValue = Math.Max(0, c.height - vp.height);
        horizontalScroller.highValue = mode == ScrollViewMode.Vertical ? 0 : Math.Max(0, c.width - vp.width);
        verticalScroller.style.display = _v == ScrollerVisibility.AlwaysVisible ? DisplayStyle.Flex : DisplayStyle.None;
        horizontalScroller.style.display = _h == ScrollerVisibility.AlwaysVisible ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// Scrolls the least amount that brings the child into the viewport.
    public void ScrollTo(VisualElement child)
    {
        if (child == null || !_content.Contains(child)) throw new ArgumentException("Can't scroll to an element that is not in the content");
        UpdateScrollers();
        var cb = child.worldBound; var content = _content.worldBound; float viewH = contentViewport.layout.height;
        float top = cb.y - content.y, bottom = top + cb.height, off = verticalScroller.value;
        if (top < off) off = top; else if (bottom > off + viewH) off = bottom - viewH;
        verticalScroller.value = off;
    }

    private void OnWheel(WheelEvent w)
    {
        UpdateScrollers();
        var sc = verticalScroller;
        if (sc.highValue <= sc.lowValue || w.delta.y == 0) return;
        sc.value += w.delta.y * mouseWheelScrollSize;
        w.StopPropagation();
    }

    private sealed class Viewport : VisualElement
    {
        private readonly ScrollView _owner;
        public Viewport(ScrollView owner) { _owner = owner; }
        internal override Vector2 ChildOffset => -_owner.scrollOffset;
    }
}

// ---- templates ----

public class TemplateContainer : VisualElement
{
    public TemplateContainer() : this(null) { }
    public TemplateContainer(string templateId) { this.templateId = templateId; name = templateId ?? ""; }
    public string templateId { get; }
}

public class CreationContext : Il2CppSystem.Object
{
    public static readonly CreationContext Default = new();
    public VisualElement target { get; set; }
    public VisualTreeAsset visualTreeAsset { get; set; }
}

/// A UI document asset: the host gives it a builder that makes its elements under a target.
/// Instantiate and CloneTree are not inlined so Harmony can patch them.
public class VisualTreeAsset : ScriptableObject
{
    private readonly Action<VisualElement> _build;

    public VisualTreeAsset(string name, Action<VisualElement> build) { this.name = name; _build = build; }

    private void Build(VisualElement target) { if (target == null) throw new ArgumentNullException(nameof(target)); _build?.Invoke(target); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TemplateContainer Instantiate()
    {
        var c = new TemplateContainer(name);
        Build(c);
        return c;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TemplateContainer Instantiate(string bindingPath)
    {
        var c = new TemplateContainer(name);
        Build(c);
        return c;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloneTree(VisualElement target) => Build(target);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloneTree(VisualElement target, CreationContext cc) => Build(target);
}

public static class UQueryExtensions
{
    /// The first element, this one included, of type T with the name and class given (null: any).
    public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        => e?.SelfAndDescendants().OfType<T>().FirstOrDefault(x => Match(x, name, className));

    public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);

    private static bool Match(VisualElement x, string name, string className)
        => (name == null || x.name == name) && (className == null || x.ClassListContains(className));
}


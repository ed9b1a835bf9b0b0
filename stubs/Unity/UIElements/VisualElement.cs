// Stand-in for UnityEngine.UIElements.VisualElement: a real element tree (hierarchy, logical
// parent through contentContainer, names, classes, inline style, enabled state, focus, panel
// membership, scheduled work) with event dispatch in Events.cs and layout in Layout.cs.
namespace UnityEngine.UIElements;

/// What events are sent to; VisualElement is one.
public interface IEventHandler
{
    T TryCast<T>() where T : class;
    T Cast<T>() where T : class;
    IntPtr Pointer { get; }
    void SendEvent(EventBase e);
    void HandleEvent(EventBase e);
}

public partial class VisualElement : Il2CppSystem.Object, IEventHandler
{
    public enum MeasureMode { Undefined, Exactly, AtMost }

    private readonly List<VisualElement> _children = new();
    private readonly List<string> _classes = new();
    private VisualElement _parent, _logicalParent;
    private IStyle _style;
    private IResolvedStyle _resolved;
    internal BaseRuntimePanel OwnerPanel;   // set on a panel's visualTree only

    public VisualElement() : base(IntPtr.Zero) { }
    public VisualElement(IntPtr pointer) : base(pointer) { }

    public string name { get; set; } = "";
    public string tooltip { get; set; } = "";
    public object userData { get; set; }
    public PickingMode pickingMode { get; set; } = PickingMode.Position;
    public bool focusable { get; set; }

    public IStyle style => _style ??= new IStyle();
    public IResolvedStyle resolvedStyle => _resolved ??= new IResolvedStyle(this);

    // ---- hierarchy ----

    /// Where Add, Insert, Remove and the child accessors act; the element itself unless a control says otherwise.
    public virtual VisualElement contentContainer => this;
    public Hierarchy hierarchy => new(this);
    /// The logical parent: for an element added through a control's contentContainer, that control.
    public VisualElement parent => _logicalParent ?? _parent;

    public int childCount => contentContainer == this ? _children.Count : contentContainer.childCount;
    public VisualElement this[int index] => ElementAt(index);
    public VisualElement ElementAt(int index) => contentContainer == this ? _children[index] : contentContainer.ElementAt(index);
    public int IndexOf(VisualElement e) => contentContainer == this ? _children.IndexOf(e) : contentContainer.IndexOf(e);
    public IEnumerable<VisualElement> Children() => (contentContainer == this ? _children : contentContainer._children).ToList();

    public void Add(VisualElement child) => Insert(childCount, child);

    public void Insert(int index, VisualElement child)
    {
        var cc = contentContainer;
        if (cc == this) hierarchy.Insert(index, child);
        else { cc.Insert(index, child); if (child != null) child._logicalParent = this; }
    }

    public void Remove(VisualElement child)
    {
        var cc = contentContainer;
        if (cc == this) hierarchy.Remove(child); else cc.Remove(child);
    }

    public void RemoveAt(int index) => Remove(ElementAt(index));

    public void Clear()
    {
        var cc = contentContainer;
        if (cc == this) hierarchy.Clear(); else cc.Clear();
    }

    public bool Contains(VisualElement child)
    {
        for (var e = child; e != null; e = e._parent) if (e == this) return true;
        return false;
    }

    public void RemoveFromHierarchy() => _parent?.hierarchy.Remove(this);

    public void BringToFront()
    {
        if (_parent == null) return;
        _parent._children.Remove(this); _parent._children.Add(this); Invalidate();
    }

    public void SendToBack()
    {
        if (_parent == null) return;
        _parent._children.Remove(this); _parent._children.Insert(0, this); Invalidate();
    }

    /// The element's physical children, as the hierarchy holds them.
    public readonly struct Hierarchy
    {
        private readonly VisualElement _owner;
        internal Hierarchy(VisualElement owner) { _owner = owner; }

        public VisualElement parent => _owner._parent;
        public int childCount => _owner._children.Count;
        public VisualElement this[int index] => _owner._children[index];
        public VisualElement ElementAt(int index) => _owner._children[index];
        public int IndexOf(VisualElement e) => _owner._children.IndexOf(e);
        public IEnumerable<VisualElement> Children() => _owner._children.ToList();
        public void Add(VisualElement child) => Insert(_owner._children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child == _owner || child.Contains(_owner)) throw new InvalidOperationException("Can't add an element to itself or its descendants");
            if (child._parent == _owner) { _owner._children.Remove(child); index = Math.Min(index, _owner._children.Count); _owner._children.Insert(index, child); Invalidate(); return; }
            child.RemoveFromHierarchy();
            _owner._children.Insert(index, child);
            child._parent = _owner;
            child._logicalParent = null;
            Invalidate();
            if (_owner.RuntimePanel is { } p) child.Attached(p);
        }

        public void Remove(VisualElement child)
        {
            if (child == null || child._parent != _owner) throw new ArgumentException("This element is not my child");
            var p = child.RuntimePanel;
            _owner._children.Remove(child);
            child._parent = child._logicalParent = null;
            Invalidate();
            if (p != null) child.Detached(p);
        }

        public void RemoveAt(int index) => Remove(_owner._children[index]);

        public void Clear() { while (_owner._children.Count > 0) Remove(_owner._children[^1]); }
    }

    // ---- panel ----

    /// The panel whose visualTree this element is under, or null when detached.
    public IPanel panel
    {
        get
        {
            var e = this;
            while (e._parent != null) e = e._parent;
            return e.OwnerPanel;
        }
    }

    internal BaseRuntimePanel RuntimePanel => panel as BaseRuntimePanel;

    private void Attached(BaseRuntimePanel p)
    {
        foreach (var e in SelfAndDescendants())
        {
            using var evt = AttachToPanelEvent.GetPooled(p);
            evt.target = e;
            e.Deliver(evt);
        }
    }

    private void Detached(BaseRuntimePanel p)
    {
        if (p.focusController.focusedElement is { } f && (f == this || Contains(f))) p.focusController.SwitchFocus(null);
        p.ForgetPointerState(this);
        foreach (var e in SelfAndDescendants())
        {
            using var evt = DetachFromPanelEvent.GetPooled(p);
            evt.target = e;
            e.Deliver(evt);
        }
    }

    internal IEnumerable<VisualElement> SelfAndDescendants()
    {
        yield return this;
        foreach (var c in _children.ToList())
            foreach (var d in c.SelfAndDescendants()) yield return d;
    }

    // ---- classes ----

    public void AddToClassList(string className) { if (!string.IsNullOrEmpty(className) && !_classes.Contains(className)) _classes.Add(className); }
    public void RemoveFromClassList(string className) => _classes.Remove(className);
    public bool ClassListContains(string cls) => _classes.Contains(cls);
    public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
    public IEnumerable<string> GetClasses() => _classes.ToList();

    public Il2CppSystem.Collections.Generic.List<string> GetClassesForIteration()
    {
        var l = new Il2CppSystem.Collections.Generic.List<string>();
        foreach (var c in _classes) l.Add(c);
        return l;
    }

    // ---- state ----

    public bool enabledSelf { get; private set; } = true;
    public bool enabledInHierarchy => enabledSelf && (_parent?.enabledInHierarchy ?? true);

    public void SetEnabled(bool value)
    {
        enabledSelf = value;
        EnableInClassList("unity-disabled", !value);
    }

    public bool visible
    {
        get => resolvedStyle.visibility == Visibility.Visible;
        set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
    }

    // ---- focus ----

    public FocusController focusController => RuntimePanel?.focusController;
    public virtual bool canGrabFocus => focusable && enabledInHierarchy && panel != null && Displayed;

    internal bool Displayed
    {
        get
        {
            for (var e = this; e != null; e = e._parent) if (e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }
    }

    /// Gives this element the keyboard focus (FocusOut/Blur to the old one, FocusIn/Focus to this).
    public virtual void Focus()
    {
        if (!canGrabFocus) return;
        focusController.SwitchFocus(this);
    }

    public virtual void Blur()
    {
        var fc = focusController;
        if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
    }

    internal virtual void OnFocusGained() { }
    internal virtual void OnFocusLost() { }

    // ---- scheduling ----

    public IVisualElementScheduler schedule => new IVisualElementScheduler(this);

    public override string ToString() => $"{GetType().Name} {name}";
}

/// Runs work for an element on later frames while it is attached to a panel (Engine.Frame runs it).
public sealed class IVisualElementScheduler : Il2CppSystem.Object
{
    private readonly VisualElement _owner;
    internal IVisualElementScheduler(VisualElement owner) { _owner = owner; }

    public IVisualElementScheduledItem Execute(Il2CppSystem.Action timerUpdateEvent)
        => IVisualElementScheduledItem.Add(_owner, () => timerUpdateEvent?.Invoke());

    public IVisualElementScheduledItem Execute(System.Action timerUpdateEvent)
        => IVisualElementScheduledItem.Add(_owner, timerUpdateEvent);
}

/// <summary>
/// Unity's scheduled item can be stopped with Pause or Until; this one has neither. An item set
/// with Every keeps running whenever its element is on a panel, and only a one-shot item stops
/// after its run.
/// </summary>
public sealed class IVisualElementScheduledItem : Il2CppSystem.Object
{
    private static readonly List<IVisualElementScheduledItem> Items = new();
    private readonly System.Action _action;
    private long _delayMs, _intervalMs = -1, _startMs, _lastMs = -1;
    private bool _active = true;

    public VisualElement element { get; }

    private IVisualElementScheduledItem(VisualElement e, System.Action a) { element = e; _action = a; _startMs = NowMs; }

    internal static IVisualElementScheduledItem Add(VisualElement e, System.Action a)
    {
        var item = new IVisualElementScheduledItem(e, a);
        lock (Items) Items.Add(item);
        return item;
    }

    private static long NowMs => (long)(Time.realtimeSinceStartup * 1000.0);

    public IVisualElementScheduledItem StartingIn(long delayMs) { _delayMs = delayMs; return this; }
    public IVisualElementScheduledItem Every(long intervalMs) { _intervalMs = intervalMs; return this; }

    /// Runs every item that is due and whose element is on a panel; a one-shot item runs once.
    internal static void RunDue()
    {
        IVisualElementScheduledItem[] now;
        lock (Items) now = Items.ToArray();
        long t = NowMs;
        foreach (var it in now)
        {
            if (!it._active) { lock (Items) Items.Remove(it); continue; }
            if (it.element.panel == null) continue;
            bool due = it._lastMs < 0 ? t - it._startMs >= it._delayMs : it._intervalMs >= 0 && t - it._lastMs >= it._intervalMs;
            if (!due) continue;
            it._lastMs = t;
            if (it._intervalMs < 0) it._active = false;
            it._action();
        }
    }
}

// Stand-in for the UIElements runtime panels: IPanel, BaseRuntimePanel/RuntimePanel (a visualTree
// root, sorting, scale, picking, focus, pointer capture and hover), PanelSettings (with the panel
// it made), UIDocument (its root element on the panel), FocusController and
// UIElementsRuntimeUtility. Panels are made by the host through Engine.CreatePanel.
namespace UnityEngine.UIElements;

public interface IPanel
{
    T TryCast<T>() where T : class;
    T Cast<T>() where T : class;
    IntPtr Pointer { get; }
    VisualElement visualTree { get; }
    FocusController focusController { get; }
    VisualElement Pick(Vector2 point);
}

public class BaseRuntimePanel : Il2CppSystem.Object, IPanel
{
    internal static readonly List<BaseRuntimePanel> All = new();
    private readonly Dictionary<int, VisualElement> _captors = new();
    private VisualElement _hover;

    internal BaseRuntimePanel(Object owner)
    {
        ownerObject = owner;
        visualTree = new VisualElement { name = (owner?.name ?? "Panel") + "-root", pickingMode = PickingMode.Ignore, OwnerPanel = this };
        focusController = new FocusController(this);
        lock (All) All.Add(this);
    }

    public VisualElement visualTree { get; }
    public FocusController focusController { get; }
    public Object ownerObject { get; }
    public float sortingPriority { get; set; }
    public RenderTexture targetTexture { get; set; }
    public virtual float scaledPixelsPerPoint => 1f;
    /// The font elements use when none is set on them or their ancestors.
    public FontDefinition defaultFont { get; set; }
    public bool disposed { get; private set; }

    internal void Dispose()
    {
        visualTree.Clear();
        disposed = true;
        lock (All) All.Remove(this);
    }

    /// The topmost element under the point (panel coordinates) that takes the pointer.
    public VisualElement Pick(Vector2 point) => PickIn(visualTree, point);

    private static VisualElement PickIn(VisualElement e, Vector2 point)
    {
        if (!e.IsShown) return null;
        var wb = e.worldBound;
        bool inside = wb.Contains(point);
        if (!inside && e.resolvedStyle.overflow == Overflow.Hidden) return null;
        VisualElement hit = null;
        for (int i = e.hierarchy.childCount - 1; i >= 0 && hit == null; i--) hit = PickIn(e.hierarchy[i], point);
        return hit ?? (inside && e.pickingMode == PickingMode.Position && e.visible ? e : null);
    }

    // ---- pointer state ----

    internal VisualElement Captor(int pointerId) => _captors.TryGetValue(pointerId, out var e) ? e : null;

    internal void Capture(VisualElement e, int pointerId)
    {
        var old = Captor(pointerId);
        if (old == e) return;
        if (e == null) _captors.Remove(pointerId); else _captors[pointerId] = e;
        if (old != null) { using var evt = PointerCaptureOutEvent.GetPooled(old, e, pointerId); old.Deliver(evt); }
    }

    /// Tracks the element under the pointer: PointerLeave to the elements it left, PointerEnter to those it entered.
    internal void PointerMoved(IPointerEvent pe)
    {
        var now = Pick(pe.position);
        if (now == _hover) return;
        var before = Chain(_hover); var after = Chain(now);
        _hover = now;
        foreach (var e in before.Where(x => !after.Contains(x))) { using var l = PointerLeaveEvent.GetPooled(pe); l.target = e; e.Deliver(l); }
        foreach (var e in Enumerable.Reverse(after).Where(x => !before.Contains(x))) { using var n = PointerEnterEvent.GetPooled(pe); n.target = e; e.Deliver(n); }
    }

    private static List<VisualElement> Chain(VisualElement e)
    {
        var l = new List<VisualElement>();
        for (; e != null; e = e.hierarchy.parent) l.Add(e);
        return l;
    }

    /// Drops capture and hover held by a subtree leaving the panel.
    internal void ForgetPointerState(VisualElement subtree)
    {
        foreach (var id in _captors.Where(kv => subtree.Contains(kv.Value)).Select(kv => kv.Key).ToList()) Capture(null, id);
        if (_hover != null && subtree.Contains(_hover)) _hover = null;
    }
}

public sealed class RuntimePanel : BaseRuntimePanel
{
    internal RuntimePanel(PanelSettings settings) : base(settings) { panelSettings = settings; }

    public PanelSettings panelSettings { get; }

    /// Pixels per point from the settings: constant scale; or the screen over the reference
    /// resolution (width and height ratios mixed linearly by match, or their min/max); or the
    /// screen's dpi over the reference dpi.
    public override float scaledPixelsPerPoint
    {
        get
        {
            var s = panelSettings;
            switch (s.scaleMode)
            {
                case PanelScaleMode.ScaleWithScreenSize:
                    float rw = Math.Max(1, s.referenceResolution.x), rh = Math.Max(1, s.referenceResolution.y);
                    float a = Screen.width / rw, b = Screen.height / rh;
                    return s.screenMatchMode switch
                    {
                        PanelScreenMatchMode.Shrink => Math.Min(a, b),
                        PanelScreenMatchMode.Expand => Math.Max(a, b),
                        _ => a + (b - a) * Mathf.Clamp01(s.match),
                    } * s.scale;
                case PanelScaleMode.ConstantPhysicalSize:
                    float dpi = Screen.dpi > 0 ? Screen.dpi : s.fallbackDpi;
                    return dpi / Math.Max(1, s.referenceDpi) * s.scale;
                default:
                    return s.scale;
            }
        }
    }
}

public class ScriptableObject : Object
{
    public ScriptableObject() { }
    public ScriptableObject(IntPtr pointer) : base(pointer) { }
}

public sealed class PanelSettings : ScriptableObject
{
    public PanelSettings() { m_PanelAccess = new PanelAccess(this); }

    public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
    public Vector2Int referenceResolution { get; set; } = new(1200, 800);
    public PanelScreenMatchMode screenMatchMode { get; set; } = PanelScreenMatchMode.MatchWidthOrHeight;
    public float match { get; set; }
    public float scale { get; set; } = 1f;
    public float referenceDpi { get; set; } = 96f;
    public float fallbackDpi { get; set; } = 96f;
    public float sortingOrder { get; set; }
    public bool clearColor { get; set; }
    public Color colorClearValue { get; set; } = Color.clear;
    public PanelRenderMode renderMode { get; set; } = PanelRenderMode.ScreenSpaceOverlay;
    public RenderTexture targetTexture { get; set; }
    public PanelAccess m_PanelAccess { get; }

    /// Holds the runtime panel these settings made (none until one is asked for).
    public sealed class PanelAccess : Il2CppSystem.Object
    {
        private readonly PanelSettings _owner;
        internal PanelAccess(PanelSettings owner) { _owner = owner; }
        public RuntimePanel m_RuntimePanel { get; private set; }

        internal RuntimePanel Panel()
        {
            if (m_RuntimePanel == null || m_RuntimePanel.disposed)
                m_RuntimePanel = new RuntimePanel(_owner) { sortingPriority = _owner.sortingOrder, targetTexture = _owner.targetTexture };
            return m_RuntimePanel;
        }
    }

    protected override void OnDestroyed() { m_PanelAccess.m_RuntimePanel?.Dispose(); }
}

/// A document of a GameObject: its root element (named "<object>-container") sits on its settings' panel.
public sealed class UIDocument : MonoBehaviour
{
    public UIDocument(IntPtr pointer) : base(pointer) { }

    private TemplateContainer _root;
    private PanelSettings _settings;

    public VisualTreeAsset visualTreeAsset { get; set; }
    public float sortingOrder { get; set; }

    public PanelSettings panelSettings
    {
        get => _settings;
        set
        {
            _settings = value;
            _root?.RemoveFromHierarchy();
            if (value != null) value.m_PanelAccess.Panel().visualTree.Add(rootVisualElement);
        }
    }

    public VisualElement rootVisualElement
    {
        get
        {
            if (_root != null) return _root;
            _root = new TemplateContainer((gameObject?.name ?? name) + "-container");
            _root.AddToClassList("unity-ui-document__root");
            _root.style.position = Position.Absolute;
            _root.style.left = 0; _root.style.top = 0; _root.style.right = 0; _root.style.bottom = 0;
            _root.pickingMode = PickingMode.Ignore;
            visualTreeAsset?.CloneTree(_root);
            return _root;
        }
    }

    protected override void OnDestroyed() => _root?.RemoveFromHierarchy();
}

/// The element holding keyboard focus on a panel.
public sealed class FocusController : Il2CppSystem.Object
{
    private readonly BaseRuntimePanel _panel;
    internal FocusController(BaseRuntimePanel panel) { _panel = panel; }

    public VisualElement focusedElement { get; private set; }

    /// Moves focus: FocusOut to the old element, then FocusIn to the new one.
    internal void SwitchFocus(VisualElement next)
    {
        var old = focusedElement;
        if (old == next) return;
        if (old != null)
        {
            using (var e = FocusOutEvent.GetPooled(old, next, this)) VisualElement.Dispatch(e);
            focusedElement = null;
            old.OnFocusLost();
        }
        if (next != null && next.panel == _panel)
        {
            using (var e = FocusInEvent.GetPooled(next, old, this)) VisualElement.Dispatch(e);
            focusedElement = next;
            next.OnFocusGained();
        }
    }
}

public static class UIElementsRuntimeUtility
{
    /// Fills the lists with the live player panels, screen-overlay ones and world-space ones, by sorting order.
    public static void GetPlayerPanelsByRenderMode(Il2CppSystem.Collections.Generic.List<BaseRuntimePanel> overlay, Il2CppSystem.Collections.Generic.List<BaseRuntimePanel> world)
    {
        overlay?.Clear(); world?.Clear();
        List<BaseRuntimePanel> all;
        lock (BaseRuntimePanel.All) all = BaseRuntimePanel.All.OrderBy(p => p.sortingPriority).ToList();
        foreach (var p in all)
        {
            bool isWorld = p is RuntimePanel rp && rp.panelSettings.renderMode == PanelRenderMode.WorldSpace;
            (isWorld ? world : overlay)?.Add(p);
        }
    }
}

// Stand-in for the UIElements events and their dispatch. SendEvent picks the target when none is
// set (pointer events: the element capturing the pointer, else the topmost pickable element under
// the position; keyboard and navigation events: the focused element), then runs the callbacks
// registered with TrickleDown from the root down to the target, then those registered without it
// from the target up to the root, honouring StopPropagation (after the current element) and
// StopImmediatePropagation (at once). Events that don't propagate reach their target only. Then,
// unless PreventDefault was called, the default action of the target or of the nearest ancestor
// that has one runs (typing into a focused text field, a submit on a button), even when the
// propagation was stopped, and a PointerDownEvent moves the focus to the first focusable element
// from the target up (none: focus is cleared). Buttons and scroll views handle pointer and wheel
// events through their own callbacks (Controls.cs).

namespace UnityEngine.UIElements;

public class EventCallback<TEventType> : Il2CppSystem.MulticastDelegate
{
    public EventCallback(System.Delegate managed) : base(managed) { }
    public static implicit operator EventCallback<TEventType>(System.Action<TEventType> a) => a == null ? null : new(a);
    public void Invoke(TEventType evt) => Call(evt);
}

public abstract class EventBase : Il2CppSystem.Object, IDisposable
{
    protected EventBase() { timestamp = (long)(Time.realtimeSinceStartup * 1000); }

    public long timestamp { get; protected set; }
    public IEventHandler target { get; set; }
    public IEventHandler currentTarget { get; internal set; }
    public PropagationPhase propagationPhase { get; internal set; }
    public bool isPropagationStopped { get; private set; }
    public bool isImmediatePropagationStopped { get; private set; }
    public bool isDefaultPrevented { get; private set; }
    public virtual bool bubbles => true;
    public virtual bool tricklesDown => true;

    public void StopPropagation() => isPropagationStopped = true;
    public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
    public void PreventDefault() => isDefaultPrevented = true;

    /// Events are not pooled here; disposing one does nothing.
    public void Dispose() { }
}

public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
{
    public static T GetPooled() => new();
}

// ---- pointer ----

public interface IPointerEvent
{
    int pointerId { get; }
    Vector3 position { get; }
    int button { get; }
}

public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
{
    public int pointerId { get; protected set; }
    public int button { get; protected set; }
    public int pressedButtons { get; protected set; }
    public Vector3 position { get; protected set; }
    public Vector3 localPosition { get; internal set; }
    public Vector3 deltaPosition { get; protected set; }
    public int clickCount { get; protected set; }
    public EventModifiers modifiers { get; protected set; }
    public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
    public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
    public bool commandKey => (modifiers & EventModifiers.Command) != 0;
    public bool altKey => (modifiers & EventModifiers.Alt) != 0;
    public bool actionKey => ctrlKey || commandKey;
    internal EventType Kind;

    /// A pointer event of the given kind at a position (panel coordinates).
    public static T GetPooled(EventType eventType, Vector3 mousePosition, Vector2 delta, int button, int clickCount, EventModifiers modifiers, int displayIndex)
    {
        var e = new T();
        e.Kind = eventType; e.position = e.localPosition = mousePosition; e.deltaPosition = delta;
        e.button = button; e.clickCount = clickCount; e.modifiers = modifiers; e.pointerId = 0;
        e.pressedButtons = eventType == EventType.MouseUp ? 0 : eventType == EventType.MouseDown || eventType == EventType.MouseDrag ? 1 << button : 0;
        return e;
    }

    /// <summary>
    /// Copies only the pointer id, position, button and, when the source is a PointerDownEvent, its
    /// click count, so modifiers, pressed buttons and delta stay at their defaults; Unity's version
    /// copies all of the source's pointer data, modifiers included.
    /// </summary>
    public static T GetPooled(IPointerEvent from)
    {
        var e = new T();
        e.pointerId = from.pointerId; e.position = e.localPosition = from.position; e.button = from.button;
        if (from is PointerEventBase<PointerDownEvent> d) e.clickCount = d.clickCount;
        return e;
    }
}

public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }
public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public override bool bubbles => false; public override bool tricklesDown => false; }

public abstract class PointerCaptureEventBase<T> : EventBase<T> where T : PointerCaptureEventBase<T>, new()
{
    public IEventHandler relatedTarget { get; protected set; }
    public int pointerId { get; protected set; }
    public override bool bubbles => false;
    public override bool tricklesDown => false;

    public static T GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
    {
        var e = new T(); e.target = target; e.relatedTarget = relatedTarget; e.pointerId = pointerId;
        return e;
    }
}

public sealed class PointerCaptureOutEvent : PointerCaptureEventBase<PointerCaptureOutEvent> { }

/// Which element gets a pointer's events regardless of position (kept by the element's panel).
public static class PointerCaptureHelper
{
    public static void CapturePointer(this IEventHandler handler, int pointerId)
    {
        if (handler is VisualElement e && e.RuntimePanel is { } p) p.Capture(e, pointerId);
    }

    public static void ReleasePointer(this IEventHandler handler, int pointerId)
    {
        if (handler is VisualElement e && e.RuntimePanel is { } p && p.Captor(pointerId) == e) p.Capture(null, pointerId);
    }

    public static bool HasPointerCapture(this IEventHandler handler, int pointerId)
        => handler is VisualElement e && e.RuntimePanel is { } p && p.Captor(pointerId) == e;
}

// ---- mouse-style events (wheel) ----

public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
{
    public EventModifiers modifiers { get; protected set; }
    public Vector2 mousePosition { get; protected set; }
    public Vector2 localMousePosition { get; internal set; }
}

public sealed class WheelEvent : MouseEventBase<WheelEvent>
{
    /// Wheel steps; positive y scrolls content up (towards its end).
    public Vector3 delta { get; private set; }

    public static WheelEvent GetPooled(Vector3 delta, Vector3 mousePosition, EventModifiers modifiers)
    {
        var e = new WheelEvent { delta = delta, modifiers = modifiers };
        e.mousePosition = e.localMousePosition = mousePosition;
        return e;
    }
}

// ---- keyboard ----

public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
{
    public EventModifiers modifiers { get; protected set; }
    public char character { get; set; }
    public KeyCode keyCode { get; protected set; }
    public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
    public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
    public bool commandKey => (modifiers & EventModifiers.Command) != 0;
    public bool altKey => (modifiers & EventModifiers.Alt) != 0;
    public bool actionKey => ctrlKey || commandKey;

    public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
    {
        var e = new T(); e.character = c; e.keyCode = keyCode; e.modifiers = modifiers;
        return e;
    }
}

public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

// ---- focus ----

public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
{
    public VisualElement relatedTarget { get; protected set; }
    public FocusController focusController { get; protected set; }

    public static T GetPooled(IEventHandler target, VisualElement relatedTarget, FocusController fc)
    {
        var e = new T(); e.target = target; e.relatedTarget = relatedTarget; e.focusController = fc;
        return e;
    }
}

public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }
public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }

// ---- navigation ----

public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
{
    public EventModifiers modifiers { get; protected set; }

    public static T GetPooled(EventModifiers modifiers = EventModifiers.None)
    {
        var e = new T(); e.modifiers = modifiers;
        return e;
    }
}

public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }
public sealed class NavigationCancelEvent : NavigationEventBase<NavigationCancelEvent> { }
public sealed class NavigationMoveEvent : NavigationEventBase<NavigationMoveEvent> { }

// ---- panel, layout and value events ----

public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
{
    public Rect oldRect { get; private set; }
    public Rect newRect { get; private set; }
    public override bool bubbles => false;
    public override bool tricklesDown => false;

    public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) => new() { oldRect = oldRect, newRect = newRect };
}

public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
{
    public IPanel originPanel { get; private set; }
    public IPanel destinationPanel { get; private set; }
    public override bool bubbles => false;
    public override bool tricklesDown => false;

    internal static T GetPooled(IPanel origin, IPanel destination) { var e = new T(); e.originPanel = origin; e.destinationPanel = destination; return e; }
}

public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent>
{
    internal static AttachToPanelEvent GetPooled(IPanel p) => GetPooled(null, p);
}

public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent>
{
    internal static DetachFromPanelEvent GetPooled(IPanel p) => GetPooled(p, null);
}

public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
{
    public T previousValue { get; private set; }
    public T newValue { get; private set; }

    public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new() { previousValue = previousValue, newValue = newValue };
}

// ---- dispatch ----

public partial class VisualElement
{
    private sealed record Handler(System.Type Type, Il2CppSystem.Delegate Callback, Action<EventBase> Run, TrickleDown Phase);
    private List<Handler> _handlers;

    public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
        where TEventType : EventBase<TEventType>, new()
    {
        // A null callback is ignored here, while Unity throws ArgumentException.
        if (callback == null) return;
        _handlers ??= new();
        if (_handlers.Any(h => h.Type == typeof(TEventType) && h.Phase == useTrickleDown && SameCallback(h.Callback, callback))) return;
        _handlers.Add(new Handler(typeof(TEventType), callback, e => callback.Invoke((TEventType)e), useTrickleDown));
    }

    public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
        where TEventType : EventBase<TEventType>, new()
        => _handlers?.RemoveAll(h => h.Type == typeof(TEventType) && h.Phase == useTrickleDown && SameCallback(h.Callback, callback));

    private static bool SameCallback(Il2CppSystem.Delegate a, Il2CppSystem.Delegate b)
        => ReferenceEquals(a, b) || a.Managed != null && Equals(a.Managed, b?.Managed);

    /// Runs this element's callbacks for the event in one phase (null: both, as at the target).
    private void Invoke(EventBase e, TrickleDown? phase)
    {
        if (_handlers == null) return;
        e.currentTarget = this;
        foreach (var h in _handlers.ToArray())
        {
            if (e.isImmediatePropagationStopped) return;
            if ((phase == null || h.Phase == phase) && h.Type.IsInstanceOfType(e)) h.Run(e);
        }
    }

    /// Gives the event to this element alone (no propagation, no default action).
    internal void Deliver(EventBase e)
    {
        e.target ??= this;
        e.propagationPhase = PropagationPhase.AtTarget;
        Invoke(e, TrickleDown.TrickleDown);
        if (!e.isImmediatePropagationStopped) Invoke(e, TrickleDown.NoTrickleDown);
        e.propagationPhase = PropagationPhase.None;
    }

    public void SendEvent(EventBase e)
    {
        if (e == null) return;
        // An element outside any panel still gets the event here, with this element as the
        // fallback target; Unity's SendEvent does nothing when the element has no panel.
        var p = RuntimePanel;
        if (e.target == null)
        {
            e.target = e switch
            {
                IPointerEvent pe => (IEventHandler)p?.Captor(pe.pointerId) ?? p?.Pick(pe.position) ?? (IEventHandler)this,
                WheelEvent we => p?.Pick(we.mousePosition) ?? this,
                KeyDownEvent or KeyUpEvent or NavigationSubmitEvent or NavigationCancelEvent or NavigationMoveEvent
                    => p?.focusController.focusedElement ?? this,
                _ => this,
            };
        }
        if (e is IPointerEvent pointer && p != null) p.PointerMoved(pointer);
        Dispatch(e);
    }

    /// Runs the event through the target's ancestors, then the built-in behaviour.
    internal static void Dispatch(EventBase e)
    {
        if (e.target is not VisualElement target) { e.target?.HandleEvent(e); return; }
        var path = new List<VisualElement>();
        for (var x = target; x != null; x = x._parent) path.Add(x);
        // localPosition is set once, as the position minus the target's worldBound corner, and
        // keeps that value while the ancestors' callbacks run; Unity recomputes it for each
        // currentTarget. ClickEvent, enter and leave events keep the panel position they were
        // created with.
        SetLocal(e, target);
        e.propagationPhase = PropagationPhase.TrickleDown;
        for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--)
            if (i == 0 || e.tricklesDown) path[i].Invoke(e, TrickleDown.TrickleDown);
        e.propagationPhase = PropagationPhase.BubbleUp;
        for (int i = 0; i < path.Count && !e.isPropagationStopped; i++)
        {
            if (i == 0 && e.isImmediatePropagationStopped) break;
            if (i == 0 || e.bubbles) path[i].Invoke(e, TrickleDown.NoTrickleDown);
        }
        e.propagationPhase = PropagationPhase.DefaultAction;
        e.currentTarget = null;
        if (!e.isDefaultPrevented)
        {
            foreach (var x in path) if (x.DefaultAction(e)) break;
            if (e is PointerDownEvent && target.focusController is { } fc) fc.SwitchFocus(path.FirstOrDefault(x => x.canGrabFocus));
        }
        e.propagationPhase = PropagationPhase.None;
    }

    private static void SetLocal(EventBase e, VisualElement target)
    {
        var wb = target.worldBound;
        switch (e)
        {
            case PointerDownEvent d: d.localPosition = d.position - new Vector3(wb.x, wb.y, 0); break;
            case PointerMoveEvent m: m.localPosition = m.position - new Vector3(wb.x, wb.y, 0); break;
            case PointerUpEvent u: u.localPosition = u.position - new Vector3(wb.x, wb.y, 0); break;
            case WheelEvent w: w.localMousePosition = w.mousePosition - new Vector2(wb.x, wb.y); break;
        }
    }

    /// Sends the event to this element as its target (propagating as the event does).
    public void HandleEvent(EventBase e)
    {
        if (e == null) return;
        e.target ??= this;
        // This runs a full dispatch with propagation and default actions from this element; in
        // Unity, HandleEvent only handles the event at this element for its current phase and does
        // not propagate it.
        Dispatch(e);
    }

    /// The control's own behaviour for an event that reached it; true when it handled it.
    internal virtual bool DefaultAction(EventBase e) => false;
}

using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>
/// Drag the chat column by its header, or resize it from the corner grip and the edges. Works with the panel docked or free.
///
/// Position and size are remembered across restarts (screen px); -1 means "docked"
/// so a fresh install opens the way it always has.
/// </summary>
internal static class ChatDrag
{
    /// <summary>
    /// Move drags from the header, Resize from the bottom-right grip, Edge from the edge and corner
    /// strips.
    /// </summary>
    enum Mode { None, Move, Resize, Edge }
    static Mode _mode;
    static Vector2 _from;
    static Rect _start;
    static VisualElement? _handle;
    static VisualElement? _dragRoot;

    /// <summary>True while any drag is running.</summary>
    public static bool Dragging => _mode != Mode.None;
    /// <summary>
    /// The floor for a floating card's width and height; docked widths are clamped through
    /// ChatEdgeMath instead.
    /// </summary>
    public const float MinW = 320f, MinH = 320f;
    static readonly Color GripIdle = new(1f, 1f, 1f, 0.35f), GripHot = new(0.48235294f, 0.16862746f, 0.8862745f, 0.9f);
    const float Thick = 6f, Corner = 10f, SideThick = 12f, GripW = 4f, GripH = 48f;
    /// <summary>Each side edge handle and its grab bar.</summary>
    static readonly System.Collections.Generic.List<(VisualElement Host, VisualElement Grip)> Grips = new();
    /// <summary>Every edge handle, and its edge. The dock-side rule in RefreshHandles reads this.</summary>
    static readonly System.Collections.Generic.List<(VisualElement El, ChatEdgeMath.Edge Edge)> Handles = new();
    /// <summary>The grip under the pointer, or null. It turns purple so you can see what is drawn.</summary>
    static VisualElement? _hover;
    /// <summary>Which edge or corner is being dragged.</summary>
    static ChatEdgeMath.Edge _edge;
    /// <summary>True when the drag started from the docked panel, so it resizes the dock.</summary>
    static bool _edgeDocked;
    /// <summary>Which side the panel is docked on when the drag starts.</summary>
    static bool _dockLeft;
    /// <summary>Widest the dock may be dragged to.</summary>
    static float _dockMax;
    /// <summary>Dock width while a dock edge is dragged.</summary>
    static float _dockW;
    /// <summary>
    /// Last rect after Apply's clamps.
    /// </summary>
    static Rect _applied;
    /// <summary>
    /// Realtime of the last press or pointer event, read by ReleaseIfStale.
    /// </summary>
    static float _lastMove;
    /// <summary>
    /// Set once the pointer is more than 3 px from the press point.
    /// </summary>
    static bool _moved;

    /// <summary>
    /// Ends any drag without saving anything, and drops the hover highlight.
    /// </summary>
    public static void Reset()
    {
        _mode = Mode.None;
        _hover = null;
        PaintGrips();
    }
    /// <summary>
    /// Something cancelled the pointer capture while a drag was running: the game opening a panel,
    /// a click landing on another element, or losing focus. From then on PointerMove gets nothing
    /// at all, so without this the drag never ends and the panel snaps back when you let go.
    /// Keep the rect we already showed and treat it as the end of the drag.
    /// </summary>
    static void CaptureLost()
    {
        if (_mode == Mode.None) return;
        // Mode, moved flag and root are read before _mode is cleared. Commit still reads the edge
        // fields, which stay set.
        var m = _mode; var dirty = _moved; var root = _dragRoot;
        _mode = Mode.None; PaintGrips();
        // Commits only a drag that passed the move threshold and whose root is still on a panel.
        try { if (dirty && root != null && root.panel != null) Commit(root, m); }
        catch {}
    }
    /// <summary>If no pointer event has arrived for a while and the button is up, end the drag.</summary>
    public static bool ReleaseIfStale()
    {
        if (_mode == Mode.None) return false;
        // realtimeSinceStartup keeps running while the game's time scale is zero, so a paused game
        // still times a stale drag.
        float waited = UnityEngine.Time.realtimeSinceStartup - _lastMove;
        bool pressed = false; bool pollable = false;
        // The Input System may report no mouse; then only the longer wait applies.
        try { var mouse = UnityEngine.InputSystem.Mouse.current; if (mouse != null) { pollable = true; pressed = mouse.leftButton.isPressed; } }
        catch {}
        // With a mouse to poll, the drag ends only when the button is up and 2 s have passed since
        // the last pointer event, so a held button keeps it alive indefinitely. With no mouse, or
        // if polling throws, it ends after 5 s whatever the button state.
        if (!(pollable ? (!pressed && waited >= 2f) : (waited >= 5f))) return false;
        Plugin.L.LogInfo("Chat drag: no pointer event for " + waited.ToString("0") + " s and the button is up, taking it as released where it is");
        var m = _mode; var root = _dragRoot; _mode = Mode.None; PaintGrips();
        try { if (root != null && root.panel != null && _moved) Commit(root, m); }
        catch {}
        return true;
    }
    /// <summary>True when the user has moved or resized the column since it last docked.</summary>
    public static bool Floating => Plugin.ChatX.Value >= 0 && Plugin.ChatY.Value >= 0;
    /// <summary>Width of the screen the panel is parented to, or 1680 px before it is laid out.</summary>
    static float PanelW(UnityEngine.UIElements.VisualElement? root = null)
    {
        try { var panel = root ?? ChatPanel.RootEl; var p = panel?.parent; if (p != null && p.layout.width > 0) return p.layout.width; }
        catch {}
        return 1680f;
    }
    static float PanelH(UnityEngine.UIElements.VisualElement root)
    {
        try { var p = root?.parent; if (p != null && p.layout.height > 0) return p.layout.height; }
        catch {}
        return 945f;
    }
    /// <summary>The saved dock width, clamped to what the panel allows.</summary>
    public static float DockWidth(float panelW = -1)
        => ChatEdgeMath.ClampDock(Plugin.ChatDockW.Value, panelW > 0 ? panelW : PanelW(),
            ChatPanel.ContactsListWanted, ChatPanel.ContactsWidth);
    static float DragMax(UnityEngine.UIElements.VisualElement root)
        => ChatEdgeMath.DockMax(PanelW(root), UnityEngine.Screen.width, ChatReserve.MinScale(),
            Plugin.ReserveSpace.Value, ChatPanel.ContactsListWanted, ChatPanel.ContactsWidth, ChatEdgeMath.ReservePadFor(ChatPanel.Classic));
    /// <summary>Fits the docked column to its width again after the contacts list changed.</summary>
    public static void FitDock()
    {
        try
        {
            var root = ChatPanel.RootEl;
            // A floating card keeps its own rect, and a running drag owns the width.
            if (root == null || root.panel == null || Floating || Dragging) return;
            var w = DockWidth(PanelW(root));
            // With the reserve off, keep the column at the dock width and the bubble clamp in step with it.
            if (!ChatReserve.Active)
            {
                var s = root.style.width;
                // Rewrites only when the inline width is not a set length or is more than half a
                // pixel off, so repeated calls do not keep restyling.
                if (s.keyword != StyleKeyword.Undefined || Math.Abs(s.value.value - w) > 0.5f) ApplyDockWidth(root, w);
                var fitBubble = ReserveMath.BubbleMaxFor(w);
                // Relayout only when the clamp moves by a pixel or more.
                if (Math.Abs(ChatLook.BubbleMax - fitBubble) >= 1f) { ChatLook.BubbleMax = fitBubble; ChatPanel.Relayout(); }
            }
            // SyncReserve runs whether or not the reserve is active.
            ChatPanel.SyncReserve();
        }
        catch (Exception e) { Plugin.L.LogWarning("Chat column width after the contacts list changed: " + e.Message); }
    }
    static bool IsDockLeft(UnityEngine.UIElements.VisualElement root)
    {
        // Reads as docked left only while no inline left value has been set. Dock writes Auto,
        // which reads as docked right.
        try { var l = root.style.left; return l.keyword == UnityEngine.UIElements.StyleKeyword.Undefined; }
        catch { return false; }
    }

    public static void Attach(UnityEngine.UIElements.VisualElement root, UnityEngine.UIElements.VisualElement header)
    {
        _mode = Mode.None;
        try { header.RegisterCallback(Cb<PointerCaptureOutEvent>(e => CaptureLost())); }
        catch {}
        header.RegisterCallback(Cb<PointerDownEvent>(e => Down(e, e.position, e.button, e.clickCount, e.pointerId, root, header, Mode.Move)));
        header.RegisterCallback(Cb<PointerMoveEvent>(e => Move(e, e.position, root)));
        header.RegisterCallback(Cb<PointerUpEvent>(e => Up(e, e.pointerId, root)));
        // Small rounded bottom-right corner with a grip line, so it reads as the resize control.
        var grip = new UnityEngine.UIElements.VisualElement { name = "fmllm-resize" };
        bool cl = ChatPanel.Classic;
        float cgi = ChatEdgeMath.CornerGripInsetFor(cl);
        var gs = grip.style;
        gs.position = UnityEngine.UIElements.Position.Absolute;
        gs.right = new UnityEngine.UIElements.StyleLength(cgi);
        gs.bottom = new UnityEngine.UIElements.StyleLength(cgi);
        gs.width = 14f; gs.height = 14f;
        var cgc = new UnityEngine.UIElements.StyleColor(new UnityEngine.Color(1f, 1f, 1f, 0.28f));
        UnityEngine.UIElements.StyleFloat cgw = 2f;
        gs.borderBottomWidth = cgw; gs.borderRightWidth = cgw;
        gs.borderRightColor = gs.borderBottomColor = cgc;
        gs.borderBottomRightRadius = ChatEdgeMath.CornerGripRadiusFor(cl);
        grip.RegisterCallback(Cb<PointerDownEvent>(e => Down(e, e.position, e.button, e.clickCount, e.pointerId, root, grip, Mode.Resize)));
        grip.RegisterCallback(Cb<PointerMoveEvent>(e => Move(e, e.position, root)));
        grip.RegisterCallback(Cb<PointerUpEvent>(e => Up(e, e.pointerId, root)));
        try { grip.RegisterCallback(Cb<PointerCaptureOutEvent>(e => CaptureLost())); }
        catch {}
        AddEdgeHandles(root);
        // Added after the edge strips, so it is drawn over them where they meet.
        root.Add(grip);

        // The header is sized to its text, so measure it next layout pass and keep the
        // side bars' top edge glued to it instead of guessing a fixed number.
        try { header.RegisterCallback(Cb<GeometryChangedEvent>(e => SideTops(header))); }
        catch {}

        // The saved rect goes through Apply, so a rect saved on a larger screen is clamped to the
        // current parent.
        if (Floating) Apply(root, new Rect(Plugin.ChatX.Value, Plugin.ChatY.Value, Plugin.ChatW.Value, Plugin.ChatH.Value));
        else
        {
            // Docked: honour a saved width, otherwise leave the panel laid out as it always was
            // and only keep the bubble clamp in step with the settings value.
            var dw = DockWidth(PanelW(root));
            // A dock width of 0 or less, such as the -1 left by Dock, leaves the width style
            // untouched.
            if (Plugin.ChatDockW.Value > 0) ApplyDockWidth(root, dw);
            ChatLook.BubbleMax = ReserveMath.BubbleMaxFor(dw);
        }
        RefreshHandles(root);
    }
    /// <summary>Keeps the two side bars' top at the header's measured bottom.</summary>
    static void SideTops(UnityEngine.UIElements.VisualElement header)
    {
        try
        {
            float hb = header.layout.yMax;
            if (float.IsNaN(hb) || hb < 20f) return;                 // not laid out yet
            foreach (var (h, e) in Handles)
            {
                if (e != ChatEdgeMath.Edge.L && e != ChatEdgeMath.Edge.R) continue;
                var cur = h.style.top;
                // Skips the write when top is already a set length within half a pixel of the
                // header bottom; this runs on every header geometry change.
                if (cur.keyword == StyleKeyword.Undefined && System.Math.Abs(cur.value.value - hb) <= 0.5f) continue;
                h.style.top = new StyleLength(hb);
            }
        }
        catch {}
    }
    static void PaintGrips()
    {
        foreach (var (host, grip) in Grips)
        {
            // Elements are compared by native pointer, so two managed wrappers of the same element
            // still match.
            bool hot = (_hover != null && _hover.Pointer == host.Pointer)
                || (_mode == Mode.Edge && _handle != null && _handle.Pointer == host.Pointer);
            try { grip.style.backgroundColor = hot ? GripHot : GripIdle; }
            catch {}
        }
    }
    /// <summary>
    /// Strips along the card's four edges and three of its corners that resize it; the bottom-right
    /// corner is the resize grip. The side strips start below the header (SideTops keeps them there).
    /// </summary>
    static void AddEdgeHandles(UnityEngine.UIElements.VisualElement root)
    {
        // Clearing first keeps handles from an earlier Attach out of the lists.
        Handles.Clear(); Grips.Clear(); _hover = null;
        // Side strips run from below the header down to the bottom corner.
        Strip(ChatEdgeMath.Edge.L, 0f, null, 60f, Corner, SideThick, null);
        // Both side strips start 60 px down until SideTops moves their top to the header's bottom,
        // and stop 10 px above the bottom corners.
        Strip(ChatEdgeMath.Edge.R, null, 0f, 60f, Corner, SideThick, null);
        // Top and bottom strips leave the corners free.
        Strip(ChatEdgeMath.Edge.T, Corner, Corner, 0f, null, null, Thick);
        Strip(ChatEdgeMath.Edge.B, Corner, Corner, null, 0f, null, Thick);
        // Corner grabs.
        Strip(ChatEdgeMath.Edge.L | ChatEdgeMath.Edge.T, 0f, null, 0f, null, Corner, Corner);
        Strip(ChatEdgeMath.Edge.R | ChatEdgeMath.Edge.T, null, 0f, 0f, null, Corner, Corner);
        Strip(ChatEdgeMath.Edge.L | ChatEdgeMath.Edge.B, 0f, null, null, 0f, Corner, Corner);

        void Strip(ChatEdgeMath.Edge edge, float? l, float? r, float? t, float? b, float? w, float? h)
        {
            var el = new UnityEngine.UIElements.VisualElement { name = "fmllm-edge-" + ChatEdgeMath.Name(edge) };
            var s = el.style;
            s.position = UnityEngine.UIElements.Position.Absolute;
            if (l.HasValue) s.left = new UnityEngine.UIElements.StyleLength(l.Value);
            if (r.HasValue) s.right = new UnityEngine.UIElements.StyleLength(r.Value);
            if (t.HasValue) s.top = new UnityEngine.UIElements.StyleLength(t.Value);
            if (b.HasValue) s.bottom = new UnityEngine.UIElements.StyleLength(b.Value);
            if (w.HasValue) s.width = new UnityEngine.UIElements.StyleLength(w.Value);
            if (h.HasValue) s.height = new UnityEngine.UIElements.StyleLength(h.Value);
            // Not pickable until RefreshHandles makes the edge live.
            el.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
            el.RegisterCallback(Cb<PointerDownEvent>(e => Down(e, e.position, e.button, e.clickCount, e.pointerId, root, el, Mode.Edge, edge)));
            el.RegisterCallback(Cb<PointerMoveEvent>(e => Move(e, e.position, root)));
            el.RegisterCallback(Cb<PointerUpEvent>(e => Up(e, e.pointerId, root)));
            try { el.RegisterCallback(Cb<PointerCaptureOutEvent>(e => CaptureLost())); }
            catch {}
            // Only the side edges get a grab bar.
            if (edge == ChatEdgeMath.Edge.L || edge == ChatEdgeMath.Edge.R)
            {
                AddGrip(el);
            }
            root.Add(el);
            Handles.Add((el, edge));
        }
    }
    /// <summary>
    /// A grab bar in the middle of a side edge. It stays hidden until the edge is live (RefreshHandles).
    /// </summary>
    static void AddGrip(UnityEngine.UIElements.VisualElement handle)
    {
        var grip = new UnityEngine.UIElements.VisualElement { name = "fmllm-edge-grip" };
        var gs = grip.style;
        gs.position = UnityEngine.UIElements.Position.Absolute;
        // In a 12 px strip, a left of 4 and a width of 4 centre the bar across it.
        gs.left = new UnityEngine.UIElements.StyleLength(GripW);
        gs.width = new UnityEngine.UIElements.StyleLength(GripW);
        gs.height = new UnityEngine.UIElements.StyleLength(GripH);
        // A top of 50% pulled up by half the bar height (24 px) centres it vertically.
        gs.top = new UnityEngine.UIElements.StyleLength(new UnityEngine.UIElements.Length(50f, UnityEngine.UIElements.LengthUnit.Percent));
        gs.marginTop = new UnityEngine.UIElements.StyleLength(-GripH / 2);
        ChatLook.Radius(gs, GripW / 2);
        gs.backgroundColor = new UnityEngine.UIElements.StyleColor(GripIdle);
        gs.display = new UnityEngine.UIElements.StyleEnum<UnityEngine.UIElements.DisplayStyle>(UnityEngine.UIElements.DisplayStyle.None);
        grip.pickingMode = UnityEngine.UIElements.PickingMode.Ignore;
        handle.Add(grip);
        handle.tooltip = Lang.T("拖动调整宽度；双击恢复默认", "Drag to resize; double-click to reset", "드래그해서 너비 조절, 더블클릭하면 기본 너비로");
        // Resize cursor, by its built-in id.
        try { handle.style.cursor = new UnityEngine.UIElements.StyleCursor(new UnityEngine.UIElements.Cursor { defaultCursorId = 3 }); }
        catch {}
        handle.RegisterCallback(Cb<PointerEnterEvent>(e => { _hover = handle; PaintGrips(); }));
        handle.RegisterCallback(Cb<PointerLeaveEvent>(e => { if (_hover != null && _hover.Pointer == handle.Pointer) _hover = null; PaintGrips(); }));
        Grips.Add((handle, grip));
    }
    /// <summary>Only the inner edge is touchable while docked. Run it after a grow or dock repositions the panel.</summary>
    public static void RefreshHandles(UnityEngine.UIElements.VisualElement root)
    {
        try
        {
            if (root == null) return;
            bool floated = Floating;
            // Floating, every edge takes the pointer; docked, only the inner one. A grip shows only on a live edge.
            var innerEdge = ChatEdgeMath.InnerEdge(IsDockLeft(root));
            foreach (var (h, e) in Handles)
            {
                // || binds tighter than ?:, so this reads (floated || e == innerEdge) ? Position :
                // Ignore.
                var want = floated || e == innerEdge ? UnityEngine.UIElements.PickingMode.Position : UnityEngine.UIElements.PickingMode.Ignore;
                if (h.pickingMode != want) h.pickingMode = want;
            }
            foreach (var (host, grip) in Grips)
            {
                // A grab bar shows exactly when its edge takes the pointer.
                var d = host.pickingMode == UnityEngine.UIElements.PickingMode.Ignore
                    ? UnityEngine.UIElements.DisplayStyle.None : UnityEngine.UIElements.DisplayStyle.Flex;
                if (grip.style.display.value != d) grip.style.display = new UnityEngine.UIElements.StyleEnum<UnityEngine.UIElements.DisplayStyle>(d);
            }
        }
        catch {}
    }
    // Turns a managed lambda into the Il2Cpp callback type RegisterCallback takes.
    static UnityEngine.UIElements.EventCallback<T> Cb<T>(System.Action<T> a) where T : UnityEngine.UIElements.EventBase<T>, new()
        => Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<UnityEngine.UIElements.EventCallback<T>>(a);
    /// <summary>
    /// Walks up from the event target; any Button ancestor counts.
    /// </summary>
    static bool OnButton(UnityEngine.UIElements.EventBase e)
    {
        // Buttons in the header keep their own clicks.
        var t = e.target?.Cast<Il2CppSystem.Object>().TryCast<UnityEngine.UIElements.VisualElement>();
        while (t != null) { if (t.TryCast<UnityEngine.UIElements.Button>() != null) return true; t = t.parent; }
        return false;
    }
    static void Down(UnityEngine.UIElements.EventBase e, Vector3 pos, int button, int clicks, int pointerId,
        UnityEngine.UIElements.VisualElement root, UnityEngine.UIElements.VisualElement handle, Mode mode, ChatEdgeMath.Edge edge = ChatEdgeMath.Edge.None)
    {
        // Only the left button drags. A header press on a button, or inside one, returns without
        // stopping propagation, so the button gets its click.
        if (button != 0 || (mode == Mode.Move && OnButton(e))) return;
        // Double-clicking the header docks the panel again: 400 wide, saved rect and dock width cleared.
        if (mode == Mode.Move && clicks >= 2) { Dock(root); e.StopPropagation(); return; }
        // Double-clicking a side bar docks the panel again; the top and bottom bars and the corners only resize.
        if (mode == Mode.Edge)
        {
            // These are written before the inner-edge check, but a return leaves _mode at None, so
            // no drag starts.
            _edge = edge;
            _edgeDocked = !Floating;
            _dockLeft = IsDockLeft(root);
            // Only the inner edge resizes the dock.
            if (_edgeDocked && edge != ChatEdgeMath.InnerEdge(_dockLeft)) return;
            if (clicks >= 2 && (edge == ChatEdgeMath.Edge.L || edge == ChatEdgeMath.Edge.R))
            { Dock(root); e.StopPropagation(); return; }
            // The dock cap is taken once per press and holds for the whole drag.
            _dockMax = DragMax(root);
            _dockW = root.layout.width;
        }
        _mode = mode; _moved = false; _dragRoot = root;
        _lastMove = UnityEngine.Time.realtimeSinceStartup; // the stale-drag watchdog counts from here
        // _applied starts as the press rect, so an edge commit with no Apply in between saves the
        // rect it started from.
        _from = new Vector2(pos.x, pos.y); _start = root.layout; _applied = _start; _handle = handle;
        // Capture keeps move and up events coming to this handle after the pointer leaves it. If
        // capture fails, they arrive only while the pointer is over the handle.
        try { UnityEngine.UIElements.PointerCaptureHelper.CapturePointer(handle.Cast<UnityEngine.UIElements.IEventHandler>(), pointerId); } catch {}
        PaintGrips();
        // Stop this reaching the header's own handlers as well.
        e.StopPropagation();
    }
    static void Move(UnityEngine.UIElements.EventBase e, Vector3 pos, UnityEngine.UIElements.VisualElement root)
    {
        if (_mode == Mode.None) return;
        _lastMove = UnityEngine.Time.realtimeSinceStartup; // the watchdog only fires when the button is up and no event has landed in 2 s
        var d = new Vector2(pos.x, pos.y) - _from;
        // 9 is 3 px squared. A delta of (2, 2) gives 8 and still counts as a click; (3, 1) gives
        // 10 and starts the drag. Once set, _moved stays true until the next press.
        if (d.sqrMagnitude > 9f) _moved = true;
        // Below the threshold nothing is applied, and with _moved false no release path commits,
        // so a plain click leaves the saved rect alone.
        if (!_moved) { e.StopPropagation(); return; }
        // Every event starts from the rect at press and the total delta from the press point, so
        // repeated moves never add up rounding.
        var r = _start;
        if (_mode == Mode.Edge)
        {
            // Change of the panels width only. The body relayout that settles the reserve from it is deferred to release.
            if (_edgeDocked)
            {
                _dockW = ChatEdgeMath.DockResize(_start.width, _dockLeft, d.x, _dockMax);
                // Only the width style changes during the drag; the bubble clamp, relayout and
                // reserve wait for CommitDock.
                ApplyDockWidth(root, _dockW);
            }
            else Apply(root, Resized(_start, _edge, d.x, d.y, root));
            e.StopPropagation();
            return;
        }
        // The else branch is the corner grip: it grows right and down only, each side held at 320
        // or more, and Apply then caps it at the parent.
        if (_mode == Mode.Move) { r.x += d.x; r.y += d.y; }
        else { r.width = System.Math.Max(MinW, r.width + d.x); r.height = System.Math.Max(MinH, r.height + d.y); }
        Apply(root, r);
        // Keep the move from reaching other handlers.
        e.StopPropagation();
    }
    /// <summary>
    /// The rect after dragging one edge or corner by (dx, dy), kept within the parent and the minimum size.
    /// </summary>
    static Rect Resized(Rect start, ChatEdgeMath.Edge edge, float dx, float dy, UnityEngine.UIElements.VisualElement root)
    {
        var n = ChatEdgeMath.Resize(new ChatEdgeMath.Box(start.x, start.y, start.width, start.height),
            edge, dx, dy, PanelW(root), PanelH(root), MinW, MinH);
        return new Rect(n.X, n.Y, n.W, n.H);
    }
    static void Up(UnityEngine.UIElements.EventBase e, int pointerId, UnityEngine.UIElements.VisualElement root)
    {
        if (_mode == Mode.None) return;
        // _mode is cleared before the capture is released, because releasing it raises a
        // capture-out event. CaptureLost then finds no drag running, so the drag is committed only
        // once, here.
        var m = _mode; _mode = Mode.None;
        try { UnityEngine.UIElements.PointerCaptureHelper.ReleasePointer(_handle!.Cast<UnityEngine.UIElements.IEventHandler>(), pointerId); } catch {}
        PaintGrips();
        // A release that never passed the threshold saves nothing.
        if (_moved) Commit(root, m);
        e.StopPropagation();
    }
    static void Commit(UnityEngine.UIElements.VisualElement root, Mode m)
    {
        // A docked edge drag saves only the dock width. ChatX and ChatY stay negative, so the
        // panel is still not Floating.
        if (m == Mode.Edge && _edgeDocked) { CommitDock(root, _dockW); return; }
        // An edge drag saves the rect last passed through Apply's clamps; a move or corner resize
        // saves the laid-out rect instead.
        var r = m == Mode.Edge ? _applied : root.layout;
        Plugin.ChatX.Value = r.x; Plugin.ChatY.Value = r.y;
        Plugin.ChatW.Value = r.width; Plugin.ChatH.Value = r.height;
        Plugin.L.LogInfo($"Chat column moved to {r.x:F0},{r.y:F0} size {r.width:F0}x{r.height:F0}");
        // Only a resize needs the transcript laid out again.
        if (m != Mode.Move) ChatPanel.Relayout();
        RefreshHandles(root);
        ChatPanel.SyncReserve();
    }
    /// <summary>Saves the dragged body width, and settles the reserve once, when the drag ends.</summary>
    static void CommitDock(UnityEngine.UIElements.VisualElement root, float w)
    {
        // The dock width is saved in whole pixels: 412.6 is stored as 413.
        w = (float)System.Math.Round(w);
        Plugin.ChatDockW.Value = w;
        Plugin.L.LogInfo($"Chat column docked width {w:F0} ({(_dockLeft ? "left" : "right")} edge)");
        ChatLook.BubbleMax = ReserveMath.BubbleMaxFor(w);
        ChatPanel.Relayout();
        ChatPanel.SyncReserve();
    }
    /// <summary>Docked resize writes the panel width only.</summary>
    static void ApplyDockWidth(UnityEngine.UIElements.VisualElement root, float w)
    {
        root.style.width = new UnityEngine.UIElements.StyleLength(w);
    }
    public static void Apply(UnityEngine.UIElements.VisualElement root, Rect r)
    {
        var parent = root.parent;
        // The same 1680 x 945 fallback as PanelW and PanelH, for a parent that is not laid out
        // yet.
        float pw = (parent != null && parent.layout.width > 0) ? parent.layout.width : 1680f;
        float ph = (parent != null && parent.layout.height > 0) ? parent.layout.height : 945f;
        // A width of 0 or less falls back to 400 and a height of 0 or less to the parent height
        // minus 64 (881 at 945). Both are then held between the minimum and the parent size.
        r.width  = UnityEngine.Mathf.Clamp(r.width  <= 0 ? 400 : r.width,  MinW, pw);
        r.height = UnityEngine.Mathf.Clamp(r.height <= 0 ? ph - 64 : r.height, MinH, ph);
        // Position is clamped after the size so the whole card stays inside the parent: with a
        // 1680 parent, a 500-wide card at x = 1400 moves to 1180.
        r.x = UnityEngine.Mathf.Clamp(r.x, 0, pw - r.width);
        r.y = UnityEngine.Mathf.Clamp(r.y, 0, ph - r.height);
        _applied = r;
        // Overrides the panel's own docked layout for as long as the card is floating, so it stays where it was put.
        var auto = new UnityEngine.UIElements.StyleLength(UnityEngine.UIElements.StyleKeyword.Auto);
        var st = root.style;
        st.left = new UnityEngine.UIElements.StyleLength(r.x); st.top = new UnityEngine.UIElements.StyleLength(r.y);
        st.width = new UnityEngine.UIElements.StyleLength(r.width); st.height = new UnityEngine.UIElements.StyleLength(r.height);
        st.right = auto; st.bottom = auto;
        // Bubble width follows card width minus 100, kept within 240..560: 400 wide gives 300, 320
        // gives 240, 800 gives 560.
        ChatLook.BubbleMax = UnityEngine.Mathf.Clamp(r.width - 100, 240, 560);
    }

    /// <summary>Clears every saved rect and the dock width, and puts the card back where it opens, 400 wide.</summary>
    public static void Dock(UnityEngine.UIElements.VisualElement root)
    {
        // -1 marks the docked state; Floating needs both X and Y at 0 or more.
        Plugin.ChatX.Value = Plugin.ChatY.Value = Plugin.ChatW.Value = Plugin.ChatH.Value = -1;
        Plugin.ChatDockW.Value = -1;
        var (l, t, b) = ChatEdgeMath.CardEdges(ChatReserve.Active, ChatPanel.Classic);
        var st = root.style; var auto = new UnityEngine.UIElements.StyleLength(UnityEngine.UIElements.StyleKeyword.Auto);
        // Docked, the card is anchored on the right with the inset from CardEdges. Left is set to
        // Auto, so IsDockLeft reads it as right.
        st.left = auto; st.right = new UnityEngine.UIElements.StyleLength(l);
        st.top = new UnityEngine.UIElements.StyleLength(t); st.bottom = new UnityEngine.UIElements.StyleLength(b);
        st.width = new UnityEngine.UIElements.StyleLength(ChatEdgeMath.DockDefault);
        st.height = auto;
        // The same value Apply gives a 400-wide card (400 - 100).
        ChatLook.BubbleMax = 300;
        Plugin.L.LogInfo("Chat column docked again");
        RefreshHandles(root);
        ChatPanel.Relayout();
        ChatPanel.SyncReserve();
    }

    /// <summary>
    /// Test hook: drags one edge or corner by a mouse-style delta and reports both the rect that would
    /// be set and the one that holds after the clamps. No input required.
    /// </summary>
    public static string SimulateEdge(UnityEngine.UIElements.VisualElement root, string edgeName, float dx, float dy)
    {
        var e = ChatEdgeMath.Parse(edgeName);
        if (e == ChatEdgeMath.Edge.None) return "unknown edge '" + edgeName + "' (l r t b tl tr bl br)";
        // Overwrites the live drag fields but never sets _mode, so Dragging stays false. Like a
        // real release, it saves config.
        _start = root.layout; _dragRoot = root;
        _edge = e; _edgeDocked = !Floating; _dockLeft = IsDockLeft(root);
        string result;
        if (_edgeDocked)
        {
            var inner = ChatEdgeMath.InnerEdge(_dockLeft);
            if (e != inner)
                return "ignored: docked on the " + (_dockLeft ? "left" : "right")
                    + ", only the " + ChatEdgeMath.Name(inner) + " edge can be dragged";
            _dockMax = DragMax(root); _dockW = ChatEdgeMath.DockResize(_start.width, _dockLeft, dx, _dockMax);
            ApplyDockWidth(root, _dockW);
            CommitDock(root, _dockW);
            result = "docked " + (_dockLeft ? "left" : "right") + ": width " + _start.width.ToString("F0")
                + " → " + Plugin.ChatDockW.Value.ToString("F0") + " (max " + _dockMax.ToString("F0") + ")";
        }
        else
        {
            Apply(root, Resized(_start, e, dx, dy, root));
            Commit(root, Mode.Edge);
            result = "floating: " + _start.x.ToString("F0") + "," + _start.y.ToString("F0") + " " + _start.width.ToString("F0") + "x" + _start.height.ToString("F0")
                + " → " + _applied.x.ToString("F0") + "," + _applied.y.ToString("F0") + " " + _applied.width.ToString("F0") + "x" + _applied.height.ToString("F0");
        }
        return "edge " + ChatEdgeMath.Name(e) + " " + dx.ToString("F0") + "," + dy.ToString("F0") + ": " + result
            + "; config ChatX/Y/W/H " + Plugin.ChatX.Value.ToString("F0") + "/" + Plugin.ChatY.Value.ToString("F0") + "/" + Plugin.ChatW.Value.ToString("F0") + "/" + Plugin.ChatH.Value.ToString("F0")
            + ", ChatDockW " + Plugin.ChatDockW.Value.ToString("F0");
    }

    public static string Simulate(UnityEngine.UIElements.VisualElement root, string what, float dx, float dy)
    {
        _start = root.layout;
        var r = _start;
        if (what == "resize") { r.width = System.Math.Max(MinW, r.width + dx); r.height = System.Math.Max(MinH, r.height + dy); }
        else { r.x += dx; r.y += dy; }
        Apply(root, r);
        // Reports the rect before Apply's clamps, and saves nothing.
        return $"{what} → {r.x:F0},{r.y:F0} {r.width:F0}x{r.height:F0}";
    }
}

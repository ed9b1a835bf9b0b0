using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>Scriptable input for agent clients: events are sent straight into the UI panel's
/// event system, and multi-step gestures are spread over consecutive frames.</summary>
internal static class InputSim
{
    /// <summary>Events queued for later frames (click = move + down + up on separate frames).
    /// Item1 is Time.frameCount to send at, Item2 the send.</summary>
    static readonly List<(int, Action)> Scheduled = new();
    /// <summary>Time.frameCount of the last synthetic send (-100 = never).</summary>
    internal static int LastSentFrame = -100;
    /// <summary>True while a synthetic send happened within the last two frames.</summary>
    internal static bool RecentlySent => Time.frameCount - LastSentFrame <= 2;
    /// <summary>A synthetic send within the last two frames was aimed at a feedback button (or
    /// at an element that could not be resolved).</summary>
    internal static bool AimedAtFeedback => Aims.AimedAt(Time.frameCount, 2, SyntheticAim.FeedbackButtons);
    internal static readonly SyntheticAim Aims = new();

    /// <param name="el">The element the event is about to be delivered to.</param>
    internal static void NoteAim(VisualElement el)
    {
        if (el == null) return;
        try
        {
            var names = new List<string>();
            // Walks at most 40 ancestors, starting at the element itself; a null name is stored as
            // empty, so each position still maps to one level.
            for (var e = el; e != null && names.Count < 40; e = e.hierarchy.parent) names.Add(e.name ?? "");
            Aims.Note(Time.frameCount, names);
        }
        catch { NoteUnknownAim(); } // an unreadable tree must not lose the note
    }
    /// <summary>Notes the element picked under the pointer position.</summary>
    static void NoteAimAt(VisualElement root, Vector2 pos)
    {
        try { NoteAim(root.panel?.Pick(pos)); }
        catch { NoteUnknownAim(); } // a pick that threw must not lose the note either
    }
    /// <summary>A send whose element could not be resolved counts as aimed at a feedback
    /// button.</summary>
    static void NoteUnknownAim()
    {
        try { Aims.Note(Time.frameCount, SyntheticAim.FeedbackButtons); }
        catch { } // the scheduled event's own send still lands
    }

    /// <summary>Called on the main thread every Update: sends whatever is due.</summary>
    public static void Tick()
    {
        // Walks backwards so RemoveAt does not shift entries not yet visited. Entries due on the
        // same frame therefore run latest-added first. Anything an action schedules is appended
        // past the index and runs on a later Tick.
        for (int i = Scheduled.Count - 1; i >= 0; i--)
        {
            if (Time.frameCount < Scheduled[i].Item1) continue;
            var (_, act) = Scheduled[i];
            Scheduled.RemoveAt(i);
            // Set before the action runs, so RecentlySent also covers a send that throws.
            LastSentFrame = Time.frameCount;
            // A failing send is logged and dropped, never retried.
            try { act(); } catch (Exception ex) { Plugin.L.LogWarning("InputSim: " + ex.Message); }
        }
    }

    static void At(int framesFromNow, Action a) => Scheduled.Add((Time.frameCount + framesFromNow, a));

    static void SendPointer<T>(VisualElement root, EventType type, Vector2 pos)
        where T : PointerEventBase<T>, new()
    {
        LastSentFrame = Time.frameCount;
        // Moves are not recorded as aims; only presses and releases are.
        if (type != EventType.MouseMove) NoteAimAt(root, pos);
        using var ev = PointerEventBase<T>.GetPooled(type, new Vector3(pos.x, pos.y, 0), Vector2.zero, 0, 1, 0, 0);
        root.SendEvent(ev);
    }

    public static string Move(VisualElement panelRoot, float x, float y)
    {
        var pos = new Vector2(x, y);
        SendPointer<PointerMoveEvent>(panelRoot, EventType.MouseMove, pos);
        try { var t = panelRoot.panel?.Pick(pos); return t == null ? "nothing" : UiTracker.TypeName(t) + ":" + t.name; }
        catch (Exception ex) { return "pick failed: " + ex.Message; }
    }

    public static string Click(VisualElement panelRoot, float x, float y)
    {
        var pos = new Vector2(x, y);
        string under;
        // The element is picked before any event is sent, so the report shows what was under the
        // pointer at the start.
        try { var t = panelRoot.panel?.Pick(pos); under = t == null ? "nothing" : UiTracker.TypeName(t) + ":" + t.name; }
        catch (Exception ex) { under = "pick failed: " + ex.Message; }
        SendPointer<PointerMoveEvent>(panelRoot, EventType.MouseMove, pos);
        // The move goes now, the press one frame later and the release at +3.
        At(1, () => SendPointer<PointerDownEvent>(panelRoot, EventType.MouseDown, pos));
        // a release on the very next frame can land before the press has been handled; the
        // gap lets it finish, like the drag below gets from its intermediate moves
        At(3, () => SendPointer<PointerUpEvent>(panelRoot, EventType.MouseUp, pos));
        return $"click scheduled at {x:F0},{y:F0}; element under pointer: {under}";
    }

    static void SendPointerN<T>(VisualElement root, EventType type, Vector2 pos, int clicks)
        where T : PointerEventBase<T>, new()
    {
        LastSentFrame = Time.frameCount;
        if (type != EventType.MouseMove) NoteAimAt(root, pos);
        using var ev = PointerEventBase<T>.GetPooled(type, new Vector3(pos.x, pos.y, 0), Vector2.zero, 0, clicks, 0, 0);
        root.SendEvent(ev);
    }

    /// <summary>Left-button drag with intermediate move events (a bare down+up reads as a
    /// click). clicks>=2 sends a double click instead — down,up,down,up at clickCount 1,1,2,2
    /// on one frame each.</summary>
    public static string Drag(VisualElement panelRoot, float x1, float y1, float x2, float y2, int clicks, bool release = true)
    {
        var from = new Vector2(x1, y1);
        string under;
        try { var t = panelRoot.panel?.Pick(from); under = t == null ? "nothing" : UiTracker.TypeName(t) + ":" + t.name; }
        catch (Exception ex) { under = "pick failed: " + ex.Message; }
        SendPointer<PointerMoveEvent>(panelRoot, EventType.MouseMove, from);
        // Double click: presses and releases at +1 to +4, with click count 1 for the first pair
        // and 2 for the second. No move to the end point is sent.
        if (clicks >= 2)
        {
            At(1, () => SendPointerN<PointerDownEvent>(panelRoot, EventType.MouseDown, from, 1));
            At(2, () => SendPointerN<PointerUpEvent>(panelRoot, EventType.MouseUp, from, 1));
            At(3, () => SendPointerN<PointerDownEvent>(panelRoot, EventType.MouseDown, from, 2));
            At(4, () => SendPointerN<PointerUpEvent>(panelRoot, EventType.MouseUp, from, 2));
            return $"double click at {x1:F0},{y1:F0} on {under}";
        }
        At(1, () => SendPointer<PointerDownEvent>(panelRoot, EventType.MouseDown, from));
        const int steps = 8;
        for (int i = 1; i <= steps; i++)
        {
            // Eight evenly spaced moves, one per frame from +2 to +9, the last on the end point. A
            // drag from x 0 to 80 moves through 10, 20, … 80.
            var p = Vector2.Lerp(from, new Vector2(x2, y2), i / (float)steps);
            At(1 + i, () => SendPointer<PointerMoveEvent>(panelRoot, EventType.MouseMove, p));
        }
        // The release comes at +11, two frames after the last move. With release false the button
        // is left down.
        if (release) At(1 + steps + 2, () => SendPointer<PointerUpEvent>(panelRoot, EventType.MouseUp, new Vector2(x2, y2)));
        return $"drag {x1:F0},{y1:F0} → {x2:F0},{y2:F0} starting on {under}";
    }

    public static string Type(VisualElement panelRoot, string text, bool pressEnter)
    {
        // Keys go to the element focused now, even if focus moves before later frames send them.
        var focused = panelRoot.focusController?.focusedElement?.TryCast<VisualElement>();
        if (focused == null) return "nothing focused";
        int f = 0;
        foreach (var ch in text)
        {
            // One character per frame starting at offset 0, which the next Tick sends. "ab" with
            // Enter goes at +0, +1 and +2.
            var c = ch; At(f++, () => SendKey(focused, c, KeyCode.None));
        }
        if (pressEnter) At(f++, () => SendKey(focused, '\n', KeyCode.Return));
        return $"typing {text.Length} chars into {UiTracker.TypeName(focused)}:{focused.name}";
    }

    internal static void SendKey(VisualElement target, char c, KeyCode code)
    {
        LastSentFrame = Time.frameCount;
        NoteAim(target);
        using var down = KeyboardEventBase<KeyDownEvent>.GetPooled(c, code, 0);
        // Down and up go out in the same call, with no frame between them.
        down.target = target.Cast<IEventHandler>();
        target.SendEvent(down);
        using var up = KeyboardEventBase<KeyUpEvent>.GetPooled(c, code, 0);
        up.target = target.Cast<IEventHandler>();
        target.SendEvent(up);
    }

    public static string Submit(VisualElement el)
    {
        LastSentFrame = Time.frameCount;
        NoteAim(el);
        using var nav = NavigationEventBase<NavigationSubmitEvent>.GetPooled(0);
        nav.target = el.Cast<IEventHandler>();
        el.SendEvent(nav);
        return "submit sent to " + UiTracker.TypeName(el);
    }
}

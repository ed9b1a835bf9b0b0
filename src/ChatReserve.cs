using System;
using UnityEngine;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime.InteropTypes;

namespace FmLlm;

/// <summary>Keep the whole chat window off the game's own screens.</summary>
internal static class ChatReserve
{
    /// <summary>
    /// The game's container that holds our inline styles, or null when nothing of ours is on it.
    /// </summary>
    private static VisualElement? _c;
    private static bool _saved;
    /// <summary>
    /// The container's own inline values from before our first write; Release puts them back.
    /// </summary>
    private static StyleLength _oBottom;
    private static StyleScale _oScale;
    private static StyleTransformOrigin _oOrigin;
    private static float _s, _bottom, _w, _h, _cw;
    private static int _writes, _resetLogs;
    private static string _why = "not evaluated", _lastErr = "";
    // When the room was last made or given back
    internal static float LastMadeAt = -1, LastGivenBackAt = -1;
    private static ReserveMath.Plan? _plan;
    /// <summary>
    /// Seconds a column narrowing survives repeated "container not found" or "write failed" reasons
    /// before it is given back.
    /// </summary>
    private const float TransientKeep = 5f;
    internal static bool Active { get; private set; }
    // The classic layout is flush against the screen edge by design: it never makes room for the card, whatever the switch says
    internal static float ReservedWidth { get => Active && !ChatPanel.Classic ? _cw + ChatEdgeMath.ReservePadFor(false) : 0; }

    /// <summary>
    /// Config value clamped to [0.3, 1]: 0.2 becomes 0.3 and 1.5 becomes 1. A missing setting or
    /// NaN falls back to 0.69.
    /// </summary>
    internal static float MinScale()
    {
        var v = Plugin.ReserveMinScale?.Value ?? 0.69f;
        return float.IsNaN(v) ? 0.69f : Math.Max(0.3f, Math.Min(1f, v));
    }

    internal static ReserveMath.Plan PlanNow(VisualElement host)
    {
        // Fallback size used until the host has a real layout: NaN, 800 or less, or a failed read
        // all keep 1680x945.
        float w = 1680, h = 945;
        try { if (host != null && !float.IsNaN(host.layout.width) && host.layout.width > 800) { w = host.layout.width; h = host.layout.height; } } catch { }
        return ReserveMath.Decide(Screen.width, w, h, MinScale(), ChatDrag.DockWidth(w), ChatEdgeMath.ReservePadFor(ChatPanel.Classic));
    }

    /// <summary>Narrow the card's own column to the room left beside it, so it never runs under the card.</summary>
    private static VisualElement? _narrowed;               // the column element whose width we changed, or null

    /// <summary>
    /// Writes the width only when a keyword is set or it is more than half a pixel off, so repeated
    /// calls cost no style writes.
    /// </summary>
    private static void SetColumn(VisualElement chat, float col)
    {
        try
        {
            // Only decoration: the rule above must not stop the card being made
            if (chat.style.width.keyword != StyleKeyword.Undefined || Math.Abs(chat.style.width.value.value - col) > .5f)
                chat.style.width = new StyleLength(col);
            // Remembered only when actually narrower than the full dock width, so RestoreColumn
            // has nothing to undo otherwise.
            _narrowed = col < ChatDrag.DockWidth(-1) - .5f ? chat : null;
            // Give the bubbles the room the column has, so they stop at its own right edge rather than the roster cutting them off
            var mx = ReserveMath.BubbleMaxFor(col);
            // Relayout only on a change of a whole pixel or more, so small drifts don't rebuild
            // the transcript.
            if (Math.Abs(ChatLook.BubbleMax - mx) >= 1f) { ChatLook.BubbleMax = mx; ChatPanel.Relayout(); }
        }
        catch (Exception e) { Plugin.L.LogWarning("ChatReserve column width: " + e.Message); }
    }
    // The player gave it back (or turned the window off). Transient gaps are ignored so the window's own rebuilding doesn't snap the column back
    private static void RestoreColumn(string why)
    {
        var v = _narrowed;
        // "column hidden" and "container changed" keep the narrowing in place.
        if (v == null || why == "column hidden" || why == "container changed") return;
        if (why == "container not found" || why == "write failed")
        {
            var now = Time.realtimeSinceStartup;
            // The grace clock starts at the first transient reason.
            if (_transientSince < 0) _transientSince = now;
            if (now - _transientSince < TransientKeep) return;       // still within the grace period
        }
        // Cleared before the floating check, so a floating window just drops the record without
        // writing a width.
        _narrowed = null;
        if (ChatDrag.Floating) return;                         // the player's own size again, nothing to return
        try
        {
            var full = ChatDrag.DockWidth(-1);
            // A detached column gets no width, but the bubble limit below is still reset for the
            // next build.
            if (Alive(v)) v.style.width = new StyleLength(full);
            if (Math.Abs(ChatLook.BubbleMax - ReserveMath.BubbleMaxFor(full)) >= 1f)
            { ChatLook.BubbleMax = ReserveMath.BubbleMaxFor(full); if (why != "column removed") ChatPanel.Relayout(); }
        }
        catch (Exception e) { Plugin.L.LogWarning("ChatReserve column width back: " + e.Message); }
    }
    // True while the card is still on the screen with a column inside it; false once destroyed
    private static bool Alive(VisualElement? e)
    { try { return e != null && e.panel != null; } catch { return false; } }

    // The game's own UI document root: a direct child named MainUIDocument-container carrying the UI document root class.
    // Only the host's direct children are looked at
    private static VisualElement? FindContainer(VisualElement host)
    {
        try
        {
            for (int i = 0; i < host.hierarchy.childCount; i++)
            {
                var k = host.hierarchy.ElementAt(i);
                // Both the name and the class must match; a same-named element without the class
                // is passed over.
                if (k.name == "MainUIDocument-container" && UiTracker.Classes(k).Contains("unity-ui-document__root")) return k;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A keyword in place of a length means the value is not ours. Tolerance is 0.06 px; scale
    /// below compares x only, within 0.0006.
    /// </summary>
    private static bool IsBottom(VisualElement c, float v)
    { try { var s = c.style.bottom; return s.keyword == StyleKeyword.Undefined && Math.Abs(s.value.value - v) < .06f; } catch { return false; } }
    private static bool IsScale(VisualElement c, float v)
    { try { var s = c.style.scale; return s.keyword == StyleKeyword.Undefined && Math.Abs(s.value.value.x - v) < .0006f; } catch { return false; } }
    // Ours is always the top-left corner (0,0). Anything else means the game has moved the element, so we don't hand back over it
    private static bool IsOrigin(VisualElement c)
    { try { var o = c.style.transformOrigin; return o.keyword == StyleKeyword.Undefined && o.value.x.unit == LengthUnit.Pixel && o.value.y.unit == LengthUnit.Pixel && Math.Abs(o.value.x.value) < .01f && Math.Abs(o.value.y.value) < .01f; } catch { return false; } }
    // All three of OUR values are still in place (bottom, scale and origin), not merely some time during the session
    private static bool OursAll(VisualElement c) => IsBottom(c, _bottom) && IsScale(c, _s) && IsOrigin(c);

    // Apply with inline styles and nothing else
    private static void Write(VisualElement c)
    {
        var sh = c.style;
        // Scale from the container's top-left corner (0,0) rather than its middle
        sh.transformOrigin = new StyleTransformOrigin(new TransformOrigin(new Length(0), new Length(0), 0));
        sh.scale = new StyleScale(new Scale(new Vector3(_s, _s, 1)));
        sh.bottom = new StyleLength(_bottom);
        // Counted for the settings readout only.
        _writes++;
    }

    /// <summary>Make room for the open, docked column (host: the panel tree, chat: the column) or give it back:
    /// scale the game's container from its top-left corner, move its bottom, and narrow the column to the plan.</summary>
    internal static void Sync(VisualElement host, VisualElement chat)
    {
        if (!(Plugin.ReserveSpace?.Value ?? false)) { Release("switched off"); return; }
        if (ChatPanel.Classic) { Release("classic layout"); return; }
        if (ChatDrag.Floating) { Release("column floating"); return; }
        bool shown;
        try { shown = Alive(chat) && chat.style.display.value != DisplayStyle.None; } catch { shown = false; }
        if (!shown) { Release("column hidden"); return; }
        var c = FindContainer(host);
        if (c == null) { Release("container not found"); return; }
        // Another container (the game rebuilt its document): what was ours goes back on the old one first.
        if (_c != null && (!Alive(_c) || _c.Pointer != c.Pointer)) Release("container changed");
        _plan = PlanNow(host);
        try { _w = host.layout.width; _h = host.layout.height; } catch { }
        if (!_plan.Make) { Release(_plan.Why); return; }
        if (!_saved)
        {
            // The container's own values, before our first write, for Release.
            _oBottom = c.style.bottom; _oScale = c.style.scale; _oOrigin = c.style.transformOrigin;
            _saved = true;
        }
        _c = c;
        bool wasOurs = Active && OursAll(c);
        _s = _plan.S; _bottom = _plan.Bottom; _cw = _plan.ColumnW;
        if (!OursAll(c))
        {
            // Active with our values gone means the game put its own back: written again, and said a few times only.
            if (Active && !wasOurs && _resetLogs++ < 3) Plugin.L.LogInfo("ChatReserve: the game reset the container's scale or bottom; written again");
            try { Write(c); }
            catch (Exception e) { _lastErr = e.Message; Plugin.L.LogWarning("ChatReserve write: " + e.Message); Release("write failed"); return; }
        }
        SetColumn(chat, _cw);
        _transientSince = -1;
        _why = "room made";
        if (Active) return;
        Active = true;
        LastMadeAt = Time.realtimeSinceStartup;
        Plugin.L.LogInfo($"Chat room made: game at {_s:0.###}, bottom {_bottom:0.#}, column {_cw:0}");
    }

    /// <summary>Hand the window back and take our hands off.</summary>
    internal static void Release(string why)
    {
        _why = why;
        // The column goes back first, even when no container styles of ours remain.
        RestoreColumn(why);
        if (!Active && !_saved) { _c = null; return; }    // nothing of ours is on it, not even our column width
        var c = _c;
        // Each property is restored on its own and only while it still holds our value, so a game
        // change to one leaves the other two restorable.
        if (_saved && Alive(c))
        {
            var skipped = new System.Collections.Generic.List<string>();
            try { if (IsBottom(c!, _bottom)) c!.style.bottom = _oBottom; else skipped.Add("bottom"); }
            catch (Exception e) { Plugin.L.LogWarning("ChatReserve.Release bottom: " + e.Message); }
            try { if (IsScale(c!, _s)) c!.style.scale = _oScale; else skipped.Add("scale"); }
            catch (Exception e) { Plugin.L.LogWarning("ChatReserve.Release scale: " + e.Message); }
            try { if (IsOrigin(c!)) c!.style.transformOrigin = _oOrigin; else skipped.Add("transformOrigin"); }
            catch (Exception e) { Plugin.L.LogWarning("ChatReserve.Release origin: " + e.Message); }
            // Stamped only when the container was still alive to restore.
            LastGivenBackAt = Time.realtimeSinceStartup;
            if (skipped.Count == 0) Plugin.L.LogInfo("Chat room given back (" + why + ")");
            else Plugin.L.LogInfo("Chat room given back (" + why + "); the game changed " + string.Join(", ", skipped) + " meanwhile: left alone");
        }
        // Cleared even when the container has gone, so the next make saves fresh originals.
        Active = false; _saved = false; _c = null;
    }

    /// <summary>The chat window's own top and bottom margins for the current layout, unless the player has floated the window</summary>
    internal static void ApplyEdges(VisualElement? chat)
    {
        try
        {
            if (chat == null || ChatDrag.Floating) return;     // the window the player chose stays where they put it
            var (_, top, bottom) = ChatEdgeMath.CardEdges(Active, ChatPanel.Classic);
            var st = chat.style;
            // Written only when off by more than 0.01 or a keyword is set. Any failure leaves the
            // margins as they were.
            if (st.top.keyword != StyleKeyword.Undefined || Math.Abs(st.top.value.value - top) > .01f) st.top = new StyleLength(top);
            if (st.bottom.keyword != StyleKeyword.Undefined || Math.Abs(st.bottom.value.value - bottom) > .01f) st.bottom = new StyleLength(bottom);
        }
        catch { }
    }

    /// <summary>Where the room stands now, and is about to be, for the settings page readout</summary>
    internal static System.Collections.Generic.Dictionary<string, object> State(VisualElement host)
    {
        var d = new System.Collections.Generic.Dictionary<string, object>
        {
            ["active"] = Active, ["why"] = _why, ["switch"] = Plugin.ReserveSpace.Value, ["minScale"] = MinScale(),
            ["plan"] = _plan == null ? null : new System.Collections.Generic.Dictionary<string, object>
            {
                ["make"] = _plan.Make, ["column"] = _plan.ColumnW, ["s"] = _plan.S, ["shown"] = Math.Round(_plan.Shown, 3),
                ["shownAtMin"] = Math.Round(_plan.ShownAtMin, 3), ["ppu"] = Math.Round(_plan.Ppu, 4), ["why"] = _plan.Why
            },
            ["columnNarrowed"] = _narrowed != null, ["bubbleMax"] = ChatLook.BubbleMax, ["screen"] = Screen.width + "x" + Screen.height,
            ["s"] = _s, ["bottomApplied"] = _bottom, ["W"] = _w, ["H"] = _h, ["columnW"] = _cw, ["writes"] = _writes, ["saved"] = _saved
        };
        // In its own try, so a failure here still returns everything above, plus "err".
        try
        {
            var c = FindContainer(host);
            if (c != null)
            {
                var st = c.style;
                d["container"] = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["bottom"] = st.bottom.keyword == StyleKeyword.Undefined ? st.bottom.value.value.ToString("0.##") : st.bottom.keyword.ToString(),
                    ["scale"] = st.scale.keyword != StyleKeyword.Undefined ? st.scale.keyword.ToString() : st.scale.value.value.x.ToString("0.####"),
                    ["origin"] = st.transformOrigin.keyword.ToString(),
                    ["world"] = UiTracker.Fmt(c.worldBound), ["layout"] = UiTracker.Fmt(c.layout)
                };
            }
            else d["container"] = null;
            d["hostLayout"] = UiTracker.Fmt(host.layout);
        }
        catch (Exception e) { d["err"] = e.Message; }
        // The PanelSettings behind the window's UI: the reference resolution the window's whole layout was designed against, how it matches the real screen, and the resulting panel size in points
        try
        {
            // Non-runtime panels cast to null and leave "panelSettings" out. A non-null ps implies
            // runtime is non-null.
            var runtime = host.panel.TryCast<BaseRuntimePanel>();
            var ps = runtime?.TryCast<RuntimePanel>()?.panelSettings;
            if (ps != null)
                d["panelSettings"] = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["name"] = ps.name, ["scaleMode"] = ps.scaleMode.ToString(), ["referenceResolution"] = ps.referenceResolution.ToString(),
                    ["screenMatchMode"] = ps.screenMatchMode.ToString(), ["match"] = ps.match, ["scale"] = ps.scale,
                    ["referenceDpi"] = ps.referenceDpi, ["fallbackDpi"] = ps.fallbackDpi,
                    ["ppp"] = runtime!.scaledPixelsPerPoint
                };
        }
        catch (Exception e) { d["panelSettingsErr"] = e.Message; }
        return d;
    }

    // Time of the window's first transient disappearance; gaps within TransientKeep seconds of it are ignored
    private static float _transientSince = -1;
}

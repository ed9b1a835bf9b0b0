/*
 * Builds, shows and places a contact list and a small open/close button beside the chat panel,
 * both driven from the shared per-frame tick. ContactsAttach builds the element tree once and
 * keeps its parts in static fields; ContactsDetach removes them and clears those references, so
 * the next attach starts fresh. Each frame ContactsTick decides whether the button and list may
 * show, moves them against the panel's current rect through ContactsPlace and ContactsPlaceFold,
 * polls the search text, requests data on a two-second timer and redraws when _cDirty is set. Chip
 * clicks go through ContactsSetGroup, which also marks the list dirty.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime;

namespace FmLlm;

internal static partial class ChatPanel
{
    // The contact list: a panel under the chat panel's title, on whichever
    // side of the panel has room, with a search box, the filter chips
    // (All / Players / Staff / Talked to) and a scrolled list of rows. A small
    // button beside the title opens and closes it. Both follow the panel as
    // it moves through the shared tick.
    static void ContactsAttach(VisualElement host)
    {
        // With Classic set nothing is built here, and ContactsTick also returns early on Classic.
        if (Classic) return;   // the Designer has no contact list
        try
        {
            // The loop below refills this key-to-chip map, so chips from an earlier build must go
            // first.
            _cChips.Clear();

            var root = new VisualElement { name = "fmllm-contacts" };
            var rs = root.style;
            // These left, top and height values only hold until the list first shows;
            // ContactsPlace then overwrites left, top and height from the panel's rect.
            rs.position = new StyleEnum<Position>(Position.Absolute);
            rs.left = new StyleLength(0);
            rs.top = new StyleLength(56);
            rs.width = new StyleLength(ContactsWidth);
            rs.height = new StyleLength(400);
            rs.backgroundColor = new StyleColor(ChatLook.PanelBg);
            ChatLook.Radius(rs, 16);
            rs.borderLeftWidth = rs.borderRightWidth = rs.borderBottomWidth = rs.borderTopWidth = new StyleFloat(1f);
            rs.borderLeftColor = rs.borderRightColor = rs.borderBottomColor = rs.borderTopColor = new StyleColor(ChatLook.Line);
            rs.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Column);
            rs.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            // Starts hidden to match _cShown = false below; ContactsTick switches it to Flex only
            // when the list is both wanted and its button may show.
            rs.display = new StyleEnum<DisplayStyle>(DisplayStyle.None);
            UseFont(root);

            // a title row
            var titleRow = new VisualElement { name = "fmllm-contacts-titlerow" };
            titleRow.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
            titleRow.style.alignItems = new StyleEnum<Align>(Align.Center);
            titleRow.style.marginLeft = titleRow.style.marginRight = new StyleLength(12);
            titleRow.style.marginTop = new StyleLength(10);
            titleRow.style.marginBottom = new StyleLength(6);
            titleRow.style.minHeight = new StyleLength(24);
            // A fixed-height row that does not shrink, so a short panel squeezes the viewport
            // rather than the title.
            titleRow.style.flexShrink = new StyleFloat(0f);
            var title = ChatLook.Text(Lang.T("消息", "Messages", "메시지"),
                17f, Color.white, true);
            title.name = "fmllm-contacts-title";
            OneLineStyle(title);
            title.style.flexGrow = new StyleFloat(1f);
            title.style.flexShrink = new StyleFloat(1f);
            // minWidth 0 with flexShrink 1 lets a long title shrink below its text width instead
            // of widening the row.
            title.style.minWidth = new StyleLength(0);
            titleRow.Add(title);
            _cTitleRow = titleRow;
            // _cTitleLeft records the side the title row was laid out for; ContactsPlace calls
            // ContactsTitleSide again only when the computed side differs.
            _cTitleLeft = _cSideLeft;
            ContactsTitleSide(_cSideLeft);
            root.Add(titleRow);

            // a search box the whole list filters by as it is typed
            var sw = new VisualElement { name = "fmllm-contacts-search-wrap" };
            sw.style.marginLeft = sw.style.marginRight = new StyleLength(12);
            sw.style.height = new StyleLength(30);
            sw.style.flexShrink = new StyleFloat(0f);
            _cSearch = new TextField { name = "fmllm-contacts-search" };
            // Each of these setters is wrapped on its own, so one that throws leaves that setting
            // at its default and does not abort the build.
            try { _cSearch.maxLength = 40; } catch { }
            try { _cSearch.selectAllOnFocus = false; _cSearch.selectAllOnMouseUp = false; } catch { }
            ChatLook.Margin0(_cSearch.style);
            _cSearch.style.height = new StyleLength(30);
            try
            {
                // Styling goes on the inner text input; any failure here is logged and the build
                // carries on with default styling.
                var inner = _cSearch.textInput;
                inner.style.flexGrow = new StyleFloat(1f);
                inner.style.backgroundColor = new StyleColor(ChatLook.Field);
                inner.style.color = new StyleColor(ChatLook.Ink);
                inner.style.minHeight = new StyleLength(30); inner.style.height = new StyleLength(30);
                ChatLook.Pad(inner.style, 10f, 4f);
                ChatLook.Radius(inner.style, 15);
                inner.style.borderLeftWidth = inner.style.borderRightWidth = inner.style.borderBottomWidth = inner.style.borderTopWidth = new StyleFloat(1f);
                var rim = new StyleColor(new Color(1f, 1f, 1f, 0.10f));
                inner.style.borderLeftColor = inner.style.borderRightColor = inner.style.borderBottomColor = inner.style.borderTopColor = rim;
                inner.style.fontSize = new StyleLength(12.5f);
                inner.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            }
            catch (System.Exception ex) { Plugin.L.LogWarning($"Contacts search styling: {ex.Message}"); }
            // Registered in the trickle-down phase, so ClampField and the keyboard-block refresh
            // run before the field itself handles the key.
            _cSearch.RegisterCallback<KeyDownEvent>(
                DelegateSupport.ConvertDelegate<EventCallback<KeyDownEvent>>((System.Action<KeyDownEvent>)((k) =>
                {
                    ClampField(_cSearch);
                    KeyboardBlock.Refresh();
                })),
                TrickleDown.TrickleDown);
            // Focus in and out switch the keyboard block on and off as a pair; ContactsTick also
            // calls Off when it hides the list while the search still has focus.
            _cSearch.RegisterCallback<FocusInEvent>(
                DelegateSupport.ConvertDelegate<EventCallback<FocusInEvent>>((System.Action<FocusInEvent>)((fi) => KeyboardBlock.On())),
                TrickleDown.TrickleDown);
            _cSearch.RegisterCallback<FocusOutEvent>(
                DelegateSupport.ConvertDelegate<EventCallback<FocusOutEvent>>((System.Action<FocusOutEvent>)((fo) => KeyboardBlock.Off())),
                TrickleDown.TrickleDown);
            // _cQuery is not cleared by ContactsDetach, so a search typed before a detach is
            // restored into the new field.
            try { _cSearch.value = _cQuery; } catch { }
            sw.Add(_cSearch);
            _cHint = ChatLook.Text(Lang.T("搜索名字或职务", "Search name or job", "이름이나 직책 검색"), 12.5f,
                ChatLook.HintInk, false);
            _cHint.name = "fmllm-contacts-search-hint";
            var hs = _cHint.style;
            // The hint lies absolutely over the field and shows only while the query is empty;
            // ContactsTick toggles it when the polled query changes.
            hs.position = new StyleEnum<Position>(Position.Absolute);
            hs.left = new StyleLength(12); hs.top = new StyleLength(0);
            hs.bottom = new StyleLength(0); hs.right = new StyleLength(8);
            hs.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleLeft);
            hs.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.NoWrap);
            hs.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            // picking off, so clicks reach the search field beneath
            _cHint.pickingMode = PickingMode.Ignore;
            hs.display = new StyleEnum<DisplayStyle>(_cQuery.Length == 0 ? DisplayStyle.Flex : DisplayStyle.None);
            sw.Add(_cHint);
            root.Add(sw);

            // the filter chips: All / Players / Staff / Talked to
            var chips = new VisualElement { name = "fmllm-contacts-chips" };
            chips.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
            chips.style.marginLeft = chips.style.marginRight = new StyleLength(12);
            chips.style.marginTop = new StyleLength(8);
            chips.style.marginBottom = new StyleLength(6);
            chips.style.flexShrink = new StyleFloat(0f);
            // Each tuple pairs a key with its localised label; the key is what ContactsSetGroup
            // stores and also names the chip.
            foreach (var tab in new[] { ("all", Lang.T("全部", "All", "전체")),
                ("player", Lang.T("球员", "Players", "선수")), ("staff", Lang.T("职员", "Staff", "스탭")),
                ("talked", Lang.T("谈过的", "Talked to", "대화한 사람")) })
            {
                // key is a local declared inside the loop body, so each chip's click lambda
                // captures its own key.
                string key = tab.Item1; string label = tab.Item2;
                var chip = ChatLook.Pill(label, () => ContactsSetGroup(key),
                    ChatLook.ChipBg, ChatLook.NeutralHover,
                    HeadLinkSize, 11f);
                chip.name = "fmllm-contacts-chip-" + key;
                chip.style.minHeight = new StyleLength(22);
                chip.style.height = new StyleLength(22);
                ChatLook.Pad(chip.style, 8f, 0f);
                chip.style.marginRight = new StyleLength(4);
                chip.style.flexShrink = new StyleFloat(0f);
                chip.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.NoWrap);
                _cChips[key] = chip;
                chips.Add(chip);
            }
            root.Add(chips);
            // Called once the map is full, so the chip for the current _cGroup is marked from the
            // start.
            ContactsSyncChips();

            var rule = new VisualElement { name = "fmllm-contacts-rule" };
            rule.style.height = new StyleLength(1);
            rule.style.flexShrink = new StyleFloat(0f);
            rule.style.backgroundColor = new StyleColor(ChatLook.Line);
            root.Add(rule);

            // the viewport the rows scroll in, with its thumb
            _cViewport = new VisualElement { name = "fmllm-contacts-viewport" };
            _cViewport.style.flexGrow = new StyleFloat(1f);
            _cViewport.style.flexShrink = new StyleFloat(1f);
            _cViewport.style.minHeight = new StyleLength(0);
            _cViewport.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            _cContent = new VisualElement { name = "fmllm-contacts-content" };
            var cs2 = _cContent.style;
            cs2.position = new StyleEnum<Position>(Position.Absolute);
            cs2.left = new StyleLength(0); cs2.right = new StyleLength(0); cs2.top = new StyleLength(0);
            cs2.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Column);
            _cViewport.Add(_cContent);
            _cThumb = new VisualElement { name = "fmllm-contacts-thumb" };
            var tk = _cThumb.style;
            tk.position = new StyleEnum<Position>(Position.Absolute);
            tk.right = new StyleLength(2); tk.width = new StyleLength(3);
            tk.backgroundColor = new StyleColor(new Color(1, 1, 1, 0.22f));
            ChatLook.Radius(tk, 2);
            tk.display = new StyleEnum<DisplayStyle>(DisplayStyle.None);
            // The thumb ignores picking so clicks pass through it to the rows underneath.
            _cThumb.pickingMode = PickingMode.Ignore;
            _cViewport.Add(_cThumb);
            root.Add(_cViewport);

            // keys and navigation inside the list stop here and never reach
            // the game; the wheel scrolls the list
            root.RegisterCallback<KeyDownEvent>(DelegateSupport.ConvertDelegate<EventCallback<KeyDownEvent>>((System.Action<KeyDownEvent>)((KeyDownEvent e) => { e.StopPropagation(); })), TrickleDown.NoTrickleDown);
            root.RegisterCallback<NavigationMoveEvent>(DelegateSupport.ConvertDelegate<EventCallback<NavigationMoveEvent>>((System.Action<NavigationMoveEvent>)((NavigationMoveEvent e) => { e.StopPropagation(); })), TrickleDown.NoTrickleDown);
            root.RegisterCallback<NavigationSubmitEvent>(DelegateSupport.ConvertDelegate<EventCallback<NavigationSubmitEvent>>((System.Action<NavigationSubmitEvent>)((NavigationSubmitEvent e) => { e.StopPropagation(); })), TrickleDown.NoTrickleDown);
            root.RegisterCallback<NavigationCancelEvent>(DelegateSupport.ConvertDelegate<EventCallback<NavigationCancelEvent>>((System.Action<NavigationCancelEvent>)((NavigationCancelEvent e) => { e.StopPropagation(); })), TrickleDown.NoTrickleDown);
            // The wheel is taken in the trickle-down phase, so ContactsWheel gets it before any
            // row.
            root.RegisterCallback<WheelEvent>(
                DelegateSupport.ConvertDelegate<EventCallback<WheelEvent>>(new System.Action<WheelEvent>(ContactsWheel)),
                TrickleDown.TrickleDown);

            _cRoot = root;
            // Reset per build: hidden state matches the None display, _cDirty forces the first
            // redraw, and the empty _cLastRect has height 0 while any placed height is at least
            // 120, so the first ContactsPlace always writes.
            _cShown = false;
            _cDirty = true;
            _cDrawnVer = -1;
            _cLastRect = new Rect();
            host.Add(root);
            // Added after the list, so the button sits later among the host's children.
            ContactsAttachFold(host);  // the button that opens and closes the list
        }
        catch (System.Exception ex)
        {
            // The failure is logged once per attach and the build is abandoned, not retried.
            Plugin.L.LogWarning($"Contacts list build failed: {ex.Message}");
            // drop a partly built list so the next attach starts clean
            try { _cRoot?.RemoveFromHierarchy(); } catch { }
            try { _cFold?.RemoveFromHierarchy(); } catch { }
            // With _cRoot null, ContactsTick returns at its first check until a later attach
            // succeeds.
            _cTitleRow = null; _cRoot = null;
            _cFold = null; _cFoldShown = false;
        }
    }

    // the button that opens and closes the list, placed by the tick
    static void ContactsAttachFold(VisualElement host)
    {
        // open only picks the starting glyph; the click handler below reads ContactsWanted again
        // at click time, so the toggle stays correct after the state changes elsewhere.
        bool open = ContactsWanted();
        var fold = ChatLook.Pill(ContactsCore.FoldGlyph(open, _cSideLeft), () =>
        {
            ContactsLookPage();
            ContactsSetOpen(!ContactsWanted());
        }, FoldBg, ChatLook.NeutralHover, 16f, 12f);
        fold.name = "fmllm-contacts-fold";
        var xs = fold.style;
        xs.position = new StyleEnum<Position>(Position.Absolute);
        xs.left = new StyleLength(0); xs.top = new StyleLength(0);
        xs.height = new StyleLength(24); xs.width = new StyleLength(24);
        xs.minHeight = new StyleLength(0);
        ChatLook.Pad(xs, 0f, 0f);
        xs.color = new StyleColor(ChatLook.ChipInk);
        xs.borderRightWidth = xs.borderBottomWidth = xs.borderLeftWidth = xs.borderTopWidth = new StyleFloat(1f);
        xs.borderRightColor = xs.borderBottomColor = xs.borderLeftColor = xs.borderTopColor = new StyleColor(ChatLook.Line);
        // Hidden until ContactsFoldTick shows it; _cFoldLast has width 0, which makes
        // ContactsPlaceFold's unchanged-rect check fail, so the first placement always writes left
        // and top.
        xs.display = new StyleEnum<DisplayStyle>(DisplayStyle.None);
        _cFold = fold; _cFoldShown = false; _cFoldOpen = null; _cFoldLast = new Rect();
        ContactsSyncFoldLook(open, _cSideLeft);
        host.Add(fold);
    }

    // take the list and its button down and reset the shown state;
    // ContactsAttach rebuilds everything on re-entry
    static void ContactsDetach()
    {
        // Removal failures are swallowed so the field clearing below always runs.
        try { _cRoot?.RemoveFromHierarchy(); } catch { }
        try { _cFold?.RemoveFromHierarchy(); } catch { }
        // _cQuery, _cGroup and _cOffset are not reset here, so the search and chosen filter carry
        // over into the next ContactsAttach.
        _cThumb = null; _cContent = null; _cViewport = null; _cTitleRow = null; _cRoot = null;
        _cPorts.Clear(); _cPortTops.Clear(); _cPortHs.Clear(); _cSearch = null; _cHint = null; _cToggle = null; _cFold = null;
        _cFoldShown = false; _cFoldOpen = null; _cChips.Clear(); _cShown = false;
    }

    // keep both above new siblings
    static void ContactsBringToFront()
    {
        // The list goes first and the button second, so the button ends up above the list.
        try { _cRoot?.BringToFront(); } catch { }
        try { _cFold?.BringToFront(); } catch { }
    }

    /// <summary>
    /// True when the focused element is the search field or any element inside it, found by walking
    /// up parent links from the focused element; comparison uses the native Pointer rather than
    /// managed references, because two Il2Cpp wrappers can stand for one element, and any exception
    /// counts as not focused.
    /// </summary>
    internal static bool ContactsFocused()
    {
        try
        {
            if (_cSearch == null) return false;
            var f = _cSearch.focusController?.focusedElement?.TryCast<VisualElement>();
            while (f != null)
            {
                if (f.Pointer == _cSearch.Pointer) return true;
                f = f.parent;
            }
            return false;
        }
        catch { return false; }
    }

    // ---------------------------------------------------------- rendering ---
    static void ContactsTick()
    {
        if (Classic || _cRoot == null) return;
        try
        {
            // re-apply the page look every 10 frames
            if (UnityEngine.Time.frameCount % 10 == 2
                && (Plugin.ContactsOpen.Value || _cOnPage || _cPageOpen)) ContactsLookPage();

            bool wanted = ContactsWanted();
            // The list needs both its wanted state and a showable button, so it never appears
            // without the button.
            bool showF = ContactsCore.ShowFold(ShownNow(), PoppedOut, _fbOpen, _busy) && Alive(_cRoot);
            ContactsFoldTick(showF, wanted);

            bool show = wanted && showF;
            if (!show)
            {
                // Hiding happens once, on the shown-to-hidden transition, rather than rewriting
                // the style every frame.
                if (_cShown)
                {
                    _cShown = false;
                    if (ContactsFocused())
                    {
                        // a hidden list must not keep its search focused
                        try { _cSearch.focusController?.focusedElement?.Blur(); }
                        catch { }
                        KeyboardBlock.Off();
                    }
                    _cRoot.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.None);
                }
                return;
            }
            if (!_cShown)
            {
                // On becoming visible, _cNextData = 0 makes the data request below fire this same
                // tick, and the empty _cLastRect forces ContactsPlace to write.
                _cShown = true;
                _cRoot.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.Flex);
                _cDirty = true; _cNextData = 0;
                _cLastRect = new Rect();
            }

            ContactsPlace();

            int fc = UnityEngine.Time.frameCount;
            // The search is polled on frames 3, 7, 11 and so on instead of through a change
            // callback; a new query scrolls back to the top by zeroing _cOffset.
            if (fc % 4 == 3)
            {
                string q = "";
                try { q = _cSearch?.value ?? ""; } catch { }
                if (q != _cQuery)
                {
                    _cQuery = q; _cOffset = 0;
                    _cDirty = true;
                    if (_cHint != null)
                        _cHint.style.display = new StyleEnum<DisplayStyle>(q.Length == 0 ? DisplayStyle.Flex : DisplayStyle.None);
                }
                // Any change in context, data version, context kind or current name against the
                // values last drawn marks the list for a redraw.
                if (ContextUid != _cDrawnCtx || ContactsData.Version != _cDrawnVer
                    || ContextKind != _cDrawnKind || ContactsCurrentName() != _cDrawnName)
                {
                    _cDirty = true;
                }
            }
            // Throttles requests to one per two seconds of real time: shown at 10.0 s, the next
            // request waits until at least 12.0 s.
            if (UnityEngine.Time.realtimeSinceStartup >= _cNextData)
            {
                _cNextData = UnityEngine.Time.realtimeSinceStartup + 2f;
                ContactsData.Request(false);
            }

            // A redraw is done on the same tick the flag is set; otherwise the offset is reapplied
            // on frames 5, 15, 25 and so on.
            if (_cDirty) ContactsRedraw();
            else if (fc % 10 == 5) ContactsApplyOffset();
        }
        catch (System.Exception ex)
        {
            // At most one warning per 30 s; exceptions in between are dropped silently.
            if (UnityEngine.Time.realtimeSinceStartup - _cWarnAt > 30f)
            {
                _cWarnAt = UnityEngine.Time.realtimeSinceStartup;
                Plugin.L.LogWarning($"Contacts tick: {ex.Message} (said at most every 30 s)");
            }
        }
    }

    // keep the list under the panel's title on whichever side has room,
    // re-placing it whenever the panel's rect moves or resizes
    static void ContactsPlace()
    {
        // Positions are relative to the parent, so both rects are taken in world space and
        // subtracted; a NaN width, a panel narrower than 20 or a parent narrower than 100 leaves
        // the list where it is.
        var parent = _cRoot.parent; if (parent == null || _root == null) return;
        var rr = _root.worldBound;                       // the panel's rect NOW
        var cr = parent.worldBound;
        if (float.IsNaN(rr.width) || rr.width < 20f || float.IsNaN(cr.width) || cr.width < 100f) return;

        // The side is recomputed from the panel's x within the parent each call, and the title row
        // is only rebuilt when it flips.
        bool sl = ContactsCore.ListOnLeft(rr.x - cr.x, rr.width, cr.width);
        _cSideLeft = sl;
        if (sl != _cTitleLeft)
        {
            _cTitleLeft = sl;
            ContactsTitleSide(sl);
        }
        float left = ContactsCore.ListLeft(rr.x - cr.x, rr.width, cr.width, ContactsWidth, 8f);
        float prt = rr.y - cr.y;
        float top = ChatEdgeMath.ListTop(prt, ChatReserve.Active);
        // The list fills from its top down to the panel's bottom, never below 120: a 500-tall
        // panel with top 56 below its own top gives 444, while a 150-tall one gives 94 and is
        // raised to 120.
        float height = System.Math.Max(120f, rr.height - (top - prt));

        var r = new Rect(left, top, ContactsWidth, height);
        // Width is always ContactsWidth, so only x, y and height are compared, each within half a
        // pixel.
        if (System.Math.Abs(r.x - _cLastRect.x) < 0.5f
            && System.Math.Abs(r.y - _cLastRect.y) < 0.5f
            && System.Math.Abs(r.height - _cLastRect.height) < 0.5f) return;
        _cLastRect = r;
        var s = _cRoot.style;
        s.left = new StyleLength(left); s.top = new StyleLength(top);
        s.height = new StyleLength(r.height);
        // A move or resize changes the viewport, so the scroll offset is reapplied.
        ContactsApplyOffset();
    }

    // show, hide and place the button for this frame
    static void ContactsFoldTick(bool show, bool listOpen)
    {
        // As with the list, hiding is done once on the transition; when the button becomes
        // visible, its last rect and _cFoldOpen are reset.
        if (_cFold == null) return;
        if (!show || !Alive(_cFold))
        {
            if (_cFoldShown) { _cFoldShown = false; _cFold.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.None); }
            return;
        }
        if (!_cFoldShown)
        {
            _cFoldShown = true; _cFold.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.Flex);
            _cFoldLast = new Rect(); _cFoldOpen = null;
        }
        ContactsPlaceFold(listOpen);
    }

    // the button's rect beside the panel's title, clamped into the parent
    static void ContactsPlaceFold(bool listOpen)
    {
        // Uses the same relative-rect guards as ContactsPlace.
        var parent = _cFold.parent; if (parent == null || _root == null) return;
        var rr = _root.worldBound;
        var cr = parent.worldBound;
        if (float.IsNaN(rr.width) || rr.width < 20f || float.IsNaN(cr.width) || cr.width < 100f) return;
        float prt = rr.y - cr.y;
        float left = ContactsCore.FoldLeft(rr.x - cr.x, rr.width, cr.width,
            ContactsWidth, 8f);
        float top = ContactsCore.FoldTop(ChatEdgeMath.ListTop(prt, ChatReserve.Active), cr.height);
        bool sl = ContactsCore.ListOnLeft(rr.x - cr.x, rr.width, cr.width);
        // The side and glyph are synced every frame, before the unchanged-rect check, so the glyph
        // follows the panel even when the button does not move.
        _cSideLeft = sl;
        ContactsSyncFoldLook(listOpen, sl);
        var fr = new Rect(left, top, 24f, 24f);
        // The button is a fixed 24 by 24, so only x and y are compared.
        if (_cFoldLast.width > 0f && System.Math.Abs(fr.x - _cFoldLast.x) < 0.5f
            && System.Math.Abs(fr.y - _cFoldLast.y) < 0.5f) return;
        _cFoldLast = fr;
        var s = _cFold.style;
        s.left = new StyleLength(left); s.top = new StyleLength(top);
    }

    /// <summary>
    /// Picks the group and scrolls to the top; the chips update now, while the rows wait for
    /// ContactsTick to see _cDirty and redraw.
    /// </summary>
    static void ContactsSetGroup(string g)
    {
        _cGroup = g; _cOffset = 0; _cDirty = true;
        ContactsSyncChips();
    }
}

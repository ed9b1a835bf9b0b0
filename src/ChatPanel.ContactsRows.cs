/*
 * Builds and scrolls the contacts list in the chat panel. ContactsRedraw merges the own squad, the
 * people talked to and the known names through ContactsCore, filters them by the selected group
 * chip and the search query, and rebuilds every element from scratch. As it draws, it records each
 * row's top and height for portrait loading and the total content height. Scrolling is done by
 * hand: ContactsWheel moves _cOffset, and ContactsApplyOffset clamps it against that recorded
 * height, shifts the content, sizes the thumb and attaches portraits to rows in view. Row clicks
 * either enter a direct chat or toggle a row's past talks, then set _cDirty, which ContactsRedraw
 * clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

// The left-hand address list: one row per person, grouped and filtered by `ContactsCore`,
// with an expandable block of past talks under each row and its own offset scrolling.
internal static partial class ChatPanel
{
    /// <summary>
    /// Marks only the chip whose key equals _cGroup as selected, and sets both the class and the
    /// inline background and text colors for every chip, so each chip ends up in exactly one of the
    /// two looks.
    /// </summary>
    static void ContactsSyncChips()
    {
        foreach (var e in _cChips)
        {
            var on = e.Key == _cGroup;
            if (on) e.Value.AddToClassList("fmllm-selected");
            else e.Value.RemoveFromClassList("fmllm-selected");
            e.Value.style.backgroundColor = new StyleColor(on ? ChatLook.Accent : ChatLook.ChipBg);
            e.Value.style.color = new StyleColor(on ? Color.white : ChatLook.ChipInk);
        }
    }

    static void ContactsToggleRow(string key)
    {
        // HashSet.Add returns false when the key is already present, so this single line toggles:
        // an absent key is added and a present one removed. The row's reserved height depends on
        // this set, so the list is marked dirty instead of being edited in place.
        if (!_cExpanded.Add(key)) _cExpanded.Remove(key);
        _cDirty = true;
    }

    // One click on a row: a row that can be talked to here enters the direct chat, any other
    // row opens or closes its past talks.
    static void ContactsClick(ContactRow r)
    {
        // While _fbOpen is set or the panel is PoppedOut, a click does nothing at all.
        if (_fbOpen || PoppedOut) return;
        if (r.Temp && !r.Own) return;   // only your own hidden row; someone else's temp row does nothing

        // Any exception from entering or toggling is logged as a warning and does not escape the
        // click callback.
        try
        {
            // DirectBind.RowEnters decides from Kind, Own and TalkKind. A row that enters also
            // marks the list dirty, so the next redraw reflects the new binding.
            if (DirectBind.RowEnters(r.Kind, r.Own, r.TalkKind)) { EnterDirectRow(r); _cDirty = true; }
            else ContactsToggleRow(r.Key);
        }
        catch (Exception ex) { Plugin.L.LogWarning("Contacts click: " + ex.Message); }
    }

    // Another club's person whose row does not enter a chat here: speaking to them belongs
    // to their own page.
    static bool ContactsHintWanted(ContactRow r) =>
        r.Kind == "other" && !DirectBind.RowEnters(r.Kind, r.Own, r.TalkKind);

    static string ContactsOtherHint() => Lang.T(
        "要接着聊，去他的页面点「私下谈谈」",
        "To talk to him again, open his page and press \"Private chat\"",
        "다시 대화하려면 그 사람의 페이지에서 “일대일 대화”를 누르세요");

    /// <summary>
    /// Mirrors the hint that ContactsTalks lays out: a 6 px top margin plus 16 px per estimated
    /// line, with at least one line. It is 0 when the row has no talks, because ContactsTalks
    /// returns early in that case and never adds the hint. Example: a hint estimated at 2 lines
    /// reserves 6 + 32 = 38 px.
    /// </summary>
    static float ContactsHintHeight(ContactRow r, float textW, bool wide) =>
        ContactsHintWanted(r) && r.Talks.Count > 0
            ? 6 + Math.Max(1, TextEstimate.Lines(ContactsOtherHint(), textW, HeadLinkSize, wide)) * 16f
            : 0;

    /// <summary>
    /// Players show RoleShown when it is non-empty, otherwise the generic word. Any kind not listed
    /// gets an empty string, which ContactsRow skips.
    /// </summary>
    static string ContactsRoleText(ContactRow r)
    {
        switch (r.Kind)
        {
            case "player": return r.RoleShown.Length > 0 ? r.RoleShown : Lang.T("球员", "Player", "선수");
            case "staff": return Lang.T("职员", "Staff", "스탭");
            case "other": return Lang.T("别队", "Other club", "타 구단");
        }
        return "";
    }

    /// <summary>
    /// The avatar color by kind: staff and any unlisted kind fall through to OrgName.
    /// </summary>
    static Color ContactsColor(ContactRow r)
    {
        switch (r.Kind)
        {
            case "player": return ChatLook.PlayerName;
            case "other": return ChatLook.AgentName;
        }
        return ChatLook.OrgName;
    }

    // The name to show for where we are now: the page's own heading, unless that is empty,
    // a club name or the private-chat caption.
    static string ContactsCurrentName()
    {
        // With no page context there is no current person, so no name.
        if (ContextUid == 0) return "";
        var head = "";
        // Reading the title can throw; the error is swallowed and the heading stays empty.
        try { head = (_title?.text ?? "").Trim(); } catch { }
        var seen = head.Length > 0 && !TitleIsClub(head, out _);
        // The private-chat caption is checked in Chinese, in English and in the current language's
        // two-way form, so none of them is taken for a person's name.
        if (!seen || head == "私下谈谈" || head == "Private chat" || head == Lang.T("私下谈谈", "Private chat"))
        {
            // No name from the heading: the direct chat's shown name, or the page's context.
            var disp = DirectNow ? DirectShown(_direct) : _context;
            head = (disp ?? "").Trim();
        }
        return head;
    }

    // ---- The list's body -----------------------------------------------------

    static void ContactsRedraw()
    {
        // Cleared before the null check, so a redraw request is consumed even when there is no
        // content element to draw into.
        _cDirty = false;
        if (_cContent == null) return;    // built in Classic mode, which never runs a canvas
        _cDraws++;
        // A snapshot of the data version, context uid, name and kind this draw was built from;
        // ContactsState reports the uid and the name.
        _cDrawnVer = ContactsData.Version;
        _cDrawnCtx = ContextUid;
        _cDrawnName = ContactsCurrentName();
        _cDrawnKind = ContextKind;
        // Off any page: forget which page the list was scrolled to.
        if (ContextUid == 0) _cScrolledCtx = 0;
        // WithCurrent is given the context uid, name and kind so the current person can be flagged
        // as Current. Filter then applies the chip group and the search text to the merged list.
        var merged = ContactsCore.Merge(ContactsData.Own(), ContactsData.Talked(),
                                        Lang.T("董事会", "Board", "운영진"), ContactsData.Names());
        var rows = ContactsCore.Filter(
            ContactsCore.WithCurrent(merged, ContextUid, _cDrawnName, ContextKind), _cGroup, _cQuery);
        _cRows = rows.Count;

        // A full rebuild. The content and the three portrait lists are cleared together, because
        // _cPorts, _cPortTops and _cPortHs must stay index-aligned for ContactsPortraits.
        _cContent.Clear();
        _cPorts.Clear();
        _cPortTops.Clear();
        _cPortHs.Clear();
        float y = 0;
        // One fixed width serves every line estimate in this draw: the expanded heights, the hints
        // and the talk texts.
        float textW = 190;          // text width estimate
        var wide = Fonts.WideLatin;
        bool named = ContactsData.Names().Count > 0;

        // A chat service too old to hand out the talks: one line says so, while nothing is searched.
        bool oldService = ContactsCore.ShowOldServiceNote(
            ContactsData.OldServicePush || OldService, ContactsData.Talked().Count, _cGroup) && _cQuery.Length == 0;
        var note = Lang.T(
            "对话服务版本旧，暂时看不到谈过的人：更新后重新打开游戏",
            "The chat service is out of date, so the people you have talked to can't be shown yet: update it, then restart the game",
            "대화 서비스 버전이 오래되어 대화한 사람 목록을 아직 볼 수 없습니다. 업데이트한 뒤 게임을 다시 켜 주세요");
        // The note sits above the rows only when there are rows; with an empty list the same note
        // becomes the empty message below instead. Its 242 px estimate is independent of textW.
        if (oldService && rows.Count > 0)
        {
            var hintLbl = ChatLook.Text(note, HeadLinkSize, ChatLook.Muted, false);
            hintLbl.name = "fmllm-contacts-oldservice";
            hintLbl.style.marginLeft = hintLbl.style.marginRight = 14;
            hintLbl.style.marginTop = 8;
            hintLbl.style.whiteSpace = WhiteSpace.Normal;
            float oh = ChatLook.EstimateHeight(note, 242, HeadLinkSize, 15);
            hintLbl.style.height = oh;
            hintLbl.style.flexShrink = 0;
            _cContent.Add(hintLbl);
            y += oh + 16;
        }

        // Where the current person's row begins, for the scroll below; -1 while there is none.
        float targetY = -1;
        // y is the running top of each element in content coordinates. It is built only from fixed
        // heights (24 for a heading, 54 plus the talks for a row), never from measured layout.
        for (int i = 0; i < rows.Count; i++)
        {
            var r = rows[i];

            // A heading where one of a set begins.
            var head = ContactsCore.HeadingBefore(rows, i, named);
            // HeadingBefore yields "" for no heading. "first" becomes the first-team label, and
            // any other non-empty value becomes "Others".
            if (head.Length > 0)
            {
                var h = ChatLook.Text(head == "first" ? Lang.T("一线队", "First team", "1군")
                                                       : Lang.T("其他", "Others", "기타"),
                                      11, ChatLook.HintInk, true);
                h.name = "fmllm-contacts-head-" + head;
                OneLineStyle(h);
                h.style.height = 24;
                h.style.flexShrink = 0;
                h.style.marginLeft = 12;
                h.style.unityTextAlign = TextAnchor.LowerLeft;
                _cContent.Add(h);
                y += 24;
            }

            // Taken after any heading has been added, so the target is the row's own top, and only
            // the first Current row counts.
            if (r.Current && targetY < 0) targetY = y;

            // An expanded row reserves the height of its talks and of the hint under them.
            bool expanded = _cExpanded.Contains(r.Key);
            // The row's height is fixed and its overflow hidden. If ExpandedHeight underestimates
            // what ContactsTalks lays out, the talks are clipped; if it overestimates, space is
            // left empty.
            float talksH = expanded
                ? ContactsCore.ExpandedHeight(r, textW, 12, wide) + ContactsHintHeight(r, textW, wide) : 0;
            var row = new VisualElement { name = "fmllm-contacts-item-" + r.Key };
            row.style.flexDirection = FlexDirection.Column;
            row.style.flexShrink = 0;
            row.style.height = 54 + talksH;
            row.style.overflow = Overflow.Hidden;

            row.Add(ContactsRow(r));
            // _cAvOfRow was just set by the ContactsRow call above, so this pairs that avatar with
            // the row's top y and its 54 px collapsed height. A row with Uid 0 gets no portrait
            // slot.
            if (r.Uid != 0 && _cAvOfRow != null)
            {
                _cPorts.Add(new PortraitSlot { El = _cAvOfRow, Uid = r.Uid });
                _cPortTops.Add(y);              // where the row tops sit, for the on-screen cut
                _cPortHs.Add(54);
            }
            if (expanded) row.Add(ContactsTalks(r, textW, talksH));
            _cContent.Add(row);
            y += 54 + talksH;
        }

        // Empty list: the old-service note when it applies; otherwise "No one matches" while
        // searching or once the data state is "ready"; otherwise the loading text. y is replaced
        // by the estimate plus 28 px of spacing.
        if (rows.Count == 0)
        {
            var msg = oldService ? note
                : _cQuery.Length > 0 || ContactsData.State == "ready"
                    ? Lang.T("没有匹配的人", "No one matches", "일치하는 사람이 없습니다")
                    : Lang.T(
                        "正在读取本队名单……（读不到时，和本队的人谈一次就认出来了）",
                        "Reading the squad… (if it stays empty, talk to someone in your club once)",
                        "우리 구단 명단을 읽는 중… (계속 비어 있으면 우리 구단 선수나 스탭과 한 번 대화해 보세요)");
            var emptyLbl = ChatLook.Text(msg, 12, ChatLook.Muted, false);
            emptyLbl.name = "fmllm-contacts-empty";
            emptyLbl.style.marginLeft = emptyLbl.style.marginRight = 14;
            emptyLbl.style.marginTop = 14;
            emptyLbl.style.whiteSpace = WhiteSpace.Normal;
            float eh = ChatLook.EstimateHeight(msg, 242, 12, 16);
            emptyLbl.style.height = eh;
            _cContent.Add(emptyLbl);
            y = eh + 28;
        }
        // _cContentH is the height that ContactsApplyOffset clamps against and sizes the thumb
        // from.
        _cContentH = y;
        _cContent.style.height = y;

        // Once per page: bring the current person's row into view.
        if (targetY >= 0 && ContextUid != 0 && _cScrolledCtx != ContextUid)
        {
            _cScrolledCtx = ContextUid;
            _cOffset = Math.Max(0f, targetY - 6);
        }
        ContactsApplyOffset();
    }

    static VisualElement ContactsRow(ContactRow r)
    {
        // A row counts as current when it is flagged Current or its Uid matches a non-zero
        // ContextUid.
        var current = r.Current || (r.Uid != 0 && r.Uid == ContextUid);
        var bg = current ? ChatLook.AccentSoft : new Color(0, 0, 0, 0);
        // The second color passed to Pill: the accent at 0.30 alpha for the current row, a faint
        // white for others.
        var tint = current ? new Color(ChatLook.AccentSoft.r, ChatLook.AccentSoft.g, ChatLook.AccentSoft.b, 0.30f)
                           : new Color(1, 1, 1, 0.05f);
        var key = r.Key;
        // The lambda captures this row object, so a later click acts on the data this draw was
        // built from.
        var b = ChatLook.Pill("", () => ContactsClick(r), bg, tint, 12, 10);
        b.name = "fmllm-contacts-row-" + key;
        var bs = b.style;
        bs.marginRight = bs.marginLeft = 8;
        bs.flexDirection = FlexDirection.Row;
        bs.alignItems = Align.Center;
        bs.justifyContent = Justify.FlexStart;
        bs.height = 54;
        bs.minHeight = 54;
        bs.flexShrink = 0;
        ChatLook.Pad(bs, 12, 0);
        bs.overflow = Overflow.Hidden;

        // The bar is absolutely placed and centered in the 54 px row: top 14 plus height 26 leaves
        // 14 px below.
        if (current)
        {
            var bar = new VisualElement { name = "fmllm-contacts-current-bar" };
            var barS = bar.style;
            barS.position = Position.Absolute;
            barS.left = 4;
            barS.top = 14;
            barS.width = 3;
            barS.height = 26;
            ChatLook.Radius(barS, 1.5f);
            barS.backgroundColor = new StyleColor(ChatLook.Accent);
            bar.pickingMode = PickingMode.Ignore;
            b.Add(bar);
        }

        var letter = ChatLook.Initial(r.Disp);
        // An empty initial falls back to "?" so the avatar always shows a character.
        if (letter.Length == 0) letter = "?";
        var av = ChatLook.AvatarOf(letter, ContactsColor(r), 30);
        av.name = "fmllm-contacts-avatar";
        // The letter inside the avatar gets its own name.
        try { if (av.hierarchy.childCount > 0) av.hierarchy.ElementAt(0).name = "fmllm-contacts-avatar-letter"; } catch { }
        av.style.marginRight = 10;
        av.pickingMode = PickingMode.Ignore;
        // A shared static handed back to ContactsRedraw, which reads it right after this call. A
        // later ContactsRow call overwrites it.
        _cAvOfRow = av;
        b.Add(av);

        // Text column: never taller than the row, clipped at the column.
        var col = new VisualElement { name = "fmllm-contacts-text-" + key };
        col.style.flexGrow = 1;
        col.style.flexShrink = 1;
        // A zero minimum width lets the column shrink below its content, so the one-line labels
        // can ellipsize.
        col.style.minWidth = 0;
        col.style.overflow = Overflow.Hidden;
        col.pickingMode = PickingMode.Ignore;

        // The top line's height is fixed, not left to hug its labels.
        var top = new VisualElement { name = "fmllm-contacts-top-" + key };
        top.style.flexDirection = FlexDirection.Row;
        top.style.alignItems = Align.Center;
        top.style.height = 19;
        top.pickingMode = PickingMode.Ignore;
        var name = ChatLook.Text(r.Disp, 13.5f, Color.white, true);
        name.name = "fmllm-contacts-name-" + key;
        OneLineStyle(name);
        // The name may shrink while the role and the date keep flexShrink 0, so a long name is
        // what gets the ellipsis.
        name.style.flexShrink = 1;
        name.style.minWidth = 0;
        top.Add(name);
        var role = ContactsRoleText(r);
        if (role.Length > 0)
        {
            var roleLbl = ChatLook.Text(role, 11, ChatLook.Muted, false);
            roleLbl.name = "fmllm-contacts-role-" + key;
            OneLineStyle(roleLbl);
            roleLbl.style.marginLeft = 6;
            roleLbl.style.flexShrink = 0;            // the name gives way first, not the role
            top.Add(roleLbl);
        }
        // The gap inside the top line pushes the date to the right edge.
        var gap = new VisualElement { name = "fmllm-contacts-gap-" + key };
        gap.style.flexGrow = 1;
        gap.pickingMode = PickingMode.Ignore;
        top.Add(gap);
        // A date appears only for rows that were talked to and have a non-empty Last.
        if (r.Talked && r.Last.Length > 0)
        {
            var date = ChatLook.Text(ContactsCore.ShortDate(r.Last), 10.5f, ChatLook.HintInk, false);
            date.name = "fmllm-contacts-date-" + key;
            OneLineStyle(date);
            date.style.marginLeft = 6;
            date.style.flexShrink = 0;
            top.Add(date);
        }
        col.Add(top);

        // The preview is clipped to 182 at HeadLinkSize and kept on one 16 px line. With the 19 px
        // top line and the 2 px margin, the column totals 37 px inside the 54 px row.
        var prev = ChatLook.Text(ContactsCore.Clip(ContactsCore.PreviewOf(r), 182, HeadLinkSize),
                                 HeadLinkSize, ChatLook.Muted, false);
        prev.name = "fmllm-contacts-preview-" + key;
        OneLineStyle(prev);
        prev.style.height = 16;
        prev.style.marginTop = 2;
        col.Add(prev);
        b.Add(col);

        // The text parts never take the pointer: clicks land on the row itself.
        foreach (var child in new VisualElement[] { top, name, prev })
            child.pickingMode = PickingMode.Ignore;
        return b;
    }

    /// <summary>
    /// Sets a label to a single line with overflow hidden and an ellipsis, and makes it ignore the
    /// pointer, so clicks pass through to the row.
    /// </summary>
    static void OneLineStyle(Label l)
    {
        l.style.whiteSpace = WhiteSpace.NoWrap;
        l.style.overflow = Overflow.Hidden;
        l.style.textOverflow = TextOverflow.Ellipsis;
        l.pickingMode = PickingMode.Ignore;
    }

    /// <summary>
    /// Fills exactly the height the caller reserved and clips anything beyond it.
    /// </summary>
    static VisualElement ContactsTalks(ContactRow r, float textW, float height)
    {
        var wrap = new VisualElement { name = "fmllm-contacts-talks-" + r.Key };
        var s = wrap.style;
        s.flexShrink = 0;
        s.marginRight = s.marginLeft = 8;
        s.height = height;
        s.backgroundColor = new StyleColor(ChatLook.Field);
        ChatLook.Radius(s, 10);
        s.paddingLeft = 44;
        s.paddingRight = 12;
        s.paddingBottom = s.paddingTop = 8;
        s.overflow = Overflow.Hidden;
        // With no talks there is a single line and no hint, matching ContactsHintHeight's 0 for
        // this case.
        if (r.Talks.Count == 0)
        {
            var none = ChatLook.Text(Lang.T("还没谈过", "Not talked yet", "아직 대화한 적 없음"), 12, ChatLook.Muted, false);
            none.name = "fmllm-contacts-none-" + r.Key;
            OneLineStyle(none);
            none.style.height = 16;
            wrap.Add(none);
            return wrap;
        }
        bool wide = Fonts.WideLatin;
        // Walks Talks from the last element to the first; k counts the shown position, so element
        // names stay unique and only entries after the first get a 6 px top margin.
        for (int j = r.Talks.Count - 1, k = 0; j >= 0; j--, k++)
        {
            var t = r.Talks[j];
            var date = ChatLook.Text(ContactsCore.ShortDate(t.Date), 11, ChatLook.HintInk, false);
            date.name = $"fmllm-contacts-talk-date-{r.Key}-{k}";
            OneLineStyle(date);
            date.style.height = 15;
            if (k > 0) date.style.marginTop = 6;
            wrap.Add(date);

            var body = ContactsCore.TalkText(t);
            var txt = ChatLook.Text(body, 12, ChatLook.ChipInk, false);
            txt.name = $"fmllm-contacts-talk-{r.Key}-{k}";
            txt.style.whiteSpace = WhiteSpace.Normal;   // wraps, never ellipsizes: a reply can be long
            txt.style.overflow = Overflow.Hidden;
            txt.pickingMode = PickingMode.Ignore;
            // 16 px per estimated line at the same textW given to ExpandedHeight, with at least
            // one line.
            int lines = Math.Max(1, TextEstimate.Lines(body, textW, 12, wide));
            txt.style.height = lines * 16f;
            wrap.Add(txt);
        }
        if (ContactsHintWanted(r))
        {
            var hintLbl = ChatLook.Text(ContactsOtherHint(), HeadLinkSize, ChatLook.HintInk, false);
            hintLbl.name = "fmllm-contacts-hint-" + r.Key;
            hintLbl.style.whiteSpace = WhiteSpace.Normal;
            hintLbl.style.overflow = Overflow.Hidden;
            hintLbl.pickingMode = PickingMode.Ignore;
            hintLbl.style.marginTop = 6;
            hintLbl.style.height = Math.Max(1, TextEstimate.Lines(ContactsOtherHint(), textW, HeadLinkSize, wide)) * 16f;
            wrap.Add(hintLbl);
        }
        return wrap;
    }

    // ---- Offset control: own wheel, own thumb --------------------------------

    static void ContactsWheel(WheelEvent e)
    {
        try
        {
            // Each event moves the list by 20 px per wheel unit, capped at ±400. Example: a
            // delta.y of 3 scrolls 60 px down.
            var delta = Mathf.Clamp(e.delta.y * 20f, -400f, 400f);
            _cOffset += delta;
            ContactsApplyOffset();
        }
        catch (Exception ex) { Plugin.L.LogWarning("Contacts wheel: " + ex.Message); }
        // Outside the try block, so propagation stops even when applying the offset failed.
        e.StopImmediatePropagation();       // the panel column must not scroll as well
    }

    static void ContactsApplyOffset()
    {
        if (_cContent == null || _cViewport == null) return;
        float viewH = 0;
        // A layout read that throws, or a NaN or non-positive height, is treated as an unknown
        // view height of 0.
        try { viewH = _cViewport.layout.height; } catch { }
        if (float.IsNaN(viewH) || viewH <= 0) viewH = 0;
        // While the view height is unknown, the offset is only kept from going below 0.
        _cOffset = viewH > 0 ? ContactsCore.ClampOffset(_cOffset, _cContentH, viewH)
                             : Math.Max(0f, _cOffset);
        // Scrolling moves the content up by setting a negative top, rather than using a
        // ScrollView.
        _cContent.style.top = -_cOffset;
        // Called before the thumb check, so portraits load even when no thumb element exists.
        ContactsPortraits(viewH);
        if (_cThumb == null) return;
        float maxOff = ContactsCore.MaxOffset(_cContentH, viewH);
        // The thumb is hidden when the view height is unknown or there is at most half a pixel to
        // scroll.
        if (viewH <= 0 || maxOff <= 0.5f)
        {
            _cThumb.style.display = DisplayStyle.None;
            return;
        }
        // The thumb's share of the view equals the view's share of the content, with a 24 px
        // minimum. Example: a 400 px view over 1600 px of content gives a 100 px thumb; halfway
        // through maxOff it sits at (400−100)×0.5 = 150.
        float thumbH = Math.Max(24f, viewH * viewH / _cContentH);
        _cThumb.style.display = DisplayStyle.Flex;
        _cThumb.style.height = thumbH;
        _cThumb.style.top = (viewH - thumbH) * (_cOffset / maxOff);
    }

    // On-screen portraits: only the rows whose top sits in the viewport get one.
    static void ContactsPortraits(float viewH)
    {
        if (_cPorts.Count == 0) return;
        // A 500 px fallback, so portraits can still load before the viewport has a layout.
        if (viewH <= 0) viewH = 500;        // first frames can precede the viewport's layout
        var (first, last) = PortraitCore.VisibleRange(_cPortTops, _cPortHs, _cOffset, viewH, 54);
        // The i >= 0 test means a negative first yields no iterations.
        for (int i = first; i >= 0 && i <= last; i++)
        {
            var slot = _cPorts[i];
            if (slot.Done) continue;
            // Done is set before Attach runs, so a failed or missing portrait is never retried and
            // the letter avatar stays.
            slot.Done = true;               // one attempt per row; a miss keeps the letter
            Portraits.Attach(slot.El, slot.Uid, 1, 30);
        }
    }

    // ---- State report --------------------------------------------------------

    internal static Dictionary<string, object> ContactsState() => new()
    {
        ["classic"] = Classic,
        ["built"] = _cRoot != null,
        ["shown"] = _cShown,
        ["open"] = Plugin.ContactsOpen.Value,
        ["onPage"] = _cOnPage,
        ["pageOpen"] = _cPageOpen,
        ["group"] = _cGroup,
        ["query"] = _cQuery,
        ["rows"] = _cRows,
        ["draws"] = _cDraws,
        ["expanded"] = _cExpanded.ToList(),
        ["offset"] = _cOffset,
        ["contentH"] = _cContentH,
        ["side"] = _cSideLeft ? "left of the column" : "right of the column",
        ["fold"] = _cFoldShown,
        ["foldRect"] = _cFold != null && _cFoldShown && Alive(_cFold) ? UiTracker.Fmt(_cFold.worldBound) : "",
        ["foldGlyph"] = _cFold?.text ?? "",
        ["current"] = _cDrawnCtx,
        ["currentName"] = _cDrawnName,
        ["scrolledTo"] = _cScrolledCtx,
        ["rect"] = _cRoot != null && Alive(_cRoot) ? UiTracker.Fmt(_cRoot.worldBound) : "",
        ["column"] = _root != null && Alive(_root) ? UiTracker.Fmt(_root.worldBound) : "",
        ["data"] = ContactsData.StateJson(),
        ["portraitSlots"] = _cPorts.Count,
        ["portraitsDone"] = _cPorts.Count(p => p.Done),
        ["portraits"] = Portraits.Stats(),
    };

    // ---- Direct binding ------------------------------------------------------

    internal static bool DirectNow => DirectBind.Active(_direct, ContextScreen);
    /// <summary>
    /// The receipt fields below depend on this same DirectNow test.
    /// </summary>
    internal static string BindMode => DirectNow ? "direct" : "page";
    // Receipt fields: `-1` and `""` while no direct binding holds.
    static int DirectIndexNow => DirectNow ? _direct.Index : -1;
    static int DirectGenNow => DirectNow ? _direct.Gen : -1;
    static string DirectShownNow => DirectNow ? DirectShown(_direct) : "";
    // A reachable chat service that does not know what this list needs.
    static bool OldService => (ServiceAlive || ServiceBusy) && !DirectBind.ServiceKnows(UpdateFlow.ServiceCaps);
}

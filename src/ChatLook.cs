using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm
{
/// Style + row-builder helpers (FMLLM.md §15.D1), split out of ChatPanel.
internal static class ChatLook
{
    /// <summary>
    /// Unpacks 0xRRGGBB into 0..1 channels. For example, 0x7B2BE2 gives r≈0.482, g≈0.169, b≈0.886.
    /// Alpha is passed separately and is never read from the int.
    /// </summary>
    static Color Hex(int rgb, float a = 1f)
    { return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, a); }
    // tokens mirror design/chat-mockup.html
    public static readonly Color Backdrop = Hex(0x06080D);  // behind the panel
    public static readonly Color PanelBg  = Hex(0x0B0E16);  // panel = the game's dark UI surface
    public static readonly Color HeadBg   = Hex(0x0D111B);  // header (panel, one step up)
    public static readonly Color HeadLine = new Color(1f, 1f, 1f, 0.07f);
    /// <summary>
    /// AccentSoft is Accent at 18% alpha, but its channels are typed out by hand, so changing
    /// Accent does not update it.
    /// </summary>
    public static readonly Color Accent = Hex(0x7B2BE2), AccentSoft = new Color(0.481f, 0.169f, 0.886f, 0.18f);
    public static readonly Color MeBubble = Hex(0x6533C9); // 我: purple
    // 发送: a bright pink button — NOT the accent purple, so
    // it can never read as the disabled (灰) 返回 next to it.
    public static readonly Color SendColor  = Hex(0xD30D7C);
    public static readonly Color SendHover  = Hex(0xE0207F);
    // Quick-action chips are info/create affordances — they reserve the
    // Villarreal blue (#3B7CF0 / design/ui-design-system.md), distinct from
    // the purple chrome, the pink Send and the grey Return.
    public static readonly Color QuickBlue     = new Color(0.24f, 0.49f, 0.94f);      // #3B7CF0 border/ink
    public static readonly Color QuickBlueSoft = new Color(0.24f, 0.49f, 0.94f, 0.18f); // tinted fill
    public static readonly Color Neutral = Hex(0x1B1E26), NeutralHover = Hex(0x262A35);
    public static readonly Color Field = Hex(0x14171F), ChipBg = Hex(0x171A23), ChipInk = Hex(0xB8C0CE);
    // Hairline separator between header / content / input bands (§15.D1).
    public static readonly Color Line = new Color(1f, 1f, 1f, 0.08f);
    public static readonly Color Ink = new Color(0.92f, 0.94f, 0.97f), Muted = new Color(0.56f, 0.60f, 0.67f);
    // Hint ink (transient help text) — a muted blue-grey.
    // Pair with Ink for span-explicit (colour + size).
    public static readonly Color HintInk = Hex(0x6F7889);
    public static readonly Color OtherBubble = Hex(0x20232C);
    public static readonly Color AgentName = Hex(0xF5BA66), PlayerName = Hex(0x8FC2FF), OrgName = Hex(0x8CD9A8);
    public static readonly Color EndInk = Hex(0xF7A8CF);
    /// <summary>
    /// This is mutable and read only when a row is built. Changing it affects rows built
    /// afterwards; existing bubbles keep their maxWidth.
    /// </summary>
    public static float BubbleMax = 300f;

    /// <summary>
    /// Used in three places: the padding, the height estimate and the measure extra. Change it and
    /// all three stay consistent.
    /// </summary>
    const float BubblePadX = 13f, BubblePadY = 8f;

    // ---- small style / element helpers ---------------------------------

    public static void Radius(IStyle s, float r)
    { s.borderTopLeftRadius = s.borderTopRightRadius = s.borderBottomLeftRadius = s.borderBottomRightRadius = new StyleLength(r); }
    public static void NoBorder(IStyle s)
    { s.borderLeftWidth = s.borderRightWidth = s.borderTopWidth = s.borderBottomWidth = new StyleFloat(0f); }
    public static void Pad(IStyle s, float x, float y)
    { s.paddingLeft = s.paddingRight = new StyleLength(x); s.paddingTop = s.paddingBottom = new StyleLength(y); }
    public static void Margin0(IStyle s)
    { s.marginLeft = s.marginRight = s.marginTop = s.marginBottom = new StyleLength(0f); }

    public static Button Pill(string text, Action onClick, Color bg, Color hover, float size = 13f, float radius = 13f)
    {
        var b = new Button(onClick) { text = text };
        var s = b.style;
        NoBorder(s); Radius(s, radius);
        Pad(s, 11f, 3f); Margin0(s);
        // minHeight keeps the game-art chrome round — compact, but no flat pills.
        s.minHeight = new StyleLength(26f);
        s.fontSize = new StyleLength(size); s.color = new StyleColor(Ink);
        s.backgroundColor = new StyleColor(bg);
        s.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
        FmLlm.ChatPanel.UseFontOn(b);
        Hover(b, bg, hover);
        return b;
    }

    public static void TextStyle(Button b)
    {
        // transparent, muted text-link (我也要做一个 / 试试 / new·例如…): no fill,
        // just readable text that brightens on hover — clickable but not a CTA.
        b.style.backgroundColor = new StyleColor(Color.clear);
        b.style.color = new StyleColor(Muted);
        b.RegisterCallback<PointerEnterEvent>(new Action<PointerEnterEvent>(_ => b.style.color = new StyleColor(Color.white)));
        b.RegisterCallback<PointerLeaveEvent>(new Action<PointerLeaveEvent>(_ => b.style.color = new StyleColor(Muted)));
    }

    public static void Hover(VisualElement e, Color normal, Color hover)
    {
        // Clears any userData the element carried, so callers must set userData after Hover, not
        // before.
        e.userData = null;
        // Each call adds another pair of handlers and never removes the earlier ones. Calling
        // Hover twice means both fills fire.
        e.RegisterCallback<PointerEnterEvent>(new Action<PointerEnterEvent>(_ =>
        {
            // Never repaint a selected chip back to its normal fill.
            if (e.ClassListContains("fmllm-selected")) return;
            e.style.backgroundColor = new StyleColor(hover);
        }));
        e.RegisterCallback<PointerLeaveEvent>(new Action<PointerLeaveEvent>(_ =>
        {
            if (e.ClassListContains("fmllm-selected")) return;
            e.style.backgroundColor = new StyleColor(normal);
        }));
    }

    // ---- measure-and-grow (§15.D1) -------------------------------------
    static readonly System.Collections.Generic.List<(Label Label, float Extra, int Ticks)> Measure
        = new System.Collections.Generic.List<(Label, float, int)>();

    internal static void QueueMeasure(Label l, float extra) { Measure.Add((l, extra, 0)); }

    // Once a queued label is laid out, measure its wrapped text at the real
    // width and grow its minHeight to fit; give up after 30 unlaid passes.
    internal static void ProcessMeasure()
    {
        // Walks backwards so RemoveAt does not skip the entry after a removed one.
        for (int i = Measure.Count - 1; i >= 0; i--)
        {
            var (l, extra, ticks) = Measure[i];
            bool done = true;
            try
            {
                // A label with no panel yields NaN, and a width under 4px counts as not laid out
                // yet.
                float w = l != null && l.panel != null ? l.contentRect.width : float.NaN;
                // Ticks start at 0, so a label that never lays out is dropped on its 31st pass.
                if (float.IsNaN(w) || w < 4f) done = ticks >= 30;
                else
                {
                    Vector2 sz = l.MeasureTextSize(l.text, w, VisualElement.MeasureMode.Exactly, 0f, VisualElement.MeasureMode.Undefined);
                    // The estimate is replaced, not maxed, so this can also shrink the height. A
                    // result under 8px keeps the estimate, and the entry is still removed.
                    if (!float.IsNaN(sz.y) && sz.y >= 8f) l.style.minHeight = new StyleLength(Mathf.Ceil(sz.y) + extra);
                }
            }
            catch { done = true; }
            // Each label is measured once. Later width changes are not re-measured.
            if (done) Measure.RemoveAt(i);
            else Measure[i] = (l, extra, ticks + 1);
        }
    }

    // ---------------------------------------------------------------------
    // §15.D1 row builders
    // ---------------------------------------------------------------------

    public static Label Text(string text, float size, Color color, bool bold = false)
    {
        var l = new Label(text);
        l.style.fontSize = new StyleLength(size);
        l.style.color = new StyleColor(color);
        Margin0(l.style); Pad(l.style, 0f, 0f);   // no UIElements 4px form-field inset
        if (bold) l.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
        FmLlm.ChatPanel.UseFontOn(l);
        return l;
    }
    /// <summary>
    /// Line count times line height. For example, 2 lines at 21px gives 42px.
    /// </summary>
    public static float EstimateHeight(string text, float width, float size, float lineHeight)
    { return TextEstimate.Lines(text, width, size, Fonts.WideLatin) * lineHeight; }

    internal static Color NameColor(string who)
    {
        // Prefix match only; a null who throws here. Club speakers share the agent colour.
        if (who.StartsWith("经纪人") || who.StartsWith("俱乐部")) return AgentName;
        if (who.StartsWith("董事会") || who.StartsWith("职员") || who.StartsWith("全队")) return OrgName;
        return PlayerName;
    }
    // First letter/digit only, upper-cased.
    internal static string Initial(string name)
    {
        string t = name ?? "";
        // CJK characters count as letters, so "董事会" gives "董". A lone surrogate is not a letter,
        // so characters outside the BMP are skipped.
        for (int i = 0; i < t.Length; i++) { char c = t[i]; if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString(); }
        return "";
    }
    // Avatar letter for WHO (the speaker), not the display name: 经纪人·DelPiero
    // → "D" (the agent's initial), 董事会 → "董". Strips the role prefix first.
    internal static string WhoInitial(string who)
    {
        who = (who ?? "").Trim();
        var roles = new[] { ("经纪人", "经"), ("董事会", "董"), ("职员", "职"), ("俱乐部", "俱"), ("全队", "全") };
        foreach (var r in roles)
            if (who.StartsWith(r.Item1))
            {
                // The rest after the role may start with "·". Initial skips it, so "经纪人·DelPiero"
                // gives "D".
                string rest = Initial(who.Substring(r.Item1.Length));
                if (rest.Length > 0) return rest;
                var shown = ShownName(r.Item1, false);          // role alone: localized word's initial
                // Only a bare role word reaches this line.
                return Lang.T(r.Item2, Initial(shown), Initial(shown));
            }
        // A self or empty speaker has no letter of its own.
        if (who.StartsWith("对方") || who.Length == 0 || who.StartsWith("我")) return Lang.T("对", "?", "?");
        string w = Initial(who);                                // plain name (player/staff)
        return w.Length > 0 ? w : "?";
    }
    internal static VisualElement AvatarBadge(string who, float size)
    {
        return AvatarOf(WhoInitial(who), NameColor(who), size);
    }
    // The image/monogram avatar for a speaker. Module portrait on top once
    // loaded; the letter stays underneath as the fallback.
    internal static VisualElement AvatarOf(string letter, Color color, float size)
    {
        var av = new VisualElement { name = "fmllm-avatar" };   // shared portrait-host name
        var s = av.style;
        // Both min and fixed size are set, and flexShrink is 0, so the circle is never squashed in
        // a row.
        s.minWidth = s.width = new StyleLength(size); s.minHeight = s.height = new StyleLength(size);
        s.flexShrink = new StyleFloat(0f); Radius(s, size / 2f);
        s.alignItems = new StyleEnum<Align>(Align.Center);
        s.justifyContent = new StyleEnum<Justify>(Justify.Center);
        SetAvatar(av, letter, color, size);
        return av;
    }
    // (Re)apply letter + tinted fill. The letter is a child so it
    // stays visible until the portrait loads and after a failed/placeholder
    // one.
    internal static void SetAvatar(VisualElement e, string letter, Color color, float size)
    {
        // The fill is the speaker colour at 18% alpha.
        e.style.backgroundColor = new StyleColor(new Color(color.r, color.g, color.b, 0.18f));
        // Avatars are recycled — keep ONLY the portrait overlay.
        for (int i = e.hierarchy.childCount - 1; i >= 0; i--)
        {
            var c = e.hierarchy.ElementAt(i);
            if (!PortraitCore.IsPortraitName(c.name)) e.Remove(c);
        }
        // Avatars of 30px or more get a 13px letter; the 26px chat avatars get 11px.
        var l = Text(letter, size >= 30f ? 13f : 11f, color, true);
        l.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
        // Inserted first, so a portrait child added later draws over it.
        e.Insert(0, l);
    }
    // Drops one pair of enclosing parens (full- or half-width).
    internal static string StripParens(string t)
    {
        t = t.Trim();
        // Full-width parens first.
        if (t.Length > 2 && t[0] == '（' && t[t.Length - 1] == '）' && t.IndexOf('（', 1) < 0)
            return t.Substring(1, t.Length - 2);
        if (t.Length > 2 && t[0] == '(' && t[t.Length - 1] == ')' && t.IndexOf('(', 1) < 0)
            return t.Substring(1, t.Length - 2);
        return t;
    }

    // Display-only names. "我（…启发…）" is the synthetic row for a game-native
    // option that was picked before we saw it; "对方（原生回应）" is the NPC's
    // reply to it. They read as real speakers everywhere the name shows.
    internal static string ShownName(string who, bool mine)
    {
        // EN: synthetic speakers read as a normal 1:1 English DM.
        if (!Lang.En) return mine ? who.Substring(1).Trim('（', '）') : who;
        if (Lang.Ko) return ShownNameKo(who);
        // The longer synthetic prefixes must stay above the plain "我" test, or they would read as
        // "You".
        if (who.StartsWith("我（插件代选原生选项")) return "game option picked for you" + Tail(who, "我（插件代选原生选项");
        if (who.StartsWith("我（原生选项")) return "game option" + Tail(who, "我（原生选项");
        if (who.StartsWith("我")) return "You";
        if (who.StartsWith("对方（原生回应")) return "Reply (game)";
        if (who == "对方" || who.Length == 0) return "Them";
        // Substring(3) drops the three-character role. A role alone becomes "Agent" once the
        // trailing space is trimmed.
        if (who.StartsWith("经纪人")) return ("Agent " + who.Substring(3).Trim()).Trim();
        if (who.StartsWith("董事会")) return ("Board " + who.Substring(3).Trim()).Trim();
        if (who.StartsWith("职员")) return ("Staff " + who.Substring(2).Trim()).Trim();
        if (who.StartsWith("俱乐部")) return ("Club " + who.Substring(3).Trim()).Trim();
        // The prefix includes "·". A bare "全队" falls through and shows verbatim.
        if (who.StartsWith("全队·")) return "Squad · " + who.Substring(3);
        return who;
    }
    // KO batch 5 (§1432): synthetic speaker names read as normal Korean (소속
    // 인물), never provenance scaffolding; real names still show verbatim.
    static string ShownNameKo(string who)
    {
        if (who.StartsWith("我（插件代选原生选项")) return "대신 고른 게임 선택지" + Tail(who, "我（插件代选原生选项");
        if (who.StartsWith("我（原生选项")) return "게임 선택지" + Tail(who, "我（原生选项");
        if (who.StartsWith("我")) return "나";                                     // EN "You"
        if (who.StartsWith("对方（原生回应")) return "게임 응답";                  // EN "Reply (game)"
        if (who == "对方" || who.Length == 0) return "상대";                      // EN "Them"
        if (who.StartsWith("经纪人")) return ("에이전트 " + who.Substring(3).Trim()).Trim(); // EN "Agent x"
        if (who.StartsWith("董事会")) return ("운영진 " + who.Substring(3).Trim()).Trim();    // EN "Board x"
        if (who.StartsWith("职员")) return ("스탭 " + who.Substring(2).Trim()).Trim();        // EN "Staff x"
        if (who.StartsWith("俱乐部")) return ("구단 " + who.Substring(3).Trim()).Trim();      // EN "Club x"
        if (who.StartsWith("全队·")) return "선수단 · " + who.Substring(3);        // EN "Squad · x"
        if (who == "系统") return "시스템";                                   // system (Row gates)
        return who;                                                           // real names verbatim
    }
    static string Tail(string who, string head)
    {
        // Trims both ends. For "我（原生选项·续约）", the rest "·续约）" becomes " · 续约".
        string t = who.Substring(head.Length).Trim('）', '·', ' ');
        return t.Length > 0 ? " · " + t : "";
    }

    // One message row: colored speaker (or player) label, wrapping bubble,
    // avatar + measure-and-grow height.
    public static VisualElement Row(string line, Action onEdit = null, Action onRetract = null)
    {
        // Only the full-width colon separates speaker from text. A leading colon (i == 0) leaves
        // no speaker and keeps the whole line as the body.
        int i = line.IndexOf('：');
        string who = i > 0 ? line.Substring(0, i) : "";
        string body = i > 0 ? line.Substring(i + 1) : line;

        var row = new VisualElement();
        var rs = row.style;
        rs.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Column);
        rs.marginBottom = new StyleLength(9f); rs.flexShrink = new StyleFloat(0f);

        // System line = a tinted note card, never a chat bubble. Strip
        // parens — the backend module renders its notes parenthesized.
        if (who == "系统")
        {
            rs.alignItems = new StyleEnum<Align>(Align.Stretch);
            string note = StripParens(body);
            // Bar, fill and ink follow the note's kind (warning / success / plain).
            Color bar, fill, ink;
            switch (ChatTextRules.NoteKind(note))
            {
                case ChatTextRules.Note.Warn:
                    bar = Hex(0xE39B3A); fill = Hex(0xE39B3A, 0.12f); ink = Hex(0xF6DDBA);
                    break;
                case ChatTextRules.Note.Ok:
                    bar = Hex(0x3FAE72); fill = Hex(0x3FAE72, 0.12f); ink = Hex(0xCFEBDB);
                    break;
                default:
                    bar = Hex(0x5A6273); fill = new Color(1f, 1f, 1f, 0.04f); ink = Hex(0xAEB6C4);
                    break;
            }
            var noteWrap = new VisualElement { name = "fmllm-sys-note" };
            var ws = noteWrap.style;
            ws.backgroundColor = new StyleColor(fill);
            Radius(ws, 8f);
            Pad(ws, 10f, 6f);
            // Wider left padding so the text clears the bar, which ends at 7px.
            ws.paddingLeft = new StyleLength(BubblePadX);
            // Thin coloured bar down the left edge of the card.
            var stripe = new VisualElement { name = "fmllm-sys-bar" };
            var ss = stripe.style;
            ss.position = new StyleEnum<Position>(Position.Absolute);
            ss.left = new StyleLength(4f); ss.top = new StyleLength(6f); ss.bottom = new StyleLength(6f);
            ss.width = new StyleLength(3f);
            Radius(ss, 1.5f);
            ss.backgroundColor = new StyleColor(bar);
            // The bar ignores picking, so pointer events go to the card.
            stripe.pickingMode = PickingMode.Ignore;
            noteWrap.Add(stripe);
            var notice = Text(note, 12.5f, ink);
            notice.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            notice.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.UpperLeft);
            // With BubbleMax at 300, the estimate wraps at 350px. The card itself has no maxWidth;
            // measure-and-grow corrects the estimate.
            float maxNote = BubbleMax + 76f;
            notice.style.minHeight = new StyleLength(EstimateHeight(note, maxNote - 26f, 12.5f, 18f));
            // Extra is 0 because the padding sits on noteWrap, not on the label.
            QueueMeasure(notice, 0f);
            noteWrap.Add(notice);
            row.Add(noteWrap);
            return row;
        }

        bool mine = who == "我" || who.StartsWith("我（");
        // "我（" rows are both mine and purple. Other rows whose name contains "原生" are purple but
        // not mine.
        bool purple = who.StartsWith("我（") || who.Contains("原生");   // your mark = purple
        rs.alignItems = new StyleEnum<Align>(mine ? Align.FlexEnd : Align.FlexStart);

        bool classic = FmLlm.ChatPanel.Classic;
        if (!mine) body = ChatTextRules.BreakClauses(body);      // the other person's clauses break lines
        float rowMax = ChatEdgeMath.BubbleRowMax(BubbleMax, mine, classic);   // two-sided inset at 81+% (ClassicLayout.cs)
        // Children go into the row, or into the name-and-bubble column when an avatar is shown.
        var host = row;
        // 原版 look: NPC rows get an avatar + name block outside the
        // bubble; "我" rows stay right-aligned; synthetic player/native
        // rows (我（…）, AI-picked choices, 对方（原生回应）) keep purple text/
        // border but still need their name line to be distinguishable.
        if (!mine && ClassicLayout.AvatarsWanted(classic))
        {
            var spk = new VisualElement();
            var cs = spk.style;
            cs.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
            cs.alignItems = new StyleEnum<Align>(Align.FlexStart);
            var av = AvatarBadge(who, 26f);
            uint spkPuid = FmLlm.ChatPanel.PortraitUidFor(who);
            // A uid of 0 means no portrait, so the letter avatar stays.
            if (spkPuid != 0) Portraits.Attach(av, spkPuid, 1, 26f);       // NPC avatar → their photo
            spk.Add(av);
            var content = new VisualElement();   // name + bubble column
            content.style.marginLeft = new StyleLength(7f);
            content.style.alignItems = new StyleEnum<Align>(Align.FlexStart);
            spk.Add(content);
            row.Add(spk);
            host = content;
        }
        // Plain "我" rows get no name line.
        if (!mine || purple)
        {
            // Purple (原生) rows keep the bare shown name — the prefix the module
            // uses to mark native options there is internal, not display text.
            var name = Text(ShownName(who, mine), 11f, mine ? Muted : NameColor(who), !mine);
            name.style.marginBottom = new StyleLength(3f);
            name.style.marginLeft = new StyleLength(mine ? 0f : (classic ? 4f : 2f));
            name.style.marginRight = new StyleLength(mine ? 4f : 0f);
            host.Add(name);
        }

        // The bubble is one wrapping Label capped at the row width; its
        // height is estimated first and corrected by measure-and-grow.
        var bubble = Text(body, 14.5f, mine && !purple ? Color.white : Ink);
        var bs = bubble.style;
        bs.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        bs.maxWidth = new StyleLength(rowMax);   // inset at 81+%: glyph pad can't clip at the chat edge
        Pad(bs, BubblePadX, BubblePadY);
        Radius(bs, 18f);
        // The 5px corner points toward the speaker's side.
        if (mine) bs.borderBottomRightRadius = new StyleLength(5f);
        else bs.borderTopLeftRadius = new StyleLength(5f);
        if (purple)
        {
            bs.backgroundColor = new StyleColor(mine ? AccentSoft : OtherBubble);
            bs.borderTopWidth = bs.borderBottomWidth = bs.borderLeftWidth = bs.borderRightWidth = new StyleFloat(1f);
            var bd = new StyleColor(mine ? new Color(Accent.r, Accent.g, Accent.b, 0.55f) : Line);
            bs.borderLeftColor = bs.borderRightColor = bs.borderTopColor = bs.borderBottomColor = bd;
        }
        else
        {
            bs.backgroundColor = new StyleColor(mine ? MeBubble : OtherBubble);
        }
        // For example, rowMax 300 leaves 274px of text width; 2 lines gives 42 + 16 = 58px.
        bs.minHeight = new StyleLength(EstimateHeight(body, rowMax - (BubblePadX * 2f), 14.5f, 21f) + (BubblePadY * 2f));
        // The extra adds back the 8px top and bottom padding, plus the 1px top and bottom border
        // on purple rows.
        QueueMeasure(bubble, (BubblePadY * 2f) + (purple ? 2f : 0f));   // grow when a line wraps
        host.Add(bubble);

        // Line actions: only your own tail message (not a native "我" card)
        // can be edited/retracted — anything deeper is chat history.
        if (mine && !purple && (onEdit != null || onRetract != null))
        {
            var acts = new VisualElement();
            var a = acts.style;
            a.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);   // 编辑·撤回 under the right edge
            // Opacity 0 keeps the links' space, so the row height does not jump on hover.
            a.marginTop = new StyleLength(3f); a.opacity = new StyleFloat(0f);   // 原版 philosophy: hidden until hover (Row() already wires the handlers)
            if (onEdit != null) acts.Add(Link(Lang.T("编辑", "Edit"), onEdit));
            if (onRetract != null) acts.Add(Link(Lang.T("撤回", "Take back"), onRetract));
            row.Add(acts);
            // The hover target is the whole row, not just the bubble.
            row.RegisterCallback<PointerEnterEvent>(new Action<PointerEnterEvent>(_ => { acts.style.opacity = new StyleFloat(1f); }));
            row.RegisterCallback<PointerLeaveEvent>(new Action<PointerLeaveEvent>(_ => { acts.style.opacity = new StyleFloat(0f); }));
        }
        return row;
    }

    static Button Link(string text, Action onClick)
    {
        var b = new Button(onClick) { text = text };
        var s = b.style;
        NoBorder(s); Margin0(s);
        Pad(s, 6f, 1f); s.marginLeft = new StyleLength(2f);
        s.fontSize = new StyleLength(11f); s.color = new StyleColor(Muted);
        s.backgroundColor = new StyleColor(new Color(0, 0, 0, 0));
        Radius(s, 8f);
        FmLlm.ChatPanel.UseFontOn(b);
        b.RegisterCallback<PointerEnterEvent>(new Action<PointerEnterEvent>(_ => { s.color = new StyleColor(Color.white); s.backgroundColor = new StyleColor(Neutral); }));
        b.RegisterCallback<PointerLeaveEvent>(new Action<PointerLeaveEvent>(_ => { s.color = new StyleColor(Muted); s.backgroundColor = new StyleColor(new Color(0, 0, 0, 0)); }));
        return b;
    }

    // Fake typing indicator shown while the model answers (v1.0.6): a small
    // left-aligned avatar + grey italic "X 正在想…" bubble where their reply
    // will be. Pure UI filler covering the LLM wait; replaced by the real
    // reply, or by Render's retry-note / soft-give-up when the call fails (so
    // it disappears there too). Owned by ChatPanel (host._listEl.Add).
    public static VisualElement TypingRow(string who)
    {
        // An empty or null speaker falls back to "对方", giving the "?"/"对" avatar and the "Them"
        // name.
        string w = string.IsNullOrEmpty(who) ? "对方" : who;
        var row = new VisualElement();
        var rs = row.style;
        rs.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
        rs.alignItems = new StyleEnum<Align>(Align.FlexStart);
        rs.marginBottom = new StyleLength(9f);
        // Shows the letter badge only; no portrait is looked up here.
        if (ClassicLayout.AvatarsWanted(FmLlm.ChatPanel.Classic))
        {
            var av = AvatarBadge(w, 26f);
            av.style.marginRight = new StyleLength(7f);
            row.Add(av);
        }
        // The Chinese text uses the raw speaker string. English and Korean use the display name.
        var l = Text(Lang.T(w + " 正在想…", ShownName(w, false) + " is thinking…", ShownName(w, false) + " 생각하는 중…"), 13f, Muted);
        l.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Italic);
        l.style.backgroundColor = new StyleColor(OtherBubble);
        Pad(l.style, 12f, 7f);
        Radius(l.style, 18f);
        // The same tail corner as incoming bubbles, so the reply replaces it in the same shape.
        l.style.borderTopLeftRadius = new StyleLength(5f);
        row.Add(l);
        return row;
    }
}
}

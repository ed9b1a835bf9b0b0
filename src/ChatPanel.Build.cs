/*
 * Builds the chat column's element tree on the host panel and stores its key parts in static
 * fields (_root, _title, _sub, _input, _scroll, _endBtn, _busyBar, _fab and others) for the rest
 * of the class to use. When Host() returns null the method does nothing, and the fields keep
 * whatever they held before. The build order is fixed: the card, the header, the target chips, a
 * divider, the thread's scroll view, the composer, the hint, the event hooks and the busy overlay.
 * After that the backdrop, the card, contacts, the floating button and the banner are added to the
 * host. ResetLook and RenderAll run last, so they see the finished tree.
 */
using System;

using Il2CppInterop.Runtime;

using SI.Bindable;
using SI.Core;

using FM.UI;

using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>
/// The chat column: a card attached to the chat popup's panel, with a header, a row of target chips,
/// the message thread and the composer.
/// </summary>
static partial class ChatPanel
{
    /// <summary>Build (or rebuild, when the UI language or the layout has changed).</summary>
    static void Build()
    {
        // keeps a header element at its natural width on one line
        void Keep(VisualElement el)
        {
            // A flexShrink of 0 stops the header row from squeezing this element, and NoWrap keeps
            // its label on a single line.
            el.style.flexShrink = 0f;
            el.style.whiteSpace = WhiteSpace.NoWrap;
        }

        var host = Host();
        if (host == null) return;
        var classic = Classic;
        // Records the UI language and the layout choice this tree was built with, so a later
        // change to either can be detected against them.
        _builtUi = Lang.Ui;
        _builtClassic = classic;
        // a rebuild drops the old rows, so the typing row is made anew
        if (_typing != null) _typing = ChatLook.TypingRow(_typingWho);
        // create the column directly on the panel
        _root = new VisualElement { name = "fmllm-chat" };
        // CardEdges returns the right, top and bottom offsets that pin the absolutely positioned
        // card to the panel for this layout.
        var (cardRight, cardTop, cardBottom) = ChatEdgeMath.CardEdges(false, classic);
        var s = _root.style;
        s.position = Position.Absolute;
        s.right = cardRight;
        s.top = cardTop;
        s.bottom = cardBottom;
        s.width = ChatEdgeMath.DockDefault;
        s.backgroundColor = ChatLook.PanelBg; ChatLook.Radius(s, ChatEdgeMath.CardRadiusFor(classic));
        // The classic layout draws only a left divider line; the other layout outlines all four
        // sides with a 1px border.
        if (classic) { s.borderLeftWidth = 1; s.borderLeftColor = ChatLook.Line; }
        else {
            s.borderRightWidth = s.borderLeftWidth = s.borderBottomWidth = s.borderTopWidth = 1;
            s.borderRightColor = s.borderLeftColor = s.borderBottomColor = s.borderTopColor = ChatLook.Line;
        }
        s.paddingLeft = 12f; s.paddingRight = 12f;
        s.paddingTop = 10; s.paddingBottom = 10;
        s.flexDirection = FlexDirection.Column;
        s.display = DisplayStyle.None;                // hidden until shown
        // Header margins below reach into this padding, so the two sets of numbers must stay in
        // step.
        s.overflow = Overflow.Hidden;                 // keep the rounded card even clip
        UseFont(_root);

        // the header strip: avatar, title and subtitle, the header links and the end/close buttons
        var pad = ChatEdgeMath.CardInnerRadiusFor(classic);
        var head = new VisualElement();
        var hs = head.style;
        hs.flexDirection = FlexDirection.Row;
        // The negative margins cancel the card's 12px side padding and 10px top padding, so the
        // header strip runs edge to edge and touches the top. Pad then puts 12/10 back inside the
        // strip.
        hs.marginLeft = hs.marginRight = -12f;
        hs.marginTop = -10f;
        hs.marginBottom = 8f;
        ChatLook.Pad(hs, 12f, 10f);
        hs.backgroundColor = ChatLook.HeadBg;
        // The top corners use the card's inner radius so the header background follows the card's
        // rounded top.
        hs.borderTopLeftRadius = hs.borderTopRightRadius = pad;
        hs.borderBottomWidth = 1f;
        hs.borderBottomColor = ChatLook.HeadLine;
        hs.flexShrink = 0f;
        hs.alignItems = Align.Center;

        // The avatar exists only when AvatarsWanted says so; otherwise _avatar is set to null
        // rather than left pointing at an element from an older tree.
        if (ClassicLayout.AvatarsWanted(classic))
        {
            _avatar = ChatLook.AvatarOf("?", ChatLook.PlayerName, 34f);
            _avatar.style.marginRight = 10f;
            head.Add(_avatar);
        }
        else
        {
            _avatar = null;
        }

        var headText = new VisualElement();
        // Growing and shrinking with a zero minimum width lets the text column give up space
        // first. The title and subtitle then truncate with an ellipsis instead of pushing the
        // links and buttons out of the header.
        headText.style.flexGrow = 1f;
        headText.style.flexShrink = 1f;
        headText.style.minWidth = 0f;
        headText.style.overflow = Overflow.Hidden;

        var row1 = new VisualElement { name = "fmllm-head-row1" };
        row1.style.flexDirection = FlexDirection.Row;
        row1.style.alignItems = Align.Center;

        _title = ChatLook.Text(Lang.T("私下谈谈", "Private chat"), 17f, Color.white, true);
        _title.style.overflow = Overflow.Hidden;
        _title.style.textOverflow = TextOverflow.Ellipsis;
        _title.style.whiteSpace = WhiteSpace.NoWrap;
        _title.style.flexGrow = 1f;
        _title.style.flexShrink = 1f;
        _title.style.minWidth = 0f;
        row1.Add(_title);
        headText.Add(row1);

        // The subtitle starts from LookSubtitle("player", "chat") and is kept in _sub so its text
        // can be replaced later.
        var sub = ChatLook.Text(LookSubtitle("player", "chat"), HeadLinkSize, ChatLook.Muted, false);
        sub.style.marginTop = 1f;
        sub.style.whiteSpace = WhiteSpace.NoWrap;
        sub.style.overflow = Overflow.Hidden;
        sub.style.textOverflow = TextOverflow.Ellipsis;
        // The links go into the subtitle's row, not into row1, so they sit beside the subtitle
        // while the end and close buttons sit beside the title.
        var subRow = SubtitleRow(sub);
        headText.Add(subRow);
        _sub = sub;
        head.Add(headText);

        var links = new VisualElement { name = "fmllm-head-links" };
        links.style.flexDirection = FlexDirection.Row;
        links.style.alignItems = Align.Center;
        links.style.flexShrink = 0f;
        // The contacts toggle exists only outside the classic layout, matching the ContactsAttach
        // call further down.
        if (!classic)
            links.Add(ContactsToggleButton());
        var feedback = FeedbackButton();
        Keep(feedback);
        links.Add(feedback);
        links.Add(PopoutHeaderButton());
        subRow.Add(links);

        var clear = new Color(0f, 0f, 0f, 0f);
        // The End pill is given a transparent colour and the send colour at 0.16 alpha, then drawn
        // with the end ink and a full-strength send-colour border.
        var end = ChatLook.Pill(Lang.T("结束谈话", "End talk"), (Action)EndButton, clear,
            new Color(ChatLook.SendColor.r, ChatLook.SendColor.g, ChatLook.SendColor.b, 0.16f), 12f, 14f);
        var es = end.style;
        es.color = ChatLook.EndInk;
        es.borderRightWidth = es.borderLeftWidth = es.borderBottomWidth = es.borderTopWidth = 1f;
        es.borderRightColor = es.borderLeftColor = es.borderBottomColor = es.borderTopColor = ChatLook.SendColor;
        end.tooltip = EndTip;
        end.name = "fmllm-end";
        es.marginLeft = 8f;
        Keep(end);
        _endBtn = end;
        row1.Add(end);

        // Closing is stopped early when CloseFeedbackInstead returns true. Otherwise the talk
        // segment is ended, with a system line only when EndSegment returns true, and then
        // DirectClosed runs before the column is hidden.
        var close = ChatLook.Pill("×", () =>
        {
            if (CloseFeedbackInstead()) return;
            if (EndSegment("关闭聊天栏"))
                Say("系统", Lang.T("（关掉聊天栏也算结束谈话：正在结算这次谈话的影响……）", "(Closing the chat also ends the talk: settling what it changed…)"));
            DirectClosed();
            Show(false);
        }, clear, clear, 14f, 13f);
        ChatLook.TextStyle(close);
        close.name = "fmllm-close";
        close.style.marginLeft = 4f;
        close.style.width = 28f;
        Keep(close);
        ChatLook.Pad(close.style, 0f, 0f);
        row1.Add(close);
        _root.Add(head);

        // who the message goes to
        var targets = new VisualElement();
        targets.style.flexDirection = FlexDirection.Row;
        // If setting wrap throws, the warning is logged and the chips stay on one unwrapped row
        // while the build carries on.
        try
        {
            targets.style.flexWrap = Wrap.Wrap;
        }
        catch (Exception ex)
        {
            Plugin.L.LogWarning("Target row wrap: " + ex.Message);
        }
        targets.style.alignItems = Align.Center;
        targets.style.marginBottom = 4f;
        targets.style.flexShrink = 0f;
        // Clearing first means the map holds only chips from this tree after a rebuild, not ones
        // left over from the old one.
        TargetButtons.Clear();
        // There are seven targets, each keyed by a fixed string. The "club" chip is created but
        // hidden.
        foreach (var (key, label) in new (string, string)[]
        {
            ("auto", Lang.T("自动", "Auto")),
            ("player", Lang.T("球员", "Player")),
            ("agent", Lang.T("经纪人", "Agent")),
            ("both", Lang.T("一起", "Both")),
            ("staff", Lang.T("职员", "Staff")),
            ("board", Lang.T("董事会", "Board")),
            ("club", Lang.T("对方俱乐部", "Club")),
        })
        {
            // Each chip's lambda captures its own loop key, so pressing "staff" calls
            // SetTarget("staff").
            var chip = ChatLook.Pill(label, () => SetTarget(key), ChatLook.ChipBg, ChatLook.Neutral, 12.5f, 12f);
            chip.name = "fmllm-target-" + key;
            chip.style.minHeight = 24f;
            chip.style.height = 24f;
            ChatLook.Pad(chip.style, 10f, 0f);
            chip.style.marginRight = 5f;
            chip.style.marginBottom = 4f;
            chip.style.whiteSpace = WhiteSpace.NoWrap;
            chip.style.flexShrink = 1f;
            if (key == "club")
                chip.style.display = DisplayStyle.None;
            TargetButtons[key] = chip;
            targets.Add(chip);
        }
        _root.Add(targets);
        // Runs after every chip exists, so the current Target is applied to the new chips.
        SetTarget(Target);

        var line = new VisualElement();
        line.style.height = 1f;
        line.style.flexShrink = 0f;
        line.style.backgroundColor = ChatLook.Line;
        line.style.marginBottom = 6f;
        _root.Add(line);

        // The thread's scroll view sits between the divider and the composer.
        _scroll = new ScrollView();
        StyleScroll(_scroll);
        _root.Add(_scroll);

        // the composer
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row;
        row.style.alignItems = Align.FlexEnd;
        row.style.marginTop = 8f;
        row.style.flexShrink = 0f;

        _input = new TextField { name = "fmllm-input" };
        _input.multiline = true;
        try
        {
            // This is wrapped in a try so a failure only logs and leaves the field's default
            // scroller behaviour.
            _input.verticalScrollerVisibility = ScrollerVisibility.Auto;
        }
        catch (Exception ex)
        {
            Plugin.L.LogWarning("Chat input scroller: " + ex.Message);
        }
        _input.style.whiteSpace = WhiteSpace.Normal;
        _input.style.flexGrow = 1f;
        _input.style.flexShrink = 1f;
        ChatLook.Margin0(_input.style);
        _input.style.marginRight = 6f;
        try
        {
            // The inner text element is styled inside a try; if that throws, the field keeps its
            // default look and only a warning is logged.
            var field = _input.textInput;
            var fs = field.style;
            fs.backgroundColor = ChatLook.Field;
            fs.color = ChatLook.Ink;
            fs.minHeight = InputOneLine;
            ChatLook.Pad(fs, 14f, 7f);
            ChatLook.Radius(fs, 18f);
            fs.whiteSpace = WhiteSpace.Normal;
            fs.unityTextAlign = TextAnchor.UpperLeft;
            fs.overflow = Overflow.Hidden;
            fs.borderRightWidth = fs.borderLeftWidth = fs.borderBottomWidth = fs.borderTopWidth = 1f;
            fs.borderRightColor = fs.borderLeftColor = fs.borderBottomColor = fs.borderTopColor = new Color(1f, 1f, 1f, 0.1f);
            fs.fontSize = 14f;
        }
        catch (Exception ex)
        {
            Plugin.L.LogWarning("Input styling failed: " + ex.Message);
        }
        // The line count restarts at 1 because the new field starts at its one-line height.
        _inputLines = 1;
        // The callbacks are wrapped with DelegateSupport.ConvertDelegate to get the runtime's
        // delegate type. TrickleDown lets OnKey see each key during the trickle phase, before the
        // field handles it.
        _input.RegisterCallback<KeyDownEvent>(DelegateSupport.ConvertDelegate<EventCallback<KeyDownEvent>>(new Action<KeyDownEvent>(OnKey)), TrickleDown.TrickleDown);
        // Focusing the input turns KeyboardBlock on, and losing focus turns it off.
        _input.RegisterCallback<FocusInEvent>(DelegateSupport.ConvertDelegate<EventCallback<FocusInEvent>>(new Action<FocusInEvent>(_ => KeyboardBlock.On())), TrickleDown.TrickleDown);
        _input.RegisterCallback<FocusOutEvent>(DelegateSupport.ConvertDelegate<EventCallback<FocusOutEvent>>(new Action<FocusOutEvent>(_ => KeyboardBlock.Off())), TrickleDown.TrickleDown);

        row.Add(_input);

        // the contract button, hidden until needed
        _contractBtn = ChatLook.Pill(Lang.T("发合同", "Send contract"), (Action)SendContract,
            ChatLook.Neutral, ChatLook.NeutralHover, 13f, 18f);
        _contractBtn.name = "fmllm-send-contract";
        _contractBtn.style.minHeight = InputOneLine; _contractBtn.style.marginRight = 6f;
        _contractBtn.style.display = DisplayStyle.None;
        row.Add(_contractBtn);

        var send = ChatLook.Pill(Lang.T("发送", "Send"), (Action)Send, ChatLook.SendColor, ChatLook.SendHover, 13f, 18f);
        send.name = "fmllm-send";
        send.style.minHeight = InputOneLine; ChatLook.Pad(send.style, 15f, 3f);
        send.style.unityFontStyleAndWeight = FontStyle.Bold;
        row.Add(send);
        _root.Add(row);
        _row = row;
        // the keys, said where the player is looking
        var hint = ChatLook.Text(Lang.T("回车发送 · Shift+回车换行", "Enter to send · Shift+Enter for a new line", "Enter로 전송 · Shift+Enter로 줄바꿈"),
            11f, ChatLook.HintInk, false);
        hint.name = "fmllm-input-hint";
        hint.style.marginTop = 4; hint.style.marginLeft = 14; hint.style.flexShrink = 0;
        // not in the composer row: under it, still part of the column
        hint.style.whiteSpace = WhiteSpace.NoWrap; hint.style.overflow = Overflow.Hidden; hint.style.textOverflow = TextOverflow.Ellipsis;
        _root.Add(hint);
        _inputHint = hint;

        // Runs only after the composer row is complete, because it is handed that row.
        AttachQuick(row);

        // keys and navigation inside the column stay in the column
        _root.RegisterCallback<KeyDownEvent>(DelegateSupport.ConvertDelegate<EventCallback<KeyDownEvent>>(new Action<KeyDownEvent>(e => e.StopPropagation())), TrickleDown.NoTrickleDown);
        _root.RegisterCallback<NavigationMoveEvent>(DelegateSupport.ConvertDelegate<EventCallback<NavigationMoveEvent>>(new Action<NavigationMoveEvent>(e => e.StopPropagation())), TrickleDown.NoTrickleDown);
        _root.RegisterCallback<NavigationSubmitEvent>(DelegateSupport.ConvertDelegate<EventCallback<NavigationSubmitEvent>>(new Action<NavigationSubmitEvent>(e => e.StopPropagation())), TrickleDown.NoTrickleDown);
        _root.RegisterCallback<NavigationCancelEvent>(DelegateSupport.ConvertDelegate<EventCallback<NavigationCancelEvent>>(new Action<NavigationCancelEvent>(e => e.StopPropagation())), TrickleDown.NoTrickleDown);

        // The feedback and drag helpers are given both the card and its header element.
        AttachFeedback(_root, head);
        ChatDrag.Attach(_root, head);

        // mouse-wheel over the column scrolls the thread (see <see cref="OnWheel"/>)
        _root.RegisterCallback<WheelEvent>(DelegateSupport.ConvertDelegate<EventCallback<WheelEvent>>(new Action<WheelEvent>(OnWheel)), TrickleDown.TrickleDown);

        // "busy": covers the column below the header while the mod works in the game
        _busyBar = ChatLook.Text(Lang.T("正在帮你操作游戏，请稍候……", "Working in the game, one moment…"), 14f, ChatLook.Ink, false);
        _busyBar.name = "fmllm-busy";
        var b = _busyBar.style;
        b.position = Position.Absolute; b.left = 0; b.right = 0; b.bottom = 0; b.top = 60f;
        b.backgroundColor = new Color(ChatLook.PanelBg.r, ChatLook.PanelBg.g, ChatLook.PanelBg.b, 0.86f);
        b.borderBottomLeftRadius = b.borderBottomRightRadius = pad;
        b.unityTextAlign = TextAnchor.MiddleCenter;
        b.display = _busy ? DisplayStyle.Flex : DisplayStyle.None;
        _root.Add(_busyBar);

        _headEl = head;
        if (!classic)
        {
            // The backdrop exists only outside the classic layout. It starts hidden with zero
            // width, and its Position picking mode lets it take pointer events once shown. It is
            // added to the host before the card, so it lies beneath it.
            _backdrop = new VisualElement { name = "fmllm-reserve-backdrop" };
            var bd = _backdrop.style;
            bd.position = Position.Absolute;
            bd.right = 0; bd.top = 0; bd.bottom = 0; bd.width = 0;
            bd.backgroundColor = ChatLook.Backdrop;
            bd.display = DisplayStyle.None;
            _backdrop.pickingMode = PickingMode.Position;
            host.Add(_backdrop);
        }
        host.Add(_root);
        if (!classic)
            ContactsAttach(host);

        // the button at the bottom right
        _fab = NewFab();
        // FabInsetFor gives the button's right and bottom offsets for the current layout.
        var (fabRight, fabBottom) = ChatEdgeMath.FabInsetFor(classic);
        _fab.style.right = fabRight; _fab.style.bottom = fabBottom;
        host.Add(_fab);
        AttachBanner(host);
        // A pending update note is applied again to the new tree.
        if (_updateNote.Length > 0) ApplyUpdateNotice();
        // a build while popped out has nothing to sweep
        if (PoppedOut) AfterBuildPopped();

        // These run last because they work on the finished tree.
        ResetLook();
        Plugin.L.LogInfo("Chat column built on panel with rect " + UiTracker.Fmt(host.worldBound));
        RenderAll();
    }
}

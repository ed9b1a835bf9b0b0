/*
 * Builds the chat panel's feedback pane in UI Toolkit and switches the panel over to it.
 * BuildFeedbackBlock creates the pane hidden and stores its parts in static fields that other
 * members of the partial class share: the two text fields, the check boxes, the thumbnail, the
 * note, the status label and the buttons. ApplyFeedbackMode then hides the root's other children,
 * recording each one's previous display value in _fbHidden, and shows _fbBlock. FeedbackField
 * builds the text inputs and ties their focus and keys to KeyboardBlock, CheckRow builds the
 * custom check boxes whose look SetCheck sets, and FeedbackWheel tells its caller whether the open
 * editor claimed a wheel event.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using UnityEngine.UIElements;
namespace FmLlm
{
    /// <summary>The agent's dialog box.</summary>
    internal static partial class ChatPanel
    {
        static void ApplyFeedbackMode(VisualElement root)
        {
            // Starting from an empty list means it holds only what this call hides, each element
            // paired with the display value it had, so those values can be put back later.
            _fbHidden.Clear();
            // hide everything but the feedback pane
            for (int i = 0; i < root.hierarchy.childCount; i++)
            {
                var c = root.hierarchy.ElementAt(i);
                // Matching on the native Pointer finds the same underlying element even when the
                // wrapper that ElementAt returns is a different managed object from the one stored
                // in the field.
                if (_fbHead   != null && c.Pointer == ((Il2CppObjectBase)_fbHead).Pointer)   continue;
                if (_fbBlock  != null && c.Pointer == ((Il2CppObjectBase)_fbBlock).Pointer)  continue;
                if (c.name == "fmllm-resize" || c.name == "fmllm-busy") continue;   // resize handle and busy bar stay put
                // The old inline display value is recorded before it is overwritten, so restoring
                // puts back whatever the element had, not an assumed Flex.
                _fbHidden.Add((c, c.style.display));
                c.style.display = DisplayStyle.None;
            }
            // The end button is hidden and recorded separately, in addition to the root's direct
            // children covered by the loop.
            if (_endBtn != null)
            {
                _fbHidden.Add((_endBtn, _endBtn.style.display));
                _endBtn.style.display = DisplayStyle.None;
            }
            // The block is built with display None, so this is the one element this method
            // switches on.
            if (_fbBlock != null) _fbBlock.style.display = DisplayStyle.Flex;
        }

        // --- The feedback pane's pieces: words and drawing, no behaviour.

        static VisualElement BuildFeedbackBlock()
        {
            // Starts hidden; nothing shows it until ApplyFeedbackMode sets its display to Flex.
            var fb = new VisualElement { name = "fmllm-feedback-panel" };
            fb.style.display = DisplayStyle.None;
            {
                var s = fb.style;
                s.flexDirection = FlexDirection.Column;
                // Fill every pixel the panel has and clip the rest at this block's own border.
                s.flexGrow = new StyleFloat(1f);
                s.flexShrink = new StyleFloat(1f);
                // A zero basis with grow 1 and a zero minimum height makes the block take the
                // leftover height rather than its content's height, so a long draft cannot push it
                // past the panel.
                s.flexBasis = new StyleLength(0f);
                s.minHeight = new StyleLength(0f);
                s.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
                s.borderTopWidth = new StyleFloat(1f);
                s.borderTopColor = new StyleColor(ChatLook.Line);
                s.paddingTop = new StyleLength(8f);
            }

            // The header row does not shrink; the title keeps its full width and only the lede
            // gives way.
            var head = new VisualElement();
            head.style.flexDirection = FlexDirection.Row;
            head.style.alignItems = Align.Center;
            head.style.flexShrink = new StyleFloat(0f);
            head.style.marginBottom = new StyleLength(4f);
            head.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            head.Add(ChatLook.Text(Lang.T("反馈问题", "Report a problem"), 14f, Color.white, bold: true));

            var lede = ChatLook.Text(Lang.T("发给作者本人，不公开", "goes to the author only, never public"),
                                     11f, ChatLook.Muted, bold: false);
            lede.style.marginLeft = new StyleLength(8f);
            // When the row is too narrow, the lede shrinks and ends in an ellipsis instead of
            // wrapping or pushing the title.
            lede.style.flexShrink = new StyleFloat(1f);
            lede.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
            lede.style.textOverflow = new StyleEnum<TextOverflow>(TextOverflow.Ellipsis);
            head.Add(lede);
            fb.Add(head);

            _fbPrompt = ChatLook.Text(
                Lang.T("遇到了什么问题？在哪个页面、做了什么、看到了什么：",
                       "What went wrong? On which screen, what you did, what you saw:"),
                11f, ChatLook.Muted, bold: false);
            _fbPrompt.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            _fbPrompt.style.flexShrink = new StyleFloat(1f);
            _fbPrompt.style.marginBottom = new StyleLength(4f);
            fb.Add(_fbPrompt);

            // The report editor is capped at 4000 characters and grows into the height left over
            // in the column, never below 44.
            _fbText = FeedbackField("fmllm-feedback-text", multiline: true, maxLength: 4000);
            _fbText.style.flexGrow = new StyleFloat(1f);
            _fbText.style.flexShrink = new StyleFloat(1f);
            _fbText.style.flexBasis = new StyleLength(0f);
            _fbText.style.minHeight = new StyleLength(44f);
            // the draft survives closing the pane
            try { _fbText.value = _fbDraft ?? ""; } catch { }
            fb.Add(_fbText);

            // --- contact: optional, single-line, kept with the draft
            var who = new VisualElement();
            who.style.flexDirection = FlexDirection.Row;
            who.style.alignItems = Align.Center;
            who.style.flexShrink = new StyleFloat(0f);
            who.style.marginTop = new StyleLength(6f);
            var whoLbl = ChatLook.Text(Lang.T("联系方式（选填）", "Contact (optional)"), 12f, ChatLook.Muted, bold: false);
            whoLbl.style.marginRight = new StyleLength(6f);
            whoLbl.style.flexShrink = new StyleFloat(0f);
            who.Add(whoLbl);
            // Contact is one line, capped at 200 characters, and stretches to the row's remaining
            // width beside its label.
            _fbContact = FeedbackField("fmllm-feedback-contact", multiline: false, maxLength: 200);
            _fbContact.style.flexGrow = new StyleFloat(1f);
            _fbContact.style.flexShrink = new StyleFloat(1f);
            _fbContact.tooltip = Lang.T("QQ、邮箱或论坛 ID，作者需要问你时用",
                                        "QQ, e-mail or forum name, in case the author has a question");
            // Restored from _fbContactDraft like the report text; if setting the value throws, the
            // field simply starts empty.
            try { _fbContact.value = _fbContactDraft ?? ""; } catch { }
            who.Add(_fbContact);
            fb.Add(who);

            // --- the two things a bare message cannot carry, each one a choice ---
            var pics = new VisualElement();
            pics.style.flexDirection = FlexDirection.Row;
            pics.style.alignItems = Align.Center;
            pics.style.flexShrink = new StyleFloat(0f);
            pics.style.marginTop = new StyleLength(8f);

            var rowWrap = new VisualElement();
            rowWrap.style.flexGrow = new StyleFloat(1f);
            rowWrap.style.flexShrink = new StyleFloat(1f);

            // The screenshot toggle does nothing while there is no screenshot (_fbShot null) or a
            // send is in progress; otherwise it flips _fbWantShot and calls RefreshFeedback to
            // redraw.
            _fbShotRow = CheckRow("fmllm-feedback-shot", Lang.T("附上这张游戏截图", "Attach this screenshot"),
                () => { if (_fbShot != null && !_fbSending) { _fbWantShot = !_fbWantShot; RefreshFeedback(); } },
                out _fbShotBox, out _fbShotLabel);
            rowWrap.Add(_fbShotRow);
            // The log toggle checks only _fbSending, since the log is always available to attach.
            var logRow = CheckRow("fmllm-feedback-log", Lang.T("附上插件日志", "Attach the plugin's logs"),
                () => { if (!_fbSending) { _fbWantLog = !_fbWantLog; RefreshFeedback(); } },
                out _fbLogBox, out var logLbl);
            logRow.style.marginTop = new StyleLength(4f);
            rowWrap.Add(logRow);
            pics.Add(rowWrap);

            // the thumbnail is a button that opens the full picture
            _fbThumb = new Button(DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(ShowBig))) { name = "fmllm-feedback-thumb", text = "" };
            _fbThumb.tooltip = Lang.T("点开看大图", "Click for the full picture");
            {
                var s = _fbThumb.style;
                ChatLook.Margin0(s);
                ChatLook.Pad(s, 0f, 0f);
                s.width = new StyleLength(96f);
                s.height = new StyleLength(54f);
                s.flexShrink = new StyleFloat(0f);
                s.marginLeft = new StyleLength(8f);
                s.borderLeftWidth = s.borderRightWidth = s.borderTopWidth = s.borderBottomWidth = new StyleFloat(1f);
                var line = new StyleColor(new Color(1f, 1f, 1f, 0.18f));
                s.borderLeftColor = s.borderRightColor = s.borderTopColor = s.borderBottomColor = line;
                ChatLook.Radius(s, 8f);
                s.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
                s.backgroundColor = new StyleColor(ChatLook.Field);
            }
            pics.Add(_fbThumb);
            fb.Add(pics);

            // The note and status labels start empty and wrap; their text is set elsewhere.
            _fbNote = ChatLook.Text("", 11f, ChatLook.Muted, bold: false);
            _fbNote.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            _fbNote.style.flexShrink = new StyleFloat(1f);
            _fbNote.style.marginTop = new StyleLength(8f);
            fb.Add(_fbNote);

            _fbStatusLabel = ChatLook.Text("", 12f, ChatLook.Muted, bold: false);
            _fbStatusLabel.name = "fmllm-feedback-status";
            _fbStatusLabel.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            _fbStatusLabel.style.flexShrink = new StyleFloat(0f);
            _fbStatusLabel.style.marginTop = new StyleLength(6f);
            fb.Add(_fbStatusLabel);

            // --- the three ways out, in the panel's own type and colour ---
            var bar = new VisualElement();
            bar.style.flexDirection = FlexDirection.Row;
            bar.style.alignItems = Align.Center;
            bar.style.flexShrink = new StyleFloat(0f);
            bar.style.marginTop = new StyleLength(8f);
            // View log, Cancel and Send call ViewLog, CloseFeedback and SendFeedback. The growing
            // spacer between them pushes Cancel and Send to the right edge.
            _fbView = ChatLook.Pill(Lang.T("查看将发送的日志", "View the log to send"),
                ViewLog, ChatLook.Neutral, ChatLook.NeutralHover, 12f, 15f);
            _fbView.name = "fmllm-feedback-view";
            _fbView.style.minHeight = new StyleLength(30f);
            // this one gives ground before the cancel and send buttons do
            _fbView.style.flexShrink = new StyleFloat(1f);
            _fbView.tooltip = Lang.T("把将要附上的日志整理出来，用记事本打开，发之前可以先看全文",
                "Builds the log that would be attached and opens it in Notepad, so you can read all of it first");
            bar.Add(_fbView);
            var spacer = new VisualElement();
            spacer.style.flexGrow = new StyleFloat(1f);
            bar.Add(spacer);
            _fbCancel = ChatLook.Pill(Lang.T("取消", "Cancel"), CloseFeedback,
                ChatLook.Neutral, ChatLook.NeutralHover, 13f, 15f);
            _fbCancel.name = "fmllm-feedback-cancel";
            _fbCancel.style.minHeight = new StyleLength(30f);
            _fbCancel.style.marginLeft = new StyleLength(6f);
            _fbCancel.style.flexShrink = new StyleFloat(0f);
            bar.Add(_fbCancel);
            _fbSend = ChatLook.Pill(Lang.T("发送", "Send"), SendFeedback,
                ChatLook.Accent, new Color(0.33f, 0.57f, 0.98f, 1f), 13f, 15f);
            _fbSend.name = "fmllm-feedback-send";
            _fbSend.style.minHeight = new StyleLength(30f);
            _fbSend.style.marginLeft = new StyleLength(6f);
            _fbSend.style.flexShrink = new StyleFloat(0f);
            _fbSend.style.unityFontStyleAndWeight = new StyleEnum<FontStyle>(FontStyle.Bold);
            bar.Add(_fbSend);
            fb.Add(bar);

            return fb;
        }

        /// <summary>A text field with its visuals laid on by hand, which holds the
        /// game's keyboard off while it has focus.</summary>
        static TextField FeedbackField(string name, bool multiline, int maxLength)
        {
            var tf = new TextField { name = name };
            tf.multiline = multiline;
            // the field decides what counts as it types
            try { tf.maxLength = maxLength; } catch { }
            // focusing a field selects nothing
            try
            {
                // Both select-all flags are set inside one try. If either throws, a warning is
                // logged and the field is still built without that setting.
                tf.selectAllOnFocus = false;
                tf.selectAllOnMouseUp = false;
            }
            catch (Exception ex) { Plugin.L.LogWarning($"Feedback field select-all: {ex.Message}"); }
            if (multiline)
            {
                try
                {
                    // Only the multiline editor gets a scroller, shown only when its text
                    // overflows.
                    tf.verticalScrollerVisibility = ScrollerVisibility.Auto;
                }
                catch (Exception ex)
                {
                    Plugin.L.LogWarning($"Feedback field scroller: {ex.Message}");
                }
            }
            ChatLook.Margin0(tf.style);
            // Normal white-space lets the multiline editor wrap long lines instead of scrolling
            // sideways.
            if (multiline) tf.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            try
            {
                // The box look goes on textInput, the inner element that draws the editable area,
                // not on the outer field. Its minimum height is 40 for multiline and 28 for
                // single-line fields.
                var ti = tf.textInput;
                ti.style.flexGrow = new StyleFloat(1f);
                ti.style.backgroundColor = new StyleColor(ChatLook.Field);
                ti.style.color = new StyleColor(ChatLook.Ink);
                ti.style.minHeight = new StyleLength(multiline ? 40f : 28f);
                ChatLook.Pad(ti.style, 9f, 5f);
                ChatLook.Radius(ti.style, 8f);
                ti.style.borderLeftWidth = ti.style.borderRightWidth = ti.style.borderTopWidth = ti.style.borderBottomWidth = new StyleFloat(1f);
                var line = new StyleColor(new Color(1f, 1f, 1f, 0.1f));
                ti.style.borderLeftColor = ti.style.borderRightColor = ti.style.borderTopColor = ti.style.borderBottomColor = line;
                ti.style.fontSize = new StyleLength(13f);
                ti.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
                if (multiline) ti.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.UpperLeft);
            }
            catch (Exception ex) { Plugin.L.LogWarning($"Feedback field styling: {ex.Message}"); }
            // caret clamp and keyboard capture, all on TrickleDown
            tf.RegisterCallback<KeyDownEvent>(DelegateSupport.ConvertDelegate<EventCallback<KeyDownEvent>>(
                new Action<KeyDownEvent>(_ => { ClampField(tf); KeyboardBlock.Refresh(); })), TrickleDown.TrickleDown);
            // Each field turns KeyboardBlock on when it gains focus and off when it loses it. The
            // key-down handler above clamps the caret and refreshes the block on every key. All
            // three are registered for the trickle-down phase, so they run before handlers on the
            // field itself.
            tf.RegisterCallback<FocusInEvent>(DelegateSupport.ConvertDelegate<EventCallback<FocusInEvent>>(
                new Action<FocusInEvent>(_ => KeyboardBlock.On())), TrickleDown.TrickleDown);
            tf.RegisterCallback<FocusOutEvent>(DelegateSupport.ConvertDelegate<EventCallback<FocusOutEvent>>(
                new Action<FocusOutEvent>(_ => KeyboardBlock.Off())), TrickleDown.TrickleDown);
            // The caller places the field and adds any size settings; FeedbackField sets only its
            // look and behaviour.
            return tf;
        }

        /// <summary>Scroll the report editor when the pointer is over it while the
        /// pane is open, and claim the wheel; anywhere else the event passes.</summary>
        static bool FeedbackWheel(WheelEvent e)
        {
            // A false result leaves the wheel to other handlers; this happens when the pane is
            // closed or the editor has not been built.
            if (!_fbOpen || _fbText == null) return false;
            try
            {
                var p = new Vector2(e.mousePosition.x, e.mousePosition.y);
                // The pointer position and worldBound are both in panel coordinates. Outside the
                // editor the event passes untouched.
                if (!_fbText.worldBound.Contains(p)) return false;
                // Finds the first ScrollView inside the TextField. If there is none, the wheel is
                // still claimed but nothing scrolls.
                var sv = _fbText.Q<ScrollView>();
                if (sv != null)
                {
                    var sc = sv.verticalScroller;
                    // Each notch scrolls delta.y times 20, capped at 400 either way, and the
                    // result stays within the scroller's range. For example, delta.y 3 moves 60,
                    // while delta.y 30 gives 600, which is capped at 400.
                    sc.value = UnityEngine.Mathf.Clamp(sc.value + UnityEngine.Mathf.Clamp(e.delta.y * 20f, -400f, 400f), sc.lowValue, sc.highValue);
                }
            }
            catch (Exception ex) { Plugin.L.LogWarning($"Feedback wheel: {ex.Message}"); }
            // Reached after a successful hit test or after any exception inside the try, so an
            // error still claims the wheel.
            return true;
        }

        /// <summary>Put the caret and selection back inside the value.</summary>
        static void ClampField(TextField tf)
        {
            try
            {
                // A null value counts as length 0, so both indices are then clamped to 0.
                int len = tf.value?.Length ?? 0;
                int c = tf.cursorIndex, s = tf.selectIndex;
                // Only out-of-range indices trigger a fix; a valid selection is left alone. For
                // example, with "abc" (length 3), cursor 5 and select 2, this calls SelectRange(3,
                // 2).
                if (c > len || s > len || c < 0 || s < 0)
                    tf.SelectRange(Math.Clamp(c, 0, len), Math.Clamp(s, 0, len));
            }
            catch { }
        }

        /// <summary>A check box that is not a game toggle: a rounded square with an
        /// inner dot when it is down, and a label beside it.</summary>
        static Button CheckRow(string name, string text, Action onClick, out VisualElement box, out Label label)
        {
            // A Button makes the whole row clickable. Its text is empty because the content is the
            // box and label added as children.
            var b = new Button(DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(onClick)) { name = name, text = "" };
            var s = b.style;
            ChatLook.NoBorder(s);
            ChatLook.Margin0(s);
            ChatLook.Pad(s, 2f, 2f);
            ChatLook.Radius(s, 8f);
            // The row is transparent at rest; Hover below switches it to a faint white under the
            // pointer.
            s.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0f));
            s.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
            s.alignItems = new StyleEnum<Align>(Align.Center);
            s.justifyContent = new StyleEnum<Justify>(Justify.FlexStart);

            // The box is returned through out so SetCheck can restyle it. No border colour is set
            // here, so the box has no colour until SetCheck runs.
            box = new VisualElement();
            {
                var bs = box.style;
                bs.width = new StyleLength(14f);
                bs.height = new StyleLength(14f);
                bs.flexShrink = new StyleFloat(0f);
                bs.marginRight = new StyleLength(7f);
                bs.borderLeftWidth = bs.borderRightWidth = bs.borderTopWidth = bs.borderBottomWidth = new StyleFloat(2f);
                ChatLook.Radius(bs, 3f);
                bs.alignItems = new StyleEnum<Align>(Align.Center);
                bs.justifyContent = new StyleEnum<Justify>(Justify.Center);
                // The 6-by-6 dot is centred by the box's alignment. SetCheck shows or hides it by
                // treating it as the box's first child.
                var dot = new VisualElement();
                var ds = dot.style;
                ds.width = new StyleLength(6f);
                ds.height = new StyleLength(6f);
                dot.style.backgroundColor = new StyleColor(Color.white);
                ChatLook.Radius(dot.style, 1f);
                box.Add(dot);
            }
            b.Add(box);

            label = ChatLook.Text(text, 12f, ChatLook.Ink, false);
            label.style.flexShrink = new StyleFloat(1f);
            label.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            b.Add(label);

            ChatLook.Hover(b, new Color(0f, 0f, 0f, 0f), new Color(1f, 1f, 1f, 0.05f));
            return b;
        }

        /// <summary>Light the box, show or hide its dot, and dim the row when it
        /// cannot be changed.</summary>
        static void SetCheck(VisualElement box, bool on, bool enabled)
        {
            // A null box is ignored, so a check row that was never built causes no error.
            if (box == null) return;
            var s = box.style;
            // On: accent border, accent fill and visible dot. Off: muted border, clear fill and
            // hidden dot.
            var c = new StyleColor(on ? ChatLook.Accent : ChatLook.Muted);
            s.borderLeftColor = s.borderRightColor = s.borderTopColor = s.borderBottomColor = c;
            s.backgroundColor = new StyleColor(on ? ChatLook.Accent : new Color(0f, 0f, 0f, 0f));
            if (box.hierarchy.childCount > 0)
                box.hierarchy.ElementAt(0).style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            // The parent is the row Button from CheckRow, so the whole row fades to 0.45 when it
            // cannot be changed. This changes only the look; the click handlers in
            // BuildFeedbackBlock make their own checks.
            var row = box.parent;
            if (row != null) row.style.opacity = new StyleFloat(enabled ? 1f : 0.45f);
        }

    }
}

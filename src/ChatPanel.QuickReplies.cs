using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.Interop;
using SI.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;


// Chat panel: pop-out bridge, quick replies, scroll watch and update notice.
internal static partial class ChatPanel {
    // Take pop-out draft back into game input box.
    private static string PopoutDraftIn(string text) {
        // Draft text is only taken back once the pop-out phase is back at its default value; in
        // any other phase it is refused.
        if (Pop.Phase != default) return "not back";
        // A false answer from TakeDraft at the current pop-out clock time refuses the draft as
        // "not now", before the text is even cleaned.
        if (!Pop.TakeDraft(PopClock.Now)) return "not now";
        string draft = PopoutDraft.Clean(text);
        if (draft.Length == 0) return "empty";
        if (_input == null) return "no box";
        try {
            // The draft is merged with whatever the game's box already holds rather than replacing
            // it, so text typed in the game in the meantime is kept.
            _input!.value = PopoutDraft.Merge(_input!.value, draft);
            // The counter is set only after the box has its new value; QuickEdit sets the same 3
            // after it fills the box.
            _cursorToEndFrames = 3;
        } catch (System.Exception ex) {
            Plugin.L.LogWarning($"Pop-out draft: {ex.Message}");
            return "error";
        }
        // Only the length is logged, not the draft text itself.
        Plugin.L.LogInfo($"Pop-out: {draft.Length} unsent characters of the window's box are back in the game's input box");
        return "ok";
    }

    // Forward Contract/End/Update actions to the same code paths as the in-game buttons.
    private static string PopoutAct(string what) {
        if (!PoppedOut) return "not out";
        switch (what) {
            case "contract":
                // Only the contract action is refused while busy; end and update go through
                // regardless.
                if (_busy) return "busy";
                SendContract();
                return "ok";
            case "end":
                EndButton();
                return "ok";
            case "update":
                // Begin returns null when it starts; any other string is passed back as the
                // reason.
                return UpdateFlow.Begin("chat") ?? "ok";
            default:
                return "unknown action";
        }
    }

    // Let the pop-out send a message with normal rules.
    private static string PopoutSubmit(string text) {
        if (!PoppedOut) return "not out";
        if (_busy) return "busy";
        text ??= "";
        // Text is clipped to 2000 characters before the normal rules run, e.g. a 2500-character
        // message sends only its first 2000.
        if (text.Length > 2000) text = text.Substring(0, 2000);
        string r = SubmitText(text);
        // On a blocked send the game's box is emptied as well, and any failure doing so is ignored
        // so the reply still reaches the window.
        if (r.StartsWith("blocked")) {
            try { if (_input != null) _input!.value = ""; } catch { }
        }
        return r;
    }


    // /popout/bg: the background setting walked as opening (step=enter) and closing (step=leave) a
    // window do, without moving the column. set=0|1 first writes it, as the visitor might meanwhile.
    private static string PopoutTest(string path, Dictionary<string, string> q) {
        try {
            string set = q.Get("set"), step = q.Get("step");
            if (step.Length > 0 && step != "enter" && step != "leave") return Json.Err(path + ": step=enter|leave");
            if (set.Length > 0) Application.runInBackground = set == "1";
            bool was = Application.runInBackground;
            bool? to = step == "enter" ? Pop.EnterBackground(was) : step == "leave" ? Pop.LeaveBackground(was) : null;
            // As in EnterOut and LeaveOut, a null answer leaves the setting alone.
            if (to.HasValue) Application.runInBackground = to.Value;
            return Json.Ok(new Dictionary<string, object> {
                ["step"] = step, ["was"] = was, ["written"] = to, ["now"] = SafeBackground(), ["saved"] = Pop.SavedBackground,
            });
        } catch (Exception e) { return Json.Err(path + ": " + e.Message); }
    }

    // State of the pop-out, for diagnostics.
    private static Dictionary<string, object> PopoutStateDict() {
        return new Dictionary<string, object> {
            ["phase"] = Pop.Phase.ToString().ToLowerInvariant(),
            ["hidden"] = _popHidden, ["keyboardBlock"] = KeyboardBlock.Active, ["runInBackground"] = SafeBackground(),
            ["savedRunInBackground"] = Pop.SavedBackground,
            ["fab"] = _fab?.text ?? "", ["rootDisplay"] = _root == null ? "" : _root!.style.display.value.ToString(),
            ["reserved"] = ChatReserve.Active, ["caps"] = UpdateFlow.ServiceCapsSeen,
        };
    }

    /// <summary>
    /// Any exception while reading runInBackground reads as false.
    /// </summary>
    private static bool SafeBackground() { try { return Application.runInBackground; } catch { return false; } }

    // State of the latest 150 messages to show pop-out.
    private static Dictionary<string, object> PopoutView() {
        // The window gets at most the last 150 lines, e.g. 400 lines start at 250 and 90 lines
        // start at 0.
        int from = Math.Max(0, Transcript.Count - PopoutLinesCache.MaxLines);
        // The cache key includes the start index and the UI language, so a language switch or a
        // moved window rebuilds the lines.
        return PopoutViewWith(LinesCache.Get(PopoutLinesCache.Key(Transcript, from, Lang.Ui), PopClock.Now, () => PopoutLines(from)));
    }

    // The window's lines, from `from` to the end of the transcript.
    private static List<object> PopoutLines(int from) {
        var lines = new List<object>();
        for (int i = from; i < Transcript.Count; i++) {
            string ln = Transcript[i];
            // Only the full-width colon '：' separates speaker and text; an ASCII ':' does not
            // split the line.
            int c = ln.IndexOf('：');
            // A colon at index 0, or none at all, leaves the speaker empty and keeps the whole
            // line as text, e.g. "A：hi" gives "A" and "hi".
            string who = c > 0 ? ln.Substring(0, c) : "";
            string text = c > 0 ? ln.Substring(c + 1) : ln;
            PopoutLine.Classify(who, out string kind, out string group);
            // Lines of kind "native" count as the player's own, the same as "me".
            bool me = kind == "me" || kind == "native";
            // System lines lose their bracketed parts, and the stripped text feeds "text", "shown"
            // and the note name alike.
            string shownText = kind == "sys" ? ChatLook.StripParens(text) : text;
            var item = new Dictionary<string, object> {
                ["i"] = i, ["kind"] = kind, ["group"] = group,
                ["name"] = kind == "sys" ? "" : ChatLook.ShownName(who, me),
                ["text"] = shownText,
                // The text as it is shown.
                ["shown"] = PopoutLine.Shown(kind, shownText),
            };
            // System lines carry the name of their note.
            if (kind == "sys") item["note"] = PopoutLine.NoteName(shownText);
            // Lines from other speakers carry their name color and an initial badge.
            if (!me && kind != "sys") {
                item["avatar"] = ChatLook.WhoInitial(who);
                item["color"] = HexOf(ChatLook.NameColor(who));
            }
            lines.Add(item);
        }
        return lines;
    }

    // 把已经取到的行合成一份窗口状态。
    private static Dictionary<string, object> PopoutViewWith(List<object> lines) {
        string? typing = null;
        string typingAvatar = "", typingColor = "";
        try {
            if (_typing != null) {
                // Someone is answering but no Label child was found: the row shows "…".
                typing = "…";
                for (int k = 0; k < _typing!.hierarchy.childCount; k++) {
                    var l = _typing!.hierarchy.ElementAt(k).TryCast<Label>();
                    // The first Label child wins; a Label with null text also shows "…".
                    if (l != null) { typing = l!.text ?? "…"; break; }
                }
                typingAvatar = ChatLook.WhoInitial(_typingWho);
                typingColor = HexOf(ChatLook.NameColor(_typingWho));
            }
        } catch { typing ??= "…"; }

        // Window mirrors the same three-option target row via whatever buttons we're showing.
        var targets = new List<object>();
        foreach (var pair in TargetButtons) {
            bool shown = true;
            // A button whose style cannot be read counts as shown.
            try { shown = pair.Value.style.display.value != DisplayStyle.None; } catch { }
            targets.Add(new Dictionary<string, object> {
                ["key"] = pair.Key, ["text"] = pair.Value.text, ["shown"] = shown, ["on"] = pair.Key == Target,
            });
        }

        bool contractShown = false;
        try { contractShown = _contractBtn != null && _contractBtn!.style.display.value != DisplayStyle.None; } catch { }

        Dictionary<string, object>? upd = null;
        // The update entry is sent only while the button is attached to a panel; otherwise
        // "update" stays null.
        try { if (_updBtn != null && _updBtn!.panel != null) upd = new Dictionary<string, object> { ["text"] = _updBtn!.text, ["important"] = UpdateFlow.Important }; } catch { }

        bool exclusive = false;
        try { exclusive = Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen; } catch { }

        // Avatar, its color and the subtitle come from the title.
        string avatar = "?", avatarColor = HexOf(ChatLook.PlayerName), subtitle = "";
        try {
            string style, came, shown;
            UnityEngine.Color col;
            bool therapyDone, therapyActive;
            string therapyState;
            LookNow(_title?.text ?? "", out style, out came, out shown, out col, out therapyDone, out therapyActive, out therapyState);
            avatar = shown;
            avatarColor = HexOf(col);
            subtitle = LookSubtitle(style, came);
        } catch { }

        // Phase is lowercased the same way as in PopoutStateDict, so both report the same words.
        return new Dictionary<string, object> {
            ["phase"] = Pop.Phase.ToString().ToLowerInvariant(), ["lang"] = Lang.En ? "en" : "zh", ["uiLang"] = Lang.Ui,
            ["title"] = _title?.text ?? "", ["sub"] = _sub?.text ?? "",
            ["lines"] = lines, ["typing"] = typing,
            ["target"] = Target, ["targets"] = targets,
            ["contract"] = contractShown, ["busy"] = _busy,
            ["update"] = upd, ["serviceAlive"] = ServiceAlive, ["serviceBusy"] = ServiceBusy, ["exclusive"] = exclusive,
            ["strings"] = PopoutStrings.Window(),
            ["subtitle"] = subtitle, ["avatar"] = avatar, ["avatarColor"] = avatarColor, ["bindMode"] = BindMode,
            ["typingAvatar"] = typingAvatar, ["typingColor"] = typingColor,
            ["quick"] = _quickItems.ToList(),
        };
    }

    // Unity color to CSS hex for the window.
    private static string HexOf(UnityEngine.Color c) =>
        "#" + ((int)Math.Round(c.r * 255f)).ToString("X2")
           + ((int)Math.Round(c.g * 255f)).ToString("X2")
           + ((int)Math.Round(c.b * 255f)).ToString("X2");

    // What the strip currently holds, for the UI test reading what the player actually sees.
    internal static IReadOnlyList<string> QuickItems => _quickItems;

    // Insert the strip between content and input row, hidden until suggestion shows.
    private static void AttachQuick(VisualElement row) {
        _quick = new VisualElement { name = "fmllm-quick" };
        var qs = _quick.style;
        qs.flexDirection = FlexDirection.Column;
        qs.flexShrink = 0f;
        qs.marginTop = 6f;
        qs.display = DisplayStyle.None;
        // The strip goes just before the input row so it sits above it; if the row is not a direct
        // child of the root, the strip is appended at the end.
        int idx = _root!.IndexOf(row);
        if (idx < 0) _root.Add(_quick);
        else _root.Insert(idx, _quick);
        // Starting with no items, this leaves the strip hidden.
        RenderQuick(sticky: false);
    }

    // Where the input field is anchored: the quick strip while it sits directly in the root,
    // otherwise the input row.
    private static VisualElement InputAnchor() =>
        (_quick != null && _root != null && _quick!.parent != null && _quick.parent.Pointer == _root.Pointer)
            ? _quick! : _row!;

    // Show quick replies from the raw suggestion text; returns "shown" or why not.
    public static string QuickSuggest(long answeredId, uint uid, string raw, string accept = "") {
        var items = QuickReplyCore.Items(raw);
        // The newest message id is _nextId - 1; the core checks, including an empty input box,
        // decide first.
        string why = QuickReplyCore.WhyNot(answeredId, _nextId - 1, uid, ContextUid,
            string.IsNullOrEmpty(_input?.value), QuickReplyCore.LastNonSystem(Transcript), _fbOpen, items.Count, _quickEndedThrough);
        // The on-screen check runs only after the core checks pass, so a core reason is the one
        // reported.
        if (why.Length == 0 && (_root == null || _scroll == null || _quick == null || !ShownNow()))
            why = "the column is not on screen";
        if (why.Length == 0 && _typing != null) why = "the other side is answering";
        _quickWhy = why;
        if (why.Length > 0) {
            Plugin.L.LogInfo($"Quick replies not shown: {why}");
            return why;
        }
        // Measured before rendering, because adding the strip changes the layout and would move
        // the bottom.
        bool wasAtBottom = AtBottom();
        _quickItems.Clear();
        _quickItems.AddRange(items);
        // Items are replaced whole; the accept index is recomputed for the new item count.
        _quickAccept = QuickReplyCore.AcceptIndex(accept, items.Count);
        _quickShownTotal++;
        RenderQuick(sticky: wasAtBottom);
        Plugin.L.LogInfo($"Quick replies shown ({items.Count})");
        return "shown";
    }

    // The end of a talk clears the suggestion.
    internal static void QuickTalkEnded() {
        // Max keeps the ended-through mark from ever moving back.
        _quickEndedThrough = Math.Max(_quickEndedThrough, _nextId - 1);
        QuickClear("the talk ended");
    }

    // Take the strip away, wherever it is, for whatever reason (every clearing says why).
    internal static void QuickClear(string why = "") {
        // The accept index is reset even when nothing is shown, before the early return.
        _quickAccept = -1;
        if (_quickItems.Count == 0) return;
        bool wasAtBottom = false;
        // The scroll view may be gone at this point; any failure leaves wasAtBottom false.
        try { wasAtBottom = _scroll != null && AtBottom(); } catch { }
        _quickItems.Clear();
        if (why.Length > 0) _quickWhy = "cleared: " + why;
        RenderQuick(sticky: wasAtBottom);
    }

    // Rebuild the strip from the items in front of it.
    private static void RenderQuick(bool sticky) {
        if (_quick == null) return;
        try {
            _quick!.Clear();
            // With no items the strip is hidden and sticky is ignored.
            if (_quickItems.Count == 0) { _quick!.style.display = DisplayStyle.None; return; }
            var head = ChatLook.Text(Lang.T("快捷回复 · 点一下就发出去", "Quick replies · click one to send it", "빠른 답장 · 누르면 바로 전송됩니다"), 11, ChatLook.Muted);
            head.style.marginBottom = 2f;
            head.style.whiteSpace = WhiteSpace.NoWrap;
            head.style.overflow = Overflow.Hidden;
            head.style.textOverflow = TextOverflow.Ellipsis;
            _quick.Add(head);
            // The strip spans the whole column (bubble width plus the avatar gutter and the
            // action buttons), but a suggestion wraps at one bubble's width.
            float wrapAt = ChatLook.BubbleMax + 76f - 46f - 6f;
            for (int i = 0; i < _quickItems.Count; i++) {
                // Each click handler captures its own copy of the index; the loop variable itself
                // is shared by the closures.
                int idx = i;
                var raw = _quickItems[i];
                var whole = new VisualElement();
                whole.style.flexDirection = FlexDirection.Row;
                whole.style.alignItems = Align.Stretch;
                whole.style.marginTop = i == 0 ? 0f : 4f;
                whole.style.flexShrink = 0f;
                var btn = ChatLook.Pill(raw, () => QuickPick(idx), ChatLook.QuickBlueSoft,
                    new Color(ChatLook.QuickBlue.r, ChatLook.QuickBlue.g, ChatLook.QuickBlue.b, 0.34f), 13, 12);
                btn.name = "fmllm-quick-" + i;
                btn.tooltip = raw;
                var bs = btn.style;
                bs.flexGrow = 1f; bs.flexShrink = 1f; bs.minWidth = 0f;
                bs.whiteSpace = WhiteSpace.Normal;
                bs.unityTextAlign = TextAnchor.MiddleLeft;
                ChatLook.Pad(bs, 10f, 5f);
                bs.overflow = Overflow.Hidden;
                // Outlined rather than another filled pill: a suggestion is answered by taking it,
                // not by pressing a toggle, and seven filled blue pills read as seven buttons.
                bs.borderLeftWidth = bs.borderRightWidth = bs.borderTopWidth = bs.borderBottomWidth = 1;
                var edge = new StyleColor(new Color(ChatLook.QuickBlue.r, ChatLook.QuickBlue.g, ChatLook.QuickBlue.b, 0.55f));
                bs.borderLeftColor = bs.borderRightColor = bs.borderTopColor = bs.borderBottomColor = edge;
                // Same measure as the bubbles above: a long suggestion wraps instead of being cut.
                float btnH = Math.Min(54f, ChatLook.EstimateHeight(raw, wrapAt - 20f, 13, 18)) + 10f;
                bs.minHeight = btnH;
                bs.maxHeight = 64f;
                whole.Add(btn);
                // Puts the line in the input box rather than sending it, so it can be changed first.
                var edit = ChatLook.Pill(Lang.T("改", "Edit", "수정"), () => QuickEdit(idx), ChatLook.Neutral, ChatLook.NeutralHover, 12, 12);
                edit.name = "fmllm-quick-edit-" + i;
                edit.tooltip = Lang.T("放进输入框，改一改再发", "Put it in the input box and change it before sending", "입력창에 넣고 고친 뒤 보냅니다");
                edit.style.marginLeft = 4f;
                edit.style.flexShrink = 0f;
                edit.style.minWidth = 42f;
                edit.style.whiteSpace = WhiteSpace.NoWrap;
                whole.Add(edit);
                _quick.Add(whole);
            }
            _quick.style.display = DisplayStyle.Flex;
            // Sticking is requested only when there are items to show.
            if (sticky) _stickFrames = 8;
        } catch (System.Exception ex) { Plugin.L.LogWarning($"Quick replies draw failed: {ex.Message}"); }
    }

    // Send the shown suggestion at 'i' (click or Enter).
    internal static string QuickPick(int i) {
        if (i < 0 || i >= _quickItems.Count) return "no such suggestion";
        // The text is read first because QuickClear empties the list.
        var text = _quickItems[i];
        // Read before QuickClear, which resets the accept index to -1.
        bool accept = QuickReplyCore.IsAccept(i, _quickAccept);
        QuickClear("picked");
        Plugin.L.LogInfo($"Quick reply picked: {text}" + (accept ? " (accept)" : ""));
        return SubmitText(text, accept);
    }

    // Line into editable box for player to fix, then send.
    private static void QuickEdit(int i) {
        if (i < 0 || i >= _quickItems.Count || _input == null) return;
        var text = _quickItems[i];
        // Cleared with "edit" before the box is filled; otherwise QuickTick would clear it later
        // as "typing".
        QuickClear("edit");
        _input!.value = text;
        try { _input!.Focus(); } catch { }
        // The same three frames as used when a draft comes back from the pop-out.
        _cursorToEndFrames = 3;
    }

    // Hiding as soon as typing begins.
    private static void QuickOnKey(KeyDownEvent e) {
        if (_quickItems.Count == 0) return;
        // Backspace and Delete count as typing, even though they carry no character.
        bool del = e.keyCode == KeyCode.Backspace || e.keyCode == KeyCode.Delete;
        if (QuickReplyCore.IsTypingKey(e.character, del)) QuickClear("typing");
    }

    private static void QuickTick() {
        // This catches text that reaches the box without a key event, such as a paste or a value
        // set from code.
        if (_quickItems.Count == 0 || _input == null) return;
        try {
            // Anything in the box ends the strip's reason to exist.
            if (!string.IsNullOrEmpty(_input!.value)) QuickClear("typing");
        } catch { }
    }

    // What the players see of the strip, for the UI test.
    internal static Dictionary<string, object> QuickState() => new Dictionary<string, object> {
        ["items"] = _quickItems.ToList(), ["why"] = _quickWhy, ["shownTotal"] = _quickShownTotal,
        ["accept"] = _quickAccept,
        ["strip"] = _quick != null && Alive(_quick) ? UiTracker.Fmt(_quick.worldBound) : "",
    };

    // The content container may shrink only while the scroll fix is off.
    internal static void StyleContent(ScrollView sc) => sc.contentContainer.style.flexShrink = ScrollFixOff ? 1f : 0f;

    // The bottom of the last row in the scroll content.
    private static float LastRowBottom() {
        var content = _scroll!.contentContainer;
        int n = content.hierarchy.childCount;
        if (n == 0) return 0f;
        // Only the last child's yMax counts, so rows must stack top to bottom; an empty content
        // gives 0.
        return content.hierarchy.ElementAt(n - 1).layout.yMax;
    }

    // Set the scroller's high value directly (for UI tests).
    internal static void DebugSetHigh(float hi) {
        try { if (_scroll != null) _scroll.verticalScroller.highValue = hi; } catch { }
    }

    // Check that the scroller's range still reaches the last row, and put it right when it lags.
    private static void TickScrollWatch() {
        if (ScrollFixOff || _scroll == null || _root == null) return;
        try {
            // While hidden or during feedback the layout is not measured, so nothing is corrected.
            if (!ShownNow() || _fbOpen) return;   // hidden or giving feedback; nothing to measure
            float vp = _scroll.contentViewport.layout.height;
            float need = ChatScrollMath.Needed(LastRowBottom(), vp);
            var sv = _scroll.verticalScroller;
            if (!ChatScrollMath.Stale(sv.highValue, need)) return;
            float old = sv.highValue;
            _scrollStale++;
            sv.highValue = need;
            // A pinned view follows the new bottom; otherwise the position is only clamped into
            // the new range.
            if (_pinned) sv.value = need;
            else if (sv.value > need) sv.value = need;
            // The warning is logged at most once per 60 s of real time, while _scrollStale still
            // counts every correction.
            if (Time.realtimeSinceStartup - _scrollStaleLogAt >= 60f) {
                _scrollStaleLogAt = Time.realtimeSinceStartup;
                Plugin.L.LogWarning($"Chat scroll range was stale ({old:F0}, the rows need {need:F0}); put right (#{_scrollStale}, pinned {_pinned})");
            }
        } catch { }
    }

    // Bring update news from the updater to the UI.
    private static void TickUpdate() {
        try {
            // The updater only sets the flag; the announcement happens here.
            if (Updater.AnnouncePending) {
                // The flag is cleared before OnFound, so a throwing OnFound does not repeat the
                // announcement every tick.
                Updater.AnnouncePending = false;
                UpdateFlow.OnFound(Updater.AnnounceFromStartup);
            }
            // Rebuild the notice when it is marked dirty; otherwise refresh the banner every 30 frames.
            if (UpdateFlow.UiDirty) {
                UpdateFlow.UiDirty = false;
                _updateNote = UpdateNoteText();
                if (_root != null) ApplyUpdateNotice();
            } else if (_banner != null && Time.frameCount % 30 == 3) RefreshBanner();
        } catch (Exception ex) { Plugin.L.LogWarning($"Update notice: {ex.Message}"); }
    }

    // Post the auto-update notice in the chat once it can be delivered.
    private static void TickAutoUpdateNotice() {
        try {
            // The pending flag is cleared only when DeliverAutoNotice reports the notice
            // delivered, so it is retried on later ticks.
            if (UpdateLogic.DeliverAutoNotice(UpdateFlow.AutoNoticePending,
                ShownNow() && _scroll != null, _deferClear,
                () => Say("系统", UpdateLogic.AutoUpdateNotice(Lang.En)))) UpdateFlow.AutoNoticePending = false;
        } catch (Exception ex) { Plugin.L.LogWarning($"AutoUpdate notice: {ex.Message}"); }
    }

    private static string UpdateNoteText() {
        UpdateLogic.Machine m = UpdateFlow.M;
        // Order of precedence: an update in progress, then an installed version waiting for
        // restart, then an announced one.
        if (m.State != UpdateLogic.Phase.Idle) return UpdateLogic.StatusLine(m, Lang.En);
        string pend = Updater.Pending();
        if (pend.Length > 0) return Lang.T($"已更新到 {pend}，重启游戏生效", $"Updated to {pend}; restart the game to use it", $"업데이트 완료 ({pend}): 게임을 다시 시작하면 적용됩니다");
        if (!UpdateFlow.Announced) return "";
        string v = Updater.Latest;
        string head = UpdateFlow.Important ? Lang.T($"重要更新 {v}", $"Important update {v}", $"중요 업데이트 {v}") : Lang.T($"有新版 {v}", $"Version {v} is out", $"{v} 버전 출시");
        string? why = UpdateFlow.NotUpdatable();
        return why == null ? head : head + Lang.T("：", ": ") + why;
    }

    private static UnityEngine.Color NoteColor() {
        UpdateLogic.Machine m = UpdateFlow.M;
        // A finished run shows green unless the service never came.
        if (m.State == UpdateLogic.Phase.Done)
            return m.Result == UpdateLogic.Outcome.ServiceDidNotCome ? Warm : new UnityEngine.Color(0.45f, 0.85f, 0.55f, 1f);
        if (m.State != UpdateLogic.Phase.Idle) return Warm;
        if (Updater.Pending().Length > 0) return new UnityEngine.Color(0.45f, 0.85f, 0.55f, 1f);
        if (!UpdateFlow.Important) return Warm;
        return new UnityEngine.Color(1f, 0.42f, 0.38f, 1f);
    }

    // Text, colors and kind of the chat button, from the update state.
    private static (string Text, UnityEngine.Color BG, UnityEngine.Color Hover, string Kind) FabLook() {
        UpdateLogic.Machine m = UpdateFlow.M;
        if (m.Running) return (Lang.T("AI 对话 · 更新中", "AI Chat · updating"), Warm, WarmHover, "run");
        if (m.State == UpdateLogic.Phase.Failed) return (Lang.T("AI 对话 · 更新失败", "AI Chat · update failed"), Warm, WarmHover, "fail");
        // "Done" covers a finished run with any result but UpToDate, or a shown note while an
        // installed version waits for restart.
        if ((m.State == UpdateLogic.Phase.Done && m.Result != UpdateLogic.Outcome.UpToDate) || (_updateNote.Length > 0 && Updater.Pending().Length > 0))
            return (Lang.T("AI 对话 · 已更新", "AI Chat · updated"), Green, GreenHover, "done");
        // Important has to be checked before the plain announced case, which would otherwise match
        // first.
        if (UpdateFlow.Announced && UpdateFlow.Important) return (Lang.T("AI 对话 · 重要更新", "AI Chat · important update"), Red, RedHover, "imp");
        if (UpdateFlow.Announced) return (Lang.T("AI 对话 · 有新版", "AI Chat · update"), Warm, WarmHover, "new");
        return (Lang.T("AI 对话", "AI Chat"), ChatLook.Accent, AccentHover, "");
    }

    // Put live subtitle on the same line as update button by making the bar a centered row.
    private static VisualElement SubtitleRow(Label sub) {
        var wrap = new VisualElement { name = "fmllm-subtitle-row", style = {
            flexDirection = FlexDirection.Row,
            alignItems = Align.Center,
        } };
        sub.style.flexShrink = 1f;
        // The subtitle takes the spare room in the row.
        sub.style.flexGrow = 1f;
        wrap.Add(sub);
        _updRow = wrap;
        // Clearing the button and its kind leaves the next update pass to create a fresh one.
        _updBtn = null;   // row was rebuilt, so the old button is gone
        _updBtnKind = "";
        return wrap;
    }
}

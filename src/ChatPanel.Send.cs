using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

internal static partial class ChatPanel
{
    /// <summary>
    /// Attach the chat to an in-game conversation card and start the conversation cycle: each player
    /// message becomes a reply option patched into the card, and each chosen option takes the next
    /// plugin line as its reply. Starting with a new person clears the screen.
    /// </summary>
    public static void AttachToCard(string name, ulong rootKey, string openingLine = "", uint uid = 0)
    {
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        if (_root == null)
        {
            Build();
        }
        if (_root == null)
        {
            return;
        }
        LeaveDirect("原生对话卡");
        // Same talk only when the caller's uid matches the resolved one, or the name matches and a
        // uid has already been resolved. A name match alone, with ContextUid still 0, counts as a
        // new talk and resets everything below.
        var newTalk = !(uid != 0 && uid == ContextUid
            || (name == _context && ContextUid != 0));
        if (newTalk)
        {
            _context = name;
            ContextKey = rootKey;
            ContextScreen = "QuickChatDynamicCard";
            ContextUid = 0;
            ContextKind = "";
            CardForget();
            // A staff card carries the GameObject's own identity (and the message in a spare slot),
            // not a member-of-staff row, so GameData can only learn this person's uid directly from
            // the conversation currently on the card — not from any cached read of it.
            _pendingProfile = rootKey != 0;
            if (GameData.Init() == "ok")
            {
                GameData.StartIndex(false);
            }
            ClearIfNewPerson(_context);
            if (_title != null)
            {
                _title.text = _context;
            }
            Plugin.L.LogInfo($"Chat attached to conversation card: '{name}' root=0x{rootKey:X}");
        }
        var wasShown = ShownNow();
        Show();
        SelfCheck.WarnOnce();
        // The greeting is shown when attaching again to the same talk, or when the panel was
        // hidden. A new talk arriving on a panel already on screen gets no greeting.
        if (!newTalk || !wasShown)
        {
            Say("系统", Lang.T($"（和{name}的谈话开始了：可以直接打字，插件会替你点最接近的选项；也可以照常点选项）", $"(Talk with {name} started: type freely and the plugin picks the closest option for you, or click the options as usual)", $"(대화 시작 · {name}: 자유롭게 입력하면 플러그인이 가장 가까운 선택지를 대신 골라 주며, 평소처럼 선택지를 직접 눌러도 됩니다)"));
            var openHint = AutoAttachHint.Take(Lang.En);
            if (openHint != null)
            {
                Say("系统", openHint);
            }
        }
        // The card's opening line is shown only for a new talk, so attaching again does not repeat
        // it.
        if (newTalk && openingLine.Length > 0)
        {
            Say($"对方（原生回应）", openingLine);
        }
    }

    private static void OnKey(KeyDownEvent e)
    {
        // Unity can leave the text cursor past the end of the text; TextField's own Backspace
        // handler asserts (cursorIndex <= text.Length) and zeroes — and so permanently breaks —
        // the field.
        ClampCursor();
        // Clamped before anything else reads the field, so no later handler sees a cursor past the
        // end.
        KeyboardBlock.Refresh();
        QuickOnKey(e);
        // Enter without Shift sends. Shift+Enter is let through so the player can write a newline.
        if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && !e.shiftKey)
        {
            Send();
            _newlineCheck = 2;
            e.StopPropagation();
            e.PreventDefault();
        }
        else if (!e.shiftKey && (e.character == '\n' || e.character == '\r'))
        {
            e.StopPropagation();
            e.PreventDefault();
        }
    }

    /// <summary>
    /// Unity's TextField handlers assert cursorIndex &lt;= text.Length and <b>themselves zero out</b>
    /// selectIndex/graphicalCursorPos when that is broken, then refuse to move the cursor. After
    /// which every movement keystroke even looks at the text (movement-by-word reads text[index-1])
    /// and trips the same assert — so backspace, arrows, Home and End all stop working for the rest
    /// of the session and every keyboard event logs an error, pinning the CPU. It happens whenever
    /// <c>int.MaxValue</c> is latched as the "continue selection" anchor and an event then lands
    /// outside the editor's own guard (esc, up/down, ctrl+a written from IMGUI).
    /// </summary>
    private static void ClampCursor()
    {
        if (_input == null)
        {
            return;
        }
        try
        {
            var length = _input.value?.Length ?? 0;
            var cursor = _input.cursorIndex;
            var select = _input.selectIndex;
            if (cursor > length || select > length || cursor < 0 || select < 0)
            {
                // Example: with text "abc" and a latched cursor of int.MaxValue, the range becomes
                // (3, 3).
                _input.SelectRange(Math.Clamp(cursor, 0, length), Math.Clamp(select, 0, length));
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Diagnostic: perform the exact call sequence FM's KeyboardScript makes after a backspace
    /// (EditorElement.SendEvent -> TextField.OldInput.HandleEvent -> CameraToPixelPos) and report
    /// whether the text field is still usable.
    /// </summary>
    public static Dictionary<string, object> DebugStaleBackspace(bool clamp)
    {
        if (_root == null)
        {
            Build();
        }
        Show();
        _input.Focus();
        _input.value = "";
        var editor = _input.Q<TextElement>()?.editingManipulator?.editingUtilities;
        var result = new Dictionary<string, object> { ["editor"] = editor != null, ["fixedBefore"] = TextGuard.Fixed };
        if (editor == null)
        {
            return result;
        }
        // Placing the cursor past the end of an empty field reproduces the broken state, with
        // length 0, cursor 5 and select 3.
        editor.stringCursorIndex = 5;
        editor.stringSelectIndex = 3;
        result["stringCursor"] = editor.stringCursorIndexNoValidation;
        result["textLength"] = editor.text?.Length ?? -1;
        try
        {
            result["backspace"] = editor.Backspace();
        }
        catch (Exception ex)
        {
            result["exception"] = $"{ex.GetType().Name}: {ex.Message}";
        }
        result["fixedAfter"] = TextGuard.Fixed;
        result["stringCursorAfter"] = editor.stringCursorIndexNoValidation;
        // A normal backspace afterwards must still work and must not trip the guard.
        _input.value = "abc";
        _input.SelectRange(3, 3);
        editor.text = "abc";
        editor.stringCursorIndex = 3;
        editor.stringSelectIndex = 3;
        // guardCalls is the difference from this count, so 0 means a normal backspace did not go
        // through the guard.
        var c0 = TextGuard.Calls;
        try
        {
            result["normalBackspace"] = editor.Backspace();
        }
        catch (Exception ex)
        {
            result["normalException"] = ex.Message;
        }
        result["normalText"] = editor.text;
        result["guardCalls"] = TextGuard.Calls - c0;
        _input.value = "";
        result["value"] = _input.value;
        return result;
    }

    private static void ClearInput()
    {
        if (_input == null)
        {
            return;
        }
        _input.value = "";
        try
        {
            _input.SelectRange(0, 0);
        }
        catch
        {
        }
        // Focus is given back only while the panel is not popped out.
        if (!PoppedOut)
        {
            _input.Focus();
        }
    }

    /// <summary>Give keyboard focus to the custom input (used for self-tests).</summary>
    public static string FocusInput()
    {
        if (_root == null)
        {
            Build();
        }
        if (_input == null)
        {
            return "no input box";
        }
        Show();
        _input.Focus();
        return "focused: " + FocusedName();
    }

    /// <summary>Type a message as if the player sent it (self-tests, console).</summary>
    public static string SubmitText(string text, bool quickAccept = false)
    {
        if (_root == null)
        {
            Build();
        }
        if (_input == null)
        {
            return "no input box";
        }
        _input.value = text;
        // Flags are reset so that the reply reflects this one send only. pending is checked first,
        // then blocked, then held.
        _lastSendBlocked = false;
        _lastSendPending = false;
        _lastSendHeld = false;
        _sendQuickAccept = quickAccept;
        Send();
        _sendQuickAccept = false;
        if (_lastSendPending)
        {
            return "blocked: offer form still being recognised (retry)";
        }
        return _lastSendBlocked ? "blocked: nobody bound" : _lastSendHeld ? "held: waiting for his details (sent once they are in)" : "sent";
    }

    public static List<object> TakeInbox(string caps = null)
    {
        caps ??= "";
        // The poll time and whether work was taken feed ServiceLink, which decides alive, busy or
        // not connected.
        _servicePolledAt = Time.realtimeSinceStartup;
        // Both run before the snapshot, so anything they queue goes out in this same poll.
        DirectOnPoll(caps);
        CardOnPoll(caps);
        _serviceTookWork = Inbox.Count > 0;
        // ToList must run before Inbox.Clear below. Select is lazy, so without it the clear would
        // empty the queue before any item was copied and the poll would deliver nothing.
        var items = Inbox.Select(m => (object)new Dictionary<string, object>
        {
            ["id"] = m.Id,
            ["text"] = m.Text,
            ["context"] = m.Context,
            ["screen"] = m.Screen,
            ["uid"] = m.Uid,
            ["contextKey"] = m.ContextKeyHex,
            ["t"] = Math.Round(m.T, 1),
            ["kind"] = m.Kind,
            ["lines"] = m.Lines,
            ["extra"] = m.Extra,
            ["target"] = m.Target,
            ["contextKind"] = m.PersonKind,
            ["gameLang"] = Lang.Game,
            ["uiLang"] = Lang.Ui,
            ["pluginVersion"] = Plugin.Version,
            ["quickReply"] = true,
            ["bindMode"] = m.Mode,
            ["directIndex"] = m.DirectIndex,
            ["directGen"] = m.DirectGen,
            ["directShown"] = m.Shown,
        }).ToList();
        Inbox.Clear();
        return items;
    }

    public static bool ServiceAlive => ServiceLink.Of(Time.realtimeSinceStartup, _servicePolledAt, _serviceTookWork) == ServiceLink.State.Alive;
    public static bool ServiceBusy => ServiceLink.Of(Time.realtimeSinceStartup, _servicePolledAt, _serviceTookWork) == ServiceLink.State.Busy;
    /// <summary>
    /// Busy is only asked once alive is false. A connected service reports "connected" whatever its
    /// load.
    /// </summary>
    public static string ServiceStateWord => !ServiceAlive
        ? ServiceBusy ? $"busy (last poll {Time.realtimeSinceStartup - _servicePolledAt:0}s ago)" : "not connected"
        : "connected";

    /// <summary>One "it is busy, be patient" line, shared by every place that reports a stall:
    /// sending a line, ending a talk, and doing either while the service is not running at all.</summary>
    private static string BusyLine(string zhWhat, string enWhat) => Lang.T(
        $"（对话服务还在忙，多半在等模型回答（免费模型高峰期可能要一两分钟）：先别点「启动」，它忙完会接着{zhWhat}）",
        $"(The chat service is still busy, most likely waiting for the model (a free model can take a minute or two at peak): don't press \"Start\", it will carry on with {enWhat} when it is done)",
        $"(대화 서비스가 아직 바쁩니다. 모델의 응답을 기다리는 중일 가능성이 큽니다(무료 모델은 피크 시간에 1~2분 걸릴 수 있음): \"시작\"을 누르지 마세요. 끝나면 이어서 진행합니다: {LangKo.Get(enWhat) ?? enWhat})");

    // "正在回复" bubble: shown while the local service generates a reply
    public static void Typing(bool on, string who, bool native = false)
    {
        if (_root == null)
        {
            Build();
        }
        if (_typing != null)
        {
            _typing.RemoveFromHierarchy();
            _typing = null;
        }
        // Cleared on every call. It is set again only when a bubble is actually shown.
        _nativeTyping = false;
        if (!on)
        {
            DirectNoteTypingOff();
        }
        if (on)
        {
            QuickClear("the other side is answering");
        }
        // Without a scroll view the old bubble is still removed, but no new one is added.
        if (!on || _scroll == null)
        {
            return;
        }
        _nativeTyping = native;
        _typing = ChatLook.TypingRow(who);
        _typingWho = string.IsNullOrEmpty(who) ? "对方" : who;
        // Checked before adding the bubble. The view is only kept pinned when the player was
        // already at the bottom, so reading back up is not yanked down.
        var wasAtBottom = AtBottom();
        _scroll.Add(_typing);
        if (wasAtBottom)
        {
            _stickFrames = 8;
        }
    }

    private static void Send()
    {
        // Read and cleared before any early return, so a later Enter-key send never inherits a
        // self-test's quick-accept.
        var quickAccept = _sendQuickAccept;
        _sendQuickAccept = false;
        var raw = _input?.value ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }
        var direct = DirectNow;
        if (direct && !DirectSendOk())
        {
            _lastSendBlocked = true;
            return;
        }
        // On a table page the first send can arrive before the locator has confirmed whether it is
        // his side or yours; binding that ambiguity would lock onto the wrong row.
        if (direct && NegoUndecidedNow())
        {
            _lastSendPending = true;
            Plugin.L.LogInfo("Chat line not sent: a negotiation page is on screen and its player is not decided yet (direct talk)");
            var busy = Lang.T("（谈判页刚出现，还在确认谈的是谁：稍等一下再发。你打的字还在输入框里）", "(A negotiation page has just come up and the check of whom it is about is still running: send again in a moment. What you typed is still in the box)", "(협상 화면이 방금 열려 누구와의 협상인지 확인하는 중입니다. 잠시 후 다시 보내 주세요. 입력한 글은 입력창에 남아 있습니다)");
            // A notice is only added when it differs from the last transcript line, so pressing
            // Enter repeatedly does not stack copies.
            if (Transcript.Count == 0 || Transcript[^1] != "系统：" + busy)
            {
                Say("系统", busy);
            }
            return;
        }
        // The offer is attached only outside direct talk, and before the pending check, so a form
        // that has just opened is seen as pending.
        if (!direct)
        {
            EnsureOfferAttached();
        }
        if (OfferFormPending())
        {
            _lastSendPending = true;
            Plugin.L.LogInfo("Chat line not sent: the offer form's direction isn't known yet");
            var busy = Lang.T("（报价表刚打开，还在认这份报价：稍等一下再发。你打的字还在输入框里）", "(The offer form has just opened and is still being recognised: send again in a moment. What you typed is still in the box)", "(제의 서식이 방금 열려 확인 중입니다. 잠시 후 다시 보내 주세요. 입력한 글은 입력창에 남아 있습니다)");
            if (Transcript.Count == 0 || Transcript[^1] != "系统：" + busy)
            {
                Say("系统", busy);
            }
            return;
        }
        // Only the "we are done" surfaces may answer with somebody else's name: after a person's
        // page closed we still remember where the talk was, and that memory has no place in a line
        // typed after walking away. The same goes when the plugin is holding the default window —
        // somebody is talking to it, and that talk ends when they close a surface, not when the
        // conversation data happens to still hold someone's block.
        if (IdentityGuard.NoOneToTalkTo(Target, ContextKey != 0 || ContextUid != 0 || ContextKind.Length > 0, OtherFlowOpen()))
        {
            _lastSendBlocked = true;
            Plugin.L.LogInfo($"Chat line not sent: nobody is bound (target {Target}, screen '{ContextScreen}')");
            Say("系统", Lang.T("（还不知道你在跟谁说话：先在球员页点「私下谈谈」或按 F8，再发。想跟董事会、职员说话，把上面「说给」换成对应的就行。你打的字还在输入框里）", "(I don't know who you are talking to yet: open the player's page and press \"Private chat\" or F8, then send. To talk to the board or staff, switch \"To\" above. What you typed is still in the box)"));
            return;
        }
        // Code points are logged next to the text so that invisible or IME-composed characters can
        // be told apart in the log.
        var codes = string.Join(" ", raw.Select(c => $"U+{(int)c:X4}"));
        Plugin.L.LogInfo($"Chat input: '{raw}' [{codes}]");
        var hold = HoldThisLine();
        // What is on the live screen right now: only while it still stands on the right page.
        var sell = CurrentSellGuard();
        var offerGuard = CurrentOfferGuard();
        Dictionary<string, object> extra = null;
        // The sell guard is only sent together with an offer guard. On its own it is dropped.
        if (offerGuard.Length > 0)
        {
            extra = new Dictionary<string, object> { ["offerGuard"] = offerGuard };
            if (sell.Length > 0)
            {
                extra["sellGuard"] = sell;
            }
        }
        // Said before enqueuing so that Transcript.Count - 1 is the index of this very line, which
        // is what Retract later addresses.
        Say("我", raw);
        _lastSendHeld = Enqueue(new Outgoing
        {
            Id = _nextId++,
            Text = raw,
            Context = _context,
            Screen = ContextScreen,
            Uid = ContextUid,
            Target = Target,
            ContextKeyHex = ContextKey.ToString("X"),
            T = Time.realtimeSinceStartup,
            Line = Transcript.Count - 1,
            Extra = QuickReplyCore.WithAccept(extra, quickAccept),
        }, hold);
        // The line is already queued either way. These notices only tell the player why no answer
        // is coming yet.
        if (ServiceBusy)
        {
            Say("系统", BusyLine("回答这句话", "this line"));
        }
        else if (!ServiceAlive)
        {
            Say("系统", Lang.T("（本地对话服务没在运行：到 偏好 →「AI 插件」→「服务状态」点「启动」，连上后这句话会被接着回答）", "(The local chat service is not running: Preferences → \"AI Plugin\" → \"Service\" → \"Start\"; this line will be answered once it connects)"));
        }
        // Reached only after a successful queue. Every early return above leaves the typed text in
        // the box, as the notices promise.
        ClearInput();
    }

    /// <summary>
    /// Is there another conversation surface this chat could be meant for? Asking with a fresh
    /// reading before the identity block is consulted, so a reading that has not yet caught up
    /// with a just-closed page still leaves the send silent instead of greeting the next person
    /// with the last one's name.
    /// </summary>
    private static bool OtherFlowOpen()
    {
        try
        {
            return NegoUi.Tool() != null || ConvoUi.ActiveCard() != null || OfferUi.Tool() != null;
        }
        catch
        {
            // A failure reading the UI counts as no other surface being open.
            return false;
        }
    }

    private static void SendContract()
    {
        // A direct talk has no negotiation table to read a contract from: tell the player plainly
        // instead of leaving them thinking a line just went out.
        if (DirectNow)
        {
            Say("系统", Lang.T("（直接聊里不发合同：要谈合同，去合同谈判页和他的经纪人谈）", "(No contract in a direct talk: to negotiate, use the contract negotiation page with his agent)", "(직접 대화에서는 계약서를 보내지 않습니다: 계약은 계약 협상 화면에서 에이전트와 협상하세요)"));
            return;
        }
        List<string> rows = null;
        try
        {
            // A failure reading the table is logged and treated the same as no terms.
            rows = NegoUi.ContractLines();
        }
        catch (Exception ex)
        {
            Plugin.L.LogWarning($"Contract lines: {ex.Message}");
        }
        if (rows == null || rows.Count == 0)
        {
            Say("系统", Lang.T("（没打开合同谈判页，或者表上还没有条款，没有合同可发）", "(No contract to send: the negotiation page isn't open, or the table has no terms yet)"));
            return;
        }
        // RowFor recognises a contract by this prefix and refuses to edit it.
        var text = Lang.T(ContractPrefix, ContractPrefixEn) + "\n" + string.Join("\n", rows.Select(l => "· " + l));
        Plugin.L.LogInfo($"Contract sent to chat: {string.Join(" | ", rows)}");
        var hold = HoldThisLine();
        Say("我", text);
        Enqueue(new Outgoing
        {
            Id = _nextId++,
            Text = text,
            Context = _context,
            Screen = ContextScreen,
            Uid = ContextUid,
            Target = Target,
            ContextKeyHex = ContextKey.ToString("X"),
            T = Time.realtimeSinceStartup,
            Line = Transcript.Count - 1,
            Extra = new Dictionary<string, object> { ["contract"] = true, ["rows"] = rows },
        }, hold);
        if (ServiceBusy)
        {
            Say("系统", BusyLine("回应这份合同", "the contract"));
        }
        else if (!ServiceAlive)
        {
            Say("系统", Lang.T("（本地对话服务没在运行：到 偏好 →「AI 插件」→「服务状态」点「启动」，连上后这份合同会被接着回应）", "(The local chat service is not running: Preferences → \"AI Plugin\" → \"Service\" → \"Start\"; the contract will be answered once it connects)"));
        }
    }

    public static void Say(string who, string text)
    {
        // The full-width colon is the separator that RowFor ("我：") and the duplicate-notice checks
        // ("系统：" + text) match against.
        var line = who + "：" + text;
        DirectNoteLine(who);
        // An error is a notice, not a new line of the talk: it must not drop a talk that is waiting
        // to be asked about once the service recovers.
        if (who != "系统")
        {
            QuickClear("a line was said");
        }
        Transcript.Add(line);
        if (_root == null)
        {
            Build();
        }
        // A real requester (player message, contract) is about to be answered; the placeholder
        // only stands in until that round actually replies.
        _nativeTyping = false;
        if (_typing != null)
        {
            _typing.RemoveFromHierarchy();
            _typing = null;
        }
        AddBubble(line);
    }

    private static void ClearIfNewPerson(string newContext, bool force = false)
    {
        // Compound assignment always evaluates YieldDirect, so leaving direct talk happens even
        // when force is already true. Yielding it also forces a clear even for the same name.
        force |= YieldDirect();
        // The same person keeps the transcript. Only the binding used to filter their lines is
        // refreshed.
        if (!force && newContext == _lastContext)
        {
            _segBinding = Binding();
            return;
        }
        QuickClear("another person");
        // Lines held for other pages are taken before the transcript is cleared, then handed back
        // to AfterClear.
        var keptElsewhere = TakeHeldOfOtherPages();
        // The previous talk is closed without deferring: once the person changes, it cannot be
        // settled later.
        EndSegmentUpTo("换人", -1, false); // the talk before this one is finished
        _talkEnded = false;
        _lastContext = newContext;
        Transcript.Clear();
        RegMark.Reset();
        _scroll?.Clear();
        _typing = null;
        _nativeTyping = false;
        // With _segUid 0, no segment is recorded until StartSegment binds someone.
        _segStart = 0;
        _segUid = 0;
        AfterClear(keptElsewhere);
    }

    // ----- talk-segment results -----
    // A "talk" is the run of lines between opening a conversation and pressing End / walking
    // away / opening someone else's.

    /// <summary>Morale and manager-relationship of whoever <paramref name="uid"/> is, right now (-1 if we can't tell).</summary>
    private static (int morale, int relationship) Values(uint uid)
    {
        // uid 0 (a staff card we couldn't resolve) skips the lookups entirely.
        var p = uid != 0 ? GameData.Player(uid) : null;
        if (p == null)
        {
            var s = uid != 0 ? GameData.Staff(uid) : null;
            // Staff have no morale, so it is -1. If neither a player nor a staff row is found,
            // both values are -1.
            return s == null ? (-1, -1) : (-1, Convert.ToInt32(s["relationship_with_manager"]));
        }
        return (Convert.ToInt32(p["morale_raw"]), Convert.ToInt32(p["relationship_with_manager"]));
    }

    /// <summary>Start recording a segment. Records who it has been told to and which mode it is showing.</summary>
    private static void StartSegment(uint uid, string name, string kind = null)
    {
        _segStart = ProfileGate.SegmentStart(_segStart, _segUid, Transcript.Count);
        _segUid = uid;
        _segBinding = Binding();
        _segName = name ?? "";
        _segKind = kind ?? ContextKind;
        _segBound = DirectBind.SegmentOf(_direct, DirectNow, uid);
        // Baseline taken when the segment starts, compared with the values read again when it
        // ends.
        var s = Values(uid);
        _segMorale = s.morale;
        _segRel = s.relationship;
    }

    /// <summary>
    /// End the current talk: drop the lines still held back for it and record the segment.
    /// </summary>
    public static bool EndSegment(string reason)
    {
        DropHeldLines("谈话结束了", "The talk ended");
        return EndSegmentUpTo(reason, -1, allowDefer: true);
    }

    /// <summary>End the recorded segment at <paramref name="upTo"/> lines (exclusive), recording it for disk.</summary>
    private static bool EndSegmentUpTo(string reason, int upTo, bool allowDefer = true)
    {
        // With no uid bound there is nothing to measure. The end can only be deferred, and a
        // switch of person (allowDefer false) just drops it.
        if (_segUid == 0)
        {
            return allowDefer && DeferEnd(reason);
        }
        // upTo below zero takes the whole transcript. Otherwise it is capped at the transcript
        // length: upTo 12 with 9 lines gives until 9.
        var until = upTo < 0 ? Transcript.Count : Math.Min(upTo, Transcript.Count);
        // from is capped at until, so a start left past the end gives an empty range rather than
        // an inverted one.
        var from = Math.Min(_segStart, until);
        // The same gate as game-data writes: only the object this surface was reading about. A line
        // that wandered in while somebody else held that name is left out of their protocol.
        var lines = ProfileGate.LinesOf(Transcript, from, until, NotThisTalk(_segBinding));
        // A talk is only worth opening again if I actually said something in it; lines I never sent
        // (e.g. a failed attempt with nobody bound) would otherwise resume for nobody.
        var said = lines.Any(l => l.StartsWith("我"));
        // The segment counts as said only if one of its lines starts with "我", meaning the
        // player's own line.
        if (said && !DirectEndOk(reason))
        {
            // Closing the door is not consent to judge the person: judge nobody.
            said = false;
        }
        if (said)
        {
            var v = Values(_segUid);
            // Added straight to Inbox rather than through Enqueue, so an end record is never held
            // back with the lines.
            Inbox.Add(new Outgoing
            {
                Id = _nextId++,
                Kind = "end",
                Text = reason,
                Context = _segName,
                Screen = ContextScreen,
                Uid = _segUid,
                PersonKind = _segKind,
                Mode = DirectBind.ModeOf(_segBound),
                DirectIndex = _segBound?.Index ?? -1,
                DirectGen = _segBound?.Gen ?? -1,
                Shown = _segBound != null ? DirectShown(_segBound) : "",
                ContextKeyHex = ContextKey.ToString("X"),
                T = Time.realtimeSinceStartup,
                Lines = lines,
                Extra = _segKind == "staff"
                    // Staff report only their relationship; the player fields stay at -1.
                    ? new Dictionary<string, object>
                    {
                        ["base_morale"] = -1, ["base_relationship"] = -1, ["now_morale"] = -1, ["now_relationship"] = -1,
                        ["staff_base_relationship"] = _segRel, ["staff_now_relationship"] = v.relationship,
                    }
                    : new Dictionary<string, object>
                    {
                        ["base_morale"] = _segMorale, ["base_relationship"] = _segRel, ["now_morale"] = v.morale, ["now_relationship"] = v.relationship,
                    },
            });
            Plugin.L.LogInfo($"Talk segment ended ({reason}) with {_segName}: {lines.Count} lines, morale {_segMorale}->{v.morale}, relationship {_segRel}->{v.relationship}");
        }
        // Only a full end tells the quick-reply side that the talk is over. A partial cut does
        // not.
        if (upTo < 0)
        {
            QuickTalkEnded();
        }
        // The same person is measured again from here: their current morale and relationship
        // become the next segment's baseline, so nothing is counted twice.
        StartSegment(_segUid, _segName, _segKind);
        // A partial end (upTo given) makes the next segment begin exactly where this one was cut,
        // replacing whatever StartSegment chose.
        if (upTo >= 0)
        {
            _segStart = until;
        }
        return said;
    }

    /// <summary>
    /// A manipulation executed a game write: keep the measurement's "before" in step with the
    /// write, so a change done and undone inside the same talk scores as nothing, and a change
    /// that happened earlier is not credited again when the talk ends.
    /// </summary>
    public static void OnPoked(uint uid, string field, int before, int after)
    {
        (_segMorale, _segRel) = DirectBind.AfterPoke(_segUid, _segMorale, _segRel, uid, field, before, after);
    }

    public static void QueueEvent(string kind, string text, Dictionary<string, object> extra)
    {
        // For native events, extra must not be null, because it is written into here.
        if (kind == "native")
        {
            DropHeldLines("你已经点了原生选项", "You picked a native option");
            extra["nativeContext"] = NativeReplyContext;
        }
        // Events are never held back, unlike player lines.
        Enqueue(new Outgoing
        {
            Id = _nextId++,
            Kind = kind,
            Text = text,
            Context = _context,
            Screen = ContextScreen,
            Uid = ContextUid,
            ContextKeyHex = ContextKey.ToString("X"),
            T = Time.realtimeSinceStartup,
            Extra = extra,
        }, false);
    }

    public static void SetTarget(string key)
    {
        // An unknown key falls back to "auto". Every button is then restyled, so only the current
        // one looks selected.
        Target = TargetButtons.ContainsKey(key) ? key : "auto";
        QuickClear("target changed");
        foreach (var (btnKey, btn) in TargetButtons)
        {
            var on = btnKey == Target;
            if (on)
            {
                btn.AddToClassList("fmllm-selected");
            }
            else
            {
                btn.RemoveFromClassList("fmllm-selected");
            }
            btn.style.backgroundColor = new StyleColor(on ? ChatLook.Accent : ChatLook.ChipBg);
            btn.style.color = new StyleColor(on ? Color.white : ChatLook.ChipInk);
        }
    }

    // The target chips follow who has the column: a direct talk speaks to its one person, so the
    // row is hidden; the club chip shows only on the transfer offer form, the Send contract button
    // only while the contract negotiation page is up. While the feedback panel has the card, it
    // owns what shows.
    static void SyncTargetRow()
    {
        if (TargetButtons.Count == 0 || _fbOpen) return;
        try
        {
            bool direct = DirectNow, offer = ContextScreen == "TransferOfferTool";
            foreach (var (key, chip) in TargetButtons)
            {
                var want = key != "club" || offer ? DisplayStyle.Flex : DisplayStyle.None;
                if (chip.style.display.value != want) chip.style.display = want;
            }
            var row = TargetButtons["auto"].parent;
            var rowWant = direct ? DisplayStyle.None : DisplayStyle.Flex;
            if (row != null && row.style.display.value != rowWant) row.style.display = rowWant;
            var contractWant = !direct && NegoUi.Tool() != null ? DisplayStyle.Flex : DisplayStyle.None;
            if (_contractBtn != null && _contractBtn.style.display.value != contractWant) _contractBtn.style.display = contractWant;
        }
        catch (Exception e) { Plugin.L.LogWarning("Target row: " + e.Message); }
    }

    private static void EndButton()
    {
        if (BusyBlock())
        {
            return; // answers come one at a time — don't start settling this talk until this one returns
        }
        EndTalk("结束谈话");
    }

    /// <summary>
    /// Close the running talk the same way the button does: settle it, say so, and re-measure from
    /// the current point. Shared by the button and the negotiation Cancel/Empty path so a green
    /// result bar can be walked without first pressing the chat button.
    /// </summary>
    internal static bool EndTalk(string reason)
    {
        var ended = EndSegment(reason);
        if (ended)
        {
            Say("系统", ServiceAlive
                ? Lang.T("（谈话结束，正在结算这次谈话的影响……）", "(Talk ended: settling what it changed…)")
                : ServiceBusy
                    ? BusyLine("结算这次谈话", "settling this talk")
                    : Lang.T("（谈话结束；对话服务没在运行，开着服务后会补上结算）", "(Talk ended; the chat service is not running, it will be settled once the service runs)"));
            // Marked ended only when something was actually settled.
            _talkEnded = true;
            _talkEndedAt = Time.realtimeSinceStartup;
        }
        else
        {
            Say("系统", Lang.T("（这段还没说什么，不用结算）", "(Nothing was said yet, nothing to settle)"));
        }
        TickEndLook();
        return ended;
    }

    private static VisualElement RowFor(int i)
    {
        var line = Transcript[i];
        Action edit = null, revert = null;
        // Only the player's own lines in the segment still open can be taken back or edited. Lines
        // from before _segStart belong to a talk already settled.
        if (line.StartsWith("我：") && i >= _segStart)
        {
            var at = i;
            revert = () => Retract(at, false);
            // A sent contract can be taken back but not edited.
            var text = line[2..];
            if (!text.StartsWith(ContractPrefix) && !text.StartsWith(ContractPrefixEn))
            {
                edit = () => Retract(at, true);
            }
        }
        return ChatLook.Row(line, edit, revert);
    }

}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Logging;
using FM.UI;
using SI.Bindable;
using SI.Interop;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

// The chat panel: one full-height panel on the right of the game screen.
internal static partial class ChatPanel
{
    // End the segment now if the person is identified; otherwise record the end as waiting and let
    // OnProfileSettled settle it once he is. Returns true when it waits (caller must NOT plain-end).
    static bool DeferEnd(string reason)
    {
        // The manager's own lines start with "我" (see "我：" below), so this is true when he said
        // something in the segment, leaving out lines that are not part of this talk.
        bool spoke = ProfileGate.LinesOf(Transcript, _segStart, Transcript.Count, NotThisTalk(Binding())).Any(l => l.StartsWith("我"));
        // Only a Defer verdict parks the end; any other verdict returns false and the caller ends
        // the segment itself.
        if (ProfileGate.End(0u, spoke, WaitingForPerson()) != ProfileGate.EndKind.Defer) return false;
        // At marks where this segment stops, so the system note below and anything said later stay
        // out of it when the waiting end is settled.
        _pendingEnd = new PendingEnd { Reason = reason, Binding = Binding(), At = Transcript.Count };
        QuickTalkEnded();
        Plugin.L.LogInfo($"Talk segment end ({reason}) waits: the person isn't identified yet (index {GameData.IndexState})");
        Say("系统", Lang.T("（他的资料还没读好：读好就结算这段谈话）", "(His details aren't in yet: this talk is settled as soon as they are)"));
        return true;
    }

    // The person's details are in: settle the talk end that was waiting for them, if it still belongs here.
    static void OnProfileSettled()
    {
        // Take and clear the pending end first, so it is handled at most once, whether it is
        // settled, dropped or refused below.
        var pending = _pendingEnd;
        if (pending == null) return;
        _pendingEnd = null;
        if (pending.Binding != Binding()) {
            Plugin.L.LogInfo($"Waiting talk end ({pending.Reason}) dropped: the column is on another page now");
            return;
        }
        // A segment uid of 0 means the person was never identified; the end is then reported and
        // dropped, not settled.
        if (_segUid == 0) {
            Plugin.L.LogInfo($"Waiting talk end ({pending.Reason}) not settled: the person was not identified");
            Say("系统", Lang.T("（没能认出他是谁，刚才那段谈话没有结算）", "(Couldn't tell who he is: that talk was not settled)"));
            return;
        }
        EndSegmentUpTo(pending.Reason, pending.At, true);
    }

    // Held lines bound to another page: spoken lines are dropped (and returned), the rest go to the inbox.
    static List<Outgoing> TakeHeldOfOtherPages()
    {
        var taken = Held.DropOtherBindings(Binding());
        var dropped = new List<Outgoing>();
        foreach (var m in taken) {
            if (m.Kind == "say") {
                dropped.Add(m);
                // A Line below 0 means the line was never put in the transcript, so there is no
                // index to record.
                if (m.Line >= 0) _notSentAt.Add(m.Line);
            } else Inbox.Add(m);
        }
        if (dropped.Count > 0) Plugin.L.LogInfo($"Chat: {dropped.Count} held line(s) dropped: the column moved to someone else before they could be sent");
        // With nothing held, the hold flag is reset.
        if (Held.Count == 0) _holdNoted = false;
        if (_pendingEnd != null && _pendingEnd.Binding != Binding()) {
            Plugin.L.LogInfo($"Waiting talk end ({_pendingEnd.Reason}) dropped: the column moved to someone else before he was identified");
            _pendingEnd = null;
        }
        return dropped;
    }

    // After the column is cleared: tell about dropped lines and show the ones still held again.
    static void AfterClear(List<Outgoing> dropped)
    {
        // The column was cleared, so transcript indices recorded before no longer point at
        // anything.
        _notSentAt.Clear();
        if (dropped.Count > 0)
            Say("系统", Lang.T("（上一位的资料还没读好你就换了人，没有发出去：" + Quoted(dropped, false) + "）",
                               "(You moved on before the previous person's details were in; not sent: " + Quoted(dropped, true) + ")",
                               "(이전 상대의 정보가 들어오기 전에 다른 사람으로 바꾸셔서 보내지 않았습니다: " + Quoted(dropped, true) + ")"));
        bool shown = false;
        foreach (var m in Held.Items.ToList()) {
            if (m.Kind != "say") continue;
            Transcript.Add("我：" + m.Text);
            // Line points at the entry just re-added, so RetractHeld and _notSentAt work with
            // indices of the rebuilt transcript.
            m.Line = Transcript.Count - 1;
            AddBubble("我：" + m.Text);
            shown = true;
        }
        if (shown) Say("系统", Lang.T("（正在读取他的资料，读好就发）", "(Reading his details; it goes out as soon as they are in)"));
        // Move the waiting end past the lines just shown again, so they fall inside the segment it
        // settles.
        if (_pendingEnd != null) _pendingEnd.At = Transcript.Count;
    }

    // Take back held spoken lines from transcript line `index` on.
    static void RetractHeld(int index)
    {
        // Only spoken lines at or after index go; lines never put in the transcript (Line below 0)
        // stay held.
        Held.RemoveWhere(m => m.Kind == "say" && m.Line >= index);
        _notSentAt.RemoveWhere(i => i >= index);
        if (Held.Count == 0) _holdNoted = false;
    }

    /// <summary>
    /// heldFor is 0 with nothing held (Since below 0); otherwise seconds rounded to one place, e.g.
    /// held at 10.0 and now 12.37 gives 2.4.
    /// </summary>
    static Dictionary<string, object> HoldState() => new Dictionary<string, object> {
        ["held"] = Held.Count,
        ["heldFor"] = Held.Since < 0d ? 0d : Math.Round(Time.realtimeSinceStartup - Held.Since, 1),
        ["waitingForPerson"] = WaitingForPerson(),
        ["pendingProfile"] = _pendingProfile,
        ["playerAsked"] = PlayerAskedHere,
        ["pendingEnd"] = _pendingEnd?.Reason,
        ["notSent"] = _notSentAt.OrderBy(i => i).ToList(),
        ["segUid"] = _segUid,
        ["segStart"] = _segStart,
        ["index"] = GameData.IndexState,
        ["indexQuietForLoad"] = GameData.QuietForLoad,
    };

    static string EndTip =>
        Lang.T("结束后才会判定并同步说服结果；愿意开谈仍需满足游戏的预算和其他要求。",
               "End the talk to assess and sync persuasion. The game still checks its budget and other requirements before opening contract talks.");

    // The end-talk button reads "Ended" once the talk has ended, until something new is said.
    static void TickEndLook()
    {
        if (_endBtn == null) return;
        bool spoke = false;
        // A failure here counts as nothing said.
        try { spoke = ProfileGate.Spoke(Transcript, _segStart, NotThisTalk(_segBinding)); } catch { }
        bool ended = ProfileGate.EndedLook(_talkEnded, _talkEndedAt, Time.realtimeSinceStartup, spoke);
        // Once the look says not ended, because time passed or something was said, the ended flag
        // is cleared for good.
        if (_talkEnded && !ended) _talkEnded = false;
        // Styles are only touched when the look flips; ResetLook sets _endLook to null to force
        // one rebuild.
        if (_endLook == ended) return;
        _endLook = ended;
        try {
            _endBtn.text = ended ? Lang.T("已结束", "Ended", "종료됨") : Lang.T("结束谈话", "End talk");
            _endBtn.style.color = ended ? ChatLook.Muted : ChatLook.EndInk;
            var border = new StyleColor(ended ? ChatLook.Line : ChatLook.SendColor);
            var st = _endBtn.style;
            st.borderTopColor = st.borderBottomColor = st.borderRightColor = st.borderLeftColor = border;
            _endBtn.tooltip = ended ? Lang.T("这段谈话已经结束；接着说话就开始新的一段", "This talk has ended; say something to start a new one", "이 대화는 종료되었습니다. 다시 말을 걸면 새 대화가 시작됩니다") : EndTip;
        } catch (Exception ex) { Plugin.L.LogWarning($"End button look: {ex.Message}"); }
    }

    // One size and spacing for the small link buttons in the panel heads.
    internal static void HeadLinkStyle(Button b)
    {
        var st = b.style;
        st.marginLeft = 6f;
        st.flexShrink = 0f;
        st.whiteSpace = WhiteSpace.NoWrap;
        st.minHeight = 0f;
        st.height = 16f;
        st.fontSize = HeadLinkSize;
        ChatLook.Pad(st, 3f, 0f);
    }

    // Forget what the head and input last showed, so the next tick rebuilds them.
    static void ResetLook()
    {
        _lookSub = null; _lookAvatar = null; _lookPortrait = null;
        _inputLines = 1;
        _endLook = null;
        try { TickLook(); } catch { }
    }

    // The subtitle under the name: who the person is, and the occasion of the talk.
    internal static string LookSubtitle(string who, string occasion) {
        // Any who other than club or staff shows as Player; any other occasion shows as Private
        // chat.
        var whoL = who == "club" ? Lang.T("对方俱乐部", "Club", "구단") : who == "staff" ? Lang.T("职员", "Staff", "스탭") : Lang.T("球员", "Player", "선수");
        var occL = occasion == "contract" ? Lang.T("合同谈判", "Contract talks", "계약 협상") : occasion == "offer" ? Lang.T("转会报价", "Transfer offer", "이적 제의") : occasion == "direct" ? Lang.T("直接聊", "Direct chat", "직접 대화") : Lang.T("私下谈谈", "Private chat", "일대일 대화");
        return $"{whoL} · {occL}";
    }
    // A club's title starts with a club prefix; what remains of the title is the name.
    static bool TitleIsClub(string t, out string name) {
        // The prefixes are LookSubtitle's who labels plus " · "; "Club · X" yields "X".
        foreach (var pre in new[] { "对方俱乐部 · ", "Club · ", "구단 · " })
            if (t.StartsWith(pre)) { name = t[pre.Length..]; return true; }
        name = t; return false;
    }
    // What the screen is showing right now, decided fresh on each call.
    static void LookNow(string title, out string who, out string occasion, out string letter,
                        out Color color, out bool clubTitle, out bool unnamed, out string name) {
        clubTitle = TitleIsClub(title, out name);
        bool nego = false; try { nego = NegoUi.Tool() != null; } catch { }
        bool transfer = clubTitle || ContextScreen == "TransferOfferTool";
        // A club title or transfer-offer screen counts as a club only while no negotiation is up.
        who = transfer && !nego ? "club" : ContextKind == "staff" ? "staff" : "player";
        occasion = DirectNow ? "direct"
                 : nego ? "contract"
                 : transfer ? "offer"
                 : "chat";
        // A direct talk that has not named the person yet shows the "Private chat" title.
        unnamed = title.Length == 0 || title == Lang.T("私下谈谈", "Private chat") || title == "私下谈谈" || title == "Private chat";
        letter = unnamed ? "?" : ChatLook.Initial(name);
        // Initial may return an empty string, which also shows "?".
        if (letter.Length == 0) letter = "?";
        color = who == "club" ? ChatLook.AgentName : who == "staff" ? ChatLook.OrgName : ChatLook.PlayerName;
    }
    static void TickLook() {
        if (!Classic) { try { Portraits.Tick(); } catch { } }
        if (_root == null || _title == null) return;
        string title = "";
        try { title = _title.text ?? ""; } catch { return; }
        LookNow(title, out var who, out var occasion, out var letter, out var color, out var clubTitle, out var unnamed, out var name);
        // The badge, portrait and subtitle are each rebuilt only when what they show changes.
        string key = letter + "|" + who;
        if (_avatar != null && key != _lookAvatar) { _lookAvatar = key;
            try { ChatLook.SetAvatar(_avatar, letter, color, 34f); } catch (Exception ex) { Plugin.L.LogWarning($"TickLook avatar: {ex.Message}"); } }
        // The portrait follows the screen's current uid; the index generation is part of the key.
        if (_avatar != null) {
            // Clubs and unnamed titles get uid 0, so no player portrait is attached for them.
            uint pun = (uint)(clubTitle || unnamed || who == "club" ? 0 : ContextUid);
            // The index generation is in the key, so a reload attaches the portrait again even for
            // the same uid.
            string pkey = pun + "|" + GameData.Generation;
            if (pkey != _lookPortrait) { _lookPortrait = pkey;
                try { Portraits.Attach(_avatar, pun, 1, 34f); }
                catch (Exception ex) { Plugin.L.LogWarning($"TickLook portrait: {ex.Message}"); } }
        }
        // The subtitle is left alone while an update note is in it.
        if (_sub != null && _updateNote.Length == 0) {
            if (_subNoted) RestoreSubtitle();
            string sub = LookSubtitle(who, occasion);
            if (sub != _lookSub) { _lookSub = sub; try { _sub.text = sub; } catch { } }
        }
        TickEndLook();
    }
    // Size the typing box to what is typed, and clear a box left holding only a newline.
    static void TickInput() {
        ChatLook.ProcessMeasure();
        if (_input == null) return;
        try {
            // The countdown fires once, on the tick it reaches zero; a box holding only a line
            // break is then emptied.
            if (_newlineCheck > 0 && --_newlineCheck == 0) {
                string vv = _input.value ?? "";
                if (vv == "\n" || vv == "\r\n" || vv == "\r") {
                    _input.value = ""; _input.SelectRange(0, 0);
                }
            }
            // Measuring runs on one frame in five.
            if (Time.frameCount % 5 != 2) return;
            string v = _input.value ?? "";
            // The live width of the box, or an estimate from the bubble width before it is laid out.
            float boxW = 0f; try { boxW = _input.layout.width; } catch { }
            // A width that is NaN or under 80 means the box is not laid out yet; the estimate
            // works out to BubbleMax, since +76 −6 −70 cancel.
            if (float.IsNaN(boxW) || boxW < 80f) boxW = ChatLook.BubbleMax + 76f - 6f - 70f;
            // Estimated lines are clamped to 1–4; a text estimated at 6 lines gets a 4-line box.
            int lines = Math.Clamp(TextEstimate.Lines(v, boxW - 28f - 2f, 14f, Fonts.WideLatin), 1, 4);
            if (lines == _inputLines) return;   // height only matters when it changes
            _inputLines = lines;
            // Height is lines × InputLineH + 18, never below InputOneLine.
            float h = Math.Max(InputOneLine, lines * InputLineH + 16f + 2f);
            _input.style.height = h;
            // Both the field and its inner text input get the same height.
            _input.textInput.style.height = h;
        } catch { }
    }

    static string MetricsNoticeText() =>
        Lang.T("从这一版起，“匿名使用统计”（原来叫“统计在线人数”）每天会发一份只有计数和固定选项的汇总：出错次数、各功能用了几次、回复快慢、屏幕宽度区间、更新结果。不含聊天内容、名字、密钥。第一份最早明天才发。不想发：点“关掉统计”，或者在 偏好 → AI 插件 里关掉。",
               "From this version, \"Anonymous usage statistics\" (formerly \"Count online players\") sends one summary a day with counts and fixed choices only: errors, how often features were used, how fast replies came, the screen-width band, update results. No chats, names or keys. The first one goes out tomorrow at the earliest. Don't want it? Press \"Turn off\", or switch it off in Preferences → AI Plugin.");
    static string MetricsOffText() =>
        Lang.T("已关掉：什么都不会发，已经记下的计数也删了。想再打开：偏好 → AI 插件 → 匿名使用统计。",
               "Switched off: nothing will be sent, and what was counted so far is deleted. To switch it on again: Preferences → AI Plugin → Anonymous usage statistics.");
    static bool NoticeVisible() {
        // Visible only while the panel is shown, not busy, feedback closed, and the notice is
        // attached, displayed and laid out with a positive height; height is NaN before layout.
        if (!ShownNow() || _busy || _fbOpen || _mNotice == null || _mNotice.panel == null) return false;
        if (_mNotice.resolvedStyle.display == DisplayStyle.None) return false;
        float lh = _mNotice.layout.height;
        return !float.IsNaN(lh) && lh > 0f;
    }
    static void RemoveMetricsNotice() {
        _mNoticeActive = false; _mNoticeDone = true;
        try { _mNotice?.RemoveFromHierarchy(); } catch { }
        _mNotice = null;
    }
    // The one-time note about usage statistics: put above the transcript while the reports wait for
    // it, and counted as on screen once it has been seen for about a second. After "Turn off" the
    // switched-off note takes its place once; a rebuilt column gets the note again.
    static void TickMetricsNotice() {
        if (_mNoticeDone || _scroll == null) return;
        if (_mNotice != null && !Alive(_mNotice)) _mNotice = null;
        if (_mNotice == null) {
            if (!_mNoticeOff && !Metrics.NoticePending()) return;
            if (!ShownNow() || _busy || _fbOpen || !Alive(_scroll) || _scroll.parent == null) return;
            _mNotice = BuildMetricsNotice(_mNoticeOff);
            _scroll.parent.Insert(_scroll.parent.IndexOf(_scroll), _mNotice);
            _mNoticeActive = true;
            return;
        }
        if (_mNoticeOff || !NoticeVisible()) return;
        if (!_mNoticeLogged) { _mNoticeLogged = true; Plugin.L.LogInfo("Metrics: the notice is on screen in the chat column"); }
        if (++_mNoticeSeen == 60) Metrics.NoticeShown();
    }
    static VisualElement BuildMetricsNotice(bool off) {
        var box = new VisualElement { name = "fmllm-metrics-notice" };
        var st = box.style;
        st.flexShrink = 0; st.flexDirection = FlexDirection.Column;
        st.backgroundColor = ChatLook.AccentSoft;
        ChatLook.Radius(st, 8); ChatLook.Pad(st, 10, 8);
        st.marginBottom = 8;
        string body = off ? MetricsOffText() : MetricsNoticeText();
        var text = ChatLook.Text(body, 12f, ChatLook.Ink, false);
        text.name = "fmllm-metrics-notice-text";
        text.style.whiteSpace = WhiteSpace.Normal;
        // Size the wrapped text from the root's last width, or the designed width before any layout.
        float innerW = 330f;
        // The root's width minus 44 is used once it is over 120; a root 400 wide gives 356.
        try { float rw = _root?.layout.width ?? float.NaN; if (!float.IsNaN(rw) && rw > 120) innerW = rw - 44f; } catch { }
        text.style.minHeight = ChatLook.EstimateHeight(body, innerW, 12f, 16f);
        box.Add(text);
        var row = new VisualElement();
        row.style.flexDirection = FlexDirection.Row; row.style.justifyContent = Justify.FlexEnd;
        row.style.marginTop = 6;
        if (!off) {
            var can = ChatLook.Pill(Lang.T("关掉统计", "Turn off"), () => {
                // _mNoticeOff keeps a later "Got it" from recording the notice as shown.
                Metrics.TurnOff(); _mNoticeOff = true;
                try { _mNotice?.RemoveFromHierarchy(); } catch { } _mNotice = null;
            }, ChatLook.Neutral, ChatLook.NeutralHover, 12f, 12f);
            can.name = "fmllm-metrics-off"; can.style.marginRight = 6;
            row.Add(can);
        }
        // The notice is recorded as shown only if statistics were not turned off from it.
        var ok = ChatLook.Pill(Lang.T("知道了", "Got it"), () => { if (!_mNoticeOff) Metrics.NoticeShown(); RemoveMetricsNotice(); },
                               ChatLook.Accent, new Color(0.33f, 0.57f, 0.98f, 1f), 12f, 12f);
        ok.name = "fmllm-metrics-ok";
        row.Add(ok);
        box.Add(row);
        return box;
    }

    // --- negotiation: the player a contract talk is about comes out of a page's object ---
    internal static bool NegoHoldsLines => _negoHold;
    // Is a negotiation up and still undecided right now?
    static bool NegoUndecidedNow() { try { var tool = NegoUi.Tool();
        // Any failure reading the tool counts as not undecided.
        return DirectBind.NegoUndecided(DirectNow, tool != null, tool != null && tool.El.Pointer == _negoPtr && tool.Shows == _negoShows);
    } catch { return false; } }
    static void Done(UiTracker.SiPanel tool, string what) {
        // Remembering the pointer and Shows lets NegoUndecidedNow treat this same page as decided.
        _negoPtr = tool.El.Pointer; _negoShows = tool.Shows; NegoLast = what;
        NegoHold(false, "");   // decided: whatever was parked flows
        Plugin.L.LogInfo($"Negotiation player check: {what}");
    }
    // While held, a line to the person waits in the column instead of going out.
    static void NegoHold(bool on, string negName) { if (on == _negoHold) return; _negoHold = on;
        Plugin.L.LogInfo(on ? $"Negotiation: waiting for the index; the header says '{negName}', the column is on '{_context}': lines to the person wait"
                            : "Negotiation: lines to the person no longer wait"); }
    // The negotiation page: a page newly on show (another element or another showing) starts its
    // check. Until the check decides, lines to the person wait while the header names somebody
    // other than the column's person.
    static void TickNego() {
        var tool = NegoUi.Tool();
        if (tool == null) { NegoHold(false, ""); return; }
        if (tool.El.Pointer == _negoPtr && tool.Shows == _negoShows) return;
        if (tool.El.Pointer != _negoSeenPtr || tool.Shows != _negoSeenShows) {
            _negoSeenPtr = tool.El.Pointer; _negoSeenShows = tool.Shows;
            float now = Time.realtimeSinceStartup;
            _negoSince = now;
            _negoShownAt = NegoBind.ShownAt(now, tool.LastT);
        }
        string negName = NegoBind.ParseHeader(NegoHeader(tool.El)).Item2;
        NegoHold(NegoBind.HoldWhileWaiting(negName, _context), negName);
        DecideNego(tool);
    }
    static void DecideNego(UiTracker.SiPanel tool) {
        float age = Time.realtimeSinceStartup - _negoSince;
        string negName = NegoBind.ParseHeader(NegoHeader(tool.El)).Item2;  // "" when unreadable
        // The player's node on the page resolves him by index; the name is then the fallback judging.
        ulong playerNode = NegoPlayerNode(tool.El);
        uint poUid = 0; string poName = "";
        var poNames = new List<string>();
        if (playerNode != 0 && GameData.Init() == "ok") {
            var pidx = BindingProbe.PersonIndexUnder(playerNode, out _);
            // The page node resolving to the manager himself is not taken as the player.
            if (pidx >= 0 && pidx != GameData.ManagerPersonIndex()) poUid = GameData.UidFromPersonIndex(pidx);
            var po = poUid != 0 ? GameData.Player(poUid, pidx) : null;
            if (po != null) {
                var pCommon = po["common_name"] as string ?? "";
                var pFirst = po["first_name"] as string ?? "";
                var pLast = po["last_name"] as string ?? "";
                poName = pCommon.Length > 0 ? pCommon : (pFirst + " " + pLast).Trim();
                // Candidates for matching the header: common name, "First Last", "First·Last" and
                // the last name alone.
                poNames.AddRange(new[] { pCommon, pFirst + " " + pLast, pFirst + "·" + pLast, pLast });
            } else poUid = 0;
        }
        var judge = NegoBind.Judge(poUid, poNames, negName, ContextUid, _context, _pendingProfile, age);
        // Wait leaves the check undecided, so it runs again and age keeps growing.
        if (judge.Act == NegoBind.Act.Wait) return;
        bool direct = false;   // the negotiation's player is not the one the direct talk is bound to
        if (judge.Act == NegoBind.Act.Same || judge.Act == NegoBind.Act.GiveUp) {
            // Same or GiveUp normally just close the check; only when a direct talk is bound to
            // someone else do they become a rebind.
            if (!DirectBind.NegoTakesColumn(DirectNow, poUid, ContextUid)) {
                Done(tool, $"{judge.Act}: {judge.Why} (uid read {poUid} '{poName}', header '{negName}', column uid {ContextUid} '{_context}')");
                return;
            }
            direct = true;
            // After a GiveUp with a uid read from the page, the rebind keeps that uid and node;
            // after a Same, the uid is 0.
            judge = new NegoBind.Verdict {
                Act = NegoBind.Act.Rebind, Uid = (uint)(judge.Act == NegoBind.Act.GiveUp && poUid != 0 ? poUid : 0),
                KeepNode = judge.Act == NegoBind.Act.GiveUp && poUid != 0,   // keep the node only when the object says it is his
                Why = $"a direct talk is on and the negotiation's player is not read as him ({judge.Act}: {judge.Why})" };
        }
        var reading = negName.Length > 0 ? negName : poName;
        if (direct && reading.Length == 0) {
            // No name to bind the column to: end the direct talk here instead.
            var leavingName = DirectShownNow;
            LeaveDirect("换到谈判页");
            if (_title != null) _title.text = Lang.T("私下谈谈", "Private chat");
            ClearIfNewPerson("", true);
            Say("系统", Lang.T($"（谈判页出现了，读不出谈的是谁：和{leavingName}的直接聊已结束。要再聊，在名单里点人，或在球员页点「私下谈谈」）",
                               $"(A negotiation page came up and whom it is about can't be read: the direct talk with {leavingName} has ended. To talk again, click someone in the list, or press \"Private chat\" on a player's page)",
                               $"(협상 화면이 열렸지만 누구와의 협상인지 읽을 수 없습니다: {leavingName} 님과의 직접 대화가 끝났습니다. 다시 대화하려면 명단에서 사람을 누르거나 선수 페이지에서 “일대일 대화”를 누르세요)"));
            Done(tool, $"direct talk left: {judge.Why}; no name to bind the column to");
            return;
        }
        var was = DirectNow ? DirectShownNow : _context;
        uint wasUid = ContextUid;
        LeaveDirect("换到谈判页");           // a negotiation read replaces a direct talk
        // An Adopt makes _lastContext equal the reading, so statusChange below is false and no
        // switch is announced.
        if (judge.Act == NegoBind.Act.Adopt) _lastContext = reading;     // a person's first index read: not a talk switch to announce
        _context = reading;
        ContextKey = (ulong)(judge.KeepNode ? (long)playerNode : 0L);
        ContextScreen = "ContractNegotiationTool";
        ContextKind = "";
        ContextUid = 0;
        // With no node kept, ContextKey is 0 and nothing waits for a profile.
        _deferClear = false; _pendingProfile = ContextKey != 0;   // node-bound = still establishing the profile; else nothing to wait for
        // This runs after the new context is set, because Readdress copies _context,
        // ContextScreen, ContextKey and ContextKind into each line.
        int carried = CarryNegoLines(_negoShownAt);               // lines typed here are the negotiation player's lines
        // Announce only when the name changed and there was a previous talk to leave.
        bool statusChange = reading != _lastContext;
        ClearIfNewPerson(_context, false);
        if (_title != null) _title.text = _context;
        if (statusChange && was.Length > 0) Say("系统", Lang.T($"（谈判页是{reading}的合同：聊天栏换到{reading}这边，和{was}的谈话已结束）",
                                                               $"(The negotiation on screen is {reading}'s: the chat moved to him, the talk with {was} has ended)",
                                                               $"(화면의 협상은 {reading}의 계약입니다: 채팅이 그쪽으로 옮겨졌고, 이전 대화({was})는 종료되었습니다)"));
        Done(tool, $"{judge.Act}: {judge.Why}; from '{was}' (uid {wasUid}) to '{reading}' (uid {judge.Uid}, node {(judge.KeepNode ? $"0x{playerNode:X}" : "none")}); {carried} line(s) typed here carried over");
    }
    // Lines typed on this screen before the check named the negotiation's player were meant for him:
    // readdress them to the named player and send them on.
    static int CarryNegoLines(float shownAt) {
        void Readdress(Outgoing m) { m.Uid = 0; m.Context = _context; m.Screen = ContextScreen; m.ContextKeyHex = ContextKey.ToString("X"); m.PersonKind = ContextKind; }
        // A line counts as typed here when it came from the direct-talk screen, has no uid yet,
        // was queued at or after the page appeared, and belongs to the current binding.
        Func<Outgoing, bool> typedHere = m => m.Screen == "DirectTalkTool" && m.Uid == 0 && m.At >= shownAt && m.Binding == Binding();
        int n = Held.Retag(typedHere, Binding(), Readdress);
        var inboxCarry = Inbox.Where(typedHere).ToList();
        // Inbox lines are taken out, readdressed and queued again.
        foreach (var m in inboxCarry) { Inbox.Remove(m); Readdress(m); Enqueue(m, true); }
        n += inboxCarry.Count;
        if (n > 0) Plugin.L.LogInfo($"Negotiation: {n} line(s) typed on this screen before the check carried to '{_context}' ({inboxCarry.Count} taken back from the inbox)");
        return n;
    }
}

/*
 * Runs the column's direct talk, a one-to-one chat with a player or staff member picked from a
 * list while the game page stays as it is. EnterDirectFromList and EnterDirectRow work out the
 * uid, kind and name to use, and EnterDirect runs its checks, reads the person's facts through
 * DirectFacts and has DirectBind decide whether entry is allowed. On success it stores the binding
 * in _direct and starts a transcript segment. While bound, DirectTick watches for a page taking
 * the column, a loaded save or a new manager, and DirectSendOk rechecks the person before each
 * line. LeaveDirect ends the segment, while DropDirect only clears _direct, the segment fields and
 * the Context fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Core.Logging.Interpolation;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

    // ===== 聊天列 =====
    internal static partial class ChatPanel
    {
        /// <summary>
        /// Reads the person's row from the table chosen by kind; any kind other than "staff" or
        /// "player" gives null, as does a read that throws (logged as a warning). expectIdx goes
        /// only to the player read. Name falls back to first plus last name, trimmed, when
        /// common_name is empty: "" with "Ana" and "" gives "Ana". IsManager holds when uid is the
        /// human uid or the row's person index equals the manager's.
        /// </summary>
        static DirectBind.Facts DirectFacts(uint uid, string kind, int expectIdx = -1)
        {
            Dictionary<string, object> d = null;
            try { d = kind == "staff" ? GameData.Staff(uid) : kind == "player" ? GameData.Player(uid, expectIdx) : null; }
            catch (Exception e) { Plugin.L.LogWarning($"Direct talk: reading uid {uid}: {e.Message}"); }
            if (d == null) return null;
            // Returns "" for a missing key or a non-string value, so the Trim and Length calls
            // below never see null.
            string S(string n) => d.TryGetValue(n, out var o) ? (o as string ?? "") : "";
            var name = S("common_name");
            var idx = d.TryGetValue("person_index", out var io) && io != null ? Convert.ToInt32(io) : -1;
            // A failing manager lookup leaves me at -1, which turns off the index match for
            // IsManager, since -1 is never accepted there.
            var me = -1; try { me = GameData.ManagerPersonIndex(); } catch { }
            // A missing uid becomes 0, and WorksForManager stays null rather than false when the
            // key is absent or not a bool, so callers can tell unknown from no.
            return new DirectBind.Facts
            {
                Uid = d.TryGetValue("uid", out var ui) && ui != null ? Convert.ToUInt32(ui) : 0,
                Index = idx,
                Name = name.Length > 0 ? name : (S("first_name") + " " + S("last_name")).Trim(),
                Dob = S("date_of_birth").Trim(),
                WorksForManager = d.TryGetValue("works_for_manager", out var o) && o is bool w ? w : (bool?)null,
                IsManager = (GameData.HumanUid != 0 && uid == GameData.HumanUid) || (me >= 0 && idx == me)
            };
        }
        /// <summary>
        /// Copies the on-screen negotiation's element pointer and show count into both the current
        /// and the seen fields, then releases the negotiation hold so the column stays with the
        /// direct talk. Any exception is logged and entry goes on.
        /// </summary>
        static void DirectSettleNegoShowing()
        {
            try
            {
                var np = NegoUi.Tool();
                if (np == null) return;
                _negoPtr = _negoSeenPtr = np.El.Pointer; _negoShows = _negoSeenShows = np.Shows;
                NegoHold(false, "");                                  // 直接聊接手：栏位归直接聊
                NegoLast = "a direct talk started while this negotiation was on screen: the column stays on the direct talk";
                Plugin.L.LogInfo($"Negotiation player check: {NegoLast}");
            }
            catch (Exception e) { Plugin.L.LogWarning($"Direct talk: negotiation screen: {e.Message}"); }
        }
        /// <summary>
        /// Returns a status string instead of throwing: "direct" means the talk started, every
        /// other value is a refusal or a no-op. Checks run in this order: layout, column, busy,
        /// feedback panel, same person already bound, a page line still waiting, then the fact
        /// check. nameFromGame false means shownName came from memory; memName and memDob are then
        /// passed on, and nameKnown is folded into the one flag CheckEntry receives.
        /// </summary>
        internal static string EnterDirect(uint uid, string kind, string shownName, bool nameFromGame = true, string memName = "", string memDob = "", bool nameKnown = true)
        {
            if (Classic) return "classic layout: not used";
            // Build is tried once when there is no root; if the root is still null, entry is
            // refused.
            if (_root == null) Build(); if (_root == null) return "no column";
            if (BusyBlock()) return "busy: the plugin is working in the game";
            if (_fbOpen) return "refused: the feedback panel is open";
            // Picking the same uid and kind again only shows the column and focuses the input; the
            // segment and transcript are left alone.
            if (DirectNow && _direct.Uid == uid && _direct.Kind == kind) { Show(true); _input?.Focus(); return "already talking to him directly"; }
            // 上一句还在等对方回答：这次不进直接聊
            if (PageLineOpenNow())
            {
                Plugin.L.LogInfo($"Direct talk with '{shownName}' (uid {uid}) not started: a line is still waiting for its answer");
                var wait = Lang.T("（上一句还在等回答：等对方回完这句，再从名单里换人）",
                    "(The last line is still waiting for its answer: wait until it is answered, then pick someone in the list)",
                    "(방금 보낸 말에 대한 답을 기다리는 중입니다. 답이 온 뒤에 명단에서 다른 사람을 고르세요)");
                // The notice is added only when it is not already the last transcript line, so
                // repeated clicks don't stack copies.
                if (Transcript.Count == 0 || Transcript[Transcript.Count - 1] != "系统：" + wait) Say("系统", wait);
                return "refused: a line is still waiting for its answer";
            }
            var own = DirectFacts(uid, kind);
            // Facts are read without an expected index, and CheckEntry receives them as read, null
            // included.
            var why = DirectBind.CheckEntry(uid, kind, shownName, own, OldService, nameFromGame && nameKnown, !nameFromGame, memName, memDob);
            if (why != null)
            {
                Plugin.L.LogInfo($"Direct talk with '{shownName}' (uid {uid}, {kind}) not started: {why}" + (own != null ? $" (read: uid {own.Uid}, index {own.Index}, '{own.Name}', own {own.WorksForManager})" : ""));
                // The refusal text names the person by the list's display name for this uid, with
                // shownName as the fallback.
                Say("系统", DirectWhyText(DirectBind.EntryWhyShown(why, !nameFromGame, false), ContactsCore.DisplayName(ContactsData.Names(), uid, shownName), false));
                return "refused: " + why;
            }
            Show(true);
            // An open offer form gets one tick before the negotiation state is settled and the new
            // binding is stored; a failure there is logged and does not stop entry.
            try { if (OfferUi.Tool() != null) TickOffer(); } catch (Exception e) { Plugin.L.LogWarning("Direct talk: offer form: " + e.Message); }
            DirectSettleNegoShowing();
            // The binding records the save generation and manager epoch at entry; DirectTick and
            // DirectSendOk compare the live values against these.
            var b = DirectBind.Bind(uid, kind, own, GameData.Generation, GameData.ManagerEpoch);
            if (!nameFromGame) b.Shown = (shownName ?? "").Trim();  // 记忆里的名字：界面标题先显示它
            _direct = b;
            _context = b.Name; ContextKey = 0; ContextScreen = "direct"; ContextKind = kind; ContextUid = uid;
            // Flags left over from an earlier context are reset so they don't carry into this
            // talk.
            _pendingProfile = false; _deferClear = false; _retriedIndex = false; _mismatchRetried = false; _pendingEnd = null; _offerHeaderPending = false;
            SetTarget("auto");
            ClearIfNewPerson(_context, true);
            StartSegment(uid, _context, kind);
            var shown = DirectShown(b);
            if (_title != null) _title.text = shown;
            SyncTargetRow();
            // Loan state counts only for players; staff pass null. The morale wording is chosen
            // only for an own player, and the not-your-club tail only when the person is not own.
            var own2 = DirectBind.IsOwn(own.WorksForManager, kind == "player" ? ContactsData.LoanOf(uid) : null);
            Say("系统", DirectStartNote(shown, kind == "player" && own2, own2));
            Plugin.L.LogInfo($"Direct talk started: '{b.Name}' uid {b.Uid} ({b.Kind}), index {b.Index}, generation {b.Gen}, own {own.WorksForManager}");
            try { _input?.Focus(); } catch { }
            return "direct";
        }
        /// <summary>
        /// withMorale picks the note that mentions settling morale; when own is false a tail is
        /// inserted before the closing bracket.
        /// </summary>
        internal static string DirectStartNote(string shown, bool withMorale, bool own)
        {
            var note = !withMorale
                ? Lang.T("（直接和" + shown + "聊：游戏页面不用动。这里只是说话：不填表、不登记、不替你点游戏选项，聊天里答应的事也不会记成要核对的承诺；点「结束谈话」结算你们的关系。别的页面点「私下谈谈」、游戏弹出对话卡、谈判页或报价表接手时，这段谈话先结束）",
                    "(Talking to " + shown + " directly: the game page stays as it is. This is only talking: nothing is filled in, registered or picked for you, and promises made here are not tracked; press \"End talk\" to settle your relationship. A page's \"Private chat\", a game conversation card, a negotiation or an offer form taking over ends this talk first)",
                    "(" + shown + " 님과 직접 대화: 게임 화면은 그대로 둡니다. 여기서는 대화만 합니다. 협상 테이블이나 제안서를 채우거나 등록하지 않고 게임 선택지를 대신 고르지도 않으며, 여기서 한 약속은 확인할 약속으로 기록하지 않습니다. “대화 종료”를 누르면 관계를 정산합니다. 다른 페이지의 “일대일 대화”, 게임 대화 카드, 협상 화면이나 이적 제의 화면으로 대화가 넘어가면 이 대화는 먼저 끝납니다)")
                : Lang.T("（直接和" + shown + "聊：游戏页面不用动。这里只是说话：不填表、不登记、不替你点游戏选项，聊天里答应的事也不会记成要核对的承诺；点「结束谈话」结算士气和关系。别的页面点「私下谈谈」、游戏弹出对话卡、谈判页或报价表接手时，这段谈话先结束）",
                    "(Talking to " + shown + " directly: the game page stays as it is. This is only talking: nothing is filled in, registered or picked for you, and promises made here are not tracked; press \"End talk\" to settle morale and relationship. A page's \"Private chat\", a game conversation card, a negotiation or an offer form taking over ends this talk first)",
                    "(" + shown + " 님과 직접 대화: 게임 화면은 그대로 둡니다. 여기서는 대화만 합니다. 협상 테이블이나 제안서를 채우거나 등록하지 않고 게임 선택지를 대신 고르지도 않으며, 여기서 한 약속은 확인할 약속으로 기록하지 않습니다. “대화 종료”를 누르면 사기와 관계를 정산합니다. 다른 페이지의 “일대일 대화”, 게임 대화 카드, 협상 화면이나 이적 제의 화면으로 대화가 넘어가면 이 대화는 먼저 끝납니다)");
            if (own) return note;
            var tail = Lang.T("。他不是你队里的人：聊完只结算他对你的关系，不改他的士气；转会、合同的事这里谈不了，要谈去他的页面点「私下谈谈」",
                ". He is not one of your club's people: when the talk ends only his relationship with you is settled, his morale is not changed; transfers and contracts can't be discussed here, open his page and press \"Private chat\" for those",
                ". 그 사람은 감독님 구단 소속이 아닙니다. 대화가 끝나면 감독님과의 관계만 정산하고 사기는 바꾸지 않습니다. 이적이나 계약 이야기는 여기서 할 수 없으니, 그런 이야기는 그 사람의 페이지에서 “일대일 대화”를 눌러 해 주세요");
            // The tail goes inside the bracket: "(… first)" becomes "(… first" + ". He is not …" +
            // ")". This relies on each language's note ending in its closing bracket.
            return note[..^1] + tail + note[^1];   // 先去掉句末括号、接上尾巴、再闭上
        }
        // 直接聊的人的名字：界面上记下的名字优先，没有才按名单查
        internal static string DirectShown(DirectBind.Bound b)
        {
            // A null binding gives an empty title.
            if (b == null) return "";
            if (!string.IsNullOrWhiteSpace(b.Shown)) return b.Shown;
            return ContactsCore.DisplayName(ContactsData.Names(), b.Uid, b.Name);
        }
        /// <summary>
        /// Lookup order: the own club list, then loaned-in players entered by their list name with
        /// nameKnown false, then people talked to before whose record maps to a talk kind. For
        /// those the kind is probed and the remembered game name and birth date go to the check. An
        /// unknown uid returns a message with the list state.
        /// </summary>
        internal static string EnterDirectFromList(uint uid)
        {
            if (Classic) return "classic layout: not used";
            var own = ContactsData.Own().FirstOrDefault(p => p.Uid == uid);
            if (own != null) return EnterDirect(own.Uid, own.Kind, own.Name);
            // 租借进来的人：按名单里的名字进
            if (ContactsData.LoanOf(uid) == "in" && ContactsData.Names().TryGetValue(uid, out var cn))
                return EnterDirect(uid, "player", cn.Name, true, "", "", false);
            var talked = ContactsData.Talked().FirstOrDefault(p => p.Uid == uid);
            // An empty TalkKind marks a talked-to record that can't be used for a direct talk.
            if (talked != null && DirectBind.TalkKind(talked.Kind, talked.Who) != "")
                return EnterDirect(talked.Uid, ProbeKind(talked.Uid, DirectBind.TalkKind(talked.Kind, talked.Who)), talked.Name, nameFromGame: false, memName: talked.GameName, memDob: talked.Dob);
            return "uid " + uid + " is not in the club list or among the players / staff talked to (/contacts/own: " + ContactsData.State + ")";
        }
        // 名单那行点进直接聊：本队的人按名单名字进；别人带记下的游戏名和生日去核对
        internal static string EnterDirectRow(ContactRow r)
        {
            // Own rows that are loaned in enter with nameKnown false; other rows have their kind
            // probed and carry the remembered game name and birth date.
            return r.Own
                ? EnterDirect(r.Uid, r.Kind, r.Name, nameFromGame: true, nameKnown: !r.LoanIn)
                : EnterDirect(r.Uid, ProbeKind(r.Uid, r.TalkKind), r.Name, nameFromGame: false, memName: r.GameName, memDob: r.Dob, nameKnown: true);
        }
        // 提示的那张表查不到这个 uid 时试另一张；都查不到就按提示传
        static string ProbeKind(uint uid, string hint)
        {
            // Any hint other than "staff" starts with the player table: hint "coach" tries player
            // first, then staff. Each try is a full DirectFacts read, so up to two reads happen.
            // If both fail the first kind is returned, and EnterDirect's check then gets null
            // facts.
            var first = hint == "staff" ? "staff" : "player";
            var other = first == "staff" ? "player" : "staff";
            if (DirectFacts(uid, first) != null) return first;
            if (DirectFacts(uid, other) != null) return other;
            return first;
        }
        static void LeaveDirect(string why)
        {
            if (!DirectNow) return;
            // The binding is taken out before the segment is ended; the segment is then switched
            // off and the context is cleared.
            var b = _direct; _direct = null;
            EndSegmentUpTo(why, -1, false);
            DirectSegmentOff();
            _context = ""; ContextKey = 0; ContextScreen = ""; ContextKind = ""; ContextUid = 0; _lastContext = ""; SyncTargetRow();
            Plugin.L.LogInfo($"Direct talk with '{b.Name}' (uid {b.Uid}) ended: {why}");
        }
        static void DirectSegmentOff()
        {
            // The next segment can only start at the current transcript end, so earlier lines
            // never belong to it.
            _segBound = null; _segUid = 0; _segStart = Transcript.Count;
        }
        static bool YieldDirect()
        {
            // Returns false when no segment is bound or a direct talk is active. Otherwise any
            // leftover binding is dropped, without touching the segment, and true is returned.
            if (_segBound == null || DirectNow) return false;
            if (_direct != null) { Plugin.L.LogInfo($"Direct talk with '{_direct.Name}' (uid {_direct.Uid}): '{ContextScreen}' took the column; the talk ends here"); _direct = null; SyncTargetRow(); }
            return true;
        }
        // 丢掉直接聊，不结算
        static void DropDirect(string why)
        {
            // Clears without ending the segment; b may already be null, hence the null-conditional
            // reads in the log.
            var b = _direct; _direct = null; DirectSegmentOff(); _context = ""; ContextKey = 0; ContextScreen = ""; ContextKind = ""; ContextUid = 0; _lastContext = "";
            if (_title != null) _title.text = Lang.T("私下谈谈", "Private chat");
            SyncTargetRow();
            Plugin.L.LogInfo($"Direct talk with '{b?.Name}' (uid {b?.Uid}) dropped: {why}");
        }
        static void DirectClosed()
        {
            if (!DirectNow) return;
            DropDirect("column closed");
            // The negotiation pointer and show count stored by DirectSettleNegoShowing are reset
            // as well.
            _negoPtr = IntPtr.Zero; _negoShows = -1;
        }
        static void LeaveDirectForClassic()
        {
            if (!DirectNow) return;
            // The transcript is quick-cleared and the plugin's own typing indicator is hidden
            // before the talk is left.
            QuickClear("classic layout");
            if (_typing != null && !_nativeTyping) Typing(false, "", false);
            LeaveDirect("切回经典界面");
            _negoPtr = IntPtr.Zero; _negoShows = -1;
        }
        static void DirectTick()
        {
            // Only PageTook ends the segment; Reload and NewManager drop the talk without ending
            // it and tell the user. Any other result just resyncs the target row.
            switch (DirectBind.Look(_direct, GameData.Generation, ContextScreen, GameData.ManagerEpoch))
            {
                case DirectBind.Watch.PageTook:
                    Plugin.L.LogInfo($"Direct talk with '{_direct.Name}': '{ContextScreen}' has the column now");
                    _direct = null;
                    // The segment is ended only when one is still bound.
                    if (_segBound != null) { EndSegmentUpTo("页面接手", -1, false); DirectSegmentOff(); }
                    SyncTargetRow();
                    break;
                case DirectBind.Watch.Reload:
                {
                    // The name is taken before DropDirect clears _direct.
                    var shown = DirectShown(_direct);
                    DropDirect("another save generation");
                    Say("系统", Lang.T("（读档了：和" + shown + "的直接聊已结束，这段谈话没有结算（存档变了，对不上人）。要接着聊，在名单里再点他）",
                        "(A save was loaded: the direct talk with " + shown + " has ended and was not settled (another save: the person may not match). Click him in the list again to talk)",
                        "(게임을 불러왔습니다: " + shown + " 님과의 직접 대화가 끝났고 정산하지 않았습니다 (불러온 게임이 달라 같은 사람인지 확인할 수 없습니다). 다시 대화하려면 명단에서 그 사람을 누르세요)"));
                    break;
                }
                case DirectBind.Watch.NewManager:
                {
                    var shown = DirectShown(_direct);
                    DropDirect("another human manager");
                    Say("系统", Lang.T("（人控经理换了：和" + shown + "的直接聊已结束，这段谈话没有结算。名单会按新经理重新读；要聊，在名单里再点人）",
                        "(The human manager changed: the direct talk with " + shown + " has ended and was not settled. The list is read again for the new manager; to talk, click someone in it)",
                        "(조작하는 감독이 바뀌었습니다: " + shown + " 님과의 직접 대화가 끝났고 정산하지 않았습니다. 명단은 새 감독 기준으로 다시 불러옵니다. 대화할 사람을 명단에서 다시 누르세요)"));
                    break;
                }
            }
            SyncTargetRow();
        }
        // 每句发出前再从游戏核对一遍这个人
        static bool DirectSendOk()
        {
            var b = _direct;
            // The bound index is sent as the expected index only for players; staff reads pass -1.
            // Recheck then compares the fresh facts with the binding, the generation and the
            // epoch.
            var facts = DirectFacts(b.Uid, b.Kind, b.Kind == "player" ? b.Index : -1);
            var why = DirectBind.Recheck(b, GameData.Generation, facts, OldService, GameData.ManagerEpoch);
            if (why == null) return true;
            Plugin.L.LogInfo($"Direct talk: line to '{b.Name}' (uid {b.Uid}) not sent: {why}" + (facts != null ? $" (read: uid {facts.Uid}, index {facts.Index}, '{facts.Name}', own {facts.WorksForManager})" : ""));
            var text = DirectWhyText(why, DirectShown(b), true);
            // As on entry, the refusal is added only if it is not already the last transcript
            // line.
            if (Transcript.Count == 0 || Transcript[Transcript.Count - 1] != "系统：" + text) Say("系统", text);
            return false;
        }
        static bool DirectEndOk(string reason)
        {
            if (DirectBind.EndAllowed(_segBound, _segUid, GameData.Generation, GameData.ManagerEpoch)) return true;
            var prefix = $"Direct talk with '{_segBound?.Name}' not settled ({reason}): ";
            // The log reason is picked in order: a changed save generation first, then a changed
            // manager epoch, and otherwise a segment uid that differs from the bound uid. Nothing
            // is shown in the column.
            var why = _segBound != null && _segBound.Gen != GameData.Generation ? "another save generation"
                : DirectBind.EpochChanged(_segBound, GameData.ManagerEpoch) ? "another human manager"
                : $"segment uid {_segUid} is not the bound {_segBound?.Uid}";
            Plugin.L.LogInfo(prefix + why);
            return false;
        }
        internal static bool MayShowLine(string token, string who, string text)
        {
            if (DirectBind.MayShow(DirectNow ? _direct : null, token)) return true;
            var t = text ?? "";
            // Logged text is cut to 60 characters plus an ellipsis: a 100-character line logs its
            // first 60.
            Plugin.L.LogInfo($"Direct talk: a line not addressed to the column's talk was not shown ({(string.IsNullOrEmpty(token) ? "no directTo" : "directTo " + token)}; {who}: {(t.Length > 60 ? t[..60] + "…" : t)})");
            return false;
        }
        /// <summary>
        /// With no direct talk active, DirectBind gets a null binding.
        /// </summary>
        internal static bool MayShowTyping(string token, bool on) => DirectBind.MayShowTyping(DirectNow ? _direct : null, token, on);
        static bool PageLineOpenNow()
        {
            // A page line counts as open from a non-direct say waiting in the inbox, a held say, a
            // shown typing indicator, or the await time taken at polling, judged against the
            // current time with a 60-second window.
            return DirectBind.PageLineOpen(Inbox.Any(m => m.Kind == "say" && m.Mode != "direct"), Held.Items.Any(m => m.Kind == "say"),
                _typing != null, _pageAwaitAt, Time.realtimeSinceStartup, 60f);
        }
        static void DirectNoteLine(string who)
        {
            // -1 means nothing is awaited; only a line from a speaker DirectBind counts as
            // answering clears it.
            if (DirectBind.Answers(who)) _pageAwaitAt = -1f;
        }
        static void DirectNoteTypingOff()
        {
            _pageAwaitAt = -1f;
        }
        static void DirectOnPoll(string caps)
        {
            KeepDirectFromOldService(caps);
            // The await time is set to each poll that still finds a non-direct say queued, so it
            // follows the latest such poll.
            if (Inbox.Any(m => m.Kind == "say" && m.Mode != "direct")) _pageAwaitAt = Time.realtimeSinceStartup;
        }
        // 旧版对话服务不认直接聊：它拿不走的条目留在这边，不发出去
        static void KeepDirectFromOldService(string caps)
        {
            // With null caps nothing is filtered.
            if (caps == null) return;
            // The matches are copied first, so removing them from the inbox doesn't change the
            // sequence being walked.
            var kept = Inbox.Where(m => !DirectBind.PollMayTake(m.Mode, caps)).ToList();
            if (kept.Count == 0) return;
            foreach (var m in kept)
            {
                Inbox.Remove(m);
                // Say items that carry a transcript line index (0 or more) are recorded in
                // _notSentAt; other kept items are only removed.
                if (m.Kind == "say" && m.Line >= 0) _notSentAt.Add(m.Line);
            }
            // The warning and the notice are repeated on every poll that keeps at least one item.
            Plugin.L.LogWarning($"Direct talk: {kept.Count} item(s) not given to the service (its caps '{caps}' don't include 'direct')");
            Say("系统", Lang.T("（连上的对话服务版本较旧，不认直接聊：直接聊里的话没有发给它，也不会结算。更新插件和对话服务后再聊；在球员页点「私下谈谈」照常能用）",
                "(The chat service that is connected is older and doesn't know direct talks: what was said in the direct talk was not sent to it and won't be settled. Update the plugin and the chat service; \"Private chat\" on a player's page works as usual)",
                "(연결된 대화 서비스가 이전 버전이라 직접 대화를 지원하지 않습니다: 직접 대화에서 한 말은 서비스로 보내지 않았고 정산하지도 않습니다. 플러그인과 대화 서비스를 업데이트하세요. 선수 페이지의 “일대일 대화”는 평소대로 쓸 수 있습니다)"));
        }
    }

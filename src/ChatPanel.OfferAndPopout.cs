using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine.UIElements;

namespace FmLlm
{
    internal static partial class ChatPanel
    {
        /// <summary>
        /// Empty when the column is not on the offer form.
        /// </summary>
        internal static string CurrentSellGuard() =>
            ContextScreen == "TransferOfferTool" ? _offerSellGuard : "";

        /// <summary>
        /// Who the open offer form is about and what it holds. Empty: not on the offer form.
        /// </summary>
        internal static string CurrentOfferGuard() =>
            ContextScreen == "TransferOfferTool" ? _offerGuard : "";

        internal static bool PoppedOut => Pop.Phase == PopPhase.Out;

        /// <summary>
        /// Reads the player page's own name row.
        /// </summary>
        private static string NegoHeader(VisualElement root)
        {
            // The search stops after 6000 elements. The first non-empty SIText named
            // club-player-text is the answer.
            foreach (VisualElement e in NegoUi.Descendants(root, 6000))
            {
                if (e.name != "club-player-text" || UiTracker.TypeName(e) != "SIText") continue;
                string t = ConvoUi.Clean(e.TryCast<TextElement>()?.text);
                if (!string.IsNullOrEmpty(t)) return t;
            }
            return "";
        }

        private static ulong NegoPlayerNode(VisualElement root)
        {
            ulong hit = 0;
            try
            {
                foreach (NegoUi.Row r in NegoUi.Rows(root))
                    if (r.Keys.Count > 0) { hit = Convert.ToUInt64(r.Keys[0], 16); break; }
            }
            catch { }
            if (hit == 0)
            {
                System.Collections.Generic.List<(ulong key, string path, string r)> any = UiTracker.BindKeysUnder(root, 1);
                if (any.Count > 0) hit = any[0].key;
            }
            if (hit == 0) return 0;
            // A "Player" ancestor is tried first and "_remap0" only after it. Either one counts
            // only if it has a child of that name that holds a person reference.
            ulong ancestor = BindingProbe.AncestorWithChild(hit, "Player");
            ulong p = ancestor != 0 ? PersonChild(ancestor, "Player") : 0;
            if (p == 0)
            {
                ancestor = BindingProbe.AncestorWithChild(hit, "_remap0");
                p = ancestor != 0 ? PersonChild(ancestor, "_remap0") : 0;
            }
            return p;
        }

        private static ulong PersonChild(ulong parentKey, string name)
        {
            try
            {
                var bsys = SI.Core.GameSubsystems.Get<SI.Bindable.BindingSubsystem>();
                var key = new SI.Bindable.Bindings.Key(parentKey);
                SI.Bindable.IReadOnlyNode parent = bsys?.GetNode(ref key);
                // The first child with the right name whose value is a PersonReference wins.
                // Children with that name but another value are skipped.
                for (SI.Bindable.IReadOnlyNode c = parent?.FirstChild; c != null; c = c.NextSibling)
                    if (c.Name == name && c.Value?.TryCast<SI.Core.ReferenceTypedValue>()?.m_value?.TryCast<FM.UI.PersonReference>() != null)
                        return c.Key.m_key;
            }
            catch (Exception e) { Plugin.L.LogWarning("Negotiation player node: " + e.Message); }
            return 0;
        }

        // The offer form watcher. A form that went away lets the column go (LeaveOffer, with its
        // grace); the attached form only has its late header read again; a form newly in sight is
        // pending from its first sight until it attaches, which happens while the column is shown. A
        // form the column was attached to and then left (a direct talk took the column) is not taken
        // again while it stays up.
        private static void TickOffer()
        {
            UiTracker.SiPanel tool = OfferUi.Tool();
            if (tool == null)
            {
                _pendPtr = IntPtr.Zero; _doneFormPtr = IntPtr.Zero;
                if (_offerPtr != IntPtr.Zero || ContextScreen == "TransferOfferTool") LeaveOffer();
                return;
            }
            _leaveSince = 0;
            bool attached = tool.El.Pointer == _offerPtr && ContextScreen == "TransferOfferTool";
            if (attached && OfferUi.Guard(tool) == _offerGuard)
            {
                if (_offerHeaderPending) RetryOfferHeader(tool);
                return;
            }
            if (!attached && tool.El.Pointer == _doneFormPtr && OfferUi.RootKey(tool) == _doneFormRoot) return;
            if (!ShownNow()) return;
            if (_pendPtr != tool.El.Pointer) { _pendPtr = tool.El.Pointer; _pendSince = UnityEngine.Time.realtimeSinceStartup; }
            OpenOfferIfShown();
        }

        private static void EnsureOfferAttached()
        {
            // Ticks only while the column is shown and the offer form is present.
            try { if (ShownNow() && OfferUi.Tool() != null) TickOffer(); }
            catch (Exception e) { Plugin.L.LogWarning("EnsureOfferAttached: " + e.Message); }
        }

        private static bool OfferFormPending()
        {
            try
            {
                UiTracker.SiPanel p = ShownNow() ? OfferUi.Tool() : null;
                if (p == null) { _pendPtr = IntPtr.Zero; return false; }
                // A form counts as pending for 3 seconds from _pendSince, and only while it is the
                // same element. A hidden, missing or different form ends the wait.
                return _pendPtr == p.El.Pointer && UnityEngine.Time.realtimeSinceStartup - _pendSince < 3f;
            }
            catch { return false; }
        }

        private static void RetryOfferHeader(UiTracker.SiPanel tool)
        {
            // When the deadline passes, retrying stops and the title keeps "?".
            if (UnityEngine.Time.realtimeSinceStartup > _offerHeaderUntil) { _offerHeaderPending = false; return; }
            string club = "", player = "";
            // A header read that throws leaves the retry pending for a later frame until the
            // deadline.
            try { (club, player) = OfferUi.Header(tool.El); } catch { return; }
            // The title row stays empty while the rest of the form is already there; keep trying for a short while
            // rather than giving up on the first frame or two.
            if (club.Length == 0) return;
            _offerHeaderPending = false;
            if (_title != null) _title.text = Lang.T("对方俱乐部 · ", "Club · ") + club;
            // A player name set at attach time is never overwritten here.
            if (_offerPlayer.Length == 0 && player.Length > 0) _offerPlayer = player;
            // The conversation was set up before the header was there; the name it is saved under has to follow it.
            string renamed = _offerPlayer.Length > 0 ? club + "（" + _offerPlayer + "）" : club;
            string oldName = _context;
            // The rename happens only while the column is still on the offer form. _lastContext
            // and _segName follow only if they held the old name.
            if (ContextScreen == "TransferOfferTool" && oldName != renamed)
            {
                if (_lastContext == oldName) _lastContext = renamed;
                if (_segName == oldName) _segName = renamed;
                _context = renamed;
            }
            Plugin.L.LogInfo("Offer header read late: '" + club + "' / '" + player + "'; the talk's name '" + oldName + "' -> '" + _context + "', segment '" + _segName + "'");
        }

        /// <summary>
        /// The sell guard of a form where another club bids for our player. Empty when the form has no header yet
        /// or offers no way to reject the bid.
        /// </summary>
        private static string IncomingSellGuard(UiTracker.SiPanel tool, out (string club, string player) header)
        {
            header = ("", "");
            string guard = OfferUi.SellGuard(tool);
            // A guard equal to the one already attached passed the header and reject checks
            // before, so it is returned at once. The header stays empty and AttachToOffer reads it
            // itself.
            if (guard.Length == 0 || guard == _offerSellGuard) return guard;
            header = OfferUi.Header(tool.El);
            if (header.club.Length == 0 || header.player.Length == 0) return "";
            // The reject check accepts Chinese, Korean and exact English labels, ignoring case
            // only for the English ones. A form with none of these labels gets no sell guard, so
            // the chat does not open on it.
            bool canReject = NegoUi.Buttons(tool.El).Any(b => b is "拒绝" or "拒绝报价" or "거절" or "제의 거절" or "제안 거절"
                || string.Equals(b, "Reject", StringComparison.OrdinalIgnoreCase)
                || string.Equals(b, "Reject Offer", StringComparison.OrdinalIgnoreCase));
            if (!canReject) return "";
            return guard;
        }

        private static bool OpenOfferIfShown()
        {
            try
            {
                UiTracker.SiPanel tool = OfferUi.Tool();
                if (tool == null) return false;
                bool? buying = OfferUi.HumanIsBuying(tool);
                (string club, string player) header = ("", "");
                string sellGuard = buying == false ? IncomingSellGuard(tool, out header) : "";
                // An unknown direction (null) with no sell guard does not open the chat. A bid on
                // our player opens it only through its sell guard.
                if (buying != true && sellGuard.Length == 0) return false;
                AttachToOffer(tool, true, sellGuard, header);
            }
            catch { return false; }
            return true;
        }

        private static void AttachToOffer(UiTracker.SiPanel tool, bool show, string sellGuard,
            (string club, string player) header)
        {
            // Left only for the failure paths below: a throw leaves the old values in place rather than blanking them.
            string oldSell = _offerSellGuard, oldGuard = _offerGuard;
            try
            {
                ulong rootKey = OfferUi.RootKey(tool);
                bool outgoing = sellGuard.Length > 0; // direction is decided by the caller
                // Change = same player about a different thing. Together with ContextScreen that decides whether
                // anything is reset.
                _offerGuard = OfferUi.Guard(tool);
                // This has to run before _offerSellGuard is overwritten below, or a new sell guard
                // would never count as a change.
                bool changed = _offerGuard != oldGuard || sellGuard != _offerSellGuard;
                _offerPtr = tool.El.Pointer;
                _offerRoot = rootKey;
                _offerSellGuard = sellGuard;
                var (club, player) = header;
                if (club.Length == 0)
                {
                    try { (club, player) = OfferUi.Header(tool.El); }
                    catch (Exception e) { Plugin.L.LogWarning("Offer header: " + e.Message); }
                }
                // The player's roster node is the talk's key where there is one; the form's root otherwise.
                ulong rosterKey = rootKey != 0 ? OfferUi.PlayerNode(rootKey) : 0;
                ulong key = rosterKey != 0 ? rosterKey : rootKey;
                // Club "A" with player "B" gives "A（B）" with full-width brackets, and a club alone
                // gives "A". This must match the rename done in RetryOfferHeader.
                string name = club.Length > 0 ? (player.Length > 0 ? club + "（" + player + "）" : club) : Lang.T("对方俱乐部", "The club", "상대 구단");
                // Switching from one offer to another is a new conversation too, not only arriving at the form.
                // Nothing is reset when the talk is about the same thing as before.
                bool newConversation = ContextScreen != "TransferOfferTool" || key != ContextKey || key == 0 || changed;
                if (newConversation)
                {
                    if (name == _lastContext) _lastContext = "";
                    _context = name;
                    ContextKey = key;
                    ContextScreen = "TransferOfferTool";
                    ContextKind = ""; ContextUid = 0;
                    _deferClear = false;
                    _pendingProfile = ContextKey != 0;
                    if (GameData.Init() == "ok") GameData.StartIndex();
                    ClearIfNewPerson(_context);
                    Plugin.L.LogInfo("Chat attached to the transfer offer form: '" + name + "' key=0x" + ContextKey.ToString("X"));
                }
                _offerPlayer = player;
                // Player, agent and both go back to auto on every attach, even when the talk
                // carries on. Any other value besides auto and club is reset only when a new
                // conversation starts.
                if ((newConversation && Target is not ("auto" or "club")) || Target is "player" or "agent" or "both") SetTarget("auto");
                if (show) Show(on: true);
                if (_title != null) _title.text = Lang.T("对方俱乐部 · ", "Club · ") + (club.Length > 0 ? club : "?");
                // The 20-second window for reading a late header restarts on every attach.
                // Retrying is needed only while the club name is missing.
                _offerHeaderPending = club.Length == 0; _offerHeaderUntil = UnityEngine.Time.realtimeSinceStartup + 20f;
                if (newConversation && outgoing)
                    Say("系统", Lang.T("（你在和买方俱乐部谈已收到的报价。双方确认具体条件后，插件可以填好还价，再由你提交。游戏会处理答复。）", "(You are discussing an incoming offer with the buying club. After you agree on the terms, the plugin can fill the counteroffer. You submit it and FM decides the outcome.)"));
                else if (newConversation)
                    Say("系统", Lang.T($"（报价表开着：现在是和{(club.Length > 0 ? club : "对方俱乐部")}谈{(player.Length > 0 ? player : "这名球员")}的报价条件。" +
                        "谈妥后插件会把条件填进报价表，提交报价要你自己点）",
                        $"(The offer form is open: you are now talking to {(club.Length > 0 ? club : "the other club")} about the offer for {(player.Length > 0 ? player : "this player")}. Once you agree, the plugin fills the form; you submit the offer yourself)",
                        $"(제의 서식이 열려 있습니다. 논의 상대: {(club.Length > 0 ? club : "상대 구단")} · 대상 선수: {(player.Length > 0 ? player : "이 선수")}. 합의하면 플러그인이 조건을 서식에 채우고, 제의 제출은 직접 하셔야 합니다)"));
                // Clearing _pendPtr ends OfferFormPending's wait for this form as soon as the
                // attach succeeds.
                _doneFormPtr = _offerPtr; _doneFormRoot = rootKey; _pendPtr = IntPtr.Zero;
                SelfCheck.WarnOnce();
                if (show) _input?.Focus();
            }
            catch (Exception e)
            {
                _offerPtr = IntPtr.Zero; _offerSellGuard = oldSell; _offerGuard = oldGuard;
                // The same failure repeats while the form is held: log it once in five seconds unless the message changes.
                if (e.Message != _attachWarnText || UnityEngine.Time.realtimeSinceStartup - _attachWarnAt >= 5f)
                { _attachWarnText = e.Message; _attachWarnAt = UnityEngine.Time.realtimeSinceStartup; Plugin.L.LogWarning("AttachToOffer: " + e.Message); }
            }
        }

        private static void LeaveOffer()
        {
            _offerPtr = IntPtr.Zero; _offerRoot = 0;
            // Only the offer binding goes. A talk about another screen has nothing to do with a form that closed,
            // so only our own conversation leaves.
            if (ContextScreen != "TransferOfferTool") { _leaveSince = 0; _offerSellGuard = ""; return; }
            try
            {
                // The clock starts on the first call after the form closes, and the 2-second grace
                // below is measured from it.
                if (_leaveSince <= 0) _leaveSince = UnityEngine.Time.realtimeSinceStartup;
                // Back on the same player's page: the column returns to that page instead of being cleared.
                VisualElement talk = null;
                foreach (var (_, _, e) in UiTracker.Walk(-1, 100000))
                {
                    if (e.name != "fmllm-talk-button" || !UiTracker.Shown(e)) continue;
                    if (UiTracker.OwningSiPanel(e)?.Id == "PlayerReport" && SamePlayerPage()) { talk = e; break; }
                }
                // With the talk button hidden by the setting, the player page's anchor stands in
                // for it.
                if (talk == null && !Plugin.ShowTalkButton.Value)
                {
                    VisualElement anchor = UiTracker.TalkAnchorPage("PlayerReport");
                    if (anchor != null && SamePlayerPage()) talk = anchor;
                }
                if (talk != null)
                {
                    _leaveSince = 0;
                    OpenFrom(talk, false, false);
                    _offerSellGuard = "";
                    Plugin.L.LogInfo("Left the transfer offer form: the column is on " + ContextScreen + " again");
                    return;
                }
                // The game can be between two pages for a moment: wait briefly before the talk is let go.
                if (UnityEngine.Time.realtimeSinceStartup - _leaveSince < 2f) return;
                _leaveSince = 0;
                // The talk keeps the offered player's name, or a generic title if there is none.
                string name = _offerPlayer.Length > 0 ? _offerPlayer : Lang.T("私下谈谈", "Private chat");
                ContextScreen = ""; _offerSellGuard = "";
                ContextKey = 0; ContextKind = ""; ContextUid = 0;
                _context = name;
                ClearIfNewPerson(name);
                if (_title != null) _title.text = name;
                Plugin.L.LogInfo("Left the transfer offer form: not on his page, the column is about nobody for now");
            }
            catch (Exception e) { _leaveSince = 0; Plugin.L.LogWarning("LeaveOffer: " + e.Message); }
        }

        private static bool SamePlayerPage()
        {
            // With no player name known, any page counts as the same player.
            if (_offerPlayer.Length == 0) return true;
            foreach (var (_, _, e) in UiTracker.Walk(-1, 100000))
            {
                if (e.name != "PlayerName" || !UiTracker.Shown(e)) continue;
                string t = Clean(e.TryCast<TextElement>()?.text);
                // The first shown, non-empty PlayerName decides. With none shown, the page does
                // not count as the same.
                if (t.Length > 0) return t == _offerPlayer;
            }
            return false;
        }

        private static void SayPopNote(string text)
        {
            Say("系统", text);
            _popNotes.Add("系统：" + text);
        }

        /// <summary>See PopoutNotes.cs: a passing note is taken out of the transcript, and every offset that names a transcript INDEX is carried with it.</summary>
        private static void DropPopNotes()
        {
            if (_popNotes.Count == 0) return;
            var gone = PopoutNotes.Find(Transcript, _popNotes);
            // The note list is emptied even when none of the notes are still in the transcript, so
            // they are never searched for twice.
            _popNotes.Clear();
            if (gone.Count == 0) return;
            try
            {
                _segStart = PopoutNotes.Shift(_segStart, gone);
                // Indices of notes that were removed are dropped, not shifted. Every other index
                // moves past the removed lines.
                System.Collections.Generic.List<int> shifted = _notSentAt.Where(i => !gone.Contains(i))
                    .Select(i => PopoutNotes.Shift(i, gone)).ToList();
                _notSentAt.Clear();
                foreach (int i in shifted) _notSentAt.Add(i);
                foreach (Outgoing h in Held.Items) h.Line = PopoutNotes.Shift(h.Line, gone);
                foreach (Outgoing o in Inbox) o.Line = PopoutNotes.Shift(o.Line, gone);
                if (_pendingEnd != null) _pendingEnd.At = PopoutNotes.Shift(_pendingEnd.At, gone);
                // Every index in gone refers to the transcript as it was before removal. All
                // offsets are shifted first and the lines removed last, so each shift uses the
                // same numbering.
                PopoutNotes.RemoveAt(Transcript, gone);
                RenderAll();
                Plugin.L.LogInfo("Pop-out: " + gone.Count + " passing note(s) taken out of the transcript");
            }
            catch (Exception e) { Plugin.L.LogWarning("Pop-out notes: " + e.Message); }
        }

        private static Button PopoutHeaderButton()
        {
            var clear = new UnityEngine.Color(0, 0, 0, 0);
            Button b = ChatLook.Pill(PopoutStrings.Button, () => PopoutRequest(), clear, clear, HeadLinkSize, 13);
            ChatLook.TextStyle(b); b.name = "fmllm-popout"; b.tooltip = PopoutStrings.ButtonTip;
            HeadLinkStyle(b);
            return b;
        }

        internal static string PopoutRequest()
        {
            try
            {
                // Only an idle pop-out can be requested. The returned string is what the
                // /popout/request route answers.
                if (Pop.Phase != PopPhase.None) return "already " + Pop.Phase;
                if (BusyBlock()) return "busy";
                string caps = UpdateFlow.ServiceCapsSeen;
                // No capabilities and no live service means "no service". A live service with an
                // empty capability list falls through and gets "service has no popout".
                if (caps.Length == 0 && !ServiceAlive) { Say("系统", PopoutStrings.NoService); return "no service"; }
                if (!caps.Contains("popout"))
                {
                    Say("系统", PopoutStrings.OldService);
                    return "service has no popout";
                }
                Pop.Request(PopClock.Now);
                // Clearing the list before the opening note means only this attempt's notes are
                // removed later.
                _popNotes.Clear();
                SayPopNote(PopoutStrings.Opening);
                Plugin.L.LogInfo("Chat pop-out requested; waiting for the service's window");
                return "requested";
            }
            catch (Exception e) { Plugin.L.LogWarning("PopoutRequest: " + e.Message); return "error: " + e.Message; }
        }

        private static void EnterOut()
        {
            if (_root == null) Build();
            // Without a column to move, the pop-out is called off at once.
            if (_root == null) { Pop.Recall(double.NaN); Plugin.L.LogWarning("Pop-out: no column to move"); return; }
            // Keeps the game handling input while its own window is unfocused: see PopoutState.EnterBackground.
            try
            {
                bool was = UnityEngine.Application.runInBackground;
                bool? set = Pop.EnterBackground(was);
                // A null result leaves runInBackground unchanged.
                if (set.HasValue) UnityEngine.Application.runInBackground = set.Value;
                Plugin.L.LogInfo("Pop-out: Application.runInBackground was " + was + (set.HasValue ? ", set to true" : ", left as it is"));
            }
            catch (Exception e) { Plugin.L.LogWarning("Pop-out runInBackground: " + e.Message); }
            KeyboardBlock.Off(); // the service's own page owns the keyboard now: our hook must not swallow typing there
            try { _input?.Blur(); } catch { }
            try { _root.style.display = DisplayStyle.None; } catch { }
            _popHidden = true;
            ApplyPoppedFab();
            SyncReserve();
            SayPopNote(PopoutStrings.Out);
            try { if (UnityEngine.Screen.fullScreenMode == UnityEngine.FullScreenMode.ExclusiveFullScreen) SayPopNote(PopoutStrings.Exclusive); }
            catch { }
            Plugin.L.LogInfo("Chat pop-out: the column is in the service's window");
        }

        private static void LeaveOut(string why, bool say)
        {
            try
            {
                bool? set = Pop.LeaveBackground(UnityEngine.Application.runInBackground);
                if (set.HasValue) UnityEngine.Application.runInBackground = set.Value;
            }
            catch (Exception e) { Plugin.L.LogWarning("Pop-out runInBackground back: " + e.Message); }
            DropPopNotes();
            // The background setting and the passing notes are restored even if the column never
            // went out. The rest runs only when it was hidden.
            if (!_popHidden) return;
            _popHidden = false;
            try { if (_fab != null) _fab.text = FabLook().Item1; } catch { }
            if (_root != null) Show(on: true);
            if (say) Say("系统", PopoutStrings.Back);
            Plugin.L.LogInfo("Chat pop-out ended (" + why + "): the column is back in the game");
        }

        internal static void PopoutRecall(string why)
        {
            bool was = Pop.Recall(double.NaN);
            LeaveOut(why, false);
            // A false result from Recall means the column was not out yet, which is only logged.
            if (!was) Plugin.L.LogInfo("Pop-out recalled before it was out (" + why + ")");
        }

        private static void ApplyPoppedFab()
        {
            try
            {
                if (_fab == null) return;
                _fab.style.display = DisplayStyle.Flex;
                // The button stays visible and names the service's window while the column is out.
                if (_fab.text != PopoutStrings.Tag) _fab.text = PopoutStrings.Tag;
            }
            catch { }
        }

        private static void AfterBuildPopped()
        {
            _popHidden = true;
            try { _root.style.display = DisplayStyle.None; } catch { }
            ApplyPoppedFab();
        }

        private static void TickPopout()
        {
            PopoutState.Event ev = Pop.Tick(PopClock.Now);
            if (ev == PopoutState.Event.RequestTimedOut)
            {
                DropPopNotes();
                Say("系统", PopoutStrings.Failed);
                Plugin.L.LogInfo("Chat pop-out: the service did not open a window in time");
            }
            else if (ev == PopoutState.Event.BeatLost) LeaveOut("the service went silent", true);
            // Reapplied every 15th frame: a rebuild of the column can undo the tag.
            if (_popHidden && Pop.Phase == PopPhase.Out && UnityEngine.Time.frameCount % 15 == 0) ApplyPoppedFab();
        }

        internal static string PopoutRoute(string path, System.Collections.Generic.Dictionary<string, string> q)
        {
            switch (path)
            {
                // Test routes change game state, so they answer only while [Debug] FaultRoutes is on.
                case "/popout/request":
                    if (!Plugin.FaultRoutes.Value) return Json.Err(path + ": test route, set [Debug] FaultRoutes = true first");
                    return Runner.RunOnMain(() => Json.Ok(PopoutRequest()));
                case "/popout/recall":
                    if (!Plugin.FaultRoutes.Value) return Json.Err(path + ": test route, set [Debug] FaultRoutes = true first");
                    return Runner.RunOnMain(() =>
                    {
                        PopoutRecall("route");
                        return Json.Ok(PopoutStateDict());
                    });
                case "/popout/bg":
                    if (!Plugin.FaultRoutes.Value) return Json.Err(path + ": test route, set [Debug] FaultRoutes = true first");
                    return Runner.RunOnMain(() => PopoutTest(path, q));
                case "/popout/want":
                    // Polling keeps a requested or open pop-out alive. In Idle the route only
                    // reports the phase.
                    if (Pop.Phase != PopPhase.None) Pop.Beat(PopClock.Now);
                    return Json.Ok(new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["phase"] = Pop.Phase.ToString().ToLowerInvariant(),
                        ["proto"] = 1,
                    });
                case "/popout/view":
                    return Runner.RunOnMain(() =>
                    {
                        // A view request counts as a beat too.
                        if (Pop.Phase != PopPhase.None) Pop.Beat(PopClock.Now);
                        return Json.Ok(PopoutView());
                    });
                case "/popout/ack":
                    // "on" counts only when it is exactly "1".
                    return Runner.RunOnMain(() => Json.Ok(PopoutAck(q.ContainsKey("on") && q["on"] == "1", q.Get(CardFields.Reason))));
                case "/popout/act":
                    return Runner.RunOnMain(() => Json.Ok(PopoutAct(q.Get("what"))));
                case "/popout/draft":
                    return Runner.RunOnMain(() => Json.Ok(PopoutDraftIn(q.Get("text"))));
                case "/popout/submit":
                    return Runner.RunOnMain(() =>
                    {
                        if (Pop.Phase != PopPhase.None) Pop.Beat(PopClock.Now);
                        string text = q.Get("text");
                        string sub = "";
                        try { sub = PopoutSubmit(text); }
                        catch (Exception e)
                        {
                            return Json.Err("submit failed: " + e.Message);
                        }
                        // "sent" means the line went out; any other result is the reason it did
                        // not, passed back as it stands.
                        if (sub != "sent") return Json.Ok(new Dictionary<string, object>{["submitted"] = false, ["reason"] = sub});
                        return Json.Ok(new Dictionary<string, object>{["submitted"] = true, ["text"] = text});
                    });
                case "/popout/state":
                    return Runner.RunOnMain(() => Json.Ok(PopoutStateDict()));
                default:
                    return Json.Err("unknown route " + path);
            }
        }

        private static string PopoutAck(bool on, string reason)
        {
            var r = Pop.Ack(on, PopClock.Now);
            Plugin.L.LogInfo("Pop-out ack on=" + on + " (" + reason + "): " + r);
            if (r == PopoutState.AckResult.Entered) EnterOut();
            else if (r == PopoutState.AckResult.Left)
            {
                // Leaving before the column was ever out means the pop-out did not happen.
                bool were = _popHidden;
                // An empty reason is logged as "service". A "recalled" reason leaves without the
                // back note.
                LeaveOut(reason.Length > 0 ? reason : "service", reason != "recalled");
                if (!were) Say("系统", PopoutStrings.Failed);
            }
            return r.ToString().ToLowerInvariant();
        }
    }

    /// <summary>Reading the bridge's query fields.</summary>
    internal static class QueryExt
    {
        /// <summary>The field's value, "" when it is absent.</summary>
        internal static string Get(this Dictionary<string, string> q, string key) =>
            q != null && q.TryGetValue(key, out var v) && v != null ? v : "";
    }

    /// <summary>Field names the pop-out window sends.</summary>
    internal static class CardFields
    {
        internal const string Reason = "reason";
    }
}

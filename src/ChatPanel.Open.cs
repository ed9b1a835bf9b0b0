using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm
{
    // The in-game chat column.
    internal static partial class ChatPanel
    {
        /// <summary>
        /// Changing the uid bumps the reply generation, so replies started for the previous person
        /// no longer match. Setting the same uid again leaves pending replies alone.
        /// </summary>
        internal static uint ContextUid
        {
            get { return _contextUid; }
            private set
            {
                if (_contextUid != value)
                    InvalidateNativeReplies();
                _contextUid = value;
            }
        }

        /// <summary>
        /// The stamp a native reply must still match on delivery. A change to the session, the data
        /// generation, the reply generation or the card key makes older replies stale.
        /// </summary>
        internal static string NativeReplyContext =>
            Session + ":" + GameData.Generation + ":" +
            _nativeReplyGeneration + ":" +
            CardRead.ReplyKey(ContextKey, _cardReRootedTo, _cardOrigKey).ToString("X");

        private static void InvalidateNativeReplies()
        {
            // The counter only needs to differ from its previous value, so wrapping at the top of
            // its range is allowed instead of throwing.
            unchecked { _nativeReplyGeneration++; }
            // The typing row belongs to a reply that will now be dropped, so it is taken off.
            if (_nativeTyping) Typing(false, "", false);
        }

        internal static bool CanReceiveNativeReply(string context)
        {
            return IdentityGuard.CanDeliverNative(
                ShownNow(), context, NativeReplyContext);
        }

        private static Button NewFab()
        {
            var look = FabLook();
            string label = look.Item1;
            var activeBorder = look.Item2;
            var normalBorder = look.Item3;
            _fabKind = look.Item4;
            var fab = ChatLook.Pill(label, Toggle, activeBorder, normalBorder, 12f, 12f);
            fab.name = "fmllm-fab";
            fab.style.unityFontStyleAndWeight = FontStyle.Bold;
            fab.style.position = Position.Absolute;
            return fab;
        }

        public static void Toggle()
        {
            // While a segment is popped out, the button brings it back.
            if (PoppedOut)
            {
                PopoutRecall("F8 / button");
                return;
            }
            // Build can fail and leave the root null, so the root is checked again before going
            // on.
            if (_root == null) Build();
            if (_root == null) return;
            bool wasShown = ShownNow();
            // In direct mode there is no page to read: just show the column and focus the input.
            if (!wasShown && DirectNow)
            {
                Show(true);
                _input?.Focus();
                return;
            }
            // Order matters here: an open offer wins first, then the page on screen, then a plain
            // show.
            if (!wasShown && OpenOfferIfShown()) return;
            // F8 is the same as the talk button when the player is on a
            // page that has one.
            if (!wasShown && OpenFromVisiblePage()) return;
            Show(!wasShown);
            if (!wasShown) _input?.Focus();
        }

        // Start about the page on screen before showing the column. False = not
        // handled.
        private static bool OpenFromVisiblePage()
        {
            try
            {
                // The walk is capped, so a very large tree cannot stall the key press.
                foreach (var (depth, type, el) in UiTracker.Walk(-1, 0x186A0))
                {
                    // Talk buttons left over from pages that are not displayed are skipped.
                    if (el.name != "fmllm-talk-button" || !UiTracker.Shown(el)) continue;
                    Plugin.L.LogInfo("F8 / AI button on a player page: opening the chat " +
                        "about that player");
                    OpenFrom(el, true);
                    return true;
                }
            }
            catch (Exception ex) { Plugin.L.LogWarning("OpenFromVisiblePage: " + ex.Message); }
            // No button visible because the talk button is off: the page the
            // visitor opened is the one to talk about.
            try
            {
                if (!Plugin.ShowTalkButton.Value)
                {
                    var page = UiTracker.TalkAnchorPage(null);
                    if (page != null)
                    {
                        Plugin.L.LogInfo("F8 / AI button on a player page (talk button off): " +
                            "opening the chat about that page");
                        OpenFrom(page, true);
                        return true;
                    }
                }
            }
            catch (Exception ex) { Plugin.L.LogWarning("OpenFromVisiblePage (page): " + ex.Message); }
            return false;
        }

        // "Would Toggle hide?": under the popout the window is the chat,
        // elsewhere the root must be alive and displayed.
        internal static bool ShownNow()
        {
            // The popped-out window counts as shown, so Toggle recalls it rather than opening the
            // column.
            if (PoppedOut) return true;
            try
            {
                // Reading a destroyed root may throw; that case counts as hidden.
                return _root != null && Alive(_root) && _root.style.display.value != DisplayStyle.None;
            }
            catch { return false; }
        }

        public static void Show(bool on = true)
        {
            if (_root == null) Build();
            if (_root == null) return;
            // Under the popout the column never comes on.
            if (PoppedOut) return;
            // Closing drops pending native replies so they cannot answer in
            // another page's context.
            if (!on)
            {
                // Only a column that was actually showing bumps the generation, so a repeated
                // close does not drop replies twice.
                if (ShownNow()) InvalidateNativeReplies();
                KeyboardBlock.Off();
            }
            // A column the visitor opens owes no skipped 'show's, and no round may re-show it
            // later.
            if (on) { _closedSkips = 0; _autoHidden = false; }
            if (!on && _busy)
            {
                // A round's column closed early: remember how many calls are
                // still open, so their 'show's are skipped.
                _closedSkips = Math.Max(1, _busyCount);
                _closedSkipsAt = Time.realtimeSinceStartup;
                // SetBusy(false) zeroes the call count, so the count has to be saved above first.
                SetBusy(false);
            }
            _root.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            if (_fab != null) _fab.style.display = on ? DisplayStyle.None : DisplayStyle.Flex;
            SyncReserve();
        }

        // The busy cover: a bar just under the title block while a service
        // round works in the game. While it is on, the keyboard block is
        // released and the input loses focus.
        private static void SetBusy(bool on)
        {
            _busy = on;
            // Turning the cover off resets the count, so the next round starts from zero.
            if (!on) _busyCount = 0;
            if (on) _busySince = Time.realtimeSinceStartup;
            if (_busyBar == null) return;
            if (on)
            {
                try
                {
                    // Before the first layout pass the height can be NaN or near zero. In that
                    // case the bar keeps its previous top.
                    float bottom = _headEl.layout.yMax;
                    if (!float.IsNaN(bottom) && bottom > 20f)
                        _busyBar.style.top = bottom + 4f;
                }
                catch { }
                KeyboardBlock.Off();
                try { _input?.Blur(); } catch { }
            }
            _busyBar.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // The cover must not stay over a dead session forever: if no 'show'
        // comes, take it off after the timeout.
        private static void TickBusyTimeout()
        {
            if (!_busy) return;
            // Real time is used, so a paused or slowed game still lets the cover time out.
            if (Time.realtimeSinceStartup - _busySince <= BusyTimeoutS) return;
            Plugin.L.LogWarning("Chat cover: no 'show' answer for " + BusyTimeoutS + "s " +
                                "(calls open: " + _busyCount + "); taking it off");
            SetBusy(false);
        }

        // A visitor's own press while the cover is up: note that we are busy,
        // at most once every few seconds.
        private static bool BusyBlock()
        {
            if (!_busy) return false;
            // Within 5 s of the last note, presses are swallowed silently.
            if (Time.realtimeSinceStartup - _busyNoteAt < 5f) return true; // keep the press away, the first note said enough
            _busyNoteAt = Time.realtimeSinceStartup;
            Say("系统", Lang.T("（正在帮你操作游戏，等它做完再点）", "(Working in the game: wait until it is done)"));
            return true;
        }

        // A service round needs the page: hide the column, work, then restore.
        internal static void AutomationHide(bool force)
        {
            if (_root == null || !Alive(_root)) return;
            // Under the popout the page is uncovered anyway: count the call
            // and show the cover only.
            if (PoppedOut) { _busyCount++; SetBusy(true); return; }
            bool wasShown = ShownNow();
            // Show(false) below can set a skip count while busy. This round should not skip its
            // own 'show', so the count is cleared again after it.
            _closedSkips = 0; // a new round supersedes any earlier count
            // With the reserve active the column can stay up, and only the cover is shown. Passing
            // force hides it anyway.
            if (wasShown && ChatReserve.Active && !force) { _busyCount++; SetBusy(true); return; }
            Show(false);
            _closedSkips = 0;
            // Only a column this round has hidden is shown again.
            if (wasShown) _autoHidden = true;
        }
        internal static void AutomationShow()
        {
            // Several calls of one round overlap: the cover comes off with
            // the last of them. A column closed during a round skips the
            // 'show's its round still owes, by count.
            if (_busy)
            {
                // The count never goes below zero. The cover comes off when the last open call
                // answers.
                if (_busyCount > 0) _busyCount--;
                if (_busyCount <= 0) SetBusy(false);
                return;
            }
            // Skips only count within the timeout of the close, so a late 'show' from an abandoned
            // round cannot eat a later one.
            if (_closedSkips > 0
                && Time.realtimeSinceStartup - _closedSkipsAt < BusyTimeoutS)
            { _closedSkips--; return; }
            _closedSkips = 0;
            Show(true);
        }

        // Cleans up whatever the last service round left behind.
        internal static void ServiceRoundOver()
        {
            if (_typing != null) { Plugin.L.LogInfo("Service poll: the last round left the typing row; removed"); _typing.RemoveFromHierarchy(); _typing = null; _nativeTyping = false; }
            if (_busy)
            {
                Plugin.L.LogInfo("Service poll: the last round left the 'working' cover (calls open: " +
                                 _busyCount + "); taken off");
                SetBusy(false);
            }
            // A column the visitor hid by hand during the round stays hidden.
            _closedSkips = 0; // a 'show' skip must not outlive its round
            if (_autoHidden)
            {
                _autoHidden = false;
                // The column is re-shown only if this round hid it and it is still hidden now.
                if (_root != null && Alive(_root) && !ShownNow())
                {
                    Plugin.L.LogInfo("Service poll: the last round left the column hidden; shown again");
                    Show(true);
                }
            }
        }

        private static string Clean(string t)
        {
            if (string.IsNullOrEmpty(t)) return "";
            string s = System.Text.RegularExpressions.Regex.Replace(t, @"<[^>]+>", "");
            s = s.Replace("\u200B", "");
            return s.Trim();
        }

        // Find the visited person and read their profile, once the index is
        // built.
        private static void TickProfile()
        {
            if (!_pendingProfile || Time.realtimeSinceStartup < _profileRetryAt) return;
            if (GameData.IndexState == "not built")
            {
                if (GameData.Ready) GameData.StartIndex(false, false, PlayerAskedHere);
                // Until the index can start, try again every 0.5 s.
                if (GameData.IndexState == "not built") _profileRetryAt = Time.realtimeSinceStartup + 0.5f;
                return;
            }
            // While building, wait for a later tick; the pending flag stays set.
            if (GameData.IndexState.StartsWith("building")) return;
            // The flag is cleared before resolving, and only the retry paths set it again, so a
            // failed probe does not loop.
            _pendingProfile = false;
            uint uid = 0;
            string how; int resolveIdx = -1;
            try
            {
                resolveIdx = BindingProbe.PersonIndexUnder(ContextKey, out how);
            }
            catch (Exception ex)
            {
                how = "probe failed: " + ex.Message;
            }
            if (resolveIdx >= 0)
            {
                uid = GameData.UidFromPersonIndex(resolveIdx);
                how = "PersonReference index " + resolveIdx + " (" + how + ")";
                // On a staff page the index under the page may be a suspect
                // one: an unknown layout, the manager's own row, or a row
                // that missed before.
                bool wall = StaffScreens.Contains(ContextScreen) &&
                    (GameData.StaffLayout != "ok" || resolveIdx == GameData.ManagerPersonIndex() ||
                     MissedIndex.Contains(resolveIdx));
                // A second miss on the same index marks it. From then on it hits the wall and gets
                // no more reloads.
                if (uid == 0 && _retriedIndex) MissedIndex.Add(resolveIdx);
                // The first miss triggers one index reload, unless the index is already suspect.
                if (uid == 0 && !_retriedIndex && !wall)
                {
                    // One index reload, then try again.
                    _pendingProfile = true;
                    GameData.StartIndex(true, false, PlayerAskedHere);
                    // If the reload could not start because the game is loading, the retry flag
                    // stays unset and another attempt comes in 0.5 s.
                    if (!GameData.IndexState.StartsWith("building") && GameData.QuietForLoad)
                    { _profileRetryAt = Time.realtimeSinceStartup + 0.5f; return; }
                    _retriedIndex = true;
                    return;
                }
            }
            _retriedIndex = false;
            if (uid == 0)
            {
                (uid, how) = GameData.UidFromKey(ContextKey);
            }
            Plugin.L.LogInfo("Context key 0x" + ContextKey.ToString("X") + " -> uid " + uid + " (" + how + "); index " + GameData.IndexState);
            ContextUid = uid;
            if (StaffScreens.Contains(ContextScreen))
            {
                // The manager's own profile: nobody to talk to here.
                if (uid == 0 && resolveIdx >= 0 && resolveIdx == GameData.ManagerPersonIndex())
                {
                    ContextKind = "self";
                    Say("系统", Lang.T("（这是你自己的资料页，没有人可以私下谈。到职员或球员的页面再点「私下谈谈」；说给「职员」「董事会」照常可用）", "(This is your own profile: there is nobody to talk to here. Open a staff member's or a player's page and press \"Private chat\"; \"Staff\" and \"Board\" work as usual)"));
                    return;
                }
                var st = uid != 0 ? GameData.Staff(uid) : null;
                // A miss while the index is rebuilding is retried once.
                if (uid != 0 && st == null && !_mismatchRetried && GameData.IndexState.StartsWith("building"))
                { _mismatchRetried = true; _pendingProfile = true; return; }
                _mismatchRetried = false;
                StaffProfile(uid, st);
                return;
            }
            var pl = uid != 0 ? GameData.Player(uid, resolveIdx) : null;
            if (uid != 0 && pl == null && !_mismatchRetried && GameData.IndexState.StartsWith("building"))
            { _mismatchRetried = true; _pendingProfile = true; return; }
            _mismatchRetried = false;
            // A uid that is not a player may still be a staff member.
            if (uid != 0 && pl == null)
            {
                var st = GameData.Staff(uid);
                if (st != null) { StaffProfile(uid, st); return; }
            }
            if (pl != null) ContextKind = "player";
            if (uid == 0 || pl == null)
            {
                if (_deferClear) { _deferClear = false; ClearIfNewPerson("", false); }
                Say("系统", uid == 0
                        ? Lang.T($"（没能从页面认出是哪名球员：key 0x{ContextKey:X}）", $"(Could not tell which player this page is about: key 0x{ContextKey:X})", $"(이 페이지가 어느 선수에 대한 것인지 알 수 없습니다: key 0x{ContextKey:X})")
                        : Lang.T("（读取球员资料失败）", "(Could not read the player's details)"));
                return;
            }
            // A title already read from the page is kept. The game data only fills in a missing or
            // deferred one.
            if (_deferClear || string.IsNullOrEmpty(_context))
            {
                // Prefer common_name - the name the game shows on the screen.
                string cn = pl["common_name"] as string ?? "";
                string fn = pl["first_name"] as string ?? "";
                string ln = pl["last_name"]  as string ?? "";
                string fromProps = cn.Length > 0 ? cn : (fn + " " + ln).Trim();
                if (fromProps.Length > 0)
                {
                    _context = fromProps;
                    if (_title != null) _title.text = fromProps;
                }
                if (_deferClear) { _deferClear = false; ClearIfNewPerson(_context, false); }
                Plugin.L.LogInfo("Title from game data: '" + _context + "' (uid " + uid + ")");
            }
            // A new segment starts only when the uid or the kind changes.
            if (uid != _segUid || _segKind != "player") NewSegment(uid, _context);
            CardAfterProfile(resolveIdx,
                pl.TryGetValue("works_for_manager", out var wm) && wm is true);
            var per = (Dictionary<string, int>)pl["personality"];
            _ = (Dictionary<string, int>)pl["attributes"];
            string contract = "";
            if (pl.TryGetValue("contract", out var c) && c is Dictionary<string, object> cd)
                contract = $"，合同到 {cd["end"]}，周薪 £{cd["wage_per_week_gbp"]:N0}";
            Plugin.L.LogInfo("Profile: " + pl["common_name"] + " " + pl["first_name"] + " " + pl["last_name"] +
                ", born " + pl["date_of_birth"] + ", CA " + pl["ca"] + "/PA " + pl["pa"] + contract +
                "; Amb " + per["Ambition"] + " Loy " + per["Loyalty"] + " Pro " + per["Professionalism"] +
                " Pre " + per["Pressure"] + " Tem " + per["Temperament"] + " Con " + per["Controversy"]);
        }

        // A new person on the stage starts a new segment.
        private static void NewSegment(uint uid, string name)
        {
            // The same uid under another kind ends the open segment before the new one starts.
            if (_segUid != 0 && _segUid == uid && _segKind != ContextKind)
            {
                // Player and staff share the game's uid space: the same uid
                // of another kind is a genuine switch.
                EndSegmentUpTo("换页", -1, true);
            }

            StartSegment(uid, name, ContextKind);
        }

        // A staff member's page: title from the staff row, own segment.
        private static void StaffProfile(uint uid, Dictionary<string, object> st)
        {
            ContextKind = "staff";
            if (st != null)
            {
                if (_deferClear || string.IsNullOrEmpty(_context))
                {
                    // common_name first: same reason as the player path.
                    string cn = st["common_name"] as string ?? "";
                    string fn = st["first_name"] as string ?? "";
                    string ln = st["last_name"]  as string ?? "";
                    string fromProps = cn.Length > 0 ? cn : (fn + " " + ln).Trim();
                    if (fromProps.Length > 0)
                    {
                        _context = fromProps;
                        if (_title != null) _title.text = fromProps;
                    }
                }
            }
            if (_deferClear) { _deferClear = false; ClearIfNewPerson(_context, false); }
            // A staff page with no uid starts no segment.
            if (uid != 0 && (uid != _segUid || _segKind != "staff")) NewSegment(uid, _context);
            Plugin.L.LogInfo("Staff member: '" + _context + "' uid " + uid + (st != null
                ? ", relationship with the manager " + st["relationship_with_manager"]
                : " (not in the index)"));
        }

        public static void OpenFrom(VisualElement anchor, bool show = true, bool focus = true)
        {
            // Context is reset before the page is read. Setting ContextUid to zero also drops
            // replies for the previous person.
            LeaveDirect("打开页面");
            _context = "";
            ContextKey = 0; ContextScreen = ""; ContextKind = ""; ContextUid = 0;
            try
            {
                var panel = UiTracker.OwningSiPanel(anchor);
                // The owning panel is searched; without one, the anchor itself.
                var root = panel?.El ?? anchor;
                if (panel != null) { ContextKey = panel.Key; ContextScreen = panel.Id; }
                if (StaffScreens.Contains(ContextScreen)) ContextKind = "staff";
                var keys = UiTracker.BindKeysUnder(root, 6);
                Plugin.L.LogInfo("Binding keys on " + ContextScreen + ": " +
                    string.Join(", ", keys.Select(k => "0x" + k.Item1.ToString("X") + "@" + k.Item3)));
                // With no owning panel, the first binding key found under the anchor is used.
                if (ContextKey == 0 && keys.Count > 0) ContextKey = keys[0].Item1;
                // The title from the visible PlayerName element first.
                if (!TestIgnorePageName)
                {
                    foreach (var (depth, type, tel) in UiTracker.Walk(-1, 0x186A0))
                    {
                        if (tel.name != "PlayerName" || !UiTracker.Shown(tel)) continue;
                        var te = tel.TryCast<TextElement>();
                        string t = Clean(te?.text);
                        if (string.IsNullOrEmpty(t)) continue;
                        _context = t;
                        break;
                    }
                }
                // Otherwise the biggest-font text on the page; the profile read
                // (TickProfile) may replace it later.
                {
                    // Fallback: the largest-font visible SIText of 2 to 40 characters that is not
                    // all digits, looking at up to 4000 elements. For example, "2031" is rejected.
                    float bestH = 0;
                    int guard = 0;
                    var stack = new Stack<VisualElement>();
                    stack.Push(root);
                    bool named = _context.Length > 0;
                    while (!TestIgnorePageName && !named && stack.Count > 0
                           && guard++ < 4000)
                    {
                        var el = stack.Pop();
                        var bi = el.worldBound;
                        if (UiTracker.TypeName(el) == "SIText" && UiTracker.Shown(el) && bi.width > 1f && bi.height > 1f)
                        {
                            string t = Clean(el.TryCast<TextElement>()?.text);
                            if (!string.IsNullOrWhiteSpace(t) && t.Length >= 2 && t.Length <= 40)
                            {
                                // An all-digit text (a year) is not a name.
                                if (!t.All(char.IsDigit))
                                {
                                    float h = 0;
                                    try { h = el.resolvedStyle.fontSize; } catch { }
                                    // Strict ">" means that on equal font sizes, the first text in
                                    // tree order wins.
                                    if (h > bestH) { bestH = h; _context = t; }
                                }
                            }
                        }
                        // Children are pushed in reverse, so they pop in tree order.
                        for (int i = el.hierarchy.childCount - 1; i >= 0; i--) stack.Push(el.hierarchy.ElementAt(i));
                    }
                }
                // The profile is read only when a key was found.
                _pendingProfile = ContextKey != 0;
                if (show) NotePlayerAsked();
                if (GameData.Init() == "ok") GameData.StartIndex(false, false, PlayerAskedHere);
            }
            catch (Exception ex) { Plugin.L.LogWarning("OpenFrom: " + ex.Message); }
            Plugin.L.LogInfo("Chat opened from " + ContextScreen + " key=0x" + ContextKey.ToString("X") +
                " title='" + _context + "'");
            // With no title yet, clearing waits until the profile read knows
            // the person.
            _deferClear = _context.Length == 0 && _pendingProfile;
            if (!_deferClear) ClearIfNewPerson(_context, false);
            if (show) Show(true);
            // With no name found, the title falls back to the generic label.
            if (_title != null) _title.text = string.IsNullOrEmpty(_context) ? Lang.T("私下谈谈", "Private chat") : _context;
            SelfCheck.WarnOnce();
            if (focus) _input?.Focus();
        }
    }
}

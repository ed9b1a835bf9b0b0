/*
 * Renders the chat transcript into the column's scroll view and handles the column's scrolling,
 * diagnostics and contacts toggle, as one part of the ChatPanel class. New lines become rows
 * through AddBubble, and RenderAll rebuilds every row; both set _stickFrames to keep the view
 * pinned to the bottom for a few frames. Retract cuts the transcript from a player line onward and
 * keeps several stores in step: the transcript, queued and held messages, registration marks and
 * the contract and promise allowances. It then queues a "retract" message. The card-binding
 * methods record which person a card shows, queue at most one read per opening, and move queued
 * native events when the card's root key changes. CardOnPoll drops queued reads the service can't
 * take. The contacts methods pass toggle clicks through ContactsCore and refit the dock when the
 * wanted state changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UIElements;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace FmLlm
{
    internal static partial class ChatPanel
    {
        /// <summary>
        /// A line that isn't the last transcript entry (or any line when the transcript is empty)
        /// gets a plain ChatLook row with no pinning. Only the newest entry gets a full RowFor row
        /// and may pin the view.
        /// </summary>
        private static void AddBubble(string line)
        {
            if (_scroll == null) return;
            int idx = Transcript.Count - 1;
            if (idx < 0 || Transcript[idx] != line)
            {
                _scroll.Add(ChatLook.Row(line));
                return;
            }
            // Decided before the row is added, so AtBottom measures the old content height. The
            // player's own lines ("我…") always pin, while others pin only if the reader was
            // already at the bottom.
            bool stick = line.StartsWith("我") || AtBottom();
            _scroll.Add(RowFor(idx));
            // Eight frames of sticking carry the view down while the new row's layout settles.
            if (stick) _stickFrames = 8;
        }

        internal static void Relayout()
        {
            RenderAll();
        }

        internal static VisualElement RootEl { get { return _root; } }

        // Rebuilds every transcript row from the transcript.
        private static void RenderAll()
        {
            if (_scroll == null) return;
            _scroll.Clear();
            for (int i = 0; i < Transcript.Count; i++) _scroll.Add(RowFor(i));
            // The typing indicator is put back after all rows, so it stays below the rebuilt
            // transcript.
            if (_typing != null) _scroll.Add(_typing);
            _stickFrames = 8;
        }

        private static uint UidOfPerson(int person)
        {
            // A failed lookup yields uid 0, which Retract then passes on to RegMark.Cancels.
            try { return GameData.UidFromPersonIndex(person); }
            catch { return 0; }
        }

        // Removes the transcript from a player line onward (the chosen line included) so
        // the dialog regenerates from that point; with edit, the line text returns to the
        // reply box for editing.
        private static void Retract(int index, bool edit)
        {
            // Only entries starting with the "我：" player prefix can be retracted; any other index
            // is ignored without a message.
            if (index < 0 || index >= Transcript.Count || !Transcript[index].StartsWith("我："))
                return;
            // Lines before _segStart belong to a talk already settled, so they are refused.
            if (index < _segStart)
            {
                Say("系统", Lang.T("（这句话所在的谈话已经结算过了，撤不回了）", "(That talk has already been settled; it can't be taken back)"));
                return;
            }
            // Refused while a reply is still being typed, so the answer can't land after the cut.
            if (_typing != null)
            {
                Say("系统", Lang.T("（对方正在回答，等他说完再撤回）", "(They are answering; wait until they finish, then take it back)"));
                return;
            }
            QuickClear("retract");
            // Drops the two-character "我：" prefix, e.g. "我：你好" becomes "你好". This bare text is
            // what queued say messages and the reply box hold.
            string text = Transcript[index].Substring(2);
            // Copied before RemoveRange, because the removed lines feed the outgoing payload and
            // the scans below.
            var removing = Transcript.Skip(index).ToList();
            Transcript.RemoveRange(index, Transcript.Count - index);
            // Every queued, not yet sent say message with exactly this text is dropped too.
            Inbox.RemoveAll(m => m.Kind == "say" && m.Text == text);
            RetractHeld(index);
            // Registration evidence: marks within the removed range cancel, per kind, unless
            // they belong to another known person.
            bool useMarks = DataGate.On("retract");
            // When the DataGate is off the filter keeps no marks, so kinds is empty and Extra
            // below is null.
            var removedMarks = RegMark.TakeMarksAfter(index).Where(
                m => useMarks && (RegMark.Wide(Lang.Game)
                    || !RegMark.KnownOther(m.Uid, ContextUid))).ToList();
            var kinds = removedMarks.Select(m => m.Kind).Distinct().ToList();
            Enqueue(new Outgoing {
                Id = _nextId++, Kind = "retract", Text = text, Context = _context,
                Screen = ContextScreen, Uid = ContextUid, Target = Target,
                ContextKeyHex = ContextKey.ToString("X"), T = Time.realtimeSinceStartup,
                Lines = removing, Extra = useMarks ? new Dictionary<string, object> {
                    ["cancelled"] = kinds } : null }, false);
            Plugin.L.LogInfo($"Retracted {removing.Count} line(s) from '{text}'"
                + (edit ? " (edit)" : ""));
            RenderAll();
            // Registration kinds found in the removed lines' own words, nulls dropped; llm is true
            // when any were found. The result is compared against the mark-based verdict.
            var marked = new HashSet<string>(removing.Select(RegMark.WordsKind).Where(k => k != null));
            bool llm = marked.Count > 0;
            // The mark verdict is "" when the gate is off, "cancel" when marks were removed and
            // "keep" otherwise. The text verdict comes from llm.
            DataGate.Compare("retract", useMarks ? (kinds.Count > 0 ? "cancel" : "keep") : "",
                llm ? "cancel" : "keep", $"line {index} registered after it: {string.Join("+", kinds)}");
            // Allowances currently granted are cancelled when the removed lines carried their
            // registration; the match is decided in RegMark.Cancels.
            var aContract = ContractHook.CurrentAllow;
            var aPromise = PromiseHook.CurrentAllow;
            // Wide games clear the allowance for everyone, others only for its person.
            bool wide = RegMark.Wide(Lang.Game);
            // The allowance's person index is turned into a uid, so Cancels can compare it with
            // the context's uid.
            bool cC = aContract != null && RegMark.Cancels(Lang.Game, "contract", aContract.Person,
                UidOfPerson(aContract.Person), ContextUid, removedMarks, marked);
            bool cP = aPromise != null && RegMark.Cancels(Lang.Game, "promise", aPromise.Person,
                UidOfPerson(aPromise.Person), ContextUid, removedMarks, marked);
            // Setting zeros clears the allowance. A wide game passes person 0, otherwise the
            // allowance's own person. Failures are swallowed so the retract still completes.
            if (cC) { try { ContractHook.SetAllow(0, 0d, null, "", wide ? 0 : aContract.Person); } catch { } }
            if (cP) { try { PromiseHook.SetAllow(0, 0d, null, wide ? 0 : aPromise.Person, 0); } catch { } }
            // The notice also appears when terms were detected but no allowance is active at all.
            if (cC || cP || ((llm || kinds.Count > 0) && aContract == null && aPromise == null))
                Say("系统", Lang.T("（撤回的部分里有谈妥的条款：之前的登记已取消；谈判表里已经填进去的数字不会自动改回，请自己看一眼）",
                    "(What you took back included agreed terms: the registration is cancelled; figures already on the negotiation table stay as they are, please check them)"));
            // Lines starting "我（" record native options picked in the game, and those can't be
            // undone.
            if (removing.Any(l => l.StartsWith("我（")))
                Say("系统", Lang.T("（替你点过的游戏原生选项已经在游戏里生效，撤不回）",
                    "(Game options already picked for you have taken effect in the game and can't be taken back)"));
            if (edit && _input != null)
            {
                // With edit, the bare text returns to the reply box. _cursorToEndFrames keeps
                // moving the caret to the end over the next frames.
                _input.value = text;
                try { _input.Focus(); } catch { }
                _cursorToEndFrames = 3;
            }
        }

        // Scrollbar position readout for diagnostics.
        private static string ScrollInfo()
        {
            // An empty string when the scroller can't be read, e.g. before the column is built.
            try { var sc = _scroll.verticalScroller; return $"{sc.value:F0}/{sc.highValue:F0} pinned={_pinned}"; }
            catch { return ""; }
        }

        private static bool AtBottom()
        {
            // Counts as bottom within 60 units of the end, e.g. highValue 1000 and value 950 gives
            // 50 < 60. A scroller error counts as bottom, so AddBubble still pins.
            try { var sc = _scroll.verticalScroller; return (sc.highValue - sc.value) < 60f; }
            catch { return true; }
        }

        // Scrolls the column by the wheel itself and keeps the wheel from reaching the game.
        private static void OnWheel(WheelEvent e)
        {
            // With the guard off, the event is left alone and reaches the game.
            if (!WheelGuard) return;
            // The feedback area gets the wheel first; if it used it, the column doesn't scroll.
            if (FeedbackWheel(e))
            {
                e.StopImmediatePropagation();
                return;
            }
            try
            {
                if (_scroll != null)
                {
                    // Wheel delta is scaled by 20 and capped at ±400 per event, e.g. delta 3 gives
                    // 60 while delta 30 gives 600, capped to 400.
                    float step = Mathf.Clamp(e.delta.y * 20f, -400f, 400f);
                    var sc = _scroll.verticalScroller;
                    sc.value = Mathf.Clamp(sc.value + step, sc.lowValue, sc.highValue);
                    // Cancels any pending auto-stick so the user's own scroll isn't pulled back to
                    // the bottom.
                    _stickFrames = 0;
                }
            }
            catch (Exception ex) { Plugin.L.LogWarning("Wheel scroll failed: " + ex.Message); }
            // Propagation stops even when _scroll is null or scrolling threw, so the game never
            // sees a guarded wheel.
            e.StopImmediatePropagation();
        }

        // Diagnostics: picks what is under the column's point, sends one wheel at it, reports.
        public static Dictionary<string, object> DebugWheel(float x, float y, float dy)
        {
            var o = new Dictionary<string, object> { ["guard"] = WheelGuard };
            var panel = _root?.panel;
            if (panel == null || _scroll == null) { o["error"] = "column not on a panel"; return o; }
            // Reports which element sits under the point, to show whether the column or something
            // above it catches the wheel.
            var picked = panel.Pick(new Vector2(x, y));
            o["picked"] = picked == null ? null : picked.name + " <" + picked.GetIl2CppType().Name + ">";
            o["before"] = _scroll.scrollOffset.y;
            // With dy 0 nothing is sent, and before and after show the same offset.
            if (dy != 0)
            {
                var ev = WheelEvent.GetPooled(new Vector3(0, dy, 0), new Vector3(x, y, 0), 0);
                panel.visualTree.SendEvent(ev);
                // Returns the pooled event once it has been sent through the visual tree.
                ev.Dispose();
            }
            o["after"] = _scroll.scrollOffset.y;
            try
            {
                var sc = _scroll.verticalScroller;
                o["scroller"] = $"{sc.lowValue:0}..{sc.highValue:0} value {sc.value:0}";
                o["content"] = _scroll.contentContainer.layout.height;
                o["viewport"] = _scroll.contentViewport.layout.height;
                var cc = _scroll.contentContainer;
                o["pinned"] = _pinned; o["stick"] = _stickFrames;
                o["staleFixes"] = _scrollStale; o["fixOff"] = ScrollFixOff;
                o["ccShrink"] = cc.resolvedStyle.flexShrink;
                o["rows"] = cc.hierarchy.childCount;
                float lb = LastRowBottom();
                // NaN from the row measurement is reported as -1.
                o["lastBottom"] = float.IsNaN(lb) ? -1f : lb;
                float nd = ChatScrollMath.Needed(lb, _scroll.contentViewport.layout.height);
                o["needed"] = float.IsNaN(nd) ? -1f : nd;
                if (!DebugLight)
                {
                    // Full scan only off the debug-light build.
                    float rows = 0f;
                    for (int i = 0; i < cc.hierarchy.childCount; i++)
                    {
                        var c = cc.hierarchy.ElementAt(i);
                        // Sums each row's height and vertical margins, to compare with the content
                        // container's own height.
                        rows += c.layout.height + c.resolvedStyle.marginBottom + c.resolvedStyle.marginTop;
                    }
                    o["rowsSum"] = rows;
                    o["ccGrow"] = cc.resolvedStyle.flexGrow;
                    o["ccBox"] = cc.boundingBox.height;
                }
            }
            catch (Exception e) { o["scrollerError"] = e.Message; }
            return o;
        }

        public static Dictionary<string, object> State()
        {
            return new Dictionary<string, object>
            {
                ["built"] = _root != null,
                ["alive"] = Alive(_root),
                ["shown"] = ShownNow(),
                ["rect"] = (_root != null && Alive(_root)) ? UiTracker.Fmt(_root.worldBound) : "",
                ["focused"] = FocusedName(),
                ["transcript"] = Transcript.ToList(),
                ["context"] = _context,
                ["contextScreen"] = ContextScreen,
                ["contextKey"] = ContextKey.ToString("X"),
                ["contextUid"] = ContextUid,
                ["contextKind"] = ContextKind,
                ["session"] = Session,
                ["nativeContext"] = NativeReplyContext,
                ["loadGeneration"] = GameData.Generation,
                ["classic"] = Classic,
                ["bindMode"] = ClassicLayout.StateBindMode(Classic, BindMode),
                ["direct"] = ClassicLayout.StateDirect(Classic, DirectState()),
                ["busy"] = _busy,
                ["reserved"] = ChatReserve.Active,
                ["endButton"] = _endBtn?.text ?? "",
                ["talkEnded"] = _talkEnded,
                ["hold"] = HoldState(),
                ["serviceAlive"] = ServiceAlive,
                ["popout"] = Pop.Phase.ToString().ToLowerInvariant(),
                ["scroll"] = ScrollInfo(),
                ["quick"] = QuickState(),
                ["gameLang"] = Lang.Game,
                ["gameLangRaw"] = Lang.GameRaw,
                ["uiLang"] = Lang.Ui,
            };
        }

        // True while any of the mod's own text fields holds the keyboard focus.
        internal static bool InputFocused()
        {
            try
            {
                if (FeedbackFocused()) return true;
                if (SettingsTab.CustomFocused()) return true;
                if (ContactsFocused()) return true;
                if (_input == null || !Alive(_input)) return false;
                // Walks from the focused element up through its parents, so focus on the input's
                // inner text element also counts. It matches native pointers, not wrapper
                // references.
                for (var el = _input.focusController?.focusedElement?.TryCast<VisualElement>(); el != null; el = el.parent)
                    if (el.Pointer == _input.Pointer) return true;
                return false;
            }
            catch { return false; }
        }

        internal static string FocusedName()
        {
            try
            {
                var el = _root?.focusController?.focusedElement?.TryCast<VisualElement>();
                // Empty when nothing has focus; "?" when the lookup throws.
                return el == null ? "" : UiTracker.TypeName(el) + ":" + el.name;
            }
            catch { return "?"; }
        }

        // Whether the column is bound to a player's card.
        internal static bool BoundToCard
        {
            // Bound only when all four hold: the quick-chat card screen, a nonzero uid, a player
            // context and a known person index.
            get { return ContextScreen == "QuickChatDynamicCard" && ContextUid != 0
                    && ContextKind == "player" && _cardPersonIndex >= 0; }
        }
        private static void CardForget()
        {
            // Returns every card field to its unbound value: -1 for indices, 0 for uids and keys,
            // false for the own-player flag.
            _cardPersonIndex = -1; _cardSentUid = 0; _cardSentIndex = -1;
            _cardOrigKey = 0; _cardReRootedTo = 0; _cardOwnPlayer = false;
        }
        // The card binding is decided once the player's profile has been read.
        private static void CardAfterProfile(int pidx, bool worksForManager)
        {
            // Off the card screen, only the person binding is cleared; the sent markers stay as
            // they are.
            if (ContextScreen != "QuickChatDynamicCard")
            {
                _cardPersonIndex = -1; _cardOwnPlayer = false;
                return;
            }
            _cardPersonIndex = pidx;
            _cardOwnPlayer = worksForManager;
            CardQueueRead();
        }

        /// <summary>
        /// Clearing the sent markers lets the next opening of a card queue a new read.
        /// </summary>
        internal static void CardClosed() { _cardSentUid = 0; _cardSentIndex = -1; }

        // One read request per card opening.
        private static void CardQueueRead()
        {
            // CardRead.ShouldQueue receives the sent uid and index recorded below, which is how a
            // repeat read for the same opening is held back.
            if (!CardRead.ShouldQueue(ContextScreen, ContextKind, ContextUid,
                    _cardPersonIndex, _cardSentUid, _cardSentIndex, _cardOwnPlayer)) return;
            _cardSentUid = ContextUid;
            _cardSentIndex = _cardPersonIndex;
            // Added straight to Inbox. The load generation stored here is checked again by
            // CardOnPoll.
            Inbox.Add(new Outgoing {
                Id = _nextId++, Kind = "card", Text = "", Context = _context,
                Screen = ContextScreen, Uid = ContextUid, PersonKind = ContextKind,
                ContextKeyHex = ContextKey.ToString("X"), T = Time.realtimeSinceStartup,
                Extra = new Dictionary<string, object> {
                    ["personIndex"] = _cardPersonIndex, ["loadGeneration"] = GameData.Generation } });
            Plugin.L.LogInfo($"Card read queued for '{_context}' (uid {ContextUid}, person index {_cardPersonIndex}, key 0x{ContextKey:X})"
                + ": sent only to a service that says 'cardread'");
        }

        // A card root seen after the column's own: when CardRead allows it, the context moves
        // to the new root, and native events not yet taken follow it.
        internal static bool CardRootSeen(ulong root, int pidx, uint uid)
        {
            if (!CardRead.ShouldReRoot(ContextScreen, ContextKey, _cardPersonIndex,
                    ContextUid, root, pidx, uid)) return false;
            // Remembers the key from before the first re-root. A chain of re-roots keeps that
            // original, because ContextKey then equals the last target.
            if (_cardReRootedTo == 0 || ContextKey != _cardReRootedTo) _cardOrigKey = ContextKey;
            Plugin.L.LogInfo($"Card binding re-rooted for '{_context}' (uid {uid}, person index {pidx}): 0x{ContextKey:X} -> 0x{root:X}");
            ulong prevKey = ContextKey;
            ContextKey = root;
            _cardReRootedTo = root;
            // Native events still carrying the old root's key are addressed to the new one.
            CardReaddressNative(prevKey, root);
            // After the move, a read may be queued again; ShouldQueue decides.
            CardQueueRead();
            return true;
        }

        private static void CardReaddressNative(ulong oldRoot, ulong newRoot)
        {
            int changed = 0;
            // Covers both queued and held messages and rewrites their key in place.
            foreach (var m in Inbox.Concat(Held.Items))
                if (CardRead.NeedsReaddress(m.Kind, m.ContextKeyHex, m.Uid, ContextUid, oldRoot, newRoot))
                    { m.ContextKeyHex = newRoot.ToString("X"); changed++; }
            if (changed > 0) Plugin.L.LogInfo(
                $"Card re-root: {changed} native event(s) not yet taken by the service re-addressed 0x{oldRoot:X} -> 0x{newRoot:X}");
        }

        // Every poll carries the service's caps; a queued card read is dropped when the
        // service lacks the cap or the column is no longer on that card and person.
        private static void CardOnPoll(string caps)
        {
            // Iterates a copy, so removing entries from Inbox inside the loop is safe.
            var cards = Inbox.Where(m => m.Kind == "card").ToList();
            if (cards.Count == 0) return;
            foreach (var m in cards)
            {
                // A missing or non-int generation becomes -1 before StillValid compares it with
                // the current generation.
                int gen = m.Extra != null && m.Extra.TryGetValue("loadGeneration", out var g) && g is int ? (int)g : -1;
                bool take = CardRead.PollMayTake(m.Kind, caps)
                         && CardRead.StillValid(ContextScreen, ContextUid, m.Uid, GameData.Generation, gen);
                if (take) continue;
                Inbox.Remove(m);
                // The reason is worked out again only for the log message.
                Plugin.L.LogInfo($"Card read for uid {m.Uid} not given to the service ({(!CardRead.PollMayTake(m.Kind, caps) ? $"its caps '{caps}' don't include 'cardread'" : "the column is not on that card and person any more")})");
            }
        }

        internal static bool ContactsListWanted { get { return ContactsWanted(); } }

        /// <summary>
        /// Sets the element's name and returns it, so it can be named inline while building.
        /// </summary>
        private static T Nm<T>(T el, string name) where T : VisualElement { el.name = name; return el; }

        // The contacts toggle for the title row.
        private static Button ContactsToggleButton()
        {
            var clear = new Color(0f, 0f, 0f, 0f);
            // Drawn with fully transparent colours, so only the text colour shows the state.
            _cToggle = ChatLook.Pill(Lang.T("名单", "Contacts", "명단"), ContactsToggle, clear, clear, ChatPanel.HeadLinkSize, 4f);
            _cToggle.name = "fmllm-contacts-toggle";
            ChatPanel.HeadLinkStyle(_cToggle);
            var cb = _cToggle;
            // Hover turns the text white; leaving restores the colour for the current wanted
            // state. The delegates are converted so the interop callbacks accept them.
            cb.RegisterCallback<PointerEnterEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(new Action<PointerEnterEvent>(_ => cb.style.color = new UnityEngine.UIElements.StyleColor(UnityEngine.Color.white))), TrickleDown.NoTrickleDown);
            cb.RegisterCallback<PointerLeaveEvent>(DelegateSupport.ConvertDelegate<EventCallback<PointerLeaveEvent>>(new Action<PointerLeaveEvent>(_ => cb.style.color = new UnityEngine.UIElements.StyleColor(ContactsWanted() ? ContactsOnInk : ChatLook.Muted))), TrickleDown.NoTrickleDown);
            ContactsSyncToggle();
            return _cToggle;
        }

        /// <summary>
        /// Null asks ContactsSetOpen to flip the current wanted state.
        /// </summary>
        private static void ContactsToggle() { ContactsSetOpen(null); }

        private static void ContactsSetOpen(bool? open)
        {
            // Page state is refreshed first, so AfterSet decides on the current delegate page.
            ContactsLookPage();
            (bool card, bool page) = ContactsCore.AfterSet(open ?? !ContactsWanted(), _cOnPage, Plugin.ContactsOpen.Value, _cPageOpen);
            // The config value is written only when it actually changes.
            if (card != Plugin.ContactsOpen.Value) Plugin.ContactsOpen.Value = card;
            _cPageOpen = page;
            ContactsSyncToggle();
            _cNextData = 0;
        }

        private static bool ContactsWanted() { return ClassicLayout.ContactsWanted(Classic, Plugin.ContactsOpen.Value, _cOnPage, _cPageOpen); }

        // Keeps the toggle off stale delegate pages.
        private static void ContactsLookPage()
        {
            bool onPage = false;
            // A negotiation or offer tool present means a delegate page is showing; a lookup
            // failure counts as no page.
            try { onPage = NegoUi.Tool() != null || OfferUi.Tool() != null; } catch { }
            bool page = ContactsCore.PageOpenAfter(_cOnPage, onPage, _cPageOpen);
            // Nothing changed, so the toggle isn't resynced.
            if (onPage == _cOnPage && page == _cPageOpen) return;
            _cOnPage = onPage;
            _cPageOpen = page;
            ContactsSyncToggle();
        }

        private static void ContactsSyncToggle()
        {
            bool wanted = ContactsWanted();
            // The dock is refitted only when the wanted state flips, not on every sync.
            if (wanted != _cWidthWanted)
            {
                _cWidthWanted = wanted;
                ChatDrag.FitDock();
            }
            ContactsSyncFoldLook(wanted, _cSideLeft);
            if (_cToggle == null) return;
            bool open = wanted;
            // The selected class and the text colour both follow the wanted state, and the
            // background is kept transparent.
            if (open) _cToggle.AddToClassList("fmllm-selected"); else _cToggle.RemoveFromClassList("fmllm-selected");
            _cToggle.style.backgroundColor = new UnityEngine.UIElements.StyleColor(new UnityEngine.Color(0f, 0f, 0f, 0f)); _cToggle.style.color = new UnityEngine.UIElements.StyleColor(open ? ContactsOnInk : ChatLook.Muted);
        }

        // Pads the title row by one input line on the side that faces the column.
        private static void ContactsTitleSide(bool leftOfColumn)
        {
            if (_cTitleRow == null) return;
            // The padding goes on the side facing the column: a list left of it pads on the right,
            // otherwise on the left.
            _cTitleRow.style.paddingLeft = new UnityEngine.UIElements.StyleLength(leftOfColumn ? 0f : ChatPanel.InputOneLine);
            _cTitleRow.style.paddingRight = new UnityEngine.UIElements.StyleLength(leftOfColumn ? ChatPanel.InputOneLine : 0f);
        }

        private static void ContactsSyncFoldLook(bool listOpen, bool leftOfColumn)
        {
            // Skips the work when the fold's state and side are unchanged.
            if (_cFold == null || (_cFoldOpen == listOpen && _cFoldLeft == leftOfColumn)) return;
            _cFoldOpen = listOpen;
            _cFoldLeft = leftOfColumn;
            _cFold.text = ContactsCore.FoldGlyph(listOpen, leftOfColumn);
            _cFold.tooltip = listOpen ? Lang.T("收起消息栏", "Collapse the message list", "메시지 목록 접기")
                                      : Lang.T("展开消息栏", "Expand the message list", "메시지 목록 펼치기");
        }
    }
}

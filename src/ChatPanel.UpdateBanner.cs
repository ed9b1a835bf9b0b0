using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm
{
    // The in-game chat panel.
    internal static partial class ChatPanel
    {
        static bool _pinned = true;
        static float _lastHigh = -1f;
        internal static string Target = "auto";
        static readonly Dictionary<string, Button> TargetButtons = new Dictionary<string, Button>();

        // "Update now" button in the title row.
        static string _updBtnKind = "";
        /// <summary>
        /// Works out whether the title-row update button should exist and in which form, encoded as
        /// a kind string: "go" or "retry", with "-imp" appended for an important update, or "" when
        /// hidden. For example, a failed attempt on an important update gives "retry-imp". The
        /// label depends only on Failed and the colour only on Important, and both are part of the
        /// kind, so an unchanged kind means the existing button is already right.
        /// </summary>
        static void RefreshUpdateButton()
        {
            // Without the title row nothing is built and _updBtnKind keeps its old value, so a
            // later call once the row exists still builds the button.
            if (_updRow == null) return;
            var m = UpdateFlow.M;
            // Shown while the check says "newer" and the update can run (or a failed
            // attempt can be retried), and while an automatic update waits for a quiet moment.
            bool show = (!m.Running
                && Updater.State == "newer"
                && (UpdateFlow.Announced || m.State == UpdateLogic.Phase.Failed)
                && UpdateFlow.NotUpdatable() == null
                && Updater.Pending() != Updater.Latest
                && (m.State != UpdateLogic.Phase.Done || m.Result == UpdateLogic.Outcome.UpToDate))
                || (m.State == UpdateLogic.Phase.WaitQuiet && m.Auto);
            // The + binds tighter than ?:, so the "-imp" suffix is added only when show is true; a
            // hidden button always gives "".
            string kind = show ? (m.State == UpdateLogic.Phase.Failed ? "retry" : "go")
                + (UpdateFlow.Important ? "-imp" : "") : "";
            // Returning here keeps the same button instance across repeated calls instead of
            // rebuilding it each time.
            if (kind == _updBtnKind) return;
            _updBtnKind = kind;
            // Removal errors are swallowed and the reference is always cleared, so a hidden state
            // never keeps a stale button.
            try { _updBtn?.RemoveFromHierarchy(); } catch { }
            _updBtn = null;
            if (!show) return;
            bool red = UpdateFlow.Important;
            string label = m.State == UpdateLogic.Phase.Failed ? Lang.T("重试", "Retry")
                : Lang.T("现在更新", "Update now");
            // A click starts the same UpdateFlow.Begin call as the banner's buttons, with "chat"
            // as the first argument instead of "banner".
            var b = ChatLook.Pill(label, () => UpdateFlow.Begin("chat", false), red ? Red : Warm,
                red ? RedHover : WarmHover, 11f, 9f);
            b.name = "fmllm-update-now"; b.style.minHeight = 18f;
            ChatLook.Pad(b.style, 7f, 1f); b.style.marginLeft = 6f;
            b.style.flexShrink = 0f;          // the version text owns the width
            b.tooltip = Lang.T("下载、核对签名后替换文件，不用退游戏：对话服务会自己重启成新版，插件部分下次启动游戏生效。",
                               "Downloads, checks the signature and replaces the files without quitting the game: the chat service restarts itself as the new version, the plugin part takes effect at the next game start.");
            _updRow.Insert(1, b);             // after the 'FM LLM' title
            _updBtn = b;
        }

        // Puts the subtitle back to its plain one-line look.
        static void RestoreSubtitle()
        {
            // The flag is cleared even when there is no subtitle element, so nothing still counts
            // as noted.
            _subNoted = false;
            if (_sub == null) return;
            _sub.style.color = ChatLook.Muted;
            _sub.style.whiteSpace = WhiteSpace.NoWrap;
            _sub.style.textOverflow = TextOverflow.Ellipsis;
            // StyleKeyword.Null drops the inline minimum height that ApplyUpdateNotice sets, so
            // the height falls back to the stylesheet.
            _sub.style.minHeight = StyleKeyword.Null;
            _sub.tooltip = "";
            _lookSub = null;
        }

        // The update note shown in the subtitle; it wraps onto as many lines as it needs.
        static string _updateNote = "";
        /// <summary>
        /// Rebuilds the update note, the title-row button, the subtitle, the FAB and the banner
        /// from the current update state. Any exception is logged as a warning, and the remaining
        /// steps are skipped for that call.
        /// </summary>
        static void ApplyUpdateNotice()
        {
            try
            {
                _updateNote = UpdateNoteText();
                // The button is refreshed before the subtitle is measured because the width
                // reserved at the _updBtn check depends on whether the button exists.
                RefreshUpdateButton();
                if (_sub != null)
                {
                    // An empty note leaves the subtitle as it is here; RestoreSubtitle is what
                    // returns it to the plain look.
                    if (_updateNote.Length > 0)
                    {
                        _subNoted = true; _sub.text = _updateNote;
                        _sub.style.color = NoteColor(); _sub.style.whiteSpace = WhiteSpace.Normal;
                        _sub.style.textOverflow = TextOverflow.Clip;
                        float avail = 190f;           // used while the header hasn't been laid out
                        // The row's width is used when the row exists, otherwise the subtitle
                        // parent's width. NaN before the first layout, or a width of 60 or less,
                        // keeps the 190 fallback.
                        try { var hw = _updRow != null ? _updRow.layout.width : _sub.parent?.layout.width ?? float.NaN;
                              if (!float.IsNaN(hw) && hw > 60f) avail = hw; } catch { }
                        // Worked example: a 400 px header leaves 250 px, and 180 px with the
                        // button present. The 190 fallback gives 40, which is raised to 60, and
                        // stays 60 with the button.
                        avail = Math.Max(60f, avail - 150f);
                        if (_updBtn != null) avail = Math.Max(60f, avail - 70f);  // share the row with it
                        // Sets the minimum height to the estimated wrapped height at font size 11
                        // with 14 px lines, so the whole note stays visible.
                        _sub.style.minHeight = ChatLook.EstimateHeight(_updateNote, avail, 11f, 14f);
                        // The release notes are appended to the tooltip only while no update is
                        // running.
                        _sub.tooltip = _updateNote + (UpdateFlow.M.State == UpdateLogic.Phase.Idle && Updater.DisplayNotes.Length > 0 ? "\n" + Updater.DisplayNotes : "");
                    }
                }
                // When the FAB's look changes it's rebuilt in place (same spot and visibility).
                if (_fab != null && FabLook().Item4 != _fabKind)
                {
                    // If the FAB has no parent there is nowhere to put a replacement, so the old
                    // FAB stays.
                    var parent = _fab.hierarchy.parent;
                    if (parent != null)
                    {
                        // The new FAB takes over the old one's left, right, bottom and display. It
                        // is added before the old one is removed.
                        var old = _fab; _fab = NewFab();
                        _fab.style.left = old.style.left; _fab.style.right = old.style.right;
                        _fab.style.bottom = old.style.bottom; _fab.style.display = old.style.display;
                        parent.Add(_fab); old.RemoveFromHierarchy();
                    }
                }
                RefreshBanner();
            }
            catch (Exception e) { Plugin.L.LogWarning("ApplyUpdateNotice: " + e.Message); }
        }

        // ---- Update banner (UpdateLogic decides the content, this just shows it) ----
        static string _bnKey = "";        // the content already built, so it isn't rebuilt every tick

        static float _bnFirstShown = -1f;     // when the banner first appeared
        static float _bnDoneAt = -1f;         // when the "done" state first appeared (for its auto-close)

        /// <summary>
        /// Clears the closed flag and both timers, so the next time the banner shows it starts
        /// fresh 45 s and 30 s clocks. _bnKey is left as it is.
        /// </summary>
        internal static void ResetBanner()
        {
            _bnClosed = false;
            _bnFirstShown = -1f;
            _bnDoneAt = -1f;
        }

        /// <summary>
        /// Any previous banner is removed first, then a hidden, absolutely positioned box is built
        /// with a title, body and button row. RefreshBanner decides its visibility and content. If
        /// building fails, _banner stays null and RefreshBanner then does nothing.
        /// </summary>
        static void AttachBanner(VisualElement host)
        {
            DetachBanner();
            try
            {
                var box = new VisualElement { name = "fmllm-update-banner" };
                var s = box.style;
                s.position = Position.Absolute;
                // Sits 40 px above the host's bottom edge. The left and right offsets set here are
                // replaced by RefreshBanner according to the dock side.
                s.bottom = 40f;
                s.right = 6f;
                s.width = 330f;
                s.backgroundColor = ChatLook.PanelBg;
                s.borderTopWidth = s.borderBottomWidth = s.borderLeftWidth = s.borderRightWidth = 1f;
                ChatLook.Radius(s, 8f);
                ChatLook.Pad(s, 12f, 10f);
                s.flexDirection = FlexDirection.Column;
                s.display = DisplayStyle.None;
                UseFont(box);
                _bnTitle = ChatLook.Text("", 13f, Color.white, true);
                _bnTitle.style.whiteSpace = WhiteSpace.Normal;
                _bnText = ChatLook.Text("", 12f, ChatLook.Muted, false);
                _bnText.style.whiteSpace = WhiteSpace.Normal;
                _bnText.style.marginTop = 4f;
                _bnButtons = new VisualElement();
                _bnButtons.style.flexDirection = FlexDirection.Row;
                _bnButtons.style.justifyContent = Justify.FlexEnd;
                _bnButtons.style.marginTop = 8f;
                box.Add(_bnTitle);
                box.Add(_bnText);
                box.Add(_bnButtons);
                host.Add(box);
                _banner = box;
                // Clearing the key makes RefreshBanner fill the new, empty button row even when
                // the update state is unchanged.
                _bnKey = "";
                RefreshBanner();
            }
            catch (Exception e)
            {
                Plugin.L.LogWarning("Update banner: " + e.Message);
                _banner = null;
            }
        }

        static void DetachBanner()
        {
            // Removal errors are ignored; the reference is always cleared.
            try { _banner?.RemoveFromHierarchy(); } catch { }
            _banner = null;
        }

        /// <summary>
        /// Each call applies the auto-close timers, decides visibility, places the box on the
        /// docked side, and rewrites the title, body and border for the current phase. The buttons
        /// are rebuilt only when the content key changes.
        /// </summary>
        static void RefreshBanner()
        {
            // Closing refreshes at once so the banner hides on the click. It stays closed until
            // ResetBanner runs.
            void Close() { _bnClosed = true; RefreshBanner(); }

            if (_banner == null) return;
            var m = UpdateFlow.M;
            float now = Time.realtimeSinceStartup;
            // Worked example for the 45 s rule: a banner first shown at 100 s, idle and not
            // important, is closed by the first call after 145 s. Important notices never time
            // out. The clock starts only once the banner is actually shown.
            bool idle = m.State == UpdateLogic.Phase.Idle;
            // An ordinary "new version" notice closes itself after 45s; a finished update after 30s.
            if (_bnFirstShown > 0f && idle && !UpdateFlow.Important && now - _bnFirstShown > 45f) _bnClosed = true;
            // The first call in Done records the time, and the first call more than 30 s later
            // closes the banner. Only ResetBanner clears _bnDoneAt.
            if (m.State == UpdateLogic.Phase.Done)
            {
                if (_bnDoneAt < 0f) _bnDoneAt = now;
                else if (now - _bnDoneAt > 30f) _bnClosed = true;
            }
            // The banner needs BannerWanted, must not be closed, and ShownNow() must be false.
            // When idle, the check must also report a newer version; any other phase is enough on
            // its own.
            bool show = UpdateFlow.BannerWanted && !_bnClosed && !ShownNow() && (!idle || Updater.State == "newer");
            var disp = show ? DisplayStyle.Flex : DisplayStyle.None;
            // Display is written only when it differs from the current value.
            if (_banner.style.display.value != disp) _banner.style.display = disp;
            // Returning before the first-shown time is set means a hidden banner does not run down
            // its 45 s clock.
            if (!show) return;
            if (_bnFirstShown < 0f) _bnFirstShown = now;
            var auto = new StyleLength(StyleKeyword.Auto);
            // Mirrors the dock side: 6 px from the left edge when docked left, otherwise 6 px from
            // the right, with the other side auto.
            _banner.style.left = _dockLeft ? new StyleLength(6f) : auto;
            _banner.style.right = _dockLeft ? auto : new StyleLength(6f);
            // On frames 3, 93, 183 and so on (every 90th frame), the banner is raised and then the
            // FAB, so the FAB ends up above the banner.
            if (Time.frameCount % 90 == 3)
            {
                _banner.BringToFront();
                _fab?.BringToFront();
            }
            // When idle the newest checked version is named; otherwise the version the running or
            // finished update targets.
            string ver = m.State == UpdateLogic.Phase.Idle ? Updater.Latest : m.Target;
            // A non-null result is a reason text. It is shown in parentheses and suppresses the
            // idle "Update now" button.
            string blocked = UpdateFlow.NotUpdatable();
            string title, text, key;
            Color edge;
            switch (m.State)
            {
                case UpdateLogic.Phase.Idle:
                    title = UpdateFlow.Important
                        ? Lang.T("FM LLM 重要更新 " + ver, "FM LLM important update " + ver, "FM LLM 중요 업데이트 " + ver)
                        : Lang.T("FM LLM 有新版 " + ver, "FM LLM " + ver + " is out", "FM LLM " + ver + " 출시");
                    text = UpdateLogic.Short(Updater.DisplayNotes, 110) + (blocked != null
                        ? Lang.T("（" + blocked + "）", " (" + blocked + ")")
                        : Lang.T("\u3000点“现在更新”在后台装好，不用退游戏。", "  \"Update now\" installs it in the background, no need to quit the game."));
                    // Concatenating bools gives "True"/"False", e.g. "idleTrueFalse". A change in
                    // either blockage or importance therefore rebuilds the buttons.
                    key = "idle" + (blocked == null) + UpdateFlow.Important;
                    edge = UpdateFlow.Important ? Red : Warm;
                    break;
                case UpdateLogic.Phase.Failed:
                    title = Lang.T("FM LLM 更新没成功", "FM LLM update failed");
                    text = UpdateLogic.FailBanner(m, Lang.En, UpdateFlow.LogFile);
                    key = "fail";
                    edge = Warm;
                    break;
                case UpdateLogic.Phase.Done:
                    title = UpdateLogic.StatusLine(m, Lang.En);
                    text = m.Result == UpdateLogic.Outcome.ServiceDidNotCome
                        ? Lang.T("关掉对话服务的黑色窗口，到 偏好 → AI 插件 点「启动」。", "Close the chat service's black window, then press \"Start\" in Preferences → AI Plugin.")
                        : Lang.T("聊天栏照常可用；下次启动游戏时插件也是新版。", "The chat works as before; the plugin is the new version from the next game start.");
                    key = "done";
                    edge = Green;
                    break;
                // Covers every phase other than Idle, Failed and Done.
                default:
                    title = UpdateLogic.StatusLine(m, Lang.En);
                    text = Lang.T("在后台进行，可以照常玩。对话服务会自己重启成新版，插件部分下次启动游戏生效。", "Running in the background; keep playing. The chat service restarts itself as the new version; the plugin part takes effect at the next game start.");
                    key = "run";
                    edge = Warm;
                    break;
            }
            // Text and estimated height are rewritten only when they change, with both labels
            // measured at a 300 px width.
            if (_bnTitle.text != title)
            {
                _bnTitle.text = title;
                _bnTitle.style.minHeight = ChatLook.EstimateHeight(title, 300f, 13f, 17f);
            }
            if (_bnText.text != text)
            {
                _bnText.text = text;
                _bnText.style.minHeight = ChatLook.EstimateHeight(text, 300f, 12f, 16f);
            }
            // The border colour is reassigned on every call, even when the key is unchanged.
            var border = new StyleColor(edge);
            _banner.style.borderTopColor = _banner.style.borderBottomColor =
                _banner.style.borderLeftColor = _banner.style.borderRightColor = border;
            // With the same key the existing buttons are left in place.
            if (key == _bnKey) return;
            _bnKey = key;
            _bnButtons.Clear();
            // The fail, done and run keys add their buttons and return. The idle keys fall through
            // to the code after the switch.
            switch (key)
            {
                case "fail":
                    BannerButton(Lang.T("重试", "Retry"), () => UpdateFlow.Begin("banner", false), Warm, WarmHover, "fmllm-banner-go");
                    BannerButton(Lang.T("关闭", "Close"), Close, ChatLook.Neutral, ChatLook.NeutralHover, "fmllm-banner-close");
                    return;
                case "done":
                    BannerButton(Lang.T("知道了", "OK"), Close, ChatLook.Neutral, ChatLook.NeutralHover, "fmllm-banner-close");
                    return;
                case "run":
                    BannerButton(Lang.T("隐藏", "Hide"), Close, ChatLook.Neutral, ChatLook.NeutralHover, "fmllm-banner-close");
                    return;
            }
            // For idle: "Update now" only when nothing blocks the update, then a close button
            // labelled "Later", or "OK" when blocked.
            if (blocked == null)
                BannerButton(Lang.T("现在更新", "Update now"), () => UpdateFlow.Begin("banner", false),
                    UpdateFlow.Important ? Red : Warm, UpdateFlow.Important ? RedHover : WarmHover, "fmllm-banner-go");
            BannerButton(blocked == null ? Lang.T("以后再说", "Later") : Lang.T("知道了", "OK"), Close,
                ChatLook.Neutral, ChatLook.NeutralHover, "fmllm-banner-close");
        }

        // What an update waiting for a quiet moment needs to know; on any error everything counts as busy.
        internal static void UpdateWaitFacts(out bool page, out bool inFlight, out bool column)
        {
            // Everything starts as busy, so an exception part way through still reports busy for
            // the values not yet computed. The catch also resets all three.
            page = inFlight = column = true;
            try
            {
                // Work counts as in flight while the panel is busy, while any queued message is
                // waiting, or while someone is typing.
                inFlight = _busy || Inbox.Count > 0 || _typing != null;
                // The page counts as busy when any of the three tools or cards returns non-null.
                page = NegoUi.Tool() != null || OfferUi.Tool() != null || ConvoUi.ActiveCard() != null;
                column = ShownNow();
            }
            catch
            {
                page = inFlight = column = true;
            }
        }

        /// <summary>
        /// Gives a snapshot of the update UI's texts and flags. Missing elements appear as empty
        /// strings, and "banner" is true only when IsShown passes.
        /// </summary>
        internal static Dictionary<string, object> UpdateUiState()
        {
            return new Dictionary<string, object>
            {
                ["note"] = _updateNote,
                ["subtitle"] = _sub?.text ?? "",
                ["button"] = _updBtn != null ? _updBtn.text : "",
                ["fab"] = _fab?.text ?? "",
                ["fabKind"] = _fabKind,
                ["banner"] = IsShown(_banner),
                ["bannerTitle"] = _bnTitle?.text ?? "",
                ["bannerText"] = _bnText?.text ?? "",
                ["bannerKey"] = _bnKey,
                ["bannerClosed"] = _bnClosed,
                ["bannerRect"] = _banner != null ? UiTracker.Fmt(_banner.worldBound) : "",
            };
        }

        /// <summary>
        /// Returns the context uid only when PortraitCore confirms that the speaker is bound to the
        /// current context, and 0u otherwise.
        /// </summary>
        internal static uint PortraitUidFor(string who)
        {
            if (!PortraitCore.IsBoundSpeaker(who, _context, ContextKind, ContextUid)) return 0u;
            return ContextUid;
        }

        static string _fabKind = "";
        static int _hostPanel = -1;
        static string _context = "";
        internal static readonly List<string> Transcript = new List<string>();

        static float _healthWarnAt = -1000f, _healthShownAt = -1f;

        static readonly HoldQueue<Outgoing> Held = new HoldQueue<Outgoing>();
        static long _gaveUpBinding = long.MinValue;
        static readonly HashSet<int> _notSentAt = new HashSet<int>();
        static readonly HashSet<int> MissedIndex = new HashSet<int>();

        static long _playerAskedBinding = long.MinValue;
        static int _playerAskedGen = int.MinValue;
        // Current height of the text box.
        static int _inputLines = 1;
        static int _segMorale = -1, _segRel = -1;
        static string _lastContext = "";
        static IntPtr _negoPtr = IntPtr.Zero;
        static int _negoShows = -1;
        static IntPtr _negoSeenPtr = IntPtr.Zero;
        static int _negoSeenShows = -1;
        static float _negoSince = -1f;
        static float _negoShownAt = -1f;
        internal static string NegoLast = "";
        static IntPtr _offerPtr = IntPtr.Zero;
        static string _offerPlayer = "";
        static string _offerGuard = "";
        static string _offerSellGuard = "";

        static int _cardPersonIndex = -1;
        static int _cardSentIndex = -1;

        static readonly List<(Button b, Action<bool> fit)> TalkFits = new List<(Button, Action<bool>)>();
        static string _typingWho = "";
        static readonly List<string> _popNotes = new List<string>();

        static string _attachWarnText = "";
        static float _attachWarnAt = -100f;
        static readonly PopoutState Pop = new PopoutState();

        static readonly List<string> _quickItems = new List<string>();
        static string _quickWhy = "";
        static int _quickAccept = -1;

        static float _scrollStaleLogAt = -1000f;
        static readonly PopoutLinesCache LinesCache = new PopoutLinesCache();

        // Colours for the update notifications.  Green marks a finished update;
        // amber is an ordinary new version; red is an important update.
        static readonly Color Red = new Color(0.84f, 0.22f, 0.20f, 1f);
        static readonly Color RedHover = new Color(0.93f, 0.32f, 0.29f, 1f);
        static readonly Color Green = new Color(0.20f, 0.60f, 0.36f, 1f);
        static readonly Color GreenHover = new Color(0.26f, 0.70f, 0.43f, 1f);
        static readonly Color AccentHover = new Color(0.33f, 0.57f, 0.98f, 1f);   // the accent, brighter for hover
        static readonly Color Warm = new Color(0.95f, 0.55f, 0.20f, 1f);
        static readonly Color WarmHover = new Color(1.00f, 0.65f, 0.30f, 1f);

        internal static string ContextScreen = "";  // native screen/card name
        internal static string ContextKind = "";
        /// <summary>
        /// The first 12 hex digits of a new GUID in "N" form (32 digits, no hyphens); it is fixed
        /// for the process's lifetime.
        /// </summary>
        internal static readonly string Session = System.Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>
        /// Ordinal comparison means screen names match exactly and case-sensitively.
        /// </summary>
        internal static readonly System.Collections.Generic.HashSet<string> StaffScreens =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        { "NonPlayerReport" };
        static readonly System.Collections.Generic.HashSet<string> NotHosts =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        { "Watermark", "GameVersion", "GameWorldBackground", "IntroPanelBackground",
          "LoadingScreen" };

        // Screens where the panel docks on the left.
        static readonly System.Collections.Generic.HashSet<string> DockLeftScreens =
            new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "ContractNegotiationTool",
            "QuickChatDynamicCard",
            "ClubVisionCard", "TransferOfferTool",
        };

        static readonly System.Collections.Generic.List<Outgoing> Inbox = new System.Collections.Generic.List<Outgoing>();
        static long _nextId = 1;
        static float _servicePolledAt = -100f;
        static string _segName = "", _segKind = "";
        internal static bool WheelGuard = true;

        static string _builtUi = "zh";

        // A sent message and what it was meant for when it was sent.
        internal sealed class Outgoing
        {
            public long Id;
            public string Kind = "say", Text, Context;
            public string Target = "auto";
            public string Screen;          // ContextScreen when sent
            public uint Uid;
            public string PersonKind = ContextKind;
            public int Line = -1;
            public string ContextKeyHex;
            public float T;
            // When it was queued and the binding it was queued under (a message is queued as it is made).
            public float At = Time.realtimeSinceStartup;
            /// <summary>
            /// Qualified with the class name because the Binding field would otherwise shadow the
            /// Binding() method.
            /// </summary>
            public long Binding = ChatPanel.Binding();
            public string Mode = BindMode;
            public int DirectIndex = DirectIndexNow, DirectGen = DirectGenNow;
            public string Shown = DirectShownNow;
            public List<string> Lines;
            public Dictionary<string, object> Extra;
        }

        sealed class PortraitSlot { public VisualElement El; public uint Uid; public bool Done; }

        sealed class PendingEnd { public string Reason; public long Binding; public int At; }

        // Contacts column state.
        static readonly Dictionary<string, Button> _cChips = new Dictionary<string, Button>();
        static string _cGroup = "all";
        static string _cQuery = "";
        static readonly HashSet<string> _cExpanded = new HashSet<string>();
        static bool _cDirty = true;
        static bool _cSideLeft = true;
        static float _cWarnAt = -100f;
        static int _cDrawnVer = -1;
        static readonly List<PortraitSlot> _cPorts = new List<PortraitSlot>();

        static readonly List<float> _cPortTops = new List<float>(), _cPortHs = new List<float>();
        static readonly Color FoldBg = new Color(0.105882354f, 0.12156863f, 0.16470589f, 1f);
        static bool _cFoldLeft = true;
        static bool _cTitleLeft = true;
        static string _cDrawnName = "", _cDrawnKind = "";

        static readonly Color ContactsOnInk = new Color(0.7137255f, 0.4627451f, 1f, 1f);

        static float _pageAwaitAt = -1f;
        static IntPtr _rowPtr = IntPtr.Zero;

        // The feedback box: an optional screenshot of the game window and/or a game log.
        static string _fbFrom = "chat";
        static string _fbDraft = "";
        static string _fbContactDraft = "";
        static bool _fbWantShot = true, _fbWantLog = true;   // attach both by default
        static int _fbCaptureFrame = -1;
        static long _fbShotLen = -1;
        static string _fbShotType = "";
        static string _fbShotNote = "";
        static string _fbShotFile = "";
        static string _fbLastSendShot = "";
        static string _fbStatus = "";
        static string _fbLastId = "";
        static float _fbFitW = -1f;
        // The panel's children hidden while the box is up, with their display as it was.
        static readonly List<(VisualElement el, StyleEnum<DisplayStyle> kept)> _fbHidden = new List<(VisualElement, StyleEnum<DisplayStyle>)>();
        internal static string FeedbackUrlOverride = "";
        static string _fbLayoutAtClick = "";
        static float _fbOpenedAt = -1f, _fbClosedAt = -1f;
        static int _fbTextLen = -1, _fbTextCursor = -1;
        static float _fbTextW = -1f;

        /// <summary>
        /// Keeps the element at its natural width on a single line.
        /// </summary>
        internal static void NoShrink(VisualElement b)
        {
            b.style.flexShrink = 0f;
            b.style.whiteSpace = WhiteSpace.NoWrap;
        }

        /// <summary>
        /// Estimates the height of the label's text at the given width minus 4 px; empty text gives
        /// 0. A squeezable label gets a fixed height that may shrink to nothing and clip. Otherwise
        /// only a minimum height is set, so the label can grow. Example: width 200 is measured at
        /// 196.
        /// </summary>
        static void FitLabel(Label l, float size, float lineH, bool squeezable, float width)
        {
            if (l == null) return;
            float h = string.IsNullOrEmpty(l.text) ? 0f : ChatLook.EstimateHeight(l.text, width - 4f, size, lineH);
            if (squeezable)
            {
                l.style.height = h;
                l.style.minHeight = 0f;
                l.style.flexShrink = 1f;
                l.style.overflow = Overflow.Hidden;
                return;
            }
            l.style.minHeight = h;
        }

        internal static bool IsOnRoot(VisualElement e)
        {
            // Identity is compared by native pointer. _root must not be null here; InColumn checks
            // that first.
            return e.parent != null && e.parent.Pointer == _root.Pointer;
        }

        /// <summary>
        /// A part of the column sits directly in it.
        /// </summary>
        internal static bool InColumn(VisualElement e) => e != null && _root != null && IsOnRoot(e);

        // The column's size and one description per child, in order, for the logs and the health state.
        internal static string LayoutDump()
        {
            // Produces "column WxH | child | child ...". Any exception is returned as text rather
            // than thrown.
            if (_root == null) return "no column";
            try
            {
                var parts = new List<string> { $"column {Num(_root.layout.width)}x{Num(_root.layout.height)}" };
                for (int i = 0; i < _root.hierarchy.childCount; i++) parts.Add(Describe(_root.hierarchy.ElementAt(i), i));
                return string.Join(" | ", parts);
            }
            catch (Exception e) { return "failed: " + e.Message; }
        }

        /// <summary>
        /// Buttons are appended in call order into a row justified to the end, so the last call
        /// ends up rightmost. The row must already exist, which AttachBanner ensures.
        /// </summary>
        internal static void BannerButton(string label, Action click, Color bg, Color hover, string name)
        {
            var b = ChatLook.Pill(label, click, bg, hover, 12f, 11f);
            b.name = name;
            b.style.marginLeft = 6f;
            b.style.minHeight = 24f;
            _bnButtons.Add(b);
        }

        internal static bool IsShown(VisualElement e)
        {
            try
            {
                // Any exception while reading the element counts as not shown.
                return e != null && e.panel != null && e.resolvedStyle.display == DisplayStyle.Flex && UiTracker.Shown(e);
            }
            catch { return false; }
        }
    }
}

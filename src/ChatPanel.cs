/*
 * Drives a chat column built from static state, with Tick as the per-frame entry point. Tick runs
 * each step through TickStep, so a step that throws is logged once and the other steps still run.
 * The column lives on a host panel. That panel is either an index set by AttachTo or the most
 * recently updated shown panel not listed in NotHosts. Once a second, FollowHost refreshes the
 * reserve, dock and backdrop, then rebuilds the column with Detach and Build if the host panel has
 * changed. RebuildIfNeeded rebuilds the same way on a language or layout switch, carrying the open
 * state and the typed text across. MakeTalkButton creates the talk buttons, and FitTalkButton and
 * TickTalkFit keep them sized.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

internal static partial class ChatPanel
{
    private static VisualElement _root, _backdrop;
    private static ScrollView _scroll;
    private static int _stickFrames;
    private static TextField _input;
    private static Label _title;
    private static VisualElement _avatar;
    private static Button _fab;
    private static Label _sub;
    private static Button _contractBtn;
    private static int _cursorToEndFrames;
    private static float _nextTalkFit;                // next time the talk buttons size themselves
    private static float _nextHostCheck;
    private static bool _dockLeft;                    // a game screen hosts the column: dock it to the left edge
    private static bool _builtClassic;                // the layout the column was built in
    private static Label _busyBar;
    private static VisualElement _headEl;
    private static bool _busy;
    private static bool _autoHidden;
    private static int _busyCount;
    private static int _closedSkips;
    private static float _busySince;
    private static float _closedSkipsAt;
    private static float _busyNoteAt;
    private const float BusyTimeoutS = 180f;
    internal static ulong ContextKey;
    private static uint _contextUid;
    private static long _nativeReplyGeneration;
    private static bool _pendingProfile;
    private static bool _retriedIndex;
    private static bool _mismatchRetried;
    private static bool _deferClear;
    internal static bool TestIgnorePageName;
    private static bool _serviceTookWork;
    private static VisualElement _typing;
    private static bool _nativeTyping;
    private static bool _lastSendBlocked;
    private static bool _lastSendPending;
    private static bool _sendQuickAccept;
    private static int _segStart;
    private static uint _segUid;
    private const string ContractPrefix = "（把谈判表上的这版合同发给对方）";
    private const string ContractPrefixEn = "(Sent the contract on the negotiation table)";
    internal static bool DebugLight;
    private static uint _cardSentUid;
    private static ulong _cardOrigKey;
    private static ulong _cardReRootedTo;
    private static bool _cardOwnPlayer;
    private const float ContactsW = 270f;
    private static VisualElement _cRoot;
    private static VisualElement _cViewport;
    private static VisualElement _cContent;
    private static VisualElement _cThumb;
    private static TextField _cSearch;
    private static Label _cHint;
    private static Button _cToggle;
    private static float _cOffset;
    private static float _cContentH;
    private static bool _cShown;
    private static bool _cOnPage;
    private static bool _cPageOpen;
    private static int _cRows;
    private static int _cDraws;
    private static uint _cDrawnCtx;
    private static Rect _cLastRect;
    private static float _cNextData;
    private static VisualElement _cAvOfRow;
    private static bool _cWidthWanted;
    private static VisualElement _cTitleRow;
    private static Button _cFold;
    private static bool _cFoldShown;
    private static bool? _cFoldOpen;
    private static Rect _cFoldLast;
    private static uint _cScrolledCtx;
    internal const float ContactsWidth = 270f;
    private static DirectBind.Bound _direct;
    private static DirectBind.Bound _segBound;
    private static bool _rowDirect;
    private static bool _fbOpen;
    private static string _fbShotPending;
    private static float _fbShotT0;
    private static int _fbShotFrame;
    private static byte[] _fbShot;
    private static int _fbShotW;
    private static int _fbShotH;
    private static Texture2D _fbThumbTex;
    private static bool _fbSending;
    private static bool _fbSentThis;
    private static bool _fbResultWhileClosed;
    private static bool _fbViewing;
    private static bool _fbCleaned;
    private static int _fbSendSeq;
    private static int _fbSession;
    private static bool? _fbStatusOk;
    private static int _fbFocusFrames;
    internal static bool FeedbackTestUa;
    private static VisualElement _fbBlock;
    private static VisualElement _fbHead;
    private static VisualElement _fbThumb;
    private static VisualElement _fbShotBox;
    private static VisualElement _fbLogBox;
    private static VisualElement _fbBig;
    private static TextField _fbText;
    private static TextField _fbContact;
    private static Label _fbNote;
    private static Label _fbStatusLabel;
    private static Label _fbShotLabel;
    private static Label _fbPrompt;
    private static Button _fbSend;
    private static Button _fbCancel;
    private static Button _fbShotRow;
    private static Button _fbView;
    private static VisualElement _row;
    private static int _healthBad;
    private static int _healthFixes;
    private static float _healthPausedUntil;
    private static bool _healthShown;
    private static bool _holdNoted;
    private static bool _lastSendHeld;
    private static long _segBinding;
    private static float _profileRetryAt;
    private static PendingEnd _pendingEnd;
    private const float InputOneLine = 36f;
    private const float InputLineH = 21f;
    private const float InputPadY = 8f;
    private const int InputMaxLines = 4;
    private static string _lookSub;
    private static string _lookAvatar;
    private static string _lookPortrait;
    private static int _newlineCheck;
    private static VisualElement _inputHint;
    private static Button _endBtn;
    private static bool _talkEnded;
    private static float _talkEndedAt;
    private static bool? _endLook;
    internal const float HeadLinkSize = 11.5f;
    private static VisualElement _mNotice;
    private static bool _mNoticeActive;
    private static bool _mNoticeDone;
    private static bool _mNoticeOff;
    private static bool _mNoticeLogged;
    private static int _mNoticeSeen;
    private static bool _negoHold;
    private static ulong _offerRoot;
    private static nint _pendPtr;
    private static float _pendSince;
    private const float PendWindowS = 3f;
    private static nint _doneFormPtr;
    private static ulong _doneFormRoot;
    private static bool _offerHeaderPending;
    private static float _offerHeaderUntil;
    private static float _leaveSince;
    private static bool _popHidden;
    private static VisualElement _quick;
    private static int _quickShownTotal;
    private static long _quickEndedThrough;
    internal static bool ScrollFixOff;
    private static int _scrollStale;
    private static Button _updBtn;
    private static VisualElement _updRow;
    private static bool _subNoted;
    private static VisualElement _banner;
    private static VisualElement _bnButtons;
    private static Label _bnTitle;
    private static Label _bnText;
    private static bool _bnClosed;

    private static void UseFont(VisualElement target) => Fonts.Use(target);

    /// <summary>UseFont for a control built elsewhere that must match the chat window.</summary>
    internal static void UseFontOn(VisualElement target) => Fonts.Use(target);

    /// <summary>
    /// Builds a rounded, borderless blue button with white text that starts on a single line, since
    /// NoWrap is set; FitTalkButton may later switch it to wrapping.
    /// </summary>
    public static Button MakeTalkButton(string label, System.Action onClick)
    {
        // Only this one label goes through Lang.T for translation; any other label is shown
        // exactly as passed in.
        var btn = new Button(onClick) { text = label == "私下谈谈" ? Lang.T("私下谈谈", "Private chat") : label };
        ChatLook.NoBorder(btn.style);
        ChatLook.Radius(btn.style, 8f);
        btn.style.marginLeft = new StyleLength(6f);
        btn.style.marginTop = new StyleLength(4f);
        btn.style.paddingLeft = new StyleLength(10f);
        btn.style.paddingRight = new StyleLength(10f);
        btn.style.minHeight = new StyleLength(24f);
        btn.style.fontSize = new StyleLength(14f);
        btn.style.backgroundColor = new StyleColor(new Color(0.16f, 0.45f, 0.85f, 1f));
        btn.style.color = new StyleColor(Color.white);
        btn.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.NoWrap);
        UseFont(btn);
        return btn;
    }

    // Each talk button re-checks its fit whenever its host's geometry changes, and again once it has settled.
    internal static void FitTalkButton(Button b, VisualElement host)
    {
        // mode and streak are captured by the local Check closure, so each button keeps its own
        // fit state across callbacks; streak goes to TalkFitMath.Next by ref, so that method can
        // carry a count from one check to the next.
        int mode = 0, streak = 0;
        // On each host geometry change the button is checked once unsettled, then again as settled
        // 120 ms later through the button's own scheduler.
        host.RegisterCallback<GeometryChangedEvent>(new System.Action<GeometryChangedEvent>(_ =>
        {
            Check(false);
            b.schedule.Execute((System.Action)(() => Check(true))).StartingIn(120);
        }));
        // Registering the pair lets TickTalkFit re-run settled checks on this button until its
        // panel is gone.
        TalkFits.Add((b, Check));
        Check(false);

        void Check(bool settled)
        {
            var next = TalkFitMath.Next(mode, TooTight(b, host, false), settled, ref streak);
            // Only a change of mode writes styles, so repeated checks with the same result leave
            // the button untouched.
            if (next == mode) return;
            mode = next;
            // Wrap clears the fixed width so the text can flow onto more lines; any other mode
            // fixes the width at the host's layout height times the TalkFitMath.Scale factor.
            if (mode == TalkFitMath.Wrap) b.style.width = StyleKeyword.Null;
            else b.style.width = new StyleLength(host.layout.height * TalkFitMath.Scale(host.worldBound.height, host.layout.height));
            b.style.whiteSpace = new StyleEnum<WhiteSpace>(mode == TalkFitMath.Wrap ? WhiteSpace.Normal : WhiteSpace.NoWrap);
        }
    }

    /// <summary>
    /// Re-checks every registered button as settled, at most once every half second of real time,
    /// and drops buttons whose panel is gone.
    /// </summary>
    internal static void TickTalkFit()
    {
        if (TalkFits.Count == 0) return;
        float now = Time.realtimeSinceStartup;
        if (now < _nextTalkFit) return;
        _nextTalkFit = now + 0.5f;
        // Walking backwards keeps RemoveAt from shifting entries that have not been visited yet.
        for (int i = TalkFits.Count - 1; i >= 0; i--)
        {
            bool gone;
            // Reading panel on a destroyed element may throw, and that case is treated the same as
            // a detached button.
            try { gone = TalkFits[i].Item1.panel == null; }
            catch { gone = true; }
            if (gone) TalkFits.RemoveAt(i);
            else TalkFits[i].Item2(true);
        }
    }

    // Wide enough to hold this button's own length, and a parent too short for it once laid out.
    // The rule is in TalkFitMath; only the nearest eight ancestors are asked.
    private static bool TooTight(Button b, VisualElement host, bool inLayout)
    {
        // Any exception while reading layouts counts as not tight.
        try
        {
            float text = b.layout.height;
            // A NaN or near-zero height means the button has not been laid out yet, so it is not
            // reported as tight.
            if (float.IsNaN(text) || text <= 1f) return false;
            var hb = host.worldBound;
            if (float.IsNaN(hb.height)) return false;
            // Example: a button 20 px high needs (20 + 4) = 24 px times the scale between the
            // host's world height and its layout height.
            float need = (text + 4f) * TalkFitMath.Scale(hb.height, host.layout.height);
            var p = host.parent;
            // Ancestors with no usable height are skipped; the first ancestor that
            // TalkFitMath.Tight flags ends the walk with true.
            for (int depth = 0; depth < 8 && p != null; depth++, p = p.parent)
            {
                var pb = p.worldBound;
                if (float.IsNaN(pb.height) || pb.height <= 1f) continue;
                if (TalkFitMath.Tight(inLayout, hb.height, pb.height, need))
                    return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Picks the tree the column should live in, returning null when no panel is known even after
    /// one refresh.
    /// </summary>
    private static VisualElement Host()
    {
        if (UiTracker.Panels.Count == 0) UiTracker.RefreshPanels();
        if (UiTracker.Panels.Count == 0) return null;
        // An explicit _hostPanel index wins while it is in range; a negative index means automatic
        // choice.
        if (_hostPanel >= 0 && _hostPanel < UiTracker.Panels.Count)
            return UiTracker.Panels[_hostPanel];
        try
        {
            // When no tracked panels exist and panel installation is recorded as a startup
            // failure, the fallback RecentTree is used; any exception from SiHost falls back the
            // same way.
            if (UiTracker.SiPanels.Count == 0 &&
                System.Linq.Enumerable.Contains(Plugin.Startup.Failed, "UiTracker.InstallPanels"))
                return UiTracker.RecentTree(NotHosts);
            return SiHost();
        }
        catch { return UiTracker.RecentTree(NotHosts); }
    }

    /// <summary>
    /// NoInlining keeps SiHost a separate call, so its body runs only when Host calls it, inside
    /// Host's try block.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static VisualElement SiHost()
    {
        // The most recently updated shown panel that is not excluded, then its root.
        foreach (var r in UiTracker.SiPanels.Values.OrderByDescending(r => r.LastT))
        {
            // Each record has its own try, so one bad entry does not end the search over the
            // remaining panels.
            try
            {
                if (NotHosts.Contains(r.Id)) continue;
                if (!UiTracker.Shown(r.El)) continue;
                var vt = ((VisualElement)r.El)?.panel?.visualTree;
                if (vt != null) return vt;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Returns null when there is no column, the column is not on a panel, or reading the panel
    /// throws.
    /// </summary>
    internal static VisualElement RootPanelTree()
    {
        try { return _root?.panel?.visualTree; }
        catch { return null; }
    }

    /// <summary>
    /// Moves the column, and the fab if it exists, to the left or right edge to match the current
    /// host screen; it does nothing while the column floats.
    /// </summary>
    private static void ApplyDock()
    {
        if (_root == null || ChatDrag.Floating) return;
        // The host is the most recently updated shown panel the chat may sit in.
        string host = "";
        try
        {
            host = UiTracker.SiPanels.Values
                .Where(r => !NotHosts.Contains(r.Id)
                         && ((VisualElement)r.El)?.panel != null
                         && UiTracker.Shown(r.El))
                .OrderByDescending(r => r.LastT).FirstOrDefault()?.Id ?? "";
        }
        catch { }
        // Reserving docks right even on a screen that would otherwise dock left.
        bool left = DockLeftScreens.Contains(host) && !ChatReserve.Active;
        // A StyleLength holding a number has keyword Undefined, so this checks that the docked
        // side already carries a concrete length rather than Auto or an unset style.
        bool already = left ? _root.style.left.keyword == StyleKeyword.Undefined : _root.style.right.keyword == StyleKeyword.Undefined;
        if (left == _dockLeft && already) return;   // steady state: no per-frame write
        _dockLeft = left;
        bool classic = Classic;
        // The first item of CardEdges is the inset written on whichever side the column docks to;
        // the other side is set to Auto.
        float cardEdge = ChatEdgeMath.CardEdges(ChatReserve.Active, classic).Item1;
        var nothing = new StyleLength(StyleKeyword.Auto);
        _root.style.left  = left ? new StyleLength(cardEdge) : nothing;
        _root.style.right = left ? nothing : new StyleLength(cardEdge);
        if (_fab != null)
        {
            float fabEdge = ChatEdgeMath.FabInsetFor(classic).Item1;
            _fab.style.left = left ? new StyleLength(fabEdge) : nothing;
            _fab.style.right = left ? nothing : new StyleLength(fabEdge);
        }
    }

    /// <summary>
    /// Shows the backdrop only while ChatReserve reserves width, and sizes it to that width.
    /// </summary>
    private static void ApplyBackdrop()
    {
        try
        {
            if (_backdrop == null) return;
            float w = ChatReserve.ReservedWidth;
            var want = w > 0f ? DisplayStyle.Flex : DisplayStyle.None;
            if (_backdrop.style.display.value != want) _backdrop.style.display = new StyleEnum<DisplayStyle>(want);
            // The width is rewritten only when it is not yet a plain length or it differs by more
            // than half a pixel, so a steady width causes no style write.
            if (w > 0f
                && (_backdrop.style.width.keyword != StyleKeyword.Undefined
                    || System.Math.Abs(_backdrop.style.width.value.value - w) > 0.5f))
                _backdrop.style.width = new StyleLength(w);
        }
        catch { }
    }

    /// <summary>
    /// Runs in a fixed order: the drag check, then release or ChatReserve.Sync, then dock, edges,
    /// backdrop and drag handles.
    /// </summary>
    internal static void SyncReserve()
    {
        try
        {
            // An unfinished drag must not hold the column forever: the watchdog hands it back when stale.
            if (ChatDrag.Dragging && !ChatDrag.ReleaseIfStale()) return;
            var col = RootPanelTree();
            // With no column or no panel tree there is nothing to reserve for, so the reservation
            // is handed back.
            if (_root == null || col == null) { ChatReserve.Release("no column"); return; }
            ChatReserve.Sync(col, _root);
            ApplyDock();
            ChatReserve.ApplyEdges(_root);
            ApplyBackdrop();
            ChatDrag.RefreshHandles(_root);
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("SyncReserve: " + e.Message);
        }
    }

    // One chat step per frame; a step that throws is logged once and the others still run.
    private static readonly System.Collections.Generic.HashSet<string> TickFailed = new();
    private static void TickStep(string what, System.Action step)
    {
        try { step(); }
        catch (System.Exception e) { if (TickFailed.Add(what)) Plugin.L.LogWarning("Chat tick (" + what + "): " + e.Message); }
    }

    /// <summary>The chat's frame (Runner calls it every frame; the feedback panel has its own tick there).</summary>
    internal static void Tick()
    {
        // These run with or without a column: the pop-out's heartbeat, update news, the host and
        // layout, who the column is about, and what waits to be sent.
        TickStep("popout", TickPopout);
        TickStep("update", TickUpdate);
        TickStep("host", FollowHost);
        TickStep("language", RebuildOnLanguage);
        TickStep("profile", TickProfile);
        // A talk end parked for the person's details is settled (or dropped) once the wait is over.
        TickStep("pending end", () => { if (_pendingEnd != null && !WaitingForPerson()) OnProfileSettled(); });
        TickStep("direct", DirectTick);
        TickStep("nego", () => { if (ShownNow()) TickNego(); });
        TickStep("offer", TickOffer);
        TickStep("held", TickHeld);
        // The steps below touch column controls, so they are skipped until a column exists.
        if (_root == null) return;
        TickStep("input", TickInput);
        TickStep("quick", QuickTick);
        // A text put back in the box gets its caret at the end once the countdown runs out.
        TickStep("caret", () =>
        {
            // The countdown decrements once per frame and acts only on the frame it reaches zero.
            // Example: 2 waits one frame at 1, then places the caret on the next frame; a value of
            // 0 does nothing.
            if (_cursorToEndFrames <= 0 || --_cursorToEndFrames > 0 || _input == null) return;
            // A null value counts as empty text, which puts the caret at position 0.
            int n = (_input.value ?? "").Length;
            _input.SelectRange(n, n);
        });
        // New rows pull the view to the bottom for a few frames while they lay out.
        TickStep("stick", () =>
        {
            if (_stickFrames <= 0 || _scroll == null) return;
            _stickFrames--;
            var sv = _scroll.verticalScroller;
            // Setting the scroller to its highValue shows the bottom of the list.
            sv.value = sv.highValue;
        });
        TickStep("scroll", TickScrollWatch);
        TickStep("look", TickLook);
        // Two bad checks in a row repair the layout, so they are half a second apart.
        TickStep("health", () => { if (Time.frameCount % 30 == 7) TickHealth(); });
        TickStep("contacts", ContactsTick);
        // Running at 48 mod 90 means frame 48 mod 30 = 18, so this never lands on the same frame
        // as the health check at 7 mod 30.
        TickStep("contacts front", () => { if (Time.frameCount % 90 == 48) ContactsBringToFront(); });
        TickStep("metrics notice", TickMetricsNotice);
        TickStep("auto update notice", TickAutoUpdateNotice);
    }

    // Called often; it REBUILDS (Detach + Build) only when the real host is a different
    // panel than the one the column is in.
    private static void FollowHost()
    {
        // The throttle also covers SyncReserve and TickBusyTimeout, so from here they run at most
        // once a second.
        if (Time.realtimeSinceStartup < _nextHostCheck) return;
        _nextHostCheck = Time.realtimeSinceStartup + 1f;
        SyncReserve();
        TickBusyTimeout();
        if (_hostPanel >= 0) return;   // explicitly attached, leave it
        var best = Host();
        if (best == null || _root == null) return;
        VisualElement curTree = null;
        try { curTree = _root.panel?.visualTree; } catch { }
        // Matching tree pointers mean the column already sits on the best host, so nothing is
        // rebuilt.
        if (curTree != null && curTree.Pointer == best.Pointer) return;
        bool wasOpen = false;
        // The open state is read before Detach, because Detach removes the column that ShownNow
        // looks at.
        try { wasOpen = ShownNow(); } catch { }
        Plugin.L.LogInfo("Moving chat column to the panel that now hosts the game screens");
        Detach();
        Build();   // rebuilds on the new panel, hidden again
        if (wasOpen) Show(true);   // keep a conversation open across a screen switch (no auto read)
    }

    /// <summary>
    /// A non-negative index pins the column to that panel and stops FollowHost from moving it. A
    /// negative index returns to automatic choice. The returned text reports whether Build produced
    /// a column.
    /// </summary>
    public static string AttachTo(int panel)
    {
        _hostPanel = panel;
        Detach();
        Build();
        return _root != null ? "attached to panel " + panel : "no host";
    }

    /// <summary>
    /// Every removal has its own try, so one failing removal still lets the rest run. _backdrop,
    /// _root and _fab are cleared in every case.
    /// </summary>
    private static void Detach()
    {
        DetachBanner();
        KeyboardBlock.Off();   // give the keyboard back before the column is gone
        ChatReserve.Release("column removed");
        ChatDrag.Reset();
        ContactsDetach();
        try { _backdrop?.RemoveFromHierarchy(); } catch { }
        _backdrop = null;
        try { _root?.RemoveFromHierarchy(); } catch { }
        try { _fab?.RemoveFromHierarchy(); } catch { }
        _root = null; _fab = null;
    }

    /// <summary>
    /// An element counts as alive only while it is attached to a panel; an exception counts as not
    /// alive.
    /// </summary>
    private static bool Alive(VisualElement e) { try { return e != null && e.panel != null; } catch { return false; } }

    /// <summary>The classic layout from the plugin config, read per use.</summary>
    internal static bool Classic => Plugin.ClassicChat?.Value ?? false;

    /// <summary>The layout switch reaching the column without waiting for the next game screen.</summary>
    internal static void SyncClassic() => RebuildIfNeeded(forceCheck: true);

    private static void RebuildOnLanguage() => RebuildIfNeeded(forceCheck: false);

    // The plan (ClassicLayout.CheckRebuild) decides; this has the native calls.
    private static void RebuildIfNeeded(bool forceCheck)
    {
        // The language is checked on a forced call or one frame in 30, which keeps the per-frame
        // call from Tick cheap.
        var plan = ClassicLayout.CheckRebuild(
            hasColumn: _root != null, classicNow: Classic, builtClassic: _builtClassic,
            directNow: DirectNow,
            checkLanguage: forceCheck || Time.frameCount % 30 == 0,
            uiNow: Lang.Ui, builtUi: _builtUi);
        // Leaving direct mode happens whenever the plan asks for it, even when no rebuild follows.
        if (plan.LeaveDirect) LeaveDirectForClassic();
        if (!plan.Rebuild) return;
        // The open state and the typed text are saved before Detach, because Build creates a new
        // input box.
        bool open = false;
        try { open = ShownNow(); } catch { }
        string typed = null;
        try { typed = _input?.value; } catch { }
        Plugin.L.LogInfo(plan.ClassicChanged
            ? "Chat layout switched to " + (Classic ? "classic" : "modern") + ": rebuilding the chat column"
            : "Plugin language changed: rebuilding the chat column");
        // Fonts learns of the language change before the new column is built.
        if (plan.LanguageChanged) Fonts.LanguageChanged();
        Detach();
        Build();
        // Build can leave no column, for example when no host is found; then nothing is restored.
        if (_root == null) return;
        if (_title != null && !string.IsNullOrEmpty(_context))
        {
            // The title goes back to the direct target's shown name in direct mode, and otherwise
            // to the stored context, before the look is reset.
            _title.text = DirectNow ? DirectShown(_direct) : _context;
            ResetLook();
        }
        if (open) Show(true);   // keep the conversation open across the rebuild (no auto read)
        else SyncReserve();
        if (!string.IsNullOrEmpty(typed) && _input != null)
        {
            // The typed text is put back last, after Show, into the rebuilt input box.
            try { _input.value = typed; } catch { }
        }
    }
}

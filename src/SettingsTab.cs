/*
 * Adds a plugin tab to the game's preferences screen and draws a three-column settings page over
 * the game's tab content, saving to the chat service's config.json and to the plugin's BepInEx
 * settings. Tick runs every frame and retries TryInject every 0.3 seconds until a fitting tab bar
 * is found; Build then creates the tab and a hidden page, and Place keeps both lined up with the
 * game's elements. Render rebuilds every column from the config each time it runs. Edits go
 * through EditCfg or PluginSet, which set _renderPending so that Tick redraws only once no
 * custom-site box has focus. The custom-site test is a probe that the service fetches and answers
 * through CustomRoute.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Diagnostics;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm;

/// <summary>
/// 插件设置页：在游戏设置那排页签旁边加一个「AI 插件」页签，点开是自己的页面，分三栏：
/// 左边是对话服务（服务状态和启动、ChatGPT 登录、插件自检、版本更新、反馈、设置 API 密钥、模型、第三方站点、备用模型），
/// 中间是对话服务的功能和插件（游戏内）的开关，右边是一次谈话最多改变、承诺到期、离谱条款拦截。
/// </summary>
internal static class SettingsTab
{
    /// <summary>
    /// The game puts this class on its selected tab button. Activate takes it off the game's button
    /// and Deactivate puts it back, and CaptureLook uses it to tell the selected text colour from
    /// the unselected one.
    /// </summary>
    const string ActiveClass = "buttongroup__button--active";
    /// <summary>
    /// TryInject looks for an element with this name within three levels of the TabButtons element.
    /// Only a tab bar that contains it counts, so other panels that also have a TabButtons element
    /// are skipped.
    /// </summary>
    const string PrefsMarker = "AllPreferencesOverviewPreferencesFMMenuCardGridCompositionSet";

    static VisualElement? _host;        // 页签和页面挂在它下面（相对它定位）
    static VisualElement? _tabButtons;  // 游戏设置那排页签按钮
    static VisualElement? _content;     // 游戏原来的页签内容
    static VisualElement? _page;        // 插件设置页
    static VisualElement? _cols;        // 页面里的几栏
    static ScrollView? _scroll;         // 页面的滚动容器
    static Button? _tab;                // 插件自己的页签按钮
    static Label? _hint;                // 底部这一行：鼠标指着的那一项的说明
    static Label? _status;              // 操作结果（保存成没成功）单独占一行，否则会把提醒顶没
    /// <summary>
    /// Shows Running, Busy, Starting, Not installed, Window open or Not running. UpdateService
    /// rewrites it on every throttled pass while the page is open.
    /// </summary>
    static Label? _serviceState;
    static Label? _installNote;         // 必改项的醒目提示（「没装」或「窗口开着，没连上」），点开设置页时就看得到
    /// <summary>
    /// UpdateService hides this button whenever the service is alive, busy, inside the start
    /// window, or when another window holds the service lock.
    /// </summary>
    static Button? _launch;
    static VisualElement? _gameActiveBtn; // 打开插件页时从游戏那排里摘掉 active 的那一个（关页再还回去）
    /// <summary>
    /// True while the plugin page is showing. It gates UpdateService in Tick, and CustomFocused and
    /// EmailShown both answer false while it is false.
    /// </summary>
    static bool _active;
    static bool _statusIsDefault;         // _status 上挂着的是不是默认那句（true 就跟随界面语言换掉）
    /// <summary>
    /// The realtimeSinceStartup value at which the throttled part of Tick may run next. It is
    /// pushed 0.3 seconds ahead each time that part runs.
    /// </summary>
    static float _next;
    /// <summary>
    /// Launch sets this to now plus 20 seconds. Until then a service that has not answered counts
    /// as "starting", the Start button stays hidden and further Launch calls return at once.
    /// </summary>
    static float _launchUntil;
    static DateTime _authStamp;         // ChatGPT 登录文件上次看到的改动时间（变了就重画）
    static bool _renderPending;         // 有事件（语言切换）要求重画这页；等框里没在打字（CustomFocused() == false）才画，不然在输密钥时语言一换整页重建会丢字
    static Label? _email;               // 已登录时那一行邮箱（截屏发反馈时要遮住）
    static bool _hideForShot;           // 反馈流程正在截屏：邮箱那一行要遮起来
    // 「第三方站点」那块（CustomSection）的输入框，面板重建时整个丢掉；保存时才读进 config.json
    static bool _cTouched;              // 用户动过这几个框：重画时不再用配置里的值覆盖
    static TextField? _cUrlF, _cModelF, _cKeyF; // 地址、模型、密钥三个输入框
    static TextField? _pasteTf;          // 刚粘贴过的框（查有没有被粘贴第二次）
    static int _pasteAt;                 // 粘贴之后光标停的位置
    static int _pasteFrame;              // 粘贴那一帧（过三帧再查）

    /// <summary>
    /// The language the tab title, hint and default status were last drawn in. Tick compares it
    /// with Lang.Ui to spot a language switch.
    /// </summary>
    static string _shownUi = "zh";
    /// <summary>
    /// The panel id that the tab was added to. State reports it and Forget clears it.
    /// </summary>
    static string _injectedIn = "";
    /// <summary>
    /// _txtOff, _txtOn, _bg and _tabFont start as fallbacks. CaptureLook overwrites them from the
    /// game's own tab bar, so the tab still draws if that capture fails.
    /// </summary>
    static Color _txtOff = new Color(0.72f, 0.74f, 0.78f, 1f);
    static Color _txtOn = Color.white;
    static readonly Color Accent = new Color(0.16f, 0.45f, 0.85f, 1f);
    static Color _bg = new Color(0.09f, 0.1f, 0.13f, 1f);
    static float _tabFont = 14f;
    /// <summary>
    /// The message from the last failed LoadCfg, or empty after a successful read. It is shown in
    /// status lines and in the unreadable-config label.
    /// </summary>
    static string _cfgError = "";
    /// <summary>
    /// _cgWhy holds the current reason from ChatGptLogin. _cgLogged is the last reason written to
    /// the log, so the same warning is not repeated on every check. _cgLastError is the last
    /// sign-in error that the login window left in the auth file.
    /// </summary>
    static string _cgWhy = "";
    static string _cgLogged = "";
    static string _cgLastError = "";
    /// <summary>
    /// The saved custom-site key is held here, not in config.json. HasUsable decides whether the
    /// custom provider is offered at all, and Set and Delete report failures through LastError.
    /// </summary>
    static readonly CustomKeyStore CustomKey = new CustomKeyStore("FMLLM_CUSTOM_KEY");
    /// <summary>
    /// Draft values of the custom-site boxes. The boxes are recreated on every Render, so these
    /// strings carry the typed text across redraws. CustomSection loads them from the config only
    /// while _cTouched is false.
    /// </summary>
    static string _cStyle = "openai";
    static string _cUrl = "";
    static string _cModel = "";
    static string _cKey = "";
    static string _cTestHost = "";
    /// <summary>
    /// _pasteWant is the box text right after our own paste, and _pasteTwice is what the text would
    /// be if the same paste had been applied a second time. CustomTick compares the box against
    /// both, three frames later.
    /// </summary>
    static string _pasteWant = "";
    static string _pasteTwice = "";

    /// <summary>每 Update 调一次，值变了才真的写 config.json / 生效。</summary>
    public static void Tick()
    {
        // Dirty is cleared before the redraw is queued, so one background check causes exactly one
        // redraw.
        if (Updater.Dirty && _cols != null)               // Check 在后台线程回来；页面正开着（_cols 在 Build 里建）才重画
        { Updater.Dirty = false; _renderPending = true; } // 排队下一帧重画（重画要建一页 UI，不在后台线程上做）
        // This runs every frame, ahead of the throttle below, so paste checks and probe results
        // are handled without waiting for the next 0.3-second pass.
        CustomTick();                                     // 粘贴检查和「试一下」的结果
        // Render clears and recreates the custom-site boxes, so it must not run while one of them
        // has keyboard focus. The pending flag stays set until focus leaves.
        if (_renderPending && _cols != null && !CustomFocused()) { _renderPending = false; Render(); }
        // Everything below runs at most once every 0.3 seconds. Injection checks, placement and
        // the service state are cheap to delay but costly to run every frame.
        if (Time.realtimeSinceStartup < _next) return;
        _next = Time.realtimeSinceStartup + 0.3f;
        // 游戏的设置页被销毁过：记下的页签 / 页面整个失效，得丢掉重挂一遍
        if (_tab != null
            && (!Alive(_tab) || !Alive(_tabButtons) || !Alive(_content))) Forget();
        if (_tab == null) { TryInject(); return; }        // 没挂上：每 0.3 秒试一次，出错就记日志
        // 界面语言变了：标题文字、底部提醒、操作状态一起换过来
        if (Lang.Ui != _shownUi) { Fonts.LanguageChanged(); Retitle(); _renderPending = true; }
        // Place runs on every pass because the game can move or resize its tab bar and content
        // area, for example when the window size changes.
        Place();
        // The service row exists only inside the open page, so its state is not polled while the
        // page is closed.
        if (_active) UpdateService();
    }

    /// <summary>这块 UI 还挂在窗格上（窗格重建过就算没了）。</summary>
    static bool Alive(VisualElement? e)
        { try { return e != null && e.panel != null; } catch { return false; } }

    /// <summary>设置页被销毁了：把记下的元素引用扔掉，下一轮重新挂一次。</summary>
    static void Forget()
    {
        // After this, _tab is null and the next Tick goes back to TryInject. _active is reset so
        // that a freshly built page starts closed.
        _cols = null; _page = null; _content = null; _tabButtons = null;
        _host = null; _scroll = null; ForgetCustom(); _tab = null;
        _installNote = null; _serviceState = null; _status = null; _hint = null; _launch = null;
        _gameActiveBtn = null; _active = false;
        _injectedIn = "";
    }

    /// <summary>
    /// Walks the panels that UiTracker records and takes the first one whose id contains
    /// "Preferences" and which is still attached and shown. Each missing piece is reported through
    /// Fail and the next panel is tried. The first success builds the tab and returns, so the tab
    /// is added to one panel only. Exceptions are logged per panel and do not stop the scan.
    /// </summary>
    static void TryInject()
    {
        foreach (var rec in UiTracker.SiPanels.Values)
        {
            try
            {
                if (rec.El == null || rec.Id == null) continue;
                // An id of "?" is read again from the panel's PanelID name on every pass. A record
                // can therefore match later, once that name is set.
                if (rec.Id == "?") RereadId(rec);
                if (!rec.Id.Contains("Preferences")) continue;
                // A panel that is detached or hidden would give bounds of zero or stale bounds to
                // Place, so it is skipped.
                if (!Alive(rec.El) || !UiTracker.Shown(rec.El)) continue;
                SettingsTabDiag.NoteSeen(rec.Id);
                // The tab bar can sit deep in the panel, so the search goes down 40 levels.
                var tb = Find(rec.El, "TabButtons", 40);
                if (tb == null) { Fail(rec.Id, "has no element named 'TabButtons' (its children: "
                    + Kids(rec.El, 2) + ")"); continue; }
                // Without the marker, the TabButtons element belongs to some other tab group and
                // not to the preferences screen.
                if (Find(tb, PrefsMarker, 3) == null)
                    { Fail(rec.Id, $"the tab bar has no '{PrefsMarker}' (it holds: {Kids(tb, 2)})"); continue; }
                // The content element is a sibling of the tab bar named TabsContent. If several
                // siblings have that name, the last one wins.
                var parent = tb.parent;
                VisualElement? content = null;
                // hierarchy is used instead of the element's content children, so that children an
                // element keeps outside its contentContainer are also seen.
                for (int i = 0; i < parent.hierarchy.childCount; i++)
                    if (parent.hierarchy.ElementAt(i).name == "TabsContent") content = parent.hierarchy.ElementAt(i);
                if (content == null) { Fail(rec.Id, "the tab group has no 'TabsContent' (it holds: "
                    + Kids(parent) + ")"); continue; }
                // 自己的页面放在父栈上最近的「普通 VisualElement」里（挨着官方内容）
                var host = parent.parent;
                while (host != null && UiTracker.TypeName(host) != "VisualElement") host = host.parent;
                // The type name must be exactly "VisualElement", so subclasses such as scroll
                // views are passed over on the way up.
                if (host == null) { Fail(rec.Id, "there is no plain VisualElement above the tab group "
                    + "to put the tab on"); continue; }
                CaptureLook(tb, host);              // 按钮那排的配色、字号录下来，页签照着官方样式画
                Build(host, tb, content);
                // Recorded only after Build succeeds, so State shows an empty panel id until the
                // tab really exists.
                _injectedIn = rec.Id;
                SettingsTabDiag.NoteAdded(rec.Id);
                Plugin.L.LogInfo($"Settings tab added to {rec.Id} (host {UiTracker.Fmt(host.worldBound)})");
                return;
            }
            catch (Exception e) { Plugin.L.LogWarning("Settings tab: " + e.Message); }
        }
    }

    /// <summary>
    /// Any failure while reading the name is swallowed and the id stays "?", so the panel is simply
    /// skipped this pass.
    /// </summary>
    static void RereadId(UiTracker.SiPanel rec)
    {
        try { var id = rec.El.PanelID?.name; if (!string.IsNullOrEmpty(id)) rec.Id = id; } catch { }
    }
    /// <summary>
    /// Nothing is logged when NoteFail returns null; a log line appears only when SettingsTabDiag
    /// hands one back.
    /// </summary>
    static void Fail(string panelId, string why)
    {
        var line = SettingsTabDiag.NoteFail(panelId, why, Time.realtimeSinceStartup);
        if (line != null) Plugin.L.LogWarning(line);
    }
    /// <summary>面板子树：元素「类名:名字」，最多 depth 层、最多 40 个</summary>
    static string Kids(VisualElement root, int depth = 1)
    {
        // Collection stops at 40 names, and depth 2 lists children and grandchildren. The result
        // goes into failure messages so the log shows what the panel actually held.
        var names = new List<string>();
        void Walk(VisualElement e, int d)
        {
            for (int i = 0; i < e.hierarchy.childCount && names.Count < 40; i++)
            {
                var c = e.hierarchy.ElementAt(i);
                names.Add(UiTracker.TypeName(c) + ":" + c.name);
                if (d > 1) Walk(c, d - 1);
            }
        }
        Walk(root, depth);
        return SettingsTabDiag.Join(names, 10, 320);
    }
    /// <summary>
    /// A depth-first search that also tests root itself. With maxDepth 0 only root is checked, and
    /// with maxDepth 1 root and its direct children are checked. The first match in child order is
    /// returned.
    /// </summary>
    static VisualElement? Find(VisualElement? root, string name, int maxDepth)
    {
        if (root == null) return null;
        if (root.name == name) return root;
        if (maxDepth <= 0) return null;
        for (int i = 0; i < root.hierarchy.childCount; i++)
        {
            var r = Find(root.hierarchy.ElementAt(i), name, maxDepth - 1);
            if (r != null) return r;
        }
        return null;
    }

    /// <summary>root 的所有后代元素（不含 root 自己），先序遍历</summary>
    static IEnumerable<VisualElement> Descendants(VisualElement? root, int maxDepth)
    {
        // maxDepth counts extra levels below the children: 0 yields only direct children, and 3
        // yields four levels. GameTabs and CaptureLook rely on this bound to keep the walk short.
        if (root == null || maxDepth < 0) yield break;
        for (int i = 0; i < root.hierarchy.childCount; i++)
        {
            var c = root.hierarchy.ElementAt(i);
            yield return c;
            foreach (var d in Descendants(c, maxDepth - 1)) yield return d;
        }
    }

    /// <summary>游戏那排页签按钮</summary>
    static List<VisualElement> GameTabs()
        => _tabButtons == null ? new List<VisualElement>()
            : Descendants(_tabButtons, 3).Where(e => e.name == "navigation-tab-default-default").ToList();

    /// <summary>录游戏页签的样式，页签照着官方做：选中 / 没选中时的字色、字号；
    /// 页面底色取父栈上第一个不透明的背景。</summary>
    static void CaptureLook(VisualElement tb, VisualElement host)
    {
        // Failures only log a warning; the defaults set on the fields stay in use.
        try
        {
            foreach (var b in Descendants(tb, 3).Where(e => e.name == "navigation-tab-default-default"))
            {
                // The title label inside each game tab is where the resolved text colour and size
                // are read from.
                var t = Descendants(b, 2).FirstOrDefault(e => e.name == "navigation-tab-title-text");
                if (t != null)
                {
                    var c = t.resolvedStyle.color;
                    // The tab with the active class supplies the selected colour and every other
                    // tab supplies the unselected one. If several tabs match, the last one seen
                    // wins.
                    if (b.ClassListContains(ActiveClass)) _txtOn = c; else _txtOff = c;
                    // A size of 6 or below is ignored, for example the 0 a not yet laid out
                    // element may report, so _tabFont keeps its previous value.
                    _tabFont = t.resolvedStyle.fontSize > 6 ? t.resolvedStyle.fontSize : _tabFont;
                }
            }
            // Walks up from the host and takes the first background that is more than half opaque,
            // made fully opaque so the game does not show through the page. If none qualifies, _bg
            // keeps its default.
            for (var e = host; e != null; e = e.parent)
            {
                var c = e.resolvedStyle.backgroundColor;
                if (c.a > 0.5f) { _bg = new Color(c.r, c.g, c.b, 1f); break; }
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("Settings tab look: " + e.Message); }
    }

    static void Build(VisualElement host, VisualElement tb, VisualElement content)
    {
        // These three references are what Place, Activate and Tick's liveness check work from.
        _host = host; _tabButtons = tb; _content = content;

        // 页签：按钮那排右邻，没有方框样式，占游戏页签同样的高度
        _tab = new Button(DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(new Action(Activate)))
            { name = "fmllm-settings-tab", text = TabTitle() };
        // The tab is absolutely positioned so it does not change the layout of the game's own
        // elements; Place sets its coordinates.
        var s = _tab.style;
        s.position = new StyleEnum<Position>(Position.Absolute);
        s.backgroundColor = new StyleColor(new Color(0, 0, 0, 0));
        s.borderRightWidth = s.borderLeftWidth = s.borderTopWidth = new StyleFloat(0f);
        // A transparent 2-pixel bottom border reserves the space that Activate colours with the
        // accent, so selecting the tab does not change its height.
        s.borderBottomWidth = new StyleFloat(2f); s.borderBottomColor = new StyleColor(new Color(0, 0, 0, 0));
        s.color = new StyleColor(_txtOff);
        s.fontSize = new StyleLength(_tabFont);
        s.paddingLeft = s.paddingRight = new StyleLength(8f);
        s.marginRight = s.marginTop = s.marginBottom = s.marginLeft = new StyleLength(0f);
        ChatPanel.UseFontOn(_tab);
        host.Add(_tab);

        // 设置页：铺在游戏那块内容的位置上
        _page = new VisualElement { name = "fmllm-settings-page" };
        var ps = _page.style;
        // The page starts hidden and only Activate sets its display to Flex.
        ps.position = new StyleEnum<Position>(Position.Absolute); ps.display = new StyleEnum<DisplayStyle>(DisplayStyle.None);
        ps.backgroundColor = new StyleColor(_bg);
        ps.paddingLeft = ps.paddingRight = new StyleLength(18f);
        ps.paddingTop = new StyleLength(10f); ps.paddingBottom = new StyleLength(8f);
        ps.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Column);
        ChatPanel.UseFontOn(_page);
        // The three columns sit side by side in this row, which Render empties and refills.
        _cols = new VisualElement();
        _cols.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
        // 几栏放进滚动容器（装不下时能滚）
        _scroll = new ScrollView();
        var scs = _scroll.style;
        // A basis and minimum height of zero let the scroll view shrink below its content and take
        // only the space left above the hint and status lines. That is what makes the columns
        // scroll instead of pushing those lines off the page.
        scs.flexGrow = new StyleFloat(1f); scs.flexShrink = new StyleFloat(1f);
        scs.flexBasis = new StyleLength(0f); scs.minHeight = new StyleLength(0f);
        scs.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        _scroll.contentViewport.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        try { _scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden; } catch { }
        _scroll.Add(_cols);
        // 滚轮在整页上截（TrickleDown），转给滚动容器
        _page.RegisterCallback<WheelEvent>(
            DelegateSupport.ConvertDelegate<EventCallback<WheelEvent>>(new Action<WheelEvent>(OnWheel)),
            TrickleDown.TrickleDown);
        // The scroll view is added first, so the hint and status labels stay pinned at the bottom
        // of the page.
        _page.Add(_scroll);
        // Row, FieldBlock and ButtonBlock replace this text on pointer enter. Nothing restores it
        // on leave, so the last hovered item's help stays visible.
        _hint = MakeLabel(DefaultHint(), 12f, new Color(0.62f, 0.64f, 0.68f));
        var hs = _hint.style;
        hs.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        hs.minHeight = new StyleLength(34f);
        hs.flexShrink = new StyleFloat(0f);                      // 挤满时不缩小
        _page.Add(_hint);
        // 操作结果单独一行（保存成没成功、为什么没启动）：跟默认提醒挤在一行的话会把它顶没
        _status = MakeLabel(DefaultStatus(), 12f, new Color(0.55f, 0.78f, 0.6f));
        _status.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        _status.style.flexShrink = new StyleFloat(0f);
        _page.Add(_status);
        // The default sentence is showing, so Retitle may translate it.
        _statusIsDefault = true;
        _shownUi = Lang.Ui;
        // The page is added after the tab, so it is drawn above the tab's earlier siblings.
        // Activate still calls BringToFront.
        host.Add(_page);

        // 再点游戏的页签就收掉自己的页面，回游戏那栏
        tb.RegisterCallback<PointerDownEvent>(
            DelegateSupport.ConvertDelegate<EventCallback<PointerDownEvent>>(
                new Action<PointerDownEvent>(_ => { if (_active) Deactivate(); })),
            TrickleDown.TrickleDown);
        // Positions the tab and page at once, before the next throttled Tick.
        Place();
    }

    static string TabTitle() => Lang.T("AI 插件", "AI Plugin");
    static string DefaultHint() => Lang.T(
        "把鼠标移到某一项上，这里会显示它的说明。",
        "Hover over a setting to see what it does here.");
    static string DefaultStatus() => Lang.T(
        "改动立即生效：插件设置马上生效，对话服务从下一句开始用新设置。",
        "Changes apply right away: plugin settings at once, the chat service from the next message.");
    /// <summary>界面语言变了：页签文字、页面底部提醒一起换，操作状态只在还是默认那句时换。</summary>
    static void Retitle()
    {
        // _shownUi is set first, so a failure while updating the labels does not make Tick detect
        // the same language change again on every pass.
        _shownUi = Lang.Ui;
        try
        {
            if (_tab != null) _tab.text = TabTitle();
            if (_hint != null) _hint.text = DefaultHint();
            if (_status != null && _statusIsDefault) _status.text = DefaultStatus();
        }
        catch (Exception e) { Plugin.L.LogWarning("Settings tab language: " + e.Message); }
    }

    /// <summary>截滚轮转给页内的滚动容器：delta 放大 20 倍，每次最多滚 NOTCH。</summary>
    static void OnWheel(WheelEvent e)
    {
        // Example: a delta of 3 scrolls by 60; a delta of 30 would scroll by 600 and is limited to
        // 400. The new value is then held between the scroller's low and high values.
        try
        {
            if (_scroll != null)
            {
                const float NOTCH = 400f;
                var sc = _scroll.verticalScroller;
                sc.value = Mathf.Clamp(sc.value + Mathf.Clamp(e.delta.y * 20f, -NOTCH, NOTCH),
                                       sc.lowValue, sc.highValue);
            }
        }
        catch (Exception e2) { Plugin.L.LogWarning("Settings wheel: " + e2.Message); }
        // Propagation is stopped even if the scroll itself failed, so the wheel never also reaches
        // the game elements underneath.
        e.StopImmediatePropagation();
    }

    /// <summary>页签按游戏那排的位置和高度；页面放在游戏那块的位置和大小上</summary>
    static void Place()
    {
        try
        {
            // All three bounds are in world space. Subtracting the host's origin turns them into
            // the host-relative offsets that absolute positioning needs.
            var f = _host!.worldBound;
            var btn = _tabButtons!.worldBound;
            var area = _content!.worldBound;
            // The game can be scaled down (room made for the chat): world distances are divided by
            // the host's scale to give the offsets and sizes inside it.
            float k = _host.layout.width > 0 ? f.width / _host.layout.width : 1f;

            // 页签紧挨在游戏那排按钮右边
            _tab!.style.left = new StyleLength((btn.xMax - f.x + 6) / k);
            _tab.style.top = new StyleLength((btn.y - f.y) / k);
            _tab.style.height = new StyleLength(btn.height / k);

            // The page takes exactly the game's content rectangle, so it covers that content and
            // nothing else.
            _page!.style.left = new StyleLength((area.x - f.x) / k);
            _page.style.top = new StyleLength((area.y - f.y) / k);
            _page.style.width = new StyleLength(area.width / k);
            _page.style.height = new StyleLength(area.height / k);
        }
        catch { }
    }

    /// <summary>
    /// Opening an already open page only redraws it. The game's state is changed just once, on the
    /// first opening.
    /// </summary>
    static void Activate()
    {
        // Nothing can be shown before Build has run.
        if (_tab == null) return;
        if (!_active)
        {
            _active = true;
            // 从游戏那排里摘掉 active，关页时再还回去
            _gameActiveBtn = null;
            // Every game tab loses the active class, and the last one that had it is remembered
            // for Deactivate.
            foreach (var t in GameTabs())
                if (t.ClassListContains(ActiveClass)) { _gameActiveBtn = t; t.RemoveFromClassList(ActiveClass); }
            // Visibility is used instead of display, so the game's content keeps its layout and
            // Place can go on reading its bounds while the page covers it.
            _content!.style.visibility = new StyleEnum<Visibility>(Visibility.Hidden);
            _page!.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.Flex);
            // Keeps the page above any element that the game added to the host later.
            _page.BringToFront();
            _tab.style.color = new StyleColor(_txtOn);
            _tab.style.borderBottomColor = new StyleColor(Accent);
        }
        Render();   // 每次点页签都刷一遍：下次点开看到的就是最新的
    }

    static void Deactivate()
    {
        // _active is cleared before any styling, so even if the code below throws, Tick stops
        // treating the page as open.
        _active = false; ClearKeyDraft();   // 输了一半的密钥不留着
        try
        {
            // 把被摘掉 active 的游戏按钮还回去；已经有别的按钮带着 active 时就不还
            if (_gameActiveBtn != null && Alive(_gameActiveBtn))
            {
                if (!GameTabs().Any(b => b.ClassListContains(ActiveClass)))
                    _gameActiveBtn.AddToClassList(ActiveClass);
            }
            // StyleKeyword.Null removes the inline value, so the game's own styles decide
            // visibility again instead of a forced Visible.
            _content!.style.visibility = new StyleEnum<Visibility>(StyleKeyword.Null);
            _page!.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.None);
            _tab!.style.color = new StyleColor(_txtOff);
            _tab.style.borderBottomColor = new StyleColor(new Color(0, 0, 0, 0));
        }
        catch (Exception e) { Plugin.L.LogWarning("Settings tab close: " + e.Message); }
    }

    // ---------------- config.json 读写（保留未知字段）----------------

    static string CfgPath => Path.Combine(Plugin.ServiceDir.Value, "config.json");
    /// <summary>
    /// Returns null both on errors, with the message in _cfgError, and when the file holds the JSON
    /// literal null, in which case _cfgError stays empty. A root that is not an object makes
    /// AsObject throw and counts as an error.
    /// </summary>
    static JsonObject? LoadCfg()
    {
        try { _cfgError = ""; return JsonNode.Parse(File.ReadAllText(CfgPath, Encoding.UTF8))?.AsObject(); }
        catch (Exception e) { _cfgError = e.Message; return null; }
    }
    static readonly JsonSerializerOptions WriteOpt = new JsonSerializerOptions
        { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>读 → 改 → 写回。失败就把错误写在状态行，配置文件不会半截写坏（先写临时文件再换名）。</summary>
    static bool EditCfg(string what, Action<JsonObject> edit)
    {
        // Returns true only when the file was really replaced. Callers such as the feature toggles
        // and SaveAndTest chain further steps on that result.
        bool wrote = false;
        try
        {
            var o = LoadCfg();
            // Editing an empty object and writing it back would wipe every other setting, so an
            // unreadable config is never written.
            if (o == null)
            {
                Status(NoHome(Lang.T("没读到对话服务的配置：", "Couldn't read the chat service's config: ") + _cfgError), false);
                return false;                       // 不把已知字段写丢
            }
            // edit may throw to abort. SaveAndTest and RemoveSite do this when the slot belongs to
            // someone else, and the catch below then reports it with nothing written.
            edit(o);
            var tmp = CfgPath + ".tmp";
            // UTF-8 without a byte order mark.
            File.WriteAllText(tmp, o.ToJsonString(WriteOpt), new UTF8Encoding(false));
            // The real file is swapped in only after the temporary file is fully written, so a
            // crash in between leaves the old config in place.
            File.Move(tmp, CfgPath, overwrite: true);
            wrote = true;
            Status(Lang.T(
                $"已保存 {DateTime.Now:HH:mm:ss}：{what}（对话服务从下一句开始用）",
                $"Saved {DateTime.Now:HH:mm:ss}: {what} (the chat service uses it from the next message)",
                $"저장됨 {DateTime.Now:HH:mm:ss}: {what} (대화 서비스는 다음 메시지부터 사용합니다)"), true);
        }
        catch (Exception e) { Status(Lang.T("保存失败：", "Couldn't save: ") + e.Message, false); }
        _renderPending = true;   // 别现在就重画：Tick 等焦点走了再画；保存失败也要刷
        return wrote;
    }

    /// <summary>
    /// Returns the existing sub-object, or creates an empty one and attaches it to o. A value that
    /// is not an object is replaced. With a null o the new object stays detached, so reads from it
    /// just fall back to defaults.
    /// </summary>
    static JsonObject Sec(JsonObject? o, string name)
    {
        if (o?[name] is JsonObject s) return s;
        var n = new JsonObject();
        if (o != null) o[name] = n;
        return n;
    }

    /// <summary>
    /// A missing key gives the default; a value that cannot be read as a number also gives the
    /// default instead of throwing.
    /// </summary>
    static double Num(JsonObject? s, string k, double d)
    {
        try { var v = s?[k]; return v == null ? d : v.GetValue<double>(); }
        catch { return d; }
    }
    /// <summary>
    /// Like Num: a missing key or a value that is not a boolean gives the default.
    /// </summary>
    static bool Flag(JsonObject? s, string k, bool d)
    {
        try { var v = s?[k]; return v == null ? d : v.GetValue<bool>(); } catch { return d; }
    }
    /// <summary>
    /// Null nodes and non-string values both come back as an empty string, so callers can test
    /// Length without null checks.
    /// </summary>
    static string Str(JsonNode? n) { try { return n?.GetValue<string>() ?? ""; } catch { return ""; } }

    // ---------------- 下拉框：配置里实际可用的 ----------------

    /// <summary>设好密钥了吗：填了密钥环境变量名，并且按 KeyCheck 的规则读得到</summary>
    static bool HasKey(string env, JsonObject? cfg)
        => !string.IsNullOrEmpty(env)
           && KeyCheck.HasKey(env, KeyCheck.AllKeyEnvs(cfg));

    /// <summary>本机有没有 Codex 订阅登录令牌：只查文件里有没有 access_token</summary>
    static bool HasCodexLogin(JsonObject p)
    {
        // The provider's auth_file wins. Without it, CODEX_HOME is tried from the process, then
        // from the user environment, then the .codex folder in the user profile, and auth.json is
        // looked for inside.
        try
        {
            var f = Str(p["auth_file"]);
            if (f.Length == 0)
            {
                var ch = Environment.GetEnvironmentVariable("CODEX_HOME");
                if (string.IsNullOrEmpty(ch))
                    ch = Environment.GetEnvironmentVariable("CODEX_HOME", EnvironmentVariableTarget.User);
                if (string.IsNullOrEmpty(ch))
                    ch = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
                f = Path.Combine(ch, "auth.json");
            }
            else f = Environment.ExpandEnvironmentVariables(f);
            // Only a plain text search for the quoted key; the file is not parsed and the token is
            // not checked.
            return File.Exists(f) && File.ReadAllText(f).Contains("\"access_token\"");
        }
        catch { return false; }     // 读失败就按没登录显示
    }

    /// <summary>
    /// The process variable is tried before the user variable, and without either the file lives
    /// under .fm-llm in the user profile. All ChatGPT checks read this one path.
    /// </summary>
    static string ChatGptAuthPath()
    {
        var p = Environment.GetEnvironmentVariable("FMLLM_CHATGPT_AUTH");
        if (string.IsNullOrEmpty(p))
            p = Environment.GetEnvironmentVariable("FMLLM_CHATGPT_AUTH", EnvironmentVariableTarget.User);
        return !string.IsNullOrEmpty(p) ? p
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                           ".fm-llm", "chatgpt-auth.json");
    }
    /// <summary>ChatGPT 登录文件的改动时间；读不到返回最小时间</summary>
    static DateTime ChatGptAuthStamp()
    {
        // UpdateService compares this stamp with _authStamp. A sign-in window writing the file
        // therefore changes the stamp and queues a redraw.
        try
        {
            var p = ChatGptAuthPath();
            return File.Exists(p) ? File.GetLastWriteTimeUtc(p) : DateTime.MinValue;
        }
        catch { return DateTime.MinValue; }
    }

    /// <summary>聊天栏标题里 ChatGPT 登录的那一行</summary>
    internal static string ChatGptHeaderLine()
    {
        // Any read or parse error becomes a short line with the exception type instead of throwing
        // into the chat header.
        try
        {
            var path = ChatGptAuthPath();
            var info = File.Exists(path)
                ? ChatGptLoginInfo.Parse(File.ReadAllText(path, Encoding.UTF8)) : ChatGptLoginInfo.NoFile;
            return ChatGptLoginInfo.HeaderLine(info);
        }
        catch (Exception e) { return "chatgpt login: unreadable (" + e.GetType().Name + ")"; }
    }

    /// <summary>ChatGPT 订阅登录：文件里有令牌并且带 chatgpt.tokens.use.direct 就算登录了；
    /// 原因记在 _cgWhy，变了才记一行日志（成功不记）</summary>
    static (bool OK, string Email) ChatGptLogin()
    {
        // _cgLastError and _cgWhy are cleared first so that a missing or mended file does not leave
        // an old sign-in error or reason on the page.
        string path = ""; _cgLastError = ""; _cgWhy = "";
        try
        {
            path = ChatGptAuthPath();
            if (!File.Exists(path)) { _cgWhy = "no file at " + path; return (false, ""); }
            var raw = File.ReadAllText(path, Encoding.UTF8);
            // Both checks are substring searches on the raw text. A file counts as signed in only
            // if it has a token key and also mentions the plan scope.
            bool tok = raw.Contains("\"refresh_token\"") || raw.Contains("\"access_token\"");
            bool scope = raw.Contains("chatgpt.tokens.use.direct");
            string em = "";
            // A broken JSON body still allows the token check above. Only the e-mail is lost, and
            // the reason is recorded.
            try { em = Str((JsonNode.Parse(raw) as JsonObject)?["account"]?["email"]); }
            catch (Exception e) { _cgWhy = "e-mail not readable: " + e.GetType().Name + ": " + e.Message; }
            // 登录窗口写下的最近一次结果
            _cgLastError = ChatGptLoginInfo.Parse(raw).LastError;
            if (!tok || !scope) _cgWhy = $"tokens={tok} plan_scope={scope} ({raw.Length} chars at {path})"
                + (_cgLastError.Length > 0 ? "; last sign-in error: " + _cgLastError : "");
            else if (!_cgWhy.StartsWith("e-mail")) _cgWhy = "ok: " + path;
            // The e-mail is returned even when the login does not count, but Render shows it only
            // when signed in.
            return (tok && scope, em);
        }
        catch (Exception e) { _cgWhy = e.GetType().Name + ": " + e.Message + " (" + path + ")"; return (false, ""); }
        finally { if (_cgWhy != _cgLogged && !_cgWhy.StartsWith("ok")) { _cgLogged = _cgWhy; Plugin.L.LogWarning("ChatGPT login check: " + _cgWhy); } }
    }

    /// <summary>真正能用的模型（provider 名, 显示名）：填了模型名，并且登录过或设好了密钥；
    /// 第三方站点要有保存好的密钥才出现</summary>
    static List<(string key, string label)> Usable(JsonObject? cfg)
    {
        // Entries appear in the order of the providers object, and that order is also the cycle
        // order in the model rows.
        var res = new List<(string, string)>();
        if (cfg?["providers"] is not JsonObject ps) return res;
        foreach (var kv in ps)
        {
            if (kv.Value is not JsonObject p) continue;
            var model = Str(p["model"]);
            // A provider without a model name is never usable, whatever its credentials.
            if (model.Length == 0) continue;
            var style = Str(p["style"]);
            // The custom site is hidden until a usable key is saved, even if its config entry is
            // complete.
            if (kv.Key == "fmllm_custom" && !CustomKey.HasUsable()) continue;
            // The credential check depends on the style: codex reads the Codex auth file, chatgpt
            // reads the ChatGPT sign-in, and every other style needs its key variable to resolve
            // through KeyCheck.
            bool keyOk = style == "codex" ? HasCodexLogin(p)
                       : style == "chatgpt" ? ChatGptLogin().OK
                       : HasKey(Str(p["key_env"]), cfg);
            if (!keyOk) continue;
            var name = Label(p);
            // Without a usable label, English shows "key · model" and other languages show the
            // bare model name.
            res.Add((kv.Key, name.Length > 0 ? name : (Lang.En ? kv.Key + " · " + model : model)));
        }
        return res;
    }

    /// <summary>下拉框里的显示名：英文界面优先用 label_en，没有的话 label 不含中文才用它，否则留空</summary>
    static string Label(JsonObject p)
        => !Lang.En ? Str(p["label"])
         : (Str(p["label_en"]) is var en && en.Length > 0) ? en
         : (Str(p["label"]) is var zh && !HasCjk(zh)) ? zh : "";

    /// <summary>
    /// Covers CJK punctuation through the unified ideographs, plus the fullwidth forms. Hangul
    /// syllables start at 0xAC00 and are not counted, so "智谱" is CJK but a Korean label passes as
    /// non-CJK.
    /// </summary>
    static bool HasCjk(string s) => s.Any(c => c >= 0x3000 && c <= 0x9FFF || c >= 0xFF00 && c <= 0xFFEF);

    /// <summary>主模型、快速模型、备用模型的提醒（英文界面优先用 note_en，没有英文说明且 note 含中文的不显示）</summary>
    static List<string> Notes(JsonObject? cfg)
    {
        // Only the providers actually in use are looked at: the main model, the fast model and the
        // fallbacks, with empty names and duplicates removed.
        var res = new List<string>();
        if (cfg?["providers"] is not JsonObject ps) return res;
        var hint = new[] { Str(cfg["provider"]), Str(cfg["fast_provider"]) }
            .Concat(cfg["fallback"] is JsonArray fb ? fb.Select(Str) : Enumerable.Empty<string>());
        // In English a note_en is preferred. Without one, a note that contains CJK text is left
        // out instead of shown untranslated. A provider without a label is shown under its key.
        foreach (var n in hint.Where(n => n.Length > 0).Distinct())
            if (ps[n] is JsonObject p &&
                (Lang.En && Str(p["note_en"]) is var en && en.Length > 0 ? en : Str(p["note"])) is var note && note.Length > 0
                && (!Lang.En || Str(p["note_en"]).Length > 0 || !HasCjk(note))
                && Label(p) is var lb)
                res.Add((lb.Length > 0 ? lb : n) + Lang.T("：", ": ") + note);
        return res;
    }

    /// <summary>对话服务的功能开关（config.json 的 features 一节）：键、标题、说明</summary>
    static (string key, string title, string hint)[] Features() => new[]
    {
        ("native_options",
            Lang.T("打字自动点对应的原生选项", "Pick the game's option for what you type", "입력에 맞는 선택지 자동 선택"),
            Lang.T("谈话卡片（球员找你谈、经纪人见面等）开着时，把你打的话对应到最接近的游戏原生选项并替你点，游戏照常结算它自己的效果。关掉后只聊天、不点选项。",
                   "While a conversation card is open (a player asks to talk, an agent meeting…), what you type is matched to the closest of the game's own options and picked for you; the game settles its effects as usual. Off: chat only, no options picked.")),
        ("auto_fill_deal",
            Lang.T("谈妥的条款自动填进谈判表", "Fill agreed terms into the negotiation", "합의한 조건 자동 입력"),
            Lang.T("和经纪人聊定的工资、年限、奖金等条款，自动填进游戏的合同谈判表；对方完全接受时还会替你登记成交。关掉后只聊，表要自己填。",
                   "Wages, contract length, bonuses and other terms agreed with the agent are filled into the game's contract negotiation; when the other side fully accepts, the deal is registered for you too. Off: chat only, you fill in the terms yourself.")),
        ("native_promises",
            Lang.T("聊天里的承诺写进游戏承诺页", "Add chat promises to the game's promises", "채팅 약속을 게임 약속에 추가"),
            Lang.T("在承诺页上和经纪人聊定的承诺（上场时间、点球手等），自动加进游戏自己的承诺系统，由游戏追踪兑现。关掉后只由插件自己记着。",
                   "Promises agreed with the agent on the promises page (playing time, penalty taker…) are added to the game's own promises, and the game tracks whether you keep them. Off: only the plugin keeps track of them.")),
        ("writeback",
            Lang.T("谈话结束把士气 / 关系写回游戏", "Write morale / relationship back after talks", "대화 후 사기·관계 반영"),
            Lang.T("每段谈话结束后，大模型判断这次谈话对士气和与你的关系的影响（受右边上限约束），并直接改进游戏数值。关掉后只在聊天栏里报告、不改游戏。",
                   "After each talk the AI model judges its effect on morale and on his relationship with you (within the limits on the right) and changes the game's values. Off: reported in the chat only, the game is not changed.",
                   "대화가 끝날 때마다 AI 모델이 사기와 나와의 관계에 미친 영향을 (오른쪽의 한도 안에서) 판단해 게임 값을 바꿉니다. 끄면 채팅에만 표시되고 게임은 바뀌지 않습니다.")),
        ("memory",
            Lang.T("长期记忆", "Long-term memory"),
            Lang.T("按生涯记住每次和谁谈过什么、许过什么承诺，下次谈话时对方会记得。关掉后既不记新的、也不读旧的（已记的不会删）；聊天里许的承诺也不会再记下来等到期核对。",
                   "Remembers, per career, who you talked to, about what, and what you promised, so they remember it next time. Off: nothing new is remembered and nothing old is read (nothing is deleted); promises made in chat are no longer noted for checking when due.",
                   "커리어별로 누구와 무엇에 대해 대화했고 무엇을 약속했는지 기억해 두어, 다음 대화 때 상대가 기억합니다. 끄면 새로 기억하지 않고 이전 기억도 읽지 않습니다 (삭제되지는 않습니다). 채팅에서 한 약속은 기한이 되어도 확인 대상으로 기록되지 않습니다.")),
        ("promise_checks",
            Lang.T("承诺到期自动核对", "Check promises when due"),
            Lang.T("聊天里许下的承诺（比如让他当队长）到期后自动核对兑现了没有，兑现加关系、违背扣士气和关系（数值见右边）。",
                   "When a promise made in chat (making him captain, say) falls due, checks whether you kept it: kept raises the relationship, broken lowers morale and the relationship (amounts on the right).")),
        ("persuade",
            Lang.T("说服别队球员后游戏里生效", "Persuading other clubs' players counts"),
            Lang.T("和别的俱乐部的球员私下聊，如果他明确被你说动、愿意考虑加盟，游戏里他对你俱乐部的转会意愿从此按“很有兴趣”处理：报价被对方俱乐部接受后，他会愿意谈合同。关掉后，聊天说服不影响游戏（已记下的说服也不再生效）。",
                   "In a private chat with another club's player, if you clearly win him over and he would consider joining, the game from then on treats him as very interested in your club: once his club accepts a bid, he will be willing to discuss terms. Off: persuading in chat doesn't affect the game (persuasions already noted stop counting too).",
                   "다른 구단 선수와의 일대일 대화에서 확실히 설득하고 그 선수도 이적을 고려할 만하면, 이후 게임은 그 선수의 우리 구단에 대한 관심을 “매우 관심 있음”으로 처리합니다. 그 선수의 구단이 제의를 받아들이면 조건 협상에 응하게 됩니다. 끄면 채팅 설득이 게임에 영향을 주지 않습니다 (이미 기록된 설득도 더 이상 반영되지 않습니다).")),
        ("transfer_hook",
            Lang.T("谈妥的转会报价一定被接受", "Agreed transfer offers are accepted", "합의한 이적 제의 수락 보장"),
            Lang.T("在报价表上和卖方俱乐部谈妥后，插件把条件填进报价表并登记；你点“开价”后，对方在游戏下一次处理时按谈好的接受。关掉后照样聊、照样填表，但对方接不接受由游戏自己判断；已登记、还没答复的报价也一并取消。",
                   "Once you agree terms with the selling club on the transfer offer form, the plugin fills in the form and registers it; after you press Make Offer, the club accepts it as agreed the next time the game processes it. Off: chatting and form filling work as before, but the club decides by the game's own rules; offers registered and not yet answered are cancelled too.")),
        ("quick_reply",
            Lang.T("快捷回复（对方回话后给 3 条可点的回复）", "Quick replies (3 clickable replies after each answer)", "빠른 답장 (답장 후보 3개)"),
            Lang.T("对方每回一句，聊天栏下方给出 3 条你可以这样回的话（答应、还价、追问），点一下就当你打的字发出去，也可以点“改”放进输入框再改。每轮会多调用一次轻量模型（快速模型），对方的回复不会因此变慢。关掉后不生成、不多花模型调用。",
                   "After each answer, three replies you could give (agree, counter, follow-up) appear under the chat; one click sends it as if you had typed it, or press \"Edit\" to change it in the input box first. Each turn makes one extra call to the light (fast) model; the other side's reply is not slowed down. Off: nothing is generated and no extra model call is made.",
                   "상대가 답할 때마다 채팅 아래에 보낼 수 있는 답장 3개(수락, 역제안, 추가 질문)가 나타납니다. 한 번 누르면 직접 입력한 것처럼 전송되고, \"수정\"을 누르면 입력창에서 고친 뒤 보낼 수 있습니다. 턴마다 가벼운(빠른) 모델을 한 번 더 호출하며, 상대의 답은 그 때문에 느려지지 않습니다. 끄면 생성하지 않고 모델 호출도 늘지 않습니다.")),
        ("leak_filter",
            Lang.T("过滤回复里的能力数值", "Keep attribute numbers out of replies"),
            Lang.T("游戏里球员不知道自己的 1–20 能力数值；回复里出现这类数字时让模型重写，还有就删掉。",
                   "Players don't know their own 1–20 attribute ratings; when a reply contains such numbers the model rewrites it, and any left are removed.")),
    };

    // ---------------- 画页面 ----------------

    static void Render()
    {
        // Does nothing before Build. Every call empties the columns and builds them again from a
        // fresh read of config.json.
        if (_cols == null) return;
        // The boxes are about to be destroyed, so their current text is saved into the drafts
        // first.
        CaptureCustom();
        _cols.Clear();
        // A null config still draws the service, sign-in, version and plugin rows. The model rows
        // and the right-hand column need it and are skipped.
        var cfg = LoadCfg();

        // 左栏：对话服务
        var left = Column();
        Section(left, Lang.T("对话服务", "Chat service"));
        // Row returns the control container on the right of the row; the state label and the Start
        // button go there.
        var svc = Row(left, Lang.T("服务状态", "Service", "서비스 상태"), Lang.T(
            "对话服务是一个本机的小程序（service\\run.bat），负责把聊天栏的话交给大模型。没在运行时点「启动」会打开它的窗口；关掉那个窗口就是停止。",
            "The chat service is a small program on this PC (service\\run.bat) that passes what you write in the chat to the AI model. When it isn't running, \"Start\" opens its window; closing that window stops it."));
        _serviceState = MakeLabel("", 13f, Color.white);
        _serviceState.style.marginRight = new StyleLength(6f);
        svc.Add(_serviceState);
        _launch = SmallButton(Lang.T("启动", "Start"), Launch);
        svc.Add(_launch);
        _installNote = MakeLabel("", 12f, new Color(0.95f, 0.65f, 0.35f));
        _installNote.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        _installNote.style.marginLeft = new StyleLength(10f);
        _installNote.name = "fmllm-settings-notinstalled";
        left.Add(_installNote);
        // Fills the new state label, install note and Start button at once instead of waiting for
        // the next throttled pass.
        UpdateService();

        // The stamp is taken right after the check, so UpdateService does not see a changed file
        // and redraw again straight away.
        var (signedIn, email) = ChatGptLogin();
        _authStamp = ChatGptAuthStamp();
        var cg = Row(left, Lang.T("ChatGPT 套餐", "ChatGPT plan"), Lang.T(
            "用 OpenAI 官方的 Sign in with ChatGPT 登录后，模型里会多出“ChatGPT 套餐 · GPT-6.1-Sol”等选项，用的是你 ChatGPT 套餐的额度（和 Codex 共用；在 chatgpt.com/settings/usage 查看用量、给 FM LLM 设每周上限）。点按钮会打开一个窗口和浏览器，在 OpenAI 的页面上确认；登录完这里会自动刷新。",
            "After you sign in with OpenAI's official Sign in with ChatGPT, models such as \"ChatGPT 套餐 · GPT-6.1-Sol\" appear in the model lists. They use your ChatGPT plan's allowance (shared with Codex; check usage and set a weekly limit for FM LLM at chatgpt.com/settings/usage). The button opens a window and your browser; confirm on OpenAI's page, and this page refreshes once you're signed in.",
            "OpenAI 공식 \"ChatGPT로 로그인\"으로 로그인하면 모델 목록에 \"ChatGPT 套餐 · GPT-6.1-Sol\" 같은 모델이 나타납니다. 이 모델은 ChatGPT 요금제의 사용량(Codex와 공유)을 쓰며, 사용량 확인과 FM LLM의 주간 한도 설정은 chatgpt.com/settings/usage에서 합니다. 버튼을 누르면 창과 브라우저가 열립니다. OpenAI 페이지에서 확인하세요. 로그인이 끝나면 이 페이지가 자동으로 새로 고쳐집니다."));
        var cgState = MakeLabel(signedIn ? Lang.T("已登录", "Signed in") : Lang.T("没登录", "Not signed in"), 13f,
            signedIn ? new Color(0.45f, 0.85f, 0.55f) : new Color(0.72f, 0.74f, 0.78f));
        cgState.style.marginRight = new StyleLength(6f);
        cg.Add(cgState);
        // The button matches the current state: signed in offers sign-out, otherwise sign-in. Both
        // open the same script.
        cg.Add(signedIn
            ? SmallButton(Lang.T("退出登录", "Sign out"), () => RunChatGpt("logout"))
            : SmallButton("Continue with ChatGPT", () => RunChatGpt("")));
        if (signedIn && email.Length > 0)
        {
            var em = MakeLabel(email + Lang.T("（换账号：先退出再登录）", " (to switch accounts, sign out and sign in again)"), 12f, new Color(0.6f, 0.62f, 0.66f));
            em.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            em.style.marginLeft = new StyleLength(10f);
            em.name = "fmllm-settings-email";
            _email = em;
            // A redraw during a feedback screenshot must not bring the e-mail back, so the flag is
            // applied to the new label too.
            if (_hideForShot) em.style.visibility = new StyleEnum<Visibility>(Visibility.Hidden);
            left.Add(em);
        }
        else if (!signedIn && _cgLastError.Length > 0)
        {
            // A failed last attempt is shown only while signed out; a successful sign-in hides it.
            var le = MakeLabel(Lang.T("上次登录没成功：", "The last sign-in failed: ", "지난번 로그인에 실패했습니다: ") + _cgLastError, 12f, new Color(0.95f, 0.65f, 0.35f));
            le.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            le.style.marginLeft = new StyleLength(10f);
            le.name = "fmllm-settings-lasterr";
            left.Add(le);
        }

        var broken = SelfCheck.Broken();
        var sc = Row(left, Lang.T("插件自检", "Self-check"), Lang.T(
            "插件靠游戏内部代码实现登记合同、说服转会兴趣、读球员数据。游戏更新后如果找不到对应的代码，这些功能会自动停用（不会让游戏出错），这里会列出来。",
            "The plugin relies on the game's internal code to register contracts, change transfer interest and read player data. If a game update moves that code, these features switch themselves off (the game is not affected) and are listed here.",
            "플러그인은 계약 등록, 이적 관심 변경, 선수 데이터 읽기를 위해 게임 내부 코드에 의존합니다. 게임 업데이트 뒤 그 코드를 찾지 못하면 해당 기능은 스스로 꺼지며(게임에는 영향이 없습니다) 여기에 표시됩니다."));
        // The label is green when nothing is switched off, orange otherwise, and the names of what
        // was switched off go on a line below.
        var scText = broken.Count != 0
            ? Lang.T("有 " + broken.Count + " 项停用", broken.Count + " switched off", broken.Count + "개 꺼짐")
            : Lang.T("全部正常", "All OK");
        sc.Add(MakeLabel(scText, 13f, broken.Count == 0 ? new Color(0.55f, 0.78f, 0.6f) : new Color(0.95f, 0.6f, 0.4f)));
        if (broken.Count > 0)
        {
            var bm = MakeLabel(SelfCheck.Message(broken), 12f, new Color(0.95f, 0.6f, 0.4f));
            bm.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            left.Add(bm);
        }

        var ver = Row(left, Lang.T("插件版本", "Version"), Lang.T(
            "检查 fm-plugin.example 上有没有新版本。点“更新”（或聊天栏标题下面的“现在更新”）就在后台下载、核对签名和文件，再替换插件和对话服务，设置和聊天记忆都保留，不用退游戏；进度和结果在聊天栏里。开着的对话服务会自己重启成新版，它那部分的修复马上生效；插件部分下次启动游戏生效。",
            "Checks fm-plugin.example for a new version. \"Update\" (or \"Update now\" under the chat title) downloads it in the background, checks the signature and files, then replaces the plugin and the chat service, keeping your settings and chat memory, without quitting the game; progress and the result show in the chat. A running chat service restarts itself as the new version, so its fixes work at once; the plugin part takes effect the next time you start the game."));
        string pending = Updater.Pending();
        string? blocked = Updater.NotUpdatable();
        var good = new Color(0.45f, 0.85f, 0.55f);
        var warn = new Color(0.95f, 0.65f, 0.35f);
        // Starts from the built-in version text. A running or failed update replaces it, then a
        // pending install does, and otherwise the check state is appended.
        string verText = Plugin.Version;
        var verColor = new Color(0.82f, 0.84f, 0.88f);
        if (UpdateFlow.M.Running || UpdateFlow.M.State == UpdateLogic.Phase.Failed)
        { verText = UpdateLogic.StatusLine(UpdateFlow.M, Lang.En); verColor = warn; }
        else if (pending.Length > 0)
        {
            verText = Lang.T("已更新到 " + pending + "，重启游戏生效", "Updated to " + pending + "; restart the game to use it",
                "업데이트 완료 (" + pending + "): 게임을 다시 시작하면 적용됩니다");
            verColor = good;
        }
        else if (Updater.State == "checking") verText += Lang.T(" · 检查中…", " · checking…");
        else if (Updater.State == "newer")
        { verText += Lang.T(" → 有新版 " + Updater.Latest, " → " + Updater.Latest, " → " + Updater.Latest); verColor = warn; }
        else if (Updater.State == "same") { verText += Lang.T(" · 已是最新", " · up to date"); verColor = good; }
        else if (Updater.State == "error") { verText += Lang.T(" · 检查失败", " · check failed"); verColor = warn; }
        var verLabel = MakeLabel(verText, 13f, verColor);
        verLabel.style.marginRight = new StyleLength(6f);
        ver.Add(verLabel);
        // Checking again is pointless once an update is installed and waiting for a restart, or
        // while one is running.
        if (pending.Length == 0 && !UpdateFlow.M.Running)
            ver.Add(SmallButton(Lang.T("检查更新", "Check for updates"), Updater.Check));
        // Update is offered only when a newer version is known, nothing is pending, Updater raises
        // no block and no update is already running.
        if (pending.Length == 0 && Updater.State == "newer" && blocked == null && !UpdateFlow.M.Running)
            ver.Add(SmallButton(Lang.T("更新", "Update"), () =>
            {
                // Begin returns null when the update started and an error text otherwise; the
                // status line shows that text in the error colour.
                var err = UpdateFlow.Begin("settings", false);
                Status(err ?? Lang.T(
                    "已开始在后台更新：进度和结果在聊天栏里；对话服务会自己重启成新版，插件部分重启游戏后生效。",
                    "Updating in the background: progress and the result show in the chat; the chat service restarts itself as the new version, the plugin part after a game restart."), err == null);
            }));
        // Shows the release notes, plus the block reason when a newer version is known, or the
        // check error, and nothing while an install is pending.
        string notes = pending.Length > 0 ? ""
            : Updater.State == "newer" ? Lang.T("更新内容：", "What's new: ", "업데이트 내용: ") + Updater.DisplayNotes
                + (blocked != null ? Lang.T("（" + blocked + "）", " (" + blocked + ")") : "")
            : Updater.State == "error" ? Updater.Error : "";
        if (notes.Length > 0)
        {
            var nl = MakeLabel(notes, 12f, new Color(0.6f, 0.62f, 0.66f));
            nl.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            nl.style.marginLeft = new StyleLength(10f);
            left.Add(nl);
        }
        Updater.AutoCheckOnce();

        var author = MakeLabel(Lang.T(
            "作者：Sam Rowe · author@fm-plugin.example · QQ 10000000 · 微信 10000000（同号）",
            "Author: Sam Rowe · author@fm-plugin.example · QQ 10000000 · WeChat 10000000 (same number)",
            "제작: Sam Rowe · author@fm-plugin.example · QQ 10000000 · 위챗 10000000 (같은 번호)"), 12f, new Color(0.6f, 0.62f, 0.66f));
        author.style.marginLeft = new StyleLength(10f);
        author.name = "fmllm-settings-author";
        left.Add(author);

        var fb = Row(left, Lang.T("反馈问题", "Report a problem"), Lang.T(
            "把遇到的问题写给作者：点“反馈”先拍下现在的游戏画面，再在右边的聊天栏里打开反馈面板，可以写文字、留联系方式，选择附不附截图和插件日志（日志里有对话服务日志，也就是发给模型的提示词和回复，以及聊天栏最近的内容；已尽量去掉密钥和电脑用户名；发之前可以点“查看将发送的日志”先看全文）。只发给作者本人，不公开。聊天栏标题上的“反馈”按钮是同一个功能。",
            "Write to the author about a problem: \"Feedback\" first takes a picture of the game screen, then opens the feedback panel in the chat column, where you write what happened, leave a contact if you like, and choose whether to attach the screenshot and the plugin's logs (the logs include the chat service's log, i.e. the prompts sent to the AI model and its replies, and the chat column's recent lines; keys and your Windows user name are removed as far as possible; \"View the log to send\" shows it all first). It goes to the author only, never public. The \"Feedback\" button in the chat header does the same.",
            "문제를 제작자에게 알리기: \"피드백\"은 먼저 게임 화면을 캡처한 뒤 채팅창에 피드백 창을 엽니다. 거기에 무슨 일이 있었는지 적고, 원하면 연락처를 남기고, 스크린샷과 플러그인 로그를 첨부할지 고를 수 있습니다 (로그에는 대화 서비스의 로그, 즉 AI 모델에 보낸 프롬프트와 그 답변, 채팅창의 최근 내용이 포함됩니다. 키와 Windows 사용자 이름은 최대한 제거됩니다. \"보낼 로그 보기\"로 전체를 먼저 볼 수 있습니다). 제작자에게만 전달되며 공개되지 않습니다. 채팅 상단의 \"피드백\" 버튼도 같은 기능입니다."));
        var fbBtn = SmallButton(Lang.T("反馈", "Feedback"), () => ChatPanel.RequestFeedback("settings"));
        fbBtn.name = "fmllm-settings-feedback";
        fb.Add(fbBtn);

        // ToolsDir always sets both file names, the defaults or the ones found on disk, so the
        // hint text below can name them even when the folder is missing.
        var toolsDir = ToolsDir(out var setKey, out var uninstall);
        string missZh = toolsDir == null ? "还没有的话，用安装包里的「设置API密钥 Set API key.bat」。" : "";
        string missEn = toolsDir == null ? "If it isn't there yet, use \"设置API密钥 Set API key.bat\" in the install package. " : "";
        string missKo = toolsDir == null ? "아직 없다면 설치 패키지의 \"设置API密钥 Set API key.bat\" 파일을 사용하세요. " : "";
        var keyRow = Row(left, Lang.T("设置 API 密钥", "Set API key"), Lang.T(
            $"用 API 密钥接模型（智谱、DeepSeek、Kimi 等）时，双击「{setKey}」，按提示选模型、粘贴密钥。新版对话服务启动时会把它放在对话服务文件夹的上一层（同一处还有「{uninstall}」）；点“打开文件夹”只打开文件夹，不会运行它。{missZh}设好后关掉再打开这一页，模型列表里就会出现。",
            $"To use a model with an API key (Zhipu, DeepSeek, Kimi…), double-click \"{setKey}\" and follow it: pick the model, paste the key. The new chat service puts it one level above its own folder (\"{uninstall}\", the uninstaller, is there too); \"Open folder\" only opens the folder, it doesn't run anything. {missEn}Once set, close and reopen this page and the model appears in the lists.",
            $"API 키로 모델(Zhipu, DeepSeek, Kimi 등)을 쓰려면 「{setKey}」 파일을 더블클릭하고 안내에 따라 모델을 고르고 키를 붙여넣으세요. 새 대화 서비스는 이 파일을 대화 서비스 폴더의 한 단계 위에 둡니다(같은 곳에 제거 도구 「{uninstall}」도 있습니다). \"폴더 열기\"는 폴더만 열 뿐 아무것도 실행하지 않습니다. {missKo}설정이 끝나면 이 페이지를 닫았다가 다시 열면 모델 목록에 나타납니다."));
        // The folder can be opened only when the set-key script was found; otherwise a label
        // points to the installer.
        if (toolsDir != null)
            keyRow.Add(SmallButton(Lang.T("打开文件夹", "Open folder"), OpenToolsDir));
        else
            keyRow.Add(MakeLabel(Lang.T("用安装包里的", "Use the installer's", "설치 패키지의 파일 사용"), 13f, new Color(0.72f, 0.74f, 0.78f)));
        if (toolsDir != null)
        {
            var kp = MakeLabel(NoHome(Path.Combine(toolsDir, setKey)), 12f, new Color(0.6f, 0.62f, 0.66f));
            kp.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            kp.style.marginLeft = new StyleLength(10f);
            kp.name = "fmllm-settings-setkey-path";
            left.Add(kp);
        }

        // The unreadable-config message goes through NoHome because CfgPath contains the user
        // profile path.
        if (cfg == null)
        {
            var ce = MakeLabel(NoHome(Lang.T("读不到 " + CfgPath + "：" + _cfgError, "Can't read " + CfgPath + ": " + _cfgError,
                "읽을 수 없습니다: " + CfgPath + " (" + _cfgError + ")")), 12f, new Color(0.95f, 0.6f, 0.4f));
            ce.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            left.Add(ce);
        }
        else
        {
            // usable drives the main model row, the fast model row and the fallback toggles, so
            // they all offer the same providers.
            var usable = Usable(cfg);
            var main = Str(cfg["provider"]);
            Section(left, Lang.T("模型", "Models"));
            // SetMain writes the new main provider into the config; the hint text describes the
            // swap with the fallback list.
            CycleRow(left, Lang.T("主模型", "Main model"), Lang.T(
                "每句回复先用这个模型；它失败时依次换下面勾上的备用模型。换主模型时，原来的主模型会顶替新主模型在备用列表里的位置。只列出填了模型名、并且本机设了对应 API 密钥环境变量的（Codex 订阅要本机用 ChatGPT 账号登录过 Codex）。",
                "Every reply tries this model first; if it fails, the backup models switched on below are tried in order. When you change the main model, the old one takes the new one's place in the backup list. Only models with a model name and their API key environment variable set on this PC are listed (a Codex subscription needs Codex signed in with a ChatGPT account on this PC)."),
                usable, main, v => EditCfg(Lang.T("主模型 → ", "Main model → ") + v, o => CustomApi.SetMain(o, v)),
                NothingElseHint(cfg));
            // The empty key stands for "same as main" and is always first in the cycle.
            var fast = new List<(string, string)> { ("", Lang.T("同主模型", "Same as main")) };
            fast.AddRange(usable);
            CycleRow(left, Lang.T("快速模型", "Fast model"), Lang.T(
                "做小判断的模型：把你打的话对应到原生选项、董事会请求归类等。选一个快的能少等几秒；失败时自动退回主模型。",
                "The model for quick decisions: matching what you type to the game's options, sorting board requests and so on. A fast one saves a few seconds of waiting; if it fails, the main model is used."),
                fast, Str(cfg["fast_provider"]),
                v => EditCfg(Lang.T("快速模型 → ", "Fast model → ") + (v.Length == 0 ? Lang.T("同主模型", "Same as main") : v), o =>
                {
                    // "Same as main" removes the key instead of storing an empty string.
                    if (v.Length == 0) o.Remove("fast_provider");
                    else o["fast_provider"] = v;
                }), "");
            foreach (var note in Notes(cfg))
            {
                var nl = MakeLabel(Lang.T("提醒：", "Note: ") + note, 12f, new Color(0.95f, 0.75f, 0.4f));
                nl.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
                left.Add(nl);
            }
            CustomSection(left, cfg);
            Section(left, Lang.T("备用模型（按顺序）", "Backup models (in order)"));
            // A missing or non-array fallback reads as an empty list, so every toggle starts off.
            var fallback = (cfg["fallback"] as JsonArray)?.Select(Str).ToList() ?? new List<string>();
            // The main model is never offered as its own fallback.
            foreach (var (k, text) in usable.Where(u => u.key != main))
            {
                // The position gives the 1-based number in front of the title; for example the
                // second fallback is shown as "2. ".
                int at = fallback.IndexOf(k);
                ToggleRow(left, (at < 0 ? "" : $"{at + 1}. ") + text, Lang.T(
                    $"主模型失败（超时、额度用完、拒答）时是否换用 {text}（{k}）。勾上的排在已有备用的后面。",
                    $"Whether to switch to {text} ({k}) when the main model fails (timeout, allowance used up, refusal). New ones go after the existing backups.",
                    $"메인 모델이 실패하면(시간 초과, 사용량 소진, 응답 거부) {text} ({k}) 모델로 전환할지 여부입니다. 새로 체크한 것은 기존 백업 뒤에 붙습니다."),
                    at >= 0,
                    on => EditCfg((on ? Lang.T("加入备用：", "Backup added: ") : Lang.T("去掉备用：", "Backup removed: ")) + text, o =>
                    {
                        // A missing or malformed fallback value is replaced by a new array before
                        // editing.
                        if (o["fallback"] is not JsonArray arr) { arr = new JsonArray(); o["fallback"] = arr; }
                        // Every copy of the key is removed first, so duplicates collapse.
                        // Switching on then appends it at the end: with ["a","b"], switching on
                        // "c" gives ["a","b","c"].
                        foreach (var n in arr.Where(n => Str(n) == k).ToList()) arr.Remove(n);
                        if (on) arr.Add(k);
                    }));
            }
        }

        // 中栏：功能开关和插件设置
        var mid = Column();
        Section(mid, Lang.T("对话服务的功能", "Chat service features"));
        // Without a config, feats is null and Flag falls back to true, so every feature shows On.
        // Clicking then fails in EditCfg with the unreadable-config status.
        var feats = cfg == null ? null : Sec(cfg, "features");
        foreach (var (key, title, hint) in Features())
            ToggleRow(mid, title, hint, Flag(feats, key, true), on =>
            {
                // The cancel step runs only after the save succeeded and only when transfer_hook
                // was switched off, because && stops at the first false part.
                if (EditCfg((on ? Lang.T("打开：", "On: ", "켬: ") : Lang.T("关闭：", "Off: ", "끔: ")) + title,
                        o => Sec(o, "features")[key] = on)
                    && key == "transfer_hook" && !on)
                    CancelTransferRegistrations(title);
            });

        Section(mid, Lang.T("插件（游戏内）", "Plugin (in game)"));
        // Anything other than zh, en or ko, including empty or unknown values, is treated as auto.
        var lang = (Plugin.Language.Value ?? "auto").Trim().ToLowerInvariant();
        if (lang != "zh" && lang != "en" && lang != "ko") lang = "auto";
        var langs = new List<(string, string)>
            { ("auto", Lang.T("跟随游戏", "Follow the game")), ("zh", "中文"), ("en", "English"), ("ko", "한국어") };
        // The language change uses the Func overload of PluginSet, so the status text is built
        // after the new language value is set.
        CycleRow(mid, Lang.T("插件语言", "Plugin language"), Lang.T(
            "插件的文字和对方回复用什么语言。跟随游戏：游戏或 Windows 是中文就用中文，否则游戏或 Windows 是韩语就用韩语，否则用英文。",
            "The language of the plugin's text and of the replies. Follow the game: Chinese if the game or Windows is in Chinese, otherwise Korean if the game or Windows is in Korean, otherwise English."),
            langs, lang, v => PluginSet(() => Plugin.Language.Value = v,
                () => Lang.T("插件语言", "Plugin language") + " → "
                    + (v == "auto" ? Lang.T("跟随游戏", "Follow the game") : v == "zh" ? "中文" : v == "ko" ? "한국어" : "English")), "");
        ToggleRow(mid, Lang.T("游戏找你谈话时自动接上聊天栏", "Join the chat when the game starts a talk", "게임이 대화를 시작하면 채팅 자동 연결"), Lang.T(
            "球员来办公室找你、经纪人约见面等游戏主动弹出的谈话，自动在聊天栏接上这个人，可以直接打字回应。",
            "When the game opens a conversation (a player comes to your office, an agent asks to meet…), the chat switches to that person so you can reply by typing."),
            Plugin.AutoAttach.Value, on => PluginSet(Lang.T("自动接上谈话", "Join talks automatically"), () => Plugin.AutoAttach.Value = on));
        ToggleRow(mid, Lang.T("打字时屏蔽游戏快捷键", "Block game shortcuts while typing"), Lang.T(
            "光标在聊天输入框里时，暂时关掉游戏的键盘快捷键（存档、搜索、跳转界面等），离开输入框就恢复。",
            "While the cursor is in the chat box, the game's keyboard shortcuts (save, search, jumping to screens…) are switched off; they come back when you leave the box."),
            Plugin.BlockShortcuts.Value, on => PluginSet(Lang.T("打字时屏蔽快捷键", "Block shortcuts while typing"), () =>
            {
                Plugin.BlockShortcuts.Value = on;
                // A shortcut block held while typing is released at once instead of staying on
                // until the box loses focus.
                if (!on) KeyboardBlock.Off();
            }));
        ToggleRow(mid, Lang.T("进游戏时提醒新版本", "Check for new versions at start"), Lang.T(
            "游戏启动后在后台查一次有没有新版本；有的话右下角弹出一条提示，点“现在更新”就在后台装好，不用退游戏；“AI 对话”按钮变成橙色，聊天栏标题下面也有“现在更新”。关掉后普通版本不再提示，只有标成“重要更新”的版本（修严重问题的）还会提示（“匿名使用统计”和“自动更新”都关着的话，进游戏时就完全不查）。下次启动游戏生效。",
            "Checks once in the background for a new version after the game starts; if there is one, a notice pops up at the bottom right and \"Update now\" installs it in the background without quitting the game; the \"AI Chat\" button turns orange and the chat header has \"Update now\" too. Off: no notice for normal versions, only for ones marked important (fixes for serious problems); with \"Anonymous usage statistics\" and \"Update automatically\" both off as well, it doesn't check at start at all. Applies from the next game start.",
            "게임을 시작한 뒤 백그라운드에서 한 번 새 버전을 확인합니다. 새 버전이 있으면 오른쪽 아래에 알림이 뜨고, \"지금 업데이트\"를 누르면 게임을 끄지 않고 백그라운드에서 설치합니다. \"AI 대화\" 버튼이 주황색으로 바뀌고 채팅 상단에도 \"지금 업데이트\"가 나타납니다. 끄면 일반 버전은 알리지 않고 “중요 업데이트”로 표시된 버전(심각한 문제 수정)만 알립니다. \"익명 사용 통계\"와 \"자동 업데이트\"도 모두 꺼져 있으면 시작할 때 아예 확인하지 않습니다. 다음에 게임을 켤 때부터 적용됩니다."),
            Plugin.NotifyUpdates.Value, on => PluginSet(Lang.T("进游戏时提醒新版本", "Check for new versions at start"), () => Plugin.NotifyUpdates.Value = on));
        ToggleRow(mid, Lang.T("自动更新", "Update automatically"), Lang.T(
            "默认打开。从 0.29.4 升上来时，之前关掉的自动更新会被打开一次；之后自己关掉会保留。有新版时自动在后台下载、核对签名，等你不在谈话中再装好；开着的对话服务会自己重启成新版，修复马上生效，插件部分下次启动游戏生效。装好后聊天栏里说一声，没装成也会说原因。证书校验仍失败时，会改为不验证证书下载，但发布签名和安装包 SHA-256 必须通过才安装。关着时只提醒，点“现在更新”才装。马上生效。",
            "On by default (since 0.29.5). When upgrading from 0.29.4, a previously disabled automatic update setting is turned on once; switching it off yourself afterwards is respected. When there is a new version, it is downloaded and checked in the background and installed once no talk is going on; a running chat service restarts itself as the new version, so its fixes work at once, and the plugin part takes effect at the next game start. The chat says when it's done, or why it failed. If certificate verification still fails, it downloads without verifying the certificate, but the release signature and package SHA-256 must pass before installation. Off: you are told, and \"Update now\" installs it. Applies at once."),
            UpdateFlow.AutoUpdate.Value, on => PluginSet(Lang.T("自动更新", "Update automatically"), () => UpdateFlow.AutoUpdate.Value = on));
        ToggleRow(mid, Lang.T("匿名使用统计", "Anonymous usage statistics"), Lang.T(
            "游戏开着的时候，每 5 分钟告诉下载站一声“这份插件在运行”（在线人数）；每天再发一份匿名计数：出错次数（模型调用失败按原因分、插件报错）、各功能用了几次（和谁谈话、自动填合同、钩子放行、说服结果、反馈）、模型回复和读档等待的耗时区间、屏幕宽度区间、让位开没开、游戏和插件语言、更新成没成功。只有次数和固定的选项，不发聊天内容、球员或俱乐部名字、存档、密钥、文件路径和账号。心跳在服务器上只留 IP 加盐后的指纹和国家代码，不留 IP；每日计数不存 IP、指纹和国家。它开着时，即使关掉了“进游戏时提醒新版本”，进游戏时也会查一次有没有重要更新。关掉马上生效：什么都不再发，还没发出去的计数也一起删掉。",
            "While the game runs, tells the download site every 5 minutes that this copy is running (the online count), and once a day sends anonymous counts: errors (failed model calls by reason, plugin errors), how often features were used (who you talked to, contract auto-fill, hooks letting deals through, persuasion results, feedback), time bands for model replies and loading a save, the screen-width band, whether the chat makes room, the game's and the plugin's language, whether updates worked. Only counts and fixed choices, never chats, player or club names, saves, keys, file paths or accounts. For the heartbeat the server keeps a salted hash of the IP and the country code, never the IP; for the daily counts no IP, hash or country. While it is on, the game also looks once at start for an important update, even with \"Check for new versions at start\" off. Switching it off applies at once: nothing more is sent and counts not sent yet are deleted.",
            "게임이 실행되는 동안 5분마다 다운로드 사이트에 이 사본이 실행 중이라고 알리고(접속 인원), 하루에 한 번 익명 집계를 보냅니다: 오류(실패한 모델 호출의 원인별 횟수, 플러그인 오류), 기능 사용 횟수(누구와 대화했는지, 계약 자동 입력, 훅이 거래를 통과시킨 횟수, 설득 결과, 피드백), 모델 응답과 저장 파일 불러오기의 소요 시간 구간, 화면 너비 구간, 채팅이 자리를 비켜 주는지 여부, 게임과 플러그인의 언어, 업데이트 성공 여부. 횟수와 정해진 항목만 보내며 대화 내용, 선수나 구단 이름, 저장 파일, 키, 파일 경로, 계정은 절대 보내지 않습니다. 접속 신호에 대해 서버는 IP의 솔트 해시와 국가 코드만 보관하고 IP는 보관하지 않으며, 일일 집계에는 IP, 해시, 국가를 남기지 않습니다. 켜져 있으면 \"시작 시 새 버전 알림\"이 꺼져 있어도 게임 시작 때 중요 업데이트가 있는지 한 번 확인합니다. 끄면 바로 적용되어 더 이상 아무것도 보내지 않으며, 아직 보내지 않은 집계는 삭제됩니다."),
            Plugin.Heartbeat.Value, on => PluginSet(Lang.T("匿名使用统计", "Anonymous usage statistics"), () => Plugin.Heartbeat.Value = on));
        ToggleRow(mid, Lang.T("F8 开关聊天栏", "F8 shows / hides the chat"), Lang.T(
            "按 F8 显示 / 隐藏聊天栏。和别的软件的 F8 冲突时可以关掉，用右下角的「AI 对话」按钮。",
            "F8 shows / hides the chat. Switch it off if F8 clashes with other software, and use the \"AI Chat\" button at the bottom right."),
            Plugin.F8Toggle.Value, on => PluginSet(Lang.T("F8 开关聊天栏", "F8 shows / hides the chat"), () => Plugin.F8Toggle.Value = on));
        ToggleRow(mid, Lang.T("球员和职员页显示“私下谈谈”按钮", "Show the \"Private chat\" button on player and staff pages"), Lang.T(
            "在球员页和职员页的菜单按钮旁加一个“私下谈谈”按钮。第三方皮肤把这一块排得不一样、按钮挤乱了页面时可以关掉，只用 F8 或右下角的“AI 对话”按钮打开聊天栏。关掉后已经加上的按钮马上消失。马上生效。",
            "Adds a \"Private chat\" button next to the menu button on player and staff pages. Switch it off if a third-party skin lays that area out differently and the button disturbs the page; open the chat with F8 or the \"AI Chat\" button at the bottom right instead. Buttons already added disappear at once. Applies at once."),
            Plugin.ShowTalkButton.Value, on => PluginSet(Lang.T("球员和职员页“私下谈谈”按钮", "Private chat button on player and staff pages"), () =>
            {
                Plugin.ShowTalkButton.Value = on;
                // Buttons already placed on the game's pages are updated at once and not only on
                // the next page.
                UiTracker.TalkButtonSwitched(on);
            }));
        // Warns when both chat openers are off and only the bottom-right button is left.
        if (!Plugin.ShowTalkButton.Value && !Plugin.F8Toggle.Value)
        {
            var off = MakeLabel(Lang.T(
                "（“私下谈谈”按钮和 F8 都关着：现在只能用右下角的“AI 对话”按钮打开聊天栏）",
                "(The \"Private chat\" button and F8 are both off: the chat can now only be opened with the \"AI Chat\" button at the bottom right)"), 12f, new Color(0.95f, 0.65f, 0.35f));
            off.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            off.style.marginLeft = new StyleLength(10f);
            off.name = "fmllm-settings-talk-off-hint";
            mid.Add(off);
        }
        // MinScale is a fraction; the help text shows it as a rounded whole percentage.
        double minPct = Math.Round((double)(ChatReserve.MinScale() * 100f));
        ToggleRow(mid, Lang.T("聊天栏开着时缩小游戏画面让出位置", "Shrink the game to make room while the chat is open"), Lang.T(
            $"聊天栏开着并停靠在右边时，游戏画面整体缩小到约 76%，给聊天栏让出位置，不再遮住游戏右边和底部的按钮（开始合同协商、查看报价、确认协议……）。屏幕较窄时聊天栏跟着收窄（最窄 320），让游戏文字保持在标准大小的 {minPct:0}% 以上；窄到这样也不够时不让位，聊天栏照旧盖在游戏上。下面一行写着本机屏幕的情况。关掉后聊天栏盖在游戏上，谈判页停在左边。马上生效。",
            $"While the chat is open and docked on the right, the game's picture shrinks to about 76% to leave room for it, so it no longer covers the game's buttons on the right and at the bottom (start negotiation, view offer, confirm…). On smaller screens the chat gets narrower (down to 320) to keep the game's text at {minPct:0}% of its standard size or more; where even that isn't enough, no room is made and the chat covers the game as before. The line below says what this screen gets. Off: the chat covers the game and docks left on the negotiation page. Applies at once.",
            $"채팅이 열려 있고 오른쪽에 붙어 있을 때 게임 화면 전체를 약 76%로 줄여 채팅이 들어갈 자리를 만들므로, 게임 오른쪽과 아래쪽의 버튼(협상 시작, 제의 보기, 협상 확정…)을 가리지 않습니다. 화면이 좁으면 채팅도 함께 좁아지며(최소 320) 게임 글자를 표준 크기의 {minPct:0}% 이상으로 유지합니다. 그래도 부족할 만큼 좁으면 자리를 만들지 않고 채팅이 이전처럼 게임을 덮습니다. 아래 줄에 이 화면의 상황이 표시됩니다. 끄면 채팅이 게임을 덮고 협상 페이지에서는 왼쪽에 붙습니다. 바로 적용됩니다."),
            Plugin.ReserveSpace.Value, on => PluginSet(Lang.T("缩小游戏画面让位", "Shrink the game to make room"), () =>
            {
                Plugin.ReserveSpace.Value = on;
                ChatPanel.SyncReserve();
            }));
        // The plan is computed for the current screen, so the help line can say what would happen
        // even while the option is off.
        var plan = ChatReserve.PlanNow(ChatPanel.RootPanelTree());
        bool reserveOn = Plugin.ReserveSpace.Value;
        // Orange only when the option is on and no room can be made; otherwise the line is grey.
        var why = MakeLabel((reserveOn ? "" : Lang.T("（现在关着）打开的话：", "(Off now) If switched on: "))
            + ReserveMath.Describe(plan, Screen.width, ChatReserve.MinScale(), Lang.T), 12f,
            plan.Make || !reserveOn ? new Color(0.6f, 0.62f, 0.66f) : new Color(0.95f, 0.65f, 0.35f));
        why.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        why.style.marginLeft = new StyleLength(10f);
        why.name = "fmllm-settings-reserve-why";
        mid.Add(why);
        ToggleRow(mid, Lang.T("使用原来的聊天界面", "Use the original chat window", "원래 채팅창 사용"), Lang.T(
            "打开后聊天栏回到改版前的单栏样式：贴在屏幕边缘，没有名单和头像；随时可以切回新界面，聊天记录和设置都不会丢。马上生效。",
            "Brings back the single-column chat from before the redesign: flush to the screen edge, without the contacts list or avatars. You can switch back at any time; the chat history and your settings are kept. Applies at once.",
            "켜면 채팅창이 개편 전의 단일 열 모양으로 돌아가 화면 가장자리에 붙고, 명단과 프로필 사진은 표시되지 않습니다. 언제든 새 화면으로 다시 바꿀 수 있으며, 대화 기록과 설정은 그대로 유지됩니다. 바로 적용됩니다."),
            Plugin.ClassicChat.Value, on => PluginSet(Lang.T("使用原来的聊天界面", "Use the original chat window", "원래 채팅창 사용"), () =>
            {
                Plugin.ClassicChat.Value = on;
                ChatPanel.SyncClassic();
            }));

        // 右栏：上限、承诺、离谱条款拦截
        var right = Column();
        // All values here come from the config, so the whole right column is left empty when it
        // cannot be read.
        if (cfg != null)
        {
            Section(right, Lang.T("一次谈话最多改变", "Most one talk can change", "대화 1회 최대 변화폭"));
            var fx = Sec(cfg, "effects");
            // StepRow takes the current value, then min, max, step and display format. Morale
            // defaults to 2 and moves in whole steps from 0 to 5.
            StepRow(right, Lang.T("士气（0–20 制）", "Morale (0–20 scale)", "사기 (0~20)"), Lang.T(
                "一段谈话结束时，大模型最多能把士气加减多少。游戏里士气是 0–20，2 大约是一个档位。",
                "How far the AI model can raise or lower morale when a talk ends. Morale runs 0–20 in the game; 2 is about one level."),
                Num(fx, "morale_max", 2), 0, 5, 1, "0",
                v => EditCfg(Lang.T($"士气上限 {v:0}", $"Morale limit {v:0}", $"사기 한도 {v:0}"), o => Sec(o, "effects")["morale_max"] = (int)v));
            StepRow(right, Lang.T("关系（0–100 制）", "Relationship (0–100 scale)", "관계 (0~100)"), Lang.T(
                "一段谈话结束时，大模型最多能把他和你的关系加减多少（0–100）。",
                "How far the AI model can raise or lower his relationship with you (0–100) when a talk ends.",
                "대화가 끝날 때 AI 모델이 상대와 나의 관계(0~100)를 올리거나 내릴 수 있는 최대 폭입니다."),
                Num(fx, "relationship_max", 5), 0, 20, 1, "0",
                v => EditCfg(Lang.T($"关系上限 {v:0}", $"Relationship limit {v:0}", $"관계 한도 {v:0}"), o => Sec(o, "effects")["relationship_max"] = (int)v));

            Section(right, Lang.T("承诺到期", "Promises falling due"));
            var pr = Sec(cfg, "promises");
            StepRow(right, Lang.T("兑现：关系 +", "Kept: relationship +"), Lang.T(
                "聊天里许的承诺到期兑现时，关系加多少。",
                "How much the relationship rises when a promise made in chat is kept."),
                Num(pr, "kept_relationship", 2), 0, 10, 1, "0",
                v => EditCfg(Lang.T($"兑现关系 +{v:0}", $"Kept: relationship +{v:0}", $"지켰을 때 관계 +{v:0}"), o => Sec(o, "promises")["kept_relationship"] = (int)v));
            // Penalties are stored as negative numbers and the range stops at 0, so a broken
            // promise can never raise morale.
            StepRow(right, Lang.T("违背：士气", "Broken: morale"), Lang.T(
                "承诺到期没兑现时，士气扣多少（负数）。",
                "How much morale drops when a promise is broken (negative)."),
                Num(pr, "broken_morale", -2), -5, 0, 1, "0",
                v => EditCfg(Lang.T($"违背士气 {v:0}", $"Broken: morale {v:0}", $"어겼을 때 사기 {v:0}"), o => Sec(o, "promises")["broken_morale"] = (int)v));
            StepRow(right, Lang.T("违背：关系", "Broken: relationship"), Lang.T(
                "承诺到期没兑现时，关系扣多少（负数）。",
                "How much the relationship drops when a promise is broken (negative)."),
                Num(pr, "broken_relationship", -8), -20, 0, 1, "0",
                v => EditCfg(Lang.T($"违背关系 {v:0}", $"Broken: relationship {v:0}", $"어겼을 때 관계 {v:0}"), o => Sec(o, "promises")["broken_relationship"] = (int)v));

            Section(right, Lang.T("离谱条款拦截", "Unrealistic terms blocked"));
            var dr = Sec(cfg, "deal_rules");
            // Ratios are rounded to two decimals before writing, so float steps such as 0.05 do
            // not leave long tails in the file.
            StepRow(right, Lang.T("工资下限（×对方开价）", "Lowest wage (× their ask)"), Lang.T(
                "聊出来的周薪低于经纪人最初开价的这个倍数时不填表，让经纪人改口。",
                "A weekly wage below this multiple of the agent's first ask is not filled in, and the agent is asked to change it."),
                Num(dr, "wage_min_ratio", 0.6), 0.1, 1, 0.05, "0.00",
                v => EditCfg(Lang.T($"工资下限 ×{v:0.00}", $"Lowest wage ×{v:0.00}", $"최저 급료 ×{v:0.00}"), o => Sec(o, "deal_rules")["wage_min_ratio"] = Math.Round(v, 2)));
            StepRow(right, Lang.T("工资上限（×对方开价）", "Highest wage (× their ask)"), Lang.T(
                "聊出来的周薪高于经纪人最初开价的这个倍数时不填表。",
                "A weekly wage above this multiple of the agent's first ask is not filled in."),
                Num(dr, "wage_max_ratio", 2.5), 1, 5, 0.1, "0.0",
                v => EditCfg(Lang.T($"工资上限 ×{v:0.0}", $"Highest wage ×{v:0.0}", $"최고 급료 ×{v:0.0}"), o => Sec(o, "deal_rules")["wage_max_ratio"] = Math.Round(v, 2)));
            StepRow(right, Lang.T("其它金额下限（×表上）", "Other amounts, lowest (× current)"), Lang.T(
                "签字费、奖金等其它金额低于谈判表上现有值的这个倍数时不填。",
                "Signing-on fees, bonuses and other amounts below this multiple of the value currently in the negotiation are not filled in."),
                Num(dr, "other_min_ratio", 0.25), 0.05, 1, 0.05, "0.00",
                v => EditCfg(Lang.T($"其它金额下限 ×{v:0.00}", $"Other amounts, lowest ×{v:0.00}", $"그 외 금액 최저 ×{v:0.00}"), o => Sec(o, "deal_rules")["other_min_ratio"] = Math.Round(v, 2)));
            StepRow(right, Lang.T("其它金额上限（×表上）", "Other amounts, highest (× current)"), Lang.T(
                "签字费、奖金等其它金额高于谈判表上现有值的这个倍数时不填。",
                "Signing-on fees, bonuses and other amounts above this multiple of the value currently in the negotiation are not filled in."),
                Num(dr, "other_max_ratio", 4), 1, 10, 0.5, "0.0",
                v => EditCfg(Lang.T($"其它金额上限 ×{v:0.0}", $"Other amounts, highest ×{v:0.0}", $"그 외 금액 최고 ×{v:0.0}"), o => Sec(o, "deal_rules")["other_max_ratio"] = Math.Round(v, 2)));
            StepRow(right, Lang.T("合同最长（年）", "Longest contract (years)"), Lang.T(
                "聊出来的合同年限超过这个数时不填。",
                "A contract longer than this is not filled in."),
                Num(dr, "years_max", 5), 1, 5, 1, "0",
                v => EditCfg(Lang.T($"合同最长 {v:0} 年", $"Longest contract {v:0} years", $"최장 계약 {v:0}년"), o => Sec(o, "deal_rules")["years_max"] = (int)v));
            StepRow(right, Lang.T("解约金至少（×身价）", "Lowest release clause (× value)", "최소 이적료 하한 (× 몸값)"), Lang.T(
                "聊出来的解约金低于球员身价的这个倍数时不填，防止被谈出白菜价解约金。",
                "A release clause below this multiple of the player's value is not filled in, so you can't be talked into a bargain-price clause.",
                "몸값의 이 배수보다 낮은 최소 이적료 조항은 입력하지 않으므로, 헐값 조항에 넘어가지 않습니다."),
                Num(dr, "release_clause_min_value_ratio", 0.5), 0, 2, 0.1, "0.0",
                v => EditCfg(Lang.T($"解约金下限 ×{v:0.0}", $"Lowest release clause ×{v:0.0}", $"최소 이적료 하한 ×{v:0.0}"), o => Sec(o, "deal_rules")["release_clause_min_value_ratio"] = Math.Round(v, 2)));
            // Stored as a fraction and shown as a percentage: 0.2 is shown as 20, and one + step
            // saves 25 as 0.25.
            StepRow(right, Lang.T("情分最深时最多降薪", "Deepest bond: largest pay cut", "최대 급료 삭감 (유대 최상)"), Lang.T(
                "和你关系极好、跟了你多年、你在队里威望很高的球员，续约时最多肯比现在的周薪少拿多少。情分一般的不降，情分差的反而要加钱；具体松不松口由大模型按游戏里的关系、年头和声望判断。",
                "How much less than his current wage a player with the deepest bond (an excellent relationship, years together, a manager with great standing) accepts at a renewal. An ordinary bond means no cut, a poor one a higher price; the model judges the bond from the game's relationship, years and reputation.",
                "가장 두터운 유대(훌륭한 관계, 오랜 동행, 명성 높은 감독)를 가진 선수가 재계약에서 현재 주급보다 얼마나 적게 받아들이는지입니다. 유대가 보통이면 삭감이 없고, 나쁘면 오히려 급료를 더 요구합니다. 모델이 게임의 관계, 함께한 햇수, 명성으로 유대를 판단합니다."),
                Num(dr, "loyal_wage_cut_max", 0.2) * 100, 0, 50, 5, "0",
                v => EditCfg(Lang.T($"最多降薪 {v:0}%", $"Largest pay cut {v:0}%", $"최대 급료 삭감 {v:0}%"), o => Sec(o, "deal_rules")["loyal_wage_cut_max"] = Math.Round(v / 100, 2)));
        }
        // The columns are attached only once they are complete, so a Render that throws part-way
        // leaves the page empty instead of half built.
        _cols.Add(left);
        _cols.Add(mid);
        _cols.Add(right);
    }

    /// <summary>关掉「谈妥的转会报价一定被接受」时，把已登记、还没答复的报价一并取消</summary>
    static void CancelTransferRegistrations(string what)
    {
        // Failures are only logged; the feature switch itself has already been saved by the time
        // this runs.
        try
        {
            var uids = new HashSet<uint>();
            // Only registrations in the registered, binding or submitted state are still waiting
            // for an answer. The HashSet keeps each uid once, so each is cancelled once.
            if (TransferHook.State(0u)["registrations"] is List<object> regs)
                foreach (var r in regs)
                    if (r is Dictionary<string, object> reg && reg["state"] is string st
                        && (st == "registered" || st == "binding" || st == "submitted")
                        && reg["uid"] is uint uid)
                        uids.Add(uid);
            int cancelled = 0;
            // Cancel reports its own count, and the counts are summed instead of assuming one per
            // uid.
            foreach (var uid in uids)
                cancelled += Convert.ToInt32(TransferHook.Cancel(uid, "setting off")["cancelled"]);
            // With nothing cancelled, the status line keeps EditCfg's plain "saved" message.
            if (cancelled > 0)
                Status(Lang.T(
                    $"已保存 {DateTime.Now:HH:mm:ss}：关闭：{what}；已取消 {cancelled} 份已登记、还没答复的转会报价，对方接不接受由游戏自己判断",
                    $"Saved {DateTime.Now:HH:mm:ss}: Off: {what}; {cancelled} registered offer(s) not yet answered were cancelled, the game decides on them",
                    $"저장됨 {DateTime.Now:HH:mm:ss}: 끔: {what}. 등록되었지만 아직 답이 없던 제의 {cancelled}건이 취소되었고, 게임이 자체 규칙으로 판정합니다"), true);
        }
        catch (Exception e) { Plugin.L.LogWarning("Settings: cancelling transfer registrations: " + e.Message); }
    }

    /// <summary>
    /// Wraps a fixed description into the Func overload.
    /// </summary>
    static void PluginSet(string what, Action set) => PluginSet(set, () => what);

    /// <summary>改插件自己的设置（BepInEx 配置），状态行报一声</summary>
    static void PluginSet(Action set, Func<string> what)
    {
        // set runs before what is called, so a description that depends on the new value reads it
        // after the change.
        try
        {
            set();
            var w = what();
            Status(Lang.T(
                $"已保存 {DateTime.Now:HH:mm:ss}：{w}（插件设置，马上生效）",
                $"Saved {DateTime.Now:HH:mm:ss}: {w} (plugin setting, applies now)",
                $"저장됨 {DateTime.Now:HH:mm:ss}: {w} (플러그인 설정, 바로 적용)"), true);
        }
        catch (Exception e) { Status(NoHome(Lang.T("保存失败：", "Couldn't save: ") + e.Message), false); }
        // Redraws even after a failure, so the toggle shows the value that is really stored.
        _renderPending = true;
    }

    /// <summary>反馈截屏时遮住 / 放回邮箱那一行</summary>
    internal static void HideForScreenshot(bool hide)
    {
        // The flag is kept, so a Render during the screenshot also hides the newly built e-mail
        // label.
        _hideForShot = hide;
        try
        {
            if (_email != null && Alive(_email))
            {
                // Null removes the inline value, which makes the label visible again without
                // forcing a style.
                _email.style.visibility = hide
                    ? new StyleEnum<Visibility>(Visibility.Hidden)
                    : new StyleEnum<Visibility>(StyleKeyword.Null);
                Plugin.L.LogInfo("Settings tab: ChatGPT e-mail line " + (hide ? "hidden for the feedback screenshot" : "shown again"));
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("Settings tab e-mail: " + e.Message); }
    }

    internal static bool EmailShown()
    {
        // True only when the page is open, the label is still attached and it resolves as visible.
        // Any error counts as not shown.
        try { return _email != null && Alive(_email) && _active && _email.resolvedStyle.visibility == Visibility.Visible; }
        catch { return false; }
    }

    /// <summary>
    /// Lets other parts of the plugin write to this page's status line.
    /// </summary>
    internal static void Notice(string text, bool ok) => Status(text, ok);

    static void Status(string text, bool ok)
    {
        // Does nothing before injection; the message is simply dropped.
        if (_status == null) return;
        // Once a real result is shown, Retitle no longer replaces it on a language change.
        _statusIsDefault = false;
        // Every status passes through NoHome, so paths under the user profile are not shown in
        // full.
        _status.text = NoHome(text);
        _status.style.color = new StyleColor(ok ? new Color(0.55f, 0.78f, 0.6f) : new Color(0.95f, 0.6f, 0.4f));
    }

    static string HeldText()
    {
        // The lock path depends on the service folder and the bridge port.
        var lockPath = ServiceLock.PathFor(Plugin.ServiceDir.Value, Plugin.BridgePort.Value);
        return NoHome(Lang.T(
            "窗口开着，还没连上游戏（关掉那个窗口后可以重新启动；找不到窗口时可删掉锁文件 " + lockPath + "）",
            "A service window is open but hasn't reached the game (close that window to start again; if there is none, delete the lock file " + lockPath + ")",
            "대화 서비스 창이 열려 있지만 아직 게임에 연결되지 않았습니다(그 창을 닫으면 다시 시작할 수 있습니다. 창이 없으면 잠금 파일을 지우세요: " + lockPath + ")"));
    }

    static bool NotInstalled()
    {
        try
        {
            // The answer depends on whether the folder, run.bat and config.json exist. A failed
            // check counts as installed, so no alarm is raised on an error.
            var dir = Plugin.ServiceDir.Value;
            return ServiceInstall.NotInstalled(Directory.Exists(dir),
                File.Exists(Path.Combine(dir, "run.bat")), File.Exists(Path.Combine(dir, "config.json")));
        }
        catch { return false; }
    }

    static string NotInstalledText()
    {
        var t = ServiceInstall.Text(Plugin.ServiceDir.Value);
        return NoHome(Lang.T(t.Item1, t.Item2, t.Item3));
    }

    /// <summary>
    /// Does nothing until Render has built the service row.
    /// </summary>
    static void UpdateService()
    {
        if (_serviceState == null) return;
        bool alive = ChatPanel.ServiceAlive;
        bool busy = ChatPanel.ServiceBusy;
        // Starting only while the 20-second window after Launch is still open and the service has
        // not answered.
        bool starting = !alive && !busy && Time.realtimeSinceStartup < _launchUntil;
        // The lock is checked only when the service is neither alive, busy nor starting, so a live
        // service never shows "window open".
        bool held = !alive && !busy && !starting
            && ServiceLock.Held(Plugin.ServiceDir.Value, Plugin.BridgePort.Value, Time.realtimeSinceStartup) > 0;
        bool missing = !alive && !busy && !starting && NotInstalled();
        // Not installed takes precedence over a held lock when choosing the note.
        string note = missing ? NotInstalledText() : held ? HeldText() : "";
        if (_installNote != null)
        {
            // When the note is hidden its old text is left in place and only display changes.
            if (note.Length > 0) _installNote.text = note;
            _installNote.style.display = new StyleEnum<DisplayStyle>(note.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None);
        }
        _serviceState.text = alive ? Lang.T("运行中", "Running")
            : busy ? Lang.T("忙（在等模型回答）", "Busy (waiting for the model)")
            : starting ? Lang.T("启动中…", "Starting…")
            : missing ? Lang.T("没安装", "Not installed", "설치되지 않음")
            : held ? Lang.T("窗口开着，没连上", "Window open, not connected", "창 열림, 연결 안 됨")
            : Lang.T("没在运行", "Not running");
        // Green only when running; every other state, busy included, is orange.
        _serviceState.style.color = new StyleColor(alive ? new Color(0.45f, 0.85f, 0.55f) : new Color(0.95f, 0.65f, 0.35f));
        if (_launch != null)
            _launch.style.display = new StyleEnum<DisplayStyle>(alive || busy || starting || held ? DisplayStyle.None : DisplayStyle.Flex);
        // A changed sign-in file queues a redraw, which is how the page refreshes itself after the
        // sign-in window finishes.
        if (ChatGptAuthStamp() != _authStamp)
        {
            _authStamp = ChatGptAuthStamp();
            _renderPending = true;
        }
    }

    /// <summary>打开 ChatGPT 登录 / 退出的窗口（对话服务文件夹里的 chatgpt_login.bat）</summary>
    static void RunChatGpt(string arg)
    {
        // An empty argument means sign in, and "logout" signs out; both start the same script.
        try
        {
            var dir = Plugin.ServiceDir.Value;
            var bat = Path.Combine(dir, "chatgpt_login.bat");
            if (NotInstalled()) { Status(NotInstalledText(), false); return; }
            if (!File.Exists(bat))
            {
                Status(NoHome(Lang.T("找不到 " + bat, "Can't find " + bat, "찾을 수 없습니다: " + bat)), false);
                return;
            }
            // cmd's start opens the script in its own titled console window. TrimEnd drops the
            // space left behind by an empty argument.
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = ("/c start \"FM LLM - ChatGPT\" \"" + bat + "\" " + arg).TrimEnd(),
                WorkingDirectory = dir,
                UseShellExecute = false,
                CreateNoWindow = true,
                Environment = { ["FMLLM_UI_LANG"] = Lang.ConsoleUi },
            });
            Plugin.L.LogInfo("Settings tab: ChatGPT " + (arg.Length == 0 ? "sign-in" : arg) + " window opened");
            Status(arg == "logout"
                ? Lang.T("已打开退出登录的窗口。", "Opened the sign-out window.")
                : Lang.T("已打开登录窗口和浏览器：在 OpenAI 的页面上确认，完成后这里自动刷新。",
                         "Opened the sign-in window and your browser: confirm on OpenAI's page, and this page refreshes when you're done.",
                         "로그인 창과 브라우저를 열었습니다. OpenAI 페이지에서 확인하세요. 끝나면 이 페이지가 자동으로 새로 고쳐집니다."), true);
        }
        catch (Exception e) { Status(Lang.T("打不开登录窗口：", "Couldn't open the sign-in window: ") + e.Message, false); }
    }

    /// <summary>「启动」：打开对话服务的窗口（run.bat）；已经有窗口占着锁时不再开第二个</summary>
    static void Launch()
    {
        // Ignored while the service answers or during the 20 seconds after the last start, so
        // repeated clicks do not open several windows.
        if (ChatPanel.ServiceAlive || ChatPanel.ServiceBusy || Time.realtimeSinceStartup < _launchUntil) return;
        try
        {
            var dir = Plugin.ServiceDir.Value;
            var bat = Path.Combine(dir, "run.bat");
            if (NotInstalled()) { Status(NotInstalledText(), false); UpdateService(); return; }
            if (!File.Exists(bat))
            {
                Status(NoHome(Lang.T(
                    "找不到 " + bat + "（可在 BepInEx\\config\\fmllm.core.cfg 的 [Service] Dir 改路径）",
                    "Can't find " + bat + " (the path is [Service] Dir in BepInEx\\config\\fmllm.core.cfg)",
                    "찾을 수 없습니다: " + bat + " (경로는 BepInEx\\config\\fmllm.core.cfg의 [Service] Dir입니다)")), false);
                return;
            }
            // Forget runs right before Held is asked, in the same step as the click.
            ServiceLock.Forget();
            int held = ServiceLock.Held(dir, Plugin.BridgePort.Value, Time.realtimeSinceStartup);
            // A positive value is the id of the process holding the lock; that window is left
            // alone and no second one is opened.
            if (held > 0)
            {
                Plugin.L.LogInfo($"Settings tab: not starting the dialogue service, process {held} already holds the lock");
                Status(Lang.T(
                    $"对话服务已经开着一个窗口（进程 {held}），不再开第二个。如果它一直连不上游戏，先关掉那个窗口再点启动；找不到窗口时可删掉锁文件 {ServiceLock.PathFor(dir, Plugin.BridgePort.Value)}。",
                    $"A chat service window is already open (process {held}); not opening a second one. If it never reaches the game, close that window and press Start again; if there is none, delete the lock file {ServiceLock.PathFor(dir, Plugin.BridgePort.Value)}.",
                    $"대화 서비스 창이 이미 열려 있습니다(프로세스 {held}). 두 번째 창은 열지 않습니다. 게임에 계속 연결되지 않으면 그 창을 닫고 “시작”을 다시 누르세요. 창이 없으면 잠금 파일을 지우세요: {ServiceLock.PathFor(dir, Plugin.BridgePort.Value)}"), false);
                UpdateService();
                return;
            }
            Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c start \"{Lang.T("FM LLM 对话服务", "FM LLM chat service")}\" \"{bat}\"",
                WorkingDirectory = dir,
                UseShellExecute = false,
                CreateNoWindow = true,
                Environment = { ["FMLLM_UI_LANG"] = Lang.ConsoleUi },
            });
            // Opens the 20-second starting window that UpdateService and the guard above depend
            // on.
            _launchUntil = Time.realtimeSinceStartup + 20f;
            Plugin.L.LogInfo("Settings tab: started the dialogue service (" + bat + ")");
            Status(Lang.T("已打开对话服务窗口，几秒后连上。关掉那个窗口就是停止服务。",
                "Opened the chat service window; it connects in a few seconds. Closing that window stops the service."), true);
        }
        catch (Exception e) { Status(Lang.T("启动失败：", "Couldn't start: ") + e.Message, false); }
        // Runs on every path, failures included, so the state label and the Start button match the
        // outcome.
        UpdateService();
    }

    // ---------------- 小部件 ----------------

    static Label MakeLabel(string text, float size, Color color)
    {
        var l = new Label(text);
        l.style.fontSize = new StyleLength(size);
        l.style.color = new StyleColor(color);
        ChatPanel.UseFontOn(l);
        return l;
    }

    static Button SmallButton(string text, Action onClick)
    {
        // The managed Action is converted to an IL2CPP delegate, which the game's Button needs.
        var b = new Button(DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(onClick)) { text = text };
        var s = b.style;
        s.fontSize = new StyleLength(13f);
        s.color = new StyleColor(Color.white);
        s.backgroundColor = new StyleColor(new Color(0.22f, 0.25f, 0.31f, 1f));
        s.borderRightWidth = s.borderLeftWidth = s.borderBottomWidth = s.borderTopWidth = new StyleFloat(0f);
        s.borderBottomRightRadius = s.borderBottomLeftRadius = s.borderTopRightRadius = s.borderTopLeftRadius = new StyleLength(8f);
        s.paddingRight = s.paddingLeft = new StyleLength(7f);
        s.paddingBottom = s.paddingTop = new StyleLength(1f);
        s.marginLeft = new StyleLength(3f);
        s.marginBottom = s.marginTop = s.marginRight = new StyleLength(0f);
        s.minHeight = new StyleLength(22f);
        ChatPanel.UseFontOn(b);
        return b;
    }

    /// <summary>
    /// A flex-grow of 1 and a basis of 0 give the three columns equal widths, whatever their
    /// content.
    /// </summary>
    static VisualElement Column()
    {
        var c = new VisualElement();
        c.style.flexGrow = new StyleFloat(1f);
        c.style.flexBasis = new StyleLength(0f);
        c.style.marginRight = new StyleLength(22f);
        c.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Column);
        return c;
    }

    static void Section(VisualElement col, string title)
    {
        var l = MakeLabel(title, 15f, Color.white);
        // The first heading in a column gets a smaller top margin, so the columns line up at the
        // top.
        l.style.marginTop = new StyleLength(col.childCount == 0 ? 2f : 10f);
        l.style.marginBottom = new StyleLength(4f);
        l.style.borderBottomWidth = new StyleFloat(1f);
        l.style.borderBottomColor = new StyleColor(new Color(1f, 1f, 1f, 0.12f));
        l.style.paddingBottom = new StyleLength(2f);
        col.Add(l);
    }

    /// <summary>一行：左边标题，右边放控件的容器（返回它）；鼠标移上去时底部显示说明</summary>
    static VisualElement Row(VisualElement col, string label, string hint)
    {
        // The title shrinks and ends in an ellipsis while the controls never shrink, so buttons
        // stay whole in narrow columns.
        var row = new VisualElement();
        row.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
        row.style.alignItems = new StyleEnum<Align>(Align.Center);
        row.style.minHeight = new StyleLength(25f);
        var title = MakeLabel(label, 13f, new Color(0.82f, 0.84f, 0.88f));
        title.style.flexGrow = new StyleFloat(1f);
        title.style.flexShrink = new StyleFloat(1f);
        title.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        title.style.textOverflow = new StyleEnum<TextOverflow>(TextOverflow.Ellipsis);
        row.Add(title);
        var controls = new VisualElement();
        controls.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
        controls.style.alignItems = new StyleEnum<Align>(Align.Center);
        controls.style.flexShrink = new StyleFloat(0f);
        row.Add(controls);
        // The help text is built once when the row is drawn; a language change redraws the row
        // anyway.
        var h = label + Lang.T("：", ": ") + hint;
        row.RegisterCallback<PointerEnterEvent>(
            DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(
                new Action<PointerEnterEvent>(_ => { if (_hint != null) _hint.text = h; })),
            TrickleDown.NoTrickleDown);
        col.Add(row);
        return controls;
    }

    static void ToggleRow(VisualElement col, string label, string hint, bool value, Action<bool> set)
    {
        var row = Row(col, label, hint);
        // The click sets the opposite of the value captured at draw time. Every change causes a
        // redraw, so that value stays current.
        var b = SmallButton(value ? Lang.T("开", "On") : Lang.T("关", "Off"), () => set(!value));
        b.style.minWidth = new StyleLength(40f);
        b.style.backgroundColor = new StyleColor(value ? new Color(0.17f, 0.52f, 0.32f, 1f) : new Color(0.3f, 0.32f, 0.36f, 1f));
        row.Add(b);
    }

    static void StepRow(VisualElement col, string label, string hint, double value, double min, double max,
                        double step, string fmt, Action<double> set)
    {
        // Rounds to four decimals to remove float drift: 0.6 − 0.05 becomes 0.55 and not 0.5499…,
        // so values stay tidy and comparisons hold.
        double Clamp(double v) => Math.Round(Math.Max(min, Math.Min(max, v)), 4);
        var row = Row(col, label, hint);
        // Nothing is saved when the clamp leaves the value as it was; at a morale limit of 5, +
        // does nothing.
        row.Add(SmallButton("−", () => { var n = Clamp(value - step); if (n != value) set(n); }));
        var shown = MakeLabel(value.ToString(fmt), 13f, Color.white);
        shown.style.minWidth = new StyleLength(42f);
        shown.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
        row.Add(shown);
        row.Add(SmallButton("+", () => { var n = Clamp(value + step); if (n != value) set(n); }));
    }

    /// <summary>‹ 当前值 › 轮换选择；没得换时在状态行说明原因</summary>
    static void CycleRow(VisualElement col, string label, string hint, List<(string, string)> options,
                         string current, Action<string> set, string nothingElse = "")
    {
        var row = Row(col, label, hint);
        // i is −1 when the current key is not among the options, for example a provider whose key
        // has been removed.
        int i = options.FindIndex(o => o.Item1 == current);
        string shown = i >= 0 ? options[i].Item2
            : current.Length == 0 ? Lang.T("（未选）", "(none)")
            : current + Lang.T("（不可用）", " (unavailable)");
        void Step(int d)
        {
            // Only refuses when there is nothing to move to: no options, or one option that is
            // already current. A single option that is not current is still selected.
            if (options.Count == 0 || options.Count == 1 && i == 0)
            {
                Status(Lang.T(
                    $"{label}现在{(options.Count == 0 ? "没有可选的" : "只有「" + options[0].Item2 + "」可选")}。{nothingElse}",
                    $"{label}: {(options.Count == 0 ? "nothing to choose from" : "only \"" + options[0].Item2 + "\" is available")}. {nothingElse}".TrimEnd(),
                    $"{label}: {(options.Count == 0 ? "고를 수 있는 항목이 없습니다" : "「" + options[0].Item2 + "」만 선택할 수 있습니다")}. {nothingElse}".TrimEnd()), false);
                return;
            }
            set(options[((i < 0 ? (d > 0 ? -1 : 0) : i) + d + options.Count) % options.Count].Item1);
        }
        row.Add(SmallButton("‹", () => Step(-1)));
        var v = MakeLabel(shown, 13f, Color.white);
        v.style.flexBasis = new StyleLength(132f);
        v.style.flexShrink = new StyleFloat(1f);
        v.style.minWidth = new StyleLength(60f);
        v.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        v.style.textOverflow = new StyleEnum<TextOverflow>(TextOverflow.Ellipsis);
        v.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.NoWrap);
        v.style.unityTextAlign = new StyleEnum<TextAnchor>(TextAnchor.MiddleCenter);
        // The label may be cut off with an ellipsis, so the tooltip carries the full text.
        v.tooltip = shown;
        row.Add(v);
        row.Add(SmallButton("›", () => Step(1)));
        row.style.flexShrink = new StyleFloat(1f);
        row.style.minWidth = new StyleLength(0f);
        // row here is the control container; its parent is the whole row, whose first child is the
        // title, which is given at least 54 pixels.
        var first = row.parent != null && row.parent.hierarchy.childCount > 0 ? row.parent.hierarchy.ElementAt(0) : null;
        if (first != null) first.style.minWidth = new StyleLength(54f);
    }

    /// <summary>主模型没得换时的说明：只列出设好的，以及哪些还没设好</summary>
    static string NothingElseHint(JsonObject? cfg)
    {
        // At most four names are listed. Example: with six missing, four are named followed by
        // "and more (6 in all)".
        var missing = Missing(cfg);
        string list = missing.Count == 0 ? "" : Lang.T(
            "没设好的：" + string.Join("、", missing.Take(4)) + (missing.Count > 4 ? $" 等 {missing.Count} 个" : "") + "。",
            "Not set up: " + string.Join(", ", missing.Take(4)) + (missing.Count > 4 ? $" and more ({missing.Count} in all)" : "") + ".",
            "설정이 안 된 것: " + string.Join(", ", missing.Take(4)) + (missing.Count > 4 ? $" 등 (총 {missing.Count}개)" : "") + ".");
        // The sentence names where the set-key script is, and the list of models not yet set up is
        // added after it.
        return Lang.T(
            "这里只列出设好了 API 密钥（双击" + SetKeyWhereZh() + "）或登录了 ChatGPT 的模型，设好后关掉再打开这一页就会出现。",
            "Only models with an API key set (double-click " + SetKeyWhereEn() + ") or a ChatGPT sign-in are listed; once set up, close and reopen this page and they appear. ",
            "API 키가 설정되었거나(더블클릭: " + SetKeyWhereEn() + ") ChatGPT에 로그인된 모델만 표시됩니다. 설정한 뒤 이 페이지를 닫았다가 다시 열면 나타납니다. ") + list;
    }

    /// <summary>设置密钥 / 卸载脚本所在的文件夹（对话服务文件夹的上一层）；没有设置密钥脚本时返回 null</summary>
    static string? ToolsDir(out string setKey, out string uninstall)
    {
        // The defaults are the Chinese file names; a found English name replaces them below.
        setKey = "设置API密钥.bat";
        uninstall = "卸载.bat";
        try
        {
            // The trailing separator is removed first, otherwise GetDirectoryName would return the
            // service folder itself and not its parent. Example: "C:\x\service\" gives "C:\x".
            var dir = Path.GetDirectoryName(Path.GetFullPath(Plugin.ServiceDir.Value.TrimEnd('\\', '/')));
            if (string.IsNullOrEmpty(dir)) return null;
            string? Pick(string zh, string en)
                => HomeToolNames.Resolve(File.Exists(Path.Combine(dir, zh)), File.Exists(Path.Combine(dir, en)), zh, en);
            var found = Pick("设置API密钥.bat", "Set API key.bat");
            setKey = found ?? setKey;
            uninstall = Pick("卸载.bat", "Uninstall.bat") ?? uninstall;
            // Only the set-key script decides the result; a missing uninstaller only changes the
            // name in the text.
            return found != null ? dir : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Calls ToolsDir again, so each use looks at the disk afresh.
    /// </summary>
    static (string, string) SetKeyWhere()
        => KeyCheck.SetKeyWhere(ToolsDir(out var setKey, out _) != null, setKey);
    static string SetKeyWhereZh() => SetKeyWhere().Item1;
    static string SetKeyWhereEn() => SetKeyWhere().Item2;

    /// <summary>
    /// Passes the user profile folder to KeyCheck.HideHome; status texts and shown paths all go
    /// through here.
    /// </summary>
    static string NoHome(string text)
        => KeyCheck.HideHome(text, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    static void OpenToolsDir()
    {
        // Checks again at click time, since the folder may have changed after the page was drawn.
        var dir = ToolsDir(out var setKey, out var uninstall);
        if (dir == null)
        {
            Status(Lang.T(
                "还没有这个文件夹里的「设置API密钥.bat」：用安装包里的「设置API密钥 Set API key.bat」，或者先启动一次对话服务。",
                "There's no \"设置API密钥.bat\" there yet: use \"设置API密钥 Set API key.bat\" in the install package, or start the chat service once first."), false);
            return;
        }
        try
        {
            // /select opens the folder with the set-key script highlighted, without running it.
            Process.Start(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + Path.Combine(dir, setKey) + "\"",
                UseShellExecute = false,
            });
            Plugin.L.LogInfo("Settings tab: opened the folder of the set-key script");
            Status(Lang.T(
                $"已打开文件夹：双击「{setKey}」设置密钥，设好后关掉再打开这一页；同一个文件夹里的「{uninstall}」是卸载工具。",
                $"Opened the folder: double-click \"{setKey}\" to set a key, then close and reopen this page. \"{uninstall}\" in the same folder uninstalls the plugin.",
                $"폴더를 열었습니다: 「{setKey}」 파일을 더블클릭해 키를 설정한 뒤 이 페이지를 닫았다가 다시 여세요. 같은 폴더의 「{uninstall}」 파일은 플러그인 제거 도구입니다."), true);
        }
        catch (Exception e) { Status(Lang.T("打不开文件夹：", "Couldn't open the folder: ") + e.Message, false); }
    }

    /// <summary>配置里有、但还不能用的模型，以及缺什么</summary>
    static List<string> Missing(JsonObject? cfg)
    {
        // Lists providers that are in the config but not usable, each with what it still needs.
        var res = new List<string>();
        if (cfg?["providers"] is not JsonObject ps) return res;
        // Usable is computed once and reused for every provider.
        var usable = new HashSet<string>(Usable(cfg).Select(u => u.key));
        foreach (var kv in ps)
        {
            if (kv.Value is not JsonObject p || usable.Contains(kv.Key)) continue;
            var style = Str(p["style"]);
            var name = Label(p);
            var model = Str(p["model"]);
            // A provider with no model is listed only if its key is already set, and it goes to
            // the top as the most likely mistake. Without a key it is left out.
            if (model.Length == 0)
            {
                if (HasKey(Str(p["key_env"]), cfg))
                    res.Insert(0, Lang.T(
                        (name.Length > 0 ? name : kv.Key) + "（密钥已设，但 config.json 里没填 model）",
                        (name.Length > 0 ? name : kv.Key) + " (key set, but no model in config.json)",
                        (name.Length > 0 ? name : kv.Key) + " (키는 설정되었지만 config.json에 model이 없습니다)"));
            }
            else
            {
                var env = Str(p["key_env"]);
                // Codex and ChatGPT entries need a sign-in. Other entries get KeyCheck's text,
                // which depends on whether key_env resolves to a variable name.
                var why = style == "chatgpt" ? Lang.T("要先登录 ChatGPT", "sign in to ChatGPT first")
                    : style == "codex" ? Lang.T("要先登录 Codex", "sign in to Codex first")
                    : KeyCheck.MissingKeyText(env,
                        env.Length > 0 && KeyCheck.Resolve(env, KeyCheck.AllKeyEnvs(cfg)).State == KeyCheck.State.VarName,
                        Lang.T, SetKeyWhereZh(), SetKeyWhereEn());
                var shown = name.Length > 0 ? name : model;
                res.Add(Lang.T(shown + "（" + why + "）", shown + " (" + why + ")", shown + " (" + why + ")"));
            }
        }
        return res;
    }

    /// <summary>诊断用的状态快照</summary>
    public static Dictionary<string, object> State()
    {
        // A diagnostic snapshot. Each section is wrapped on its own, so one failing part does not
        // hide the rest.
        var s = new Dictionary<string, object>
        {
            ["injected"] = _tab != null,
            ["active"] = _active,
            ["in"] = _injectedIn,
        };
        try
        {
            // This check can write a warning to the log when the reason has changed.
            var (signedIn, email) = ChatGptLogin();
            s["chatgpt"] = new Dictionary<string, object>
            {
                ["signedIn"] = signedIn,
                ["email"] = email,
                ["why"] = _cgWhy,
                ["path"] = ChatGptAuthPath(),
            };
        }
        catch (Exception e) { s["chatgpt"] = e.Message; }
        try
        {
            // Layout details exist only after injection.
            if (_tab != null)
            {
                s["tab"] = UiTracker.Fmt(_tab.worldBound);
                s["page"] = UiTracker.Fmt(_page!.worldBound);
                s["content"] = UiTracker.Fmt(_content!.worldBound);
                s["status"] = _status?.text ?? "";
                s["gameTabsActive"] = GameTabs().Select(b => b.ClassListContains(ActiveClass)).ToList();
            }
        }
        catch (Exception e) { s["error"] = e.Message; }
        return s;
    }

    // ---------------- 第三方站点 ----------------

    static void ForgetCustom()
    {
        // The box references are dropped because the boxes no longer exist after a redraw or a
        // rebuild.
        _cKeyF = null; _cModelF = null; _cUrlF = null;
        ClearKeyDraft();
    }

    /// <summary>把输了一半的密钥丢掉（内存里和框里都清掉）</summary>
    internal static void ClearKeyDraft()
    {
        // Also drops any pending paste check, so CustomTick no longer touches a box whose text was
        // cleared.
        _cKey = "";
        _pasteWant = "";
        _pasteTwice = "";
        _pasteTf = null;
        try { if (_cKeyF != null && Fld(_cKeyF)) _cKeyF.value = ""; } catch { }
    }

    static bool Fld(TextField? f)
    {
        // Only a box still attached to a panel counts; any error means no.
        try { return f != null && f.panel != null; } catch { return false; }
    }

    /// <summary>重画前把框里的内容读出来，重建后再填回去</summary>
    static void CaptureCustom()
    {
        try
        {
            // The address and model boxes mark the drafts as touched whenever they exist, so after
            // the first redraw the config no longer overwrites them.
            if (Fld(_cUrlF)) { _cUrl = _cUrlF!.value ?? ""; _cTouched = true; }
            if (Fld(_cModelF)) { _cModel = _cModelF!.value ?? ""; _cTouched = true; }
            if (Fld(_cKeyF))
            {
                // The key box marks touched only when something is typed; an empty key box alone
                // still lets the config values load.
                _cKey = _cKeyF!.value ?? "";
                if (_cKey.Length > 0) _cTouched = true;
            }
        }
        catch (Exception e) { Plugin.L.LogWarning("Custom site: reading the boxes failed: " + e.GetType().Name); }
    }

    /// <summary>焦点在第三方站点的某个输入框里（这时不重画页面）</summary>
    internal static bool CustomFocused()
    {
        try
        {
            // While the page is closed, nothing blocks a redraw.
            if (!_active) return false;
            foreach (var tf in new[] { _cUrlF, _cModelF, _cKeyF })
            {
                if (tf == null || !VisibleBox(tf)) continue;
                // Walks up from the focused element, because focus usually sits on the inner text
                // input. Elements are compared by their underlying IL2CPP pointers, since two
                // wrapper objects can stand for the same element.
                for (var e = tf.focusController?.focusedElement?.TryCast<VisualElement>(); e != null; e = e.parent)
                    if (e.Pointer == tf.Pointer) return true;
            }
            return false;
        }
        catch { return false; }
    }

    static bool VisibleBox(VisualElement f)
    {
        try
        {
            // A box counts only if it is attached, every ancestor is shown and it has real size,
            // so a hidden page does not hold back redraws.
            if (f is not TextField tf || !Fld(tf)) return false;
            for (var c = f; c != null; c = c.parent)
                if (!UiTracker.Shown(c)) return false;
            var r = f.worldBound;
            return r.width > 0.5f && r.height > 0.5f;
        }
        catch { return false; }
    }

    static void CustomSection(VisualElement col, JsonObject cfg)
    {
        Section(col, Lang.T("第三方站点（自己的 API）", "Third-party site (your own API)"));
        // foreign is true when the config's custom slot does not belong to this page; it is then
        // left untouched.
        var slot = CustomApi.OurSlot(cfg, out bool foreign);
        bool keySaved = CustomKey.HasUsable();
        // Untouched drafts are reloaded from the config, falling back to openai when the stored
        // style is unknown. The key draft is always blank because a saved key is never read back
        // into the box.
        if (!_cTouched)
        {
            _cStyle = slot != null && CustomApi.Styles.Any(s => s.Item1 == Str(slot["style"])) ? Str(slot["style"]) : "openai";
            _cUrl = slot != null ? Str(slot["base_url"]) : "";
            _cModel = slot != null ? Str(slot["model"]) : "";
            _cKey = "";
        }
        var intro = MakeLabel(Lang.T(
            "填你自己的中转站或 API 站点，不用再改 config.json、跑设置 API 密钥的脚本。多数中转站选“OpenAI 兼容”；官方 Claude 或只给 Claude 格式的站点选“Claude 官方格式”；文档写 /responses 的选“OpenAI Responses”。LM Studio、Ollama 这类本地服务不要密钥：密钥框随便填一串英文字母或数字（比如 local）。",
            "Type your own relay or API site here instead of editing config.json and running the set-key script. Most relays are \"OpenAI-compatible\"; the official Claude API, or a site that only offers the Claude format, is \"Claude format\"; a site whose docs say /responses is \"OpenAI Responses\". Local servers such as LM Studio or Ollama need no key: type any letters or digits in the key box (local, say)."), 12f, new Color(0.6f, 0.62f, 0.66f));
        intro.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
        col.Add(intro);
        // With a foreign slot only the warning is shown; no boxes are drawn, so nothing can
        // overwrite the slot.
        if (foreign)
        {
            var fl = MakeLabel(Lang.T(CustomApi.ForeignSlotText().Item1, CustomApi.ForeignSlotText().Item2), 12f, new Color(0.95f, 0.65f, 0.35f));
            fl.style.whiteSpace = new StyleEnum<WhiteSpace>(WhiteSpace.Normal);
            col.Add(fl);
            return;
        }
        var styles = CustomApi.Styles.Select(s => (s.Item1, Lang.T(s.Item2, s.Item3))).ToList();
        CycleRow(col, Lang.T("接口类型", "Interface", "API 형식"), Lang.T(
            "站点用哪种接口格式：OpenAI 兼容（地址 + /chat/completions，最常见）、Claude 官方格式（地址 + /v1/messages）、OpenAI Responses（地址 + /responses）。选错了“试一下”会报 404。",
            "Which API format the site speaks: OpenAI-compatible (address + /chat/completions, the most common), Claude format (address + /v1/messages), OpenAI Responses (address + /responses). A wrong choice makes the test say 404."),
            styles, _cStyle, v =>
            {
                // The typed text is saved before the style changes, so the redraw that follows
                // keeps it.
                CaptureCustom();
                _cStyle = v;
                _cTouched = true;
                _renderPending = true;
            }, "");
        // Maximum lengths: 400 for the address, 100 for the model and 600 for the key.
        _cUrlF = CustomField("fmllm-custom-url", false, _cUrl, 400);
        FieldBlock(col, Lang.T("站点地址", "Site address"), _cUrlF, Lang.T(
            "站点给你的接口地址，以 http:// 或 https:// 开头，例如 https://api.example.com/v1。OpenAI 兼容和 Responses 的地址通常以 /v1 结尾（只写了主机名会自动补上 /v1）；Claude 官方格式不带 /v1（写了会自动去掉）。地址里不能带用户名密码或 ? 参数：密钥填在下面的密钥框。",
            "The API address the site gives you, starting with http:// or https://, e.g. https://api.example.com/v1. OpenAI-compatible and Responses addresses usually end in /v1 (a bare host gets /v1 added); a Claude-format address has no /v1 (it is removed if you type it). No user name, password or ? parameters in the address: the key goes in the key box below."));
        _cModelF = CustomField("fmllm-custom-model", false, _cModel, 100);
        FieldBlock(col, Lang.T("模型名", "Model name"), _cModelF, Lang.T(
            "站点上的模型名，要和站点后台列出的完全一致，例如 gpt-4o-mini、deepseek-chat、claude-sonnet-4-5。",
            "The model's name on the site, exactly as the site lists it, e.g. gpt-4o-mini, deepseek-chat, claude-sonnet-4-5."));
        _cKeyF = CustomField("fmllm-custom-key", true, _cKey, 600);
        FieldBlock(col, Lang.T("密钥", "Key"), _cKeyF, Lang.T(
            "站点给你的 API 密钥（粘贴就行，Ctrl+V）。框里只显示圆点；留空表示保留已存的密钥。它只存在本机 Windows 用户环境变量 FMLLM_CUSTOM_KEY 里，不写进 config.json，也不会出现在聊天、日志和反馈里。点“保存并试一下”后框会清空。",
            "Your API key from the site (just paste it, Ctrl+V). The box shows dots only; empty keeps the saved key. It is kept only in the Windows user variable FMLLM_CUSTOM_KEY on this PC, never written to config.json, and never shown in the chat, the logs or feedback. The box is emptied after \"Save and test\"."));
        var ks = MakeLabel(keySaved
                ? Lang.T("已保存密钥；要换就粘贴新的", "A key is saved; to change it, paste a new one")
                : Lang.T("还没有保存密钥", "No key saved yet"), 12f,
            keySaved ? new Color(0.55f, 0.78f, 0.6f) : new Color(0.72f, 0.74f, 0.78f));
        ks.name = "fmllm-custom-keystate";
        col.Add(ks);
        var buttons = ButtonBlock(col, Lang.T("保存", "Save"), Lang.T(
            "“保存并试一下”：存好地址、模型和密钥，再让对话服务真的调用一次这个站点（只回答一个字，最多等 30 秒）；试通了才把主模型换成这个站点，失败时只保存、不换主模型。“删掉这个站点”：删掉这一项配置和保存的密钥；主模型、快速模型用的是它的话，换成第一个还能用的模型，备用列表里的则直接去掉。",
            "\"Save and test\" stores the address, model and key, then has the chat service make one real call to the site (it answers one word; 30 seconds at most). Only if that works is the main model switched to this site; on failure it is saved but the main model stays. \"Remove this site\" deletes the entry and the saved key; where the main or fast model was this site, the first model that still works takes its place, and it is simply dropped from the backup list."));
        buttons.Add(SmallButton(Lang.T("保存并试一下", "Save and test"), SaveAndTest));
        // Remove is offered only when there is a config entry or a saved key to remove.
        if (slot != null || keySaved)
            buttons.Add(SmallButton(Lang.T("删掉这个站点", "Remove this site"), RemoveSite));
    }

    static void FieldBlock(VisualElement col, string label, TextField tf, string hint)
    {
        // Hovering anywhere in the block, label or box, shows its help.
        var h = label + Lang.T("：", ": ") + hint;
        var block = new VisualElement();
        block.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Column);
        block.style.marginTop = new StyleLength(2f);
        block.Add(MakeLabel(label, 13f, new Color(0.82f, 0.84f, 0.88f)));
        block.Add(tf);
        block.RegisterCallback<PointerEnterEvent>(
            DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(
                new Action<PointerEnterEvent>(_ => { if (_hint != null) _hint.text = h; })),
            TrickleDown.NoTrickleDown);
        col.Add(block);
    }

    static VisualElement ButtonBlock(VisualElement col, string label, string hint)
    {
        var h = label + Lang.T("：", ": ") + hint;
        var block = new VisualElement();
        block.style.flexDirection = new StyleEnum<FlexDirection>(FlexDirection.Row);
        // The buttons wrap onto a new line when the column is narrow.
        block.style.flexWrap = new StyleEnum<Wrap>(Wrap.Wrap);
        block.style.marginTop = new StyleLength(4f);
        block.RegisterCallback<PointerEnterEvent>(
            DelegateSupport.ConvertDelegate<EventCallback<PointerEnterEvent>>(
                new Action<PointerEnterEvent>(_ => { if (_hint != null) _hint.text = h; })),
            TrickleDown.NoTrickleDown);
        col.Add(block);
        return block;
    }

    static TextField CustomField(string name, bool secret, string value, int maxLength)
    {
        var tf = new TextField { name = name };
        tf.multiline = false;
        try { tf.maxLength = maxLength; } catch { }
        try
        {
            // Clicking into a box places the cursor instead of selecting all its text.
            tf.selectAllOnFocus = false;
            tf.selectAllOnMouseUp = false;
        }
        catch { }
        if (secret)
        {
            // The key box only ever shows the mask character.
            tf.isPasswordField = true;
            try { tf.maskChar = '●'; } catch { }
        }
        ChatLook.Margin0(tf.style);
        tf.style.marginBottom = new StyleLength(3f);
        try
        {
            var input = tf.textInput;
            var s = input.style;
            s.backgroundColor = new StyleColor(ChatLook.Field);
            s.color = new StyleColor(ChatLook.Ink);
            s.minHeight = new StyleLength(24f);
            ChatLook.Pad(s, 7f, 2f);
            ChatLook.Radius(s, 8f);
            s.borderLeftWidth = s.borderRightWidth = s.borderBottomWidth = s.borderTopWidth = new StyleFloat(1f);
            var border = new StyleColor(new Color(1f, 1f, 1f, 0.1f));
            s.borderLeftColor = s.borderRightColor = s.borderBottomColor = s.borderTopColor = border;
            s.fontSize = new StyleLength(12f);
            s.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        }
        catch (Exception e) { Plugin.L.LogWarning("Custom site box styling: " + e.Message); }
        // An empty value leaves the box at its initial empty value.
        if (!string.IsNullOrEmpty(value)) tf.value = value;
        // Registered in the trickle-down phase so that OnCustomKey sees Ctrl+V before the box
        // handles it.
        tf.RegisterCallback<KeyDownEvent>(
            DelegateSupport.ConvertDelegate<EventCallback<KeyDownEvent>>(new Action<KeyDownEvent>(e => OnCustomKey(tf, e))),
            TrickleDown.TrickleDown);
        // Game shortcuts are blocked while a box has focus and released when it loses focus.
        tf.RegisterCallback<FocusInEvent>(
            DelegateSupport.ConvertDelegate<EventCallback<FocusInEvent>>(new Action<FocusInEvent>(_ => KeyboardBlock.On())),
            TrickleDown.TrickleDown);
        tf.RegisterCallback<FocusOutEvent>(
            DelegateSupport.ConvertDelegate<EventCallback<FocusOutEvent>>(new Action<FocusOutEvent>(_ => KeyboardBlock.Off())),
            TrickleDown.TrickleDown);
        return tf;
    }

    /// <summary>光标 / 选区跑出文字长度时夹回来</summary>
    static void ClampCustom(TextField tf)
    {
        try
        {
            // Example: with 5 characters and the cursor at 8, the range is set back to 5, so a
            // later insert does not use an index past the end.
            int len = tf.value?.Length ?? 0;
            int cursor = tf.cursorIndex;
            int select = tf.selectIndex;
            if (cursor > len || select > len || cursor < 0 || select < 0)
                tf.SelectRange(Math.Clamp(cursor, 0, len), Math.Clamp(select, 0, len));
        }
        catch { }
    }

    /// <summary>Ctrl+V / Shift+Insert 自己粘贴（只粘一次），记下结果好在几帧后查有没有被再粘一次</summary>
    static void OnCustomKey(TextField tf, KeyDownEvent e)
    {
        // Runs on every key, not only on paste, and refreshes the shortcut block on each key.
        ClampCustom(tf);
        KeyboardBlock.Refresh();
        try
        {
            // Ctrl or Command with V and Shift with Insert are the recognised paste keys.
            bool paste = (e.ctrlKey || e.commandKey) && e.keyCode == KeyCode.V
                      || e.shiftKey && e.keyCode == KeyCode.Insert;
            if (!paste) return;
            // Both calls keep the box's own paste from running, so the clipboard is inserted once,
            // here.
            e.PreventDefault();
            e.StopImmediatePropagation();
            // An empty result means nothing is inserted.
            var text = CustomApi.PasteText(GUIUtility.systemCopyBuffer);
            if (text.Length == 0) return;
            var before = tf.value ?? "";
            int cursor = tf.cursorIndex;
            int select = tf.selectIndex;
            // InsertAt returns the new text within maxLength and the cursor position after the
            // inserted part.
            var after = CustomApi.InsertAt(before, cursor, select, text, tf.maxLength, out int at);
            tf.value = after;
            tf.SelectRange(at, at);
            // Everything CustomTick needs three frames later to tell whether the box also pasted
            // the text itself.
            _pasteTf = tf;
            _pasteWant = after;
            _pasteAt = at;
            _pasteFrame = Time.frameCount;
            _pasteTwice = CustomApi.PasteTwice(before, cursor, select, text, tf.maxLength);
        }
        catch (Exception ex) { Plugin.L.LogWarning("Custom site paste: " + ex.GetType().Name); }
    }

    static void SaveAndTest()
    {
        // Checks run in order: the config must be readable, the slot must not be foreign, then the
        // address, the model and the key must be valid. The first failure stops with its own
        // message.
        CaptureCustom();
        var cfg = LoadCfg();
        if (cfg == null)
        {
            Status(NoHome(Lang.T("没读到对话服务的配置：", "Couldn't read the chat service's config: ") + _cfgError), false);
            return;
        }
        CustomApi.OurSlot(cfg, out bool foreign);
        if (foreign)
        {
            Status(Lang.T(CustomApi.ForeignSlotText().Item1, CustomApi.ForeignSlotText().Item2), false);
            return;
        }
        if (!CustomApi.TryUrl(_cUrl, _cStyle, out var url, out var urlErr))
        {
            Status(Lang.T(urlErr.Item1, urlErr.Item2), false);
            return;
        }
        if (!CustomApi.TryModel(_cModel, out var model, out var modelErr))
        {
            Status(Lang.T(modelErr.Item1, modelErr.Item2), false);
            return;
        }
        string? newKey = null;
        // An empty key box keeps the saved key, which is allowed only if a usable key is already
        // stored.
        if (_cKey.Trim().Length > 0)
        {
            if (!CustomApi.TryKey(_cKey, out newKey, out var keyErr))
            {
                Status(Lang.T(keyErr.Item1, keyErr.Item2), false);
                return;
            }
        }
        else if (!CustomKey.HasUsable())
        {
            Status(Lang.T(
                "还没有密钥：在密钥框里粘贴站点给你的密钥（本地服务不要密钥时，随便填一串英文字母，比如 local）",
                "No key yet: paste the key the site gave you in the key box (for a local server that needs none, type any letters, such as local)"), false);
            return;
        }
        var host = CustomApi.HostOf(url);
        var style = CustomApi.StyleOf(_cStyle);
        // The config is written before the key. If Apply refuses, it throws, EditCfg writes
        // nothing and returns false.
        if (!EditCfg(Lang.T("第三方站点 " + host + " · " + model, "Third-party site " + host + " · " + model,
                "서드파티 사이트 " + host + " · " + model), o =>
            {
                if (!CustomApi.Apply(o, style.Item1, url, model))
                    throw new InvalidOperationException(CustomApi.ForeignSlotText().Item2);
            }))
            return;
        Plugin.L.LogInfo($"Custom site saved (key {(newKey != null ? "replaced" : "kept")})");
        // A failed key save leaves the address and model saved without a usable key, so no test is
        // started and the main model stays.
        if (newKey != null && !CustomKey.Set(newKey))
        {
            _cKey = "";
            _cTouched = false;
            try { if (_cKeyF != null) _cKeyF.value = ""; } catch { }
            ForgetCustom();
            CustomProbe.Cancel();
            Status(NoHome(Lang.T(
                "已保存地址和模型，但密钥没存上（写不进 Windows 用户环境变量），所以这个站点现在还用不了，主模型没切换：",
                "The address and model are saved, but the key could not be saved (the Windows user variable can't be written), so the site is not usable yet and the main model is not switched: ")
                + CustomKey.LastError), false);
            Plugin.L.LogWarning("Custom site: key not saved: " + CustomKey.LastError);
            return;
        }
        // After a save the drafts are marked untouched, so the next redraw reloads the boxes from
        // the config, with the key box empty.
        _cKey = "";
        _cTouched = false;
        try { if (_cKeyF != null) _cKeyF.value = ""; } catch { }
        ForgetCustom();
        _cTestHost = host;
        var what = Lang.T(
            $"地址 {url}，接口 {style.Item2}，模型 {model}",
            $"address {url}, interface {style.Item3}, model {model}",
            $"주소 {url}, 인터페이스 {Lang.T(style.Item2, style.Item3)}, 모델 {model}");
        // The probe is fetched by the service, so with no service running it is not started at
        // all.
        if (!ChatPanel.ServiceAlive && !ChatPanel.ServiceBusy)
        {
            CustomProbe.Cancel();
            Status(Lang.T(
                "已保存（" + what + "）。对话服务没在运行，存好了，等服务起来再试：点上面的“启动”，然后再点“保存并试一下”（框里留空就是沿用已存的密钥）",
                "Saved (" + what + "). The chat service isn't running, so it's saved and will be tested once the service is up: press \"Start\" above, then \"Save and test\" again (an empty key box keeps the saved key)",
                "저장했습니다 (" + what + "). 대화 서비스가 실행 중이 아니므로 저장만 해 두었고, 서비스가 켜지면 테스트합니다: 위의 \"시작\"을 누른 뒤 \"저장 후 테스트\"를 다시 누르세요 (키 입력란을 비워 두면 저장된 키를 그대로 씁니다)"), true);
            return;
        }
        // The probe is timed from now; CustomProbe.Check reports the timeout to CustomTick.
        CustomProbe.Begin(Time.realtimeSinceStartup);
        Status(Lang.T(
            "已保存（" + what + "）。正在试一下，最多等 45 秒…",
            "Saved (" + what + "). Testing, up to 45 seconds…",
            "저장했습니다 (" + what + "). 테스트 중입니다 (최대 45초)…"), true);
    }

    /// <summary>每帧：查粘贴有没有被粘了两次；收「试一下」的结果，或者等超时</summary>
    static void CustomTick()
    {
        // The check waits three frames so that a paste the box applied by itself has time to show
        // up.
        if (_pasteTf != null && Time.frameCount >= _pasteFrame + 3)
        {
            var tf = _pasteTf;
            _pasteTf = null;
            try
            {
                // Only an exact double paste is undone, restoring our text and cursor; any other
                // edit is left alone.
                if (Fld(tf) && CustomApi.IsDoublePaste(tf.value ?? "", _pasteWant, _pasteTwice))
                {
                    tf.value = _pasteWant;
                    tf.SelectRange(Math.Min(_pasteAt, _pasteWant.Length), Math.Min(_pasteAt, _pasteWant.Length));
                    Plugin.L.LogInfo("Custom site: a second paste into a box was undone");
                }
            }
            catch (Exception e) { Plugin.L.LogWarning("Custom site paste check: " + e.GetType().Name); }
            _pasteWant = "";
            _pasteTwice = "";
        }
        // A result delivered through CustomRoute is taken once and cleared, and nothing else is
        // checked this frame.
        var outcome = CustomProbe.Last;
        if (outcome != null)
        {
            CustomProbe.Last = null;
            OnProbeResult(outcome.Result);
            return;
        }
        // On timeout the message depends on whether the service ever asked for the test: a service
        // that never polled is too old for it.
        if (CustomProbe.Check(Time.realtimeSinceStartup) == CustomProbe.Wait.TimedOut)
        {
            CustomProbe.Cancel();
            if (!CustomProbe.ServiceKnowsTest)
            {
                Status(Lang.T(
                    "已保存，没有切换主模型：对话服务的版本太旧，不认识这个测试（更新到新版后再点“保存并试一下”）",
                    "Saved, main model not switched: the chat service is too old to know this test (update, then press \"Save and test\" again)"), false);
                return;
            }
            Status(Lang.T(
                "已保存，没有切换主模型：没等到测试结果（对话服务可能在忙别的，稍后再点一次“保存并试一下”）",
                "Saved, main model not switched: no test result came back (the chat service may be busy; press \"Save and test\" again in a moment)"), false);
        }
    }

    static void OnProbeResult(CustomApi.ProbeResult r)
    {
        // The key is handed to Explain together with the result.
        var (zh, en) = CustomApi.Explain(r, CustomKey.Get());
        var text = Lang.T(zh, en);
        // A failed test never switches the main model; the note is added only when the main model
        // already is this site.
        if (!r.Ok)
        {
            string main = "";
            try { main = Str(LoadCfg()?["provider"]); } catch { }
            var note = main == "fmllm_custom"
                ? Lang.T("。注意：主模型现在就是这个站点，它现在不通；可以在上面的“主模型”一行换回别的",
                         ". Note: the main model is this site right now and it doesn't work; pick another on the \"Main model\" row above")
                : "";
            Status(Lang.T("已保存，没有切换主模型：", "Saved, main model not switched: ") + text + note, false);
            Plugin.L.LogInfo("Custom site test failed: " + r.Kind);
            return;
        }
        // If the site is already the main model, nothing is written and only the message changes.
        bool already = false;
        try { already = Str(LoadCfg()?["provider"]) == "fmllm_custom"; } catch { }
        if (!already)
        {
            if (!EditCfg(Lang.T("主模型 → 第三方站点", "Main model → third-party site"), o =>
                {
                    // Throwing here stops EditCfg from writing when the site entry has been
                    // removed between the save and the result.
                    if (CustomApi.OurSlot(o, out _) == null) throw new InvalidOperationException("the site entry is gone");
                    CustomApi.SetMain(o, "fmllm_custom");
                }))
                return;
        }
        Status(text + Lang.T(
            already ? "。主模型本来就是这个站点" : "。已把主模型切到这个站点",
            already ? ". The main model was already this site" : ". The main model is now this site",
            already ? ". 메인 모델은 원래 이 사이트였습니다" : ". 메인 모델을 이 사이트로 바꿨습니다"), true);
        Plugin.L.LogInfo("Custom site test ok (" + r.Kind + (already ? ", main already" : ", main switched") + ")");
    }

    static void RemoveSite()
    {
        // Any running test is cancelled first, so a late result cannot switch the main model to a
        // removed site.
        CustomProbe.Cancel();
        var cfg = LoadCfg();
        if (cfg == null)
        {
            Status(NoHome(Lang.T("没读到对话服务的配置：", "Couldn't read the chat service's config: ") + _cfgError), false);
            return;
        }
        CustomApi.OurSlot(cfg, out bool foreign);
        if (foreign)
        {
            Status(Lang.T(CustomApi.ForeignSlotText().Item1, CustomApi.ForeignSlotText().Item2), false);
            return;
        }
        // The remaining usable models are what Remove may choose as a replacement main or fast
        // model.
        var others = Usable(cfg).Where(u => u.key != "fmllm_custom").ToList();
        var otherKeys = new HashSet<string>(others.Select(u => u.key));
        var changes = new List<string>();
        // Without a config entry only the saved key is deleted; the config is not touched.
        bool hadEntry = CustomApi.OurSlot(cfg, out _) != null;
        if (hadEntry && !EditCfg(Lang.T("删掉第三方站点", "Removed the third-party site"), o =>
            {
                if (!CustomApi.Remove(o, otherKeys.Contains, out changes))
                    throw new InvalidOperationException(CustomApi.ForeignSlotText().Item2);
            }))
            return;
        // Reached only when the entry is gone or never existed, so a failed config edit keeps the
        // key.
        bool keyGone = CustomKey.Delete();
        _cTouched = false;
        _cKey = "";
        _cStyle = "openai";
        _cUrl = "";
        _cModel = "";
        ForgetCustom();
        _renderPending = true;
        Plugin.L.LogInfo($"Custom site removed (entry {(hadEntry ? "yes" : "no")}, key {(keyGone ? "deleted" : "NOT deleted")}); changes: {string.Join(",", changes)}");
        if (!keyGone)
        {
            Status(NoHome(Lang.T("配置里已删掉，但保存的密钥没删掉：", "The entry is gone but the saved key could not be deleted: ")
                + CustomKey.LastError), false);
            return;
        }
        string tail = "";
        // The first change starting with "main" describes the main model: "main-empty" means no
        // replacement was left.
        var mainChange = changes.FirstOrDefault(c => c.StartsWith("main"));
        if (mainChange == "main-empty")
            tail = Lang.T(
                "。没有别的能用的模型，主模型现在是空的：先给别的模型设好密钥，再在“主模型”一行选一个",
                ". No other model works, so the main model is empty now: set a key for another model, then pick one on the \"Main model\" row");
        else if (mainChange != null)
        {
            // The first five characters are dropped to get the replacement's key, which is looked
            // up among the usable models for a display name.
            var key = mainChange.Substring(5);
            // When the key is not among them, the default tuple has a null label and the key is
            // shown instead.
            var name = others.FirstOrDefault(u => u.key == key).label ?? key;
            tail = Lang.T(
                "。主模型原来用的是它，已换成 " + name,
                ". It was the main model and has been replaced by " + name,
                ". 메인 모델이 이 사이트였기 때문에 다음 모델로 대체되었습니다: " + name);
        }
        Status(Lang.T(
            "已删掉第三方站点的配置和保存的密钥" + tail,
            "The third-party site entry and its saved key are removed" + tail,
            "서드파티 사이트 항목과 저장된 키를 삭제했습니다" + tail), true);
    }

    /// <summary>对话服务问「试一下」的接口：有没有待测的、交回结果、查状态（都在主线程上做）</summary>
    internal static string CustomRoute(string path, Dictionary<string, string> q)
    {
        // A missing query value reads as an empty string.
        string Arg(string k) => q.TryGetValue(k, out var v) ? v : "";
        switch (path)
        {
            case "/custom/pending":
                // Each route runs its body on the main thread through Runner.RunOnMain, because
                // CustomProbe and the UI are only touched there.
                return Runner.RunOnMain(() =>
                {
                    // Take returns the waiting probe id, or 0 when none is waiting, and then the
                    // reply has no id.
                    long id = CustomProbe.Take(Time.realtimeSinceStartup);
                    var res = new Dictionary<string, object>();
                    if (id != 0L) res["id"] = id;
                    return Json.Ok(res);
                }, 10000);
            case "/custom/result":
                return Runner.RunOnMain(() =>
                {
                    // An id that cannot be parsed stays 0. Deliver answers "stale" for any id that
                    // is not the current probe.
                    long.TryParse(Arg("id"), out long id);
                    return Json.Ok(CustomProbe.Deliver(id, CustomApi.ParseResult(Arg)) ? "ok" : "stale");
                }, 10000);
            case "/custom/state":
                return Runner.RunOnMain(() =>
                {
                    var cfg = LoadCfg();
                    var slot = cfg == null ? null : CustomApi.OurSlot(cfg, out _);
                    var st = new Dictionary<string, object>();
                    // The slot is null when the config cannot be read or has no custom entry.
                    st["slot"] = slot == null ? null! : new Dictionary<string, object>
                    {
                        ["style"] = Str(slot["style"]),
                        ["base_url"] = Str(slot["base_url"]),
                        ["model"] = Str(slot["model"]),
                        ["label"] = Str(slot["label"]),
                        ["label_en"] = Str(slot["label_en"]),
                        ["key_env"] = Str(slot["key_env"]),
                    };
                    st["main"] = cfg == null ? "" : Str(cfg["provider"]);
                    st["keyStored"] = CustomKey.HasUsable();
                    st["usable"] = cfg != null && Usable(cfg).Any(u => u.key == "fmllm_custom");
                    st["probePending"] = CustomProbe.Id != 0L;
                    st["servicePolledCustom"] = CustomProbe.ServiceKnowsTest;
                    st["fieldsFocused"] = CustomFocused();
                    st["passwordField"] = _cKeyF != null && Fld(_cKeyF) && _cKeyF.isPasswordField;
                    return Json.Ok(st);
                }, 10000);
            default:
                // Any other path gets an error reply.
                return Json.Err("unknown route " + path);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using SI.Bindable.Reference.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace FmLlm;

static partial class ChatPanel
{
    // 反馈日志的头部: 版本、语言、设置、布局状态, 再加最近 40 行对话和几个日志目录。
    static FeedbackCore.LogInputs GatherLogInputs()
    {
        var inp = new FeedbackCore.LogInputs();
        var head = inp.Header;
        head.Add($"time: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}; opened from: {_fbFrom}");
        head.Add($"plugin: {Plugin.Version}; service: {ServiceVersion()}; updatable: {Updater.NotUpdatable() ?? "yes"}");
        head.Add($"game: {Application.version}; unity: {Application.unityVersion}; screen: {Screen.width}x{Screen.height}");
        head.Add($"language: game {Lang.Game} ({Lang.GameRaw}); plugin {Lang.Ui} (setting {Plugin.Language.Value}); windows chinese: {Lang.WindowsChinese}; windows korean: {Lang.WindowsKorean}");
        // The self-check runs inside a try so that a throwing check still leaves a "failed" line
        // in the header and the rest of the log is still built.
        try { head.Add("self-check: " + string.Join("; ", SelfCheck.Run().Select(kv => kv.Key + "=" + kv.Value))); }
        catch (Exception e) { head.Add("self-check: failed: " + e.Message); }
        head.Add("startup: " + SelfCheck.StartupWord());
        head.Add("chat service: " + ServiceStateWord + "; dir " + Plugin.ServiceDir.Value);
        head.Add("bepinex console: " + BepInExCfg.ConsoleEnabledAt(Path.Combine(Paths.BepInExRootPath, "config", "BepInEx.cfg")));
        head.Add(SettingsTab.ChatGptHeaderLine());
        head.Add(SettingsTabDiag.Line());
        // The config file is read inside a lambda, so the read happens only when KeyCheck.Line
        // calls it, and any failure is left to KeyCheck to handle.
        head.Add(KeyCheck.Line(() => File.ReadAllText(Path.Combine(Plugin.ServiceDir.Value, "config.json")), KeyCheck.ReadEnv));
        head.Add($"chat column: shown {_root != null && _root.style.display.value != DisplayStyle.None}; screen {ContextScreen}; kind {ContextKind}; target {Target}; floating {ChatDrag.Floating}");
        // _fbLayoutAtClick is empty until a snapshot was taken when 反馈 was pressed, so an empty
        // value is shown as "(not taken)"; the next line adds the current layout so the two can be
        // compared.
        head.Add("chat layout: when 反馈 was pressed: " + (_fbLayoutAtClick.Length > 0 ? _fbLayoutAtClick : "(not taken)"));
        head.Add("chat layout: now, feedback panel open: " + LayoutDump());
        head.Add($"settings: AutoAttach={Plugin.AutoAttach.Value} BlockShortcuts={Plugin.BlockShortcuts.Value} F8={Plugin.F8Toggle.Value} TalkButton={Plugin.ShowTalkButton.Value} NotifyOnStart={Plugin.NotifyUpdates.Value} Heartbeat={Plugin.Heartbeat.Value}");
        head.Add($"update check: {Updater.State} {Updater.Latest}; pending: {Updater.Pending()}");
        head.Add("game data: " + GameData.IndexState);
        head.Add("contract table: " + NegoUi.FeedbackTable());
        // Keeps only the last 40 transcript entries; Math.Max stops the skip count going negative,
        // e.g. 25 entries skip 0 and keep all 25, while 100 entries skip 60.
        inp.Chat = Transcript.Skip(Math.Max(0, Transcript.Count - 40)).ToList();
        inp.BepInExLog = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        inp.ServiceLogsDir = Path.Combine(Plugin.ServiceDir.Value, "logs");
        inp.SkinsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Sports Interactive", "Football Manager 27", "skins");
        inp.StylesBundle = Path.Combine(Paths.GameRootPath, "fm_Data", "StreamingAssets", "aa", "StandaloneWindows64", "ui-styles_assets_default.bundle");
        // Both the login name and the profile folder name are collected because the two can
        // differ.
        inp.UserNames.Add(Environment.UserName);
        // TrimEnd strips trailing separators so GetFileName returns the folder name instead of an
        // empty string; the empty catch just leaves this name out if the profile path can't be
        // read.
        try { inp.UserNames.Add(Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\', '/'))); } catch { }
        return inp;
    }

    // === 反馈 ===

    // /feedback/*: the panel driven the way its buttons drive it, on the main thread. Work done
    // here counts as the bridge's (Runner.InJob), so it carries no screenshot unless
    // [Debug] AllowScreenshot is on.
    internal static string FeedbackRoute(string path, Dictionary<string, string> q)
    {
        // S returns null when the key is absent and "" when it is present with a null value, so
        // routes can tell "not given" from "given empty"; an empty string still matches the "is {
        // }" patterns below.
        string S(string k) => q.TryGetValue(k, out var v) ? v ?? "" : null;
        // The whole switch runs through Runner.RunOnMain, so every touch of UI elements and panel
        // fields happens on the main thread, and the string the lambda returns is the route's
        // reply.
        return Runner.RunOnMain(() =>
        {
            switch (path)
            {
                // state changes nothing and falls through to the snapshot returned at the end.
                case "/feedback/state":
                    break;
                case "/feedback/open":
                    // from names the opener in the log header; "chat" toggles like the header link.
                    RequestFeedback(string.IsNullOrEmpty(S("from")) ? "bridge" : S("from"));
                    break;
                case "/feedback/close":
                    // A false result from CloseFeedbackInstead is reported as the panel not being
                    // open, and no snapshot is returned.
                    if (!CloseFeedbackInstead()) return Json.Err("the feedback panel is not open");
                    break;
                case "/feedback/set":
                {
                    // Only the keys given change; the boxes follow the same rules as their clicks.
                    if (S("text") is { } text)
                    {
                        _fbDraft = text;
                        // The draft field is always updated even when writing to the live box
                        // throws, so the text is not lost if the box is recreated.
                        try { if (_fbText != null) _fbText.value = text; } catch { }
                    }
                    if (S("contact") is { } contact)
                    {
                        _fbContactDraft = contact;
                        try { if (_fbContact != null) _fbContact.value = contact; } catch { }
                    }
                    // The screenshot choice only changes when a shot exists and no send is
                    // running; "1" turns it on and any other value turns it off.
                    if (S("shot") is { } shot && _fbShot != null && !_fbSending) _fbWantShot = shot == "1";
                    if (S("log") is { } log && !_fbSending) _fbWantLog = log == "1";
                    RefreshFeedback();
                    break;
                }
                case "/feedback/send":
                    if (!_fbOpen) return Json.Err("the feedback panel is not open");
                    // Refuses a second send while one is in flight, so SendFeedback is never
                    // entered twice at once.
                    if (_fbSending) return Json.Err("a send is already on its way");
                    SendFeedback();
                    break;
                case "/feedback/view":
                    if (!_fbOpen) return Json.Err("the feedback panel is not open");
                    ViewLog();
                    break;
                case "/feedback/url":
                {
                    // Empty goes back to [Update] Url + /feedback. Only loopback or the update
                    // server's own host may be named.
                    string url = (S("url") ?? "").Trim();
                    // An empty url skips the check and restores the default address; a non-empty
                    // one must pass NetCheck against the update URL.
                    if (url.Length > 0 && !NetCheck.FeedbackUrlAllowed(url, Plugin.UpdateUrl.Value))
                        return Json.Err("not allowed: the feedback address must be on this machine or on the update server's host");
                    FeedbackUrlOverride = url;
                    Plugin.L.LogInfo("Feedback: address " + (url.Length > 0 ? "set to " + url : "back to the update server's"));
                    break;
                }
                case "/feedback/ua":
                    // test=1 sends as fm-llm-test, so the server files it apart.
                    FeedbackTestUa = S("test") == "1";
                    RefreshFeedback();
                    break;
                default:
                    return Json.Err("unknown route " + path);
            }
            // Every route that doesn't return an error replies with the same full snapshot from
            // FeedbackState.
            return Json.Ok(FeedbackState());
        });
    }

    static Dictionary<string, object> FeedbackState()
    {
        // R gives an element's world rectangle, or "" when the element is null, not Alive, or
        // throws while being read.
        string R(VisualElement el)
        {
            try { return el != null && Alive(el) ? UiTracker.Fmt(el.worldBound) : ""; }
            catch { return ""; }
        }

        var state = new Dictionary<string, object> { ["open"] = _fbOpen, ["from"] = _fbFrom };
        // Capturing counts as true while a shot is pending or a capture frame has been set (any
        // value of 0 or more).
        state["capturing"] = _fbShotPending != null || _fbCaptureFrame >= 0;
        // shot is null when there is no screenshot, otherwise its type, byte length and size.
        state["shot"] = _fbShot != null
            ? new Dictionary<string, object> { ["type"] = _fbShotType, ["bytes"] = _fbShot.Length, ["w"] = _fbShotW, ["h"] = _fbShotH }
            : null;
        state["shotNote"] = _fbShotNote;
        state["thumb"] = _fbThumbTex != null;
        state["big"] = _fbBig != null;
        state["wantShot"] = _fbWantShot;
        state["wantLog"] = _fbWantLog;
        state["sending"] = _fbSending;
        state["viewing"] = _fbViewing;
        state["status"] = _fbStatus;
        state["statusOk"] = _fbStatusOk;
        state["lastId"] = _fbLastId;
        state["sentThis"] = _fbSentThis;
        state["session"] = _fbSession;
        state["sendSeq"] = _fbSendSeq;
        state["userAgent"] = FeedbackUa;
        state["url"] = FeedbackUrl;
        state["allowScreenshot"] = Plugin.AllowScreenshot.Value;
        state["settingsEmailShown"] = SettingsTab.EmailShown();
        state["text"] = SafeValue(_fbText);
        state["contact"] = SafeValue(_fbContact);
        state["note"] = _fbNote?.text ?? "";
        state["focused"] = FocusedName();
        state["feedbackFocused"] = FeedbackFocused();
        state["keyboardBlock"] = KeyboardBlock.Active;
        state["rects"] = new Dictionary<string, object>
        {
            ["column"] = R(_root),
            ["block"] = R(_fbBlock),
            ["text"] = R(_fbText),
            ["contact"] = R(_fbContact),
            ["shotRow"] = R(_fbShotRow),
            ["thumb"] = R(_fbThumb),
            ["send"] = R(_fbSend),
            ["cancel"] = R(_fbCancel),
            ["view"] = R(_fbView),
            ["status"] = R(_fbStatusLabel),
        };
        return state;
    }

    /// <summary>
    /// Returns "" for a null field, a null value, or a read that throws, so the snapshot never
    /// carries null text.
    /// </summary>
    static string SafeValue(TextField tf)
    {
        try { return (tf != null ? tf.value : null) ?? ""; }
        catch { return ""; }
    }

    // 栏显示/隐藏、留位置、还位置、反馈面板开关各过去了多少秒。
    static string Since()
    {
        float now = Time.realtimeSinceStartup;
        // A negative timestamp means the event has not happened and prints "-"; otherwise whole
        // seconds elapsed, e.g. now 125.4 and t 100 give "25 s".
        string S(float t) => t < 0f ? "-" : (now - t).ToString("0", CultureInfo.InvariantCulture) + " s";
        return $"since: column {(_healthShown ? "shown" : "hidden")} {S(_healthShownAt)}, room made {S(ChatReserve.LastMadeAt)}, given back {S(ChatReserve.LastGivenBackAt)}, "
            + $"feedback panel opened {S(_fbOpenedAt)}, closed {S(_fbClosedAt)}; floating {ChatDrag.Floating}; room {ChatReserve.Active}";
    }

    /// <summary>
    /// Grow and shrink 1 with a zero basis and zero minimum height make the transcript take the
    /// column's leftover height instead of its content's height; RepairLayout calls this to undo a
    /// zeroed flex-grow.
    /// </summary>
    static void StyleScroll(ScrollView sc)
    {
        sc.style.flexGrow = new StyleFloat(1f);
        sc.style.flexShrink = new StyleFloat(1f);
        sc.style.flexBasis = new StyleLength(0f);
        sc.style.minHeight = new StyleLength(0f);
        sc.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        sc.contentViewport.style.overflow = new StyleEnum<Overflow>(Overflow.Hidden);
        sc.contentContainer.style.paddingTop = new StyleLength(4f);
        sc.contentContainer.style.paddingRight = new StyleLength(4f);
        StyleContent(sc);
    }

    /// <summary>
    /// Writes NaN by name and other values with at most one decimal in invariant culture, e.g.
    /// 12.345 gives "12.3" and 12 gives "12".
    /// </summary>
    static string Num(float f) => float.IsNaN(f) ? "NaN" : f.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// One line per element for layout dumps; any exception while reading styles yields "[index] ?
    /// (ExceptionType)" instead of stopping the dump.
    /// </summary>
    static string Describe(VisualElement el, int index)
    {
        try
        {
            var rs = el.resolvedStyle;
            var lay = el.layout;
            string label = string.IsNullOrEmpty(el.name) ? UiTracker.TypeName(el) : el.name + ":" + UiTracker.TypeName(el);
            // Parent identity is compared through the native Pointer, not by managed reference.
            bool underRoot = el.parent != null && _root != null && el.parent.Pointer == _root.Pointer;
            return $"[{index}] {label} parent {(underRoot ? "root" : el.parent == null ? "none" : "OTHER")} display {rs.display}/inline {el.style.display.value} "
                + $"layout {Num(lay.x)},{Num(lay.y)} {Num(lay.width)}x{Num(lay.height)} grow {Num(rs.flexGrow)} basis {Num(rs.flexBasis.value)} shrink {Num(rs.flexShrink)} "
                + $"height {Num(rs.height)} minH {Num(rs.minHeight.value)} maxH {Num(rs.maxHeight.value)} pos {rs.position}";
        }
        catch (Exception e)
        {
            return $"[{index}] ? ({e.GetType().Name})";
        }
    }

    // 空串表示布局没毛病; 栏没显示、反馈面板开着、正忙或暂停检查时也不报。
    internal static string LayoutProblem()
    {
        // An empty result is returned when parts are missing, the column is dead or not shown, so
        // absence of a column never counts as a problem.
        if (_root == null || _scroll == null || _row == null || !Alive(_root) || !ShownNow())
            return "";
        if (_fbOpen || _busy || Time.realtimeSinceStartup < _healthPausedUntil)
            return "";
        float columnHeight = _root.layout.height;
        // A NaN height or one of 200 px or less is treated as not yet laid out or too short to
        // judge, so nothing is reported.
        if (float.IsNaN(columnHeight) || columnHeight <= 200f)
            return "";

        var problems = new List<string>();
        // Membership is checked through the native Pointer of the parent, as in Describe.
        bool scrollIn = _scroll.parent != null && _scroll.parent.Pointer == _root.Pointer;
        bool rowIn = _row.parent != null && _row.parent.Pointer == _root.Pointer;
        if (!scrollIn)
            problems.Add("transcript is not in the column");
        if (!rowIn)
            problems.Add("input row is not in the column");
        // Order is compared only when both children are in the column, since IndexOf is
        // meaningless otherwise.
        if (scrollIn && rowIn && _root.IndexOf(_scroll) > _root.IndexOf(_row))
            problems.Add("transcript comes after the input row");
        if (scrollIn && _headEl != null && _headEl.parent != null && _headEl.parent.Pointer == _root.Pointer && _root.IndexOf(_scroll) < _root.IndexOf(_headEl))
            problems.Add("transcript comes before the header");
        // Both the resolved and the inline display are checked, so a none set either way is
        // caught.
        if (_scroll.resolvedStyle.display == DisplayStyle.None || _scroll.style.display.value == DisplayStyle.None)
            problems.Add("transcript is display none");
        // Anything below 0.5 is treated as flex-grow 0.
        if (scrollIn && _scroll.resolvedStyle.flexGrow < 0.5f)
            problems.Add("transcript has flex-grow 0");
        float scrollHeight = _scroll.layout.height;
        // Under 5 px counts as collapsed, e.g. a 0 px transcript in an 800 px column is reported
        // with both heights.
        if (scrollIn && !float.IsNaN(scrollHeight) && scrollHeight < 5f)
            problems.Add($"transcript is {Num(scrollHeight)} px high in a {Num(columnHeight)} px column");
        if (_row.resolvedStyle.display == DisplayStyle.None)
            problems.Add("input row is display none");
        // Several findings are joined with "; "; no findings give the empty string meaning
        // healthy.
        return string.Join("; ", problems);
    }

    // 连着两次查出毛病才修; 警告最多一分钟一次。
    static void TickHealth()
    {
        bool shown = ShownNow();
        // The time of the last shown/hidden change is kept for Since().
        if (shown != _healthShown)
        {
            _healthShown = shown;
            _healthShownAt = Time.realtimeSinceStartup;
        }
        string problem;
        try
        {
            problem = LayoutProblem();
        }
        catch (Exception e)
        {
            // A throwing check is logged and the tick ends without touching the bad-streak
            // counter.
            Plugin.L.LogWarning("LayoutProblem: " + e.Message);
            return;
        }
        if (problem.Length == 0)
        {
            // A clean result resets the streak, so only consecutive findings lead to a repair.
            _healthBad = 0;
            return;
        }
        // The first finding only counts; the second in a row repairs, e.g. bad, bad repairs on the
        // second tick, but bad, ok, bad does not. The counter is reset after repairing, so another
        // two findings are needed.
        if (++_healthBad < 2)
            return;
        _healthBad = 0;
        _healthFixes++;
        Metrics.Count("watchdog_fix", 1L);
        // The dump is taken before repairing so the warning shows the broken state.
        string before = LayoutDump();
        RepairLayout();
        // Repairs happen every time they are due, but the warning is logged at most once per 60
        // seconds.
        if (Time.realtimeSinceStartup - _healthWarnAt >= 60f)
        {
            _healthWarnAt = Time.realtimeSinceStartup;
            Plugin.L.LogWarning($"Chat column layout was broken ({problem}); repaired (#{_healthFixes}). {Since()}. Before: {before}");
        }
    }

    internal static void RepairLayout()
    {
        if (_root == null || _scroll == null || _row == null)
            return;
        try
        {
            // The input row is put back first so its index is valid when the transcript is placed
            // before it; the input hint is re-added after the row.
            if (!InColumn(_row))
            {
                _row.RemoveFromHierarchy();
                _root.Add(_row);
                if (_inputHint != null)
                {
                    _inputHint.RemoveFromHierarchy();
                    _root.Add(_inputHint);
                }
            }
            if (!InColumn(_scroll) || _root.IndexOf(_scroll) > _root.IndexOf(_row))
            {
                _scroll.RemoveFromHierarchy();
                // The transcript is inserted at the index of InputAnchor(), i.e. directly in front
                // of that element.
                _root.Insert(_root.IndexOf(InputAnchor()), _scroll);
            }
            // The flex styles and display of both parts are reapplied even when only ordering was
            // wrong; flexShrink 0 keeps the input row from being squeezed.
            StyleScroll(_scroll);
            _scroll.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.Flex);
            _row.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.Flex);
            _row.style.flexShrink = new StyleFloat(0f);
            _stickFrames = 8;
        }
        catch (Exception e)
        {
            Plugin.L.LogWarning("RepairLayout: " + e.Message);
        }
    }

    // 测试用: 故意弄坏布局。mode 的取值:
    //   none    — 不动, 只报修过几次、现在有没有毛病
    //   display — 把 scroll 写成 display none
    //   grow    — 把 scroll 的 flex-grow 写成 0
    //   remove  — 从栏里摘掉 scroll
    //   after   — 把 scroll 接到输入行后面
    // pause 秒内检查不动它。
    internal static Dictionary<string, object> DebugFault(string mode, float pause)
    {
        var result = new Dictionary<string, object> { ["mode"] = mode };
        if (_root == null || _scroll == null || _row == null)
        {
            result["error"] = "no column";
            return result;
        }
        // The pause is set before the fault so the watchdog doesn't undo it at once; a negative
        // pause is clamped to 0, which means no pause.
        _healthPausedUntil = Time.realtimeSinceStartup + Math.Max(0f, pause);
        switch (mode)
        {
            case "none":
                break;
            case "display":
                _scroll.style.display = new StyleEnum<DisplayStyle>(DisplayStyle.None);
                break;
            case "grow":
                _scroll.style.flexGrow = new StyleFloat(0f);
                break;
            case "remove":
                _scroll.RemoveFromHierarchy();
                break;
            case "after":
                _scroll.RemoveFromHierarchy();
                // Placed directly after the input row, which LayoutProblem reports as the
                // transcript coming after it.
                _root.Insert(_root.IndexOf(_row) + 1, _scroll);
                break;
            default:
                result["error"] = "mode: none | display | grow | remove | after";
                return result;
        }
        result["fixes_before"] = _healthFixes;
        // problem_now ignores the pause, so the caller sees what LayoutProblem finds even while
        // the watchdog is paused.
        result["problem_now"] = LayoutProblemIgnoringPause();
        return result;
    }

    /// <summary>
    /// Clears every binding field back to its no-person value and resets the title, so the chat
    /// acts as bound to nobody.
    /// </summary>
    internal static Dictionary<string, object> DebugUnbind()
    {
        _context = "";
        ContextKey = 0ul;
        ContextScreen = "";
        ContextKind = "";
        ContextUid = 0u;
        _pendingProfile = false;
        if (_title != null)
            _title.text = Lang.T("私下谈谈", "Private chat");
        return new Dictionary<string, object> { ["unbound"] = true };
    }

    /// <summary>
    /// The pause is cleared only for this one call; the finally puts it back even if LayoutProblem
    /// throws.
    /// </summary>
    static string LayoutProblemIgnoringPause()
    {
        float pausedUntil = _healthPausedUntil;
        _healthPausedUntil = 0f;
        try
        {
            return LayoutProblem();
        }
        finally
        {
            _healthPausedUntil = pausedUntil;
        }
    }

    /// <summary>
    /// Text begins with "ok" or "PROBLEM: …", adds the repair count, timings and dump; a warning is
    /// logged only when there is a problem, and a throw returns "failed: …".
    /// </summary>
    static string LayoutAtClick()
    {
        try
        {
            string problem = LayoutProblemIgnoringPause();
            string text = (problem.Length == 0 ? "ok" : "PROBLEM: " + problem) + $"; watchdog repairs so far {_healthFixes}; {Since()}; " + LayoutDump();
            if (problem.Length > 0)
                Plugin.L.LogWarning("Chat layout when 反馈 was pressed: " + text);
            return text;
        }
        catch (Exception e)
        {
            return "failed: " + e.Message;
        }
    }

    internal static Dictionary<string, object> HealthState()
    {
        return new Dictionary<string, object>
        {
            ["fixes"] = _healthFixes,
            ["paused"] = Time.realtimeSinceStartup < _healthPausedUntil,
            ["problem"] = LayoutProblemIgnoringPause(),
            ["layout"] = LayoutDump(),
        };
    }

    // 当前绑定的人和画面合成一个值。
    static long Binding() => (long)(ContextKey * 31ul) + (ContextScreen ?? "").GetHashCode();

    /// <summary>
    /// True only when a person is bound and both the recorded binding and GameData.Generation still
    /// match, so a new data generation or a different screen clears it.
    /// </summary>
    static bool PlayerAskedHere => ContextKey != 0ul && _playerAskedBinding == Binding() && _playerAskedGen == GameData.Generation;

    static void NotePlayerAsked()
    {
        _playerAskedBinding = Binding();
        _playerAskedGen = GameData.Generation;
    }

    /// <summary>
    /// Waiting means the game data is ready and a profile is pending for a bound key whose uid is
    /// not yet known, except when talking to oneself.
    /// </summary>
    static bool WaitingForPerson() => GameData.Ready && _pendingProfile && ContextKey != 0ul && ContextUid == 0u && ContextKind != "self";

    /// <summary>
    /// DirectBind.MayHold gates both branches; then either ProfileGate decides to hold, or
    /// negotiation is holding lines meant for the person.
    /// </summary>
    static bool HoldThisLine()
    {
        return DirectBind.MayHold(BindMode)
            && (ProfileGate.ShouldHold(Target, ContextKind, GameData.Ready, ContextKey != 0ul, _pendingProfile, ContextUid, _gaveUpBinding == Binding(), ContextScreen == "TransferOfferTool")
                || (NegoHoldsLines && NegoBind.ForThePerson(Target)));
    }

    /// <summary>
    /// Held.Add reports whether the line was held; the "reading his details" notice is said once
    /// per holding spell through _holdNoted, which TickHeld and DropHeldLines reset.
    /// </summary>
    static bool Enqueue(Outgoing m, bool gated = false)
    {
        bool held = Held.Add(m, gated, Binding(), Time.realtimeSinceStartup, Inbox);
        if (held && gated && !_holdNoted)
        {
            _holdNoted = true;
            Say("系统", Lang.T("（正在读取他的资料，读好就发）", "(Reading his details; it goes out as soon as they are in)"));
            Plugin.L.LogInfo($"Chat: line held until the person is identified (key 0x{ContextKey:X}, screen '{ContextScreen}', index {GameData.IndexState})");
        }
        return held;
    }

    static void FillHeld(Outgoing m)
    {
        // "end" items and items that already carry a uid keep what they have; context is
        // overwritten only when one is known.
        if (m.Kind == "end" || m.Uid != 0u)
            return;
        m.Uid = ContextUid;
        if (_context.Length > 0)
            m.Context = _context;
        m.PersonKind = ContextKind;
    }

    // 等着的话最多压 30 秒, 资料还没到就照样发出去。
    static void TickHeld()
    {
        if (Held.Count == 0)
            return;
        double waited = Time.realtimeSinceStartup - Held.Since;
        // While negotiation holds lines nothing is released, however long the wait has been.
        if (NegoHoldsLines)
            return;
        // With nothing gated the queue goes out at once; gated items are decided by
        // ProfileGate.Decide with a 30-second limit.
        var release = Held.AnyGated ? ProfileGate.Decide(WaitingForPerson(), waited, 30d) : ProfileGate.Release.Send;
        if (release == ProfileGate.Release.Wait)
            return;
        if (release == ProfileGate.Release.SendIncomplete)
        {
            // The binding given up on is recorded; HoldThisLine passes whether it matches into
            // ProfileGate.ShouldHold.
            _gaveUpBinding = Binding();
            Say("系统", Lang.T("（他的资料还没读好，先发出去了：这次的回答里可能缺生日、年龄、身高、位置这些）", "(His details still aren't in, so it went out anyway: this answer may lack his birth date, age, height and positions)"));
        }
        // Released items pass through FillHeld, so they pick up the uid and context known at
        // release time.
        int sent = Held.Release(Inbox, FillHeld);
        _holdNoted = false;
        Plugin.L.LogInfo($"Chat: {sent} held item(s) sent ({release}, after {waited:F1} s; uid {ContextUid}, index {GameData.IndexState})");
    }

    /// <summary>
    /// Joins line numbers already dropped with those of "say" items still held for other bindings;
    /// a negative Line means the item has no line.
    /// </summary>
    static HashSet<int> NotThisTalk(long binding)
    {
        var lines = new HashSet<int>(_notSentAt);
        foreach (var m in Held.ItemsOfOtherBindings(binding))
        {
            if (m.Kind == "say" && m.Line >= 0)
                lines.Add(m.Line);
        }
        return lines;
    }

    static string Quoted(IEnumerable<Outgoing> lines, bool en)
    {
        // Texts over 40 characters are cut to 40 plus "…"; English uses straight quotes, Chinese
        // uses corner brackets, joined with " / ".
        return string.Join(" / ", lines.Select(m => (en ? "\"" : "「") + (m.Text.Length > 40 ? m.Text.Substring(0, 40) + "…" : m.Text) + (en ? "\"" : "」")));
    }

    static void DropHeldLines(string whyZh, string whyEn)
    {
        // Only "say" items are taken out; other kinds stay queued, so _holdNoted is reset only
        // when the queue ends up empty.
        var dropped = Held.TakeWhere(m => m.Kind == "say");
        if (dropped.Count == 0)
            return;
        if (Held.Count == 0)
            _holdNoted = false;
        foreach (var m in dropped)
        {
            if (m.Line >= 0)
                _notSentAt.Add(m.Line);
        }
        Plugin.L.LogInfo($"Chat: {dropped.Count} held line(s) not sent ({whyEn})");
        // The Korean text looks up the English reason in LangKo and falls back to the English
        // reason when there is no entry.
        Say("系统", Lang.T(
            $"（{whyZh}：还没发出去的{Quoted(dropped, false)}不发了）",
            $"({whyEn}: not sent: {Quoted(dropped, true)})",
            $"({LangKo.Get(whyEn) ?? whyEn}: 아직 보내지 않은 말은 보내지 않습니다: {Quoted(dropped, true)})"));
    }
}

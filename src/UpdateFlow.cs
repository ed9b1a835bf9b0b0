/*
 * Runs the self-update from the plugin side, with shared static state in the one machine M and a
 * handle to the updater process. A check result enters through OnFound, which sets the notice
 * flags and the chat line. Begin, reached by a click, the bridge route or Tick, asks M for
 * permission, then Launch starts the updater and consumes M.Pending. Tick then polls every half
 * second: it feeds M the world facts, the progress file and the process exit, launches any next
 * command, and reports Done or Failed through Finish. NotePoll records each service poll so later
 * World snapshots can tell whether the service is alive, quiet and able to restart itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using UnityEngine;

namespace FmLlm;

// Drives the self-update: announces a newer version, starts the hidden updater once things are quiet,
// follows its progress file and reports the outcome in chat.
internal static class UpdateFlow
{
    private static ConfigEntry<bool> _auto;
    private static ConfigEntry<bool> _migrated;
    internal static bool AutoNoticePending;
    private static UpdateLogic.Run _run;
    private static float _nextPoll;
    internal static bool Important;
    internal static bool Announced;
    internal static bool BannerWanted;
    internal static volatile bool UiDirty;
    private static string _notUpd;

    internal static readonly UpdateLogic.Machine M = new UpdateLogic.Machine();
    internal static string LastRefusal = "";
    private static string _svcVersion = "";
    private static string _svcCaps = "";
    private static float _svcAt = -100f;
    private static float _deliveredAt = -100f;
    private static float _notUpdAt = -100f;

    internal static ConfigEntry<bool> AutoUpdate
    {
        get
        {
            // Binds lazily on first read, so _auto stays null until something touches this
            // property; Tick treats that null as "not initialised yet" and does nothing.
            return _auto ?? (_auto = Plugin.Instance.Config.Bind("Update", "AutoUpdate", true,
                "Install new versions by themselves: downloaded and checked in the background, installed once no talk is going on; the chat service restarts itself as the new version, the plugin part takes effect at the next game start. Off: the new version is announced and installed on a click (现在更新). Also in game: Preferences (偏好) → AI 插件 → 自动更新."));
        }
    }

    internal static void Init()
    {
        try
        {
            // Forces the binding so that Tick's _auto check passes from here on.
            _ = AutoUpdate;
            _migrated = Plugin.Instance.Config.Bind("Update", "AutoUpdateDefaultV", false,
                "Internal: set once 0.29.5 or later has made AutoUpdate on by default on this PC. Leave it alone; after that AutoUpdate is only what you set.");
            // The persisted flag makes this migration run once per config; after it is set, the
            // user's AutoUpdate value is never rewritten here.
            if (!_migrated.Value)
            {
                var (on, notice) = UpdateLogic.MigrateAutoUpdate(false, AutoUpdate.Value);
                if (AutoUpdate.Value != on) AutoUpdate.Value = on;
                _migrated.Value = true;
                AutoNoticePending = notice;
                Plugin.L.LogInfo($"AutoUpdate default migration: AutoUpdate = {on}, notice {(notice ? "pending" : "not needed")}");
            }
        }
        catch (Exception e)
        {
            // A config failure is only logged, so plugin start-up goes on with whatever AutoUpdate
            // holds.
            Plugin.L.LogWarning("AutoUpdate setting: " + e.Message);
        }
    }

    private static string Home
    {
        get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
    }

    internal static string LogFile
    {
        get { return UpdateLogic.LogPath(Home); }
    }

    /// <summary>
    /// Called on each service poll; svc and caps are stored even when null (as ""), and a positive
    /// delivered count stamps the time that World turns into SinceDelivered.
    /// </summary>
    internal static void NotePoll(string svc, string caps, int delivered)
    {
        _svcAt = Time.realtimeSinceStartup;
        _svcVersion = svc ?? "";
        _svcCaps = caps ?? "";
        if (delivered > 0) _deliveredAt = _svcAt;
    }

    internal static bool ServiceSelfRestarts
    {
        // Trusts the caps only if a poll came in within the last 45 seconds: a poll at 100 s and a
        // query at 150 s give 50 ≥ 45, so false even if caps contain "selfrestart". The -100 start
        // value keeps this false before the first poll.
        get { return Time.realtimeSinceStartup - _svcAt < 45f && _svcCaps.Contains("selfrestart"); }
    }

    internal static string ServiceVersion
    {
        get { return _svcVersion; }
    }

    internal static string ServiceCaps
    {
        get { return _svcCaps; }
    }

    internal static string ServiceCapsSeen
    {
        get { return _svcCaps ?? ""; }
    }

    /// <summary>
    /// Caches the updater's answer for 15 seconds: with calls at 10 s, 20 s and 26 s, the first
    /// recomputes (110 &gt; 15), the second reuses it, and the third recomputes (16 &gt; 15).
    /// </summary>
    internal static string NotUpdatable()
    {
        if (Time.realtimeSinceStartup - _notUpdAt > 15f)
        {
            _notUpd = Updater.NotUpdatable();
            _notUpdAt = Time.realtimeSinceStartup;
        }
        return _notUpd;
    }

    /// <summary>
    /// Without look, no chat-panel query is made: PageOpen, InFlight and ColumnOpen stay true and
    /// SinceDelivered is 0. Tick asks for the real facts only while M is in WaitQuiet.
    /// </summary>
    private static UpdateLogic.World World(bool look = false)
    {
        bool pageOpen = true, inFlight = true, columnOpen = true;
        if (look) ChatPanel.UpdateWaitFacts(out pageOpen, out inFlight, out columnOpen);
        return new UpdateLogic.World
        {
            Now = Time.realtimeSinceStartup,
            Unix = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000d,
            ServiceAlive = ChatPanel.ServiceAlive,
            ServiceSelfRestarts = ServiceSelfRestarts,
            ServiceVersion = _svcVersion,
            PageOpen = pageOpen,
            InFlight = inFlight,
            ColumnOpen = columnOpen,
            SinceDelivered = look ? Time.realtimeSinceStartup - _deliveredAt : 0f,
            NotUpdatable = NotUpdatable(),
            Pending = Updater.Pending()
        };
    }

    internal static void OnFound(bool fromStartup)
    {
        Important = Updater.LatestImportant;
        UpdateLogic.World w = World(false);
        // Only asks the machine whether an automatic start will follow when the setting is on, so
        // the notice can differ for automatic and manual installs.
        bool auto = AutoUpdate.Value && UpdateLogic.AutoShouldStart(true, true, M, w, Updater.Latest);
        UpdateLogic.Notice notice = UpdateLogic.NoticeFor(fromStartup, Plugin.NotifyUpdates.Value, Important, auto);
        Plugin.L.LogInfo($"Update notice: {Plugin.Version} -> {Updater.Latest} (important={Important}, startup={fromStartup}, auto={auto}): {notice}");
        if (notice.Subtitle) Announced = true;
        if (notice.Banner) BannerWanted = true;
        // The chat line carries the display notes cut to 120 characters by UpdateLogic.Short.
        if (notice.ChatLine)
        {
            ChatPanel.Say("系统", Lang.T(
                $"（FM LLM 有重要更新 {Updater.Latest}：{UpdateLogic.Short(Updater.DisplayNotes, 120)}。点聊天栏标题下面的「现在更新」，一两分钟就装好，不用退游戏）",
                $"(FM LLM important update {Updater.Latest}: {UpdateLogic.Short(Updater.DisplayNotes, 120)}. Press \"Update now\" under the chat title; it takes a minute or two, no need to quit the game)",
                $"(FM LLM 중요 업데이트 {Updater.Latest}: {UpdateLogic.Short(Updater.DisplayNotes, 120)}. 채팅 제목 아래의 \"지금 업데이트\"를 누르세요. 1~2분이면 끝나며 게임을 끌 필요가 없습니다)"));
        }
        UiDirty = true;
    }

    // Returns null when the update started (or an automatic one was taken over), else the reason it did not.
    internal static string Begin(string source, bool auto = false)
    {
        try
        {
            UpdateLogic.World w = World(false);
            // An important flag from either this session's notice or the latest check counts.
            string refusal = M.Begin(w, Updater.Latest, Important || Updater.LatestImportant, auto, Lang.En);
            if (refusal != null)
            {
                Refuse(refusal);
                // Automatic attempts that are refused stay silent in chat; the reason is still
                // kept in LastRefusal and logged.
                if (!auto)
                    ChatPanel.Say("系统", Lang.T("（没有开始更新：", "(The update did not start: ") + refusal + Lang.T("）", ")"));
                return refusal;
            }
            // M has taken over an automatic update that was already running, so no new updater
            // process is launched here.
            if (M.Promoted)
            {
                M.Promoted = false;
                Plugin.L.LogInfo($"Update: automatic {M.Target} taken over by a click from {source}");
                ChatPanel.Say("系统", UpdateLogic.PromotedLine(M, Lang.En));
                UiDirty = true;
                Updater.Dirty = true;
                return null;
            }
            Plugin.L.LogInfo($"Update started from {source}: {Plugin.Version} -> {M.Target} ({(auto ? "automatic, download first" : "one click")}; service {(w.ServiceAlive ? "running " + _svcVersion + (w.ServiceSelfRestarts ? ", restarts itself" : "") : "not running")})");
            string line = UpdateLogic.StartLine(M, Lang.En);
            if (line.Length > 0) ChatPanel.Say("系统", line);
            Launch();
            UiDirty = true;
            Updater.Dirty = true;
            return null;
        }
        catch (Exception ex)
        {
            Plugin.L.LogWarning("Update begin: " + ex);
            return Lang.T("开始更新失败：", "Couldn't start the update: ") + ex.Message;
        }
    }

    private static void Refuse(string why)
    {
        LastRefusal = why ?? "";
        Plugin.L.LogInfo("Update refused: " + why);
        UiDirty = true;
    }

    private static void Finish(bool ok, string why)
    {
        // Called once per outcome, either from Tick on a state change or from Launch when the
        // process could not start.
        Plugin.L.LogInfo($"Update {(ok ? "finished" : "failed")}: {M.State} {M.Result} {M.Target} {why}");
        string line = UpdateLogic.ResultLine(M, Lang.En, LogFile);
        if (line.Length > 0) ChatPanel.Say("系统", line);
        // A failed automatic update brings the banner back, but only when update notices are on or
        // the update is important.
        if (!ok && M.Auto && (Plugin.NotifyUpdates.Value || Important))
        {
            BannerWanted = true;
            ChatPanel.ResetBanner();
        }
        UiDirty = true;
        Updater.Dirty = true;
    }

    private static void Launch()
    {
        // The command is consumed before anything else, so a start that throws is not retried on
        // the next Tick.
        UpdateLogic.Cmd cmd = M.Pending;
        M.Pending = UpdateLogic.Cmd.None;
        if (cmd == UpdateLogic.Cmd.None) return;
        try
        {
            // Old progress is cleared first so that M.Tick does not read a previous run's file as
            // this run's progress.
            UpdateLogic.ClearProgress(Home);
            ProcessStartInfo psi = UpdateLogic.BuildStart(Plugin.ServiceDir.Value, Updater.PluginDir, Lang.ConsoleUi,
                Plugin.UpdateUrl.Value, cmd == UpdateLogic.Cmd.StartDownloadOnly);
            _run = UpdateLogic.Run.Start(psi, LogFile);
            Plugin.L.LogInfo("Updater started without a window: " + psi.Arguments);
        }
        catch (Exception ex)
        {
            _run = null;
            // Aborting moves M out of its running state, and Finish then reports the failure in
            // chat.
            M.Abort(World(false), Lang.T("打不开更新程序：", "Couldn't start the updater: ") + ex.Message);
            Finish(false, ex.Message);
        }
    }

    internal static void Tick()
    {
        if (Time.realtimeSinceStartup < _nextPoll) return;
        _nextPoll = Time.realtimeSinceStartup + 0.5f;
        // Nothing runs until the AutoUpdate entry has been bound (see AutoUpdate).
        if (_auto == null) return;
        if (!M.Running)
        {
            // An automatic start is tried only when a newer version is known, the setting is on
            // and M has not yet tried one; AutoShouldStart makes the final decision.
            if (Updater.State == "newer" && AutoUpdate.Value && !M.AutoTried
                && UpdateLogic.AutoShouldStart(true, true, M, World(false), Updater.Latest))
                Begin("auto", true);
            return;
        }
        UpdateLogic.World w = World(M.State == UpdateLogic.Phase.WaitQuiet);
        // A missing process counts as exited, so M can settle even when no updater is running.
        bool exited = _run == null || _run.Exited;
        if (exited) _run?.Flush();
        UpdateLogic.Phase before = M.State;
        M.Tick(w, UpdateLogic.ReadProgress(UpdateLogic.ProgressPath(Home)), exited, _run?.ExitCode ?? -1, _run?.Tail(30) ?? "");
        // The handle is kept while M still reports Downloading or Installing; otherwise it is
        // dropped, and State's running flag turns false.
        if (exited && M.State != UpdateLogic.Phase.Downloading && M.State != UpdateLogic.Phase.Installing) _run = null;
        // Captured before any Launch, so the check below can tell a failure from M.Tick apart from
        // one that Launch has already reported through Finish.
        UpdateLogic.Phase beforeLaunch = M.State;
        if (M.Pending != UpdateLogic.Cmd.None) Launch();
        UiDirty = true;
        if (M.Changed)
        {
            M.Changed = false;
            Updater.Dirty = true;
            if (M.State != before)
                Plugin.L.LogInfo($"Update: {before} -> {M.State} ({M.Target})");
            if (M.State != before && M.State == UpdateLogic.Phase.Done) Finish(true, M.Result.ToString());
            // Requiring Failed before the launch avoids a second failure message when Launch's own
            // Abort caused the Failed state.
            if (M.State != before && M.State == UpdateLogic.Phase.Failed && beforeLaunch == UpdateLogic.Phase.Failed) Finish(false, M.Error);
        }
    }

    internal static string Route(string path, Dictionary<string, string> q)
    {
        // The work runs on Unity's main thread through Runner, and 10000 is the limit passed to
        // it, because Begin and OnFound touch the chat panel and Unity time.
        return Runner.RunOnMain(new Func<string>(() =>
        {
            switch (path)
            {
                case "/update/begin":
                    string err = Begin("bridge", false);
                    if (err != null) return Json.Err(err);
                    return Json.Ok(State());

                case "/update/fake":
                    if (!Plugin.FaultRoutes.Value) return TestRouteOff(path);
                    // The fake route fills in test data: a missing or empty version becomes 9.9.9,
                    // important is set only by "1", and startup counts as true unless it is "0".
                    Updater.Latest = q.TryGetValue("version", out string version) && version.Length > 0 ? version : "9.9.9";
                    Updater.Notes = q.TryGetValue("notes", out string notes) ? notes : "测试 / test";
                    Updater.NotesEn = "";
                    Updater.LatestImportant = q.TryGetValue("important", out string important) && important == "1";
                    Updater.State = "newer";
                    OnFound(!q.TryGetValue("startup", out string startup) || startup != "0");
                    return Json.Ok(State());

                case "/update/banner":
                    if (!Plugin.FaultRoutes.Value) return TestRouteOff(path);
                    // Turns the banner on unless on=0; ResetBanner makes the panel show it again.
                    BannerWanted = !q.TryGetValue("on", out string on) || on != "0";
                    ChatPanel.ResetBanner();
                    UiDirty = true;
                    return Json.Ok(State());

                default:
                    return Json.Ok(State());
            }
        }), 10000);
    }

    private static string TestRouteOff(string path)
    {
        return Json.Err(path + ": test route, set [Debug] FaultRoutes = true first");
    }

    /// <summary>
    /// Builds a snapshot for the bridge's JSON; a missing M.Last or AutoUpdate entry gives "", 0 or
    /// false instead of null.
    /// </summary>
    private static Dictionary<string, object> State()
    {
        return new Dictionary<string, object>
        {
            ["phase"] = M.State.ToString(),
            ["result"] = M.Result.ToString(),
            ["target"] = M.Target,
            ["error"] = M.Error,
            ["auto"] = M.Auto,
            ["autoSetting"] = _auto?.Value ?? false,
            ["important"] = Important,
            ["announced"] = Announced,
            ["stage"] = M.Last?.Stage ?? "",
            ["got"] = M.Last?.Got ?? 0L,
            ["size"] = M.Last?.Size ?? 0L,
            ["stalled"] = M.Stalled,
            ["serviceAlive"] = ChatPanel.ServiceAlive,
            ["serviceVersion"] = _svcVersion,
            ["serviceCaps"] = _svcCaps,
            ["selfRestarts"] = ServiceSelfRestarts,
            ["latest"] = Updater.Latest,
            ["check"] = Updater.State,
            ["pending"] = Updater.Pending(),
            ["notUpdatable"] = NotUpdatable() ?? "",
            ["lastRefusal"] = LastRefusal,
            ["running"] = _run != null,
            ["ui"] = ChatPanel.UpdateUiState(),
            ["log"] = LogFile
        };
    }
}

/*
 * Collects anonymous usage counts in one shared MetricsCore, keeps them in a JSON state file under
 * the user profile, and posts due reports to the update server's metrics endpoint. Start must run
 * first: it points the core's Enabled check at the heartbeat setting, loads saved state,
 * subscribes to setting changes and plugin log events, and starts a background loop. That loop
 * calls Tick, which folds in update status files, queues a main-thread sample, saves when dirty,
 * and sends only when the core allows it. The loop thread and the loopback UI service thread both
 * reach Tick and Save, so sending and file writes are serialized by locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FmLlm
{
    // Anonymous usage counts. State file %USERPROFILE%\FM-LLM\metrics.json is the
    // single source any writer/reader uses. Nothing is counted or sent while the
    // heartbeat setting is off.
    internal static class Metrics
    {
        internal static readonly MetricsCore Core = new MetricsCore(Plugin.Version)
        {
            Enabled = delegate { return false; },   // replaced in Start, after Plugin.Heartbeat is bound
        };

        private static readonly object SaveLock = new object(); // tick + service thread
        private static readonly object SendLock = new object(); // guards the _sending check and set
        private static volatile bool _sending;               // observable by the service thread
        internal static volatile string LastResult = "";     // outcome of the last send attempt
        /// <summary>
        /// MinValue means the first non-forced send is never held back by the five-minute spacing.
        /// </summary>
        private static DateTime _lastSend = DateTime.MinValue;
        /// <summary>
        /// Last LoadPending value NoteScreen saw, kept so it can detect the pending-to-not-pending
        /// edge.
        /// </summary>
        private static bool _loadPending;

        private static string Dir => Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile), "FM-LLM");
        private static string StateFile => Path.Combine(Dir, "metrics.json");
        private static string UpdateFailFile => Path.Combine(Dir, "metrics-update.json");
        private static string UpdateStatusFile => Path.Combine(Dir, "update-status.json");
        private static bool On => Plugin.Heartbeat != null && Plugin.Heartbeat.Value;

        internal static void Start()
        {
            try
            {
                Core.Enabled = () => On;
                // A missing or unreadable state file is ignored and the core starts from its empty
                // state.
                try { if (File.Exists(StateFile)) Core.Load(File.ReadAllText(StateFile, Encoding.UTF8)); }
                catch { }
                // If the setting is off at start, Off clears whatever was just loaded and writes
                // that empty state back.
                if (!On) Off();
                // Toggling off mid-session is the same blank slate as starting with it off
                Plugin.Heartbeat.SettingChanged += (_, _) => { if (!On) Off(); };
                Core.Count("game_start");
                BepInEx.Logging.Logger.Listeners.Add(new CountingListener());
                // The loop is not awaited and runs for the rest of the process.
                Task.Run(Loop);
            }
            catch (Exception e)
            {
                Plugin.L.LogInfo("Metrics: not started: " + e.Message);
            }
        }

        // Count a named event; off = nothing.
        internal static void Count(string key, long n = 1) => Core.Count(key, n);

        // Count each hook registration once, as hook.<kind>.
        internal static void Hook(string kind, object registration)
        {
            // Core errors are swallowed so a hook site never fails because of counting.
            try { if (Core.Once(registration)) Core.Count("hook." + kind); }
            catch { }
        }

        internal static void Hook(string kind, long key)
        {
            try { if (Core.Once(kind, key)) Core.Count("hook." + kind); }
            catch { }
        }

        // One selfcheck_fail.<probe> per probe whose outcome is a genuine fault this
        // run ("skipped (…)" = the probe never ran).
        internal static void SelfCheck(Dictionary<string, string> result)
        {
            try
            {
                // For {"a":"ok","b":"skipped (x)","c":null,"d":"timeout"}, only selfcheck_fail.c
                // and selfcheck_fail.d are counted; the ?? "" lets a null value reach StartsWith
                // and still count as a fault.
                foreach (var probe in result)
                    if (probe.Value != "ok" && probe.Value != "disabled"
                        && !(probe.Value ?? "").StartsWith("skipped"))
                        Core.Count("selfcheck_fail." + probe.Key);
            }
            catch { }
        }

        // A load that just stopped pending opens a cycle; it closes once the index
        // is current or after the polling limit.
        internal static void NoteScreen(string id)
        {
            try
            {
                var pending = GameData.LoadPending;
                var was = _loadPending;
                _loadPending = pending;
                // Only was=true with pending=false goes on; every other combination returns, so a
                // cycle opens once per finished load.
                if (!was || pending) return;
                int gen = GameData.Generation;
                Core.LoadShown(gen, DateTime.UtcNow);
                Task.Run(async () =>
                {
                    // The poll stops when the generation changes, with no LoadReady, or when the
                    // index is current or 1200 polls have passed, both of which close the cycle
                    // for the same generation.
                    for (int i = 0; i < 1200; i++)        // 10 min at a 500 ms poll
                    {
                        await Task.Delay(500);
                        if (GameData.Generation != gen) return;   // a newer generation took over
                        if (GameData.IndexCurrent) break;
                    }
                    Core.LoadReady(gen, DateTime.UtcNow);
                });
            }
            catch { }
        }

        // Heartbeat off: blank slate, one final write
        private static void Off()
        {
            try
            {
                Core.Clear();
                NoteUpdates();
                Save();
            }
            catch { }
        }

        internal static bool NoticePending() => Core.NoticePending();
        internal static void NoticeShown()
        {
            // A non-empty NoticeDay means the notice has already been marked, so it is marked and
            // saved at most once.
            if (Core.NoticeDay.Length > 0) return;                 // already shown
            Core.MarkNoticeShown();
            Save();
            Plugin.L.LogInfo("Metrics: the one-time notice was shown; reports are held until the next calendar day");
        }

        // User opts out of the collection; nothing counted or sent afterwards
        internal static void TurnOff()
        {
            // If setting the value fails, On can stay true and the check below clears nothing.
            try { Plugin.Heartbeat.Value = false; }
            catch (Exception e) { Plugin.L.LogInfo("Metrics: switching off failed: " + e.Message); }
            if (!On) Off();
        }

        private static async Task Loop()
        {
            // The first tick comes 45 seconds after start, and each delay starts after a tick
            // finishes, so ticks are 60 seconds plus the tick's own time apart.
            await Task.Delay(TimeSpan.FromSeconds(45));
            while (true)
            {
                try { await Tick(false); }
                catch (Exception e) { LastResult = "tick failed: " + e.GetType().Name; }
                await Task.Delay(TimeSpan.FromSeconds(60));
            }
        }

        internal static async Task<string> Tick(bool force)
        {
            if (!On)
            {
                Core.Clear();   // pending cycles would be sent after the plugin is switched on
                NoteUpdates();
                if (Core.Dirty) Save();
                return "off";
            }
            NoteUpdates();

            // Sampling uses game/UI probes: on the main thread, not here
            if (Runner.Ready) Runner.Jobs.Enqueue(new Job { Work = () => { Sample(); return null; } });
            // A forced send also closes an open cycle
            if (force) Core.FinishNow();
            if (Core.Dirty) Save();

            // The core is asked with true only for a forced send while FaultRoutes is on. The held
            // message tells apart a notice never shown from one shown today.
            if (!Core.CanSend(force && Plugin.FaultRoutes.Value))
                return Core.NoticeDay.Length == 0 ? "held: the notice has not been on screen yet"
                                                 : "held until the day after the notice (" + Core.NoticeDay + ")";
            // The check and the set sit in one lock so the loop and a /metrics/send call cannot
            // both send. Example: a send at 10:00 makes a normal tick at 10:03 return "waiting",
            // and 10:05 may send again.
            lock (SendLock)
            {
                if (_sending || (!force && DateTime.UtcNow - _lastSend < TimeSpan.FromMinutes(5)))
                    return "waiting";
                // Returning here leaves _sending false and _lastSend unchanged, so an empty queue
                // does not start the five-minute wait.
                if (Core.Due().Count == 0) return "nothing to send";

                _sending = true;
                // The time is stamped before the post, so a failed attempt also starts the
                // five-minute wait.
                _lastSend = DateTime.UtcNow;
            }
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd(
                    (Plugin.FaultRoutes.Value ? "fm-llm-test/" : "fm-llm/") + Plugin.Version);
                // Trailing slashes are trimmed so a base ending in "/" still gives one slash
                // before "metrics".
                var url = Plugin.UpdateUrl.Value.TrimEnd('/') + "/metrics";
                // The second delegate lets SendDue check the heartbeat setting again while it
                // sends.
                LastResult = await Core.SendDue(json => MetricsCore.Post(http, url, json),
                                                () => On);
            }
            finally { _sending = false; }
            // If SendDue throws, the finally still clears _sending but this save is skipped and
            // the exception goes to the caller.
            Save();
            return LastResult;
        }

        private static void NoteUpdates()
        {
            // The status file is read on every tick and left in place.
            try { if (File.Exists(UpdateStatusFile)) Core.NoteUpdateStatus(File.ReadAllText(UpdateStatusFile, Encoding.UTF8)); }
            catch { }
            try
            {
                if (!File.Exists(UpdateFailFile)) return;
                Core.NoteUpdateFailures(File.ReadAllText(UpdateFailFile, Encoding.UTF8));
                // The failures file is deleted only after it has been noted, so the same failures
                // are not counted twice. If noting throws, the file stays and is read again next
                // tick.
                File.Delete(UpdateFailFile);
            }
            catch { }
        }

        private static void Sample()
        {
            try
            {
                // Runs as a main-thread job, since screen, reserve and language values come from
                // game and UI state.
                int w = UnityEngine.Screen.width;
                Core.SetState("screen", MetricsCore.ScreenBand(w));
                Core.SetState("reserve", MetricsCore.ReserveState(
                    Plugin.ReserveSpace.Value, ChatReserve.PlanNow(null).Make));
                Core.SetState("game_lang", Lang.Game);
                Core.SetState("ui_lang", Lang.Ui);
            }
            catch { }
        }

        private static void Save()
        {
            try
            {
                lock (SaveLock)
                {
                    Directory.CreateDirectory(Dir);
                    var tmp = StateFile + ".tmp";
                    // Written without a BOM to a temp file, then moved over the state file so the
                    // old file is replaced in one step rather than left half-written. Any failure
                    // is swallowed and the previous file stays.
                    File.WriteAllText(tmp, Core.Save(), new UTF8Encoding(false));
                    File.Move(tmp, StateFile, true);
                }
            }
            catch { }
        }

        // Loopback routes for the UI service
        internal static string Route(string path, Dictionary<string, string> q)
        {
            switch (path)
            {
                case "/metrics/add":
                    return Json.Ok(new Dictionary<string, object> {
                        { "on", On }, { "accepted", Core.AddFromService(q.TryGetValue("c", out string v) ? v : "") }});
                case "/metrics/state":
                    var st = Core.Snapshot();
                    st["on"] = On;
                    st["last"] = LastResult;
                    st["noticePending"] = Core.NoticePending();
                    st["canSend"] = Core.CanSend(false);
                    return Json.Ok(st);
                case "/metrics/send":
                    // The service thread blocks for up to 30 seconds. After a timeout the send
                    // keeps running, and its outcome only shows up in LastResult.
                    var task = Task.Run(() => Tick(true));
                    if (!task.Wait(30000)) return Json.Err("send timed out");
                    return Json.Ok(new Dictionary<string, object> {
                        { "result", task.Result }, { "on", On }});
                default:
                    return Json.Err("unknown route " + path);
            }
        }

        // Counts the plugin's own errors and warnings
        private sealed class CountingListener : BepInEx.Logging.ILogListener
        {
            public BepInEx.Logging.LogLevel LogLevelFilter =>
                BepInEx.Logging.LogLevel.Fatal | BepInEx.Logging.LogLevel.Error | BepInEx.Logging.LogLevel.Warning;

            public void LogEvent(object sender, BepInEx.Logging.LogEventArgs e)
            {
                try
                {
                    // Only the plugin's own log source is counted; other plugins' warnings are
                    // ignored.
                    if (e.Source != Plugin.L) return;
                    // Error or Fatal counts as plugin_error; a warning counts only when neither
                    // bit is set.
                    if ((e.Level & (BepInEx.Logging.LogLevel.Error | BepInEx.Logging.LogLevel.Fatal)) != 0)
                        Metrics.Core.Count("plugin_error");
                    else if ((e.Level & BepInEx.Logging.LogLevel.Warning) != 0)
                        Metrics.Core.Count("plugin_warning");
                }
                catch { }       // a broken/unloaded counter must not break any other log listener
            }

            public void Dispose() { }
        }
    }
}

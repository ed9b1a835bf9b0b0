using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

// Whether a newer plugin version is out, and opening the update window that installs it.

namespace FmLlm;

/// <summary>
/// Shared between the game's thread and background tasks, so the fields read by both are volatile.
/// </summary>
static class Updater
{
    public static string DisplayNotes => UpdateLogic.SelectNotes(Notes, NotesEn, Lang.En);

    // Set (from another thread) when a fresh state should reach the open panel.
    public static volatile bool Dirty;

    // Set when this run learns of a newer version for the first time, so the app can speak once about it.
    // Read from the game's thread.
    public static volatile bool AnnouncePending;

    // Whether that first news came from the check at start-up. Set before AnnouncePending, read with it.
    public static volatile bool AnnounceFromStartup;

    public static volatile bool LatestImportant;

    /// <summary>
    /// Set by StartupCheck as soon as it schedules a check, so AutoCheckOnce then does nothing.
    /// </summary>
    static bool _autoChecked;
    /// <summary>
    /// Keeps the announcement to once per run, even when later checks find the newer version again.
    /// </summary>
    static bool _announced;

    static readonly object _checkLock = new();

    static volatile string _errMsg;
    static volatile bool _errTimeout;
    static volatile bool _errUnsigned;

    /// <summary>
    /// When several flags are set, the rejected-list message wins over the timeout message.
    /// </summary>
    public static string Error
        => _errMsg is null ? ""
          : _errUnsigned ? Lang.T("更新清单不对（签名对不上或格式不对），已忽略：不会提示也不会装它",
                                  "The update list is not right (its signature doesn't match, or it is malformed) and was ignored: nothing is offered or installed")
          : _errTimeout ? Lang.T("连不上更新服务器（超时）", "Can't reach the update server (timed out)")
          : Lang.T("连不上更新服务器：" + _errMsg, "Can't reach the update server: " + _errMsg,
                   "업데이트 서버에 연결할 수 없습니다: " + _errMsg);

    /// <summary>
    /// Every write to this is followed by Dirty = true.
    /// </summary>
    public static volatile string State = ""; // "", "checking", "same", "newer", "error"
    public static volatile string Latest = "";
    public static volatile string Notes = "";
    public static volatile string NotesEn = "";

    public static string PluginDir
        => Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "";

    // null when this copy can be updated; otherwise the reason it can't.
    public static string? NotUpdatable()
    {
        try
        {
            var serviceDir = Plugin.ServiceDir.Value;
            if (!File.Exists(Path.Combine(serviceDir, "version.txt")))
                return Lang.T("开发环境（对话服务不是用安装包装的），不自动更新",
                              "Developer setup (the chat service wasn't installed from the package), so no automatic updates");
            if (Directory.GetFiles(serviceDir, "test_*.py").Length > 0
                || Directory.Exists(Path.Combine(serviceDir, "fixtures")))
                return Lang.T("开发环境（对话服务文件夹里有测试文件），不自动更新",
                              "Developer setup (test files in the chat service folder), so no automatic updates");
            if (!File.Exists(Path.Combine(PluginDir, "installed.txt")))
                return Lang.T("开发环境（插件不是用安装包装的），不自动更新",
                              "Developer setup (the plugin wasn't installed from the package), so no automatic updates");
            if (!File.Exists(Path.Combine(serviceDir, "update.bat")))
                return Lang.T("找不到 update.bat：请用安装包重新装一次",
                              "update.bat not found: please reinstall from the package");
            return null;
        }
        catch (Exception e)
        {
            return Lang.T("检查安装方式失败：", "Couldn't check how this copy was installed: ") + e.Message;
        }
    }

    // The version a previous update recorded in update-status.json when it is newer than this copy; otherwise empty.
    public static string Pending()
    {
        try
        {
            var file = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "FM-LLM", "update-status.json");
            if (!File.Exists(file))
                return "";
            var json = JsonNode.Parse(File.ReadAllText(file, System.Text.Encoding.UTF8)) as JsonObject;
            var to = json?["to"]?.GetValue<string>() ?? "";
            // A recorded version at or below this copy counts as already installed. For example,
            // "0.30.18" is returned but "0.30.17" gives "". A missing or non-string "to" also
            // gives "".
            return Newer(to, Plugin.Version) ? to : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Compares each part as a number, so "0.30.9" is older than "0.30.17". If either side doesn't
    /// parse, this is false, so an unreadable version never counts as newer.
    /// </summary>
    public static bool Newer(string a, string b)
        => Version.TryParse(a, out var va) && Version.TryParse(b, out var vb) && va > vb;

    public static void StartupCheck()
    {
        UpdateFlow.Init();
        // Three settings decide whether there is a start-up check at all.
        if (!UpdateLogic.CheckAtStart(Plugin.NotifyUpdates.Value, UpdateFlow.AutoUpdate.Value, Plugin.Heartbeat.Value))
            return;
        _autoChecked = true;
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(20));
            Check(startup: true);
        });
    }

    public static void StartHeartbeat() => Task.Run(Beat);

    // Every five minutes, while the player has opted in, one request to the update server's ping address.
    static async Task Beat()
    {
        await Task.Delay(TimeSpan.FromSeconds(30));
        using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("fm-llm/" + Plugin.Version);
        var failures = 0;
        while (true)
        {
            // The setting is read on every pass, so turning it off stops the pings but not the
            // loop.
            if (Plugin.Heartbeat.Value) try
            {
                // Only whether the server answered matters. Error status codes don't throw here,
                // so they aren't counted as failures.
                using var resp = await http.GetAsync(Plugin.UpdateUrl.Value.TrimEnd('/') + "/ping");
                failures = 0;
            }
            catch (Exception e)
            {
                // Only the first failure in a row is logged.
                if (failures++ == 0) Plugin.L.LogInfo("Heartbeat: " + e.Message);
            }
            await Task.Delay(TimeSpan.FromMinutes(5));
        }
    }

    // Called from the game's thread; only acts the first time per run.
    public static void AutoCheckOnce()
    {
        if (_autoChecked)
            return;
        _autoChecked = true;
        Check();
    }

    public static void Check() => Check(startup: false);

    public static void Check(bool startup)
    {
        // Stops a second check from starting while one is running.
        lock (_checkLock)
        {
            if (State == "checking")
                return;
            State = "checking";
        }
        Dirty = true;
        // The time query makes every URL different, so a cached copy of the list isn't returned.
        var url = Plugin.UpdateUrl.Value.TrimEnd('/') + "/latest.json?t=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        Task.Run(async () =>
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("fm-llm/" + Plugin.Version);
                // A list that can't be read or verified counts as an error, not as "same".
                var js = await http.GetStringAsync(url);
                var m = UpdateLogic.ParseLatest(js, out var reason);
                if (m is null)
                {
                    Plugin.L.LogWarning($"Update check: {reason} (ignored: no new version offered)");
                    // FormatException is what the catch below reads as a rejected list.
                    throw new FormatException(reason);
                }
                var (v, notes, notesEn, important) = (m.Version, m.Notes, m.NotesEn, m.Important);
                // These are written before State, so anything that sees "newer" also sees the
                // matching version and notes.
                Latest = v;
                Notes = notes;
                NotesEn = notesEn;
                LatestImportant = important;
                State = Newer(Latest, Plugin.Version) ? "newer" : "same";
                if (State == "newer" && !_announced)
                {
                    _announced = true;
                    // Written before AnnouncePending, so whoever sees the pending flag also reads
                    // the right source.
                    AnnounceFromStartup = startup;
                    AnnouncePending = true;
                }
            }
            catch (Exception e)
            {
                // Told apart so the panel can say whether the server was unreachable or the list was rejected.
                _errTimeout = e is TaskCanceledException;
                _errUnsigned = e is FormatException;
                _errMsg = e.Message;
                State = "error";
            }
            Dirty = true;
        });
    }

    // Opens the update window running update.bat. null when it was opened; otherwise the reason it wasn't.
    public static string? Start()
    {
        var not = NotUpdatable();
        if (not is not null) return not;

        // update.bat replaces the chat service's files, so it must not run while that service is still running.
        if (ChatPanel.ServiceAlive)
            return Lang.T("先关掉对话服务的黑色窗口，再点更新（更新要替换它的文件）",
                          "Close the chat service's black window first, then press Update (the update replaces its files)");
        try
        {
            var serviceDir = Plugin.ServiceDir.Value;
            var bat = Path.Combine(serviceDir, "update.bat");
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c start \"FM LLM - update\" \"{bat}\" --yes",
                WorkingDirectory = serviceDir,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // The update window is told which plugin folder it updates and which language to use.
            psi.Environment["FMLLM_PLUGIN_DIR"] = PluginDir;
            psi.Environment["FMLLM_UI_LANG"] = Lang.ConsoleUi;
            Process.Start(psi);
            Plugin.L.LogInfo($"Update window opened ({bat})");
            return null;
        }
        catch (Exception e)
        {
            return Lang.T("打不开更新窗口：", "Couldn't open the update window: ") + e.Message;
        }
    }

}

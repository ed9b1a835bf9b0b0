// The start, standing in for the loader (BepInEx) and the engine (Unity) outside the game: lays out
// a BepInEx-like folder under a run folder, points the plugin's outside addresses at stand-ins on
// 127.0.0.1, makes the Plugin and calls Load() as BepInEx does, then runs the engine's frames
// (UnityEngine.Engine.Frame: Time, schedules, MonoBehaviour.Update, layout) on its own thread,
// which is the game's main thread here.
using System.Collections.Concurrent;
using System.Diagnostics;
using BepInEx;
using StandIn.Native;
using UnityEngine;

namespace FmLlm.Host;

public sealed partial class GameHost
{
    /// The host's game actions, typed on its standard input as "name arg ...": each runs on the
    /// main thread and answers one line. Other files of the host add theirs.
    public static readonly Dictionary<string, Func<GameHost, string[], string>> Commands = new()
    {
        ["help"] = (_, _) => string.Join(" ", Commands.Keys.Order()),
        ["key"] = (h, a) =>
        {
            // Pressed for the next frame: "key F8" is F8 as the player presses it.
            if (a.Length < 1 || !Enum.TryParse<UnityEngine.InputSystem.Key>(a[0], true, out var k)) return "key <name>, e.g. key F8";
            Engine.PressKey(k);
            h.AfterFrame(() => Engine.ReleaseKey(k));
            return "pressed " + k;
        },
    };

    public const int FramesPerSecond = 60;

    public string RunDir { get; }
    public string GameDir => Path.Combine(RunDir, "game");
    public string ServiceDir => Path.Combine(RunDir, "service");
    public string HomeDir => Path.Combine(RunDir, "home");
    public string ConfigFile => Path.Combine(Paths.ConfigPath, "fmllm.core.cfg");
    public int BridgePort { get; }
    public int ServerPort { get; }

    public GameImage Game { get; private set; }

    private readonly ConcurrentQueue<Action> _onMain = new();
    private readonly ConcurrentQueue<Action> _afterFrame = new();
    private readonly ManualResetEventSlim _stopped = new(false);
    private volatile bool _stop;
    private readonly List<Process> _children = new();

    public GameHost(string runDir, int bridgePort = 18765, int serverPort = 18766)
    {
        RunDir = Path.GetFullPath(runDir);
        BridgePort = bridgePort;
        ServerPort = serverPort;
    }

    /// Lays out the folders, writes the first config, starts the stand-in server, loads the plugin
    /// and starts the frame loop.
    public void Start(bool startServer = true)
    {
        foreach (var d in new[] { GameDir, ServiceDir, HomeDir }) Directory.CreateDirectory(d);
        // The plugin keeps its own files under the user's home (FM-LLM/...); cmd.exe and
        // explorer.exe stand-ins lie beside the host.
        Environment.SetEnvironmentVariable("HOME", HomeDir);
        Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + ":" + Environment.GetEnvironmentVariable("PATH"));
        Paths.SetPaths(GameDir);
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        // First start: the addresses the config names point at this machine; Load adds the rest
        // of the settings with their defaults. Later starts keep what the file holds.
        if (!File.Exists(ConfigFile))
            File.WriteAllText(ConfigFile,
                $"[Debug]\n\nBridgePort = {BridgePort}\n\n[Service]\n\nDir = {ServiceDir}\n\n" +
                $"[Update]\n\nUrl = http://127.0.0.1:{ServerPort}/\n");
        if (startServer) StartChild("Server.dll", ServerPort.ToString(), Path.Combine(RunDir, "server"));

        // The game's module and its people in memory.
        Game = GameImage.Load(RunDir, Path.Combine(AppContext.BaseDirectory, "people.json"));

        Engine.SetScreen(1920, 1080);
        Engine.SetDevices(keyboard: true, mouse: true);
        Engine.SetVersions("24.0.0", "2021.3.0f1");
        Engine.CreatePanel("MainUIDocument");
        // The parts of the stand-in game and its surroundings, each in its own file of the host.
        SetUpService();
        SetUpScreens();
        SetUpSite();
        SetUpLanguage();

        var main = new Thread(Loop) { Name = "main", IsBackground = true };
        var loaded = new ManualResetEventSlim(false);
        _onMain.Enqueue(() =>
        {
            // BepInEx makes the plugin's class and calls Load once, on the main thread.
            new Plugin().Load();
            loaded.Set();
        });
        main.Start();
        loaded.Wait();
    }

    /// Runs work on the main thread before the next frame and waits for it.
    public T OnMain<T>(Func<T> work)
    {
        T result = default;
        Exception error = null;
        using var done = new ManualResetEventSlim(false);
        _onMain.Enqueue(() =>
        {
            try { result = work(); } catch (Exception e) { error = e; }
            done.Set();
        });
        done.Wait();
        if (error != null) throw error;
        return result;
    }

    /// Runs one command line on the main thread and gives its answer.
    public string Command(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return "";
        if (!Commands.TryGetValue(words[0], out var cmd)) return "unknown command; help lists them";
        return OnMain(() => cmd(this, words[1..]));
    }

    /// Runs work on the main thread after the next frame (e.g. letting go of a key).
    public void AfterFrame(Action work) => _afterFrame.Enqueue(work);

    private void Loop()
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (!_stop)
        {
            while (_onMain.TryDequeue(out var a)) a();
            double now = clock.Elapsed.TotalSeconds;
            Engine.Frame((float)(now - last));
            last = now;
            while (_afterFrame.TryDequeue(out var a)) a();
            double wait = 1.0 / FramesPerSecond - (clock.Elapsed.TotalSeconds - now);
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        Engine.Shutdown();
        _stopped.Set();
    }

    partial void SetUpService();
    partial void SetUpScreens();
    partial void SetUpSite();
    partial void SetUpLanguage();

    /// Starts a stand-in program that lies beside the host; it is stopped with the host.
    public Process StartChild(string dll, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi);
        lock (_children) _children.Add(p);
        return p;
    }

    public void Stop()
    {
        _stop = true;
        _stopped.Wait(5000);
        lock (_children)
            foreach (var p in _children)
                try { if (!p.HasExited) p.Kill(true); } catch { }
    }
}

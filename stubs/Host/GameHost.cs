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

public sealed class GameHost
{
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
    private readonly ManualResetEventSlim _stopped = new(false);
    private volatile bool _stop;
    private Process _server;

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
        if (startServer) StartServer();

        // The game's module and its people in memory.
        Game = GameImage.Load(RunDir, Path.Combine(AppContext.BaseDirectory, "people.json"));

        Engine.SetScreen(1920, 1080);
        Engine.SetDevices(keyboard: true, mouse: true);
        Engine.SetVersions("24.0.0", "2021.3.0f1");
        Engine.CreatePanel("MainUIDocument");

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
            double wait = 1.0 / FramesPerSecond - (clock.Elapsed.TotalSeconds - now);
            if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        }
        Engine.Shutdown();
        _stopped.Set();
    }

    private void StartServer()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "Server.dll");
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        foreach (var a in new[] { dll, ServerPort.ToString(), Path.Combine(RunDir, "server") }) psi.ArgumentList.Add(a);
        _server = Process.Start(psi);
    }

    public void Stop()
    {
        _stop = true;
        _stopped.Wait(5000);
        try { if (_server is { HasExited: false }) _server.Kill(true); } catch { }
    }
}

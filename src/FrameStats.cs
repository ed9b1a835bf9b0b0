using System;
using System.Collections.Generic;

namespace FmLlm;

/// <summary>Frame-time statistics over a window of seconds. Pure functions over the frame deltas — no Unity, no interop type.</summary>
internal sealed class FrameStatsCore
{
    public bool On;
    public int WindowSeconds = 10;

    private float _max, _sum;
    private int _slow, _frames;

    /// <summary>Feed one frame's unscaled delta; once the window elapses return its line and start the next.</summary>
    public string? Frame(float dt)
    {
        // While off, nothing accumulates, and counts from before stay until the window completes
        // or Reset.
        if (!On) return null;
        _frames++;
        // A frame over 100 ms counts as slow.
        if (dt > 0.1f) _slow++;
        if (dt > _max) _max = dt;
        _sum += dt;
        // The window is summed frame time, not wall-clock time. It closes on the frame that brings
        // the sum to WindowSeconds; at 60 fps, 10 s is about 600 frames. A window of 0 or less
        // emits a line every frame.
        if (_sum < WindowSeconds) return null;
        var line = Line();
        _max = _sum = 0f;
        _slow = _frames = 0;
        return line;
    }

    public Dictionary<string, object?> Snapshot() => new() { ["on"] = On, ["windowSeconds"] = WindowSeconds, ["frames"] = _frames, ["maxMs"] = Math.Round(_max * 1000.0, 1), ["slowFrames"] = _slow };
    public Dictionary<string, object?> Reset() { _max = _sum = 0f; _slow = _frames = 0; return Snapshot(); }

    private string Line() => $"frame stats ({_sum:0.0}s): {_frames} frames, max {_max * 1000:0}ms, {_slow} over 100ms ({(_frames == 0 ? 0 : _sum * 1000 / _frames):0.0}ms avg)";
}

/// <summary>The plugin side: follows the config settings, feeds each frame to the core and logs one line per window when on.</summary>
internal static class FrameStats
{
    internal static readonly FrameStatsCore Core = new();

    internal static bool On => Core.On;

    internal static void Init()
    {
        Core.WindowSeconds = Plugin.FrameStatsSeconds.Value;
        Core.On = Plugin.FrameStatsOn.Value;
        // A new length applies to the window already in progress.
        Plugin.FrameStatsSeconds.SettingChanged += (_, _) => Core.WindowSeconds = Plugin.FrameStatsSeconds.Value;
        Plugin.FrameStatsOn.SettingChanged += (_, _) => { Core.On = Plugin.FrameStatsOn.Value; Announce(); };
        Announce();
    }

    private static void Announce()
    {
        if (Core.On) Plugin.L.LogInfo($"FrameStats on: one line every {Core.WindowSeconds} s; GET /debug/frames (?reset=1) on the bridge");
    }

    internal static void EndFrame(float unscaledDeltaTime)
    {
        var line = Core.Frame(unscaledDeltaTime);
        if (line != null) Plugin.L.LogInfo(line);
    }

    internal static string Route(Dictionary<string, string> q)
    {
        var reset = q.TryGetValue("reset", out var r) && r == "1";
        return Runner.RunOnMain(() => Json.Ok(reset ? Core.Reset() : Core.Snapshot()), 10000);
    }
}

/*
 * Keeps a shared FrameStatsCore in step with the two config entries, feeds it each frame's
 * unscaled delta time, and logs whatever line it hands back. The debug route reads or resets the
 * same core through the main-thread runner.
 */
using System;
using System.Collections.Generic;

namespace FmLlm;

/// <summary>The plugin side: follows the config settings, feeds each frame to the core and logs one line per window when on.</summary>
internal static class FrameStats
{
    internal static readonly FrameStatsCore Core = new();

    internal static bool On => Core.On;

    internal static void Init()
    {
        Core.WindowSeconds = Plugin.FrameStatsSeconds.Value;
        Core.On = Plugin.FrameStatsOn.Value;
        Plugin.FrameStatsSeconds.SettingChanged += (_, _) => Core.WindowSeconds = Plugin.FrameStatsSeconds.Value;
        // Only turning the switch re-announces; changing the window length updates the core
        // silently.
        Plugin.FrameStatsOn.SettingChanged += (_, _) => { Core.On = Plugin.FrameStatsOn.Value; Announce(); };
        Announce();
    }

    private static void Announce()
    {
        if (Core.On) Plugin.L.LogInfo($"FrameStats on: one line every {Core.WindowSeconds} s; GET /debug/frames (?reset=1) on the bridge");
    }

    internal static void EndFrame(float unscaledDeltaTime)
    {
        // A null result means there is nothing to log this frame.
        var line = Core.Frame(unscaledDeltaTime);
        if (line != null) Plugin.L.LogInfo(line);
    }

    internal static string Route(Dictionary<string, string> q)
    {
        // Only the exact value "1" resets; any other value just takes a snapshot.
        var reset = q.TryGetValue("reset", out var r) && r == "1";
        return Runner.RunOnMain(() => Json.Ok(reset ? Core.Reset() : Core.Snapshot()), 10000);
    }
}

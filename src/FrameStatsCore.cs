/*
 * Collects frame-time and timed-work statistics in windows of game time plus a running total. Each
 * Frame call adds the frame time to the current window and the total; once the current window
 * reaches WindowSeconds it becomes Last, a fresh one starts, and a one-line summary is returned.
 * Module and Route add durations into both the current window and the total under a name, and Wrap
 * times a route's work under the thread's CurrentPath. Turning On from off clears everything, and
 * Reset hands back a snapshot before clearing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;

namespace FmLlm;

internal sealed class FrameStatsCore
{
    // per-thread current route, read by Wrap when it wraps a route's work. ThreadStatic so a worker thread's
    // route never races the game thread's
    [ThreadStatic] internal static string CurrentPath;

    internal const int MaxRoutes = 64;
    internal const string OtherRoute = "(other)";
    internal const string NoPath = "(no path)";

    /// <summary>
    /// running count, sum and max in ms for one bucket; MaxMs starts at 0, so a bucket fed only
    /// zero or negative values reports a max of 0
    /// </summary>
    internal sealed class Agg
    {
        public long Count;
        public double SumMs, MaxMs;
        public void Add(double ms)
        {
            Count++;
            SumMs += ms;
            if (ms > MaxMs) MaxMs = ms;
        }
        public Dictionary<string, object> Snapshot() => new()
        {
            ["n"] = Count, ["sum_ms"] = R(SumMs), ["max_ms"] = R(MaxMs),
        };
    }

    /// <summary>
    /// Over50 and Over100 count frames strictly above each limit, so a 100 ms frame bumps Over50
    /// but not Over100
    /// </summary>
    internal sealed class Window
    {
        public long Frames, Over50, Over100;
        public double Seconds, MaxMs;
        public readonly Dictionary<string, Agg> Modules = new(), Routes = new();

        public void AddFrame(double dtSeconds)
        {
            double ms = dtSeconds * 1000.0;
            Frames++;
            Seconds += dtSeconds;
            if (ms > MaxMs) MaxMs = ms;
            if (ms > 50) Over50++;
            if (ms > 100) Over100++;
        }

        /// <summary>
        /// only an unseen key is redirected once the dictionary holds cap entries, and cap 0 means
        /// no limit; the first redirect adds OtherRoute as a new key, so with cap 64 the dictionary
        /// ends at 65 entries and every later new name joins that bucket
        /// </summary>
        public static void Add(Dictionary<string, Agg> d, string key, double ms, int cap)
        {
            if (!d.TryGetValue(key, out var a))
            {
                if (cap > 0 && d.Count >= cap) key = OtherRoute;
                if (!d.TryGetValue(key, out a)) d[key] = a = new();
            }
            a.Add(ms);
        }

        /// <summary>
        /// total time spent in module buckets this window, recomputed on each read
        /// </summary>
        public double OwnMs => Modules.Values.Sum(a => a.SumMs);

        /// <summary>
        /// fps is Frames over Seconds, e.g. 600 frames in 10 s gives 60; a window with no elapsed
        /// time reports 0 rather than dividing by zero
        /// </summary>
        public Dictionary<string, object> Snapshot() => new()
        {
            ["frames"] = Frames,
            ["seconds"] = R(Seconds),
            ["fps"] = Seconds > 0 ? R(Frames / Seconds) : 0.0,
            ["max_ms"] = R(MaxMs),
            ["over50"] = Over50,
            ["over100"] = Over100,
            ["own_ms"] = R(OwnMs),
            ["modules"] = Modules.OrderByDescending(kv => kv.Value.SumMs).ToDictionary(kv => kv.Key, kv => (object)kv.Value.Snapshot()),
            ["routes"] = Routes.OrderByDescending(kv => kv.Value.SumMs).ToDictionary(kv => kv.Key, kv => (object)kv.Value.Snapshot()),
        };
    }

    /// <summary>
    /// switching on from off wipes earlier windows so old data never mixes with new; turning off
    /// keeps the data readable
    /// </summary>
    public bool On
    {
        get => _on;
        set
        {
            if (value && !_on) Clear();
            _on = value;
        }
    }

    /// <summary>
    /// clamped so a window is never shorter than one second
    /// </summary>
    public int WindowSeconds { get => _windowSeconds; set => _windowSeconds = Math.Max(1, value); }
    internal Window Current => _cur;
    internal Window Last => _last;
    internal Window Total => _total;
    internal long Windows => _windows;

    // one frame tick. dtSeconds is the game's frame time. returns the finished window's log line when a window
    // closes, else null
    public string Frame(double dtSeconds)
    {
        if (!_on) return null;
        // NaN, infinite or negative frame times count as a zero-length frame, so Frames still
        // increments
        if (!double.IsFinite(dtSeconds) || dtSeconds < 0) dtSeconds = 0;
        _cur.AddFrame(dtSeconds);
        _total.AddFrame(dtSeconds);
        // closes on the first frame that brings Seconds to the window length, so it can overshoot;
        // with a 10 s window and 3 s frames it closes at 12 s with 4 frames
        if (_cur.Seconds < _windowSeconds) return null;
        _last = _cur;
        _cur = new();
        _windows++;
        return Line(_last);
    }

    // a timed module bucket under a caller-chosen name
    public void Module(string name, double ms)
    {
        if (!_on) return;
        // modules are uncapped, unlike routes
        Window.Add(_cur.Modules, name, ms, 0);
        Window.Add(_total.Modules, name, ms, 0);
    }

    // a timed route bucket; past MaxRoutes distinct paths the rest go under OtherRoute
    public void Route(string path, double ms)
    {
        if (!_on) return;
        // null or empty paths share the NoPath bucket
        path = string.IsNullOrEmpty(path) ? NoPath : path;
        Window.Add(_cur.Routes, path, ms, MaxRoutes);
        Window.Add(_total.Routes, path, ms, MaxRoutes);
    }

    // wraps a route's build func: times the work and buckets it under the thread's current route at wrap time.
    // hands the work back unwrapped when off
    public Func<string> Wrap(Func<string> work)
    {
        if (!_on || work == null) return work;
        // captured now, so the work is billed to the route current when it was wrapped, even if it
        // runs later or on another thread
        var path = CurrentPath;
        return () =>
        {
            var t0 = Stopwatch.GetTimestamp();
            try
            {
                return work();
            }
            finally
            {
                // runs even when the work throws; Route checks On again here, so nothing is
                // recorded if stats were switched off meanwhile
                Route(path, Ms(t0));
            }
        };
    }

    // elapsed ms since a Stopwatch.GetTimestamp() value
    public static double Ms(long t0) => (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;

    public Dictionary<string, object> Snapshot() => new()
    {
        ["on"] = _on,
        ["window_s"] = _windowSeconds,
        ["windows"] = _windows,
        ["last"] = _last?.Snapshot(),
        ["current"] = _cur.Snapshot(),
        ["total"] = _total.Snapshot(),
    };

    public Dictionary<string, object> Reset()
    {
        // snapshot is taken before Clear so the caller gets the data being discarded; On is left
        // as it is
        var snap = Snapshot();
        Clear();
        return snap;
    }

    private void Clear()
    {
        _cur = new();
        _last = null;
        _total = new();
        _windows = 0;
    }

    public static string Line(Window w)
    {
        // invariant culture keeps a dot as the decimal mark in the log line
        var c = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("FrameStats: ");
        sb.Append(w.Seconds.ToString("0.0", c)).Append("s ");
        sb.Append(w.Frames).Append("f ");
        double fps = w.Seconds > 0 ? w.Frames / w.Seconds : 0;
        sb.Append(fps.ToString("0.0", c)).Append("fps max ");
        sb.Append(w.MaxMs.ToString("0.0", c)).Append("ms >50:");
        sb.Append(w.Over50).Append(" >100:").Append(w.Over100).Append(" | own ");
        sb.Append(w.OwnMs.ToString("0.0", c)).Append("ms:");
        // each module prints as name sum/max, largest sum first
        foreach (var kv in w.Modules.OrderByDescending(kv => kv.Value.SumMs))
            sb.Append(' ').Append(kv.Key).Append(' ').Append(kv.Value.SumMs.ToString("0.0", c)).Append('/').Append(kv.Value.MaxMs.ToString("0.0", c));
        sb.Append(" | routes:");
        if (w.Routes.Count == 0) sb.Append(" none");
        // each route prints as name, call count with x, then sum/max
        foreach (var kv in w.Routes.OrderByDescending(kv => kv.Value.SumMs))
            sb.Append(' ').Append(kv.Key).Append(' ').Append(kv.Value.Count).Append("x ").Append(kv.Value.SumMs.ToString("0.0", c)).Append('/').Append(kv.Value.MaxMs.ToString("0.0", c));
        return sb.ToString();
    }

    private static double R(double v) => Math.Round(v, 2);
    private volatile bool _on;
    private Window _last;
    private long _windows;
    private int _windowSeconds = 10;
    private Window _cur = new(), _total = new();
}

// Stand-in for BepInEx.Logging: log sources, the Logger that hands every log event to the
// listeners in Logger.Listeners, and the two built-in listeners (console and LogOutput.log).
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug,
}

public interface ILogSource
{
    string SourceName { get; }
}

public interface ILogListener : IDisposable
{
    LogLevel LogLevelFilter { get; }
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public sealed class LogEventArgs : EventArgs
{
    public object Data { get; }
    public LogLevel Level { get; }
    public ILogSource Source { get; }

    public LogEventArgs(object data, LogLevel level, ILogSource source) { Data = data; Level = level; Source = source; }

    public override string ToString() => $"[{Level,-7}:{Source?.SourceName,10}] {Data}";
}

/// The listeners every log event goes to; safe to change while other threads log.
public sealed class LogListenerCollection : Collection<ILogListener>
{
    private readonly object _lock = new();

    internal ILogListener[] Snapshot() { lock (_lock) return this.ToArray(); }
    protected override void InsertItem(int index, ILogListener item) { lock (_lock) base.InsertItem(index, item); }
    protected override void SetItem(int index, ILogListener item) { lock (_lock) base.SetItem(index, item); }
    protected override void RemoveItem(int index) { lock (_lock) base.RemoveItem(index); }
    protected override void ClearItems() { lock (_lock) base.ClearItems(); }
}

public static class Logger
{
    private static readonly object Lock = new();
    private static ConsoleLogListener _console;
    private static DiskLogListener _disk;

    public static LogListenerCollection Listeners { get; } = new();

    /// <summary>
    /// Creating a source here only constructs it; BepInEx's Logger.CreateLogSource also adds the
    /// source to Logger.Sources, which this stub does not have.
    /// </summary>
    public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);

    /// Adds the console listener and the disk listener for <BepInExRootPath>/LogOutput.log, once
    /// the paths are set; a new root moves the disk listener there.
    internal static void UseDefaultListeners()
    {
        if (Paths.BepInExRootPath == null) return;
        var file = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        lock (Lock)
        {
            if (_console == null) Listeners.Add(_console = new ConsoleLogListener());
            if (_disk?.FilePath == file) return;
            if (_disk != null) { Listeners.Remove(_disk); _disk.Dispose(); }
            Listeners.Add(_disk = new DiskLogListener(file));
        }
    }

    internal static void Dispatch(ILogSource source, LogLevel level, object data)
    {
        var args = new LogEventArgs(data, level, source);
        foreach (var l in Listeners.Snapshot())
            if ((l.LogLevelFilter & level) != 0) l.LogEvent(source, args);
    }

    internal static bool Wanted(LogLevel level)
    {
        foreach (var l in Listeners.Snapshot())
            if ((l.LogLevelFilter & level) != 0) return true;
        return false;
    }
}

/// <summary>
/// Of the per-level shortcuts this stub has only Info, Warning and Error besides Log, unlike
/// BepInEx's ManualLogSource, which also has LogFatal, LogMessage and LogDebug.
/// </summary>
public class ManualLogSource : ILogSource
{
    public string SourceName { get; }

    public ManualLogSource(string sourceName)
    {
        SourceName = sourceName;
        // Each new source installs the default listeners here, whereas BepInEx sets its listeners
        // up once at startup.
        Logger.UseDefaultListeners();
    }

    public void Log(LogLevel level, object data) => Logger.Dispatch(this, level, data);

    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogError(object data) => Log(LogLevel.Error, data);

    // For $"..." arguments: the text is built only when some listener takes the level.
    public void LogInfo([InterpolatedStringHandlerArgument("")] BepInExInfoLogInterpolatedStringHandler logHandler)
    { if (logHandler.Enabled) Log(LogLevel.Info, logHandler.ToString()); }
    public void LogWarning([InterpolatedStringHandlerArgument("")] BepInExWarningLogInterpolatedStringHandler logHandler)
    { if (logHandler.Enabled) Log(LogLevel.Warning, logHandler.ToString()); }
    public void LogError([InterpolatedStringHandlerArgument("")] BepInExErrorLogInterpolatedStringHandler logHandler)
    { if (logHandler.Enabled) Log(LogLevel.Error, logHandler.ToString()); }
}

/// Writes each event it takes to standard output.
public sealed class ConsoleLogListener : ILogListener
{
    /// <summary>
    /// The filter is fixed here; BepInEx takes the console's displayed levels from its own config.
    /// </summary>
    public LogLevel LogLevelFilter => LogLevel.All & ~LogLevel.Debug;
    public void LogEvent(object sender, LogEventArgs eventArgs) => Console.Out.WriteLine(eventArgs.ToString());
    public void Dispose() { }
}

/// Writes each event it takes to a log file, started afresh, one line per event, flushed at once.
public sealed class DiskLogListener : ILogListener
{
    private readonly object _lock = new();
    private StreamWriter _w;

    public string FilePath { get; }
    public LogLevel LogLevelFilter => LogLevel.All & ~LogLevel.Debug;

    public DiskLogListener(string filePath)
    {
        FilePath = filePath;
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        // The file is always truncated and every line is flushed at once, whereas BepInEx's disk
        // listener takes its append and flush behaviour from its config.
        var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        _w = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        lock (_lock) _w?.WriteLine(eventArgs.ToString());
    }

    public void Dispose()
    {
        lock (_lock) { _w?.Dispose(); _w = null; }
    }
}

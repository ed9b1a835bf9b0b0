// Stand-in for BepInEx.Core.Logging.Interpolation: the handlers the compiler uses for $"..."
// arguments of ManualLogSource.LogInfo/LogWarning/LogError. Each builds the text only when some
// listener takes its level.
using System.Runtime.CompilerServices;
using BepInEx.Logging;

namespace BepInEx.Core.Logging.Interpolation;

/// The text builder the three level handlers share.
public ref struct BepInExLogInterpolatedStringHandler
{
    private DefaultInterpolatedStringHandler _text;

    public bool Enabled { get; }

    public BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount, LogLevel level, out bool isEnabled)
    {
        Enabled = isEnabled = Logger.Wanted(level);
        _text = isEnabled ? new DefaultInterpolatedStringHandler(literalLength, formattedCount) : default;
    }

    /// <summary>
    /// Unlike BepInEx, whose handler ignores appends once Enabled is false, this stub passes them
    /// to the default handler even then; compiler-built calls skip them anyway once isEnabled comes
    /// out false.
    /// </summary>
    public void AppendLiteral(string s) => _text.AppendLiteral(s);
    public void AppendFormatted<T>(T value) => _text.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string format) => _text.AppendFormatted(value, format);
    public void AppendFormatted<T>(T value, int alignment) => _text.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string format) => _text.AppendFormatted(value, alignment, format);
    /// <summary>
    /// ToStringAndClear empties the text, so in this stub a second ToString gives an empty string,
    /// unlike BepInEx, whose StringBuilder-backed handler gives the same text each time.
    /// </summary>
    public override string ToString() => Enabled ? _text.ToStringAndClear() : "";
}

[InterpolatedStringHandler]
public ref struct BepInExInfoLogInterpolatedStringHandler
{
    private BepInExLogInterpolatedStringHandler _h;
    public bool Enabled => _h.Enabled;

    public BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount, ManualLogSource logSource, out bool isEnabled)
        => _h = new(literalLength, formattedCount, LogLevel.Info, out isEnabled);

    public void AppendLiteral(string s) => _h.AppendLiteral(s);
    public void AppendFormatted<T>(T value) => _h.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string format) => _h.AppendFormatted(value, format);
    public void AppendFormatted<T>(T value, int alignment) => _h.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string format) => _h.AppendFormatted(value, alignment, format);
    public override string ToString() => _h.ToString();
}

[InterpolatedStringHandler]
public ref struct BepInExWarningLogInterpolatedStringHandler
{
    private BepInExLogInterpolatedStringHandler _h;
    public bool Enabled => _h.Enabled;

    public BepInExWarningLogInterpolatedStringHandler(int literalLength, int formattedCount, ManualLogSource logSource, out bool isEnabled)
        => _h = new(literalLength, formattedCount, LogLevel.Warning, out isEnabled);

    public void AppendLiteral(string s) => _h.AppendLiteral(s);
    public void AppendFormatted<T>(T value) => _h.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string format) => _h.AppendFormatted(value, format);
    public void AppendFormatted<T>(T value, int alignment) => _h.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string format) => _h.AppendFormatted(value, alignment, format);
    public override string ToString() => _h.ToString();
}

[InterpolatedStringHandler]
public ref struct BepInExErrorLogInterpolatedStringHandler
{
    private BepInExLogInterpolatedStringHandler _h;
    public bool Enabled => _h.Enabled;

    public BepInExErrorLogInterpolatedStringHandler(int literalLength, int formattedCount, ManualLogSource logSource, out bool isEnabled)
        => _h = new(literalLength, formattedCount, LogLevel.Error, out isEnabled);

    public void AppendLiteral(string s) => _h.AppendLiteral(s);
    public void AppendFormatted<T>(T value) => _h.AppendFormatted(value);
    public void AppendFormatted<T>(T value, string format) => _h.AppendFormatted(value, format);
    public void AppendFormatted<T>(T value, int alignment) => _h.AppendFormatted(value, alignment);
    public void AppendFormatted<T>(T value, int alignment, string format) => _h.AppendFormatted(value, alignment, format);
    public override string ToString() => _h.ToString();
}

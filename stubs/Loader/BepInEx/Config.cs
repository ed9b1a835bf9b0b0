// Stand-in for BepInEx.Configuration: a ConfigFile that really reads and writes its .cfg file in
// BepInEx's plain text form ([Section], "## description", "# Setting type:", "# Default value:",
// "Key = value"), and the typed entries bound in it.
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigFile
{
    private readonly object _lock = new();
    private readonly BepInPlugin _owner;
    private readonly List<ConfigEntryBase> _entries = new();
    // Values read from the file for keys not bound yet: kept, bound later, and written back.
    private readonly Dictionary<(string Section, string Key), string> _orphans = new();

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    /// Binds a setting: the value in the file if there is one, else the default (then written).
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        lock (_lock)
        {
            var old = _entries.Find(e => e.Section == section && e.Key == key);
            if (old != null)
                return old as ConfigEntry<T> ?? throw new ArgumentException($"[{section}] {key} is already bound as {old.SettingType.Name}");
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            _entries.Add(entry);
            if (_orphans.Remove((section, key), out var text)) entry.SetText(text);
            if (SaveOnConfigSet) Save();
            return entry;
        }
    }

    /// Reads the file again; every bound entry found there takes the file's value, and those whose
    /// value changed raise SettingChanged (after all are read).
    public void Reload()
    {
        var changed = new List<ConfigEntryBase>();
        lock (_lock)
        {
            _orphans.Clear();
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[^1] == ']') { section = line[1..^1].Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) _orphans[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            foreach (var e in _entries)
                if (_orphans.Remove((e.Section, e.Key), out var text) && e.SetText(text)) changed.Add(e);
        }
        foreach (var e in changed) e.RaiseChanged();
    }

    /// Writes every bound entry (with its description, type and default) and every unbound value.
    public void Save()
    {
        lock (_lock)
        {
            var sb = new StringBuilder();
            if (_owner != null)
                sb.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
            var sections = _entries.Select(e => e.Section).Concat(_orphans.Keys.Select(k => k.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (var s in sections)
            {
                sb.Append('[').Append(s).Append("]\n\n");
                foreach (var e in _entries.Where(e => e.Section == s).OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(e.Description))
                        foreach (var d in e.Description.Replace("\r\n", "\n").Split('\n')) sb.Append("## ").Append(d).Append('\n');
                    sb.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(e.DefaultText).Append('\n');
                    sb.Append(e.Key).Append(" = ").Append(e.Text).Append("\n\n");
                }
                foreach (var o in _orphans.Where(o => o.Key.Section == s).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    sb.Append(o.Key.Key).Append(" = ").Append(o.Value).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
        }
    }

    /// An entry's value was set from code: the file is saved, then the entry's listeners run.
    internal void OnSet(ConfigEntryBase entry)
    {
        if (SaveOnConfigSet) Save();
        entry.RaiseChanged();
    }

    internal object Lock => _lock;
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; }
    internal string Section { get; }
    internal string Key { get; }
    internal string Description { get; }

    private protected ConfigEntryBase(ConfigFile file, string section, string key, string description)
    {
        ConfigFile = file; Section = section; Key = key; Description = description;
    }

    public abstract Type SettingType { get; }
    public event EventHandler SettingChanged;

    internal abstract string DefaultText { get; }
    internal abstract string Text { get; }
    /// Takes a value written in the file; true when the value changed. Text that doesn't parse
    /// leaves the value as it was.
    internal abstract bool SetText(string text);
    internal void RaiseChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _value;
    public T DefaultValue { get; }

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
        : base(file, section, key, description)
    {
        if (!CfgText.Supports(typeof(T))) throw new ArgumentException($"Settings of type {typeof(T).Name} are not supported");
        DefaultValue = _value = defaultValue;
    }

    /// Setting a different value saves the file and raises SettingChanged.
    public T Value
    {
        get => _value;
        set
        {
            lock (ConfigFile.Lock)
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
            }
            ConfigFile.OnSet(this);
        }
    }

    public override Type SettingType => typeof(T);
    internal override string DefaultText => CfgText.Format(DefaultValue);
    internal override string Text => CfgText.Format(_value);

    internal override bool SetText(string text)
    {
        if (!CfgText.TryParse(text, typeof(T), out var v)) return false;
        if (EqualityComparer<T>.Default.Equals(_value, (T)v)) return false;
        _value = (T)v;
        return true;
    }
}

/// How values are written in the file: invariant culture, lower-case booleans, and strings with
/// backslash, newline, carriage return and tab escaped so each value stays on its line.
internal static class CfgText
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static bool Supports(Type t) => t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(string);

    internal static string Format(object v) => v switch
    {
        bool b => b ? "true" : "false",
        string s => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"),
        IFormattable f => f.ToString(null, Inv),
        _ => "",
    };

    internal static bool TryParse(string text, Type t, out object value)
    {
        value = null;
        if (t == typeof(string)) { value = Unescape(text); return true; }
        if (t == typeof(bool) && bool.TryParse(text, out var b)) value = b;
        else if (t == typeof(int) && int.TryParse(text, NumberStyles.Integer, Inv, out var i)) value = i;
        else if (t == typeof(float) && float.TryParse(text, NumberStyles.Float, Inv, out var f)) value = f;
        return value != null;
    }

    // A backslash before anything other than \, n, r or t is kept as written (a hand-typed path).
    private static string Unescape(string s)
    {
        if (s.IndexOf('\\') < 0) return s;
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
            char n = s[i + 1];
            switch (n)
            {
                case '\\': sb.Append('\\'); i++; break;
                case 'n': sb.Append('\n'); i++; break;
                case 'r': sb.Append('\r'); i++; break;
                case 't': sb.Append('\t'); i++; break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}

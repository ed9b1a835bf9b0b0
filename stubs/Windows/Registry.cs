// Stands in for the Windows registry (Microsoft.Win32.Registry, RegistryKey) on Linux: string values
// kept in a JSON file, path from env FMLLM_REGISTRY_FILE (default ~/.fmllm/registry.json).
// File format: { "HKEY_CURRENT_USER\\Environment": { "NAME": "value", ... }, ... }; a key exists when
// its path is listed. Read on every call and replaced atomically on every write, so other processes
// (the dialogue service) can share it.
using System.Text.Json;

namespace Microsoft.Win32;

public enum RegistryValueKind { String = 1 }

public enum RegistryValueOptions { None = 0, DoNotExpandEnvironmentNames = 1 }

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", true);
}

public sealed class RegistryKey : IDisposable
{
    static readonly object Gate = new();
    readonly string _path;
    readonly bool _writable;

    internal RegistryKey(string path, bool writable) { _path = path; _writable = writable; }

    public override string ToString() => _path;

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var path = Sub(name);
        lock (Gate) return Load().ContainsKey(path) ? new RegistryKey(path, writable) : null;
    }

    /// <summary>
    /// Unlike Microsoft.Win32, which throws UnauthorizedAccessException when the parent key was not
    /// opened writable, this creates the subkey from a read-only key as well.
    /// </summary>
    public RegistryKey CreateSubKey(string name, bool writable)
    {
        var path = Sub(name);
        lock (Gate)
        {
            var all = Load();
            if (!all.ContainsKey(path)) { all[path] = Values(); Save(all); }
        }
        return new RegistryKey(path, writable);
    }

    public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options)
    {
        lock (Gate)
            return Load().TryGetValue(_path, out var v) && v.TryGetValue(name ?? "", out var s) ? s : defaultValue;
    }

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        ArgumentNullException.ThrowIfNull(value);
        Change(v => v[name ?? ""] = value.ToString() ?? "");
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        Change(v =>
        {
            if (!v.Remove(name) && throwOnMissingValue) throw new ArgumentException("No value exists with that name.", nameof(name));
        });
    }

    /// <summary>
    /// Disposing does nothing here, so the key keeps working afterwards; a real RegistryKey throws
    /// ObjectDisposedException once disposed.
    /// </summary>
    public void Dispose() { }

    string Sub(string name) => _path + "\\" + name.Trim('\\');

    void Change(Action<Dictionary<string, string>> edit)
    {
        if (!_writable) throw new UnauthorizedAccessException("Cannot write to the registry key.");
        lock (Gate)
        {
            var all = Load();
            if (!all.TryGetValue(_path, out var v)) throw new IOException("Illegal operation attempted on a registry key that has been marked for deletion.");
            edit(v);
            Save(all);
        }
    }

    static string FilePath => Environment.GetEnvironmentVariable("FMLLM_REGISTRY_FILE") is { Length: > 0 } p ? p
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fmllm", "registry.json");

    static Dictionary<string, string> Values() => new(StringComparer.OrdinalIgnoreCase);

    static Dictionary<string, Dictionary<string, string>> Load()
    {
        var all = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(FilePath)) return all;
        var read = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(FilePath));
        foreach (var (k, v) in read ?? new()) { var d = Values(); foreach (var (n, s) in v) d[n] = s; all[k] = d; }
        return all;
    }

    static void Save(Dictionary<string, Dictionary<string, string>> all)
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tmp, path, true);
    }
}

using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace FmLlm;

// One API key, in the CURRENT USER's environment block (HKCU\Environment) under
// the variable that the fmllm_custom provider names in "key_env". NEVER written
// to config.json. Reads the registry directly, not Environment.GetEnvironmentVariable:
// the process env block is copied at startup, so it would be stale right after a write.
// Values are read UNEXPANDED (DoNotExpandEnvironmentNames), so a %VAR% in the
// stored text is not silently expanded.
internal sealed class CustomKeyStore
{
    /// <summary>
    /// Every Get, Set and Delete clears it on entry, so it only describes the latest call.
    /// </summary>
    public string LastError = "";   // set by every Get/Set/Delete failure

    readonly string _name;
    /// <summary>
    /// The default must match CustomApi.KeyEnv, the name the slot writes as key_env.
    /// </summary>
    public CustomKeyStore(string name = "FMLLM_CUSTOM_KEY") => _name = name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static string? ReadRaw(string name)
    {
        using var env = Registry.CurrentUser.OpenSubKey("Environment", false);
        return env?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void WriteRaw(string name, string value)
    {
        // CreateSubKey opens the key, creating it when absent.
        using var env = Registry.CurrentUser.CreateSubKey("Environment", true)
            ?? throw new InvalidOperationException("can't open HKCU\\Environment for writing");
        env.SetValue(name, value, RegistryValueKind.String);   // REG_SZ, no expansion marker
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void DeleteRaw(string name)
    {
        using var env = Registry.CurrentUser.OpenSubKey("Environment", true);
        // A missing key or value isn't an error, so Delete returns true when there was nothing to
        // remove.
        env?.DeleteValue(name, false);
    }

    // registry I/O lives in its own NoInlining methods
    public string? Get()
    {
        try
        {
            LastError = "";
            string? v = ReadRaw(_name);
            // An empty stored value counts as not set.
            return string.IsNullOrEmpty(v) ? null : v;
        }
        catch (Exception e)
        {
            LastError = e.GetType().Name + ": " + e.Message;
            return null;
        }
    }

    public bool Has() => Get() != null;

    // a saved key that also passes the key-shape check
    public bool HasUsable() => Get() is { } k && KeyCheck.Judge(k, null) == KeyCheck.State.Ok;

    public bool Set(string key)
    {
        // Only emptiness is checked here, not the key's shape.
        if (string.IsNullOrEmpty(key))
        {
            LastError = "empty key";
            return false;
        }
        try
        {
            LastError = "";
            WriteRaw(_name, key);
            return true;
        }
        catch (Exception e)
        {
            LastError = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    public bool Delete()
    {
        try
        {
            LastError = "";
            DeleteRaw(_name);
            return true;
        }
        catch (Exception e)
        {
            LastError = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Identifies a saved key without revealing it: its length plus the first 4 bytes of the
    /// SHA-256 of its UTF-8 form as 8 lowercase hex digits, e.g. "len 51, sha256 1a2b3c4d". A
    /// missing, empty or unreadable key gives "not set".
    /// </summary>
    public string Fingerprint()
    {
        string? k = Get();
        if (k == null)
        {
            return "not set";
        }
        using var sha = System.Security.Cryptography.SHA256.Create();
        byte[] h = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(k));
        return $"len {k.Length}, sha256 {BitConverter.ToString(h, 0, 4).Replace("-", "").ToLowerInvariant()}";
    }
}

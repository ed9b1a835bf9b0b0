// Stand-in for BepInEx.Unity.IL2CPP.BasePlugin, the base of an IL2CPP plugin.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx.Unity.IL2CPP;

/// A plugin's base: its log source (named after the plugin) and its config file
/// (<ConfigPath>/<GUID>.cfg), both made from the class's BepInPlugin attribute.
public abstract class BasePlugin
{
    public ManualLogSource Log { get; }
    public ConfigFile Config { get; }

    protected BasePlugin()
    {
        var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
            ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute");
        if (Paths.ConfigPath == null) throw new InvalidOperationException("Paths.SetPaths has not been called");
        Log = Logger.CreateLogSource(meta.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
    }

    public abstract void Load();
}

// Stand-in for BepInEx's BepInPlugin attribute and Paths, the folders of a BepInEx install, which
// the host sets.
using BepInEx.Logging;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BepInPlugin : Attribute
{
    public string GUID { get; }
    public string Name { get; }
    public Version Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.GUID = GUID;
        this.Name = Name;
        this.Version = System.Version.TryParse(Version, out var v) ? v : null;
    }
}

/// The folders of a BepInEx install. The host calls SetPaths with the game's folder; the rest
/// are laid out under it the way BepInEx lays them out.
public static class Paths
{
    public static string GameRootPath { get; private set; }
    public static string BepInExRootPath { get; private set; }
    public static string ConfigPath { get; private set; }
    public static string PluginPath { get; private set; }

    public static void SetPaths(string gameRoot)
    {
        GameRootPath = Path.GetFullPath(gameRoot);
        BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
        ConfigPath = Path.Combine(BepInExRootPath, "config");
        PluginPath = Path.Combine(BepInExRootPath, "plugins");
        Logger.UseDefaultListeners();
    }
}

// Stands in for the game's language file: on its first start the game writes the language it runs
// in (English, or what the host is told with --game-language=NAME) to current_language.xml in a
// profile folder of its preferences, under the user's local application data. "language NAME" is
// the player choosing another language in the game's preferences: the game writes the file again.
namespace FmLlm.Host;

public sealed partial class GameHost
{
    /// The game's language on a first start (or whenever the host is told one).
    public string GameLanguage { get; init; }

    // The local application data folder is made when missing (on Windows it always exists). The
    // preferences folder is the one the plugin's Lang looks in: its names are the string constants
    // that Lang.Refresh joins up to "Preferences", read from its code so that they stand nowhere else.
    static string LanguageFile => Path.Combine([
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        .. PrefsFolders(), "profile", "current_language.xml"]);

    static string[] PrefsFolders()
    {
        var refresh = typeof(Lang).GetMethod("Refresh", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        var il = refresh.GetMethodBody().GetILAsByteArray();
        var strings = new List<string>();
        // ldstr (0x72) with a user-string token (0x70......).
        for (int i = 0; i + 4 < il.Length; i++)
            if (il[i] == 0x72 && il[i + 4] == 0x70) strings.Add(refresh.Module.ResolveString(BitConverter.ToInt32(il, i + 1)));
        int at = strings.IndexOf("Preferences");
        return strings.GetRange(at - 2, 3).ToArray();
    }

    partial void SetUpLanguage()
    {
        Commands["language"] = (_, a) => a.Length < 1 ? "language <name>, e.g. language Chinese" : WriteLanguage(string.Join(' ', a));
        if (GameLanguage != null || !File.Exists(LanguageFile)) WriteLanguage(GameLanguage ?? "English");
    }

    static string WriteLanguage(string name)
    {
        var file = LanguageFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<language value=\"{name}\"/>\n");
        return "game language " + name;
    }
}

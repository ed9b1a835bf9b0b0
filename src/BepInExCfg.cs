namespace FmLlm;

/// BepInEx console config: reads the Enabled key of the [Logging.Console] section.
internal static class BepInExCfg
{
    /// "true"/"false" for the [Logging.Console] Enabled key; "unknown" if the section or key is absent.
    public static string ConsoleEnabled(string cfgText)
    {
        if (string.IsNullOrEmpty(cfgText)) return "unknown";
        bool inSection = false;
        foreach (var raw in cfgText.Split('\n'))
        {
            // Trim also removes the '\r' left by splitting on '\n', and the BOM is stripped so a
            // first-line header still matches.
            var line = raw.Trim().TrimStart('\uFEFF');
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
            if (line[0] == '[')
            {
                // Every header resets inSection, so Enabled keys under other sections are ignored.
                inSection = string.Equals(line.TrimEnd(), "[Logging.Console]", System.StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inSection) continue;
            int eq = line.IndexOf('=');
            // Skips lines with no '=' and lines whose key would be empty.
            if (eq <= 0) continue;
            if (!string.Equals(line.Substring(0, eq).Trim(), "Enabled", System.StringComparison.OrdinalIgnoreCase))
                continue;
            var val = line.Substring(eq + 1).Trim();
            if (string.Equals(val, "true", System.StringComparison.OrdinalIgnoreCase)) return "true";
            if (string.Equals(val, "false", System.StringComparison.OrdinalIgnoreCase)) return "false";
            // The first Enabled key decides; a value other than true/false ends the search with
            // "unknown".
            return "unknown";
        }
        return "unknown";
    }

    /// Whole-file reader for [Logging.Console] Enabled; "unknown" if the file is unreadable or the key is absent.
    public static string ConsoleEnabledAt(string path)
    {
        // A missing file and a read error both give "unknown".
        try { return System.IO.File.Exists(path) ? ConsoleEnabled(System.IO.File.ReadAllText(path)) : "unknown"; }
        catch { return "unknown"; }
    }
}

namespace FmLlm;

/// <summary>The home folder's tool shortcuts: each name resolves by which language's file
/// exists in the folder.</summary>
internal static class HomeToolNames
{
    public const string SetKeyZh = "设置API密钥.bat";
    public const string SetKeyEn = "Set API key.bat";
    public const string UninstallZh = "卸载.bat";
    public const string UninstallEn = "Uninstall.bat";

    /// <summary>
    /// The Chinese file wins when both exist; null when neither exists, so callers must handle
    /// having no shortcut.
    /// </summary>
    public static string Resolve(bool chineseExists, bool englishExists, string chineseName, string englishName)
        => chineseExists ? chineseName : (englishExists ? englishName : null);
}

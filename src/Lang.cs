/*
 * Tracks the game's language from the value attribute of current_language.xml and picks the
 * plugin's UI language from the plugin setting, that game language and the Windows UI language.
 * Game and GameRaw call Refresh on every read, which checks the file at most once every two
 * seconds. T chooses among the Chinese, English and Korean texts by Ui. The static constructor
 * gives LangKo a delegate reporting whether Ui is Korean.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace FmLlm;

/// <summary>The game's language, read from its preferences file, and the plugin's UI language.</summary>
static class Lang
{
    /// <summary>
    /// Stays "zh" until a file is read; a language not starting with chinese, english or korean
    /// becomes "other".
    /// </summary>
    static string _game = "zh";
    static string _gameRaw = "";
    static string? _file;
    static DateTime _stamp;
    static DateTime _nextCheck;
    /// <summary>
    /// -1 means Windows has not been asked yet; after the first read it holds 0 or 1 for good.
    /// </summary>
    static int _windowsChinese = -1;
    static int _windowsKorean = -1;
    static readonly Regex ValueRx = new("value=\"([^\"]+)\"");

    [DllImport("kernel32.dll")]
    static extern ushort GetUserDefaultUILanguage();

    static Lang()
    {
        LangKo.UiIsKo = () => Ko;
    }

    internal static string Game { get { Refresh(); return _game; } }
    internal static string GameRaw { get { Refresh(); return _gameRaw; } }
    internal static bool GameEn => Game != "zh";
    internal static bool GameKo => Game == "ko";

    internal static string Ui
    {
        get
        {
            var setting = Plugin.Language?.Value ?? "auto";
            var v = setting.Trim().ToLowerInvariant();
            // An explicit zh, en or ko setting wins; anything else, such as "auto", is left to
            // LangKo.UiFor.
            if (v == "zh" || v == "en" || v == "ko") return v;
            return LangKo.UiFor(setting, Game, WindowsChinese, WindowsKorean);
        }
    }

    internal static bool En => Ui != "zh";
    internal static bool Ko => Ui == "ko";

    // The console has no Korean texts of its own, so it shows English then.
    internal static string ConsoleUi => Ui == "ko" ? "en" : Ui;

    internal static string T(string zh, string en) => T(zh, en, null);

    internal static string T(string zh, string en, string? ko)
    {
        var ui = Ui;
        if (ui == "zh") return zh;
        // Korean falls back to LangKo's lookup of the English text, then to the English text
        // itself.
        if (ui == "ko") return ko ?? LangKo.Get(en) ?? en;
        return en;
    }

    // The primary language id of the Windows UI language: 0x04 is Chinese, 0x12 is Korean.
    internal static bool WindowsChinese
    {
        get
        {
            if (_windowsChinese < 0)
            {
                // The low ten bits of a language id are its primary language: 0x0804 & 0x3ff gives
                // 0x04, Chinese.
                try { _windowsChinese = (GetUserDefaultUILanguage() & 0x3ff) == 0x04 ? 1 : 0; }
                catch { _windowsChinese = 0; }
            }
            return _windowsChinese == 1;
        }
    }

    internal static bool WindowsKorean
    {
        get
        {
            if (_windowsKorean < 0)
            {
                // 0x0412 & 0x3ff gives 0x12, Korean.
                try { _windowsKorean = (GetUserDefaultUILanguage() & 0x3ff) == 0x12 ? 1 : 0; }
                catch { _windowsKorean = 0; }
            }
            return _windowsKorean == 1;
        }
    }

    /// <summary>Re-read the game's current_language.xml at most every two seconds, and only when it changed.</summary>
    static void Refresh()
    {
        var now = DateTime.UtcNow;
        if (now < _nextCheck) return;
        // This is set before the try, so a read that fails also waits two seconds before the next
        // attempt.
        _nextCheck = now.AddSeconds(2);
        try
        {
            if (_file == null || !File.Exists(_file))
            {
                var prefs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Sports Interactive", "Football Manager 27", "Preferences");
                // The most recently written profile folder that holds the file is chosen.
                _file = !Directory.Exists(prefs) ? null : new DirectoryInfo(prefs).GetDirectories()
                    .OrderByDescending(d => d.LastWriteTimeUtc)
                    .Select(d => Path.Combine(d.FullName, "current_language.xml"))
                    .FirstOrDefault(File.Exists);
                // Clearing the stamp makes the newly found file be read even if its write time
                // matches the old one.
                _stamp = default;
            }
            if (_file == null) return;
            var stamp = File.GetLastWriteTimeUtc(_file);
            if (stamp == _stamp) return;
            _stamp = stamp;
            var m = ValueRx.Match(File.ReadAllText(_file));
            if (!m.Success) return;
            var raw = m.Groups[1].Value.Trim().ToLowerInvariant();
            var game = raw.StartsWith("chinese") ? "zh" : raw.StartsWith("english") ? "en" : raw.StartsWith("korean") ? "ko" : "other";
            // Logging only on a change keeps repeated rereads quiet.
            if (game != _game || raw != _gameRaw)
                Plugin.L.LogInfo($"Game language: {raw} ({game}); plugin language {Plugin.Language?.Value ?? "auto"}");
            _game = game;
            _gameRaw = raw;
        }
        catch (Exception x) { Plugin.L.LogWarning("Game language: " + x.Message); }
    }
}

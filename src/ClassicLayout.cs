/*
 * Holds the settings key, default and per-language labels for the classic-layout switch, plus
 * small pure helpers that take the current switch and window state and return what to do. Callers
 * pass everything in; nothing here reads or changes the live window.
 */
using System.Collections.Generic;

namespace FmLlm;

/// <summary>The original single-column chat layout, behind a switch.</summary>
internal static class ClassicLayout
{
    internal const string ConfigSection = "UI";
    internal const string ConfigKey = "ClassicChat";
    internal const bool Default = false;
    internal const string ConfigDescription = "Use the original single-column chat layout (0.30.14 geometry: flush to the screen edge, square corners, left border only, no contacts list or avatars). Switching in game rebuilds the chat at once without losing the transcript or settings.";
    // The switch's label and hint in each language
    internal const string SwitchZh = "使用原来的聊天界面", SwitchEn = "Use the original chat window", SwitchKo = "원래 채팅창 사용";
    internal const string SwitchHintZh = "打开后聊天栏回到改版前的单栏样式：贴在屏幕边缘，没有名单和头像；随时可以切回新界面，聊天记录和设置都不会丢。马上生效。";
    internal const string SwitchHintEn = "Brings back the single-column chat from before the redesign: flush to the screen edge, without the contacts list or avatars. You can switch back at any time; the chat history and your settings are kept. Applies at once.";
    internal const string SwitchHintKo = "켜면 채팅창이 개편 전의 단일 열 모양으로 돌아가 화면 가장자리에 붙고, 명단과 프로필 사진은 표시되지 않습니다. 언제든 새 화면으로 다시 바꿀 수 있으며, 대화 기록과 설정은 그대로 유지됩니다. 바로 적용됩니다.";
    internal const string NotUsed = "classic layout: not used";

    /// <summary>
    /// Carries the outcome of CheckRebuild: whether to rebuild, which of the two changes caused it,
    /// and whether to leave the direct page.
    /// </summary>
    internal readonly struct RebuildPlan
    {
        public readonly bool Rebuild, LanguageChanged, ClassicChanged, LeaveDirect;
        public RebuildPlan(bool rebuild, bool languageChanged, bool classicChanged, bool leaveDirect)
        {
            Rebuild = rebuild; LanguageChanged = languageChanged; ClassicChanged = classicChanged; LeaveDirect = leaveDirect;
        }
    }
    /// <summary>What a settings or language change needs doing to the live window.</summary>
    internal static RebuildPlan CheckRebuild(bool hasColumn, bool classicNow, bool builtClassic, bool directNow, bool checkLanguage, string uiNow, string builtUi)
    {
        bool classicChanged = classicNow != builtClassic;
        bool langChanged = checkLanguage && uiNow != builtUi;
        // Computed before the column check, because the classic layout skips the direct route
        // whether or not the column exists yet.
        bool leaveDirect = classicNow && directNow;
        if (!hasColumn)
            // Not shown yet: the next open builds it fresh; only leaving the direct page still applies
            return new RebuildPlan(false, false, false, leaveDirect);
        // Example: classic switched on, column built, language unchanged gives Rebuild true,
        // ClassicChanged true, LanguageChanged false; with checkLanguage false a language
        // difference is ignored.
        return new RebuildPlan(classicChanged || langChanged, langChanged, classicChanged, leaveDirect);
    }

    /// <summary>The roster pictures are part of the restructured layout only</summary>
    internal static bool AvatarsWanted(bool classic) => !classic;
    internal static bool ContactsWanted(bool classic, bool contactsOpen, bool onPage, bool pageOpen)
        => !classic && ContactsCore.WantOpen(contactsOpen, onPage, pageOpen);
    /// <summary>
    /// Classic mode skips the contacts, own-contacts and direct routes; other paths, and any path
    /// in the new layout, go through.
    /// </summary>
    internal static bool SkipsRoute(string path, bool classic)
        => classic && (path == "/chat/contacts" || path == "/contacts/own" || path == "/chat/direct");
    /// <summary>
    /// An empty or null bind mode falls back to "page", and classic always reports "page".
    /// </summary>
    internal static string StateBindMode(bool classic, string bindMode)
        => classic ? "page" : string.IsNullOrEmpty(bindMode) ? "page" : bindMode;
    /// <summary>
    /// Classic reports no direct-talk state at all.
    /// </summary>
    internal static Dictionary<string, object>? StateDirect(bool classic, Dictionary<string, object>? direct)
        => classic ? null : direct;
}

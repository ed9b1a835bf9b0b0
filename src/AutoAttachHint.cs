namespace FmLlm;

/// The one-line notice that tells the player a talk joined the chat on its own and that the setting can turn that off.
internal static class AutoAttachHint
{
    /// <summary>
    /// Text quotes these labels inside its sentences; change both together.
    /// </summary>
    public const string LabelZh = "游戏找你谈话时自动接上聊天栏";
    public const string LabelEn = "Join the chat when the game starts a talk";
    public const string LabelKo = "게임이 대화를 시작하면 채팅 자동 연결";

    /// Said once per game launch.
    private static bool _said;

    /// The line if it has not been said yet this launch, otherwise null so callers can drop it in unchanged.
    public static string Take(bool en)
    {
        // The first call returns the line, and every later call returns null until Reset.
        if (_said) return null;
        _said = true;
        return Text(en);
    }

    /// <summary>
    /// A true en picks the English/Korean pair through LangKo.Pick; false gives Chinese.
    /// </summary>
    public static string Text(bool en) => en
        ? LangKo.Pick(
            "(Don't want the chat to join the talks the game starts? Preferences → \"AI Plugin\" tab → "
            + "switch off \"Join the chat when the game starts a talk\". The talk then goes on as in the game; "
            + "the chat opens only when you ask for it. This is said once per game launch.)",
            "(게임이 시작하는 대화마다 채팅이 자동으로 붙는 게 싫으신가요? 환경 설정 → \"AI 플러그인\" 탭 → "
            + "\"게임이 대화를 시작하면 채팅 자동 연결\" 옵션을 끄세요. 그러면 대화는 게임 원래 방식대로 진행되고, "
            + "채팅은 직접 열 때만 나타납니다. 이 안내는 게임을 켤 때마다 한 번만 표시됩니다.)")
        : "（不想让聊天栏自动接上游戏发起的谈话？偏好 → \"AI 插件\"标签 → 关掉\"游戏找你谈话时自动接上聊天栏\"，"
          + "之后这类谈话只按游戏原来的方式进行，聊天栏只在你自己打开时才出现。这句每次启动游戏只说一次）";

    /// <summary>
    /// The next Take returns the line again.
    /// </summary>
    public static void Reset() => _said = false;
}

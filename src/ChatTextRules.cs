/*
 * Sorts a chat notice into one of three colour kinds by matching its text against Chinese, English
 * and Korean phrase patterns, and separately breaks a run of bulleted items so each starts its own
 * line. NoteKind and BreakClauses share no state; the patterns are compiled once as static fields.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace FmLlm;

/// <summary>How a chat notice is coloured, and bulleted items broken onto lines of their own.</summary>
internal static class ChatTextRules
{
    internal enum Note { Info, Ok, Warn }

    internal static Note NoteKind(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Note.Info;
        // Curly apostrophes become straight ones so that, for example, "couldn’t" still matches
        // the English warning words.
        var t = text.Replace('’', '\'');
        // A direct-talk heading is plain information whatever follows it
        if (InfoFirst.IsMatch(t.TrimStart())) return Note.Info;
        // Warnings are tested before successes, so a text matching both kinds is coloured as a
        // warning.
        if (WarnZh.IsMatch(t) || WarnEn.IsMatch(t) || WarnKo.IsMatch(t)) return Note.Warn;
        if (OkZh.IsMatch(t) || OkEn.IsMatch(t) || OkKo.IsMatch(t)) return Note.Ok;
        return Note.Info;
    }

    private static bool IsBullet(char c) => c == '·' || c == '•' || c == '・';
    // A bullet followed by a space, at the start or after whitespace or a colon
    private static bool StartsItem(string t, int i)
        => IsBullet(t[i]) && i + 1 < t.Length && t[i + 1] == ' ' && (i == 0 || char.IsWhiteSpace(t[i - 1]) || t[i - 1] == '：' || t[i - 1] == ':');

    /// <summary>Put each bulleted item on its own line, once there are at least two of them.</summary>
    internal static string BreakClauses(string text)
    {
        // Null comes back as an empty string; an empty string comes back as it is.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        int items = 0;
        for (int i = 0; i < text.Length; i++) if (StartsItem(text, i)) items++;
        // A single bullet is left inline; only two or more items are split.
        if (items < 2) return text;
        // One extra character is reserved per item for the newline that may be inserted before it.
        var sb = new StringBuilder(text.Length + items);
        for (int i = 0; i < text.Length; i++)
        {
            if (StartsItem(text, i))
            {
                while (sb.Length > 0 && sb[sb.Length - 1] != '\n' && char.IsWhiteSpace(sb[sb.Length - 1])) sb.Length--;
                // Spaces before the bullet are trimmed and a newline added unless already at a
                // line start, e.g. "A: · x · y" becomes "A:\n· x\n· y".
                if (sb.Length > 0 && sb[sb.Length - 1] != '\n') sb.Append('\n');
            }
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    private static readonly Regex WarnZh = new Regex("没填|没有填|还没填|没能|未能|失败|出错|错误|拦下|被拦|不能|无法|没回答|没有回答|读不到|没在运行|撤不回|不可用|不可还价|超时|取消|停用|没成功|没认出|还不知道|认不出|没完成|没加上|没设成|没打开|没开着|没有开始|没有自动填|没自动填|没有发出去|没有结算|复核拦|没有登记|没登记|没有在游戏里登记|不一致|失效|读不出|改不了|没有改|不认|不会结算|没有发给|不发了|不支持", RegexOptions.Compiled);
    private static readonly Regex WarnEn = new Regex("\\b(couldn't|could not|can't|cannot|didn't|did not|not filled|failed|error|blocked|isn't running|not running|unavailable|timed out|cancel(l)?ed|switched off|don't know who|not added|not put into|not set to|wasn't settled|was not settled|not settled|isn't open|not open|not sent|can not|not registered|weren't registered|were not registered|isn't registered|no longer|checking the form|doesn't match|doesn't know|does not know|doesn't support|does not support|ran out|expired|too old|no direct talk)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind keeps 않았습니다 from counting as a warning when one particular phrase comes right
    /// before it.
    /// </summary>
    private static readonly Regex WarnKo = new Regex("못했|못 했|하지 못|못함|실패|오류|취소되|취소됩|막혔|차단|(?<!합의되지 )않았습니다|알 수 없|읽을 수 없|수 없습니다|실행 중이 아닙니다|열려 있지 않|불일치|등록되지 않|등록하지 않|유효하지 않|채우지 못|채우지 않|지원하지 않|만료|보내지 않", RegexOptions.Compiled);
    private static readonly Regex OkZh = new Regex("已填|已经填|已填好|已把|已登记|已经登记|并登记|(?<![没未还])谈成|谈妥|已写进|已加进|已经加进|已同步|已经生效|已生效|已放行|已更新|已经替你|填进谈判表：|填进报价表：", RegexOptions.Compiled);
    /// <summary>
    /// "registered" counts as success only when not preceded by "not " and not followed by earlier,
    /// form, terms, package or promises.
    /// </summary>
    private static readonly Regex OkEn = new Regex("\\b(filled in|(?<!not )registered\\b(?! (?:earlier|form|terms|package|promises))|synced|written to|now counts|have been added)\\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex OkKo = new Regex("반영했|등록했|입력했|기록했|갱신했|채웠|합의했|입력 완료|등록 완료|협상 테이블에 추가했습니다", RegexOptions.Compiled);
    /// <summary>
    /// Matched against the start of the trimmed text: an optional full- or half-width opening
    /// bracket, then a direct-talk heading whose name is at most 40 or 60 characters.
    /// </summary>
    private static readonly Regex InfoFirst = new Regex("^[（(]?(?:直接和.{1,40}聊：|Talking to .{1,60} directly:|.{1,40} 님과 직접 대화:)", RegexOptions.Compiled);
}

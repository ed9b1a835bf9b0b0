/*
 * Classifies offer-window UI text in Chinese, Korean and English. Labels are
 * whitespace-normalised, then compared exactly, with English matched case-insensitively. Section
 * captions map to language-independent keys: the first entry of each row in Sections or
 * LoanSections. Header(line) splits a "To … (player)" header into club and player. HeaderStart and
 * the multi-line Header overload both build on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FmLlm
{
    /// <summary>Pure whole-offer/header text rules, without Unity/IL2CPP state.</summary>
    internal static class OfferUiText
    {
        /// <summary>
        /// Colons may be ASCII or full-width. English "To" and the Korean label also accept plain
        /// whitespace in place of a colon.
        /// </summary>
        private const string Recipient = @"(?:致\s*[：:]\s*|To(?:\s*[：:]\s*|\s+)|이적한\s*팀(?:\s*[：:]\s*|\s+))";
        /// <summary>
        /// Both alternatives capture into the same "player" group, so ASCII and full-width brackets
        /// give the same result. The name itself cannot contain brackets.
        /// </summary>
        private const string PlayerName = @"(?:\((?<player>[^()（）]+)\)|（(?<player>[^()（）]+)）)";

        public static bool IsWholeOfferLabel(string label)
        {
            var t = Regex.Replace(label ?? "", @"[\s\u200B]+", " ").Trim();
            return t == "整份报价" || t == "전체 제안" ||
                   t.Equals("Entire Offer", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsOfferTypeTab(string label)
        {
            // Unlike IsWholeOfferLabel, zero-width spaces are removed rather than turned into
            // spaces before whitespace runs collapse.
            var t = Regex.Replace((label ?? "").Replace("\u200B", ""), @"\s+", " ").Trim();
            return t == "转会报价" || t == "租借报价" || t == "이적 제의" || t == "임대 제의"
                   || t.Equals("Transfer Offer", StringComparison.OrdinalIgnoreCase)
                   || t.Equals("Loan Offer", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Undo/redo/reset controls of the offer window's bottom bar.</summary>
        private static readonly string[] EnglishBarButtons =
        { "Undo", "Redo", "Revert", "Reset", "Restore", "Postpone", "Delay", "Cancel Changes" };
        public static bool IsBarButton(string label)
        {
            var t = Regex.Replace((label ?? "").Replace("\u200B", ""), @"\s+", " ").Trim();
            // The Chinese and Korean captions are compared ordinally; only the English list
            // ignores case.
            return t == "撤销" || t == "复原" || t == "推迟" || t == "변경 취소" || t == "이전"
                   || EnglishBarButtons.Any(b => t.Equals(b, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// In each row, element 0 is the key returned, and the remaining elements are the captions
        /// that map to it.
        /// </summary>
        private static readonly string[][] Sections =
        {
            new[] { "basic", "基本情况", "Basics", "Basic Details", "Details", "Base Details", "기본 세부 내용", "상세 정보" },
            new[] { "fees", "附加金额", "Add-ons", "Additional Fees", "Add Ons", "추가 금액" },
            new[] { "clauses", "附加条款", "Clauses", "Additional Clauses", "부대 조항", "조건부 조항" },
        };
        private static readonly string[][] LoanSections =
        {
            new[] { "loanclauses", "租借条款", "Loan Clauses", "임대 조항" },
            new[] { "loanoptions", "租借选项", "Loan Options", "임대 옵션" },
            new[] { "ltb", "租借买断费", "Loan-to-buy Fees", "임대 후 이적료" },
            new[] { "ltbfees", "未来附加费用", "Future Additional Fees", "향후 추가 금액" },
            new[] { "ltbclauses", "未来附加条款", "Future Additional Clauses", "향후 부대 조항" },
        };

        /// <summary>Section key if <paramref name="text"/> is exactly one of a loan deal's own section captions,
        /// otherwise null.</summary>
        public static string LoanSectionKey(string text)
        {
            // Null gives null; otherwise the text is trimmed before each comparison.
            if (text == null) return null;
            foreach (var kv in LoanSections)
                for (int i = 1; i < kv.Length; i++)
                    if (string.Equals(text.Trim(), kv[i], StringComparison.OrdinalIgnoreCase)) return kv[0];
            return null;
        }

        public static bool IsLoanSectionKey(string key) => key != null && LoanSections.Any(s => s[0] == key);

        public static string SectionKey(string text)
        {
            // Text is compared untrimmed, so surrounding spaces prevent a match.
            foreach (var kv in Sections)
                for (int i = 1; i < kv.Length; i++)
                    if (string.Equals(text, kv[i], StringComparison.OrdinalIgnoreCase)) return kv[0];
            return null;
        }

        public static bool HeaderStart(string text)
        {
            // The first branch accepts a recipient label with a colon, or a bare "To" or Korean
            // label ending the line, for a header wrapped after the label. A "To " line without a
            // colon counts only if it parses fully: "To Arsenal (J. Smith)" passes, while "To
            // play" does not.
            return Regex.IsMatch(text, @"^(?:致\s*[：:]|To(?:\s*[：:]|\s*$)|이적한\s*팀(?:\s*[：:]|\s*$))")
                   || ((text.StartsWith("To ", StringComparison.Ordinal)
                        || text.StartsWith("이적한 팀 ", StringComparison.Ordinal))
                       && Header(text).Item1.Length > 0);
        }

        /// <summary>
        /// "A &gt; B &gt;  &gt; C" gives ["A","B","C"]. A null path gives an empty array.
        /// </summary>
        public static string[] SplitPath(string path) =>
            (path ?? "").Split('>').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

        /// <param name="start">First line of the header block. A wrapped header is joined line by line with spaces and
        /// re-parsed each time a line holding only the bracketed player name arrives.</param>
        public static (string Club, string Player) Header(string start, IEnumerable<string> tail)
        {
            var h = Header(start);
            if (h.Club.Length > 0) return h;
            // The pattern needs the player name at the very end, so the joined text is re-parsed
            // only after a line holding just a bracketed name. Otherwise ("", "") is returned.
            var joined = start;
            foreach (var t in tail)
            {
                joined += " " + t;
                if (Regex.IsMatch(t.Trim(), "^" + PlayerName + "$"))
                {
                    h = Header(joined);
                    if (h.Club.Length > 0) return h;
                }
            }
            return ("", "");
        }

        public static (string Club, string Player) Header(string line)
        {
            // The lazy club group stops at the last bracketed group that reaches the end of the
            // line. For example, "To: Club (B) (Name)" gives club "Club (B)" and player "Name".
            var m = Regex.Match(line,
                @"^" + Recipient + @"(?<club>.+?)\s*" + PlayerName + @"\s*$");
            return m.Success
                ? (m.Groups["club"].Value.Trim(), m.Groups["player"].Value.Trim())
                : ("", "");
        }
    }
}

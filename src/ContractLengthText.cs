using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FmLlm;

/// <summary>Pure parsing of contract-length text, kept free of game types so it can be unit tested.</summary>
internal static class ContractLengthText
{
    // Number of years in the text ("2年", "2 years", "2년"), or -1 when there is none.
    public static int YearsIn(string? text)
    {
        Match m = YearsRx.Match(text ?? "");
        // Group 1 holds a 年/year match and group 2 a 년 match; a digit run too long for int fails
        // TryParse and yields -1, e.g. "10年" gives 10.
        return m.Success && int.TryParse(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, out int v)
            ? v
            : -1;
    }

    // The contract length itself: a bare year count ("2年"/"2 years"/"2년") or a month count.
    public static bool LooksLikeLength(string? text) => LengthValueRx.IsMatch(text ?? "");

    public static int LengthYears(string? text)
    {
        Match m = LengthValueRx.Match(text ?? "");
        if (!m.Success) return -1;
        // The pattern allows only one or two ASCII digits, so Parse cannot throw; group 2 is the
        // year unit and group 3 the month unit.
        int n = int.Parse(m.Groups[1].Value);
        if (m.Groups[2].Success) return n; // explicit year keyword, as typed
        // A month count outside 7–12 gives -1: "12 months" gives 1, "6个月" gives -1.
        if (n < 7 || n > 12) return -1;
        return 1; // 7–12 months count as one year
    }

    // Strips the zero-width space (U+200B) from a label before comparing it.
    private static string NoZw(string s) => s.Replace("\u200B", "");

    // Length row: a known contract-length label, never an extension label; otherwise a
    // non-deletable choice row whose value looks like a length.
    public static bool IsLengthRow(string? label, string? value, string? kind, bool deletable)
    {
        label = (label ?? "").Trim();
        if (label == "合同长度" || label.Equals("Contract Length", System.StringComparison.OrdinalIgnoreCase) ||
            NoZw(label) == "계약 기간") return true;
        // Checked after the known labels but before the value rule, so an extension row with a
        // length-like value is still rejected.
        if (ExtensionLabels.Contains(label) || ExtensionLabels.Contains(NoZw(label))) return false;
        return kind == "choice" && !deletable && LooksLikeLength(value);
    }

    // True when exactly one row is the length row and its value means the given number of years.
    public static bool Matches(IEnumerable<(string label, string value, string kind, bool deletable)> rows, int years)
    {
        List<(string label, string value, string kind, bool deletable)> lr = rows.Where(row =>
            IsLengthRow(row.label, row.value, row.kind, row.deletable)).ToList();
        // No candidate row, or several, gives false rather than a guess.
        return lr.Count == 1 && LengthYears(lr[0].value) == years;
    }

    // Digits followed by 年 or year(s), or one or two digits followed by Korean 년.
    private static readonly Regex YearsRx = new(@"(\d+)\s*(?:年|years?\b)|(?<!\d)(\d{1,2})\s*년", RegexOptions.IgnoreCase);

    // A bare length value: one or two digits with a year or month unit, optionally followed by "(".
    private static readonly Regex LengthValueRx = new(
        @"^\s*([0-9]{1,2})\s*(?:(年|years?|년)|(个\u200B?月|months?|개월))\s*(?:\(|$)",
        RegexOptions.IgnoreCase);

    // Optional-extension labels (Chinese, English, Korean) are never the length row.
    private static readonly HashSet<string> ExtensionLabels = new(System.StringComparer.OrdinalIgnoreCase)
    {
        "俱乐部可延长合同", "Optional Contract Extension By Club",
        "合同季参加联赛场次达标后合同期延长一年", "One-Year Extension After League Games (Final Season)",
        "保级成功后延长合同一年", "One-Year Extension After League Games (Avoid Relegation Final Season)",
        "구단에서 임의로 계약 연장", "리그 경기 출장 후 1년 연장(마지막 시즌)",
        "리그 경기 출장 후 1년 연장(마지막 시즌 강등 탈출)",
    };
}

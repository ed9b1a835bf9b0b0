/*
 * Validates a proposed contract end and converts it to whole years. Checked pulls the start value
 * out of text with a regex, parses the end value, decodes both into dates, and requires the end to
 * come after the start and to appear in the list of possible values. Any failure along the way
 * gives -1.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FmLlm;

// The contract-length Data1 encoding: the year above bit 17, the day of the year in bits 8–16.
internal static class ContractLengthData {
    static readonly Regex Data1Rx = new(@"Data1\s*=\s*(\d+)", RegexOptions.CultureInvariant);
    public static DateTime? FromData1(long n) {
        if (n <= 0) return null;
        // Example: (2025 << 17) + (32 << 8) = 265428992 decodes to year 2025, day 32, which is 1
        // February 2025; the low 8 bits are ignored.
        int y = (int)(n >> 17), d = (int)((n >> 8) & 0x1ff);
        if (y < 1900 || y > 2200 || d < 1 || d > (DateTime.IsLeapYear(y) ? 366 : 365)) return null;
        return new DateTime(y, 1, 1).AddDays(d - 1);
    }
    public static int Years(DateTime start, DateTime end) {
        int m = (end.Year - start.Year) * 12 + end.Month - start.Month;
        // Compares months only, never days. A whole multiple of 12 months gives that many years
        // (June 2025 to June 2028 is 36 months, so 3); 7 to 11 months counts as 1; anything else,
        // such as 18 months, is -1.
        return m >= 12 && m % 12 == 0 ? m / 12 : m is >= 7 and <= 12 ? 1 : -1;
    }
    public static List<long> Possible(string json) {
        var result = new List<long>();
        if (string.IsNullOrWhiteSpace(json)) return result;
        try {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return new();
            foreach (var item in doc.RootElement.EnumerateArray()) {
                // Items may be bare rows or wrapped in RowData; PropertyValue may be a string or a
                // number, and any malformed item empties the whole result.
                var row = item.ValueKind == JsonValueKind.Object && item.TryGetProperty("RowData", out var inner) ? inner : item;
                if (row.ValueKind != JsonValueKind.Object || !row.TryGetProperty("PropertyValue", out var value)) return new();
                if (!long.TryParse(value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString(), out var data1)) return new();
                result.Add(data1);
            }
        } catch { return new(); }
        return result;
    }
    public static long? Data1In(string text) {
        var match = Data1Rx.Match(text ?? "");
        return match.Success && long.TryParse(match.Groups[1].Value, out var value) ? value : null;
    }
    public static int Checked(string startText, string endValue, string possibleJson) {
        if (Data1In(startText) is not { } a || !long.TryParse((endValue ?? "").Trim(), out var b)) return -1;
        if (FromData1(a) is not { } start || FromData1(b) is not { } end || end <= start) return -1;
        return !Possible(possibleJson).Contains(b) ? -1 : Years(start, end);
    }
}

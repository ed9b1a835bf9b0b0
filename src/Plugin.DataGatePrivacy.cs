using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FmLlm;

// For the private readers only whether each value was set and the percent difference of their first numbers are kept in the observations.
internal static class DataGatePrivacy
{
    /// <summary>
    /// Optional minus, digits and an optional decimal part. There are no group separators, so the
    /// first number in "1,500" is 1.
    /// </summary>
    static readonly Regex Num = new(@"-?\d+(?:\.\d+)?", RegexOptions.CultureInvariant);

    internal static bool Private(string reader) => reader is "offerhead" or "offeramount";

    internal static (string New, string Old, string Ctx) Shown(string reader, string newV, string oldV, string ctx)
    {
        // For non-private readers the values pass through unchanged.
        if (!Private(reader)) return (newV, oldV, ctx);
        var pct = Pct(First(newV), First(oldV));
        // The values become "set" or "". For example new "110" and old "100" add "+10.0%" to ctx.
        return (string.IsNullOrEmpty(newV) ? "" : "set", string.IsNullOrEmpty(oldV) ? "" : "set", string.Join(" ", new[] { ctx ?? "", pct }).Trim());
    }

    /// <summary>
    /// A missing number on either side, or an old value of zero, gives "".
    /// </summary>
    internal static string Pct(double? a, double? b) => a is double x && b is double y && y != 0
        ? ((x - y) / Math.Abs(y) * 100).ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "%" : "";

    static double? First(string v)
        => Num.Match(v ?? "") is { Success: true } m && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
}

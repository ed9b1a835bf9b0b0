using System;
using System.Collections.Generic;
using System.Text.Json;

namespace FmLlm
{
    /// <summary>Compares squad-role readings against their rank order.</summary>
    internal static class PlayTimeRank
    {
        /// <summary>The squad role's possible values, in order, read off a describedValues dump
        /// ([{"RowData":{"DisplayValue":..., "PropertyValue":0},"IsSelected":true}, ...]).
        /// Empty on anything that isn't that shape.</summary>
        public static List<int> Possible(string json)
        {
            var ranks = new List<int>();
            if (string.IsNullOrWhiteSpace(json)) return ranks;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // A non-array root gives an empty list.
                if (doc.RootElement.ValueKind != JsonValueKind.Array) return new List<int>();
                foreach (var item in doc.RootElement.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object ||
                        !item.TryGetProperty("RowData", out var row) ||
                        row.ValueKind != JsonValueKind.Object ||
                        !row.TryGetProperty("PropertyValue", out var pv))
                        return new List<int>(); // one malformed entry voids the whole dump
                    // A number or a numeric string; 3.5 or "x" voids the whole dump.
                    if (!int.TryParse(pv.ValueKind == JsonValueKind.String ? pv.GetString() : pv.ToString(), out var n))
                        return new List<int>();
                    ranks.Add(n);
                }
            }
            catch { return new List<int>(); }
            return ranks;
        }

        /// <summary>"ok" when the current reading ranks at or before the registered one, "lower" when it ranks
        /// after it, null when the reading cannot be compared.</summary>
        public static string Verdict(int registered, int now, IList<int> possible)
        {
            if (possible == null || possible.Count == 0) return null;
            // Strictly rising values are required; [0,2,2] gives null.
            for (int i = 1; i < possible.Count; i++)
                if (possible[i] <= possible[i - 1]) return null; // not a rank order — the comparison means nothing
            int reg = possible.IndexOf(registered), cur = possible.IndexOf(now);
            // A reading outside the possible values can't be ranked.
            if (reg < 0 || cur < 0) return null;
            // Earlier in the list is at or above: with [0,2,5] and registered 2, now 0 is "ok" and
            // now 5 is "lower".
            return cur <= reg ? "ok" : "lower";
        }
    }
}

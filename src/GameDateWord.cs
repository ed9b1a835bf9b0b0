using System;

namespace FmLlm;

/// <summary>Turns the day-of-year held in the low nine bits of a date word, plus a year, into
/// a "year-month-day" string.</summary>
internal static class GameDateWord
{
    public static string Decode(int word, int year, out string why)
    {
        why = "";
        // Only the low nine bits carry the day (0 to 511); any higher bits of the word are
        // ignored.
        int day = word & 511;
        if (year < 1900 || year > 2200)
        {
            why = "year " + year + " out of range";
            return null;
        }
        int last = DateTime.IsLeapYear(year) ? 366 : 365;
        if (day < 1 || day > last) { why = "day " + day + " out of range"; return null; }
        // Day 60 gives 2024-2-29 in a leap year and 2023-3-1 otherwise.
        var d = new DateTime(year, 1, 1).AddDays(day - 1);
        return d.Year + "-" + d.Month + "-" + d.Day;
    }
}

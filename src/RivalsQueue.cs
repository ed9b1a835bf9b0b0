using System;
using System.Collections.Generic;
using System.Linq;

namespace FmLlm;

// Staff Exchange query: every CONTRACT_MANAGER queue entry that involves the player (from its index),
// in game's own YMD date word; and a "make him answer in N game days" action that re-dates his entries
// and nothing else, through the game data raw write.
internal static class RivalsQueue
{
    // The RIP-relative displacement is the today-global, read dynamically so a new build relocates fine.
    private const string DateLoad = "44 0F B7 35 ?? ?? ?? ?? 45 89 F0 41 81 E0 FF 01 00 00";
    // The queue's use site; must be unique.
    private const string QueueUse = "49 8B 4C 24 18 49 8B 54 24 20 49 89 D0 49 29 C8 49 C1 F8 03 E8";

    static long _today, _cm;  // _today: the YMD word; _cm: the queue holder object

    static bool Locate()
    {
        long b = GameData.Base;
        if (_today == 0)
        {
            var d = NativeScan.Aob(b, DateLoad, 2);
            if (d.Count != 1) { _why = $"date load not found ({d.Count})"; return false; }
            if (NativeScan.Aob(b, QueueUse, 2).Count != 1) { _why = "the queue's use in 0x18B6390 not found (layout changed?)"; return false; }
            var rd = GameData.Read(b + d[0] + 4, 4);
            // The displacement starts 4 bytes into the match and is relative to the next
            // instruction at +8. A match at offset 0x100 with displacement 0x20 gives b + 0x128.
            _today = b + d[0] + 8 + BitConverter.ToInt32(rd, 0);
        }
        // The cached object is reused only within the same generation and while it still looks
        // plausible.
        if (_cm != 0 && _cmGen == GameData.Generation && Plausible(_cm)) return true;
        _cm = 0;
        var vt = NativeScan.Vtables(b, ".?AVCONTRACT_MANAGER@@");
        if (!vt.TryGetValue(".?AVCONTRACT_MANAGER@@", out var insts) || !insts.Any(v => v.Item2 == 0))
        { _why = "CONTRACT_MANAGER vtable not found"; return false; }
        foreach (long ct in RivalsProbe.ScanVtable(insts.First(v => v.Item2 == 0).Item1, 16).OrderByDescending(x => x))
            if (Plausible(ct)) { _cm = ct; break; }   // several objects share the vtable: take the highest plausible one
        if (_cm == 0) { _why = "no CONTRACT_MANAGER object with a plausible queue"; return false; }
        _cmGen = GameData.Generation;
        return true;
    }

    static (long, long) Vec(long cm) => (GameData.U64(cm + 24), GameData.U64(cm + 32));

    static bool Plausible(long cm)
    {
        var (s, end) = Vec(cm);
        // Bounds are a pointer above 64 KiB, whole 8-byte records and at most 200,000 of them.
        if (s < 0x10000 || end < s || (end - s) % 8 != 0 || (end - s) / 8 > 200_000) return false;
        if (end == s) return true; // an empty queue passes on the vtable+vector shape alone
        var h = GameData.Read(s, 8);
        // The year sits in bytes 6 and 7 of the first record.
        int y = h is { Length: 8 } ? BitConverter.ToUInt16(h, 6) : 0;
        return y > 1900 && y < 2500;
    }

    // today word + full year.
    static (ushort, ushort) Today()
    {
        var d = GameData.Read(_today, 4);
        return (BitConverter.ToUInt16(d, 0), BitConverter.ToUInt16(d, 2));
    }

    static string Date(ushort word, ushort year)
    {
        // Low 9 bits are the day of year, high 7 bits a code. Word 0x0421 is day 33 (Feb 2) with
        // code 2.
        int doy = word & 0x1FF;
        // An invalid year throws, so the raw fields are shown instead.
        try { return new System.DateTime(year, 1, 1).AddDays(doy - 1).ToString("yyyy-MM-dd") + $" code {word >> 9}"; }
        catch { return $"day {doy} year {year} code {word >> 9}"; }
    }

    static List<(int i, long at, int person, ushort word, ushort year)> Entries()
    {
        var (s, end) = Vec(_cm);
        var r = new List<(int, long, int, ushort, ushort)>();
        // 0x1000 is a multiple of 8, so no record straddles two chunks.
        for (long off = 0; off < end - s; off += 0x1000)
        {
            var data = GameData.Read(s + off, (int)Math.Min(0x1000, end - s - off));
            for (int k = 0; k + 8 <= data.Length; k += 8)
                r.Add(((int)((off + k) / 8), s + off + k, BitConverter.ToInt32(data, k),
                       BitConverter.ToUInt16(data, k + 4), BitConverter.ToUInt16(data, k + 6)));
        }
        return r;
    }

    static int PersonIndex(uint uid)
    {
        var p = GameData.Player(uid, -1);
        return p != null && p.TryGetValue("person_index", out var v) ? Convert.ToInt32(v) : -1;
    }

    // Date math in the game's own encoding: day-of-year + full year + code<<9. Exposed for the probe path.
    internal static (ushort, ushort) AddDays(ushort word, ushort year, int days, int code)
    {
        // Crosses year ends. Day 365 of 2023 plus 3 days becomes day 3 of 2024.
        var d = new System.DateTime(year, 1, 1).AddDays((word & 0x1FF) - 1 + days);
        // Shift binds tighter than OR. The ushort cast keeps 16 bits, so only codes 0 to 127
        // survive intact.
        return ((ushort)(d.DayOfYear | code << 9), (ushort)d.Year);
    }

    /// <summary>All queue entries involving this player (his person index).</summary>
    public static object Queue(uint uid)
    {
        if (!Locate()) return new Dictionary<string, object> { ["error"] = _why };
        var (word, yr) = Today();
        var all = Entries();
        // With uid 0, idx is -1, so "his" lists only entries whose person field is -1.
        int idx = uid != 0 ? PersonIndex(uid) : -1;
        var mine = all.Where(x => x.person == idx).ToList();
        return new Dictionary<string, object>
        {
            ["cm"] = _cm.ToString("X"),
            ["entries"] = all.Count,
            ["today"] = Date(word, yr),
            ["byDate"] = all.GroupBy(x => Date(x.word, x.year)).OrderBy(g => g.Key)
                            .Take(30).ToDictionary(g => g.Key, g => g.Count()),
            ["personIndex"] = idx,
            ["his"] = mine.Select(x => (object)new Dictionary<string, object>
                { ["n"] = x.i, ["at"] = x.at.ToString("X"), ["word"] = x.word.ToString("X4"), ["year"] = x.year,
                  ["date"] = Date(x.word, x.year) }).ToList(),
        };
    }

    /// <summary>Move this player's queue entries onto a date N game days ahead of today.</summary>
    public static object Due(uint uid, int days, int code)
    {
        if (!Locate()) return new Dictionary<string, object> { ["error"] = _why };
        int idx = PersonIndex(uid);
        if (idx < 0) return new Dictionary<string, object> { ["error"] = "player not in the index" };
        var (today, yr) = Today();
        var mine = Entries().Where(x => x.person == idx).ToList();
        if (mine.Count == 0) return new Dictionary<string, object>
        { ["error"] = "no queued decision for him (contract talks not finished yet?)", ["personIndex"] = idx, ["today"] = Date(today, yr) };
        var outList = new List<object>();
        foreach (var e in mine)
        {
            // A negative code keeps each entry's own code.
            int c = code >= 0 ? code : (e.word >> 9);
            // The new date counts from today, not from the entry's old date.
            var (w, y) = AddDays(today, yr, days, c);
            // the date (word + year) sits at +4 of the record: one 4-byte write.
            int oldV = e.word | (e.year << 16), newV = w | (y << 16);
            var last = GameData.RawWrite(e.at + 4, 4, oldV, newV);
            outList.Add(new Dictionary<string, object>
            { ["at"] = e.at.ToString("X"), ["from"] = Date(e.word, e.year), ["to"] = Date(w, y), ["write"] = last });
        }
        return new Dictionary<string, object> { ["cm"] = _cm.ToString("X"), ["today"] = Date(today, yr), ["personIndex"] = idx, ["moved"] = outList };
    }

    static int _cmGen = int.MinValue;
    static string _why = "";
}

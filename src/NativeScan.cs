/*
 * Reads the section table of a PE image mapped at a given base, then searches its sections in 1
 * MiB chunks for byte patterns and RTTI vtables. Aob and Vtables first call Load, which caches the
 * base and parsed sections in static fields; Walk then iterates those sections. Walk hands each
 * chunk, plus a trailing overlap, to a callback that reports only matches starting in the bytes it
 * owns. Vtables chains three lookups over non-executable data: name string, then type descriptor,
 * then complete object locator, then vftable.
 */
using System;
using System.Collections.Generic;

namespace FmLlm;

/// <summary>
/// Scans the loaded game image: its section table, byte patterns in code, and RTTI vtables.
/// </summary>
internal static class NativeScan
{
    /// <summary>
    /// Cache from the last successful Load; Walk dereferences _secs, so Load must have succeeded
    /// first.
    /// </summary>
    private static long _base; private static List<Sec> _secs;

    private static uint U32(byte[] b, int o) => BitConverter.ToUInt32(b, o);

    private static bool Load(long gp)
    {
        if (_base == gp && _secs != null) return true;
        byte[] h = GameData.Read(gp, 0x1000);
        // 0x1000 bytes cover the DOS and PE headers; a short read or missing MZ rejects the image
        // and leaves the cache untouched.
        if (h.Length < 0x400 || h[0] != 'M' || h[1] != 'Z') return false;
        int pe = BitConverter.ToInt32(h, 0x3C);
        if (pe <= 0 || pe > 0xE00) return false;
        // The section table starts after the 4-byte signature, the 20-byte file header and
        // SizeOfOptionalHeader bytes.
        int nsec = BitConverter.ToUInt16(h, pe + 6), optSz = BitConverter.ToUInt16(h, pe + 20);
        int sec = pe + 24 + optSz; var list = new List<Sec>();
        // Entries are 40 bytes each; any entry that would run past the read header is dropped
        // instead of read out of range.
        for (int i = 0; i < nsec && sec + 40 * i + 40 <= h.Length; i++)
        {
            int o = sec + 40 * i;
            var nm = System.Text.Encoding.ASCII.GetString(h, o, 8).TrimEnd('\0');
            // VirtualSize, VirtualAddress and Characteristics; bit 0x20000000 marks executable
            // memory and 0x80000000 writable memory.
            uint vsz = U32(h, o + 8), va = U32(h, o + 12), ch = U32(h, o + 36);
            list.Add(new Sec { Name = nm, Va = va, Size = vsz, Exec = (ch & 0x20000000) != 0, Write = (ch & 0x80000000) != 0 });
        }
        _secs = list; _base = gp; return true;
    }
    /// <summary>Read each overlapping chunk once; the callback takes (rva, bytes, count of
    /// bytes it owns) so a pattern hit in the overlap is found exactly once. Returning false
    /// stops the walk.</summary>
    private static void Walk(Func<Sec, bool> want, int overlap, Func<long, byte[], int, bool> visit)
    {
        foreach (var s in _secs!)
        {
            if (!want(s) || s.Name == ".reloc" || s.Name == ".rsrc") continue;
            for (long off = 0; off < s.Size; off += Chunk)
            {
                // Overlap bytes past the chunk let a match starting in its last bytes be compared
                // whole.
                int len = (int)Math.Min(Chunk + overlap, s.Size - off);
                byte[] b = GameData.Read(_base + s.Va + off, len);
                // An unreadable chunk is skipped and the walk goes on to the next one.
                if (b.Length == 0) continue;
                // Only the first Chunk bytes are owned; a match starting in the tail is reported
                // by the next chunk.
                int usable = (int)Math.Min(Chunk, s.Size - off);
                if (!visit(s.Va + off, b, Math.Min(b.Length, usable))) return;
            }
        }
    }

    public static List<long> Aob(long gp, string pattern, int max = 4)
    {
        var hits = new List<long>();
        if (!Load(gp)) return hits;
        string[] pts = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var pat = new int[pts.Length];
        // Tokens starting with '?' are wildcards (-1). For example, "48 8B ?? 05" gives [0x48,
        // 0x8B, -1, 0x05], so lead is 2 and the needle is 48 8B.
        for (int i = 0; i < pts.Length; i++) pat[i] = pts[i].StartsWith('?') ? -1 : Convert.ToInt32(pts[i], 16);
        // Anchor on the first fixed byte run.
        int lead = 0; while (lead < pat.Length && pat[lead] >= 0) lead++;
        // An empty pattern or a leading wildcard leaves no needle for IndexOf.
        if (lead == 0) throw new ArgumentException("pattern must start with a fixed byte");
        var needle = new byte[lead]; for (int i = 0; i < lead; i++) needle[i] = (byte)pat[i];
        Walk(s => s.Exec && !s.Write, pat.Length, (rva, b, usable) =>
        {
            var span = new ReadOnlySpan<byte>(b); int from = 0;
            while (from < usable)
            {
                int k = span[from..Math.Min(b.Length, usable + pat.Length)].IndexOf(needle);
                // A needle start at or past usable belongs to the next chunk.
                if (k < 0 || from + k >= usable) break;
                int at = from + k;
                // The whole pattern must fit in the bytes read; the fixed bytes after the needle
                // are compared, and wildcards are skipped.
                bool ok = at + pat.Length <= b.Length;
                for (int j = lead; ok && j < pat.Length; j++) if (pat[j] >= 0 && b[at + j] != pat[j]) ok = false;
                // Hits are RVAs, and reaching max ends the whole walk.
                if (ok) { hits.Add(rva + at); if (hits.Count >= max) return false; }
                from = at + 1;
            }
            return true;
        });
        return hits;
    }

    /// <summary>Vtable RVAs for named classes: find the RTTI type_info name string, then
    /// a read-only COL that points at it, then the pointer to that COL that sits just before
    /// the vftable. One image walk per name plus two more.</summary>
    public static Dictionary<string, List<(long Vt, uint Locator)>> Vtables(long gp, params string[] names)
    {
        var res = new Dictionary<string, List<(long, uint)>>();
        foreach (var n in names) res[n] = new List<(long, uint)>();
        if (!Load(gp)) return res;
        var td = new Dictionary<uint, string>();
        foreach (var n in names)
        {
            // The trailing NUL stops a longer name that starts with this one from matching.
            byte[] needle = System.Text.Encoding.ASCII.GetBytes(n + "\0");
            Walk(s => !s.Exec, needle.Length, (rva, b, usable) =>
            {
                var span = new ReadOnlySpan<byte>(b); int from = 0;
                while (from < usable)
                {
                    int k = span[from..].IndexOf(needle);
                    if (k < 0 || from + k >= usable) break;
                    // In the x64 MSVC TypeDescriptor the name follows two 8-byte fields, so the
                    // descriptor starts 16 bytes earlier.
                    td[(uint)(rva + from + k - 16)] = n; from += k + 1;
                }
                return true;
            });
        }
        if (td.Count == 0) return res;
        var col = new Dictionary<uint, (string n, uint locator)>();
        Walk(s => !s.Exec && !s.Write, 24, (rva, b, usable) =>
        {
            for (int i = 0; i < usable && i + 24 <= b.Length; i += 4)
            {
                // A locator needs signature 1, a type descriptor RVA found above at +12, and a
                // self RVA at +20 equal to its own position.
                if (U32(b, i) != 1 || !td.TryGetValue(U32(b, i + 12), out string? n) || U32(b, i + 20) != (uint)(rva + i)) continue;
                col[(uint)(rva + i)] = (n, U32(b, i + 4));
            }
            return true;
        });
        if (col.Count == 0) return res;
        Walk(s => !s.Exec && !s.Write, 8, (rva, b, usable) =>
        {
            for (int i = 0; i < usable && i + 8 <= b.Length; i += 8)
            {
                // The qword before a vftable's first slot is the absolute COL address, so the
                // vftable starts 8 bytes after it.
                long colRva = BitConverter.ToInt64(b, i) - gp;
                if (colRva > 0 && colRva <= uint.MaxValue && col.TryGetValue((uint)colRva, out var c))
                    res[c.n].Add((rva + i + 8, c.locator));
            }
            return true;
        });
        return res;
    }

    public static long Slot(long gp, long vtRva, int slot)
    {
        long v = (long)GameData.U64(gp + vtRva + 8 * (long)slot) - gp;
        // A pointer at or below the base, or 0x10000000 or more past it, gives 0.
        return v > 0 && v < 0x1000_0000 ? v : 0;
    }

    /// <summary>True when every immediate occurs somewhere in the first len bytes of the
    /// function.</summary>
    public static bool HasImmediates(long gp, long rva, int len, params uint[] imms)
    {
        byte[] b = GameData.Read(gp + rva, len);
        if (b.Length < len) return false;
        foreach (uint v in imms)
        {
            // Each immediate is searched as its four bytes in machine order at any offset; an
            // empty list returns true after a full read.
            byte[] pat = BitConverter.GetBytes(v);
            if (new ReadOnlySpan<byte>(b).IndexOf(pat) < 0) return false;
        }
        return true;
    }

    /// <summary>Full match of a pattern at an RVA, for checking a caller before patching.</summary>
    public static bool Matches(long gp, long rva, string pattern)
    {
        string[] pts = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // One byte per token is read, and wildcards skip the comparison.
        byte[] b = GameData.Read(gp + rva, pts.Length);
        if (b.Length < pts.Length) return false;
        for (int i = 0; i < pts.Length; i++)
            if (!pts[i].StartsWith('?') && b[i] != Convert.ToByte(pts[i], 16)) return false;
        return true;
    }

    private struct Sec { public string Name; public long Va, Size; public bool Exec, Write; }
    private const int Chunk = 0x100000;
}

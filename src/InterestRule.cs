/*
 * Decides what #interest value to present for a candidate, and supplies the pieces that recognise
 * a caller pair on a raw stack. Parse turns a setting string into a Level, and Decide applies that
 * level to one value. FindPath looks for an inner word paired with an outer word a fixed number of
 * words higher. ParsePrologue and PairDistance derive that distance in bytes from a function's
 * pushes and frame size, and IndexOf finds a byte pattern with wildcards. SelfTest runs all of
 * these on fixed inputs and returns the checks that failed.
 */
namespace FmLlm;

using System;
using System.Collections.Generic;

/// <summary>
/// What to do with the game's #interest value for one candidate: leave it, raise it to a
/// floor, or raise it to Boost. Also holds the helpers that recognise a caller pair on a
/// raw stack and read an x64 function prologue.
/// </summary>
static class InterestRule
{
    /// <summary>
    /// Decide leaves every value untouched at None; the enum is stored as a byte.
    /// </summary>
    public enum Level : byte { None = 0, Talk, Choose }

    /// <summary>
    /// Decide raises a human's value to at least this, except for talk on the path.
    /// </summary>
    public const int Boost = 1_048_575; // ((1 << 20) - 1)
    public const int DefaultFloor = 0;

    /// <summary>
    /// Gives the two named levels their setting names; None and any other byte value print as
    /// "none", which Parse does not accept back.
    /// </summary>
    public static string Name(Level l) => l switch
    {
        Level.Talk => "talk",
        Level.Choose => "choose",
        _ => "none",
    };

    public static Level? Parse(string s)
    {
        // Null and whitespace collapse to an empty string, and matching ignores case and
        // surrounding spaces, so " Talk " reads as Talk.
        s = (s ?? "").Trim().ToLowerInvariant();
        // A missing level means talk, so Parse never returns Level.None.
        if (s.Length == 0 || s == "talk") return Level.Talk;
        if (s == "choose") return Level.Choose;
        // Anything else, including "none", is refused with null rather than mapped to a default.
        return null;
    }

    /// <summary>
    /// The value to present for one candidate. Only a human's candidate is changed.
    /// "talk" on the path raises to the floor; otherwise the value is raised to Boost.
    /// A value already above the target is never lowered.
    /// </summary>
    public static int Decide(Level level, bool isHuman, bool onPath, int baseVal, int floor)
    {
        // Other clubs' candidates and the None level pass through unchanged, whether the value is
        // negative or already very high.
        if (level == Level.None || !isHuman) return baseVal;
        // The floor is a lower bound, not a target: with floor 0, -100000 becomes 0 but 2000 stays
        // 2000.
        if (level == Level.Talk && onPath) return Math.Max(baseVal, floor);
        // Reached by choose in any position and by talk off the path: -100000 or 2000 becomes
        // 1048575, while 2000000 stays because Max never lowers.
        return Math.Max(baseVal, Boost);
    }

    /// <summary>
    /// Index of the first word within the window that satisfies isInner and whose word
    /// pairWords higher is one of outer; that outer word is returned in outerHit.
    /// -1 when there is none or the inputs are missing.
    /// </summary>
    public static int FindPath(ReadOnlySpan<long> words, Func<long, bool>? isInner, long[]? outer,
        int pairWords, int window, out long outerHit)
    {
        // Zeroed first so outerHit reads 0 on every -1 return.
        outerHit = 0;
        // Without a predicate, an outer list or a positive distance no pair can be defined, so the
        // search reports not found instead of matching by accident.
        if (isInner == null || outer == null || outer.Length == 0 || pairWords <= 0) return -1;
        // The end is capped by the window and by the room the partner word needs, keeping words[i
        // + pairWords] in bounds. With 600 words, distance 162 and window 600, only indices below
        // 438 are tried. A stack shorter than the distance gives a negative end and no iterations.
        int end = Math.Min(window, words.Length - pairWords);
        for (int i = 0; i < end; i++)
        {
            // The higher word is checked against the outer list first, so isInner runs only for
            // indices whose partner matched.
            long o = words[i + pairWords];
            bool isOuter = false;
            for (int k = 0; k < outer.Length; k++)
                if (o == outer[k]) { isOuter = true; break; }
            // The lowest index wins. A lone inner word below a real pair is passed over because
            // its partner is not an outer word.
            if (isOuter && isInner(words[i])) { outerHit = o; return i; }
        }
        return -1;
    }

    /// <summary>
    /// Both bounds are exclusive. The self-test relies on begin being rejected because it is the
    /// function's first byte, never a return address.
    /// </summary>
    public static bool InRange(long v, long begin, long end) => v > begin && v < end;

    /// <summary>
    /// Reads a prologue of pushes (push r / push r8-r15) followed by sub rsp, imm32 or imm8.
    /// </summary>
    public static bool ParsePrologue(byte[] code, out int pushes, out int frame, out int length)
    {
        // On a false return, frame and length may still hold what the sub read produced.
        pushes = 0; frame = 0; length = 0;
        if (code == null) return false;
        int i = 0;
        while (i < code.Length)
        {
            // A one-byte push counts once and advances one byte, and a push with the 0x41 prefix
            // counts once and advances two. The loop stops at the first byte that is neither.
            if (code[i] >= 0x50 && code[i] <= 0x57) { pushes++; i++; continue; }
            if (code[i] == 0x41 && i + 1 < code.Length && code[i + 1] >= 0x50 && code[i + 1] <= 0x57)
            { pushes++; i += 2; continue; }
            break;
        }
        // A function that saves no registers this way is not understood, even if it reserves a
        // frame later.
        if (pushes == 0) return false;
        // Only a sub placed directly after the pushes is accepted. The seven-byte form reads a
        // 32-bit size through BitConverter and the four-byte form reads one unsigned byte. length
        // marks where the prologue ends.
        if (i + 7 <= code.Length && code[i] == 0x48 && code[i + 1] == 0x81 && code[i + 2] == 0xEC)
        { frame = BitConverter.ToInt32(code, i + 3); length = i + 7; }
        else if (i + 4 <= code.Length && code[i] == 0x48 && code[i + 1] == 0x83 && code[i + 2] == 0xEC)
        { frame = code[i + 3]; length = i + 4; }
        else return false;
        // A frame of zero, or one not divisible by 8, is rejected, so PairDistance always comes
        // out as a whole number of 8-byte stack words.
        return frame > 0 && (frame & 7) == 0;
    }

    /// <summary>
    /// Distance in bytes from the frame's start to the return address above the pushes.
    /// </summary>
    public static int PairDistance(int pushes, int frame) => 8 + frame + 8 * pushes;

    /// <summary>Self-test: returns the descriptions of the checks that failed.</summary>
    public static List<string> SelfTest()
    {
        // Failures are collected rather than thrown, so one run reports every broken rule, and an
        // empty list means all checks passed.
        var bad = new List<string>();
        void Chk(bool ok, string what) { if (!ok) bad.Add(what); }

        var Talk = Level.Talk; var Choose = Level.Choose; var None = Level.None;
        // Choose must ignore the path entirely, so each choose case runs for both path values.
        foreach (bool onPath in new[] { false, true })
        {
            Chk(Decide(Choose, true, onPath, -100_000, 0) == Boost, $"choose, path={onPath}, negative → Boost");
            Chk(Decide(Choose, true, onPath, 2000, 0) == Boost, $"choose, path={onPath}, positive → Boost");
            Chk(Decide(Choose, true, onPath, 0, 0) == Boost, $"choose, path={onPath}, zero → Boost");
            Chk(Decide(Choose, true, onPath, Boost, 0) == Boost, $"choose, path={onPath}, already Boost → unchanged");
            Chk(Decide(Choose, true, onPath, 2_000_000, 0) == 2_000_000, $"choose, path={onPath}, above Boost → his own (never lowered)");
        }
        Chk(Decide(Talk, true, false, -100_000, 0) == Boost, "talk, off path, negative → Boost");
        Chk(Decide(Talk, true, false, 2000, 0) == Boost, "talk, off path, positive → Boost");
        Chk(Decide(Talk, true, false, 2_000_000, 0) == 2_000_000, "talk, off path, above Boost → his own");
        // Talk on the path is the only case where the floor replaces Boost; the int.MinValue case
        // shows that Max handles the extreme.
        Chk(Decide(Talk, true, true, -100_000, 0) == 0, "talk, on path, negative → floor");
        Chk(Decide(Talk, true, true, int.MinValue, 0) == 0, "talk, on path, int.MinValue → floor");
        Chk(Decide(Talk, true, true, 0, 0) == 0, "talk, on path, exactly the floor → floor");
        Chk(Decide(Talk, true, true, 2000, 0) == 2000, "talk, on path, positive → his own (not raised)");
        Chk(Decide(Talk, true, true, Boost, 0) == Boost, "talk, on path, already Boost → unchanged");
        Chk(Decide(Talk, true, true, 2_000_000, 0) == 2_000_000, "talk, on path, above Boost → his own");
        Chk(Decide(Talk, true, true, -100_000, 5000) == 5000, "talk, on path, another floor is used");
        Chk(Decide(Talk, true, true, 7000, 5000) == 7000, "talk, on path, above another floor → his own");
        foreach (var l in new[] { Talk, Choose })
            foreach (bool onPath in new[] { false, true })
            {
                // Non-human candidates keep their value at every level and path, including a high
                // one of 500000.
                Chk(Decide(l, false, onPath, -100_000, 0) == -100_000, $"{Name(l)}, path={onPath}, another club → unchanged");
                Chk(Decide(l, false, onPath, 500_000, 0) == 500_000, $"{Name(l)}, path={onPath}, another club with an override → the override");
            }
        foreach (bool isHuman in new[] { false, true })
            foreach (bool onPath in new[] { false, true })
                Chk(Decide(None, isHuman, onPath, -100_000, 0) == -100_000
                    && Decide(None, isHuman, onPath, 300, 0) == 300, $"not listed, human={isHuman}, path={onPath} → unchanged");

        // Parse must treat a missing level as talk, ignore case and padding, and refuse
        // near-misses with null.
        Chk(Parse(null) == Talk && Parse("") == Talk && Parse("  ") == Talk, "level missing → talk");
        Chk(Parse("talk") == Talk && Parse("TALK") == Talk && Parse(" Talk ") == Talk, "talk");
        Chk(Parse("choose") == Choose && Parse("Choose") == Choose, "choose");
        Chk(Parse("yes") == null && Parse("1") == null && Parse("talkk") == null, "unknown level refused");

        // Builds a 600-word stack of distinct filler words 4096+i that fall in no tested range or
        // list, then writes the given words at the given indices.
        long[] Fill(params (int at, long v)[] put)
        {
            var w = new long[600];
            for (int i = 0; i < w.Length; i++) w[i] = 4096 + i;
            foreach (var (at, v) in put) w[at] = v;
            return w;
        }
        // Trailing bytes after the sub are ignored, and length stops at 19.
        Chk(ParsePrologue(new byte[] { 0x55, 0x41, 0x57, 0x41, 0x56, 0x41, 0x55, 0x41, 0x54, 0x56, 0x57, 0x53, 0x48, 0x81, 0xEC, 200, 4, 0, 0, 0x48, 0x8D }, out int p1, out int f1, out int l1)
            && p1 == 8 && f1 == 0x4C8 && l1 == 19, $"prologue parsed ({p1} pushes, frame 0x{f1:X}, {l1} bytes)");
        // 8 + 0x4C8 + 8*8 = 0x510 bytes, which is 162 stack words, the pair distance used in the
        // FindPath checks below.
        Chk(PairDistance(8, 0x4C8) == 0x510, "pair distance 0x510 (seen 11-15: 18ED952@1D8, 18B7F83@6E8)");
        Chk(ParsePrologue(new byte[] { 0x53, 0x48, 0x83, 0xEC, 32 }, out int pp, out int ff, out int ll)
            && pp == 1 && ff == 32, "short prologue");
        // Both refusals are covered: no leading push, and pushes followed by something other than
        // sub rsp.
        Chk(!ParsePrologue(new byte[] { 0x48, 0x89, 0x5C, 0x24, 0x08 }, out _, out _, out _), "no pushes → not understood");
        Chk(!ParsePrologue(new byte[] { 0x55, 0x48, 0x8B, 0xEC }, out _, out _, out _), "pushes without sub rsp → not understood");
        // IndexOf returns the match start, 1 here, and -1 when the buffer ends one byte before the
        // pattern does; ?? tokens match any byte.
        Chk(IndexOf(new byte[] { 0x01, 0x41, 0xFF, 0x92, 208, 0, 0, 0, 0x89, 0xC7 },
            "41 FF 92 D0 00 00 00 89 C7", 0, int.MaxValue) == 1, "pattern found");
        Chk(IndexOf(new byte[] { 0x01, 0x41, 0xFF, 0x92, 208, 0, 0, 0, 0x89 },
            "41 FF 92 D0 00 00 00 89 C7", 0, int.MaxValue) == -1, "pattern cut short");
        Chk(IndexOf(new byte[] { 0xE8, 0x01, 0x02, 0x03, 0x04, 0x4D }, "E8 ?? ?? ?? ?? 4D", 0, int.MaxValue) == 0, "wildcards");

        // The inner test is a range check, and the outer set is a list of exact caller words.
        Func<long, bool> manager = v => InRange(v, 0x7FF6018ED530L, 0x7FF6018EF43CL);
        var mgr = new long[] { 0x7FF6018B7F83L, 0x7FF6018B8ADCL, 0x7FF6024B473CL };
        const int window = 300;
        const int pair = 162;
        long hit;
        // Each positive case puts the inner word at i and its caller exactly 162 words higher,
        // such as 59 and 221, and out must return that caller.
        Chk(FindPath(Fill((59, 0x7FF6018ED952L), (221, 0x7FF6018B7F83L)), manager, mgr, pair, window, out hit) == 59
            && hit == 0x7FF6018B7F83L,
            "the 11-15 layout: 18ED952@1D8, caller 18B7F83@6E8 → on path");
        Chk(FindPath(Fill((10, 0x7FF6018EDA26L), (172, 0x7FF6018B8ADCL)), manager, mgr, pair, window, out hit) == 10
            && hit == 0x7FF6018B8ADCL,
            "second interest call, second caller → on path");
        Chk(FindPath(Fill((259, 0x7FF6018EF081L), (421, 0x7FF6018B7F83L)), manager, mgr, pair, window, out hit) == 259
            && hit == 0x7FF6018B7F83L,
            "review 11-16: 18EF081@818 under 18B7F83@D28 → on path");
        Chk(FindPath(Fill((273, 0x7FF6018EF0D1L), (435, 0x7FF6018B7F83L)), manager, mgr, pair, window, out _) == 273,
            "run 2: 18EF0D1@888 under 18B7F83@D98 → on path");
        // The negative cases show that both halves are needed, that the distance is exact, and
        // that the range excludes its bounds and neighbours.
        Chk(FindPath(Fill((10, 0x7FF6018ED952L)), manager, mgr, pair, window, out _) == -1,
            "inner address alone (stale) → not on path");
        Chk(FindPath(Fill((10, 0x7FF6018B7F83L)), manager, mgr, pair, window, out _) == -1,
            "caller address alone → not on path");
        Chk(FindPath(Fill((10, 0x7FF6018ED952L), (173, 0x7FF6018B7F83L)), manager, mgr, pair, window, out _) == -1,
            "pair one word off → not on path");
        Chk(FindPath(Fill((10, 0x7FF6018A7BECL), (172, 0x7FF6018B7F83L)), manager, mgr, pair, window, out _) == -1,
            "another function's address paired with a caller → not on path");
        Chk(FindPath(Fill((10, 0x7FF6018ED4F0L), (172, 0x7FF6018B7F83L)), manager, mgr, pair, window, out _) == -1,
            "just before 0x18ED530 → not on path");
        Chk(FindPath(Fill((10, 0x7FF6018EF450L), (172, 0x7FF6018B7F83L)), manager, mgr, pair, window, out _) == -1,
            "just after its end → not on path");
        Chk(FindPath(Fill((10, 0x7FF6018ED530L), (172, 0x7FF6018B7F83L)), manager, mgr, pair, window, out _) == -1,
            "its first byte (never a return address) → not on path");
        Chk(FindPath(Fill((5, 0x7FF6018ED952L), (40, 0x7FF6018EF081L), (202, 0x7FF6018B7F83L)), manager, mgr, pair, window, out _) == 40,
            "stale inner below, real pair above → found");
        // A window of 600 would run past the stack, but the cap at 600 - 162 keeps index 550 out
        // of reach.
        Chk(FindPath(Fill((550, 0x7FF6018ED952L)), manager, mgr, pair, 600, out _) == -1,
            "inner too close to the stack top for its pair → no read past the end");
        Chk(FindPath(Fill((250, 0x7FF6018ED952L), (412, 0x7FF6018B7F83L)), manager, mgr, pair, 200, out _) == -1,
            "beyond the window → not tried");
        Chk(FindPath(Fill((59, 0x7FF6018ED952L), (221, 0x7FF6018B7F83L)), null, mgr, pair, window, out _) == -1,
            "not located (no range) → never on path");
        Chk(FindPath(Fill((59, 0x7FF6018ED952L), (221, 0x7FF6018B7F83L)), manager, mgr, 0, window, out _) == -1,
            "no distance → never on path");
        Chk(FindPath(new long[3], manager, mgr, pair, window, out _) == -1, "tiny stack");
        Chk(InRange(0x7FF6018EF081L, 0x7FF6018ED530L, 0x7FF6018EF43CL) && !InRange(0x7FF6018ED530L, 0x7FF6018ED530L, 0x7FF6018EF43CL) && !InRange(0x7FF6018EF43CL, 0x7FF6018ED530L, 0x7FF6018EF43CL), "range bounds");

        // For this prologue PairDistance gives 0x370 bytes, which is 110 words, matching
        // recheckPair below.
        Chk(ParsePrologue(new byte[] { 0x55, 0x41, 0x57, 0x41, 0x56, 0x41, 0x55, 0x41, 0x54, 0x56, 0x57, 0x53, 0x48, 0x81, 0xEC, 40, 3, 0, 0 }, out int rp, out int rf, out _)
            && PairDistance(rp, rf) == 0x370, "0x18B6390's prologue → pair 0x370");
        // Here the inner test matches a single exact word rather than a range.
        Func<long, bool> choosingRecheck = v => v == 0x7FF6018B901FL;
        var cr = new long[] { 0x7FF6018AC6A1L };
        const int recheckPair = 110;
        Chk(FindPath(Fill((119, 0x7FF6018B901FL), (229, 0x7FF6018AC6A1L)), choosingRecheck, cr, recheckPair, window, out hit) == 119
            && hit == 0x7FF6018AC6A1L,
            "seq 240: 18B901F@3B8 under 18AC6A1@728 → the re-check is choosing");
        Chk(FindPath(Fill((119, 0x7FF6018B8D27L), (229, 0x7FF6018AC6A1L)), choosingRecheck, cr, recheckPair, window, out _) == -1,
            "seq 231: 18B8D27@3B8 (the winner's own interest) → not choosing");
        // A three-word chain with a different middle caller matches neither pair definition.
        Chk(FindPath(Fill((149, 0x7FF6018EC8F6L), (221, 0x7FF6018B8182L), (331, 0x7FF6018AC6A1L)), choosingRecheck, cr, recheckPair, 400, out _) == -1,
            "seq 241: the hand-over 18EC8F6@4A8 / 18B8182@6E8 / 18AC6A1@A58 → not choosing");
        Chk(FindPath(Fill((149, 0x7FF6018EC8F6L), (221, 0x7FF6018B8182L), (331, 0x7FF6018AC6A1L)), manager, mgr, pair, 400, out _) == -1,
            "seq 241 is not 0x18ED530's either");
        Chk(FindPath(Fill((119, 0x7FF6018B901FL), (230, 0x7FF6018AC6A1L)), choosingRecheck, cr, recheckPair, window, out _) == -1,
            "re-check one word off → not choosing");
        return bad;
    }

    public static int IndexOf(byte[] hay, string pattern, int from = 0, int to = int.MaxValue)
    {
        // A null buffer gives not found, while a non-hex token makes Convert.ToInt32 throw.
        if (hay == null) return -1;
        var toks = pattern.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var pat = new int[toks.Length];
        for (int i = 0; i < toks.Length; i++)
            pat[i] = toks[i].StartsWith("?") ? -1 : Convert.ToInt32(toks[i], 16);
        // to is the last allowed start, inclusive, and a negative from is clamped to 0. If the
        // pattern is longer than the buffer, last goes negative and nothing is scanned.
        int last = Math.Min(hay.Length - pat.Length, to);
        for (int i = Math.Max(0, from); i <= last; i++)
        {
            bool match = true;
            for (int j = 0; j < pat.Length && match; j++)
                match = pat[j] < 0 || hay[i + j] == pat[j];
            if (match) return i;
        }
        return -1;
    }
}

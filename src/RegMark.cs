namespace FmLlm;

// This session's registrations: when each kind was filled in, for memory lessons that name the form the manager filled.
internal static class RegMark
{
    internal readonly record struct Mark(string Kind, int Person, uint Uid, int At);
    /// <summary>
    /// Shared across callers; every read and write goes through lock (Marks).
    /// </summary>
    static readonly List<Mark> Marks = new();

    public static void Note(string kind, int at) => Note(kind, 0, 0, at);
    public static void Note(string kind, int person, uint uid, int at)
    {
        // Best-effort bookkeeping for the lesson text only: a mark must never cost a registration its reply.
        try { lock (Marks) { Marks.RemoveAll((m) => m.Kind == kind); Marks.Add(new Mark(kind, person, uid, at)); } } catch { }
    }

    // The kind a system confirmation line registered: "contract", "promise", or null when the line confirms no registration
    // (offer-form lines included).
    public static string WordsKind(string l)
    {
        // Offer-form lines are ruled out first, even when they carry a registration word.
        if (l == null || !l.StartsWith("系统：") || l.Contains("报价表") || l.Contains("offer form") || l.Contains("이적 제안서")) return null;
        if (!(l.Contains("已登记") || l.Contains("并登记") || l.Contains("填进") || l.Contains("and registered") || l.Contains("Filled in")
              || l.Contains("Promises page registered") || l.Contains("등록 완료") || l.Contains("입력 완료")))
            return null;
        // A registration line without promise-page words counts as a contract.
        if (!l.Contains("承诺页") && !l.Contains("Promises page") && !l.Contains("약속 페이지")) return "contract";
        return "promise";
    }

    /// <summary>
    /// Any game string other than "other", null included, is the wide game.
    /// </summary>
    public static bool Wide(string game) => game != "other";

    // Flush decision: the wide game clears for a known person whenever anything is there to clear; other games go by Clears.
    public static bool Cancels(string game, string kind, int allowPerson, uint allowUid, uint talkUid, ICollection<Mark> marks,
        ICollection<string> wordKinds) =>
        Wide(game)
            ? (allowPerson > 0
                ? (wordKinds?.Count ?? 0) <= 0 ? (marks?.Count ?? 0) > 0 : true
                : false)
            : Clears(kind, allowPerson, allowUid, talkUid, marks, wordKinds);

    // Two non-zero uids that differ; zero on either side means unknown, and unknown is not refutation.
    public static bool KnownOther(uint a, uint b) => a != 0 && b != 0 && a != b;

    // The kind's own line, or a mark of the kind for the same person whose uid isn't known to be someone else's.
    public static bool Clears(string kind, int allowPerson, uint allowUid, uint talkUid,
        IEnumerable<Mark> marks, ICollection<string> wordKinds) =>
        allowPerson > 0 && !KnownOther(allowUid, talkUid) && ((wordKinds != null && wordKinds.Contains(kind)) || (marks ?? Enumerable.Empty<Mark>()).Any((m) =>
            m.Kind == kind && m.Person == allowPerson && !KnownOther(m.Uid, talkUid)));

    // Registrations marked after `index`, as kinds. Removed. The filter and the removal share one lock, a write between them would be lost.
    public static List<string> TakeAfter(int index) =>
        TakeMarksAfter(index).Select((m) => m.Kind).Distinct().ToList();

    public static List<Mark> TakeMarksAfter(int index)
    {
        lock (Marks)
        {
            var got = Marks.Where((m) => m.At > index).ToList();
            Marks.RemoveAll((m) => m.At > index);
            return got;
        }
    }

    public static void Drop(string kind) { lock (Marks) Marks.RemoveAll((m) => m.Kind == kind); }
    public static void Reset() { lock (Marks) Marks.Clear(); }
}

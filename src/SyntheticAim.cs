using System;
using System.Collections.Generic;
using System.Linq;

namespace FmLlm;

/// <summary>Remembers which named elements our own synthetic presses and sends were aimed at,
/// per frame, so a press on the feedback buttons can be told apart from the player's.</summary>
internal sealed class SyntheticAim
{
    /// <summary>
    /// Only the newest 32 notes are kept; older ones drop from the front.
    /// </summary>
    const int Keep = 32;
    readonly List<(int F, string[] N)> _recent = new();

    public void Note(int frame, IEnumerable<string> names)
    {
        // A null list still records the frame but can match nothing. Empty names are dropped.
        _recent.Add((frame, (names ?? Enumerable.Empty<string>()).Where(n => !string.IsNullOrEmpty(n)).ToArray()));
        if (_recent.Count > Keep)
            _recent.RemoveRange(0, _recent.Count - Keep);
    }

    /// <summary>True if a note from the last <paramref name="window"/> frames (not after
    /// <paramref name="now"/>) carried one of these names.</summary>
    public bool AimedAt(int now, int window, ICollection<string> names)
    {
        foreach (var (f, ns) in _recent)
            if (now - f >= 0 && now - f <= window && ns.Any(names.Contains))
                return true;
        return false;
    }

    /// <summary>Names of the feedback buttons.</summary>
    public static readonly HashSet<string> FeedbackButtons = new() { "fmllm-feedback", "fmllm-settings-feedback", "fmllm-feedback-send" };

    /// <summary>Self-test with no game and no threads; returns the failed checks.</summary>
    internal static List<string> SelfTest()
    {
        var bad = new List<string>();
        // Collects every failed check rather than stopping at the first.
        void Chk(bool ok, string what) { if (!ok) bad.Add(what); }
        SyntheticAim ss = new();
        Chk(!ss.AimedAt(10, 2, FeedbackButtons), "nothing sent: the player's");
        // Notes that name none of the feedback buttons never make a press ours, even in the same
        // frame.
        ss.Note(10, new[] { "", "inputs-combobox", "frames-contract-terms", "ContractNegotiationTool" });
        Chk(!ss.AimedAt(10, 2, FeedbackButtons) && !ss.AimedAt(11, 2, FeedbackButtons), "a click in the table during the fill: still the player's 反馈 (the 0.29.3 miss)");
        ss.Note(20, new[] { "", "fmllm-feedback", "fmllm-head", "fmllm-chat" });
        Chk(ss.AimedAt(20, 2, FeedbackButtons) && ss.AimedAt(22, 2, FeedbackButtons), "a synthetic press on 反馈: the bridge's, within 2 frames");
        Chk(!ss.AimedAt(23, 2, FeedbackButtons), "3 frames later: no longer");
        Chk(!ss.AimedAt(19, 2, FeedbackButtons), "a click noted after `now` doesn't count");
        ss.Note(30, new[] { "fmllm-feedback-send" });
        Chk(ss.AimedAt(31, 2, FeedbackButtons), "a synthetic submit on 发送: the bridge's");
        ss.Note(40, new[] { "fmllm-settings-feedback", "AiPluginTab" });
        Chk(ss.AimedAt(40, 2, FeedbackButtons), "the settings tab's 反馈: the bridge's");
        // 100 notes over frames 100..199 leave 32, none of them naming a button.
        for (int i = 0; i < 100; i++)
            ss.Note(100 + i, new[] { "row" });
        Chk(!ss.AimedAt(199, 2, FeedbackButtons) && ss._recent.Count <= Keep, "kept short");
        ss.Note(200, null);
        Chk(!ss.AimedAt(200, 2, FeedbackButtons), "no names: not ours");
        return bad;
    }
}

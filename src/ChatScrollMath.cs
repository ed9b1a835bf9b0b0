using System;

namespace FmLlm;

/// Scroll arithmetic for the chat transcript
internal static class ChatScrollMath
{
    /// <summary>Scroll needed to show a last row (<paramref name="lastRowBottom"/>) given the viewport height, in the scroller's coordinates. NaN when there is nothing to scroll.</summary>
    public static float Needed(float lastRowBottom, float viewportHeight)
        => float.IsNaN(lastRowBottom) || float.IsNaN(viewportHeight) || viewportHeight < 5 || lastRowBottom < 0
            ? float.NaN : Math.Max(0, lastRowBottom - viewportHeight);
    /// True when a scroller's recorded extent (high value) no longer matches the position needed for its content (beyond the given tolerance), i.e. its range still reflects an earlier, shorter subject
    public static bool Stale(float highValue, float needed, float tolerance = 14f)
        => float.IsNaN(needed) || float.IsNaN(highValue) ? false : Math.Abs(highValue - needed) > tolerance;
}

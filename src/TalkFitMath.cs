namespace FmLlm;

/// <summary>Pure layout math for fitting the talk window into its host panel.</summary>
internal static class TalkFitMath
{
    /// <summary>
    /// Readings that must agree in a row before Step reports true.
    /// </summary>
    internal const int Confirm = 3;

    /// <summary>
    /// Fit modes: 0 is not styled yet, then one line or wrapping.
    /// </summary>
    internal const int OneLine = 1, Wrap = 2;

    /// <summary>World units per layout unit; 1 when either height is unusable.</summary>
    internal static float Scale(float worldHeight, float layoutHeight)
    {
        // !(x > 1f) is also true for NaN, so zero, negative or NaN heights all give 1. World 540
        // over layout 1080 gives 0.5.
        if (!(layoutHeight > 1f) || !(worldHeight > 1f) || float.IsNaN(worldHeight) || float.IsNaN(layoutHeight)) return 1f;
        return worldHeight / layoutHeight;
    }

    /// <summary>Whether the host's height, with or without the cost added, crosses the
    /// anchor's height.</summary>
    internal static bool Tight(bool inLayout, float hostH, float ancH, float cost)
    {
        if (float.IsNaN(hostH) || float.IsNaN(ancH) || float.IsNaN(cost)) return false;
        // The threshold is the anchor height plus 1. In layout: host 500, anchor 400, cost 150 is
        // tight, since 500 > 401 and 350 <= 401.
        float r = ancH + 1f;
        // Out of layout, the host must be at or below the threshold, more than 2 under the anchor,
        // and pushed past the threshold by the cost.
        return inLayout ? (hostH > r && hostH - cost <= r) : (hostH <= r && ancH - hostH > 2f && hostH + cost > r);
    }

    /// <summary>Counts agreeing readings in a row; true once <see cref="Confirm"/> agree.</summary>
    internal static bool Step(ref int streak, bool agrees)
    {
        // One disagreeing reading restarts the count at 0.
        streak = agrees ? streak + 1 : 0;
        return streak >= Confirm;
    }

    /// <summary>The mode after one reading: it changes only once <see cref="Confirm"/> settled readings in a
    /// row want the other mode (an unstyled button takes the mode they want); unsettled readings change nothing.</summary>
    internal static int Next(int mode, bool tight, bool settled, ref int streak)
    {
        if (!settled) return mode;
        int want = tight ? Wrap : OneLine;
        if (!Step(ref streak, want != mode)) return mode;
        streak = 0;
        return want;
    }
}

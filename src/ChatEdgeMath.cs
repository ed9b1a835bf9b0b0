using System;

namespace FmLlm;

/// <summary>
/// Pure geometry for the embedded chat block, with no Unity types. The chat block is a movable,
/// edge-resizable card. In docked mode it is a fixed-width column at the screen's left or right
/// under the header, so moving bindings can't resize it under the reader. Resize and drag clamps
/// put the minimum before the maximum in every Math.Max/Min.
/// </summary>
internal static class ChatEdgeMath
{
    /// <summary>min chat box width</summary>
    public const float MinW = 320f;
    /// <summary>min chat box height</summary>
    public const float MinH = 320f;
    /// <summary>docked console minimum width</summary>
    public const float DockMin = 280f;
    /// <summary>docked console default width</summary>
    public const float DockDefault = 400f;
    /// <summary>docked column cap as a fraction of the panel width</summary>
    public const float DockMaxFrac = 0.6f;
    /// <summary>Radii of the chat block: outer card corner and inner message/input rows.</summary>
    public const float CardRadius = 16f;
    public const float RowRadius = 10f;
    /// <summary>Horizontal card inset from each room edge. Each side is inset independently,
    /// never as a fixed centered width.</summary>
    public const float CardInset = 8f;
    /// <summary>Vertical gutter between the card and its neighbours.</summary>
    public const float CardGap = 8f;
    /// <summary>reserve padding beside the card outside classic mode</summary>
    public const float CardReservePad = 16f;

    /// <summary>docked top</summary>
    public const float DockTop = 56f;
    /// <summary>classic-mode bottom inset</summary>
    public const float ClassicBottom = 8f;
    /// <summary>Re-open button inset from the column corners, and the corner resize grip inset.
    /// Classic chat keeps its asymmetric inset.</summary>
    public const float FabInset = 12f;
    /// <summary>the classic overlay keeps the asymmetric inset it shipped with.</summary>
    public const float FabClassicRight = 6f;
    public const float FabClassicBottom = 4f;
    public const float CornerGripInset = 5f;
    public const float CornerGripClassicInset = 1f;
    /// <summary>message-row face: a small square pinned to the leading edge of rows.
    /// AvatarGap = message text↔avatar gap.</summary>
    public const float AvatarSize = 26f;
    public const float AvatarGap = 7f;

    /// <summary>share of the panel the docked column and an open list may take together.</summary>
    public const float WithListFrac = 0.8f;
    /// <summary>
    /// Top is DockTop (56) unless reserve mode is on. Non-classic cards keep an 8px inset on both
    /// sides, so e.g. (8, 8, 8) in reserve mode and (8, 56, 8) otherwise.
    /// </summary>
    public static (float Left, float Top, float Right) CardEdges(bool reserveActive, bool classic = false)
    {
        // stack-mode chat must not overlap or touch the zz/board edge (`reserveActive`),
        // so Left starts with the 8px gutter. Classic keeps its one-side-only geometry.
        return classic
            ? (0f, reserveActive ? 0f : DockTop, reserveActive ? 0f : CardInset)
            : (CardInset, reserveActive ? CardInset : DockTop, CardInset);
    }
    /// <summary>messages/log column top: in reserve mode it is never above DockTop; otherwise the
    /// column top stays as it is.</summary>
    public static float ListTop(float columnTop, bool reserveActive) => reserveActive ? Math.Max(columnTop, DockTop) : columnTop;
    /// <summary>chat-block card corner radius: rounded card outside classic mode, rectangular there.</summary>
    public static float CardRadiusFor(bool classic) => classic ? 0f : CardRadius;
    /// <summary>
    /// One pixel inside the card radius: 15 outside classic mode, 0 in classic.
    /// </summary>
    public static float CardInnerRadiusFor(bool classic) => classic ? 0f : CardRadius - 1f;
    public static float ReservePadFor(bool classic) => classic ? 0f : CardReservePad;
    public static (float Right, float Bottom) FabInsetFor(bool classic)
        => classic ? (FabClassicRight, FabClassicBottom) : (FabInset, FabInset);
    public static float CornerGripInsetFor(bool classic) => classic ? CornerGripClassicInset : CornerGripInset;
    /// <summary>
    /// One less than the grip inset: 4 outside classic mode.
    /// </summary>
    public static float CornerGripRadiusFor(bool classic) => classic ? 0f : CornerGripInset - 1f;
    /// <summary>
    /// Rows that are not mine carry an avatar outside classic mode, so they lose 33px, e.g. 400
    /// becomes 367.
    /// </summary>
    public static float BubbleRowMax(float bubbleMax, bool mine, bool classic) => (mine || classic) ? bubbleMax : bubbleMax - (AvatarSize + AvatarGap);

    // ---------------- geometry value types (no engine types in the calc module) ----------------
    [Flags]
    public enum Edge { None = 0, L = 1, R = 2, T = 4, B = 8 }
    public struct Box
    {
        public float X, Y, W, H;
        public Box(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
        /// <summary>
        /// One optional decimal, e.g. "12.5,40 320x320".
        /// </summary>
        public override string ToString() => $"{X:0.#},{Y:0.#} {W:0.#}x{H:0.#}";
    }

    /// <summary>parse a cfg string (left/right/top/bottom, or any mix of l/r/t/b, in any case) into a
    /// combined edge mask; of the opposing pairs, l+r keeps l and t+b keeps t.</summary>
    public static Edge Parse(string s)
    {
        var e = Edge.None;
        // Null or empty gives None, which callers get as no edge.
        if (string.IsNullOrEmpty(s)) return e;
        s = s.ToLowerInvariant();
        // Whole words are matched before the letter scan. Scanned letter by letter, "left" would
        // give L|T and "bottom" would reduce to T.
        if (s == "left") return Edge.L;
        if (s == "right") return Edge.R;
        if (s == "top") return Edge.T;
        if (s == "bottom") return Edge.B;
        // Letters other than l/r/t/b are ignored.
        foreach (var ch in s)
        {
            if (ch == 'l') e |= Edge.L;
            else if (ch == 'r') e |= Edge.R;
            else if (ch == 't') e |= Edge.T;
            else if (ch == 'b') e |= Edge.B;
        }
        // L wins over R, so "lr" behaves like "l".
        if ((e & Edge.L) != 0 && (e & Edge.R) != 0) e &= ~Edge.R;
        if ((e & Edge.T) != 0 && (e & Edge.B) != 0) e &= ~Edge.B;
        return e;
    }
    /// <summary>
    /// Letter order is t,b,l,r, which Parse reads back to the same mask, e.g. T|L gives "tl". None
    /// gives "".
    /// </summary>
    public static string Name(Edge e)
    {
        var s = "";
        if ((e & Edge.T) != 0) s += "t";
        if ((e & Edge.B) != 0) s += "b";
        if ((e & Edge.L) != 0) s += "l";
        if ((e & Edge.R) != 0) s += "r";
        return s;
    }

    /// <summary>move only the grabbed edge(s) by (dx,dy) host px: left/top move origin+size, right/bottom
    /// grow the far edge, each clamped to the minimum box and the host panel bounds (0..hw, 0..hh).</summary>
    public static Box Resize(Box s, Edge e, float dx, float dy, float hw, float hh, float minW = MinW, float minH = MinH)
    {
        // Work in edge coordinates, so moving one edge leaves the opposite edge fixed.
        float x0 = s.X, x1 = s.X + s.W, y0 = s.Y, y1 = s.Y + s.H;
        // The outer Max runs last. When the panel start and the minimum width conflict, 0 wins:
        // x0=50, W=320, dx=-100 gives x0=0.
        if ((e & Edge.L) != 0) x0 = Math.Max(0, Math.Min(x1 - minW, x0 + dx));
        // Uses the x0 already moved above. Here the outer Max lets the minimum width win over hw.
        if ((e & Edge.R) != 0) x1 = Math.Max(x0 + minW, Math.Min(hw, x1 + dx));
        if ((e & Edge.T) != 0) y0 = Math.Max(0, Math.Min(y1 - minH, y0 + dy));
        if ((e & Edge.B) != 0) y1 = Math.Max(y0 + minH, Math.Min(hh, y1 + dy));
        return new Box(x0, y0, x1 - x0, y1 - y0);
    }

    // ---------------- docked console width + caps ----------------
    /// <summary>docked width cap: 60% of the panel (1680 when the panel width is unknown); while the list
    /// is open, the dock and the list together take at most 80% of the panel. Never below DockMin.</summary>
    public static float DockCap(float panelW, bool listOpen, float listW)
    {
        // A panel width of zero or less is treated as 1680, which gives a 1008 cap.
        float pw = panelW > 0 ? panelW : 1680f;
        float w = DockMaxFrac * pw;
        // Example with pw=1920 and listW=500: min(1152, 1536-500) = 1036. A negative listW counts
        // as 0.
        if (listOpen) w = Math.Min(w, WithListFrac * pw - Math.Max(0f, listW));
        // The 280 floor holds even when the list leaves less room.
        return Math.Max(DockMin, w);
    }
    public static float ClampDock(float w, float panelW) => ClampDock(w, panelW, false, 0f);
    public static float ClampDock(float w, float panelW, bool listOpen, float listW)
    {
        // NaN, zero or negative widths fall back to 400. Positive infinity is kept and clamped to
        // the cap below.
        if (float.IsNaN(w) || w <= 0) w = DockDefault;
        return Math.Max(DockMin, Math.Min(DockCap(panelW, listOpen, listW), w));
    }

    /// <summary>reserve-mode width ceiling: the reserve column width when it leaves at least MinW,
    /// otherwise the plain dock cap.</summary>
    public static float DockMax(float panelW, float screenW, float minScale, bool reserveOn,
        bool listOpen = false, float listW = 0f, float reservePad = 0f)
    {
        float d = DockCap(panelW, listOpen, listW);
        if (!reserveOn) return d;
        float max = ReserveMath.MaxColumn(screenW, panelW, minScale, reservePad);
        // A reserve column narrower than MinW (320) is ignored and the plain cap is used instead.
        return max < MinW ? d : Math.Max(DockMin, Math.Min(d, max));
    }

    /// <summary>dock-width resize: the dragged inner edge follows the cursor, clamped to
    /// [DockMin, max]. With dockLeft, inner = right edge: w = startW + dx.</summary>
    public static float DockResize(float startW, bool dockLeft, float dx, float max)
    {
        // Docked right, the inner edge is the left one, so dragging left (negative dx) widens: 400
        // with dx=-50 gives 450.
        float target = dockLeft ? startW + dx : startW - dx;
        // A max below DockMin is raised to DockMin, so the range never inverts.
        return Math.Max(DockMin, Math.Min(Math.Max(DockMin, max), target));
    }

    public static Edge InnerEdge(bool dockLeft) => dockLeft ? Edge.R : Edge.L;
}

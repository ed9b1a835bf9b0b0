using System.Globalization;

namespace FmLlm;

// Pure half of the reserved-column placement: what column width to reserve and what scale the game ends up at,
// from nothing but plain numbers. No shared state, no game types.
internal static class ReserveMath
{
    public const float Column = 400f;     // reference column width
    // Narrowest the chat column may be taken down to.
    public const float MinColumn = 320f;
    public const float DefaultMinScale = 0.69f; // below this game text is too small to read: no reservation
    // Width the reference numbers were computed at (1680×1050).
    public const float RefWidth = 1680f;

    // The widest column that still keeps the shown game text at `minScale`, and never more than half the width.
    public static float MaxColumn(float screenW, float w, float minScale = DefaultMinScale, float pad = 0f)
    {
        if (float.IsNaN(w) || w < 1f) w = RefWidth;
        if (float.IsNaN(minScale) || minScale <= 0f) minScale = DefaultMinScale;
        if (float.IsNaN(pad) || pad < 0f) pad = 0f;
        var ppu = screenW > 0 ? screenW / w : 1f;
        // Example at w 1680 and minScale 0.69: a 1680 screen (ppu 1) gives floor(520.8) = 520,
        // under the half-width 840, and a 1280 screen (ppu 0.762) gives 158. The 1e-3 keeps a
        // result that lands a hair under a whole number from losing a pixel.
        return MathF.Min(MathF.Floor(w * (1f - minScale / ppu) - pad + 1e-3f), MathF.Floor(w * 0.5f - pad));
    }

    internal sealed class Plan
    {
        public bool Make;       // false: even the narrowest column leaves the game unreadable — no column
        public float ColumnW;
        public float S;
        public float Bottom;    // the bottom offset the bar is reserved at
        public float Ppu;       // screen pixels per game UI pixel at this width
        public float Shown;     // game text at S, measured against its standard size = ppu × S
        public float ShownAtMin;// game text if the column were taken down to MinColumn
        public string Why = ""; // set only when no column is made
    }

    // `pad`: device safe-area inset, subtracted from the column on both bounds.
    public static Plan Decide(float screenW, float w, float h, float minScale = DefaultMinScale,
        float column = Column, float pad = 0f)
    {
        if (float.IsNaN(column) || column <= 0f) column = Column;
        if (float.IsNaN(w) || w < 1f) w = RefWidth;
        if (float.IsNaN(minScale) || minScale <= 0f) minScale = DefaultMinScale;
        if (float.IsNaN(pad) || pad < 0f) pad = 0f;
        // The share of the width left to the game, never under 0.5, rounded to three places: w
        // 1680 with a 400 column gives 0.762.
        float Scale(float col) => (float)Math.Round(Math.Max(0.5f, (w - col - pad) / w), 3);
        var p = new Plan { Ppu = screenW > 0 ? screenW / w : 1f };
        // Worked out before any decision, so the refusal text can quote it.
        p.ShownAtMin = Scale(MinColumn) * p.Ppu;
        // Clamp to the game's own floor too: the column never takes more than half the width.
        var col = MathF.Min(column, MathF.Floor(w * 0.5f - pad));
        // Example: a 1280 screen at w 1680 gives 0.762 × 0.762 ≈ 0.58, under 0.69. The narrowed
        // width then comes to 158, below MinColumn, so no column is made.
        if (Scale(col) * p.Ppu < minScale)
        {
            // Narrow the column until the text is readable; below MinColumn no column is made.
            col = MathF.Floor(w * (1f - minScale / p.Ppu) - pad + 1e-3f);
            if (col < MinColumn)
            {
                p.Make = false;
                // The requested width is kept and the game stays unscaled (S 1), so the shown size
                // is just ppu.
                p.ColumnW = column;
                p.S = 1f;
                p.Shown = p.Ppu;
                p.Why = $"screen {screenW:0} px: even a {MinColumn:0} column leaves the game at {p.ShownAtMin.ToString("0.00", CultureInfo.InvariantCulture)} of its standard size, under {minScale.ToString("0.00", CultureInfo.InvariantCulture)}";
                return p;
            }
        }
        p.Make = true;
        p.ColumnW = col;
        p.S = Scale(col);
        // A negative offset: h 1050 at S 0.762 gives -(1377.95 - 1050), rounded to -328.
        p.Bottom = (float)Math.Round(-(h / p.S - h), 1);
        p.Shown = p.S * p.Ppu;
        return p;
    }

    // Width for the advisor comment bubbles to break their lines at: the column less 100, at least 200.
    public static float BubbleMaxFor(float columnW) => MathF.Max(200f, columnW - 100f);

    // One line telling the manager what the settings are set to at this screen width, from the same Decide result
    // the setter used.
    static string Pct(float v) => (v * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
    public static string Describe(Plan p, float screenW, float minScale, Func<string, string, string> T)
    {
        if (float.IsNaN(minScale) || minScale <= 0f) minScale = DefaultMinScale;
        var a = screenW.ToString("0");
        if (!p.Make)
            return T($"本机屏幕 {a} 像素宽：聊天栏就算收到最窄，游戏文字也只有标准大小的 {Pct(p.ShownAtMin)}，低于下限 {Pct(minScale)}，太小看不清，所以不让位，聊天栏照旧盖在游戏右边。" +
                     "（下限在 BepInEx\\config\\fmllm.core.cfg 的 [UI] ReserveMinScale）",
                LangKo.Pick($"This screen is {a} pixels wide: even with the narrowest chat, the game's text would be {Pct(p.ShownAtMin)} of its standard size, under the {Pct(minScale)} floor and too small to read, so no room is made and the chat covers the right of the game as before. " +
                            "(The floor is [UI] ReserveMinScale in BepInEx\\config\\fmllm.core.cfg)", $"이 화면은 가로 {a}픽셀입니다. 채팅을 가장 좁게 줄여도 게임 글자가 표준 크기의 {Pct(p.ShownAtMin)}밖에 안 되어 하한 {Pct(minScale)}보다 작아 읽기 어려우므로, 자리를 비키지 않고 채팅이 이전처럼 게임 오른쪽을 덮습니다. " +
                            "(하한은 BepInEx\\config\\fmllm.core.cfg의 [UI] ReserveMinScale입니다)"));
        // The half-pixel tolerance keeps a full-width column from being described as narrowed.
        return p.ColumnW < Column - 0.5f
            ? T($"本机屏幕 {a} 像素宽：聊天栏收窄到 {p.ColumnW:0}（平时 {Column:0}），游戏画面缩到 {Pct(p.S)}，文字约为标准大小的 {Pct(p.Shown)}（下限 {Pct(minScale)}）。",
                LangKo.Pick($"This screen is {a} pixels wide: the chat narrows to {p.ColumnW:0} (normally {Column:0}), the game shrinks to {Pct(p.S)}, its text about {Pct(p.Shown)} of the standard size (floor {Pct(minScale)}).", $"이 화면은 가로 {a}픽셀입니다. 채팅 폭 {p.ColumnW:0}(평소 {Column:0}), 게임 화면 {Pct(p.S)}, 글자는 표준 크기의 약 {Pct(p.Shown)} (하한 {Pct(minScale)})."))
            : T($"本机屏幕 {a} 像素宽：游戏画面缩到 {Pct(p.S)}，文字约为标准大小的 {Pct(p.Shown)}。",
                LangKo.Pick($"This screen is {a} pixels wide: the game shrinks to {Pct(p.S)}, its text about {Pct(p.Shown)} of the standard size.", $"이 화면은 가로 {a}픽셀입니다. 게임 화면 {Pct(p.S)}, 글자는 표준 크기의 약 {Pct(p.Shown)}입니다."));
    }
}

using System.Text.Json;
using UnityEngine.UIElements;
using Xunit;

namespace FmLlm.Tests;

// The chat column's place beside the game (room made and given back, drag, resize and dock, the
// classic layout) and its language and font, as the player reaches them: F8, the header and edges,
// the config file and /config/reload. Each test leaves the column closed and docked and the
// settings as it found them.
[Collection("host")]
public class LayoutTests(HostFixture f) : IDisposable
{
    public void Dispose()
    {
        if (D("/chat/state").GetProperty("built").GetBoolean()) f.Get("/chat/drag?what=dock");
        Chat(f, false);
    }

    [Fact]
    public void RoomIsMadeForTheChatAndGivenBackUnchanged()
    {
        Chat(f, true);
        var st = Until(() => D("/reserve/state"), s => s.GetProperty("active").GetBoolean());
        var c = st.GetProperty("container");
        double s = st.GetProperty("s").GetDouble();
        // The game's document is scaled from its top-left corner and its bottom moved, so it fills
        // the height left of the column.
        Assert.Equal((st.GetProperty("plan").GetProperty("s").GetDouble(), 400), (s, st.GetProperty("columnW").GetInt32()));
        Assert.Equal((s.ToString("0.####"), st.GetProperty("bottomApplied").GetDouble().ToString("0.##"), $"0,0,{1920 * s:F0},1080"),
            (c.GetProperty("scale").GetString(), c.GetProperty("bottom").GetString(), c.GetProperty("world").GetString()));
        // The game puts its own scale back: written again on the next check.
        int writes = st.GetProperty("writes").GetInt32();
        f.Host.OnMain(() => f.Host.Screens.Root.style.scale = StyleKeyword.Null);
        st = Until(() => D("/reserve/state"), x => x.GetProperty("writes").GetInt32() > writes);
        Assert.Equal(s.ToString("0.####"), st.GetProperty("container").GetProperty("scale").GetString());
        // Switched off in the config file: the document's own values come back.
        f.Cfg("UI", "ReserveSpace", "false");
        try
        {
            st = Until(() => D("/reserve/state"), x => !x.GetProperty("active").GetBoolean());
            c = st.GetProperty("container");
            Assert.Equal(("switched off", "0", "Null", "Null", "0,0,1920,1080"), (st.GetProperty("why").GetString(),
                c.GetProperty("bottom").GetString(), c.GetProperty("scale").GetString(), c.GetProperty("origin").GetString(), c.GetProperty("world").GetString()));
        }
        finally { f.Cfg("UI", "ReserveSpace", "true"); }
        Until(() => D("/reserve/state"), x => x.GetProperty("active").GetBoolean());
        Chat(f, false);
        Assert.Equal("column hidden", Until(() => D("/reserve/state"), x => !x.GetProperty("active").GetBoolean()).GetProperty("why").GetString());
    }

    [Fact]
    public void DraggingAndDockingSaveTheColumnsPlace()
    {
        Chat(f, true);
        Until(() => D("/reserve/state"), s => s.GetProperty("active").GetBoolean());
        // Docked on the right: its inner (left) edge widens it, the other edge is left alone.
        Assert.StartsWith("edge l -100,0: docked right: width 400 → 500", D("/chat/drag?edge=l&dx=-100").GetString());
        Assert.Equal(("500", "-1"), (CfgValue(f, "UI", "ChatDockW"), CfgValue(f, "UI", "ChatX")));
        Assert.Equal(500, Until(() => D("/reserve/state"), s => s.GetProperty("columnW").GetInt32() == 500).GetProperty("columnW").GetInt32());
        Assert.StartsWith("ignored: docked on the right", D("/chat/drag?edge=r&dx=50").GetString());
        // The header dragged by the pointer: the column floats where it was let go, and gives the room back.
        var r = Rect(D("/chat/state").GetProperty("rect").GetString());
        D($"/input/drag?x1={r[0] + 188}&y1={r[1] + 22}&x2={r[0] - 112}&y2={r[1] + 42}");
        Until(() => CfgValue(f, "UI", "ChatX"), x => x != "-1");
        Assert.Equal((r[0] - 300).ToString(), CfgValue(f, "UI", "ChatX"));
        Assert.Equal("column floating", Until(() => D("/reserve/state"), s => !s.GetProperty("active").GetBoolean()).GetProperty("why").GetString());
        // Floating, every edge resizes and the rect is saved; the bottom-right corner keeps the top-left.
        Assert.Contains($"→ {r[0] - 300},{r[1] + 8} 400x864; config ChatX/Y/W/H {r[0] - 300}/{r[1] + 8}/400/864", D("/chat/drag?edge=br&dx=-100&dy=-200").GetString());
        Assert.Equal("unknown edge 'xyz' (l r t b tl tr bl br)", D("/chat/drag?edge=xyz").GetString());
        Assert.StartsWith("FormatException", f.Get("/chat/drag?what=move&dx=abc&dy=1").GetProperty("error").GetString());
        // Docked again: every saved value back to -1 and the room made again.
        Assert.Equal("docked", D("/chat/drag?what=dock").GetString());
        Assert.All(new[] { "ChatX", "ChatY", "ChatW", "ChatH", "ChatDockW" }, k => Assert.Equal("-1", CfgValue(f, "UI", k)));
        Assert.Equal(400, Until(() => D("/reserve/state"), s => s.GetProperty("active").GetBoolean()).GetProperty("columnW").GetInt32());
    }

    [Fact]
    public void ClassicLayoutRebuildsTheColumnFlushAndSkipsTheContactsRoutes()
    {
        Chat(f, true);
        f.Cfg("UI", "ClassicChat", "true");
        try
        {
            var s = Until(() => D("/chat/state"), x => x.GetProperty("classic").GetBoolean());
            // Flush to the screen's right edge under the game's header, no room made, no avatar.
            Assert.Equal(("1520,56,400,1016", false), (s.GetProperty("rect").GetString(), s.GetProperty("reserved").GetBoolean()));
            Assert.Equal("classic layout", D("/reserve/state").GetProperty("why").GetString());
            Assert.Empty(D("/find?name=fmllm-avatar").EnumerateArray());
            foreach (var route in new[] { "/chat/contacts?text={}", "/contacts/own", "/chat/direct?uid=2001001" })
                Assert.Equal("classic layout: not used", D(route).GetString());
        }
        finally { f.Cfg("UI", "ClassicChat", "false"); }
        var m = Until(() => D("/chat/state"), x => !x.GetProperty("classic").GetBoolean() && x.GetProperty("reserved").GetBoolean());
        Assert.Equal("1512,8,400,1064", m.GetProperty("rect").GetString());
        Assert.NotEmpty(D("/find?name=fmllm-avatar").EnumerateArray());
    }

    [Fact]
    public void LanguageSwitchesTheLabelsAndTheFontFollowsTheScript()
    {
        Chat(f, true);
        try
        {
            // Korean comes from LangKo's table (the call site gives only Chinese and English).
            foreach (var (lang, end, script) in new[] { ("ko", "대화 종료", "ko"), ("zh", "结束谈话", "zh"), ("en", "End talk", "zh") })
            {
                f.Cfg("UI", "Language", lang);
                Until(() => D("/find?name=fmllm-end")[0].GetProperty("x").GetString(), x => x == end);
                Assert.Equal(lang, D("/chat/state").GetProperty("uiLang").GetString());
                // The game's labels' font draws Chinese; Korean falls back to the system's font.
                var font = D("/debug/font");
                Assert.Equal((true, script), (font.GetProperty("have").GetBoolean(), font.GetProperty("script").GetString()));
                Assert.StartsWith(script == "ko" ? "system font 'FM LLM system Korean font'" : "game font 'Game Sans SDF'", font.GetProperty("source").GetString());
            }
            // No font draws the script: nothing is taken, the search is retried later.
            var none = D("/debug/font?reset=1&fail=1");
            Assert.Equal((false, ""), (none.GetProperty("have").GetBoolean(), none.GetProperty("source").GetString()));
        }
        finally
        {
            D("/debug/font?reset=1");
            f.Cfg("UI", "Language", "auto");
        }
        Assert.True(D("/debug/font").GetProperty("have").GetBoolean());
    }

    JsonElement D(string path) => f.Get(path).GetProperty("data");

    static int[] Rect(string r) => r.Split(',').Select(int.Parse).ToArray();

    /// Opens or closes the chat column with F8, as the player does, and waits until it is so.
    internal static void Chat(HostFixture f, bool shown)
    {
        if (f.Get("/chat/state").GetProperty("data").GetProperty("shown").GetBoolean() == shown) return;
        f.Host.Command("key F8");
        Until(() => f.Get("/chat/state").GetProperty("data").GetProperty("shown").GetBoolean(), s => s == shown);
    }

    internal static string CfgValue(HostFixture f, string section, string key)
    {
        string at = "";
        foreach (var line in File.ReadAllLines(f.Host.ConfigFile))
            if (line.StartsWith('[')) at = line.Trim('[', ']');
            else if (at == section && line.StartsWith(key + " =")) return line[(key.Length + 3)..];
        return null;
    }

    /// Asks again every 200 ms until the answer fits (at most 30 s).
    internal static T Until<T>(Func<T> ask, Func<T, bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            var v = ask();
            if (done(v) || DateTime.UtcNow > end) return v;
            Thread.Sleep(200);
        }
    }

    [Fact]
    public void AutoFollowsTheGamesLanguageFileThenTheSystems()
    {
        Chat(f, true);
        string End(string want) => Until(() => D("/find?name=fmllm-end")[0].GetProperty("x").GetString(), x => x == want);
        // The game in English (the host's first start): auto goes on to the system's language, English here.
        Assert.Equal(("auto", "End talk", "en"), (CfgValue(f, "UI", "Language"), End("End talk"), D("/chat/state").GetProperty("uiLang").GetString()));
        try
        {
            // The player switches the game to Chinese in its preferences: the game writes its file again.
            f.Host.Command("language Chinese");
            Assert.Equal(("结束谈话", "zh"), (End("结束谈话"), D("/chat/state").GetProperty("uiLang").GetString()));
        }
        finally { f.Host.Command("language English"); }
        Assert.Equal("End talk", End("End talk"));
    }
}

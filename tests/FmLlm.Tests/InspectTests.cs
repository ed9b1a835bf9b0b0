using System.Buffers.Binary;
using System.Text.Json;
using Xunit;
using static FmLlm.Tests.LayoutTests;

namespace FmLlm.Tests;

// The bridge's inspection routes on the stand-in screens and binding graph, and its diagnostics
// and their switches ([Debug] AllowScreenshot, FaultRoutes, FrameStats). Each test closes the
// screen it opened and puts back the settings it changed.
[Collection("host")]
public class InspectTests(HostFixture f) : IDisposable
{
    const uint Tom = 2001001;

    public void Dispose() => f.Host.Command("close");

    [Fact]
    public void TreeRoutesFindReadAndClickTheOpenScreen()
    {
        f.Host.Command($"show player {Tom}");
        var panel = D("/panels/runtime").GetProperty("drawn")[0];
        Assert.Equal(("overlay", "MainUIDocumentPanelSettings", "0,0,1920,1080"), (panel.GetProperty("mode").GetString(), panel.GetProperty("owner").GetString(), D("/panels")[0].GetProperty("rect").GetString()));
        var name = D("/find?text=^Tom%20Hayes$&type=SIText")[0];
        var node = D($"/tree?panel=0&path={name.GetProperty("p").GetString()}&depth=0");
        Assert.Equal(("SIText", "PlayerName", "Tom Hayes"), (node.GetProperty("t").GetString(), node.GetProperty("n").GetString(), node.GetProperty("x").GetString()));
        // The page's header is bound: its key, as the tree and the key list under the page give it.
        var page = D("/find?name=PlayerReport")[0].GetProperty("p").GetString();
        var key = D("/find?name=person-header")[0].GetProperty("key").GetString();
        // Its key tells the person, once the index of the game's people is built.
        f.IndexReady();
        var bound = D($"/bindkeys?panel=0&path={page}")[0];
        Assert.Equal((key, Tom, "key is object/person pointer"), (bound.GetProperty("key").GetString(), bound.GetProperty("asUid").GetUInt32(), bound.GetProperty("how").GetString()));
        // A click on the button's caption goes to the button, which opens its menu.
        Assert.Equal("clicked SIButton '' (up 1)", D($"/click?panel=0&path={D("/find?text=^Actions$")[0].GetProperty("p").GetString()}").GetString());
        Assert.Single(D("/find?text=^Offer%20New%20Contract$").EnumerateArray());
        // The game's side: the page shown and bound, its template cloned.
        var si = D("/sipanels?shown=1").EnumerateArray().Single(p => p.GetProperty("id").GetString() == "PlayerReport");
        Assert.Equal((true, 1), (si.GetProperty("attached").GetBoolean(), si.GetProperty("binds").GetInt32()));
        Assert.EndsWith(" Show PlayerReport", D("/sievents?n=1")[0].GetString());
        var shot = D("/screens?n=1")[0];
        Assert.Equal(("PlayerReport", "CloneTree", true), (shot.GetProperty("asset").GetString(), shot.GetProperty("via").GetString(), shot.GetProperty("attached").GetBoolean()));
        Assert.True(D("/assets").GetProperty("PlayerReport").GetInt32() >= 1);
        // Refused requests: the code's own errors.
        Assert.Equal("ArgumentException: bad panel index", Err("/tree?panel=99"));
        Assert.Equal("InvalidOperationException: no Button at or above this element", Err($"/click?panel=0&path={D("/find?text=^Tom%20Hayes$")[0].GetProperty("p").GetString()}"));
        Assert.StartsWith("RegexParseException", Err("/find?text=("));
    }

    [Fact]
    public void BindingRoutesReadTheGraphTheDeclaredPropertiesAndListCopies()
    {
        f.Host.Command($"show player {Tom}");
        var key = D("/find?name=person-header")[0].GetProperty("key").GetString();
        var b = D($"/binding?key={key}&up=1");
        var person = b.GetProperty("first_children")[0];
        Assert.Equal(("/person-profile", "Person", "ReferenceTypedValue: [FM.UI.PersonReference] index=12001 type=Person data1=0x0"),
            (b.GetProperty("path").GetString(), person.GetProperty("name").GetString(), person.GetProperty("value").GetString()));
        // The person reference's declared properties, read and written through the game's accessors.
        var props = D($"/interop?key={key}").GetProperty("properties").EnumerateArray().ToDictionary(p => p.GetProperty("desc").GetString());
        Assert.Equal((2001001, "Numeric System.Int32", 1), (props["unique id"].GetProperty("value").GetInt32(), props["unique id"].GetProperty("kind").GetString(), props["is a player"].GetProperty("value").GetInt32()));
        string morale = props["morale"].GetProperty("id").GetString(), was = props["morale"].GetProperty("value").GetInt32().ToString();
        Assert.Equal($"prop {morale}: {was} -> 20", D($"/interop/set?key={key}&prop={morale}&value=20").GetString());
        f.IndexReady();
        Assert.Equal(20, D($"/player?uid={Tom}").GetProperty("morale_raw").GetInt32());
        Assert.Equal($"prop {morale}: 20 -> {was}", D($"/interop/set?key={key}&prop={morale}&value={was}").GetString());
        Assert.Equal(new[] { "IsPlayer", "Morale", "UID" }, D("/mind/props?type=FM.UI.PersonReference").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal("FM.UI.PersonReference", D("/mind/owners?rx=^UID$").GetProperty("UID")[0].GetString());
        Assert.Equal(new[] { "Morale", "UID" }, D("/mind/names?rx=^(UID|Morale)$").EnumerateArray().Select(x => x.GetString()));
        // One-shot reads under the page's node: a property of the bound person, and a path nothing answers.
        var pageKey = D($"/binding?key={key}&up=1").GetProperty("key").GetString();
        D($"/mind/ask?key={pageKey}&paths=Person.UID,Person.Nope");
        var res = D("/mind/result");
        Assert.Equal(("2001001", false), (res.GetProperty("Person.UID").GetProperty("value").GetString(), res.GetProperty("Person.Nope").GetProperty("got").GetBoolean()));
        // A list's items copied off the negotiation, named, read under the copies, then removed.
        f.Host.Command($"show nego {Tom}");
        var nego = D("/sipanels?shown=1").EnumerateArray().Single(p => p.GetProperty("id").GetString() == "ContractNegotiationTool").GetProperty("key").GetString();
        var session = D($"/binding?key={nego}").GetProperty("first_children").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "negotiation").GetProperty("key").GetString();
        Assert.Equal("copied", D($"/mind/each?start=1&key={session}&list=EndDateComponentInfo.PossibleValues&fields=*&max=2").GetProperty("phase").GetString());
        Assert.Equal(2, D("/mind/each?names=1&keep=1&paths=PropertyValue").GetProperty("asked").GetInt32());
        var each = D("/mind/each");
        Assert.Equal(("done", 2, 0), (each.GetProperty("phase").GetString(), each.GetProperty("removed").GetInt32(), each.GetProperty("nodesLeft").GetInt32()));
        Assert.Equal(each.GetProperty("list")[1].GetProperty("PropertyValue").GetString(), each.GetProperty("reads").GetProperty("1.item.PropertyValue").GetProperty("value").GetString());
        Assert.Equal("nothing copied (phase done)", D("/mind/each?names=1&paths=x").GetProperty("error").GetString());
        Assert.Equal(("no node for key", "node has no object"), (D("/binding?key=1").GetProperty("error").GetString(), D($"/interop?key={nego}").GetProperty("error").GetString()));
        Assert.StartsWith("FormatException", Err("/binding?key=zz"));
    }

    [Fact]
    public void ScreenshotIsTakenOnlyWhenAllowed()
    {
        Assert.Equal("screenshots are off (Debug.AllowScreenshot=false)", Err("/screenshot"));
        string dir = Path.Combine(f.Host.RunDir, "shots-test"), old = CfgValue(f, "Debug", "ScreenshotDir");
        f.Cfg("Debug", "ScreenshotDir", dir);
        f.Cfg("Debug", "AllowScreenshot", "true");
        try
        {
            var file = D("/screenshot").GetString();
            Assert.Equal(dir, Path.GetDirectoryName(file));
            // A blank picture of the screen's size.
            var png = File.ReadAllBytes(file);
            Assert.Equal((1920, 1080), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        }
        finally
        {
            f.Cfg("Debug", "AllowScreenshot", "false");
            f.Cfg("Debug", "ScreenshotDir", old);
        }
        Assert.Equal("screenshots are off (Debug.AllowScreenshot=false)", Err("/screenshot"));
    }

    [Fact]
    public void FaultRoutesAreRefusedWhileSwitchedOff()
    {
        foreach (var route in new[] { "/fault/error", "/identity/stale", "/chat/unbind", "/identity/nope" })
            Assert.Equal("fault routes are off ([Debug] FaultRoutes = false)", Err(route));
        Assert.True(f.Get("/chat/health").GetProperty("ok").GetBoolean());
        f.Cfg("Debug", "FaultRoutes", "true");
        try
        {
            Assert.Equal("Error", D("/fault/error").GetProperty("logged").GetString());
            Assert.Equal("unknown route /identity/nope", Err("/identity/nope"));
            Assert.Equal("mode: none | display | grow | remove | after", D("/chat/fault?mode=x").GetProperty("error").GetString());
        }
        finally { f.Cfg("Debug", "FaultRoutes", "false"); }
    }

    [Fact]
    public void FrameStatsCountFramesModulesAndRoutesWhileOn()
    {
        Assert.False(D("/debug/frames").GetProperty("on").GetBoolean());
        f.Cfg("Debug", "FrameStatsSeconds", "1");
        f.Cfg("Debug", "FrameStats", "true");
        try
        {
            f.Get("/ping");
            var fr = Until(() => D("/debug/frames"), x => x.GetProperty("windows").GetInt32() >= 1);
            var last = fr.GetProperty("last");
            Assert.Equal((true, 1), (fr.GetProperty("on").GetBoolean(), fr.GetProperty("window_s").GetInt32()));
            Assert.InRange(last.GetProperty("frames").GetInt32(), 10, 90);
            Assert.True(last.GetProperty("modules").GetProperty("chat").GetProperty("n").GetInt32() > 0);
            Assert.Equal(1, fr.GetProperty("total").GetProperty("routes").GetProperty("/ping").GetProperty("n").GetInt32());
            D("/debug/frames?reset=1");
            Assert.Equal(0, D("/debug/frames").GetProperty("windows").GetInt32());
        }
        finally
        {
            f.Cfg("Debug", "FrameStats", "false");
            f.Cfg("Debug", "FrameStatsSeconds", "10");
        }
    }

    [Fact]
    public void DataGateCountsReportsSetsStatesAndProbesTheOpenForm()
    {
        var before = D("/datagate/status").GetProperty("boardtopic").GetProperty("agree").GetInt32();
        Assert.Equal("counted", D("/datagate/report?name=boardtopic&outcome=agree&new=a&old=a&n=2").GetString());
        Assert.Equal(before + 2, D("/datagate/status").GetProperty("boardtopic").GetProperty("agree").GetInt32());
        // A private reader keeps only whether each value was set and how far apart they are.
        D("/datagate/report?name=offeramount&outcome=unverified_differ&new=5500000&old=5000000");
        Assert.EndsWith("(unverified, not used) new=set old=set +10.0%", D("/datagate/status").GetProperty("offeramount").GetProperty("last").EnumerateArray().Last().GetString());
        Assert.Equal("failed", D("/datagate/state?name=boardtopic&state=failed&why=test").GetString());
        Assert.Equal("unverified", D("/datagate/state?name=boardtopic&state=unverified").GetString());
        Assert.Equal(("unknown reader nope", "outcome?", "state?"),
            (Err("/datagate/report?name=nope&outcome=agree"), Err("/datagate/report?name=boardtopic&outcome=maybe"), Err("/datagate/state?name=boardtopic&state=odd")));
        // The open form, observed: an offer's kind, club and player; a negotiation's page.
        f.Host.Command("show offer buy 2004701");
        var offer = D("/datagate/probe").GetProperty("offer");
        Assert.Equal(("transfer", "Harbour City", "Marco Bellini", true), (offer.GetProperty("kind").GetString(), offer.GetProperty("club").GetString(), offer.GetProperty("player").GetString(), offer.GetProperty("headerChecked").GetBoolean()));
        // A clickable name comes wrapped in a link tag: the visible name is the name, not the link's target.
        Assert.Equal("Harbour City", FmLlm.OfferData.Name("<link=\"club:471\">Harbour City</link>"));
        f.Host.Command($"show nego {Tom}");
        Assert.Equal("promises", D("/datagate/probe").GetProperty("nego").GetString());
        var day = global::StandIn.Native.GameImage.Current.Date;   // the hooks' tests move it on
        Assert.Equal($"{day.Year}-{day.Month}-{day.Day}", D("/gamedate").GetProperty("date").GetString());
    }

    [Fact]
    public void SelfCheckAnswersForEveryHookInTheDataStatus()
    {
        var s = D("/data/status");
        Assert.Equal(new[] { "data", "contract", "interest", "promises", "transfer", "sell" }, s.GetProperty("selfcheck").EnumerateObject().Select(p => p.Name));
        Assert.Equal(("ok", 0), (s.GetProperty("selfcheck").GetProperty("data").GetString(), s.GetProperty("startup").GetArrayLength()));
    }

    JsonElement D(string path) => f.Get(path).GetProperty("data");
    string Err(string path) => f.Get(path).GetProperty("error").GetString();
}

using System.Text.Json;
using Xunit;
using static FmLlm.Tests.HostFixture;

namespace FmLlm.Tests;

// The hooks on the stand-in game's functions (stubs/Game/Native/GameCode.cs): each registered
// through its bridge route, then the game asked the way its screens ask, through the detour.
// Each test takes back what it registered, closes its screen and the chat column.
[Collection("host")]
public class HooksTests(HostFixture f) : IDisposable
{
    const uint Tom = 2001001, Daniel = 2001002, Pepe = 2001003, Bellini = 2004701, Russo = 2004702;
    const int TomIndex = 12001, DanielIndex = 12002, Own = 310, Rival = 471;
    // The hooks find a person through the index of the game's people.
    readonly string _index = f.IndexReady();

    public void Dispose()
    {
        f.Host.Command("close");
        if (D("/chat/state").GetProperty("shown").GetBoolean())
            D("/click?panel=0&path=" + D("/find?name=fmllm-close").EnumerateArray().First(e => e.GetProperty("n").GetString() == "fmllm-close").GetProperty("p").GetString());
    }

    [Fact]
    public void InterestAllowRaisesOnlyTheNamedPlayersInterestInTheHumanClub()
    {
        Assert.Equal("Not interested in joining Northbridge Town", Interest(Bellini));
        var allow = D($"/interest/allow?uid={Bellini}&level=choose");
        Assert.True(allow.GetProperty("resolved").GetBoolean());
        try
        {
            // Nothing is raised until the human club is named.
            Assert.Equal("Not interested in joining Northbridge Town", Interest(Bellini));
            D($"/interest/club?index={Own}");
            Assert.Equal("Interested in joining Northbridge Town", Interest(Bellini));
            Assert.Equal("Not interested in joining Northbridge Town", Interest(Russo));
            Assert.Equal("level must be talk or choose", D($"/interest/allow?uid={Russo}&level=maybe").GetProperty("error").GetString());
        }
        finally { D($"/interest/allow?uid={Bellini}&on=0"); }
        Assert.Equal("Not interested in joining Northbridge Town", Interest(Bellini));
        Assert.True(D("/interest/selftest").GetProperty("passed").GetBoolean());
    }

    [Fact]
    public void TalkAllowForcesThePersonsFirstAnswer()
    {
        Assert.Equal("I want to be playing more often than I am.", Answer(Daniel));
        long forced = D("/talk/state").GetProperty("forced").GetInt64();
        Assert.Equal("installed", D($"/talk/allow?uid={Daniel}").GetProperty("status").GetString()[..9]);
        try
        {
            Assert.Equal("Fair enough, boss. I'll keep working for my chance.", Answer(Daniel));
            Assert.Equal(forced + 1, D("/talk/state").GetProperty("forced").GetInt64());
        }
        finally { D($"/talk/allow?uid={Daniel}&on=0"); }
        Assert.Equal("I want to be playing more often than I am.", Answer(Daniel));
        // A grant that ran out unused doesn't come back with the next person's grant.
        D($"/talk/allow?uid={Daniel}");
        Thread.Sleep(TalkHook.AllowMs + 500);
        D($"/talk/allow?uid={Tom}");
        try { Assert.Equal("I want to be playing more often than I am.", Answer(Daniel)); }
        finally { D($"/talk/allow?uid={Tom}&on=0"); }
    }

    [Fact]
    public void ContractAllowPassesTheScoreOnlyForTheRegisteredPersonAndTerms()
    {
        f.Host.Command($"show nego {Tom}");
        f.Host.Command("click Finalise Promises");
        const string Refused = "Agent: We're looking for at least";
        Assert.StartsWith(Refused, Suggest("Suggest Terms"));
        try
        {
            Assert.StartsWith("whitelisted person", D($"/hook/allow?person={DanielIndex}&terms=" + Uri.EscapeDataString("{\"Wage\":14500}")).GetString());
            Until(() => D("/hook/state"), s => s.GetProperty("tableMatches").GetBoolean());
            Assert.StartsWith(Refused, Suggest("Suggest Terms"));
            // His, but not the terms on the table.
            D($"/hook/allow?person={TomIndex}&terms=" + Uri.EscapeDataString("{\"Wage\":15000}"));
            Until(() => D("/hook/state"), s => s.GetProperty("tableWhy").GetString() == "terms");
            Assert.StartsWith(Refused, Suggest("Suggest Terms"));
            D($"/hook/allow?person={TomIndex}&terms=" + Uri.EscapeDataString("{\"Wage\":14500}"));
            Until(() => D("/hook/state"), s => s.GetProperty("tableMatches").GetBoolean());
            Assert.Equal("Agent: Those terms look fair.", Suggest("Suggest Terms"));
            Assert.Equal("Agent: We have a deal. My client will sign.", Suggest("Finalise Deal"));
            Assert.Equal(2, D("/hook/state").GetProperty("allow").GetProperty("used").GetInt32());
            // Cleared, the game's verdict is back; armed, every score passes for its time.
            Assert.Equal("whitelist cleared", D("/hook/allow?person=0").GetString());
            Assert.StartsWith(Refused, Suggest("Suggest Terms"));
            Assert.Equal("forcing accept for 10s", D("/hook/arm?what=accept").GetString());
            Assert.Equal("Agent: Those terms look fair.", Suggest("Suggest Terms"));
        }
        finally { D("/hook/arm?what=off"); D("/hook/allow?person=0"); }
    }

    [Fact]
    public void PromiseAllowAcceptsThePromisesWhileThePageShowsTheRegisteredOnes()
    {
        f.Host.Command($"show nego {Tom}");
        SetPlayingTime(4);
        Assert.Equal("Agent: My client expects to be an Important Player.", Suggest("Suggest Promises"));
        SetPlayingTime(4);
        try
        {
            Assert.StartsWith("promises registered for person 12001", D($"/promisehook/allow?person={TomIndex}&terms="
                + Uri.EscapeDataString("{\"Playing Time\":\"Squad Player\",\"Squad Improvement\":\"No Promise\"}")).GetString());
            Until(() => D("/promisehook/state"), s => s.GetProperty("look").GetString() == "Match");
            Assert.Equal("Agent: My client is happy with those promises.", Suggest("Suggest Promises"));
            // Another promise on the page than the one registered: the game decides again.
            SetPlayingTime(5);
            Assert.StartsWith("table differs: Playing Time: Impact Sub (registered Squad Player)",
                Until(() => D("/promisehook/state"), s => s.GetProperty("look").GetString() == "Differs").GetProperty("verdict").GetString());
            Assert.Equal("Agent: My client expects to be an Important Player.", Suggest("Suggest Promises"));
            var calls = D("/promisehook/trace?n=2").EnumerateArray().Select(c => (c.GetProperty("forced").GetBoolean(), c.GetProperty("person").GetInt32())).ToList();
            Assert.Equal(new[] { (true, TomIndex), (false, TomIndex) }, calls);
        }
        finally { D("/promisehook/allow?person=0"); }
        Assert.True(D("/identity/selftest").GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void SellAllowRegistersWithinTheGamesCeilingReportsAndClears()
    {
        f.Cfg("Hooks", "SellHook", "true");
        try
        {
            Assert.Equal("ok", D("/data/status").GetProperty("selfcheck").GetProperty("sell").GetString());
            var over = D($"/sellhook/allow?uid={Pepe}&buyer={Rival}&seller={Own}&ask=8000000&bid=5160000");
            Assert.Equal((false, "ceiling"), (over.GetProperty("registered").GetBoolean(), over.GetProperty("code").GetString()));
            var ok = D($"/sellhook/allow?uid={Pepe}&buyer={Rival}&seller={Own}&ask=6000000&bid=5160000");
            Assert.Equal((true, 6230700L), (ok.GetProperty("registered").GetBoolean(), ok.GetProperty("ceiling").GetInt64()));
            Assert.Equal("registered", Reg(D("/sellhook/state"), ok.GetProperty("id").GetInt32()).GetProperty("state").GetString());
            Assert.Equal(1, D($"/sellhook/clear?uid={Pepe}").GetProperty("cancelled").GetInt32());
            Assert.Equal("cancelled", Reg(D("/sellhook/state"), ok.GetProperty("id").GetInt32()).GetProperty("state").GetString());

            // The buying club raises its bid. No return address of the game's code is on the stand-in's
            // stack, so the hook sees no path and the sale stays unconfirmed, not accepted.
            int id = D($"/sellhook/allow?uid={Pepe}&buyer={Rival}&seller={Own}&ask=6000000&bid=5160000").GetProperty("id").GetInt32();
            f.Host.Command($"show offer sell {Pepe}");
            D("/offer/type?label=Fee&value=6000000");
            Until(() => D("/offer/state?lite=1").GetProperty("rows")[0].GetProperty("raw").GetInt64(), v => v == 6_000_000);
            f.Host.Command("click Negotiate Offer");
            Assert.StartsWith("Harbour City raised their bid", D("/find?name=offer-answer")[0].GetProperty("x").GetString());
            var s = D("/sellhook/state");
            Assert.Equal(("unconfirmed", 0), (Reg(s, id).GetProperty("state").GetString(), s.GetProperty("accepted").GetInt32()));
        }
        finally { f.Cfg("Hooks", "SellHook", "false"); }
    }

    [Fact]
    public void TransferAllowRegistersTheBidButCapsNoValuationOutsideTheRespondersCallSite()
    {
        Assert.Equal("Harbour City rejected your offer of €5,000,000 for Marco Bellini", Bid(register: false));
        // The stand-in game values the offer from managed code, not from the responder's call site:
        // the registration binds but caps nothing, and the club answers as without it.
        Assert.Equal("Harbour City rejected your offer of €5,000,000 for Marco Bellini", Bid(register: true));
        var reg = D($"/transferhook/state?uid={Bellini}").GetProperty("registrations")[0];
        Assert.Equal(("void", "fee 5000000, value 5050000, exchanged 0"), (reg.GetProperty("state").GetString(), reg.GetProperty("bound").GetString()));
        Assert.EndsWith("valuation call not seen", reg.GetProperty("result").GetString());
        // Registering needs his form open with the chat on it.
        Assert.Equal("noform", D($"/transferhook/allow?uid={Bellini}&club={Rival}&buyer={Own}&fee=5000000").GetProperty("code").GetString());
    }

    [Fact]
    public void RivalsProbeLogsCallsAndTheContractQueueIsListedAndRedated()
    {
        // The switch is bound on first use, so the file has no line for it yet: set where it is bound.
        f.Host.OnMain(() => Plugin.Instance.Config.Bind("Debug", "RivalsDebug", false, "").Value = true);
        try
        {
            string rva = D("/interest/install").GetString().Split("0x")[1].TrimEnd(')');
            D($"/rivals/probe?rva={rva}&name=interest");
            Interest(Russo);
            var call = D("/rivals/trace?rva=interest&n=1")[0];
            Assert.Contains($"person#{14702}", call.GetProperty("args").GetString());
            Assert.Equal(-500_000, (int)Convert.ToInt64(call.GetProperty("ret").GetString(), 16));
            D($"/rivals/off?rva={rva}");

            var queue = D($"/rivals/queue?uid={Pepe}");
            Assert.Equal(("2025-08-21 code 1", 12003), (queue.GetProperty("his")[0].GetProperty("date").GetString(), queue.GetProperty("personIndex").GetInt32()));
            var moved = D($"/rivals/due?uid={Pepe}&days=1").GetProperty("moved")[0];
            var tomorrow = global::StandIn.Native.GameImage.Current.Date.AddDays(1);
            Assert.Equal($"{tomorrow:yyyy-MM-dd} code 1", moved.GetProperty("to").GetString());
            Assert.Contains("Pepe has answered about his contract (decision 1)", NextDay());
            Assert.Equal(0, D($"/rivals/queue?uid={Pepe}").GetProperty("his").GetArrayLength());
            Assert.Equal("no queued decision for him (contract talks not finished yet?)", D($"/rivals/due?uid={Daniel}").GetProperty("error").GetString());
        }
        finally { f.Host.OnMain(() => Plugin.Instance.Config.Bind("Debug", "RivalsDebug", false, "").Value = false); }
    }

    // ---- the game asked through its screens ----

    string Interest(uint uid)
    {
        f.Host.Command($"show player {uid}");
        return D("/find?name=person-interest")[0].GetProperty("x").GetString();
    }

    /// Daniel's answer when asked about his playing time on the conversation card.
    string Answer(uint uid)
    {
        f.Host.Command($"show card {uid}");
        f.Host.Command("click Discuss playing time");
        var line = Until(() => D("/convo/state").GetProperty("npcLine").GetString(), l => l != "You wanted to see me, boss?");
        f.Host.Command("close");
        return line;
    }

    /// The agent's answer to a button of the negotiation.
    string Suggest(string button)
    {
        f.Host.Command($"click {button}");
        return D("/find?name=agent-line").EnumerateArray().Last().GetProperty("x").GetString();
    }

    void SetPlayingTime(int level) => D("/nego/set?label=Playing%20Time&value=" + level);

    /// A bid of €5,000,000 for Bellini made on the offer form, registered first or not; the news
    /// of the next day about it.
    string Bid(bool register)
    {
        f.Host.Command($"show offer buy {Bellini}");
        if (register)
        {
            f.Host.Command("key F8");
            Until(() => D("/chat/state"), c => c.GetProperty("contextUid").GetUInt32() == Bellini);
        }
        D("/offer/type?label=Fee&value=5000000");
        Until(() => D("/offer/state?lite=1").GetProperty("rows").EnumerateArray().First(r => r.GetProperty("label").GetString() == "Fee").GetProperty("raw").GetInt64(), v => v == 5_000_000);
        if (register) Assert.True(D($"/transferhook/allow?uid={Bellini}&club={Rival}&buyer={Own}&fee=5000000").GetProperty("registered").GetBoolean());
        f.Host.Command("click Make Offer");
        Until(() => D("/offer/state").GetProperty("tool"), t => t.ValueKind == JsonValueKind.Null);
        return NextDay().Last(l => l.Contains("Bellini"));
    }

    List<string> NextDay()
    {
        f.Host.Command("show portal");
        f.Host.Command("click Continue");
        return D("/find?name=news-line").EnumerateArray().Select(e => e.GetProperty("x").GetString()).ToList();
    }

    static JsonElement Reg(JsonElement state, int id) =>
        state.GetProperty("registrations").EnumerateArray().First(r => r.GetProperty("id").GetInt32() == id);

    JsonElement D(string path) => f.Get(path).GetProperty("data");
}

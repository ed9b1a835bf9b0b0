/*
 * Drives the chat column end to end through the bridge. D reads the "data" part of each bridge
 * reply, Find and Click act on elements by name, and Until polls a value until a condition holds,
 * usually waiting on the transcript in /chat/state for an answer. The constructor starts the
 * service through the settings page when the chat state reports it is not alive, so only the first
 * test pays for the start. All tests share one host through the "host" collection, which is why
 * Dispose closes the screen and the column and resets the talk target.
 */
using System.Text.Json;
using Xunit;
using static FmLlm.Tests.HostFixture;

namespace FmLlm.Tests;

// The chat column with the stand-in dialogue service (stubs/Service, started as the player does:
// the settings page's Start button runs the service folder's run.bat): each job as the player and
// the service reach it, through the game's screens, the column's controls and the bridge. Each test
// leaves the column closed, on the portal, talking to "auto"; the service keeps running.
[Collection("host")]
public class ChatTests : IDisposable
{
    /// <summary>
    /// Player uids used with "show player"; the tests expect the names Tom Hayes and Daniel Okafor
    /// for them.
    /// </summary>
    const uint Tom = 2001001, Daniel = 2001002;
    readonly HostFixture f;

    public ChatTests(HostFixture f)
    {
        this.f = f;
        // The service keeps running between tests, so once it is alive the settings page is not
        // visited again.
        if (Chat.GetProperty("serviceAlive").GetBoolean()) return;
        var (state, start) = ServiceRow();
        // Lang.T picks the caption for the game's language and runs on the main thread through
        // OnMain, so the expected text matches whatever language the host uses.
        Assert.Equal(f.Host.OnMain(() => Lang.T("没在运行", "Not running")), Text(state));
        ClickAt(start);
        Until(() => Text(state), t => t == f.Host.OnMain(() => Lang.T("运行中", "Running")));
        f.Host.Command("close");
    }

    public void Dispose()
    {
        f.Host.Command("close");
        // The close button is clicked only when the column is shown, so every test begins with the
        // column closed.
        if (Chat.GetProperty("shown").GetBoolean()) Click("fmllm-close");
        D("/chat/target?to=auto");
    }

    [Fact]
    public void ChatOpensFromThePersonPageAndWithF8()
    {
        Open(Tom);
        var c = Chat;
        Assert.Equal("PlayerReport", c.GetProperty("contextScreen").GetString());
        Assert.Equal("Tom Hayes", c.GetProperty("context").GetString());
        Click("fmllm-close");
        Assert.False(Chat.GetProperty("shown").GetBoolean());
        f.Host.Command("key F8");
        // F8 reopens the column, which must come back about Tom, the person it was last opened
        // for.
        Assert.Equal(Tom, Until(() => Chat, c => c.GetProperty("shown").GetBoolean()).GetProperty("contextUid").GetUInt32());
    }

    [Fact]
    public void TwoLinesAreBothAnsweredAsBubbles()
    {
        Open(Daniel);
        D("/chat/focus");
        foreach (var line in new[] { "How is the knee", "Ready for Saturday" })
        {
            D("/input/type?enter=1&text=" + Uri.EscapeDataString(line));
            // Any line starting with his name and containing the sent text counts as his answer;
            // Last takes the newest one when several match.
            var answer = Until(Lines, l => l.Any(x => x.StartsWith("Daniel Okafor：") && x.Contains(line))).Last(x => x.StartsWith("Daniel Okafor："));
            Assert.Contains("我：" + line, Lines());
            // The bubble is a label in the transcript's scroll view.
            Assert.Contains(D("/find?text=" + Uri.EscapeDataString(System.Text.RegularExpressions.Regex.Escape(answer[(answer.IndexOf('：') + 1)..]))).EnumerateArray(), e => e.GetProperty("t").GetString() == "Label");
        }
    }

    [Fact]
    public void EnterOnAnEmptyBoxSendsNothing()
    {
        Open(Tom);
        D("/chat/focus");
        // Lines starting with 我 are the player's own, as the 我： prefix in the other tests shows;
        // the count must not grow after an empty send and a spaces-only send.
        int mine = Lines().Count(x => x.StartsWith("我"));
        D("/input/type?enter=1&text=");
        D("/input/type?enter=1&text=%20%20");
        // The sends would be asynchronous, so the test waits before counting again rather than
        // polling for a change that should never happen.
        Thread.Sleep(1500);
        Assert.Equal(mine, Lines().Count(x => x.StartsWith("我")));
        // Empties the box, so the two spaces typed above do not carry into a later test.
        D($"/input/settext?panel=0&path={Find("fmllm-input").GetProperty("p").GetString()}&text=");
    }

    [Fact]
    public void EndingTheTalkSettlesItWithBeforeAndAfterValues()
    {
        Open(Daniel);
        // The service tells the values the end item carried: before and now, as the game has them.
        var p = D($"/player?uid={Daniel}");
        string morale = p.GetProperty("morale_raw").ToString(), rel = p.GetProperty("relationship_with_manager").ToString();
        // The settle line has to show each value unchanged, as "before → after". For example, a
        // morale of 12 must appear as "12 → 12".
        bool Settled(string x) => x.StartsWith("系统：") && x.Contains("Daniel Okafor") && x.Contains($"{morale} → {morale}") && x.Contains($"{rel} → {rel}");
        Say("Let's talk about your role");
        // Counting matching lines first means a settle line left from an earlier talk cannot
        // satisfy the wait; the end is tried once through the bridge and once through the End
        // button.
        int settled = Lines().Count(Settled);
        Assert.True(D("/chat/end").GetBoolean());
        Until(Lines, l => l.Count(Settled) > settled);
        Say("One more thing");
        settled = Lines().Count(Settled);
        Click("fmllm-end");
        Until(Lines, l => l.Count(Settled) > settled);
        Assert.True(Chat.GetProperty("talkEnded").GetBoolean());
    }

    [Fact]
    public void QuickRepliesShowAndAPickSendsThem()
    {
        Open(Tom);
        Say("Are you happy here");
        var items = Until(() => Chat.GetProperty("quick").GetProperty("items"), i => i.GetArrayLength() == 3);
        Click("fmllm-quick-0");
        Until(Lines, l => l.Contains("我：" + items[0].GetString()));
        // After a pick, a fresh set of three replies has to arrive before the third one is read
        // and picked through the bridge.
        Until(() => Chat.GetProperty("quick").GetProperty("items"), i => i.GetArrayLength() == 3);
        var second = Chat.GetProperty("quick").GetProperty("items")[2].GetString();
        Assert.Equal("sent", D("/chat/quick/pick?n=2").GetString());
        Until(Lines, l => l.Contains("我：" + second));
    }

    [Fact]
    public void TargetChipsAddressTheAnswer()
    {
        Open(Tom);
        Click("fmllm-target-agent");
        // The "c" field of a find result holds the element's classes; the chosen chip carries
        // fmllm-selected.
        Assert.Contains("fmllm-selected", Find("fmllm-target-agent").GetProperty("c").GetString());
        var said = Say("What does he want");
        Assert.StartsWith("经纪人：", said);
        Click("fmllm-target-both");
        Say("Both of you then");
        // Say already returned the first answer, so this waits for an agent line for the same
        // text.
        Until(Lines, l => l.Any(x => x.StartsWith("经纪人：") && x.Contains("Both of you then")));
    }

    [Fact]
    public void LinesWaitWhileThePersonIsIdentified()
    {
        f.Host.Command($"show player {Daniel}");
        var talk = Find("fmllm-talk-button").GetProperty("p").GetString();
        // The talk button and Enter in the same frame: his details are read on the frames after.
        var sent = f.Host.OnMain(() =>
        {
            UiTracker.Click(UiTracker.Resolve(0, talk, ""), "");
            return (ChatPanel.SubmitText("Are you there"), ChatPanel.State()["hold"] is Dictionary<string, object> h && (bool)h["waitingForPerson"]);
        });
        Assert.StartsWith("held", sent.Item1);
        Assert.True(sent.Item2);
        Until(Lines, l => l.Any(x => x.StartsWith("Daniel Okafor：") && x.Contains("Are you there")));
        // Once his answer arrives, nothing is left in the hold.
        Assert.Equal(0, Chat.GetProperty("hold").GetProperty("held").GetInt32());
    }

    [Fact]
    public void ContactsComeFromTheServiceForThisSaveAndManagerOnly()
    {
        Open(Tom);
        Say("Quick word");
        var data = Until(() => D("/contacts/state").GetProperty("data"), d => d.GetProperty("talked").GetInt32() > 0);
        Assert.Equal("mgr3900001", data.GetProperty("career").GetString());
        int gen = data.GetProperty("talkedGeneration").GetInt32(), pushes = data.GetProperty("pushes").GetInt32();
        // Two pushes that should be refused: one for another career at the current generation, and
        // one for this career a generation ahead. Each must come back with an error starting
        // "dropped".
        foreach (var (career, g, human) in new[] { ("mgr3900002", gen, 3900002), ("mgr3900001", gen + 1, 3900001) })
        {
            var body = $"{{\"career\":\"{career}\",\"loadGeneration\":{g},\"human\":{human},\"people\":[{{\"uid\":{Daniel},\"name\":\"x\"}}]}}";
            Assert.StartsWith("dropped", D("/chat/contacts?text=" + Uri.EscapeDataString(body)).GetProperty("error").GetString());
        }
        // An unchanged push count shows that neither refused push was applied.
        Assert.Equal(pushes, D("/contacts/state").GetProperty("data").GetProperty("pushes").GetInt32());
        Click("fmllm-contacts-row-u" + Tom);
        var c = Chat;
        Assert.Equal("direct", c.GetProperty("bindMode").GetString());
        Assert.Equal(Tom, c.GetProperty("direct").GetProperty("uid").GetUInt32());
        Assert.Equal(Tom, D("/contacts/state").GetProperty("current").GetUInt32());
        Assert.StartsWith("Tom Hayes：", Say("Between us"));
    }

    [Fact]
    public void PopoutRoutesMoveTheChatToTheServiceWindowAndBack()
    {
        Open(Tom);
        // The popout routes are exercised with Plugin.FaultRoutes on; the finally block turns it
        // off even on failure, because the host is shared with later tests.
        f.Host.OnMain(() => Plugin.FaultRoutes.Value = true);
        try
        {
            Assert.Equal("requested", D("/popout/request").GetString());
            // The service sees the request and opens (acknowledges) its window.
            Assert.Equal("None", Until(() => D("/popout/state"), s => s.GetProperty("phase").GetString() == "out").GetProperty("rootDisplay").GetString());
            // Acknowledging after the service has already opened its window reports alreadyout.
            Assert.Equal("alreadyout", D("/popout/ack?on=1").GetString());
            Assert.True(D("/popout/submit?text=From%20the%20window").GetProperty("submitted").GetBoolean());
            Until(() => D("/popout/view").GetProperty("lines"), l => l.EnumerateArray().Any(x => x.GetProperty("name").GetString() == "Tom Hayes" && x.GetProperty("text").GetString().Contains("From the window")));
            Assert.Equal("unknown action", D("/popout/act?what=dance").GetString());
            Assert.Equal("ok", D("/popout/act?what=end").GetString());
            // Recalling ends the popout, so the phase returns to none and the column shows again.
            Assert.Equal("none", D("/popout/recall").GetProperty("phase").GetString());
            Assert.True(Chat.GetProperty("shown").GetBoolean());
            Assert.Equal("ok", D("/popout/draft?text=Half%20typed").GetString());
            // A draft sent from the window lands in the input box, which is then emptied for later
            // tests.
            Assert.Equal("Half typed", Find("fmllm-input").GetProperty("x").GetString());
            D($"/input/settext?panel=0&path={Find("fmllm-input").GetProperty("p").GetString()}&text=");
        }
        finally { f.Host.OnMain(() => Plugin.FaultRoutes.Value = false); }
    }

    [Fact]
    public void SettingsPageShowsTheRunningServiceAndHidesStart()
    {
        // The Start button (in the constructor) ran run.bat; the service holds its lock and polls.
        var (state, start) = ServiceRow();
        Assert.Equal(f.Host.OnMain(() => Lang.T("运行中", "Running")), Text(state));
        // Asking for the Start button's own node only, the bridge reports it hidden now that the
        // service runs.
        Assert.True(D($"/tree?panel=0&depth=0&path={start}").TryGetProperty("hidden", out var hidden) && hidden.GetBoolean());
        // The lock file is named by the bridge port; the process id read from it must belong to a
        // live process.
        var lockFile = Path.Combine(f.Host.ServiceDir, "state", $"service-{HostFixture.BridgePort}.lock");
        var pid = JsonDocument.Parse(File.ReadAllText(lockFile)).RootElement.GetProperty("pid").GetInt32();
        Assert.False(System.Diagnostics.Process.GetProcessById(pid).HasExited);
        Assert.Contains("direct,popout,cardread,selfrestart", D("/update/state").GetProperty("serviceCaps").GetString());
        f.Host.Command("close");
    }

    [Fact]
    public void ChatStateAndHealthDescribeTheColumn()
    {
        Open(Daniel);
        var s = Chat;
        Assert.True(s.GetProperty("built").GetBoolean() && s.GetProperty("shown").GetBoolean() && s.GetProperty("serviceAlive").GetBoolean());
        Assert.Equal(Daniel, s.GetProperty("contextUid").GetUInt32());
        Assert.Equal("page", s.GetProperty("bindMode").GetString());
        var h = D("/chat/health");
        // An empty problem string means the health check found nothing wrong with the column.
        Assert.Equal("", h.GetProperty("problem").GetString());
        Assert.Contains("fmllm-input-hint", h.GetProperty("layout").GetString());
    }

    [Fact]
    public void SendContractShowsOnTheNegotiationPageAndSendsTheTablesTerms()
    {
        Open(Tom);
        // The send-contract button is absent on the person page and appears once the negotiation
        // page is shown.
        Assert.Empty(D("/find?name=fmllm-send-contract").EnumerateArray());
        f.Host.Command($"show nego {Tom}");
        ClickAt(Until(() => D("/find?name=fmllm-send-contract"), a => a.GetArrayLength() == 1)[0].GetProperty("p").GetString());
        // The terms arrive as a line with bullet rows, one of them for playing time.
        Until(Lines, l => l.Any(x => x.Contains("\n· Playing Time")));
    }

    // ---- the player's steps and what the bridge reads ----------------------------------------

    JsonElement D(string path) => f.Get(path).GetProperty("data");
    JsonElement Chat => D("/chat/state");
    List<string> Lines() => Chat.GetProperty("transcript").EnumerateArray().Select(e => e.GetString()).ToList();

    /// <summary>
    /// Find can return several elements whose names match loosely; this keeps the first one whose
    /// "n" equals the name exactly and throws when none does.
    /// </summary>
    JsonElement Find(string name) => D("/find?name=" + name).EnumerateArray().First(e => e.GetProperty("n").GetString() == name);
    void Click(string name) => ClickAt(Find(name).GetProperty("p").GetString());
    /// <summary>
    /// The bridge answers a click with text starting "clicked", and anything else fails the test at
    /// once.
    /// </summary>
    void ClickAt(string path) => Assert.StartsWith("clicked", D($"/click?panel=0&path={path}").GetString());
    /// <summary>
    /// A depth-0 tree request returns just the element at the path; "x" is its text.
    /// </summary>
    string Text(string path) => D($"/tree?panel=0&depth=0&path={path}").GetProperty("x").GetString();

    // The service row of the plugin's settings page (Preferences, then its tab): the state label
    // and the Start button beside it, by their paths.
    (string State, string Start) ServiceRow()
    {
        f.Host.Command("show prefs");
        // The plugin adds its tab within a few frames of the screen showing.
        ClickAt(Until(() => D("/find?name=fmllm-settings-tab").EnumerateArray().Select(e => e.GetProperty("p").GetString()).FirstOrDefault(), p => p != null));
        var caption = f.Host.OnMain(() => Lang.T("启动", "Start"));
        // Only a Button whose text equals the caption counts. FirstOrDefault on JsonElement yields
        // a value with kind Undefined when nothing matches, which is what the wait checks for.
        var start = Until(() => D("/find?panel=0&shown=0&text=" + Uri.EscapeDataString(caption)).EnumerateArray()
            .FirstOrDefault(e => e.GetProperty("t").GetString() == "Button" && e.GetProperty("x").GetString() == caption), e => e.ValueKind != JsonValueKind.Undefined).GetProperty("p").GetString();
        // The state label is taken as the first child of the Start button's parent row. For
        // example, a Start path "a/b/3" gives the label path "a/b/0".
        return (start[..start.LastIndexOf('/')] + "/0", start);
    }

    // The person's page, then its talk button; the column is about him once his details are read.
    void Open(uint uid)
    {
        f.Host.Command($"show player {uid}");
        Click("fmllm-talk-button");
        // The column is ready only once it is shown and its context uid is this person, that is,
        // after his details have been read.
        Until(() => Chat, c => c.GetProperty("contextUid").GetUInt32() == uid && c.GetProperty("shown").GetBoolean());
    }

    // A line sent from the box; the service's answer to it.
    string Say(string line)
    {
        // The submit must report "sent", not held or refused, before the test waits for an answer.
        Assert.Equal("sent", D("/chat/submit?text=" + Uri.EscapeDataString(line)).GetString());
        // An answer is any line that is neither the player's nor a system line and that contains
        // the sent text; Last returns the newest such line.
        bool Answer(string x) => !x.StartsWith("我") && !x.StartsWith("系统") && x.Contains(line);
        return Until(Lines, l => l.Any(Answer)).Last(Answer);
    }
}

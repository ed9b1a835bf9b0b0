/*
 * Drives the plugin the way the player does, with host game commands through f.Host.Command, and
 * the way the bridge does, with HTTP routes through f.Get. Each test opens a screen with a 'show'
 * command, acts on it, and polls with Until until the result is visible, because many routes only
 * start work and report it later. D, Find, Row and Op unwrap the bridge's JSON. Op starts a timed
 * operation and polls its status route until it stops running. The tests share one host through
 * the 'host' collection, so Dispose closes whatever screen and chat column a test left open.
 */
using System.Text.Json;
using Xunit;
using static FmLlm.Tests.HostFixture;

namespace FmLlm.Tests;

// The plugin on the stand-in game's screens (stubs/Game/Screens): each job as the player and the
// bridge reach it, through the host's game actions and the bridge's routes. Each test closes the
// screen it opened and the chat column.
[Collection("host")]
public class ScreensTests(HostFixture f) : IDisposable
{
    /// <summary>
    /// Person ids that the show commands and routes accept; they are uint because the tests compare
    /// them with uid fields read back as UInt32.
    /// </summary>
    const uint Tom = 2001001, Daniel = 2001002, Bellini = 2004701, Whitfield = 3001001;

    public void Dispose()
    {
        f.Host.Command("close");
        // The chat's close element is clicked on panel 0 only when the state says the column is
        // shown, since Find would otherwise return nothing and [0] would throw.
        if (D("/chat/state").GetProperty("shown").GetBoolean()) D($"/click?panel=0&path={Find("fmllm-close")[0]}");
    }

    [Fact]
    public void TalkButtonOpensTheChatAboutThePersonAndGoesWhenSwitchedOff()
    {
        f.Host.Command($"show player {Tom}");
        // The talk button appears after the screen shows, so Find is polled until exactly one is
        // present before its path is clicked.
        D($"/click?panel=0&path={Until(() => Find("fmllm-talk-button"), t => t.Count == 1)[0]}");
        var chat = Until(() => D("/chat/state"), c => c.GetProperty("contextUid").GetUInt32() == Tom);
        Assert.Equal("PlayerReport", chat.GetProperty("contextScreen").GetString());
        // Switched off as the settings tab does it: the buttons go at once; on again, they come back.
        f.Host.OnMain(() => { Plugin.ShowTalkButton.Value = false; UiTracker.TalkButtonSwitched(false); return 0; });
        try { Assert.Empty(Find("fmllm-talk-button")); }
        finally { f.Host.OnMain(() => { Plugin.ShowTalkButton.Value = true; UiTracker.TalkButtonSwitched(true); return 0; }); }
        Assert.Single(Find("fmllm-talk-button"));
        // Elsewhere: a rule for the staff pages' details, and one button put on the page's header.
        f.Host.Command($"show staff {Whitfield}");
        // appliedNow counts the places on the already shown page that the new rule matched, which
        // is one here.
        Assert.Equal(1, D("/anchor/add?asset=NonPlayerReport&into=person-details&label=Talk").GetProperty("appliedNow").GetInt32());
        var header = D("/find?name=person-header")[0].GetProperty("p").GetString();
        Assert.Equal("injected", D($"/inject?panel=0&path={header}&label=Ask").GetString());
        // Find counts every shown talk button, however it was added.
        Assert.Equal(3, Find("fmllm-talk-button").Count);
    }

    [Fact]
    public void ConversationCardIsReadAndAnOptionPickedAndLogged()
    {
        f.Host.Command($"show card {Daniel}");
        // The card reaches the bridge after the show command, so state is polled until it names
        // Daniel.
        var card = Until(() => D("/convo/state?player=1"), s => s.GetProperty("playerUid").GetUInt32() == Daniel);
        Assert.Equal("You wanted to see me, boss?", card.GetProperty("npcLine").GetString());
        var options = card.GetProperty("options").EnumerateArray().ToList();
        // Option 1 is the one chosen later through /convo/choose?i=1; the last option is the exit.
        Assert.Equal(("Conversation", "Discuss playing time"), (options[1].GetProperty("group").GetString(), options[1].GetProperty("text").GetString()));
        Assert.True(options[^1].GetProperty("exit").GetBoolean());
        // The player's own click: its log line names this pick, made by the player.
        f.Host.Command("click Praise recent performances");
        // The last log line containing 'SpeakTo action:' is the newest pick, and it must name the
        // player as the one who made it.
        Assert.EndsWith("text='Praise recent performances' by=player", f.Log().Split('\n').Last(l => l.Contains("SpeakTo action:")).TrimEnd());
        Assert.Equal("chose [1] Discuss playing time", D("/convo/choose?i=1").GetString());
        // The choose route answers before the reply arrives, so the NPC's next line is polled for.
        Until(() => D("/convo/state"), s => s.GetProperty("npcLine").GetString() == "I want to be playing more often than I am.");
        var pick = D("/convo/picks?n=1")[0];
        // picks?n=1 gives only the newest pick: the game's action id, the person, and the clicked
        // element's owner as type:name.
        Assert.Equal((102u, Daniel, "SIButton:option-button"), (pick.GetProperty("action").GetUInt32(), pick.GetProperty("uid").GetUInt32(), pick.GetProperty("owner").GetString()));
        // The player's own click on a quick action, then the exit, which ends the talk.
        f.Host.Command("click Tell them to keep it up");
        Assert.True(D("/convo/picks?n=1")[0].GetProperty("quick").GetBoolean());
        // The last option is the exit, so the card goes away and state's card becomes null.
        D($"/convo/choose?i={options.Count - 1}");
        Assert.True(D("/convo/picks?n=1")[0].GetProperty("exit").GetBoolean());
        Until(() => D("/convo/state"), s => s.GetProperty("card").ValueKind == JsonValueKind.Null);
    }

    [Fact]
    public void NegotiationTableIsReadAndChangedWithThePromisesPageWatched()
    {
        f.Host.Command($"show nego {Tom}");
        // promisesSeq above 0 shows the Promises page has been seen; the agent's table is then
        // awaited until it names Playing Time's value.
        Until(() => D("/nego/state"), s => s.GetProperty("promisesSeq").GetInt32() > 0);
        f.Host.Command("click Suggest Promises");
        Until(() => D("/nego/state").GetProperty("promisesAgent"), a => a.ValueKind != JsonValueKind.Null && a.GetProperty("Playing Time").GetString() == "Important Player");
        // The manager's edit, the agent's suggestion bringing the table back, the manager's edit again:
        // both edits are the manager's, so what the agent last asked stays.
        int seq = D("/nego/state").GetProperty("promisesSeq").GetInt32();
        foreach (var step in new[] { "/nego/set?label=Playing%20Time&value=4", "click Suggest Promises", "/nego/set?label=Playing%20Time&value=3" })
        {
            // looks counts the watch's reads of the table; waiting for five more leaves room for
            // the change to settle and then be seen unchanged.
            int Looks() => D("/nego/state").GetProperty("promisesWatch").GetProperty("looks").GetInt32();
            int looks = Looks();
            // Steps starting with '/' are bridge routes and the others are host commands, so edits
            // and agent clicks interleave in one list.
            if (step.StartsWith('/')) D(step); else f.Host.Command(step);
            // The watch takes a table once it has looked the same three times.
            Until(Looks, n => n >= looks + 5);
        }
        var promises = D("/nego/state");
        Assert.Equal((seq, "Important Player"), (promises.GetProperty("promisesSeq").GetInt32(), promises.GetProperty("promisesAgent").GetProperty("Playing Time").GetString()));
        f.Host.Command("click Finalise Promises");
        var wage = Row(D("/nego/state"), "Wage");
        // Wage is a money row with raw 14500 per week and stepper buttons.
        Assert.Equal(("money", 14500, "p/w", true), (wage.GetProperty("kind").GetString(), wage.GetProperty("raw").GetInt32(), wage.GetProperty("target").GetString(), wage.GetProperty("steppers").GetBoolean()));
        Assert.True(Row(D("/nego/state"), "Injury Release Clause").GetProperty("flag").GetBoolean());
        // The answer gives the row's displayed value before the change and the new raw value.
        Assert.Equal("set 'Wage' €14,500 -> 16000", D("/nego/set?label=Wage&value=16000").GetString());
        // Two steps down take Wage from 16000 to the 15500 checked below, so one step here is 250.
        D("/nego/step?label=Wage&delta=-2");
        D("/nego/type?label=Signing-On%20Fee&value=60000");
        // Typing goes through the input and lands later, so lastType is polled until it is
        // non-empty.
        Assert.Equal("set 'Signing-On Fee' €50,000 -> 60000", Until(() => D("/nego/state").GetProperty("lastType").GetString(), t => t.Length > 0));
        // The pick changes only the target from p/w to p/m; raw stays 15500.
        Op("/nego/pick?label=Wage&option=p/m", "/nego/op");
        // Menu paths separate levels with ' > '; the op result carries the new row and its value.
        Assert.Equal("10%", Op("/nego/add?menu=Add%20Clause&path=Yearly%20Wage%20Rise%20>%2010%25", "/nego/op").GetProperty("row").GetProperty("value").GetString());
        Op("/nego/remove?label=Goal%20Bonus", "/nego/op");
        var s = D("/nego/state");
        Assert.Equal((15500, "p/m"), (Row(s, "Wage").GetProperty("raw").GetInt32(), Row(s, "Wage").GetProperty("target").GetString()));
        Assert.DoesNotContain(s.GetProperty("rows").EnumerateArray(), r => r.GetProperty("label").GetString() == "Goal Bonus");
    }

    [Fact]
    public void OfferFormIsChangedOnABidAndOnACounter()
    {
        f.Host.Command($"show offer buy {Bellini}");
        var s = D("/offer/state");
        Assert.Equal(("Harbour City", "Marco Bellini", true), (s.GetProperty("club").GetString(), s.GetProperty("player").GetString(), s.GetProperty("buying").GetBoolean()));
        // The guard read from state is appended to this form's type, step and pick calls.
        string g = "&guard=" + s.GetProperty("offerGuard").GetString();
        D("/offer/type?label=Fee&value=6000000" + g);
        Assert.Equal("set 'Fee' €5,720,000 -> 6000000", Until(() => D("/offer/state?lite=1").GetProperty("lastType").GetString(), t => t.Length > 0));
        // One step down leaves Appearance Fee at the 45000 checked at the end.
        D("/offer/step?label=Appearance%20Fee&delta=-1" + g);
        Op("/offer/pick?label=Fee&option=Over%2012%20Months" + g, "/offer/op");
        // disabled lists the fees menu entries that can't be picked, and Appearance Fee is among
        // them.
        Assert.Contains("Appearance Fee", Op("/offer/list?menu=fees", "/offer/op").GetProperty("disabled").EnumerateArray().Select(x => x.GetString()));
        Op("/offer/add?menu=fees&path=Player%20Exchange%20>%20Northbridge%20Town%20>%20Daniel%20Okafor", "/offer/op");
        Assert.Contains("Liam Carver", Op("/offer/options?label=Player%20Exchange&path=Northbridge%20Town", "/offer/op").GetProperty("options").EnumerateArray().Select(x => x.GetString()));
        // The exchange added for one player is switched to another through the club's option list;
        // the row then holds that player's uid, 2001004.
        Op("/offer/xpick?label=Player%20Exchange&path=Northbridge%20Town%20>%20Liam%20Carver", "/offer/op");
        Assert.Equal(2001004u, Row(D("/offer/state"), "Player Exchange").GetProperty("person").GetUInt32());
        Op("/offer/remove?label=Friendly%20Match", "/offer/op");
        // An unknown label returns an error instead of data, so f.Get's error field is read
        // directly.
        Assert.Contains("no row 'Nope'", f.Get("/offer/type?label=Nope&value=1").GetProperty("error").GetString());
        s = D("/offer/state?lite=1");
        Assert.Equal((6000000, "Over 12 Months", 45000), (Row(s, "Fee").GetProperty("raw").GetInt32(), Row(s, "Fee").GetProperty("target").GetString(), Row(s, "Appearance Fee").GetProperty("raw").GetInt32()));

        // Another club's bid for Tom: the counter is open to negotiate under the sell guard.
        f.Host.Command($"show offer sell {Tom}");
        s = D("/offer/state");
        Assert.Equal((false, true), (s.GetProperty("buying").GetBoolean(), s.GetProperty("counterable").GetBoolean()));
        long fee = Row(s, "Fee").GetProperty("raw").GetInt64();
        Assert.StartsWith("stepped", D($"/offer/step?label=Fee&delta=2&sell_guard={s.GetProperty("sellGuard").GetString()}").GetString());
        // Two steps raise the fee by 500000, so one step on this counter is 250000; the sell guard
        // comes from the same state.
        Assert.Equal(fee + 500_000, Row(D("/offer/state?lite=1"), "Fee").GetProperty("raw").GetInt64());
    }

    [Fact]
    public void SyntheticInputReachesTheElementAimedAt()
    {
        f.Host.Command($"show offer buy {Bellini}");
        var selection = D("/find?name=selection")[0].GetProperty("p").GetString();
        // input/click aims at the element's position, and the answer names the element the pointer
        // hit there.
        Assert.EndsWith("element under pointer: Button:selection", D($"/input/click?path={selection}").GetString());
        // Clicking the selection focuses a text input; typing waits for that focus.
        Until(() => D("/debug/inputmgr").GetProperty("focused").GetString(), x => x == "TextInputBase:unity-text-input");
        Assert.Equal("typing 7 chars into TextInputBase:unity-text-input", D("/input/type?text=7000000&enter=1").GetString());
        // Seven characters plus enter set the fee, which is polled until it reads 7000000.
        Until(() => Row(D("/offer/state?lite=1"), "Fee").GetProperty("raw").GetInt64(), v => v == 7_000_000);
        // r is the element's rect; the drag starts 5 px inside its top-left and moves 55 px to the
        // right.
        var r = D("/find?name=preview")[0].GetProperty("r").GetString().Split(',').Select(float.Parse).ToArray();
        Assert.EndsWith("starting on SIText:preview", D($"/input/drag?x1={r[0] + 5}&y1={r[1] + 5}&x2={r[0] + 60}&y2={r[1] + 5}").GetString());
        Assert.Equal("submit sent to SIButton", D($"/input/submit?path={D("/find?name=cancel-offer")[0].GetProperty("p").GetString()}").GetString());
        // A submit on the cancel button closes the tool, so state's tool becomes null.
        Until(() => D("/offer/state").GetProperty("tool"), t => t.ValueKind == JsonValueKind.Null);
    }

    [Fact]
    public void TypingInTheChatBlocksTheGamesKeyboardActionsUntilItIsLeft()
    {
        f.Host.Command($"show player {Tom}");
        D($"/click?panel=0&path={Until(() => Find("fmllm-talk-button"), t => t.Count == 1)[0]}");
        // A language an earlier test left rebuilds the column within 30 frames of its showing, and
        // the new input has no focus: those frames are waited out, and the focus given back.
        long at = f.Host.OnMain(() => (long)UnityEngine.Time.frameCount);
        // frameCount is read on the main thread, and waiting past 31 more frames covers the 30 in
        // which a rebuild can happen.
        Until(() => f.Host.OnMain(() => (long)UnityEngine.Time.frameCount), n => n > at + 31);
        if (D("/debug/inputmgr").GetProperty("focused").GetString() != "TextInputBase:unity-text-input") D("/chat/focus");
        // The block starts only once the chat input holds keyboard focus.
        var m = Until(() => D("/debug/inputmgr"), x => x.GetProperty("keyboardBlock").GetProperty("active").GetBoolean());
        var names = m.GetProperty("keyboardBlock").GetProperty("names").EnumerateArray().Select(x => x.GetString()).ToList();
        Assert.Equal((true, 6), (m.GetProperty("keyboardFocus").GetBoolean(), m.GetProperty("blockRequests").GetInt32()));
        Assert.Contains("Shortcuts/Navigate", names);
        // Navigation shortcuts are blocked but UI/Click is not, so pointer clicks still reach the
        // page.
        Assert.DoesNotContain("UI/Click", names);
        // The game's arrow handling also reports itself as blocked.
        Assert.True(D("/debug/arrows")[0].GetProperty("blockedByGame").GetBoolean());
        // A click on the page takes the focus from the chat's input.
        var name = D("/find?name=PlayerName")[0].GetProperty("p").GetString();
        D($"/input/click?path={name}");
        m = Until(() => D("/debug/inputmgr"), x => !x.GetProperty("keyboardBlock").GetProperty("active").GetBoolean());
        // Once the focus leaves, the block ends and the request count returns to 0.
        Assert.Equal((false, 0), (m.GetProperty("keyboardFocus").GetBoolean(), m.GetProperty("blockRequests").GetInt32()));
    }

    [Fact]
    public void DeleteGuardClampsAStaleCursor()
    {
        var d = D("/debug/stalebackspace");
        // The route runs the stale-cursor case itself: the fixed count rises by one, the backspace
        // is held back and the cursor is clamped to 0.
        Assert.Equal(d.GetProperty("fixedBefore").GetInt32() + 1, d.GetProperty("fixedAfter").GetInt32());
        Assert.Equal((false, 0), (d.GetProperty("backspace").GetBoolean(), d.GetProperty("stringCursorAfter").GetInt32()));
        // An ordinary backspace still deletes one character, leaving 'ab'.
        Assert.Equal((true, "ab"), (d.GetProperty("normalBackspace").GetBoolean(), d.GetProperty("normalText").GetString()));
    }

    [Fact]
    public void AddButtonsAreFoundByWordsAndElementsAndIndexedEntriesChecked()
    {
        f.Host.Command($"show nego {Tom}");
        f.Host.Command("click Finalise Promises");
        // The data gate's agree count for the menu button is kept so the next add can be shown to
        // raise it.
        int agree = D("/datagate/status").GetProperty("menubutton").GetProperty("agree").GetInt32();
        Assert.Equal("Clean Sheet Bonus", Op("/nego/add?menu=Add%20Bonus&path=@2/5&expect=3", "/nego/op").GetProperty("row").GetProperty("label").GetString());
        Assert.True(D("/datagate/status").GetProperty("menubutton").GetProperty("agree").GetInt32() > agree);
        // @i/n picks an entry by index and list length, and expect gives the value the entry must
        // hold, so @3/5 fails on the 4 it holds.
        var wrong = Op("/nego/add?menu=Add%20Bonus&path=@3/5&expect=3", "/nego/op", "failed");
        Assert.Contains("holds 4, not 3", wrong.GetProperty("text").GetString());
        // A path giving 4 as the length fails with a message that names the game's list.
        Assert.Contains("the game's list 4", Op("/nego/add?menu=Add%20Bonus&path=@1/4", "/nego/op", "failed").GetProperty("text").GetString());
    }

    [Fact]
    public void LoanOfferFormsClausesAreListedAddedAndRemoved()
    {
        f.Host.Command($"show offer loan {Bellini}");
        var s = D("/offer/state");
        Assert.Equal(("loanflag", "loanoptions"), (Row(s, "Option to Extend").GetProperty("kind").GetString(), Row(s, "Option to Extend").GetProperty("section").GetString()));
        string g = "&guard=" + s.GetProperty("offerGuard").GetString();
        // The loan form's rows carry a kind and a section; Monthly Fee and Recall Clause are the
        // disabled loan clauses.
        Assert.Equal(new[] { "Monthly Fee", "Recall Clause" }, Op("/offer/list?menu=loanclauses" + g, "/offer/op").GetProperty("disabled").EnumerateArray().Select(x => x.GetString()));
        var added = Op("/offer/add?menu=loanclauses&path=Playing%20Time%20Clause" + g, "/offer/op").GetProperty("row");
        Assert.Equal(("Playing Time Clause", "loanclauses"), (added.GetProperty("label").GetString(), added.GetProperty("section").GetString()));
        // The loan form's own scroll comes before the click.
        Assert.StartsWith("show el ", Op("/offer/remove?label=Recall%20Clause" + g, "/offer/op").GetProperty("log")[0].GetString());
        // After the removal, the lite state no longer lists Recall Clause.
        Assert.DoesNotContain(D("/offer/state?lite=1").GetProperty("rows").EnumerateArray(), r => r.GetProperty("label").GetString() == "Recall Clause");
    }

    // ---- the bridge's answers ---------------------------------------------------------------

    JsonElement D(string path) => f.Get(path).GetProperty("data");

    /// Paths of the shown elements with this name.
    List<string> Find(string name) => D("/find?name=" + name).EnumerateArray()
        .Where(e => e.GetProperty("n").GetString() == name).Select(e => e.GetProperty("p").GetString()).ToList();

    /// <summary>
    /// First throws when no row has the label, which fails the test at that call.
    /// </summary>
    static JsonElement Row(JsonElement state, string label) =>
        state.GetProperty("rows").EnumerateArray().First(r => r.GetProperty("label").GetString() == label);

    /// Starts a timed operation and waits for its result, which must be in the state given.
    JsonElement Op(string start, string poll, string state = "done")
    {
        D(start);
        // Polls until the status is an object whose state is no longer 'running'. Until gives up
        // after 30 s and returns what it has, so an operation still running fails the assert
        // below.
        var r = Until(() => D(poll), o => o.ValueKind == JsonValueKind.Object && o.GetProperty("state").GetString() != "running");
        // The whole result is the assert's message, so a failed operation shows its log.
        Assert.True(r.GetProperty("state").GetString() == state, r.ToString());
        return r;
    }
}

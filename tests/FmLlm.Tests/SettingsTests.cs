/*
 * Drives the plugin's settings tab and its third-party site form through the host's text commands,
 * then checks what the page shows and what ends up in config.json, the plugin's .cfg and the
 * per-user key store. Each test gets a new instance. The constructor saves config.json, the three
 * keys, the language and the F8 toggle, switches to English and opens the tab. Dispose closes the
 * page and writes every saved value back, so a test may edit all of them. Edit, SaveAndTest and
 * StartService wrap the longer command sequences, and Until polling covers the frames the game
 * needs before a change shows.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using static FmLlm.Tests.HostFixture;

namespace FmLlm.Tests;

// The plugin's settings tab on the stand-in game's Preferences screen, and its third-party site form
// against the stand-in model site (stubs/ModelSite): each job as the player reaches it through the
// host's game actions (show prefs, press, pref, type, click) and the bridge's /settings/state and
// /custom/state. The page is drawn in English here; each test leaves the settings as found.
[Collection("host")]
public class SettingsTests : IDisposable
{
    /// <summary>
    /// The third name comes from CustomApi.KeyEnv, so the site form's key is saved and restored
    /// along with the two provider keys.
    /// </summary>
    static readonly string[] KeyNames = { "DEEPSEEK_API_KEY", "ZHIPU_API_KEY", CustomApi.KeyEnv };
    readonly HostFixture f;
    readonly string _config, _language;
    readonly bool _f8;
    /// <summary>
    /// Parallel to KeyNames. A null entry means no key was stored, which Dispose turns into a
    /// Delete instead of a Set.
    /// </summary>
    readonly string[] _keys;

    public SettingsTests(HostFixture f)
    {
        this.f = f;
        // Kept as raw text so Dispose can write the file back exactly, and so the refusal test can
        // prove nothing was written.
        _config = File.ReadAllText(ConfigJson);
        _keys = KeyNames.Select(k => new CustomKeyStore(k).Get()).ToArray();
        (_language, _f8) = f.Host.OnMain(() => { var was = (Plugin.Language.Value, Plugin.F8Toggle.Value); Plugin.Language.Value = "en"; return was; });
        // The screen must show first, because the tab only appears after it does.
        f.Host.Command("show prefs");
        // The plugin adds its tab within a few frames of the screen showing; pressing it opens the page.
        Until(() => f.Host.Command("press fmllm-settings-tab"), r => r.StartsWith("pressed"));
    }

    public void Dispose()
    {
        // A game tab is pressed only if the page is still open, since a test may already have left
        // it.
        if (D("/settings/state").GetProperty("active").GetBoolean()) f.Host.Command("press General");
        f.Host.Command("close");
        File.WriteAllText(ConfigJson, _config);
        // A null snapshot deletes any key the test created instead of storing a null.
        for (int i = 0; i < KeyNames.Length; i++)
            if (_keys[i] == null) new CustomKeyStore(KeyNames[i]).Delete(); else new CustomKeyStore(KeyNames[i]).Set(_keys[i]);
        f.Host.OnMain(() => { Plugin.Language.Value = _language; Plugin.F8Toggle.Value = _f8; return 0; });
    }

    [Fact]
    public void TabOpensOverTheGamesContentAndClosesWhenAGameTabIsPressed()
    {
        var s = D("/settings/state");
        // "in" names the screen the page is on. Both facts are checked in one tuple.
        Assert.Equal(("PreferencesScreen", true), (s.GetProperty("in").GetString(), s.GetProperty("active").GetBoolean()));
        // The page's placement string must equal the content area's, meaning the page covers it
        // exactly.
        Assert.Equal(s.GetProperty("content").GetString(), s.GetProperty("page").GetString());
        Assert.All(s.GetProperty("gameTabsActive").EnumerateArray(), a => Assert.False(a.GetBoolean()));
        // With the game shrunk to make room for the chat (F8), the page still covers the content.
        var content = s.GetProperty("content").GetString();
        f.Host.Command("key F8");
        // Waits until the F8 shrink has actually changed the content area before measuring again.
        Until(() => D("/settings/state").GetProperty("content").GetString(), c => c != content);
        // 700 ms spans more than two 0.3 s placement passes, so the page has been moved at least
        // once.
        Thread.Sleep(700); // the page is placed again every 0.3 s
        s = D("/settings/state");
        Assert.Equal(s.GetProperty("content").GetString(), s.GetProperty("page").GetString());
        f.Host.Command("key F8");
        // The second F8 restores the layout; the wait ends when the page is back on the first
        // content string.
        Until(() => D("/settings/state").GetProperty("page").GetString(), p => p == content);
        f.Host.Command("press Sounds");
        s = D("/settings/state");
        Assert.False(s.GetProperty("active").GetBoolean());
        // Sounds is the third of four game tabs, so only index 2 is active.
        Assert.Equal(new[] { false, false, true, false }, s.GetProperty("gameTabsActive").EnumerateArray().Select(a => a.GetBoolean()));
        // "prefs" with no label reports that no settings page is open.
        Assert.StartsWith("no settings page open", f.Host.Command("prefs"));
    }

    [Fact]
    public void EachColumnsControlsChangeWhatTheySayAndWhereItIsKept()
    {
        // Adds fields the page doesn't know, and sets morale_max to 4 so one + press reaches 5 and
        // the next has nowhere to go.
        Edit(c => { c["features"]!["x_later"] = "kept"; c["x_note"] = new JsonObject { ["by"] = "hand" }; c["effects"]!["morale_max"] = 4; });
        // A service feature: features.* in config.json, the fields the page doesn't know kept.
        Assert.StartsWith("pressed 'On' on 'Long-term memory'", f.Host.Command("pref Long-term memory"));
        Until(() => f.Host.Command("prefs Long-term memory"), t => t.StartsWith("Long-term memory: Off"));
        var c = Config();
        // The page's save wrote memory=false and kept both hand-added fields.
        Assert.Equal((false, "kept", "hand"), (c["features"]!["memory"]!.GetValue<bool>(), (string)c["features"]!["x_later"], (string)c["x_note"]!["by"]));
        // A plugin setting: the plugin's .cfg.
        f.Host.Command("pref F8 shows");
        Until(() => f.Host.Command("prefs F8 shows"), t => t.StartsWith("F8 shows / hides the chat: Off"));
        // In the .cfg the setting is stored under its key name F8TogglesChat, not under its label.
        Assert.Contains("F8TogglesChat = false", File.ReadAllText(f.Host.ConfigFile));
        // A stepper stops at the top of its range.
        f.Host.Command("pref Morale (0–20 scale) +");
        // 4 becomes 5 after one press.
        Until(() => f.Host.Command("prefs Morale (0"), t => t.StartsWith("Morale (0–20 scale): − 5 +"));
        f.Host.Command("pref Morale (0–20 scale) +");
        // The second press leaves both the label and the saved value at 5.
        Assert.StartsWith("Morale (0–20 scale): − 5 +", f.Host.Command("prefs Morale (0"));
        Assert.Equal(5, Config()["effects"]!["morale_max"]!.GetValue<int>());
    }

    [Fact]
    public void MainModelSwitchPutsTheOldMainInTheNewOnesBackupPlace()
    {
        // Keys set as the set-key script does: the user's environment (HKCU\Environment).
        new CustomKeyStore("DEEPSEEK_API_KEY").Set("ds-local-1");
        new CustomKeyStore("ZHIPU_API_KEY").Set("zp-local-2");
        // The main is DeepSeek with Zhipu as its only backup, so the switch has an old main to
        // move.
        Edit(c => { c["provider"] = "deepseek"; c["fallback"] = new JsonArray("zhipu"); });
        Assert.StartsWith("Main model: ‹ DeepSeek ›", f.Host.Command("prefs Main model"));
        f.Host.Command("pref Main model ›");
        Until(() => f.Host.Command("prefs Main model"), t => t.StartsWith("Main model: ‹ Zhipu GLM ›"));
        var c = Config();
        // Single also proves the fallback list holds exactly one entry after the swap.
        Assert.Equal(("zhipu", "deepseek"), ((string)c["provider"], (string)c["fallback"]!.AsArray().Single()));
        // In Korean the saved line keeps the space between the arrow and the model.
        f.Host.OnMain(() => Plugin.Language.Value = "ko");
        Until(() => f.Host.Command("prefs 메인 모델"), t => t.StartsWith("메인 모델: ‹ Zhipu GLM ›"));
        // Pressing › again goes back, and the returned line names deepseek with spaces around the
        // arrow.
        Assert.Contains("메인 모델 → deepseek", f.Host.Command("pref 메인 모델 ›"));
    }

    [Fact]
    public void SiteTestPassesAgainstTheSiteInEachStyleAndMakesItTheMainModel()
    {
        // The test reaches the site for real, so the service must be running.
        StartService();
        string site = $"http://127.0.0.1:{f.Host.SitePort}";
        // A bare host gets /v1 (OpenAI styles); a pasted endpoint is cut; the Claude format has no /v1.
        foreach (var (style, shown, typed, model, saved) in new[]
        {
            ("openai", "OpenAI-compatible", site, "site-chat", site + "/v1"),
            ("anthropic", "Claude format", site + "/v1/messages", "site-claude", site),
            ("responses", "OpenAI Responses", site + "/v1/responses", "site-resp", site + "/v1"),
        })
        {
            // The key is typed once; an empty box keeps the saved one.
            var status = SaveAndTest(shown, typed, model, style == "openai" ? f.Host.SiteKey : "");
            // "is now" covers the first pass and "was already" the later ones, when the site is
            // already the main.
            Assert.Matches(@"^It works, [\d.]+ s, the site answered: Heard: .+\. The main model (is now|was already) this site$", status);
            var c = D("/custom/state");
            var slot = c.GetProperty("slot");
            // Traced: a bare host saves host/v1, host/v1/messages saves the bare host, and
            // host/v1/responses saves host/v1.
            Assert.Equal((style, saved, model), (slot.GetProperty("style").GetString(), slot.GetProperty("base_url").GetString(), slot.GetProperty("model").GetString()));
            Assert.Equal(("fmllm_custom", true, true), (c.GetProperty("main").GetString(), c.GetProperty("keyStored").GetBoolean(), c.GetProperty("usable").GetBoolean()));
        }
        // The parameterless store reads the key the site form saved; config.json never holds it.
        Assert.Equal(f.Host.SiteKey, new CustomKeyStore().Get());
        Assert.DoesNotContain(f.Host.SiteKey, File.ReadAllText(ConfigJson));
    }

    [Fact]
    public void SiteTestFailsWithTheSitesOwnAnswerForAKeyItDidNotGive()
    {
        StartService();
        // DeepSeek is made the main first so the failed test can be seen to leave it in place.
        Edit(c => c["provider"] = "deepseek");
        var status = SaveAndTest("OpenAI-compatible", $"http://127.0.0.1:{f.Host.SitePort}/v1", "site-chat", "not-the-site-key");
        Assert.StartsWith("Saved, main model not switched: The site says the key is wrong or lacks permission (401/403)", status);
        // The status ends with the site's own HTTP status and message.
        Assert.EndsWith("HTTP 401: Incorrect API key provided.", status);
        Assert.Equal("deepseek", D("/custom/state").GetProperty("main").GetString());
    }

    [Fact]
    public void SiteFormRefusesAnAddressModelOrKeyTheSiteCannotTake()
    {
        const string site = "http://127.0.0.1:9/v1";
        foreach (var (url, model, key, message) in new[]
        {
            ("http://127.0.0.1:9/v1?key=abc", "m", "k", "The address can't have a ? query or a #"),
            ("http://127.0.0.1:9/v1#top", "m", "k", "The address can't have a ? query or a #"),
            ("http://me:pw@127.0.0.1:9", "m", "k", "The address can't carry a user name and password"),
            ("ftp://127.0.0.1:9", "m", "k", "The site address must start with http:// or https://"),
            (site, "", "k", "The model name is empty"),
            (site, "my model", "k", "The model name can only have letters"),
            (site, "m", "MY_API_KEY", "That looks like a variable's name, not a key"),
            (site, "m", "two words", "The key has a space"),
            (site, "m", "", "No key yet"),
        })
        {
            // All three boxes are typed again for each case, so each case has exactly one bad
            // field.
            f.Host.Command("type fmllm-custom-url " + url);
            f.Host.Command("type fmllm-custom-model " + model);
            f.Host.Command("type fmllm-custom-key " + key);
            f.Host.Command("click Save and test");
            Assert.StartsWith(message, Status());
        }
        var c = D("/custom/state");
        // After every refusal there is still no slot and no stored key, and config.json is
        // unchanged byte for byte.
        Assert.Equal((JsonValueKind.Null, false), (c.GetProperty("slot").ValueKind, c.GetProperty("keyStored").GetBoolean()));
        Assert.Equal(_config, File.ReadAllText(ConfigJson));
    }

    [Fact]
    public void RemoveThisSiteDropsItsEntryAndKeyAndGivesTheMainToAModelThatWorks()
    {
        StartService();
        // A DeepSeek key gives the removal a working model to hand the main to.
        new CustomKeyStore("DEEPSEEK_API_KEY").Set("ds-local-1");
        Assert.StartsWith("It works", SaveAndTest("OpenAI-compatible", $"http://127.0.0.1:{f.Host.SitePort}", "site-chat", f.Host.SiteKey));
        Assert.Equal("clicked  'Remove this site'", f.Host.Command("click Remove this site"));
        // The status names DeepSeek as the new main.
        Assert.Equal("The third-party site entry and its saved key are removed. It was the main model and has been replaced by DeepSeek", Status());
        var c = D("/custom/state");
        Assert.Equal((JsonValueKind.Null, "deepseek", false), (c.GetProperty("slot").ValueKind, c.GetProperty("main").GetString(), c.GetProperty("keyStored").GetBoolean()));
        Assert.Null(new CustomKeyStore().Get());
    }

    [Fact]
    public void ChatGptSignInSignsInAsTheAccountAndSignOutSignsOut()
    {
        // The account e-mail shown after sign-in is checked later to start with this value.
        Environment.SetEnvironmentVariable("FMLLM_CHATGPT_EMAIL", "ana.sousa@example.com");
        // A broken sign-in file: its e-mail can't be read, and the page says why until it is mended.
        var auth = D("/settings/state").GetProperty("chatgpt").GetProperty("path").GetString();
        Directory.CreateDirectory(Path.GetDirectoryName(auth)!);
        // Missing its closing brace, this text can't be parsed. Adding the account object and the
        // brace makes it valid.
        string signedIn = "{\"access_token\":\"t\",\"scope\":\"chatgpt.tokens.use.direct\"";
        string Why() => D("/settings/state").GetProperty("chatgpt").GetProperty("why").GetString();
        File.WriteAllText(auth, signedIn);
        Assert.StartsWith("e-mail not readable", Why());
        File.WriteAllText(auth, signedIn + ",\"account\":{\"email\":\"a@example.com\"}}");
        Assert.StartsWith("ok: ", Why());
        // Removed so the sign-in below starts signed out.
        File.Delete(auth);
        // The config's ChatGPT plan model is a backup row only while signed in.
        Edit(c => { c["provider"] = "deepseek"; c["fallback"] = new JsonArray(); });
        const string model = "ChatGPT plan · GPT-6.1-Sol";
        // While signed out, the model's row answers with a status line instead of a toggle.
        Assert.StartsWith("status: ", f.Host.Command("prefs " + model));
        Assert.StartsWith("pressed 'Continue with ChatGPT'", f.Host.Command("pref ChatGPT plan"));
        Until(() => f.Host.Command("prefs ChatGPT plan"), t => t.StartsWith("ChatGPT plan: Signed in Sign out"));
        Assert.StartsWith("ana.sousa@example.com (", D("/find?name=fmllm-settings-email")[0].GetProperty("x").GetString());
        // Once signed in, pressing the row's Off makes ChatGPT the only backup.
        Assert.StartsWith("pressed 'Off' on '" + model + "'", f.Host.Command("pref " + model));
        Assert.Equal("chatgpt", (string)Config()["fallback"]!.AsArray().Single());
        Assert.StartsWith("pressed 'Sign out'", f.Host.Command("pref ChatGPT plan"));
        Until(() => f.Host.Command("prefs ChatGPT plan"), t => t.StartsWith("ChatGPT plan: Not signed in Continue with ChatGPT"));
        // After sign-out the row is back to a status line.
        Assert.StartsWith("status: ", f.Host.Command("prefs " + model));
    }

    string ConfigJson => Path.Combine(f.Host.ServiceDir, "config.json");
    JsonNode Config() => JsonNode.Parse(File.ReadAllText(ConfigJson))!;
    /// <summary>
    /// The bridge wraps each answer in "data"; D returns just that part.
    /// </summary>
    JsonElement D(string path) => f.Get(path).GetProperty("data");
    string Status() => D("/settings/state").GetProperty("status").GetString();

    /// Changes config.json by hand, then draws the page again (the tab pressed).
    void Edit(Action<JsonNode> change)
    {
        var c = Config();
        change(c);
        File.WriteAllText(ConfigJson, c.ToJsonString());
        // Pressing the tab redraws the page, so it reads the changed file.
        f.Host.Command("press fmllm-settings-tab");
    }

    void StartService()
    {
        // Start the service only if it is down, then poll until it reports alive, passing 30 to
        // the HostFixture Until.
        if (!D("/chat/state").GetProperty("serviceAlive").GetBoolean()) f.Host.StartService();
        Until(() => D("/chat/state").GetProperty("serviceAlive").GetBoolean(), a => a, 30);
    }

    /// Fills the site form and presses "Save and test"; the status once the test has an outcome.
    string SaveAndTest(string style, string url, string model, string key)
    {
        // There are three interfaces, so at most three › presses reach any style. Each press waits
        // for the label to change before checking again.
        for (int i = 0; i < 3 && !f.Host.Command("prefs Interface").StartsWith("Interface: ‹ " + style + " ›"); i++)
        {
            var was = f.Host.Command("prefs Interface");
            f.Host.Command("pref Interface ›");
            Until(() => f.Host.Command("prefs Interface"), t => t != was);
        }
        f.Host.Command("type fmllm-custom-url " + url);
        f.Host.Command("type fmllm-custom-model " + model);
        f.Host.Command("type fmllm-custom-key " + key);
        f.Host.Command("click Save and test");
        // "Saved (" is the in-progress status; the loop returns the first status that differs,
        // passed or failed.
        return Until(Status, s => !s.StartsWith("Saved ("));
    }
}

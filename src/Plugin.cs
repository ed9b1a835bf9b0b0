/*
 * Starts the plugin: Load binds every setting, then runs a fixed order of start-up steps through
 * the shared Startup object and ends with one summary log line. Startup is built with a callback
 * that passes a step's exception to Err, so a failing step is logged under its own name and the
 * later steps still run. Err and Load share the logger L: Err writes nothing until Load has set
 * it. Err keeps a lock-guarded count per place, so a fault that repeats every frame cannot flood
 * the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace FmLlm;

[BepInPlugin("fmllm.core", "FM LLM", Version)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Used both in the BepInPlugin attribute and in the loaded line, so the two always show the
    /// same version.
    /// </summary>
    internal const string Version = "0.30.17";
    /// <summary>
    /// Worked example with 5 and 100: calls 1 to 5 of one place log in full, call 6 logs a warning
    /// ("1 more"), calls 7 to 105 log nothing, and call 106 logs the next warning ("101 more").
    /// </summary>
    internal const int ErrPerPlace = 5;       // errors per place logged in full
    internal const int ErrSummaryEvery = 100; // after that, one summary line per this many

    /// <summary>
    /// Null until Load runs; Err uses L?. so an error raised before then is counted but not
    /// written.
    /// </summary>
    internal static ManualLogSource L;
    internal static Plugin Instance;

    internal static ConfigEntry<bool> AllowScreenshot;
    internal static ConfigEntry<bool> FaultRoutes;
    internal static ConfigEntry<bool> FrameStatsOn;
    internal static ConfigEntry<int> FrameStatsSeconds;
    internal static ConfigEntry<int> BridgePort;
    internal static ConfigEntry<string> ShotDir;
    internal static ConfigEntry<bool> AutoAttach;
    internal static ConfigEntry<bool> BlockShortcuts;
    internal static ConfigEntry<bool> F8Toggle;
    internal static ConfigEntry<bool> ShowTalkButton;
    internal static ConfigEntry<string> ServiceDir;
    internal static ConfigEntry<string> UpdateUrl;
    internal static ConfigEntry<bool> NotifyUpdates;
    internal static ConfigEntry<bool> Heartbeat;
    internal static ConfigEntry<float> ChatX;
    internal static ConfigEntry<float> ChatY;
    internal static ConfigEntry<float> ChatW;
    internal static ConfigEntry<float> ChatH;
    internal static ConfigEntry<float> ChatDockW;
    internal static ConfigEntry<string> Language;
    internal static ConfigEntry<bool> ReserveSpace;
    internal static ConfigEntry<bool> ContactsOpen;
    internal static ConfigEntry<float> ReserveMinScale;
    internal static ConfigEntry<bool> ClassicChat;

    /// <summary>
    /// Calls so far per place string. Only Err touches it, and only under lock (_errs), because
    /// errors can come from more than one thread.
    /// </summary>
    private static readonly Dictionary<string, int> _errs = new();

    /// <summary>
    /// Static, so it exists before Load. The "Start-up step " prefix gives each step its own count
    /// in Err, so one failing step cannot use up another's full-log quota.
    /// </summary>
    internal static readonly StartupSteps Startup =
        new StartupSteps((name, e) => Err("Start-up step " + name, e));

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>Log an error of one place: the first ErrPerPlace in full, then one warning per
    /// ErrSummaryEvery further ones. Never throws.</summary>
    internal static void Err(string where, Exception e)
    {
        try
        {
            lock (_errs)
            {
                // TryGetValue sets n to 0 for a new place, so n is the number of earlier calls and
                // this call is number n + 1.
                _errs.TryGetValue(where, out int n);
                _errs[where] = n + 1;
                if (n >= ErrPerPlace)
                {
                    // over counts the calls past the full-log limit. A warning is written when
                    // over is 0, 100, 200 and so on, and it reports over + 1 as the number of
                    // extra calls.
                    int over = n - ErrPerPlace;
                    if (over % ErrSummaryEvery == 0)
                        L?.LogWarning($"{where}: {e.GetType().Name}: {e.Message} ({over + 1} more since the Error limit of {ErrPerPlace}; counted once as Error only)");
                    // Leaves inside the lock, so a suppressed call never reaches the full LogError
                    // below.
                    return;
                }
            }
            // Logs outside the lock, so the lock is held only for the count and not for the logger
            // call.
            L?.LogError($"{where}: {e}");
        }
        catch { }
    }

    public override void Load()
    {
        // Must come first: the steps below report failures through Err, which writes nothing while
        // L is null.
        L = Log;
        Instance = this;

        // Every entry is bound before any step runs, because steps such as Bridge.Start and the
        // final log line read these values.
        AllowScreenshot = Config.Bind("Debug", "AllowScreenshot", false, "Allow the localhost debug bridge to save screenshots of the game window. Off unless the user agreed.");
        FaultRoutes = Config.Bind("Debug", "FaultRoutes", false, "Test only: let the localhost debug bridge break things on purpose (/identity/corrupt, /identity/stale, /chat/fault) to check the plugin's own repairs.");
        BridgePort = Config.Bind("Debug", "BridgePort", 18765, "Port of the localhost-only debug bridge.");
        ShotDir = Config.Bind("Debug", "ScreenshotDir", Path.Combine(Home, "FM-LLM", "shots"), "Where bridge screenshots go.");
        FrameStatsOn = Config.Bind("Debug", "FrameStats", false, "Measure frame times and the plugin's own main-thread time (per module and per bridge route); one FrameStats line in the BepInEx log every FrameStatsSeconds, also GET /debug/frames on the bridge. For finding lag; leave off.");
        FrameStatsSeconds = Config.Bind("Debug", "FrameStatsSeconds", 10, "Length of one FrameStats window in seconds (at least 1).");
        AutoAttach = Config.Bind("UI", "AutoAttachCards", true, "When the game opens a conversation (a player asks to talk, an agent meeting), attach the chat column to that person.");
        BlockShortcuts = Config.Bind("UI", "BlockShortcutsWhileTyping", true, "Switch FM's keyboard shortcuts off while the chat input has focus.");
        F8Toggle = Config.Bind("UI", "F8TogglesChat", true, "F8 shows / hides the chat column.");
        ShowTalkButton = Config.Bind("UI", "ShowTalkButton", true, "Show the \"Private chat\" button on player and staff pages (next to the menu button). Off: no button is added there (the ones already added go away) and the chat is opened with F8 or the AI Chat button at the bottom right. Some skins lay that area out differently and the button doesn't fit.");
        // -1 is a sentinel for not dragged, which means docked. ChatY, ChatW and ChatH use the
        // same rule.
        ChatX = Config.Bind("UI", "ChatX", -1f, "Chat column position / size after dragging (panel pixels); -1 = docked at the screen edge.");
        ChatY = Config.Bind("UI", "ChatY", -1f, "See ChatX.");
        ChatW = Config.Bind("UI", "ChatW", -1f, "See ChatX.");
        ChatH = Config.Bind("UI", "ChatH", -1f, "See ChatX.");
        // -1 means the default width of 400 is used.
        ChatDockW = Config.Bind("UI", "ChatDockW", -1f, "Docked chat column width after dragging its inner edge or its grip (panel pixels, 280 .. 60% of the panel; while the contacts list is open the column is shown no wider than 80% of the panel minus the list, this value is kept); -1 = the default 400.");
        ContactsOpen = Config.Bind("UI", "ContactsOpen", true, "The contacts list (club players and staff, the board, people talked to) beside the chat column: shown while the column is open. The 名单 / Contacts button in the column's header switches it.");
        ReserveSpace = Config.Bind("UI", "ReserveSpace", true, "While the chat column is open and docked, shrink the game's picture to leave room for it, so the column covers none of the game's buttons. Off: the column covers the game as before. Also in game: Preferences (偏好) → AI 插件.");
        ReserveMinScale = Config.Bind("UI", "ReserveMinScale", 0.69f, "Making room for the chat shrinks the game; the game's text must stay at least this share of its size on a 1680-wide screen. Smaller screens first get a narrower chat (down to 320); if even that would go under this, no room is made and the chat covers the game as before.");
        ClassicChat = Config.Bind("UI", "ClassicChat", false, "Use the original single-column chat layout (0.30.14 geometry: flush to the screen edge, square corners, left border only, no contacts list or avatars). Switching in game rebuilds the chat at once without losing the transcript or settings.");
        Language = Config.Bind("UI", "Language", "auto", "Language of the plugin's text and of the replies: auto (follows the game: Chinese or Korean when the game is in that language; with the game in English or another language, Chinese or Korean when Windows is, else English), zh, en or ko.");
        ServiceDir = Config.Bind("Service", "Dir", Path.Combine(Home, "FM-LLM", "service"), "Folder of the dialogue service (run.bat, config.json).");
        UpdateUrl = Config.Bind("Update", "Url", "https://updates.example/", "Where the plugin looks for latest.json (检查更新, the start-up check). Any other address (a test stand-in) is also handed to the updater, which downloads the package from there. Only a manifest signed by the release key is shown or installed, whatever the address.");
        NotifyUpdates = Config.Bind("Update", "NotifyOnStart", true, "Look for a new version when the game starts and announce it: a notice above the AI 对话 button (现在更新 installs it without quitting the game), the button and the chat column header. Off: only releases marked important are announced, and only while Heartbeat (anonymous usage statistics) or AutoUpdate is on (with all three off there is no check at start).");
        Heartbeat = Config.Bind("Update", "Heartbeat", true, "Anonymous usage statistics. While the game runs, tell the download site every 5 minutes that this copy is running (its online count), and once a day send anonymous counts: errors (model calls failing by reason, plugin errors), how often features were used, time bands (model replies, loading a save), the screen-width band, whether the chat column makes room, the game's and the plugin's language, in-place updates. Fixed names and numbers only, never chats, player or club names, saves, keys, paths or accounts. For the heartbeat the server keeps a salted hash of the IP and the country code, never the IP; for the daily counts no IP, hash or country. The daily counts start after a one-time notice in the chat column. While on, the start-up check also looks for an important release even with NotifyOnStart off. Off: nothing is sent, and counts not sent yet are deleted.");

        // Each Step call runs its action on its own. A throw is passed to Err and recorded, and
        // Load goes on to the next step.
        StartupSteps steps = Startup;
        steps.Step("Metrics.Start", () => Metrics.Start());
        steps.Step("Runner", () =>
        {
            // An injected MonoBehaviour type has to be registered with Il2Cpp before AddComponent
            // can create it.
            ClassInjector.RegisterTypeInIl2Cpp<Runner>();
            var go = new GameObject("FmLlmRunner");
            // DontDestroyOnLoad keeps the runner alive across scene loads, and HideAndDontSave
            // keeps it out of the hierarchy and scene saves.
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();
            // Set only after the component was added. If any line above throws, Ready is not set
            // by this step.
            Runner.Ready = true;
        });
        steps.Step("FrameStats", () => FrameStats.Init());
        steps.Step("Anchors", () =>
        {
            // Both rules target the same "FrameActions" container with the same label, one for the
            // PlayerReport asset and one for NonPlayerReport.
            UiTracker.Anchors.Add(new UiTracker.AnchorRule { Asset = "PlayerReport", Into = "FrameActions", Label = "私下谈谈" });
            UiTracker.Anchors.Add(new UiTracker.AnchorRule { Asset = "NonPlayerReport", Into = "FrameActions", Label = "私下谈谈" });
        });

        // Stays null if creating Harmony throws. The four patch installs below are then not
        // attempted at all.
        Harmony harmony = null;
        steps.Step("Harmony", () => { harmony = new Harmony("fmllm.core"); });
        if (harmony != null)
        {
            steps.Step("UiTracker.Install", () => UiTracker.Install(harmony));
            steps.Step("UiTracker.InstallPanels", () => UiTracker.InstallPanels(harmony));
            steps.Step("ConvoTracker.Install", () => ConvoTracker.Install(harmony));
            steps.Step("TextGuard.Install", () => TextGuard.Install(harmony));
        }

        steps.Step("SellHook.Start", () => SellHook.Start());
        // The result of Step is kept, and the summary line uses it to choose between the listening
        // and NOT listening wording.
        bool listening = steps.Step("Bridge.Start", () => Bridge.Start(BridgePort.Value));
        steps.Step("Updater.StartupCheck", () => Updater.StartupCheck());
        steps.Step("Updater.StartHeartbeat", () => Updater.StartHeartbeat());

        // Names of the steps that failed, read after every step has run. They are joined into the
        // summary only when there is at least one.
        IReadOnlyList<string> failed = steps.Failed;
        L.LogInfo("FM LLM " + Version + " loaded; "
            + (listening ? $"bridge on 127.0.0.1:{BridgePort.Value}" : $"bridge NOT listening (port {BridgePort.Value})")
            + "; screenshots " + (AllowScreenshot.Value ? "allowed" : "off")
            + (failed.Count > 0 ? "; start-up steps failed: " + string.Join(", ", failed) : ""));
    }
}

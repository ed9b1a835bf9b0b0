// The settings tab's surroundings: the third-party model site (stubs/ModelSite, on 127.0.0.1 at the
// bridge port + 2, with a key of its own made on the first start and kept in run/site/key.txt), the
// user's environment as Windows keeps it (HKCU\Environment in the registry stand-in, which
// Environment.GetEnvironmentVariable(name, User) reads there as on Windows), and the player's
// actions on the plugin's page: "site" tells the site's address and key; "prefs [text]" lists the
// page's rows (those whose title holds the text); "pref <row title> [button]" clicks a row's
// button (a toggle's only one, or − + ‹ › or a caption); "type <box name> [text]" types into a
// text box; "press <name or caption>" presses and releases the mouse on an element.
using System.Security.Cryptography;
using System.Reflection;
using HarmonyLib;
using StandIn.Screens;
using UnityEngine;
using UnityEngine.UIElements;

namespace FmLlm.Host;

public sealed partial class GameHost
{
    public int SitePort => BridgePort + 2;
    public string SiteDir => Path.Combine(RunDir, "site");
    public string SiteKey { get; private set; }

    partial void SetUpSite()
    {
        UserEnvironment.Apply();
        Directory.CreateDirectory(SiteDir);
        var keyFile = Path.Combine(SiteDir, "key.txt");
        if (!File.Exists(keyFile)) File.WriteAllText(keyFile, "sk-site-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20)) + "\n");
        SiteKey = File.ReadAllText(keyFile).Trim();
        StartChild("ModelSite.dll", SitePort.ToString(), keyFile);
        Commands["site"] = (h, _) => $"model site http://127.0.0.1:{h.SitePort}/v1 (openai, responses; anthropic without /v1), key {h.SiteKey}";
        Commands["prefs"] = (h, a) => h.PrefRows(string.Join(' ', a));
        Commands["pref"] = (h, a) => h.PrefPress(a);
        Commands["type"] = (h, a) => h.TypeInto(a);
        Commands["press"] = (h, a) => h.Press(string.Join(' ', a));
    }

    VisualElement Top => (VisualElement)Screens.Current?.Panel ?? Screens.Portal;
    VisualElement Page => Top?.Query().FirstOrDefault(e => e.name == "fmllm-settings-page" && Visible(e));
    string Status => (Page?.hierarchy.ElementAt(2) as Label)?.text;

    /// The plugin page's rows: a title label and a box of controls.
    IEnumerable<(string Title, VisualElement Controls)> Rows()
    {
        if (Page is not { } page) yield break;
        foreach (var e in page.Query())
            if (e.hierarchy.childCount == 2 && e.hierarchy.ElementAt(0) is Label title && e.hierarchy.ElementAt(1) is { } c
                && c.GetType() == typeof(VisualElement))
                yield return (title.text, c);
    }

    /// What a row's controls show: labels and button captions that are on screen.
    static string Shown(VisualElement controls) =>
        string.Join(" ", controls.Query().Skip(1).OfType<TextElement>().Where(t => t.parent is not Button && Visible(t)).Select(t => t.text));

    string PrefRows(string text)
    {
        if (Page == null) return "no settings page open (show prefs, then press fmllm-settings-tab)";
        var rows = Rows().Where(r => r.Title.Contains(text, StringComparison.OrdinalIgnoreCase)).Select(r => $"{r.Title}: {Shown(r.Controls)}");
        return string.Join("\n", rows.Append("status: " + Status));
    }

    string PrefPress(string[] a)
    {
        if (a.Length == 0) return "pref <row title> [button]";
        string all = string.Join(' ', a), last = a[^1] == "-" ? "−" : a[^1] == "<" ? "‹" : a[^1] == ">" ? "›" : a[^1];
        string head = string.Join(' ', a[..^1]);
        bool Titled((string Title, VisualElement) r, string t) => t.Length > 0 && r.Title.StartsWith(t, StringComparison.OrdinalIgnoreCase);
        List<Button> Buttons(VisualElement c) => c.Query().OfType<Button>().Where(Visible).ToList();
        var rows = Rows().ToList();
        // "title button" first, then the whole text as the title of a row with one button.
        var (row, button) = rows.Where(r => Titled(r, head)).Select(r => (r.Title, Buttons(r.Controls).FirstOrDefault(b => b.text == last))).FirstOrDefault(x => x.Item2 != null);
        if (button == null)
            (row, button) = rows.Where(r => Titled(r, all)).Select(r => (r.Title, Buttons(r.Controls))).Where(x => x.Item2.Count == 1).Select(x => (x.Title, x.Item2[0])).FirstOrDefault();
        if (button == null) return $"no row '{all}' with that button (prefs lists them)";
        button.clickable?.Invoke(null);
        return $"pressed '{button.text}' on '{row}'; status: {Status}";
    }

    /// The player clicks into the box, types the text (replacing what it held) and leaves it.
    string TypeInto(string[] a)
    {
        if (a.Length == 0) return "type <box name> [text]";
        if (Top?.Query().OfType<TextField>().FirstOrDefault(t => t.name == a[0]) is not { } box) return "no box '" + a[0] + "'";
        box.Focus();
        box.value = string.Join(' ', a[1..]);
        box.Blur();
        return $"typed {box.value.Length} characters into {box.name}";
    }

    /// A mouse press and release on the middle of the element, picked by position as the player's
    /// mouse is.
    string Press(string what)
    {
        var e = Top?.Query().FirstOrDefault(x => x.name == what && Visible(x))
                ?? Top?.Query().FirstOrDefault(x => x is TextElement t && t.text == what && Visible(x));
        if (e == null) return "nothing named or captioned '" + what + "' on the screen";
        var r = e.worldBound;
        var at = new Vector3(r.x + r.width / 2, r.y + r.height / 2, 0);
        using (var down = PointerDownEvent.GetPooled(EventType.MouseDown, at, Vector2.zero, 0, 1, EventModifiers.None, 0)) Screens.Root.SendEvent(down);
        using (var up = PointerUpEvent.GetPooled(EventType.MouseUp, at, Vector2.zero, 0, 1, EventModifiers.None, 0)) Screens.Root.SendEvent(up);
        return $"pressed the mouse on {e.GetType().Name}:{e.name} at {at.x:F0},{at.y:F0}";
    }

    static bool Visible(VisualElement e)
    {
        for (var x = e; x != null; x = x.parent)
            if (x.resolvedStyle.display == DisplayStyle.None || !x.visible) return false;
        return true;
    }
}

/// Windows keeps the user's environment variables in HKCU\Environment, and
/// Environment.GetEnvironmentVariable(name, EnvironmentVariableTarget.User) reads them there; .NET
/// on Linux answers null. This makes that call read the registry stand-in's HKCU\Environment.
static class UserEnvironment
{
    // The registry stand-in (stubs/Windows), reached by name: the host also sees the framework's
    // registry assembly, which throws on Linux.
    static readonly Type Registry = Type.GetType("Microsoft.Win32.Registry, Windows.StandIn", true);
    static readonly object CurrentUser = Registry.GetField("CurrentUser").GetValue(null);
    static readonly MethodInfo OpenSubKey = CurrentUser.GetType().GetMethod("OpenSubKey", [typeof(string), typeof(bool)]);
    static readonly MethodInfo GetValue = CurrentUser.GetType().GetMethod("GetValue");
    static bool _applied;

    public static void Apply()
    {
        if (_applied || OperatingSystem.IsWindows()) return;
        _applied = true;
        var read = typeof(Environment).GetMethod(nameof(Environment.GetEnvironmentVariable), [typeof(string), typeof(EnvironmentVariableTarget)]);
        new Harmony("fmllm.host.user-environment").Patch(read, prefix: new HarmonyMethod(typeof(UserEnvironment), nameof(Read)));
    }

    static bool Read(string variable, EnvironmentVariableTarget target, ref string __result)
    {
        if (target != EnvironmentVariableTarget.User || variable == null) return true;
        using var env = (IDisposable)OpenSubKey.Invoke(CurrentUser, ["Environment", false]);
        var options = Enum.ToObject(GetValue.GetParameters()[2].ParameterType, 0);
        __result = env == null ? null : GetValue.Invoke(env, [variable, null, options]) as string;
        return false;
    }
}

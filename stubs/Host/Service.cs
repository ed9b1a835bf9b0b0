// The dialogue service's folder ([Service] Dir = run/service) as its installer would leave it: run.bat
// (here a shell script that starts the stand-in service, stubs/Service, lying beside the host),
// version.txt, config.json, chatgpt_login.bat, logs/ and state/. The plugin's Start button starts it
// through run.bat; the host command "service" does the same by hand, stops it, or tells its state.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace FmLlm.Host;

public sealed partial class GameHost
{
    public const string ServiceVersion = "0.30.17";

    partial void SetUpService()
    {
        Directory.CreateDirectory(Path.Combine(ServiceDir, "logs"));
        Directory.CreateDirectory(Path.Combine(ServiceDir, "state"));
        // run.bat names this host's copy of the service, so it is written on every start.
        File.WriteAllText(Path.Combine(ServiceDir, "run.bat"),
            "#!/bin/sh\n# The chat service: talks with the game over its bridge until this window is closed.\n" +
            $"exec dotnet \"{Path.Combine(AppContext.BaseDirectory, "Service.dll")}\" --port {BridgePort} \"$@\"\n");
        // The rest is the installer's and the user's: written once, then kept (an update or the
        // settings tab changes them).
        var version = Path.Combine(ServiceDir, "version.txt");
        if (!File.Exists(version)) File.WriteAllText(version, ServiceVersion + "\n");
        var config = Path.Combine(ServiceDir, "config.json");
        if (!File.Exists(config)) File.WriteAllText(config, FirstConfig().ToJsonString(new() { WriteIndented = true }));
        var login = Path.Combine(ServiceDir, "chatgpt_login.bat");
        if (!File.Exists(login)) File.WriteAllText(login, ChatGptLoginScript);
        Commands["service"] = (h, a) => h.ServiceCommand(a.Length > 0 ? a[0] : "state");
        // The service runs detached (its own window on Windows); it goes with the host, also when
        // the host is told to stop by a signal (which runs no ProcessExit).
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StopService();
        _onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, _ => StopService());
    }

    PosixSignalRegistration _onTerm;

    // Stands in for the service's ChatGPT sign-in script (the settings page's sign-in and sign-out
    // buttons start it): no sign-in service is asked; signing in writes the sign-in file where the
    // plugin reads it, with tokens, the plan's scope and the account's e-mail (the host's
    // FMLLM_CHATGPT_EMAIL); "logout" takes the file away.
    const string ChatGptLoginScript = """
        #!/bin/sh
        # Sign in with ChatGPT (stand-in): the sign-in file as a finished sign-in leaves it; "logout" signs out.
        auth=${FMLLM_CHATGPT_AUTH:-$HOME/.fm-llm/chatgpt-auth.json}
        if [ "$1" = logout ]; then rm -f "$auth"; exit 0; fi
        mkdir -p "$(dirname "$auth")"
        token() { od -An -tx1 -N24 /dev/urandom | tr -d ' \n'; }
        printf '{"tokens":{"access_token":"%s","refresh_token":"%s"},"scope":"openid email offline_access chatgpt.tokens.use.direct","account":{"email":"%s"}}\n' \
            "$(token)" "$(token)" "${FMLLM_CHATGPT_EMAIL:-player@example.com}" >"$auth.tmp" && mv "$auth.tmp" "$auth"

        """;

    static JsonObject FirstConfig()
    {
        var features = new JsonObject();
        foreach (var f in new[] { "native_options", "auto_fill_deal", "native_promises", "writeback", "memory", "promise_checks",
                                  "persuade", "transfer_hook", "quick_reply", "leak_filter" })
            features[f] = true;
        JsonObject Provider(string style, string url, string model, string env, string label, string labelEn) => new()
        {
            ["style"] = style, ["base_url"] = url, ["model"] = model, ["key_env"] = env, ["label"] = label, ["label_en"] = labelEn,
        };
        return new JsonObject
        {
            ["provider"] = "deepseek",
            ["fallback"] = new JsonArray("zhipu"),
            ["providers"] = new JsonObject
            {
                ["deepseek"] = Provider("openai", "https://api.deepseek.example/v1", "deepseek-chat", "DEEPSEEK_API_KEY", "DeepSeek", "DeepSeek"),
                ["zhipu"] = Provider("openai", "https://open.zhipu.example/api/paas/v4", "glm-4-flash", "ZHIPU_API_KEY", "智谱 GLM", "Zhipu GLM"),
                ["claude"] = Provider("anthropic", "https://api.anthropic.example", "claude-sonnet", "ANTHROPIC_API_KEY", "Claude", "Claude"),
                // Sign-in providers: no key variable; the page's ChatGPT sign-in or Codex's auth.json makes them usable.
                ["chatgpt"] = Provider("chatgpt", "", "gpt-6.1-sol", "", "ChatGPT 套餐 · GPT-6.1-Sol", "ChatGPT plan · GPT-6.1-Sol"),
                ["codex"] = Provider("codex", "", "gpt-6.1-sol", "", "Codex 订阅 · GPT-6.1-Sol", "Codex subscription · GPT-6.1-Sol"),
            },
            ["features"] = features,
            ["effects"] = new JsonObject { ["morale_max"] = 2, ["relationship_max"] = 5 },
            ["promises"] = new JsonObject { ["kept_relationship"] = 2, ["broken_morale"] = -2, ["broken_relationship"] = -8 },
            ["deal_rules"] = new JsonObject
            {
                ["wage_min_ratio"] = 0.6, ["wage_max_ratio"] = 2.5, ["other_min_ratio"] = 0.25, ["other_max_ratio"] = 4,
                ["years_max"] = 5, ["release_clause_min_value_ratio"] = 0.5, ["loyal_wage_cut_max"] = 0.2,
            },
        };
    }

    string LockFile => Path.Combine(ServiceDir, "state", $"service-{BridgePort}.lock");

    /// The process holding the service lock, if it is running.
    Process ServiceProcess()
    {
        try
        {
            var pid = JsonNode.Parse(File.ReadAllText(LockFile))?["pid"]?.GetValue<int>() ?? 0;
            var p = pid > 0 ? Process.GetProcessById(pid) : null;
            return p is { HasExited: false } ? p : null;
        }
        catch { return null; }
    }

    /// Starts the service as the settings page's Start button does.
    public void StartService()
    {
        var bat = Path.Combine(ServiceDir, "run.bat");
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c start \"FM LLM chat service\" \"{bat}\"")
            { WorkingDirectory = ServiceDir, UseShellExecute = false })?.WaitForExit(10000);
    }

    public void StopService()
    {
        using var p = ServiceProcess();
        if (p == null) return;
        try { p.Kill(); p.WaitForExit(5000); } catch { }
        try { File.Delete(LockFile); } catch { }
    }

    string ServiceCommand(string what)
    {
        switch (what)
        {
            case "start":
                if (ServiceProcess() is { } running) return "already running: process " + running.Id;
                StartService();
                return "started " + Path.Combine(ServiceDir, "run.bat");
            case "stop":
                StopService();
                return "stopped";
            case "log":
                var log = Path.Combine(ServiceDir, "logs", "service.log");
                return File.Exists(log) ? string.Join("\n", File.ReadLines(log).TakeLast(20)) : "no log yet";
            default:
                using (var p = ServiceProcess())
                    return p != null ? $"running: process {p.Id} ({File.ReadAllText(Path.Combine(ServiceDir, "version.txt")).Trim()})" : "not running";
        }
    }
}

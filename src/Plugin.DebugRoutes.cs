using System;
using System.Collections.Generic;
using System.Linq;

namespace FmLlm;

// Diagnostic routes only. Read-only routes stay visible, while test-only mutations are behind the Debug config.
internal static class DebugRoutes
{
    static string S(Dictionary<string, string> q, string k) => q.TryGetValue(k, out var v) ? v : "";
    /// <summary>
    /// A missing or unparsable value gives the default d.
    /// </summary>
    static int I(Dictionary<string, string> q, string k, int d) => q.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : d;

    internal static string Route(string path, Dictionary<string, string> q) => path switch
    {
        // Runs the local self-tests and returns their failures.
        "/identity/selftest" => ((Func<string>)(() =>
        {
            // Every self-test's failures are gathered into one list, and ok is true only when that
            // list is empty.
            var failures = IdentityGuard.SelfTest()
                .Concat(HoldQueue<string>.GateSelfTest())
                .Concat(LoadWatch.SelfTest())
                .Concat(PromiseTiming.SelfTest())
                .Concat(SyntheticAim.SelfTest())
                .ToList();
            return Json.Ok(new Dictionary<string, object> { ["failures"] = failures, ["ok"] = failures.Count == 0 });
        }))(),
        "/identity/state" => Json.Ok(GameData.Status()),
        "/identity/dups" => Json.Ok(GameData.Duplicates(I(q, "max", 20))),

        // Diagnostic failure injection (Debug.FaultRoutes).
        // Chat health is a read and always available. The rest mutate the game's page or the plugin's state and need Debug.FaultRoutes=true in the config.
        "/chat/health" => Runner.RunOnMain(() => Json.Ok(ChatPanel.HealthState()), 10000),
        _ when Plugin.FaultRoutes.Value => path switch
        {
            "/identity/corrupt" => Runner.RunOnMain(() => Json.Ok(GameData.DebugCorrupt(uint.Parse(S(q, "uid")), uint.Parse(S(q, "other")))), 10000),
            "/identity/stale" => Runner.RunOnMain(() => { GameData.NoteMainMenu("main menu"); return Json.Ok(GameData.Status()); }, 10000),
            "/fault/error" => new Func<string>(() =>
            {
                // Logs a test error through the plugin's error path without crashing.
                Plugin.Err("debug fault route", new InvalidOperationException("test error from /fault/error"));
                return Json.Ok(new Dictionary<string, object> { ["logged"] = "Error", ["place"] = "debug fault route" });
            })(),
            "/chat/unbind" => Runner.RunOnMain(() => Json.Ok(ChatPanel.DebugUnbind()), 10000),
            "/chat/fault" => Runner.RunOnMain(() => Json.Ok(ChatPanel.DebugFault(S(q, "mode"),
                q.TryGetValue("pause", out var p) && float.TryParse(p, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pv) ? pv : 0f)), 10000),
            _ => Json.Err("unknown route " + path),
        },
        _ => Json.Err("fault routes are off ([Debug] FaultRoutes = false)"),
    };
}

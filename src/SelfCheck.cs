using System;
using System.Collections.Generic;

namespace FmLlm
{
    /// <summary>
    /// Start-up self check: every game hook a feature leans on is looked up, and anything that cannot be found becomes
    /// one honest line in the chat instead of a vanished feature, once per game run.
    /// The bridge and the panel work without these, so what it reports has to be what is gone.
    /// </summary>
    internal static class SelfCheck
    {
        /// <summary>
        /// Static, so it holds for the life of the game run.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// The per-step results as one short word each.
        /// </summary>
        public static Dictionary<string, string> Run()
        {
            const string noData = "skipped (no game data)";
            var r = new Dictionary<string, string>();
            string data = GameData.Init();
            r["data"] = data == "ok" ? "ok" : data;
            // Each hook lookup needs game data. Without it the step is marked skipped, not looked
            // up.
            r["contract"] = data != "ok" ? noData : (ContractHook.Locate(GameData.Base) ?? "ok");
            r["interest"] = data != "ok" ? noData : (InterestHook.Locate() ?? "ok");
            r["promises"] = data != "ok" ? noData : (PromiseHook.Locate() ?? "ok");
            r["transfer"] = data != "ok" ? noData : (TransferHook.Locate() ?? "ok");
            // A disabled sell hook is reported as "disabled", not as a fault.
            r["sell"] = !SellHook.Enabled ? "disabled" : (data == "ok" ? SellHook.Word() : noData);
            return r;
        }

        /// <summary>The reading of the start-up steps: "ok", or the steps that failed.</summary>
        public static string StartupWord()
        {
            var failed = Plugin.Startup.Failed;
            return failed.Count == 0 ? "ok" : "failed: " + string.Join(", ", failed);
        }

        /// <summary>What this game run cannot do, as short plain-language parts; empty = everything is there.</summary>
        public static List<string> Broken() => Broken(Run());

        /// <summary>
        /// What the given check results and the failed start-up steps leave the plugin unable to do.
        /// </summary>
        public static List<string> Broken(Dictionary<string, string> r)
        {
            var broken = new List<string>();
            var failed = Plugin.Startup.Failed;
            if (failed.Count > 0) broken.Add(Lang.T("插件启动时没装上的部分：" + string.Join(", ", failed) + "（原因写在 BepInEx 日志里）",
                "Parts of the plugin that failed to start: " + string.Join(", ", failed) + " (the reason is in the BepInEx log)",
                "플러그인을 시작할 때 실행되지 못한 부분: " + string.Join(", ", failed) + " (원인은 BepInEx 로그에 있습니다)"));
            // The other hook lines test for anything but "ok", so skipped steps count too. When
            // the data step fails, every hook line is listed as well.
            if (r["data"] != "ok") broken.Add(Lang.T("读不到游戏里的球员数据（心理快照、聊完写回士气和关系、俱乐部阵容）",
                "Reading player data from the game (his state of mind, morale and relationship written back after talks, club squads)"));
            if (r["contract"] != "ok") broken.Add(Lang.T("谈判表登记（聊天里谈好的合同提交后，游戏会按自己的规则判断，不一定接受）",
                "Registering negotiated contracts (a contract agreed in chat is judged by the game's own rules when submitted and may not be accepted)"));
            if (r["promises"] != "ok") broken.Add(Lang.T("承诺页登记（聊天里谈妥的承诺，提交后游戏会按自己的规则判断，不一定接受）",
                "Registering agreed promises (promises agreed in chat are judged by the game's own rules on the promises page and may not be accepted)"));
            if (r["interest"] != "ok") broken.Add(Lang.T("说服转会兴趣（聊天里说动了球员，游戏里的转会兴趣不会跟着变）",
                "Persuasion and transfer interest (a player won over in chat keeps his transfer interest in the game unchanged)"));
            if (r["transfer"] != "ok") broken.Add(Lang.T("转会报价登记（和卖方俱乐部谈妥的报价提交后，游戏按自己的规则判断，不一定接受）",
                "Registering agreed transfer offers (an offer agreed with the selling club is judged by the game's own rules and may be turned down)"));
            // Only a sell word beginning with "failed" counts. "disabled" and the skipped text are
            // left out.
            if (r.TryGetValue("sell", out var sell) && sell.StartsWith("failed"))
                broken.Add(Lang.T("卖人还价登记（和买方谈妥的价还价后，游戏按自己的规则判断，不一定接受）",
                    "Registering agreed sale prices (a counteroffer at the price agreed with the buying club is judged by the game's own rules and may be turned down)",
                    "판매 역제안 등록 (구입 구단과 합의한 금액으로 역제안해도 게임이 자체 규칙으로 판단하므로 받아들여지지 않을 수 있습니다)"));
            return broken;
        }

        /// <summary>
        /// The chat line when something the chat leans on could not be started or found. It says the chat may be down
        /// only when a start-up step the chat needs failed.
        /// </summary>
        public static string Message(List<string> broken)
        {
            // The chat may be down only when a failed start-up step is one the chat needs. A
            // missing hook alone keeps the wording that the chat works.
            bool chatDown = StartupSteps.ChatDown(Plugin.Startup.Failed);
            return Lang.T(
                chatDown
                    ? "（插件自检：这些部分没能启动或找不到对应的游戏代码——" + string.Join("；", broken) + "。插件的核心部分没启动，聊天现在可能用不了。重启游戏试试；还是这样的话，多半是游戏更新了，要等插件适配新版本。）"
                    : "（插件自检：游戏更新后，这些功能找不到对应的游戏代码，已经停用——" + string.Join("；", broken) + "。聊天本身照常可用。等插件适配新版本后会恢复。）",
                chatDown
                    ? "(Plugin self-check: these parts did not start or can't find the game code they need: " + string.Join("; ", broken) + ". A core part of the plugin did not start, so the chat may not work now. Restart the game; if it stays like this, the game was most likely updated and the plugin has to support the new version first.)"
                    : "(Plugin self-check: after a game update these features can't find the game code they need and are switched off: " + string.Join("; ", broken) + ". The chat itself works as usual. They come back once the plugin supports the new version.)",
                chatDown
                    ? "(플러그인 자체 점검: 다음 부분이 시작되지 못했거나 필요한 게임 코드를 찾지 못했습니다: " + string.Join("; ", broken) + ". 플러그인의 핵심 부분이 시작되지 못해 지금은 채팅이 작동하지 않을 수 있습니다. 게임을 다시 실행해 보세요. 그래도 그대로라면 게임이 업데이트되었을 가능성이 크며, 플러그인이 새 버전을 지원하는 업데이트가 나와야 해결됩니다.)"
                    : "(플러그인 자체 점검: 게임 업데이트 후 다음 기능이 필요한 게임 코드를 찾지 못해 꺼졌습니다: " + string.Join("; ", broken) + ". 채팅 자체는 평소처럼 작동합니다. 플러그인이 새 버전을 지원하면 다시 켜집니다.)"
            );
        }

        /// <summary>
        /// Runs the check once per game run and tells the chat what is missing.
        /// </summary>
        public static void WarnOnce()
        {
            if (_warned) return;
            // Set before the check runs, so a check that throws is not retried on later calls.
            _warned = true;
            try
            {
                var r = Run();
                var broken = Broken(r);
                if (broken.Count > 0)
                {
                    ChatPanel.Say("系统", Message(broken));
                    Plugin.L.LogWarning("SelfCheck: " + string.Join(" | ", r.Values) + " | start-up: " + StartupWord());
                    // Metrics get the results only when something is broken.
                    Metrics.SelfCheck(r);
                }
                else Plugin.L.LogInfo("SelfCheck: game data, contract, promises, interest and transfer hooks all found; all start-up steps ran");
            }
            catch (Exception e) { Plugin.L.LogWarning("SelfCheck: " + e.Message); }
        }
    }
}

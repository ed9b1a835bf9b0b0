/*
 * Checks the plugin's update check, heartbeat and usage metrics against the host's server, reading
 * both bridge routes and the files the server writes under RunDir/server. The live tests share one
 * host, so the metric tests count the metrics files that already exist and look only at newer
 * ones. They put back in finally blocks the config switches they flip. The last test drives
 * MetricsCore directly with a clock it controls.
 */
using FmLlm;
using Xunit;

namespace FmLlm.Tests;

// The update check, the heartbeat and the usage metrics against the host's stand-in server.
[Collection("host")]
public class UpdateTests(HostFixture f)
{
    string ServerDir => Path.Combine(f.Host.RunDir, "server");

    [Fact]
    public void StartupCheckFetchesTheManifestAndRefusesItsSignature()
    {
        // The start-up check runs 20 s after Load; the stand-in signs with its own key, not the release's.
        var s = Until(() => f.Get("/update/state").GetProperty("data"), d => d.GetProperty("check").GetString() is "error" or "same" or "newer");
        Assert.Equal("error", s.GetProperty("check").GetString());
        // A refused signature leaves no latest version and no update phase.
        Assert.Equal("", s.GetProperty("latest").GetString());
        Assert.Equal("Idle", s.GetProperty("phase").GetString());
        // The server's request log records the plugin's user agent and a ?t= query.
        Assert.Contains("\tfm-llm/0.30.17\t?t=", File.ReadAllText(Path.Combine(ServerDir, "latest.log")));
        Assert.Contains("Update check: latest.json: the signature does not match the release key", f.Log());
    }

    [Fact]
    public void HeartbeatReachesTheServer()
    {
        // The first beat goes 30 s after Load.
        var pings = Path.Combine(ServerDir, "pings.log");
        // Polls until the log exists and has content.
        Assert.Contains("\tfm-llm/0.30.17", Until(() => File.Exists(pings) ? File.ReadAllText(pings) : "", t => t.Length > 0));
    }

    [Fact]
    public void MetricsWithHeartbeatOffCountNothingAndSendNothing()
    {
        // The files already there are the baseline for "nothing sent".
        int sent = Sent();
        try
        {
            f.Cfg("Update", "Heartbeat", "false");
            // With the heartbeat off, add accepts no counters.
            Assert.Equal(0, f.Get("/metrics/add?c=" + Uri.EscapeDataString("{\"talk.player\":2}")).GetProperty("data").GetProperty("accepted").GetInt32());
            Assert.Equal("off", f.Get("/metrics/send").GetProperty("data").GetProperty("result").GetString());
            var st = f.Get("/metrics/state").GetProperty("data");
            Assert.Empty(st.GetProperty("counts").EnumerateObject());
            Assert.Empty(st.GetProperty("pending").EnumerateArray());
            Assert.Equal(sent, Sent());
        }
        finally { f.Cfg("Update", "Heartbeat", "true"); }
    }

    [Fact]
    public void MetricsAfterTheNoticeReachTheServer()
    {
        // Saved so the chat is hidden again only if it was hidden before.
        bool chatWasShown = f.Get("/chat/state").GetProperty("data").GetProperty("shown").GetBoolean();
        int sent = Sent();
        try
        {
            // The notice counts as shown once it has been on screen in the chat column for a second.
            f.Get("/chat/show");
            // Waits until the notice is no longer pending, which unlocks sending.
            Assert.False(Until(() => f.Get("/metrics/state").GetProperty("data"), d => !d.GetProperty("noticePending").GetBoolean())
                .GetProperty("noticePending").GetBoolean());
            // The next day can't be waited for: with FaultRoutes a forced send skips that wait.
            f.Cfg("Debug", "FaultRoutes", "true");
            // Two counters are offered and one is accepted: the unknown "bogus" is dropped.
            Assert.Equal(1, f.Get("/metrics/add?c=" + Uri.EscapeDataString("{\"talk.player\":2,\"bogus\":5}")).GetProperty("data").GetProperty("accepted").GetInt32());
            Assert.Equal("HTTP 204", f.Get("/metrics/send").GetProperty("data").GetProperty("result").GetString());
            var bodies = Directory.GetFiles(Path.Combine(ServerDir, "metrics"))
                .OrderBy(p => int.Parse(Path.GetFileNameWithoutExtension(p))).Select(File.ReadAllText).ToList();
            Assert.True(bodies.Count > sent);
            // Only bodies written after the baseline are searched.
            Assert.Contains(bodies.Skip(sent), b => b.Contains("\"talk.player\":2") && !b.Contains("bogus"));
            Assert.Empty(f.Get("/metrics/state").GetProperty("data").GetProperty("pending").EnumerateArray());
        }
        finally
        {
            f.Cfg("Debug", "FaultRoutes", "false");
            if (!chatWasShown) f.Get("/chat/show?on=0");
        }
    }

    [Fact]
    public void MetricsHoldEveryReportUntilTheDayAfterTheNotice()
    {
        var day = new DateTime(2026, 3, 1, 12, 0, 0);
        // Now reads the local day, so changing day moves the core's clock.
        var core = new MetricsCore("0.30.17") { Now = () => day };
        var posted = new List<string>();
        Task<(int, string)> Post(string body) { posted.Add(body); return Task.FromResult((204, (string)null)); }
        core.Count("game_start");
        core.FinishNow();
        // Before the notice, even skipping the day wait doesn't allow a send, and SendDue doesn't
        // post.
        Assert.False(core.CanSend(skipDayWait: true));
        Assert.Equal("nothing to send", core.SendDue(Post, () => true).Result);
        core.MarkNoticeShown();
        // On the day of the notice sending is still held; one day later it is allowed.
        Assert.False(core.CanSend());
        day = day.AddDays(1);
        Assert.True(core.CanSend());
        Assert.Equal("HTTP 204", core.SendDue(Post, () => true).Result);
        Assert.Contains("\"game_start\":1", Assert.Single(posted));
        // After the send nothing is left due.
        Assert.Empty(core.Due());
    }

    /// <summary>
    /// A missing folder counts as zero sent.
    /// </summary>
    int Sent() => Directory.Exists(Path.Combine(ServerDir, "metrics")) ? Directory.GetFiles(Path.Combine(ServerDir, "metrics")).Length : 0;


    // Asks again every half second until the answer fits (at most 60 s).
    internal static T Until<T>(Func<T> ask, Func<T, bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            var v = ask();
            // On timeout the last answer is returned anyway, so the caller's assertion reports the
            // failure.
            if (done(v) || DateTime.UtcNow > end) return v;
            Thread.Sleep(500);
        }
    }
}

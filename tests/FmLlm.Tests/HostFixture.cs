using System.Net.Http;
using System.Text.Json;
using FmLlm.Host;
using Xunit;

namespace FmLlm.Tests;

/// The plugin started once for the test run, the way the host starts it (its state is static, so
/// one plugin per process): own run folder and ports, so a host started by hand doesn't clash.
public sealed class HostFixture : IDisposable
{
    // FMLLM_TEST_PORT moves both, for test runs side by side.
    public static readonly int BridgePort = int.TryParse(Environment.GetEnvironmentVariable("FMLLM_TEST_PORT"), out var p) ? p : 28765;
    public static readonly int ServerPort = BridgePort + 1;
    public GameHost Host { get; }
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public HostFixture()
    {
        var run = Path.Combine(Path.GetTempPath(), "fmllm-tests-" + Environment.ProcessId);
        if (Directory.Exists(run)) Directory.Delete(run, true);
        Host = new GameHost(run, BridgePort, ServerPort);
        Host.Start();
    }

    /// GET on the bridge; the answer's JSON.
    public JsonElement Get(string pathAndQuery, params (string, string)[] headers)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{BridgePort}{pathAndQuery}");
        foreach (var (k, v) in headers) req.Headers.TryAddWithoutValidation(k, v);
        var text = _http.Send(req).Content.ReadAsStringAsync().Result;
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    public void Dispose() => Host.Stop();

    /// One key of the plugin's config file changed by hand, then /config/reload, as a player does it.
    public void Cfg(string section, string key, string value)
    {
        var lines = File.ReadAllLines(Host.ConfigFile);
        string at = "";
        for (int i = 0; i < lines.Length; i++)
            if (lines[i].StartsWith('[')) at = lines[i].Trim('[', ']');
            else if (at == section && lines[i].StartsWith(key + " =")) lines[i] = key + " = " + value;
        File.WriteAllLines(Host.ConfigFile, lines);
        Assert.True(Get("/config/reload").GetProperty("ok").GetBoolean());
    }

    /// The plugin's lines in the loader's log so far.
    public string Log()
    {
        using var r = new StreamReader(new FileStream(Path.Combine(Host.GameDir, "BepInEx", "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return r.ReadToEnd();
    }

    /// Waits for the index of the game's people, built in the background, through which persons are found.
    public string IndexReady() => Until(() => Get("/data/status").GetProperty("data").GetProperty("index").GetString(), i => i == "ready");

    /// Reads again every 100 ms until the answer is done; after `seconds` the timeout says what it
    /// still was.
    public static T Until<T>(Func<T> read, Func<T, bool> done, double seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var v = read();
            if (done(v)) return v;
            if (DateTime.UtcNow > end) throw new TimeoutException($"not reached in {seconds} s: {v}");
            Thread.Sleep(100);
        }
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }

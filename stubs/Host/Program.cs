// The host's command line:
//   dotnet run --project stubs/Host [-- run-folder] [--port=N] [--server-port=N] [--no-server] [--no-input]
//     [--game-language=NAME]
// Starts the plugin as the game would and runs until Ctrl+C, SIGTERM or the end of standard input; each
// line typed is one of the host's game actions (help lists them).
using FmLlm.Host;

var opts = args.Where(a => a.StartsWith("--")).ToHashSet();
var run = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "run";
int Port(string name, int fallback) =>
    int.TryParse(opts.FirstOrDefault(o => o.StartsWith(name + "="))?.Split('=')[1], out var n) ? n : fallback;
var host = new GameHost(run, Port("--port", 18765), Port("--server-port", 18766))
    { GameLanguage = opts.FirstOrDefault(o => o.StartsWith("--game-language="))?.Split('=')[1] };
host.Start(startServer: !opts.Contains("--no-server"));
Console.WriteLine($"Running in {host.RunDir}; bridge on http://127.0.0.1:{host.BridgePort}/ping; Ctrl+C or end of input stops.");

using var stop = new ManualResetEventSlim(false);
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
using var term = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
if (!opts.Contains("--no-input"))
    new Thread(() =>
    {
        string line;
        while ((line = Console.ReadLine()) != null)
            try { Console.WriteLine(host.Command(line)); } catch (Exception e) { Console.WriteLine(e.Message); }
        stop.Set();
    }) { IsBackground = true }.Start();
stop.Wait();
host.Stop();
Console.WriteLine("Stopped.");

// The host's command line: dotnet run --project stubs/Host [-- run-folder] [--no-server] [--no-input]
// Starts the plugin as the game would and runs until Ctrl+C or the end of standard input.
using FmLlm.Host;

var opts = args.Where(a => a.StartsWith("--")).ToHashSet();
var run = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "run";
var host = new GameHost(run);
host.Start(startServer: !opts.Contains("--no-server"));
Console.WriteLine($"Running in {host.RunDir}; bridge on http://127.0.0.1:{host.BridgePort}/ping; Ctrl+C or end of input stops.");

using var stop = new ManualResetEventSlim(false);
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
if (!opts.Contains("--no-input"))
    new Thread(() => { while (Console.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
stop.Wait();
host.Stop();
Console.WriteLine("Stopped.");

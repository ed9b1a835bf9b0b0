using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

namespace FmLlm;

// The host's own service lock: FmLlmService's SERVICE_DIR/state/service-<port>.lock. PID reuse is guarded
// the way a lock file must be: the lock records the host process's own start time, and a live process is
// accepted only when that time is within two seconds; the file may outlive its own process.
internal static class ServiceLock {
    /// <summary>
    /// Seconds, inclusive: a start 2.1 s away from the process's own start makes an old lock.
    /// </summary>
    public const double Tolerance = 2;

    // The parse and start-time half is pure; the liveness and clock reads come in, so the test below can drive
    // both sides. Nullable: unknown.
    public delegate (bool? Live, double? StartedAt) ProcLookup(int pid);

    /// <summary>
    /// A null directory gives the relative path state\service-&lt;port&gt;.lock.
    /// </summary>
    public static string PathFor(string serviceDir, int port) =>
        Path.Combine(serviceDir ?? "", "state", $"service-{port}.lock");

    // The PID of a live process, or 0 when the lock is empty, unreadable, incomplete, or names
    // no such process (a last run that crashed, or a PID already handed to something else).
    public static int LivePid(string text, ProcLookup look) {
        try {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            // A leading BOM is dropped before parsing. An array or plain value is not an object
            // and counts as no lock.
            var o = JsonNode.Parse(text.TrimStart('\uFEFF')) as JsonObject;
            if (o == null) return 0;
            // A pid or start of the wrong JSON type throws, and the catch below turns that into 0.
            int pid = o["pid"]?.GetValue<int>() ?? 0;
            double start = o["start"]?.GetValue<double>() ?? double.NaN;
            if (pid <= 0 || double.IsNaN(start)) return 0;
            var (live, now) = look(pid);
            // Unknown liveness (null) falls through and is treated like alive.
            if (live == false) return 0;
            if (now == null) return pid;   // alive, but the start time could not be read: believe the lock
            // Example: a lock start of 1000.5 against a process start of 1000.0 is 0.5 s apart, so
            // the PID holds.
            return Math.Abs(now.Value - start) <= Tolerance ? pid : 0;
        } catch { return 0; }
    }

    public static (bool? Live, double? StartedAt) SystemLookup(int pid) {
        try {
            using var p = Process.GetProcessById(pid);
            if (p.HasExited) return (false, null);
            // This gives Unix seconds with a millisecond fraction, the unit compared against the
            // lock's start. StartTime may throw for a process this one cannot inspect; that
            // process still counts as alive.
            try { return (true, new DateTimeOffset(p.StartTime.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0); }
            catch { return (true, null); }
        }
        catch (ArgumentException) { return (false, null); }
        catch { return (null, null); }   // cannot read the process at all: unknown, not "gone"
    }

    // The answer is remembered for two seconds, keyed by the directory and port it was read for.
    static string _dir;
    static int _port, _pid;
    static double _until = -1;
    public static int Held(string serviceDir, int port, double nowSeconds) {
        // The cache only serves the same directory and port, and nowSeconds must come from one
        // clock. _until starts at -1, so the first call always reads the file.
        if (nowSeconds < _until && _dir == serviceDir && _port == port) return _pid;
        int answer = 0;
        try {
            string path = PathFor(serviceDir, port);
            if (File.Exists(path)) answer = LivePid(File.ReadAllText(path),
                (ProcLookup)SystemLookup);
        } catch { answer = 0; }   // locked while being written, removed between the two calls: not held
        // A 0 answer is cached for two seconds as well, including one from a failed read.
        _dir = serviceDir; _port = port; _pid = answer; _until = nowSeconds + 2;
        return answer;
    }

    /// <summary>
    /// Makes the next Held read the file again.
    /// </summary>
    public static void Forget() => _until = -1;

    // Checks of the lock parsing and the start-time match, with stand-in lookups and with this process.
    public static void SelfTest(Action<bool, string> check)
    {
        // This lookup reports a start of 1000.0 s, so the lock starts below are judged against
        // that.
        var alive = (ProcLookup)((int pid) => (true, 1000.0));
        var gone  = (ProcLookup)((int pid) => (false, null));
        var noClk = (ProcLookup)((int pid) => (true, null));
        var blind = (ProcLookup)((int pid) => ((bool?)null, null));
        check(LivePid("{\"pid\": 4321, \"start\": 1000.5, \"port\": 18765}", alive) == 4321, "service lock: live process that started when the lock says: held");
        check(LivePid("{\"pid\": 4321, \"start\": 1000.5, \"port\": 18765}", gone)  == 0,    "service lock: process gone: an old lock");
        check(LivePid("{\"pid\": 4321, \"start\": 5000.0}", alive) == 0,                     "service lock: the number is another process now (PID reuse): an old lock");
        // 1001.9 is 1.9 s off and held; 1002.1 is 2.1 s off and not.
        check(LivePid("{\"pid\": 4321, \"start\": 1001.9}", alive) == 4321
           && LivePid("{\"pid\": 4321, \"start\": 1002.1}", alive) == 0,                     "service lock: start times within 2 s match");
        check(LivePid("{\"pid\": 4321, \"start\": 1000.5, \"port\": 18765}", noClk) == 4321
           && LivePid("{\"pid\": 4321, \"start\": 1000.5, \"port\": 18765}", blind) == 4321, "service lock: alive but start unreadable: believe the lock");
        check(LivePid("", alive) == 0 && LivePid("not json", alive) == 0
           && LivePid("[1]", alive) == 0 && LivePid("{\"pid\": 0, \"start\": 1}", alive) == 0
           && LivePid("{\"pid\": 7}", alive) == 0,                                           "service lock: empty / bad / incomplete lock: none");
        check(LivePid("\uFEFF{\"pid\": 4321, \"start\": 1000.5, \"port\": 18765}", alive) == 4321,
                                                                                             "service lock: a BOM does not matter");
        check(PathFor("C:\\svc", 18777).EndsWith("service-18777.lock")
           && PathFor("C:\\svc", 18777) != PathFor("C:\\svc", 18765),                        "service lock: one file per port");
        var self = Process.GetCurrentProcess();
        double selfStart = new DateTimeOffset(self.StartTime.ToUniversalTime(), TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0;
        // Invariant culture keeps the decimal point a "." in the JSON whatever the system locale.
        check(LivePid($"{{\"pid\": {self.Id}, \"start\": {selfStart.ToString(CultureInfo.InvariantCulture)}}}", SystemLookup) == self.Id,
                                                                                             "service lock: this process, its own start time: held (system lookup)");
        check(LivePid($"{{\"pid\": {self.Id}, \"start\": {(selfStart - 3600).ToString(CultureInfo.InvariantCulture)}}}", SystemLookup) == 0,
                                                                                             "service lock: this process, an hour-old start time: old lock (system lookup)");
        // Exercises the not-found path of SystemLookup.
        check(LivePid("{\"pid\": 2147483000, \"start\": 1}", SystemLookup) == 0,             "service lock: no such process (system lookup)");
    }
}

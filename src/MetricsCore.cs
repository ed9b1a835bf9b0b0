/*
 * Collects anonymous daily usage counters, state values and update outcomes, keeps finished days
 * as JSON reports, and sends them once a notice has been shown. A schema embedded as JSON fixes
 * every accepted counter key, state value and update result, so input outside it is dropped. Each
 * recording call takes one lock and first rolls the day, which turns the previous day's buckets
 * into a pending report with a random id. Save and Load persist the live buckets, the pending
 * reports and the notice day. Due, Post and SendDue hand pending reports to an HTTP endpoint and
 * remove them once the reply settles them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FmLlm
{
    internal sealed class MetricsCore
    {
        /// <summary>
        /// Each "counts" entry is an event name followed by zero or more rows of words, and the
        /// valid keys are every dotted combination, such as "upd_fail.fetch.timeout"; an entry with
        /// no rows, like "game_start", is a key by itself. "service" names the events that
        /// AddFromService may add to, "states" lists the allowed values per state, and "update"
        /// lists the allowed update results.
        /// </summary>
        internal const string SchemaJson = """
        {
          "schema": 1,
          "counts": {
            "game_start": [],
            "llm_ok": [["qinyan-glm", "qinyan-kimi", "qinyan-deepseek", "qinyan-claude", "qinyan-sol", "qinyan-gemini", "deepseek", "openrouter", "kimi", "glm", "glm-free", "glm-free-fast", "gemini", "chatgpt", "chatgpt-luna", "codex", "codex-luna", "glm-coding", "glm-coding-flash", "zai-coding", "kimi-code", "kimi-code-intl", "minimax-plan", "minimax-plan-intl", "bailian-coding", "ark-coding", "openai", "claude", "tencent-plan", "qianfan-plan", "xfyun-coding", "kat-coding", "stepfun-plan", "stepfun-plan-flash", "mimo-plan", "synthetic", "opencode-go", "custom"]],
            "llm_fail": [["auth", "timeout", "connect", "http5xx", "rate", "nokey", "refused", "other"], ["qinyan-glm", "qinyan-kimi", "qinyan-deepseek", "qinyan-claude", "qinyan-sol", "qinyan-gemini", "deepseek", "openrouter", "kimi", "glm", "glm-free", "glm-free-fast", "gemini", "chatgpt", "chatgpt-luna", "codex", "codex-luna", "glm-coding", "glm-coding-flash", "zai-coding", "kimi-code", "kimi-code-intl", "minimax-plan", "minimax-plan-intl", "bailian-coding", "ark-coding", "openai", "claude", "tencent-plan", "qianfan-plan", "xfyun-coding", "kat-coding", "stepfun-plan", "stepfun-plan-flash", "mimo-plan", "synthetic", "opencode-go", "custom"]],
            "reply_s": [["lt3", "3_6", "6_10", "10_20", "20_plus"]],
            "load_s": [["lt5", "5_15", "15_30", "30_60", "60_plus"]],
            "plugin_error": [],
            "plugin_warning": [],
            "watchdog_fix": [],
            "identity_rebuild": [],
            "selfcheck_fail": [["data", "contract", "interest", "promises", "transfer", "sell"]],
            "talk": [["player", "agent", "both", "staff", "board", "club", "team"]],
            "deal_fill": [["ok", "fail"]],
            "deal_register": [["ok", "fail"]],
            "hook": [["contract", "promise", "transfer", "interest"]],
            "persuade": [["talk", "choose", "no"]],
            "upd_fail": [["ver", "manifest", "lock", "find", "fetch", "store", "unzip", "dll", "svc", "record", "rollback"], ["inuse", "denied", "nospace", "longpath", "missing", "badfile", "badzip", "sslcert", "ssl", "timeout", "reset", "dns", "http4", "http5", "mem", "os", "rule", "bug"]],
            "deal_why": [["blocked", "fillfail", "noterms", "noperson", "nolength", "rowgone", "lengthdrift", "choicedrift", "amountdrift", "hookoff", "bridge", "nomatch", "toolgone", "extrafail", "removekept", "lengthdata", "amountdata"]],
            "deal_pre": [["notclosed", "extract", "fillsoff", "extras"]],
            "deal_post": [["expired", "tableoff", "toolgone", "noperson"]],
            "offer_register": [["ok", "fail"]],
            "offer_why": [["noguard", "noside", "norows", "wait_buyer", "wait_swap", "wait_plan", "wait_figure", "wait_rows", "swapbad", "planreview", "blocked", "manualplan", "triedtwice", "fillerr", "fillfail", "filldiff", "hookoff", "nouid", "noclub", "nofee", "swapreg", "plug_missing", "plug_unread", "plug_noform", "plug_fee", "bridge", "nosetting"]],
            "offer_block": [["absurd", "floor", "budget", "currency", "menu", "swap"]],
            "offer_pre": [["extract", "noamount"]],
            "offer_void": [["notform", "formchg", "noprint", "status", "gone", "nosubmit", "noanswer", "moved", "feelow", "addons", "exchange", "namedprice", "mismatch", "gamerule", "plugerr", "reload"]],
            "affil": [["own", "other", "unknown", "none"]],
            "ident": [["club_unread", "works_null"]],
            "interest_why": [["unread", "changed", "notalk", "pushfail", "cleared"]],
            "renew": [["talk", "gate_loan", "gate_listed", "gate_recent", "gate_noproof", "gate_nodate", "gate_nocontract", "gate_quote", "pushfail", "hookoff", "withdrawn", "expired_time", "expired_signed", "release_switch", "release_club", "known_yes", "known_no"]],
            "loanhook_install": [["ok", "nofind_estimate", "nofind_reply", "callsite", "nofind_vtable", "slot14", "transfer_hook", "detour"]],
            "loanhook_registered": [],
            "loanhook_void": [["buyout", "unknown_rows", "mismatch", "expired", "notform", "formchg", "noprint", "status", "gone", "nosubmit", "noanswer", "gamerule", "plugerr", "options"]],
            "loanhook_released": [],
            "loanhook_pass": [["not_price", "not_loan_reply", "state", "expired", "buyout"]],
            "feedback_sent": [],
            "datagate": [["gamedate", "msgage", "offertype", "offerhead", "negostage", "playtime", "inboxtype", "contractlen", "rowvalue", "offerclause", "menupick", "menubutton", "boardtopic", "offeramount", "retract", "consent"], ["differ", "failed"]]
          },
          "service": ["llm_ok", "llm_fail", "reply_s", "talk", "deal_fill", "deal_register", "persuade", "deal_why", "deal_pre", "offer_register", "offer_why", "offer_block", "offer_pre", "offer_void", "affil", "ident", "interest_why", "renew"],
          "states": {
            "screen": ["lt1280", "1280_1599", "1600_1799", "1800_2559", "2560_3439", "3440_plus"],
            "reserve": ["on", "off", "narrow"],
            "game_lang": ["zh", "en", "ko", "other"],
            "ui_lang": ["zh", "en", "ko"]
          },
          "update": ["ok", "net", "http", "disk", "verify", "check", "replace", "no_plugin", "busy", "other"]
        }
        """;

        /// <summary>
        /// Filled once by the static constructor and only read afterwards; ServiceKeys is the
        /// subset of CountKeys whose event name appears in "service".
        /// </summary>
        internal static readonly HashSet<string> CountKeys = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly HashSet<string> ServiceKeys = new HashSet<string>(StringComparer.Ordinal);
        internal static readonly Dictionary<string, HashSet<string>> States =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        internal static readonly HashSet<string> UpdateResults = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Three dot-separated groups of one to three digits, such as "1.12.3"; anything else
        /// counts as an invalid version here, in AddUpdate and in stored reports.
        /// </summary>
        internal static readonly Regex VersionRx = new Regex(@"^\d{1,3}\.\d{1,3}\.\d{1,3}$");
        /// <summary>
        /// Matches exactly what NewId produces: 16 lowercase hex characters.
        /// </summary>
        private static readonly Regex IdRx = new Regex(@"^[0-9a-f]{16}$");
        private static readonly Regex DayRx = new Regex(@"^\d{4}-\d{2}-\d{2}$");
        /// <summary>
        /// Highest value one counter may reach in a single day; larger sums are clamped, not
        /// rejected.
        /// </summary>
        internal const int MaxCount = 10000;
        /// <summary>
        /// Pending reports kept at most; TrimLocked drops the oldest beyond this.
        /// </summary>
        internal const int MaxPending = 7;
        /// <summary>
        /// Update entries kept per day and read per stored report.
        /// </summary>
        internal const int MaxUpdates = 10;
        /// <summary>
        /// Only the highest counters, up to this many, go into a built report.
        /// </summary>
        internal const int MaxKeys = 250;
        internal const int MaxAgeDays = 35;
        /// <summary>
        /// LoadEdges must have one fewer element than LoadNames, since Bucket falls back to the
        /// last name.
        /// </summary>
        internal static readonly double[] LoadEdges = { 5, 15, 30, 60 };
        internal static readonly string[] LoadNames = { "lt5", "5_15", "15_30", "30_60", "60_plus" };
        readonly string _ver;
        readonly object _lock = new object();
        /// <summary>
        /// Day of the live buckets in invariant "yyyy-MM-dd" form; empty until the first roll or a
        /// Load of today's data.
        /// </summary>
        string _day = "";
        Dictionary<string, long> _c = new Dictionary<string, long>(StringComparer.Ordinal);
        Dictionary<string, string> _s = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Update entries as (discovered version, ended version or empty, result) for the live day.
        /// </summary>
        List<(string Name, string To, string Result)> _u = new List<(string, string, string)>();
        /// <summary>
        /// Finished reports as (id, day, JSON body); new reports are appended, so index 0 is the
        /// oldest added.
        /// </summary>
        readonly List<(string Id, string Day, string Body)> _pending =
            new List<(string, string, string)>();
        /// <summary>
        /// Day the notice was first shown, or empty if never; reports dated before it are neither
        /// sent nor kept.
        /// </summary>
        string _noticeDay = "";
        /// <summary>
        /// Reference equality makes two distinct objects that compare equal both count as new.
        /// </summary>
        readonly HashSet<object> _onceRef =
            new HashSet<object>(ReferenceEqualityComparer.Instance);
        readonly HashSet<(string Kind, long Key)> _onceKey = new HashSet<(string, long)>();
        /// <summary>
        /// Highest "time" value accepted by NoteUpdateStatus, persisted so one status is only
        /// recorded once.
        /// </summary>
        long _updSeen;
        /// <summary>
        /// Pairs a LoadShown with its LoadReady; a LoadReady carrying another generation is
        /// ignored.
        /// </summary>
        int _loadGen = int.MinValue;
        DateTime _loadAt;
        bool _loadOpen;
        /// <summary>
        /// Set by every change to persisted state and cleared by Save, so a caller can tell when
        /// saving is needed.
        /// </summary>
        internal volatile bool Dirty;
        /// <summary>
        /// Enabled, Now and NewId are replaceable delegates; Enabled gates all recording, and Now
        /// drives day rolls and trimming.
        /// </summary>
        internal Func<bool> Enabled = () => true;
        internal Func<DateTime> Now = () => DateTime.Now;
        /// <summary>
        /// Eight random bytes written as two hex digits each, giving the 16-character id that IdRx
        /// accepts.
        /// </summary>
        internal Func<string> NewId = () =>
        {
            byte[] b = new byte[8];
            RandomNumberGenerator.Fill(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        };

        /// <summary>
        /// Expands the schema into flat key sets: keys starts as just the event name and every row
        /// multiplies it, so an event with rows of 2 and 3 words yields 6 keys.
        /// </summary>
        static MetricsCore()
        {
            var schema = (JsonObject)JsonNode.Parse(SchemaJson)!;
            var meta = new HashSet<string>(schema["service"]!.AsArray().Select(x => (string)x!));
            foreach (KeyValuePair<string, JsonNode?> kv in schema["counts"]!.AsObject())
            {
                var keys = new List<string> { kv.Key };
                foreach (JsonNode? row in kv.Value!.AsArray())
                {
                    var words = row!.AsArray().Select(w => (string)w!).ToList();
                    keys = keys.SelectMany(k => words.Select(w => k + "." + w)).ToList();
                }
                foreach (string k in keys)
                {
                    CountKeys.Add(k);
                    if (meta.Contains(kv.Key)) ServiceKeys.Add(k);
                }
            }
            foreach (KeyValuePair<string, JsonNode?> kv in schema["states"]!.AsObject())
                States[kv.Key] = new HashSet<string>(kv.Value!.AsArray().Select(x => (string)x!));
            foreach (JsonNode? res in schema["update"]!.AsArray())
                UpdateResults.Add((string)res!);
        }

        internal MetricsCore(string version)
        {
            // A null or malformed version becomes "0.0.0", so every report still carries a value
            // that passes VersionRx.
            _ver = VersionRx.IsMatch(version ?? "") ? version : "0.0.0";
        }

        internal string Version => _ver;
        /// <summary>
        /// Four-digit years and zero-padded fields make an ordinal string comparison of these days
        /// match their date order, which CanSend, TrimLocked and Due rely on.
        /// </summary>
        string Today => Now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Adds n to one schema key in today's bucket; zero or negative n, unknown keys and a
        /// disabled state are ignored, and any exception, including one from Enabled, is swallowed.
        /// </summary>
        internal void Count(string key, long n = 1)
        {
            try
            {
                if (n <= 0 || key == null || !CountKeys.Contains(key) || !Enabled()) return;
                lock (_lock)
                {
                    // Rolling before adding makes sure a count made after midnight lands in the
                    // new day, not in the finished report.
                    RollLocked();
                    // Clamps the sum: a counter at 9998 given n = 5 stores 10000.
                    _c[key] = Math.Min(MaxCount, (_c.TryGetValue(key, out long c) ? c : 0) + n);
                    Dirty = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true only the first time a given object is seen; null always returns false.
        /// </summary>
        internal bool Once(object registration)
        {
            if (registration == null) return false;
            lock (_lock)
            {
                // The set is emptied once it passes 5000 entries, so after that an earlier
                // registration can return true again.
                if (_onceRef.Count > 5000) _onceRef.Clear();
                return _onceRef.Add(registration);
            }
        }

        /// <summary>
        /// Same one-time check keyed by a kind and number, with the same reset after 5000 entries.
        /// </summary>
        internal bool Once(string kind, long key)
        {
            lock (_lock)
            {
                if (_onceKey.Count > 5000) _onceKey.Clear();
                return _onceKey.Add((kind, key));
            }
        }

        /// <summary>
        /// Stores one allowed value per state name for today; a later call with a different value
        /// replaces it, and an unchanged value leaves Dirty untouched.
        /// </summary>
        internal void SetState(string key, string value)
        {
            try
            {
                if (key == null || value == null ||
                    !States.TryGetValue(key, out HashSet<string> vals) ||
                    !vals.Contains(value) || !Enabled()) return;
                lock (_lock)
                {
                    RollLocked();
                    if (!_s.TryGetValue(key, out string old) || old != value)
                    {
                        _s[key] = value;
                        Dirty = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Records an update attempt: from must be a valid version, to may be empty or a valid
        /// version, and result must be one of the schema's update results; after ten entries in a
        /// day further ones are dropped.
        /// </summary>
        internal void AddUpdate(string from, string to, string result)
        {
            try
            {
                string discovered = from ?? "";
                string ended = to ?? "";
                if (!VersionRx.IsMatch(discovered) ||
                    ended.Length > 0 && !VersionRx.IsMatch(ended) ||
                    result == null || !UpdateResults.Contains(result) || !Enabled()) return;
                lock (_lock)
                {
                    RollLocked();
                    if (_u.Count < MaxUpdates)
                    {
                        _u.Add((discovered, ended, result));
                        Dirty = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds counters sent as a flat JSON object by another process, taking only keys whose
        /// event is listed under "service" and whose values are positive integers. Returns how many
        /// keys were accepted; unparsable text, a non-object, or a disabled state give 0.
        /// </summary>
        internal int AddFromService(string json)
        {
            if (!Enabled()) return 0;
            JsonObject o;
            try
            {
                o = JsonNode.Parse(json ?? "") as JsonObject;
            }
            catch { return 0; }
            if (o == null) return 0;
            int n = 0;
            foreach (KeyValuePair<string, JsonNode?> kv in o)
            {
                if (ServiceKeys.Contains(kv.Key) && Long(kv.Value, out long v) && v > 0)
                {
                    // Clamping before Count keeps one report from the service from adding more
                    // than MaxCount to a key.
                    Count(kv.Key, Math.Min(v, MaxCount));
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Keeps only the part of name before the first dot: ("gamedate.extra", "differ") gives
        /// "datagate.gamedate.differ". The result is not checked here; Count drops it if the schema
        /// lacks it.
        /// </summary>
        internal static string DataGateKey(string name, string outcome)
        {
            return "datagate." + (name ?? "").Split('.')[0] + "." + outcome;
        }

        /// <summary>
        /// Returns the name of the first edge that v is below, else the last name; with LoadEdges,
        /// 12 gives "5_15" and 60 gives "60_plus".
        /// </summary>
        internal static string Bucket(double v, double[] edges, string[] names)
        {
            for (int i = 0; i < edges.Length; i++) if (v < edges[i]) return names[i];
            return names[names.Length - 1];
        }

        /// <summary>
        /// Maps a pixel width to the schema's screen bands; 1920 gives "1800_2559".
        /// </summary>
        internal static string ScreenBand(int w)
        {
            return w < 1280 ? "lt1280"
                : w < 1600 ? "1280_1599"
                : w < 1800 ? "1600_1799"
                : w < 2560 ? "1800_2559"
                : w < 3440 ? "2560_3439"
                : "3440_plus";
        }

        /// <summary>
        /// Off wins over makesRoom; when on, "narrow" means it does not make room.
        /// </summary>
        internal static string ReserveState(bool on, bool makesRoom)
        {
            return !on ? "off" : (makesRoom ? "on" : "narrow");
        }

        /// <summary>
        /// Starts timing a load; a later call replaces the open timing with its own generation and
        /// start time.
        /// </summary>
        internal void LoadShown(int gen, DateTime at)
        {
            lock (_lock)
            {
                _loadGen = gen;
                _loadAt = at;
                _loadOpen = true;
            }
        }

        /// <summary>
        /// Finishes the open timing only if its generation matches the latest LoadShown, then
        /// closes it, so a second LoadReady records nothing. Shown at 10:00:00 and ready at
        /// 10:00:20 gives 20 seconds, counted as "load_s.15_30".
        /// </summary>
        internal void LoadReady(int gen, DateTime at)
        {
            double seconds;
            lock (_lock)
            {
                if (!_loadOpen || gen != _loadGen) return;
                _loadOpen = false;
                seconds = (at - _loadAt).TotalSeconds;
            }
            // Count takes the lock itself, so it runs after the lock is released.
            Count("load_s." + Bucket(seconds, LoadEdges, LoadNames));
        }

        /// <summary>
        /// Reads an update status object with an integer "time" and optional "from" and "to",
        /// recording each new status at most once. A "to" equal to the running version records an
        /// "ok" update; a "to" newer than the running version returns before marking the status
        /// seen, so it can be handled again later.
        /// </summary>
        internal void NoteUpdateStatus(string json)
        {
            try
            {
                var root = JsonNode.Parse(json) as JsonObject;
                if (root == null || !Long(root["time"], out long seen)) return;
                string from = Str(root["from"]);
                string to = Str(root["to"]);
                // Times at or below the last accepted one have been handled already.
                lock (_lock) { if (seen <= _updSeen) return; }
                if (to == _ver) AddUpdate(from, to, "ok");
                else if (System.Version.TryParse(to, out System.Version self4) &&
                    System.Version.TryParse(_ver, out System.Version mine4) && self4 > mine4) return;
                lock (_lock)
                {
                    _updSeen = seen;
                    Dirty = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes update failures from an "items" array, reading at most the first ten entries. Each
        /// object adds an update entry through AddUpdate and, when "w" and "x" are both present, a
        /// counter "upd_fail.w.x", which Count keeps only if the schema lists it.
        /// </summary>
        internal int NoteUpdateFailures(string json)
        {
            int n = 0;
            try
            {
                var items = (JsonNode.Parse(json) as JsonObject)?["items"] as JsonArray;
                if (items == null) return 0;
                foreach (JsonNode? raw in items.Take(MaxUpdates))
                {
                    if (raw is not JsonObject item) continue;
                    AddUpdate(Str(item["from"]), Str(item["to"]), Str(item["r"]));
                    string where = Str(item["w"]) ?? "";
                    string what = Str(item["x"]) ?? "";
                    if (where.Length > 0 && what.Length > 0)
                        Count("upd_fail." + where + "." + what);
                    // The return value counts object items read, whether or not AddUpdate or Count
                    // accepted them.
                    n++;
                }
            }
            catch { }
            return n;
        }

        internal string NoticeDay { get { lock (_lock) return _noticeDay; } }
        /// <summary>
        /// True while recording is enabled and no notice has been shown.
        /// </summary>
        internal bool NoticePending()
        {
            try { return Enabled() && NoticeDay.Length == 0; }
            catch { return false; }
        }
        /// <summary>
        /// Only the first call sets the day; trimming right away drops reports from before the
        /// notice.
        /// </summary>
        internal void MarkNoticeShown()
        {
            lock (_lock)
            {
                if (_noticeDay.Length > 0) return;
                _noticeDay = Today;
                TrimLocked();
                Dirty = true;
            }
        }
        /// <summary>
        /// Sending needs a shown notice and, unless skipDayWait is set, a day strictly later than
        /// the notice day, so by default nothing goes out on the day the notice appears.
        /// </summary>
        internal bool CanSend(bool skipDayWait = false)
        {
            lock (_lock)
            {
                return _noticeDay.Length > 0 &&
                    (skipDayWait || string.CompareOrdinal(Today, _noticeDay) > 0);
            }
        }

        /// <summary>
        /// Must run under _lock; on a new day the old buckets are finished before _day moves on.
        /// </summary>
        void RollLocked()
        {
            string today = Today;
            if (_day == today) return;
            FinishLocked();
            _day = today;
        }

        /// <summary>
        /// Must run under _lock; builds a report only if the day is known and something was
        /// recorded, then always starts fresh buckets, so an empty day leaves no report.
        /// </summary>
        void FinishLocked()
        {
            if (_day.Length > 0 && (_c.Count > 0 || _s.Count > 0 || _u.Count > 0))
            {
                string id = NewId();
                _pending.Add((id, _day, Build(id, _day, _ver, _c, _s, _u)));
            }
            _c = new Dictionary<string, long>(StringComparer.Ordinal);
            _s = new Dictionary<string, string>(StringComparer.Ordinal);
            _u = new List<(string, string, string)>();
            TrimLocked();
            Dirty = true;
        }

        /// <summary>
        /// Closes the live day at once; _day stays today, so later counts go into new buckets, and
        /// a second report for the same day can follow with another id.
        /// </summary>
        internal void FinishNow()
        {
            lock (_lock) { RollLocked(); FinishLocked(); }
        }

        /// <summary>
        /// Removes reports dated before the later of two limits, MaxAgeDays before now or the
        /// notice day, then drops the oldest added until at most MaxPending remain.
        /// </summary>
        void TrimLocked()
        {
            string oldest = Now().AddDays(-MaxAgeDays).ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture);
            if (_noticeDay.Length > 0 && string.CompareOrdinal(_noticeDay, oldest) > 0)
                oldest = _noticeDay;
            _pending.RemoveAll(p => string.CompareOrdinal(p.Day, oldest) < 0);
            while (_pending.Count > MaxPending) _pending.RemoveAt(0);
        }

        /// <summary>
        /// Serializes one day as {schema, id, day, ver, c, s, u}; counters are ordered by value
        /// descending, then by key in ordinal order, and cut to MaxKeys, so the lowest counts are
        /// lost first.
        /// </summary>
        private static string Build(string id, string day, string ver,
            Dictionary<string, long> c, Dictionary<string, string> s,
            List<(string Name, string To, string Result)> u)
        {
            var counts = new JsonObject();
            foreach (KeyValuePair<string, long> kv in c.OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal).Take(MaxKeys))
                counts[kv.Key] = kv.Value;
            var states = new JsonObject();
            foreach (KeyValuePair<string, string> kv in s) states[kv.Key] = kv.Value;
            var updates = new JsonArray();
            foreach (var e in u)
                updates.Add(new JsonObject { ["from"] = e.Name, ["to"] = e.To, ["r"] = e.Result });
            return new JsonObject { ["schema"] = 1, ["id"] = id, ["day"] = day, ["ver"] = ver,
                ["c"] = counts, ["s"] = states, ["u"] = updates }.ToJsonString();
        }

        /// <summary>
        /// Validates a stored report and rebuilds it through ReadParts and Build, so only schema
        /// keys, allowed values and capped counts survive. Returns null on any failure; id and day
        /// may already hold the read values then.
        /// </summary>
        internal static string Sanitize(string json, out string id, out string day)
        {
            string missing = null;
            day = null;
            id = missing;
            try
            {
                var o = JsonNode.Parse(json) as JsonObject;
                if (o == null) return null;
                id = Str(o["id"]);
                day = Str(o["day"]);
                string ver = Str(o["ver"]);
                if (id == null || !IdRx.IsMatch(id) ||
                    day == null || !DayRx.IsMatch(day) ||
                    ver == null || !VersionRx.IsMatch(ver)) return null;
                // The regex accepts shapes like "2023-13-45"; parsing rejects days that are not on
                // the calendar.
                if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out _)) return null;
                ReadParts(o, out Dictionary<string, long> c, out Dictionary<string, string> s,
                    out List<(string Name, string To, string Result)> u);
                return Build(id, day, ver, c, s, u);
            }
            catch { return null; }
        }

        /// <summary>
        /// Shared filter for stored data: counters must be schema keys with positive integers,
        /// clamped to MaxCount; states must be allowed values; updates pass the same checks as
        /// AddUpdate.
        /// </summary>
        static void ReadParts(JsonObject o, out Dictionary<string, long> c,
            out Dictionary<string, string> s, out List<(string Name, string To, string Result)> u)
        {
            c = new Dictionary<string, long>(StringComparer.Ordinal);
            s = new Dictionary<string, string>(StringComparer.Ordinal);
            u = new List<(string, string, string)>();
            if (o["c"] is JsonObject cs)
            foreach (KeyValuePair<string, JsonNode?> kv in cs)
            {
                if (CountKeys.Contains(kv.Key) && Long(kv.Value, out long v) && v > 0)
                    c[kv.Key] = Math.Min(v, MaxCount);
            }
            if (o["s"] is JsonObject ss)
            foreach (KeyValuePair<string, JsonNode?> kv in ss)
            {
                string v = Str(kv.Value);
                if (v != null && States.TryGetValue(kv.Key, out HashSet<string> vals) && vals.Contains(v))
                    s[kv.Key] = v;
            }
            if (o["u"] is JsonArray us)
            foreach (JsonNode? raw in us.Take(MaxUpdates))
            {
                if (raw is not JsonObject e) continue;
                string discovered = Str(e["from"]) ?? "";
                string ended = Str(e["to"]) ?? "";
                string result = Str(e["r"]);
                if (!VersionRx.IsMatch(discovered)) continue;
                if (ended.Length > 0 && !VersionRx.IsMatch(ended)) continue;
                if (result == null || !UpdateResults.Contains(result)) continue;
                u.Add((discovered, ended, result));
            }
        }

        /// <summary>
        /// Rolls and trims first so a finished day is included, then returns copies of the reports
        /// dated on or after the notice day; before any notice it returns an empty list.
        /// </summary>
        internal List<(string Id, string Body)> Due()
        {
            lock (_lock)
            {
                RollLocked();
                TrimLocked();
                if (_noticeDay.Length == 0) return new List<(string, string)>();
                return _pending.Where(p => string.CompareOrdinal(p.Day, _noticeDay) >= 0)
                    .Select(p => (p.Id, p.Body)).ToList();
            }
        }
        /// <summary>
        /// Removing an unknown id does nothing and leaves Dirty unchanged.
        /// </summary>
        internal void Sent(string id)
        {
            lock (_lock) if (_pending.RemoveAll(p => p.Id == id) > 0) Dirty = true;
        }
        /// <summary>
        /// Discards live buckets and pending reports, but keeps the day, the notice day and the
        /// last seen update time.
        /// </summary>
        internal void Clear()
        {
            lock (_lock)
            {
                if (_c.Count + _s.Count + _u.Count + _pending.Count == 0) return;
                _c = new Dictionary<string, long>(StringComparer.Ordinal);
                _s = new Dictionary<string, string>(StringComparer.Ordinal);
                _u = new List<(string, string, string)>();
                _pending.Clear();
                Dirty = true;
            }
        }

        /// <summary>
        /// Copies every collection so the caller never holds live state that is guarded by the
        /// lock.
        /// </summary>
        internal Dictionary<string, object> Snapshot()
        {
            lock (_lock) return new Dictionary<string, object>
            {
                ["day"] = _day, ["ver"] = _ver,
                ["counts"] = new Dictionary<string, long>(_c),
                ["states"] = new Dictionary<string, string>(_s),
                ["updates"] = _u.Select(e => $"{e.Name}>{e.To}:{e.Result}").ToList(),
                ["pending"] = _pending.Select(p => p.Body).ToList(),
                ["updSeen"] = _updSeen, ["noticeDay"] = _noticeDay
            };
        }

        /// <summary>
        /// Serializes everything that must survive a restart and clears Dirty; the live day goes
        /// through Build like a report, and Load never reads back its id.
        /// </summary>
        internal string Save()
        {
            lock (_lock)
            {
                var pending = new JsonArray();
                foreach (var p in _pending) pending.Add(JsonNode.Parse(p.Body));
                var current = (JsonObject)JsonNode.Parse(
                    Build("0000000000000000", _day, _ver, _c, _s, _u));
                Dirty = false;
                return new JsonObject { ["v"] = 1, ["upd_seen"] = _updSeen,
                    ["notice_day"] = _noticeDay, ["current"] = current,
                    ["pending"] = pending
                }.ToJsonString();
            }
        }

        /// <summary>
        /// Restores saved state into whatever is live; malformed input is ignored field by field or
        /// entirely. Pending reports are sanitized and skipped when their id already exists. Saved
        /// current data from today under the same version joins the live buckets; otherwise it
        /// becomes a new pending report.
        /// </summary>
        internal void Load(string json)
        {
            try
            {
                var o = JsonNode.Parse(json) as JsonObject;
                if (o == null) return;
                lock (_lock)
                {
                    if (Long(o["upd_seen"], out long seen)) _updSeen = seen;
                    string savedNotice = Str(o["notice_day"]);
                    if (savedNotice != null && DayRx.IsMatch(savedNotice) &&
                        DateTime.TryParseExact(savedNotice, "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                        _noticeDay = savedNotice;
                    if (o["pending"] is JsonArray ps)
                        foreach (JsonNode? raw in ps)
                        {
                            string id;
                            // A JSON null entry has no text to sanitize.
                            if (raw == null) continue;
                            string clean = Sanitize(raw.ToJsonString(), out id, out string pday);
                            if (clean != null && _pending.All(x => x.Id != id))
                                _pending.Add((id, pday, clean));
                        }
                    if (o["current"] is JsonObject cur)
                    {
                        string day = Str(cur["day"]), ver = Str(cur["ver"]);
                        ReadParts(cur, out Dictionary<string, long> c,
                            out Dictionary<string, string> s,
                            out List<(string Name, string To, string Result)> u);
                        if (day != null && DayRx.IsMatch(day) &&
                            ver != null && VersionRx.IsMatch(ver) && c.Count + s.Count + u.Count > 0)
                        {
                            // Merging adds counters with the same clamp as Count, keeps states
                            // already set live, and fills updates only up to MaxUpdates.
                            if (day == Today && ver == _ver)
                            {
                                _day = day;
                                foreach (KeyValuePair<string, long> kv in c)
                                    _c[kv.Key] = Math.Min(MaxCount,
                                        (_c.TryGetValue(kv.Key, out long old) ? old : 0) + kv.Value);
                                foreach (KeyValuePair<string, string> kv in s)
                                    if (!_s.ContainsKey(kv.Key)) _s[kv.Key] = kv.Value;
                                _u.AddRange(u.Take(Math.Max(0, MaxUpdates - _u.Count)));
                            }
                            else
                            {
                                // Data from another day or version cannot join today's buckets, so
                                // it is kept as its own report under its saved day and version.
                                string id = NewId();
                                _pending.Add((id, day, Build(id, day, ver, c, s, u)));
                            }
                        }
                    }
                    TrimLocked();
                }
            }
            catch { }
        }

        /// <summary>
        /// Posts JSON as UTF-8 without a byte order mark and returns the status code without
        /// reading the body; any exception gives code 0 and the exception's type name.
        /// </summary>
        internal static async Task<(int, string)> Post(HttpClient http, string url, string json)
        {
            try
            {
                using var content = new StringContent(json, new UTF8Encoding(false), "application/json");
                using HttpResponseMessage resp = await http.PostAsync(url, content);
                return ((int)resp.StatusCode, null);
            }
            catch (Exception ex)
            {
                return (0, ex.GetType().Name);
            }
        }

        /// <summary>
        /// 2xx, 400 and 413 all count as settled, so a report the server rejects as bad or too
        /// large is dropped rather than sent again.
        /// </summary>
        internal static bool Settled(int code)
        {
            return code >= 200 && code < 300 || code == 400 || code == 413;
        }

        /// <summary>
        /// Sends due reports in order until one stalls: a settled code removes the report, 503
        /// keeps it and moves on to the next, and any other code, including a network failure,
        /// stops the loop. Returns the last outcome, or "nothing to send" if nothing was posted.
        /// </summary>
        internal async Task<string> SendDue(Func<string, Task<(int Code, string Error)>> post,
            Func<bool> stillOn)
        {
            string last = "nothing to send";
            foreach (var due in Due())
            {
                string id = due.Id, body = due.Body;
                // stillOn is checked before each post, so turning sending off stops the loop
                // between reports.
                if (!stillOn()) break;
                (int code, string error) = await post(body);
                last = code == 0 ? "network: " + error : "HTTP " + code;
                if (Settled(code)) Sent(id);
                else if (code != 503) break;
            }
            return last;
        }

        /// <summary>
        /// Only JSON string values yield text; numbers, booleans, objects and null give null.
        /// </summary>
        static string Str(JsonNode n)
        {
            return n is JsonValue v && v.TryGetValue(out string s) ? s : null;
        }

        /// <summary>
        /// Accepts integer JSON values that fit in a long or an int; strings and non-integer
        /// numbers return false with x left at 0.
        /// </summary>
        static bool Long(JsonNode n, out long x)
        {
            x = 0;
            if (n is not JsonValue v) return false;
            if (v.TryGetValue(out long l)) { x = l; return true; }
            if (v.TryGetValue(out int i)) { x = i; return true; }
            return false;
        }
    }
}

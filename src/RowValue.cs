using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FmLlm
{
    // Reads the value a negotiation row's control is bound to straight from the game, so the registered figures can be
    // compared with what the game itself holds.
    internal static class RowValue
    {
        /// <summary>
        /// One slot per row key. Tag is the key of the last ask, AskedAt is when that ask went out,
        /// and ValueAt is the time the held Value counts from.
        /// </summary>
        private sealed class Slot
        {
            public string Tag;
            public float AskedAt;
            public long? Value;
            public float ValueAt = float.NegativeInfinity;
        }

        /// <summary>
        /// Seconds on Time.realtimeSinceStartup. A reading older than this is not returned.
        /// </summary>
        private const float MaxAge = 2f;
        private static readonly Dictionary<string, Slot> Slots = new Dictionary<string, Slot>();
        private static int _gen = int.MinValue;
        // After Invalidate, reads give nothing until this frame, so a value from before is not handed back as current.
        private static int _holdUntil = int.MinValue;

        /// <summary>
        /// Drops every remembered reading and pauses reads for a couple of frames.
        /// </summary>
        internal static void Invalidate()
        {
            try
            {
                Slots.Clear();
                OneShot.Forget("rowvalue.");
                // Two frames past the current one, so reads issued in this frame and the next
                // return null.
                _holdUntil = Time.frameCount + 2;
            }
            catch (Exception e) { Plugin.L.LogWarning("RowValue.Invalidate: " + e.Message); }
        }

        /// <summary>
        /// What the row's control is bound to, read by a OneShot at the row's value path. null = unreadable, not asked yet,
        /// or older than MaxAge.
        /// </summary>
        internal static long? Game(NegoUi.Row r)
        {
            try
            {
                if (r == null || string.IsNullOrEmpty(r.ValuePath) || r.Keys.Count == 0 || !DataGate.On("rowvalue")) return null;
                string hex = r.Keys[0];
                ulong addr;
                // The row's first key is its address in hex. An unparseable key or a zero address
                // gives null and never starts a read.
                if (!ulong.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out addr) || addr == 0) return null;
                if (Time.frameCount < _holdUntil) return null;
                // A game load (Generation) or a growing pile of stale keys clears everything at once.
                if (_gen != GameData.Generation || Slots.Count > 400) { Slots.Clear(); OneShot.Forget("rowvalue."); _gen = GameData.Generation; }
                Slot got;
                // A row seen for the first time gets an empty slot. Its ValueAt of -infinity keeps
                // it unreturnable until a read lands.
                if (!Slots.TryGetValue(hex, out got)) Slots[hex] = got = new Slot();
                string name = "rowvalue." + hex;
                // Keyed per row, game load and a 30-frame bucket, so a new ask never answers for the previous one.
                string morph = hex + ":" + GameData.Generation + ":" + (Time.frameCount / 30);
                float now = Time.realtimeSinceStartup;
                if (got.Tag != null)
                {
                    // Collects a late answer to the previous ask before a new one replaces it.
                    var acked = OneShot.Get(name, addr, r.ValuePath, got.Tag);
                    // The age runs from when the ask went out, not from when the answer arrived.
                    // An answer that took 1.5 s is therefore already 1.5 s old.
                    if (acked.Got) { got.Value = RowValueCheck.Parse(acked.Value); got.ValueAt = got.AskedAt; }
                }
                // A new ask goes out at most once per 30-frame bucket per row. Inside a bucket,
                // calls only poll.
                if (got.Tag != morph)
                {
                    got.Tag = morph; got.AskedAt = now;
                    var r2 = OneShot.Get(name, addr, r.ValuePath, morph);
                    // An answer on the same call is stamped as fresh now.
                    if (r2.Got) { got.Value = RowValueCheck.Parse(r2.Value); got.ValueAt = now; }
                }
                // With no reading yet, now minus -infinity is +infinity, which is above MaxAge, so
                // the result is null.
                return now - got.ValueAt <= MaxAge ? got.Value : null;
            }
            catch (Exception e) { Plugin.L.LogWarning("RowValue: " + e.Message); return null; }
        }

        /// <summary>
        /// Whether the registered terms agree with the values the game holds for their rows. null = nothing could be
        /// compared, or the game's values are not in the table's units.
        /// </summary>
        internal static bool? Agrees(Dictionary<string, long> terms, List<(NegoUi.Row r, string key)> keyed)
        {
            try
            {
                var offs = new List<string>();
                bool consistent = true;
                var units = new List<bool?>();
                int compared = 0;
                foreach (var kv in terms)
                {
                    // A term with no keyed row gets the default tuple, whose row is null, and is
                    // skipped.
                    var row = keyed.FirstOrDefault(x => x.key == kv.Key).r;
                    // Year rows hold contract lengths, not money, so they are never read back.
                    if (row == null || RowValueCheck.YearsText(row.Value)) continue;
                    long? g = Game(row);
                    if (g == null) continue;
                    compared++;
                    // Tracks whether the table's own figure equals the registered term. This is
                    // kept apart from the game comparison and only reported to the watch line.
                    if (row.Raw != kv.Value) consistent = false;
                    units.Add(RowValueCheck.Unit(row.Value, g.Value));
                    if (RowValueCheck.Differs(kv.Value, g.Value)) offs.Add(RowValueCheck.OffText(kv.Key, kv.Value, g.Value));
                }
                // Nothing was read from the game, so no verdict either way.
                if (compared == 0) return null;
                if (!RowValueCheck.Compared(units))
                {
                    // Only a panel with a false unit reading and no true one comes here. The
                    // status is marked Unverified and the offsets are not reported.
                    DataGate.Set("rowvalue", DataGate.St.Unverified, "the game's values are not in the table's currency", GameData.Generation);
                    return null;
                }
                // Ok is set only on positive evidence. Readings that are all null leave the status
                // as it was, but the watch line still runs.
                if (units.Contains(true)) DataGate.Set("rowvalue", DataGate.St.Ok, "", GameData.Generation);
                DataGate.Watch("rowvalue",
                    offs.Count == 0 ? "ok" : "notok", consistent ? "ok" : "notok",
                    offs.Count == 0 ? $"{compared} rows" : "game vs registered " + string.Join(", ", offs));
                return offs.Count == 0;
            }
            catch (Exception e) { Plugin.L.LogWarning("RowValue.Agrees: " + e.Message); return null; }
        }
    }

    /// <summary>
    /// The pure halves of the read-back check, kept apart from the game-facing code so they can be tested without the game.
    /// </summary>
    internal static class RowValueCheck
    {
        /// <summary>
        /// The relative slack allowed when a displayed figure is compared with the game's value.
        /// </summary>
        public const double UnitSlack = 0.1;

        /// <summary>A run of digits with an optional money unit after it.</summary>
        static readonly System.Text.RegularExpressions.Regex ShownRx = new System.Text.RegularExpressions.Regex(
            @"(\d[\d,]*(?:\.\d+)?)\s*(万|亿|만|억|bn|[KkMm](?![A-Za-z]))?",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// A whole number read end to end; null when the text is empty or not a whole number in range. Never throws.
        /// </summary>
        public static long? Parse(string v)
        {
            string s = (v ?? "").Trim();
            if (s.Length == 0) return null;
            long whole;
            // Plain integers come first. The decimal pass then accepts forms such as "3000000.00"
            // and gives 3000000. "12.5" and out-of-range values give null.
            if (long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole)) return whole;
            decimal exact;
            if (decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out exact)
                && exact == decimal.Truncate(exact) && exact >= long.MinValue && exact <= long.MaxValue)
                return (long)exact;
            return null;
        }

        /// <summary>
        /// Whether the game's figure is more than 0.5% away from the registered one.
        /// </summary>
        public static bool Differs(long registered, long game) => Math.Abs((decimal)registered - game) > Math.Abs((decimal)registered) * 0.005m;

        /// <summary>The row's key and how far the game's figure is from the registered one, for the watch line.</summary>
        public static string OffText(string key, long registered, long game)
        {
            string pct = DataGatePrivacy.Pct(game, registered);
            return key + " " + (pct.Length > 0 ? pct : "?");
        }

        /// <summary>
        /// The game figure a displayed string shows, in the string's own unit, and the half-width of that unit: "3,000万円"
        /// is 30000000 +/- 0.5万. Null when the string has no figure or its figure has no parseable count.
        /// </summary>
        public static (double shown, double pm)? Shown(string text)
        {
            string s = text ?? "";
            if (s.Length == 0 || YearsText(s)) return null;
            // Start at the currency glyph when there is one.
            int k = s.IndexOfAny(new char[] { '€', '£', '$' });
            var m = ShownRx.Match(s, Math.Max(0, k));
            if (!m.Success) return null;
            string digits = m.Groups[1].Value.Replace(",", "");
            double value;
            if (!double.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) return null;
            double unit;
            // Lowercasing lets "K" and "M" share the k and m cases. The CJK units are unchanged by
            // it.
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "万": case "만": unit = 10000; break;
                case "亿": case "억": unit = 1e8; break;
                case "k": unit = 1e3; break;
                case "m": unit = 1e6; break;
                case "bn": unit = 1e9; break;
                default: unit = 1; break;
            }
            // Each decimal place narrows the rounding. "1.5M" is 1,500,000 with pm = 0.5 × 1e6 /
            // 10 = 50,000.
            int frac = digits.Contains('.') ? digits.Length - digits.IndexOf('.') - 1 : 0;
            return (value * unit, 0.5 * unit / Math.Pow(10, frac));
        }

        /// <summary>
        /// Whether the displayed string and the game's value denote the same amount, within the string's rounding and
        /// UnitSlack. null = the string shows no usable figure.
        /// </summary>
        public static bool? Unit(string text, long game)
        {
            var s = Shown(text);
            // A shown zero gives null. Nothing is compared against it.
            if (s == null || s.Value.shown == 0) return null;
            // For "€1.5M" and a game value of 1,600,000: 100,000 ≤ 50,000 + 0.1 × 1,600,000, so
            // the two agree.
            return Math.Abs(game - s.Value.shown) <= s.Value.pm + UnitSlack * Math.Max(Math.Abs(s.Value.shown), Math.Abs(game));
        }

        /// <summary>
        /// Whether any row supports the registered value. A mixed panel with at least one matching unit reading
        /// is evidence that the table and the shared money unit agree; a row that simply does not unit-compare
        /// (years, interest rates, or a game in another money currency) is not held against those units.
        /// A single false reading, or all-null unit comparisons, still routes to the central Unverified status.
        /// </summary>
        public static bool Compared(IEnumerable<bool?> units)
        {
            var list = (units ?? Enumerable.Empty<bool?>()).ToList();
            // [true, false] gives true. [false] and [false, null] give false. Readings that are
            // all null, or none at all, give true.
            return !list.Contains(false) || list.Contains(true);
        }

        /// <summary>Whether the string reads as years: no currency glyph or Korean amount, and a year form.</summary>
        public static bool YearsText(string value)
        {
            string s = value ?? "";
            // Any money glyph or Korean amount rules out years. Otherwise the text counts as years
            // when YearsIn is not negative.
            return s.IndexOfAny(new char[] { '€', '£', '$', '万', '亿' }) < 0 && !KoAmount.IsMatch(s)
                && !(ContractLengthText.YearsIn(s) < 0);
        }

        /// <summary>만 or 억 written after a number: Korean money without a won sign.</summary>
        static readonly System.Text.RegularExpressions.Regex KoAmount = new System.Text.RegularExpressions.Regex("\\d\\s*[만억]");
    }

    /// <summary>
    /// The game's main thread: runs the work the bridge hands over and the plugin's own repeating game steps.
    /// </summary>
    public class Runner : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop builds injected MonoBehaviours from a native pointer, so this constructor
        /// has to exist.
        /// </summary>
        public Runner(IntPtr ptr) : base(ptr) { }
        internal static bool Ready { get { return Jobs.Ready; } set { Jobs.Ready = value; } }

        /// <summary>
        /// Run work on the game's main thread and wait for its answer, or an error when it does not come in time.
        /// </summary>
        internal static string RunOnMain(Func<string> work, int timeoutMs = 10000)
        {
            // Wrapped before queueing, so the wrapper's work runs inside the main-thread call.
            work = FrameStats.Core.Wrap(work);
            return Jobs.Call(work, timeoutMs,
                () => Json.Err("main thread did not answer in time"),
                () => Json.Err("main thread not reachable: the plugin's start-up step Runner failed (see the BepInEx log)"));
        }

        /// <summary>
        /// Set while work the bridge handed over runs on the game's main thread.
        /// </summary>
        internal static bool InJob { get; private set; }

        private void Update()
        {
            // The measured path replaces this whole body. Its step list has to stay the same as
            // the one below.
            if (FrameStats.On) { MeasuredUpdate(); return; }
            // Queued bridge work runs before the plugin's own steps in each frame.
            int skipped = Jobs.RunAll(RunJob);
            if (skipped > 0)
                Plugin.L.LogWarning($"Runner: skipped {skipped} bridge request(s) that timed out before the main thread got to them");
            Safe("hotkey", () => { var kb = Keyboard.current; if (kb != null && Plugin.F8Toggle.Value && kb.f8Key.wasPressedThisFrame) ChatPanel.Toggle(); });
            Safe("feedback", ChatPanel.TickFeedback);
            Safe("index", () => GameData.AutoIndexTick(Time.unscaledDeltaTime));
            Safe("chat", ChatPanel.Tick);
            Safe("update", UpdateFlow.Tick);
            Safe("ui", UiTracker.Tick);
            Safe("input", InputSim.Tick);
            Safe("convo", ConvoUi.Tick);
            Safe("nego", NegoUi.Tick);
            Safe("offer", OfferUi.Tick);
            Safe("transferhook", TransferHook.Tick);
            Safe("interest", InterestHook.Tick);
            Safe("settings", SettingsTab.Tick);
        }

        /// <summary>
        /// Update with each step's cost recorded in FrameStats.
        /// </summary>
        private static void MeasuredUpdate()
        {
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            int skipped = Jobs.RunAll(RunJob);
            FrameStats.Core.Module("jobs", FrameStatsCore.Ms(t0));
            if (skipped > 0)
                Plugin.L.LogWarning($"Runner: skipped {skipped} bridge request(s) that timed out before the main thread got to them");
            Timed("hotkey", () => { var kb = Keyboard.current; if (kb != null && Plugin.F8Toggle.Value && kb.f8Key.wasPressedThisFrame) ChatPanel.Toggle(); });
            Timed("feedback", ChatPanel.TickFeedback);
            Timed("index", () => GameData.AutoIndexTick(Time.unscaledDeltaTime));
            Timed("chat", ChatPanel.Tick);
            Timed("update", UpdateFlow.Tick);
            Timed("ui", UiTracker.Tick);
            Timed("input", InputSim.Tick);
            Timed("convo", ConvoUi.Tick);
            Timed("nego", NegoUi.Tick);
            Timed("offer", OfferUi.Tick);
            Timed("transferhook", TransferHook.Tick);
            Timed("interest", InterestHook.Tick);
            Timed("settings", SettingsTab.Tick);
            // Last thing in the frame: closes this frame's record (FrameStats.cs).
            Safe("framestats", () => FrameStats.EndFrame(Time.unscaledDeltaTime));
        }

        private static string RunJob(Func<string> work)
        {
            // InJob is set only while handed-over work runs. The finally clears it even when the
            // work throws.
            InJob = true;
            try
            {
                return work();
            }
            catch (Exception ex)
            {
                // A throw becomes an error answer, so the waiting caller gets a reply instead of a
                // timeout.
                return Json.Err(ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                InJob = false;
            }
        }

        /// <summary>
        /// One step of a repeating game loop must not be able to cancel the others or throw into the game.
        /// A thrown step logs ONCE per kind.
        /// </summary>
        private static void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception ex)
            {
                // Add is false for a step name already logged. A step that throws every frame logs
                // once and keeps being called.
                if (TickErrors.Add(what))
                    Plugin.Err("Tick error in " + what, ex);
            }
        }

        /// <summary>
        /// Safe, with the step's cost recorded in FrameStats.
        /// </summary>
        private static void Timed(string what, Action a) { long t0 = System.Diagnostics.Stopwatch.GetTimestamp(); Safe(what, a); FrameStats.Core.Module(what, FrameStatsCore.Ms(t0)); }

        internal static readonly MainQueue Jobs = new MainQueue { Ready = false };
        private static readonly HashSet<string> TickErrors = new HashSet<string>();
    }

    /// <summary>
    /// Remembers a scan's result, found or failed, for one module base, so the scan runs once per game run.
    /// </summary>
    internal sealed class ScanMemo
    {
        private long _base, _addr;
        private string _fail;

        /// <summary>How many scans actually ran.</summary>
        public int Scans { get; private set; }

        /// <summary>
        /// The remembered address, or the scan's result when nothing is remembered for this module base yet.
        /// </summary>
        public (bool ok, long addr, string fail) Get(long moduleBase, Func<(long addr, string fail)> scan)
        {
            // A zero base returns early and leaves whatever is remembered untouched.
            if (moduleBase == 0) return (false, 0, "module not loaded");
            if (moduleBase != _base) { _base = moduleBase; _addr = 0; _fail = null; }   // a fresh address space (game restart) has nothing to remember
            if (_addr != 0) return (true, _addr, "");
            // A failure is remembered too, so a failing scan runs only once for a given base.
            if (_fail != null) return (false, 0, _fail);
            Scans++;
            (long addr, string fail) r;
            // A throwing scan counts as a failed scan and is remembered the same way.
            try { r = scan(); } catch (Exception e) { r = (0, "scan failed: " + e.Message); }
            if (r.addr != 0) { _addr = r.addr; return (true, _addr, ""); }
            // An empty failure text would read as "nothing remembered", so it becomes "not found".
            _fail = string.IsNullOrEmpty(r.fail) ? "not found" : r.fail;
            return (false, 0, _fail);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;

namespace FmLlm
{
    /// <summary>One-shot reads of a bound node's value through the game's BindingSubsystem, with every callback
    /// that is still waiting unbound before its path is read again or forgotten.</summary>
    internal static class OneShot
    {
        /// <summary>
        /// One owner object for every bind this class makes.
        /// </summary>
        private static readonly Il2CppSystem.Object Owner = new Il2CppSystem.Object();
        private static readonly OneShotBook<ValueChangedCallback> Reads =
            new OneShotBook<ValueChangedCallback>();
        /// <summary>
        /// Callbacks whose unbind threw stay referenced here, at most 4096.
        /// </summary>
        private static readonly List<ValueChangedCallback> Stuck = new List<ValueChangedCallback>();
        private static readonly Regex IndexRx = new Regex(@"index=(-?\d+)", RegexOptions.CultureInvariant);

        /// <summary>Reads the value at <paramref name="path"/> under <paramref name="node"/>. A read already answered
        /// for the same node and tag is returned from the book; otherwise the previous bind of this path is closed
        /// before the new one is made.</summary>
        public static (bool Got, string Value) Get(string who, ulong node, string path, string tag, int depth = 0)
        {
            // Node 0 is answered as not got, without binding.
            if (node == 0) return (false, "");
            // Node and tag are checked by Hit, so the same key with a new node or tag starts a
            // fresh read.
            string k = who + "|" + path;
            var hit = Reads.Hit(k, node, tag);
            if (hit != null) return (hit.Got, hit.Value);
            var bs = GameSubsystems.Get<SI.Bindable.BindingSubsystem>();
            // The entry exists before binding, so a callback fired during BindOneShot still lands
            // in it.
            var n = new OneShotBook<ValueChangedCallback>.Entry { Tag = tag, Node = node };
            Cancel(bs, Reads.Start(k, n)); // this path's own subscriber closes before the replacement binds
            try
            {
                // With no subsystem the read counts as answered and empty, and later calls return
                // that from the book.
                if (bs == null) { n.Got = true; return (true, ""); }
                var key = new SI.Bindable.Bindings.Key(node);
                Il2CppSystem.ReadOnlySpan<char> span = Il2CppSystem.MemoryExtensions.AsSpan(path);
                // A failing conversion yields "" so Fired always runs and the entry is never left
                // half-done.
                ValueChangedCallback cb = new Action<SI.Bindable.Bindings.Key, TypedValue>((_, v) => { string s; try { s = Text(v, depth); } catch { s = ""; } Reads.Fired(n, s); });
                n.Cb = cb;
                var bound = bs.BindOneShot(ref key, ref span, Owner, cb);
                // Ignored if the callback already fired, so a finished read is never unbound
                // later.
                Reads.Bound(n, bound.m_key);
                var handler = bs.GetNode(ref bound);
                // Takes a value the node already holds; if that fails, Got stays false and a later
                // callback can still fill the entry.
                if (handler != null && handler.Value != null && !n.Got)
                {
                    try { n.Value = Text(handler.Value, depth); n.Got = true; } catch { }
                }
            }
            catch (Exception ex)
            {
                // A failed bind is recorded as answered and empty, so the same node and tag are
                // not retried until the key restarts.
                n.Got = true; n.Value = "";
                Plugin.L.LogWarning($"OneShot {path}: {ex.Message}");
            }
            return (n.Got, n.Value);
        }

        /// <summary>Close every callback Get has installed under a prefix (suspend/resume).</summary>
        public static void Forget(string prefix)
        {
            Cancel(GameSubsystems.Get<SI.Bindable.BindingSubsystem>(), Reads.Forget(prefix));
        }

        /// <summary>
        /// Without a subsystem every unbind throws, and its callback goes to Stuck.
        /// </summary>
        private static void Cancel(SI.Bindable.BindingSubsystem bs, List<(ulong Bound, ValueChangedCallback Cb)> list)
        {
            foreach (var (bound, cb) in list)
            {
                // Each unbind is tried on its own; one failure doesn't stop the rest.
                try
                {
                    var key = new SI.Bindable.Bindings.Key(bound);
                    bs.UnbindOneShot(ref key, cb);
                }
                catch
                {
                    // Keep the callback alive for the rest of the process.
                    if (Stuck.Count < 4096) Stuck.Add(cb);
                }
            }
        }

        /// <summary>Text of a typed value: a JSON dump when <paramref name="depth"/> is positive, else its plain form.</summary>
        private static string Text(TypedValue v, int depth) =>
            depth > 0 ? Json.Of(Mind.Dump(v, depth)) : Mind.Dump(v, 0)?.ToString() ?? "";

        /// <summary>The "index=N" of a described reference id, or -1.</summary>
        public static int Index(string described)
        {
            var m = IndexRx.Match(described ?? "");
            // "index=-3" gives -3; no match or an out-of-range number gives -1.
            return m.Success && int.TryParse(m.Groups[1].Value, out var i) ? i : -1;
        }

        /// <summary>A value worth trusting as a scalar: non-blank and not an unparsed reference-typed placeholder.</summary>
        public static bool Plain(string v) =>
            !string.IsNullOrWhiteSpace(v) && !v.TrimStart().StartsWith("ReferenceTypedValue");
    }

    /// <summary>The bookkeeping behind OneShot: one entry per read key, capped at a fixed size, oldest dropped first.
    /// Dropping an entry whose bind still awaits its callback hands that bind back to the caller to close.</summary>
    internal sealed class OneShotBook<TCb> where TCb : class
    {
        public sealed class Entry
        {
            public string Tag; public ulong Node; public string Value = ""; public bool Got;
            public bool Fired; public ulong Bound; public TCb Cb; public long Seq;
        }

        public readonly int Cap;
        public OneShotBook(int cap = 512) { Cap = cap; }

        private readonly Dictionary<string, Entry> _reads = new Dictionary<string, Entry>();
        public int Count => _reads.Count;
        private long _seq;

        /// <summary>A read already answered against the same node under the same tag.</summary>
        public Entry Hit(string k, ulong node, string tag) =>
            _reads.TryGetValue(k, out var e) && e.Tag == tag && e.Node == node ? e : null;

        /// <summary>Register a read as started; the entry is what its callback fires into. Whatever the key had
        /// before, and whatever the cap pushes out, is handed back to the caller to unbind.</summary>
        public List<(ulong Bound, TCb Cb)> Start(string k, Entry n)
        {
            var cancel = new List<(ulong, TCb)>();
            if (_reads.TryGetValue(k, out var old)) Drop(k, old, cancel);
            // Seq rises with each start, so eviction follows start order, not last hit.
            n.Seq = ++_seq;
            _reads[k] = n;
            // Evicts the oldest entry other than the one just started.
            while (_reads.Count > Cap)
                Drop(_reads.Where(kv => kv.Key != k).OrderBy(kv => kv.Value.Seq).First().Key,
                     _reads.Where(kv => kv.Key != k).OrderBy(kv => kv.Value.Seq).First().Value, cancel);
            return cancel;
        }

        /// <summary>Records the key a read was bound at, unless its callback has already fired.</summary>
        public void Bound(Entry n, ulong key) { if (!n.Fired) n.Bound = key; }

        public void Fired(Entry n, string value)
        {
            // Clearing Bound and Cb keeps a later Drop from handing back a bind that already
            // fired.
            n.Value = value ?? ""; n.Got = true; n.Fired = true; n.Bound = 0; n.Cb = null;
        }

        /// <summary>Drop every read under one prefix (suspend/resume), handing back the binds still to close.</summary>
        public List<(ulong Bound, TCb Cb)> Forget(string prefix)
        {
            var cancel = new List<(ulong, TCb)>();
            // Copied first because Drop removes from the dictionary. Ordinal match; an empty
            // prefix drops everything.
            foreach (var kv in _reads.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                Drop(kv.Key, kv.Value, cancel);
            return cancel;
        }

        private void Drop(string k, Entry e, List<(ulong, TCb)> cancel)
        {
            _reads.Remove(k);
            // Only recorded binds still waiting are returned; a failed or finished bind needs no
            // unbind.
            if (!e.Fired && e.Bound != 0 && e.Cb != null) cancel.Add((e.Bound, e.Cb));
        }
    }
}

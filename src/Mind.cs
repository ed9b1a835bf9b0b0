using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.Core;
using UnityEngine;

namespace FmLlm
{
    /// <summary>
    /// Value inspection for the model. The game lives in bindings: values are bound one-shot by a string path
    /// under a root key. Records dump by property-id name and recursively (depth-limited), lists element-wise,
    /// strings as-is; anything else falls back to BindingProbe.DescribeValue.
    /// </summary>
    internal static class Mind
    {
        private sealed class Pending
        {
            public string Name = "";
            public ulong Key;
            public float Asked;
            public bool Got;
            public object Value;
            public Bindings.ValueChangedCallback Cb = null!; // kept so UnbindOneShot can remove it
        }
        private static readonly Il2CppSystem.Object Owner = new Il2CppSystem.Object();
        private static readonly List<Pending> Reads = new();

        private static Bindings? B() => GameSubsystems.Get<BindingSubsystem>();

        public static Dictionary<string, object?> Ask(ulong rootKey, IEnumerable<string> paths)
        {
            var b = B();
            if (b == null) return new() { ["error"] = "no BindingSubsystem" };
            // Only reads whose callback never fired still hold a binding. Clearing afterwards
            // means Results reports only the latest Ask.
            foreach (var p in Reads)                                     // a previous ask nobody read: unbind it
                if (!p.Got && p.Cb != null && p.Key != 0)
                    try { var k = new Bindings.Key(p.Key); b.UnbindOneShot(ref k, p.Cb); } catch { }
            Reads.Clear();
            var asked = new List<object?>();
            foreach (var raw in paths)
            {
                var path = raw.Trim();
                if (path.Length == 0) continue;
                var pending = new Pending { Name = path, Asked = Time.realtimeSinceStartup };
                try
                {
                    var rootNode = new Bindings.Key(rootKey);
                    Il2CppSystem.ReadOnlySpan<char> sp = Il2CppSystem.MemoryExtensions.AsSpan(path);
                    // The closure captures its own Pending. A late callback after Reads is cleared
                    // writes to a record nobody reads any more.
                    pending.Cb = (Bindings.ValueChangedCallback)new Action<Bindings.Key, TypedValue>((k, v) =>
                    {
                        pending.Got = true;
                        try { pending.Value = Dump(v, 3); }
                        catch (Exception e) { pending.Value = "<" + e.Message + ">"; }
                    });
                    var key = b.BindOneShot(ref rootNode, ref sp, Owner, pending.Cb);
                    pending.Key = key.m_key;
                    // The node may exist already; reading it gives its current value.
                    try
                    {
                        var node = b.GetNode(ref key);
                        // The callback's value wins if it has already fired. Got stays false here,
                        // so Results reports the read as unanswered even though it has a value.
                        if (node != null && node.Value != null && !pending.Got)
                        {
                            pending.Value = Dump(node.Value, 3);
                        }
                    }
                    catch { }
                }
                catch (Exception e)
                {
                    // Marked as answered so the next Ask does not try to unbind a key that was
                    // never bound.
                    pending.Got = true;
                    pending.Value = "<bind failed: " + e.Message + ">";
                }
                Reads.Add(pending);
                asked.Add(path);
            }
            return new() { ["asked"] = asked };
        }

        public static Dictionary<string, object?> Results()
        {
            var res = new Dictionary<string, object?>();
            foreach (var p in Reads)
                res[p.Name] = new Dictionary<string, object?>
                {
                    ["got"] = p.Got,
                    ["key"] = p.Key.ToString("X"),
                    ["value"] = p.Value,
                    ["age"] = Math.Round(Time.realtimeSinceStartup - p.Asked, 1),
                };
            return res;
        }

        /// <summary>Dump a value: reference strings/records/lists by their actual type, value types as their
        /// string form (described when that fails).</summary>
        public static object? Dump(TypedValue v, int depth)
        {
            if (v == null) return null;
            var rtv = v.TryCast<ReferenceTypedValue>();
            if (rtv == null)
            {
                try { return v.AsString(); } catch { return BindingProbe.DescribeValue(v); }
            }
            var obj = rtv.m_value;
            if (obj == null) return null;
            string tname;
            try { tname = obj.GetIl2CppType().FullName ?? ""; } catch { tname = "?"; }
            if (tname == "System.String")
            {
                try { return ConvoUi.Clean(Il2CppInterop.Runtime.IL2CPP.Il2CppStringToManaged(obj.Pointer)); }
                catch { return "<string>"; }
            }
            // Strings are handled above this check, so they print even at depth 0. With Ask's
            // depth 3, list items dump at 2, their record fields at 1, and anything nested deeper
            // is only described.
            if (depth <= 0) return BindingProbe.DescribeValue(v);
            Record? rec = null;
            try { rec = obj.TryCast<Record>(); } catch { }
            if (rec != null)
            {
                var d = new Dictionary<string, object?>();
                // A Record is enumerated as the uint-to-TypedValue dictionary it casts to. The
                // uint key is the property id.
                var e = ((Il2CppSystem.Collections.Generic.Dictionary<uint, TypedValue>)rec).GetEnumerator();
                while (e.MoveNext())
                {
                    var pair = e.Current;
                    var name = BindingProbe.PropName(pair.Key);
                    // Ids without a name show as hex so they stay distinct.
                    if (name.Length == 0) name = pair.Key.ToString("X");
                    d[name] = Dump(pair.Value, depth - 1);
                }
                return d;
            }
            Il2CppSystem.Collections.Generic.List<TypedValue>? lst = null;
            try { lst = obj.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>(); } catch { }
            if (lst != null)
            {
                var list = new List<object?>();
                // Lists are capped at 60 items per level.
                for (var i = 0; i < lst.Count && i < 60; i++) list.Add(Dump(lst[i], depth - 1));
                return list;
            }
            return BindingProbe.DescribeValue(v);
        }

        /// <summary>Which managed type declares each property id (from GetPropertiesInternal on the
        /// GetInstance singleton of every FM.*/SI.* type that has both): property name → owner type full
        /// names, harvested once.</summary>
        private static Dictionary<string, List<string>>? _owners;
        public static Dictionary<string, object?> Owners(string pattern, int max)
        {
            // The harvest runs once and is cached even if it found nothing. Later calls only
            // filter the cache.
            if (_owners == null)
            {
                _owners = new();
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var an = asm.GetName().Name ?? "";
                    if (!an.StartsWith("FM.") && !an.StartsWith("SI.")) continue;
                    Type[] types;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray()!; }
                    foreach (var t in types)
                    {
                        var gi = t.GetMethod("GetInstance", BindingFlags.Public | BindingFlags.Static);
                        var gp = t.GetMethod("GetPropertiesInternal");
                        // Only types with a public static, parameterless GetInstance and a
                        // GetPropertiesInternal are used. The latter is called with one list to
                        // fill.
                        if (gi == null || gp == null || gi.GetParameters().Length != 0) continue;
                        try
                        {
                            var inst = gi.Invoke(null, null);
                            if (inst == null) continue;
                            var list = new Il2CppSystem.Collections.Generic.List<SI.Bindable.Reference.Core.PropertyID>();
                            gp.Invoke(inst, new object[] { list });
                            for (var i = 0; i < list.Count; i++)
                            {
                                var name = BindingProbe.PropName(list[i].ID);
                                if (name.Length == 0) continue;
                                if (!_owners.TryGetValue(name, out var owners)) _owners[name] = owners = new();
                                owners.Add(t.FullName);
                            }
                        }
                        catch { }
                    }
                }
            }
            // An invalid pattern throws from the Regex constructor.
            var rx = new Regex(pattern, RegexOptions.IgnoreCase);
            var res = new Dictionary<string, object?>();
            // Results are sorted by name before max applies, so the first max names are returned
            // alphabetically.
            foreach (var kv in _owners.Where(kv => rx.IsMatch(kv.Key)).OrderBy(kv => kv.Key).Take(max))
                res[kv.Key] = kv.Value;
            return res;
        }

        /// <summary>Property names whose owner list holds the type full name typeName.</summary>
        public static List<string> PropsOf(string typeName)
        {
            // "." with max 1 is only there to trigger the harvest cheaply.
            Owners(".", 1); // ensure harvest
            // Matches the full type name exactly and case-sensitively.
            return _owners!.Where(kv => kv.Value.Contains(typeName))
                .Select(kv => kv.Key).OrderBy(x => x).ToList();
        }

        // --- structured value copies: copy a list's items (or their named fields) off a live node in one
        //     call, set the copies as our own named nodes, bind reads under them, remove them after. ---
        private sealed class EachCopy
        {
            public int I;
            public string Field = "";
            public TypedValue Value = null!;
            // the aliasing test (check): the ORIGINAL item, its pointer and pooled state at copy time, and its
            // describe as it was when copied
            public TypedValue? Orig;
            public string OrigPtr = "";
            public bool OrigPooled;
            public string OrigDesc = "";
            public bool CopyPooled;
        }
        private static readonly List<EachCopy> EachCopies = new();
        private static readonly List<Pending> EachReads = new();
        // nodes we Set, kept as raw keys so they can be removed
        private static readonly List<ulong> EachNodes = new();
        /// <summary>
        /// Phases run idle → asked → copied → naming → done. A failure replaces the phase with a
        /// string starting "error".
        /// </summary>
        private static string _eachPhase = "idle";
        private static HashSet<string> _eachWant = new();
        private static int _eachItems;
        private static int _eachMax;
        private static object? _eachDump;

        /// <summary>Remove every tracked "Each" node from the engine (harmless if already gone) and clear the
        /// pending lists: the clean hand-off point before copying a fresh list.</summary>
        private static void EachCleanup(Bindings b)
        {
            // The list read is included so that its one-shot is unbound along with the name reads.
            // Reads that already answered are skipped.
            foreach (var p in EachReads.Concat(_eachList == null ? Array.Empty<Pending>() : new[] { _eachList }).ToList())
                if (!p.Got && p.Cb != null && p.Key != 0)
                    try { var k = new Bindings.Key(p.Key); b.UnbindOneShot(ref k, p.Cb); } catch { }
            EachReads.Clear();
            _eachList = null;
            RemoveEachNodes(b);
        }
        private static int RemoveEachNodes(Bindings b)
        {
            int removed = 0;
            IReadOnlyNode node = default!;
            foreach (var key in EachNodes)
            {
                try
                {
                    var k = new Bindings.Key(key);
                    // Only nodes that still exist are removed and counted. Keys are forgotten
                    // below even when a removal threw.
                    if (b.TryGetNode(ref k, ref node)) { b.Remove(ref k); removed++; }
                }
                catch (Exception e) { Plugin.L.LogWarning($"mind/each: removing node {key:X}: {e.Message}"); }
            }
            EachNodes.Clear();
            return removed;
        }

        private static Pending? _eachList;
        private static int _eachRound; // a fence: one-shot callbacks from an earlier round must not write here

        /// <summary>Bind LIST under ROOT (a path from the root key); when it arrives copy its first max items,
        /// whole ("*"), as themselves ("self") or by the named record fields. A new call removes the previous
        /// copies first (so the hand-off is: start list A, poll until copied, start list B).</summary>
        public static Dictionary<string, object?> EachStart(ulong rootKey, string listPath, string[] fields, int max)
        {
            var b = B();
            if (b == null) return new() { ["error"] = "no BindingSubsystem" };
            EachCleanup(b);
            EachCopies.Clear();
            _eachDump = null;
            _eachItems = 0;
            // A negative max is treated as 0.
            _eachMax = Math.Max(0, max);
            // "*" copies each item whole; "self" copies a non-record item's own value; other names copy
            // those properties off record items
            _eachWant = new HashSet<string>(fields.Select(f => f.Trim()).Where(f => f.Length > 0));
            // The round is bumped before binding, so a callback left over from an earlier call
            // compares unequal and is ignored.
            var round = ++_eachRound;
            _eachPhase = "asked";
            var pending = new Pending { Name = listPath, Asked = Time.realtimeSinceStartup };
            try
            {
                var rootNode = new Bindings.Key(rootKey);
                Il2CppSystem.ReadOnlySpan<char> sp = Il2CppSystem.MemoryExtensions.AsSpan(listPath);
                pending.Cb = (Bindings.ValueChangedCallback)new Action<Bindings.Key, TypedValue>((k, v) =>
                {
                    pending.Got = true;
                    // The list's current value may already have been copied by the direct read
                    // below, which moves the phase past "asked"; this check then stops a second
                    // copy.
                    if (round == _eachRound && _eachPhase == "asked") // an older call can still fire late: ignore it
                        CopyItems(v);
                });
                var key = b.BindOneShot(ref rootNode, ref sp, Owner, pending.Cb);
                pending.Key = key.m_key;
                _eachList = pending;
                try
                {
                    var node = b.GetNode(ref key);
                    // Checking the phase keeps this direct read from copying again if the callback
                    // already ran and moved the phase to "copied". No round check is needed
                    // because this runs inside the same call that set the round.
                    if (node != null && node.Value != null && _eachPhase == "asked")
                    {
                        // Marked as answered so cleanup does not try to unbind this read.
                        pending.Got = true;
                        CopyItems(node.Value);
                    }
                }
                catch { }
            }
            catch (Exception e) { _eachPhase = "error: bind failed: " + e.Message; }
            // The phase may already be "copied" or an error if the list's value was present at
            // bind time.
            return new() { ["round"] = round, ["phase"] = _eachPhase };
        }

        private static void CopyItems(TypedValue container)
        {
            try
            {
                var cont = container?.TryCast<ReferenceTypedValue>()?.m_value
                    ?.TryCast<Il2CppSystem.Collections.Generic.List<TypedValue>>();
                if (cont == null) { _eachPhase = "error: not a list"; return; }
                // The whole list is dumped before any copying, whatever the chosen fields.
                _eachDump = Dump(container!, 3);
                // With max 0, or a negative max clamped to 0, no items are copied, but the phase
                // still becomes "copied".
                _eachItems = Math.Min(cont.Count, _eachMax);
                for (var i = 0; i < _eachItems; i++)
                {
                    // "*" takes precedence: the whole item is copied and any other field names are
                    // ignored.
                    if (_eachWant.Contains("*"))
                    {
                        // A failed copy is dropped silently, so the number of copies can be lower
                        // than the number of items.
                        try { EachCopies.Add(new EachCopy { I = i, Field = "item", Value = TypedValue.CreateCopyFrom(cont[i]) }); }
                        catch { }
                        continue;
                    }
                    // the item's own properties, by name
                    Record? rec = null;
                    try { rec = cont[i]?.TryCast<ReferenceTypedValue>()?.m_value?.TryCast<Record>(); } catch { }
                    // A non-record item is copied only when "self" was asked for; otherwise it
                    // contributes nothing.
                    if (rec == null)
                    {
                        if (_eachWant.Contains("self"))
                            try { var v = cont[i]; if (v != null) { var cp = TypedValue.CreateCopyFrom(v);
                                var ec = new EachCopy { I = i, Field = "self", Value = cp };
                                try { ec.CopyPooled = cp.IsPooled; } catch { }
                                EachCopies.Add(ec); } }
                            catch { }
                        continue;
                    }
                    var e = ((Il2CppSystem.Collections.Generic.Dictionary<uint, TypedValue>)rec).GetEnumerator();
                    while (e.MoveNext())
                    {
                        var pair = e.Current;
                        var name = BindingProbe.PropName(pair.Key);
                        // Unnamed ids give an empty name, which the trimmed field set never holds,
                        // so they are never copied. Null values are skipped as well.
                        if (!_eachWant.Contains(name) || pair.Value == null) continue;
                        var cp = TypedValue.CreateCopyFrom(pair.Value);
                        var ec = new EachCopy { I = i, Field = name, Value = cp };
                        try { ec.CopyPooled = cp.IsPooled; } catch { }
                        // Only the first copies (fewer than 3 already taken) keep a reference to
                        // their original for EachCheck.
                        if (EachCopies.Count < 3)
                        {
                            ec.Orig = pair.Value;
                            try { ec.OrigPtr = pair.Value.Pointer.ToString("X"); ec.OrigPooled = pair.Value.IsPooled; } catch { }
                            try { ec.OrigDesc = BindingProbe.DescribeValue(pair.Value); } catch { }
                        }
                        EachCopies.Add(ec);
                    }
                }
                // "copied" is set even when no field matched and the copy list is empty.
                _eachPhase = "copied";
            }
            catch (Exception e) { _eachPhase = "error: " + e.Message; }
        }

        /// <summary>Set each copy as a named node under our own name, then bind one-shots for the given paths
        /// under each node: what the copy resolves to. Node names are unique per round, index and field.</summary>
        public static Dictionary<string, object?> EachNames(string[] paths, bool keep)
        {
            var b = B();
            if (b == null) return new() { ["error"] = "no BindingSubsystem" };
            // A second EachNames in the same round sees "naming" and is refused, so nodes are
            // never set twice.
            if (_eachPhase != "copied") return new() { ["error"] = $"nothing copied (phase {_eachPhase})" };
            _eachPhase = "naming";
            // keep=false lets the engine drop a node once unused; every node is tracked and removed at the end
            // either way. Only the first 3 node keys are returned.
            var flags = keep ? Bindings.NodeFlags.None : Bindings.NodeFlags.RemoveWhenUnused;
            var names = new List<string>();
            var asked = 0;
            var round = _eachRound;
            try
            {
                foreach (var c in EachCopies)
                {
                    // The name is unique per round, index and field, for example
                    // FmLlmEach_4_2_self.
                    Il2CppSystem.ReadOnlySpan<char> np = Il2CppSystem.MemoryExtensions.AsSpan($"FmLlmEach_{round}_{c.I}_{c.Field}");
                    var key = b.Set(ref np, c.Value, flags, Bindings.SetFlags.Create);
                    // The key is tracked as soon as the node exists, so the cleanup in the catch
                    // below also removes nodes set before a failure.
                    EachNodes.Add(key.m_key);
                    if (names.Count < 3) names.Add(key.m_key.ToString("X"));
                    foreach (var raw in paths)
                    {
                        var path = raw.Trim();
                        if (path.Length == 0) continue;
                        var pending = new Pending { Name = $"{c.I}.{c.Field}.{path}", Asked = Time.realtimeSinceStartup };
                        Il2CppSystem.ReadOnlySpan<char> sp = Il2CppSystem.MemoryExtensions.AsSpan(path);
                        pending.Cb = (Bindings.ValueChangedCallback)new Action<Bindings.Key, TypedValue>((k, v) =>
                        {
                            pending.Got = true;
                            try { pending.Value = Dump(v, 2); }
                            catch (Exception e) { pending.Value = "<" + e.Message + ">"; }
                        });
                        // The bind call takes the key by ref, so it is given a local copy and the
                        // key of the node just set is left unchanged.
                        var bound = key;
                        var owned = b.BindOneShot(ref bound, ref sp, Owner, pending.Cb);
                        pending.Key = owned.m_key;
                        EachReads.Add(pending);
                        try
                        {
                            var node = b.GetNode(ref owned);
                            if (node != null && node.Value != null && !pending.Got)
                            {
                                pending.Value = Dump(node.Value, 2);
                                // Unlike Ask, a direct read counts as answered here. EachResults
                                // needs every read marked Got before it can finish the round.
                                pending.Got = true;
                            }
                        }
                        catch { }
                        asked++;
                    }
                }
            }
            catch (Exception e)
            {
                // On any failure every node set so far is removed and every read is dropped, so a
                // failed round leaves nothing behind.
                EachCleanup(b);
                _eachPhase = "error: " + e.Message;
                return new() { ["error"] = e.Message, ["round"] = round };
            }
            return new() { ["round"] = round, ["asked"] = asked, ["nodes"] = names };
        }

        /// <summary>Poll the reads under the copies; once every read has answered, remove the value nodes and
        /// finish the round.</summary>
        public static Dictionary<string, object?> EachResults()
        {
            var reads = new Dictionary<string, object?>();
            foreach (var p in EachReads)
                reads[p.Name] = new Dictionary<string, object?> { ["got"] = p.Got, ["value"] = p.Value };
            var removed = 0;
            // A round with no reads never counts as done; its nodes stay until EachDone. Once the
            // phase is "done", later polls do not remove anything again.
            var done = _eachPhase == "naming" && EachReads.Count > 0 && EachReads.All(p => p.Got);
            if (done)
            {
                // the names are answered: drop the value nodes
                var b = B();
                if (b != null) removed = RemoveEachNodes(b);
                _eachPhase = "done";
            }
            // the list dump is returned only for a round that copied
            var standing = _eachPhase == "copied" || _eachPhase == "naming" || _eachPhase == "done";
            return new() { ["round"] = _eachRound, ["phase"] = _eachPhase, ["items"] = _eachItems,
                ["copies"] = EachCopies.Count, ["list"] = standing ? _eachDump : null,
                ["reads"] = reads, ["removed"] = removed, ["nodesLeft"] = EachNodes.Count };
        }

        /// <summary>Explicit cleanup: remove every tracked node and go idle.</summary>
        public static Dictionary<string, object?> EachDone()
        {
            var b = B();
            if (b == null) return new() { ["error"] = "no BindingSubsystem" };
            // Counted before cleanup, so this includes nodes the engine had already dropped.
            var had = EachNodes.Count;
            EachCleanup(b);
            // An error phase is kept so the caller can still see it, and "idle" stays idle.
            if (_eachPhase != "idle" && !_eachPhase.StartsWith("error")) _eachPhase = "done";
            return new() { ["round"] = _eachRound, ["nodesRemovedOrGone"] = had };
        }

        /// <summary>Compare the originals of the first copied fields now against their pointer, pooled state
        /// and describe as captured at copy time.</summary>
        public static Dictionary<string, object?> EachCheck()
        {
            B();
            var items = new List<object?>();
            foreach (var c in EachCopies.Where(c => c.Orig != null))
            {
                string now = ""; bool pooled = false;
                try { now = c.Orig!.Pointer.ToString("X"); pooled = c.Orig.IsPooled; } catch (Exception e) { now = "<" + e.Message + ">"; }
                string desc;
                try { desc = BindingProbe.DescribeValue(c.Orig!); } catch (Exception e) { desc = "<" + e.Message + ">"; }
                items.Add(new Dictionary<string, object?>
                {
                    ["item"] = $"{c.I}.{c.Field}", ["origPtrThen"] = c.OrigPtr, ["origPtrNow"] = now,
                    ["origPooledThen"] = c.OrigPooled, ["origPooledNow"] = pooled,
                    ["origThen"] = c.OrigDesc, ["origNow"] = desc, ["same"] = c.OrigDesc == desc,
                    ["copyPooled"] = c.CopyPooled,
                });
            }
            return new() { ["round"] = _eachRound, ["phase"] = _eachPhase, ["items"] = items, ["nodesLeft"] = EachNodes.Count };
        }

        /// <summary>Property (PropertyID) names matching a regex, from the game's identifier table: list the
        /// game's vocabulary, pick names, then point ask at them.</summary>
        public static List<string> Names(string pattern, int max)
        {
            var res = new List<string>();
            try
            {
                var set = SI.Bindable.Reference.Core.IdentifierSet<
                    SI.Bindable.Reference.Core.PropertyIdentifierSet,
                    SI.Bindable.Reference.Core.PropertyID,
                    SI.Bindable.Reference.Core.PropertyIDInfo>.Instance;
                var rx = new Regex(pattern, RegexOptions.IgnoreCase);
                var e = set.m_idToInfo.GetEnumerator();
                // The loop stops after max matches in table order. The sort below only orders
                // those, so they are not the alphabetically first.
                while (e.MoveNext() && res.Count < max)
                {
                    var info = e.Current.Value?.TryCast<SI.Bindable.Reference.Core.IdentifierInfo>();
                    var nm = info?.Name ?? "";
                    if (rx.IsMatch(nm)) res.Add(nm);
                }
            }
            catch (Exception ex) { res.Add("<" + ex.Message + ">"); }
            res.Sort(StringComparer.Ordinal);
            return res;
        }
    }
}

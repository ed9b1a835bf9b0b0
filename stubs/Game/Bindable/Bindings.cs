// Stand-in for the game's binding graph (SI.Bindable.Bindings and BindingSubsystem): named nodes
// under keys, each holding a typed value, found by dotted paths under a key, with callbacks that
// are called when a node's value arrives. A path may also step into the properties of a record or
// interop object a node holds; such a step makes a child node that goes once it is unused. A node
// made holding a person's reference is keyed by the address of the person's native record.
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.Interop;

namespace SI.Bindable;

public interface IReadOnlyNode
{
    string Name { get; }
    Bindings.Key Key { get; }
    TypedValue Value { get; }
    IReadOnlyNode Parent { get; }
    IReadOnlyNode FirstChild { get; }
    IReadOnlyNode NextSibling { get; }
    int ChildCount { get; }
}

public class Bindings : Il2CppSystem.Object
{
    public struct Key : IEquatable<Key>
    {
        public ulong m_key;
        public Key(ulong key) { m_key = key; }
        public bool IsValid => m_key != 0;
        public bool Equals(Key other) => m_key == other.m_key;
        public override bool Equals(object obj) => obj is Key k && Equals(k);
        public override int GetHashCode() => m_key.GetHashCode();
        public override string ToString() => m_key.ToString("X");
    }

    [Flags] public enum NodeFlags { None = 0, RemoveWhenUnused = 1 }
    [Flags] public enum SetFlags { None = 0, Create = 1 }

    /// Called with a node's key and its new value.
    public sealed class ValueChangedCallback : Il2CppSystem.MulticastDelegate
    {
        public ValueChangedCallback(System.Delegate managed) : base(managed) { }
        public static implicit operator ValueChangedCallback(Action<Key, TypedValue> a) => a == null ? null : new(a);
        public void Invoke(Key key, TypedValue value) => Call(key, value);
    }

    private sealed class Watch
    {
        public ValueChangedCallback Cb;
        public Il2CppSystem.Object Owner;
        public bool OneShot;
    }

    private sealed class Node : IReadOnlyNode
    {
        public string Name { get; init; }
        public Key Key { get; init; }
        public TypedValue Value { get; set; }
        public NodeFlags Flags;
        public Node Up, First, Last, Next, Prev;
        public int Count;
        public readonly List<Watch> Watches = new();

        IReadOnlyNode IReadOnlyNode.Parent => Up;
        IReadOnlyNode IReadOnlyNode.FirstChild => First;
        IReadOnlyNode IReadOnlyNode.NextSibling => Next;
        public int ChildCount => Count;

        public Node Child(string name)
        {
            for (var c = First; c != null; c = c.Next) if (c.Name == name) return c;
            return null;
        }
    }

    private readonly object _gate = new();
    private readonly Dictionary<ulong, Node> _nodes = new();
    private readonly Node _root;
    private ulong _nextKey = 0x5B1D_0000_0000;

    public Bindings() { _root = Make(null, "", NodeFlags.None); }

    /// The key of the top node, under which Set(path, ...) works.
    public Key Root => _root.Key;

    // --- what the game's callers use ---------------------------------------------------------

    /// Calls cb once with the value of the node at path under key: at once when it has one, else
    /// when one is set. Missing nodes on the way are made (and go again once unused). Returns the
    /// key of the node bound; UnbindOneShot with that key and cb cancels a call still to come.
    public Key BindOneShot(ref Key key, ref Il2CppSystem.ReadOnlySpan<char> path, Il2CppSystem.Object owner, ValueChangedCallback cb)
        => Bind(key, path?.ToString() ?? "", owner, cb, oneShot: true);

    public void UnbindOneShot(ref Key key, ValueChangedCallback cb)
    {
        lock (_gate)
        {
            if (!_nodes.TryGetValue(key.m_key, out var n)) return;
            if (n.Watches.RemoveAll(w => w.OneShot && Same(w.Cb, cb)) > 0) Release(n);
        }
    }

    public IReadOnlyNode GetNode(ref Key key)
    {
        lock (_gate) return _nodes.TryGetValue(key.m_key, out var n) ? n : null;
    }

    public bool TryGetNode(ref Key key, ref IReadOnlyNode node)
    {
        lock (_gate)
        {
            if (!_nodes.TryGetValue(key.m_key, out var n)) return false;
            node = n;
            return true;
        }
    }

    /// Sets the value of the node at path under the top node (made with flags when missing and
    /// SetFlags.Create is given; else the key returned is 0) and calls what waits for it.
    public Key Set(ref Il2CppSystem.ReadOnlySpan<char> path, TypedValue value, NodeFlags flags, SetFlags setFlags)
        => SetAt(Root, path?.ToString() ?? "", value, flags, setFlags);

    /// Removes a node with everything under it; callbacks waiting there are dropped.
    public void Remove(ref Key key)
    {
        lock (_gate)
        {
            if (!_nodes.TryGetValue(key.m_key, out var n)) return;
            if (n == _root) throw new InvalidOperationException("the top node can't be removed");
            var up = n.Up;
            Unlink(n);
            Release(up);
        }
    }

    // --- for the host that lays out the game's data ------------------------------------------

    /// Adds a new child node (another may have the same name) with a value; returns its key.
    public Key Add(Key parent, string name, TypedValue value = null, NodeFlags flags = NodeFlags.None)
    {
        lock (_gate) return Make(Find(parent), name, flags, value).Key;
    }

    /// Sets the value at path under parent, making the nodes on the way (SetFlags.Create), and calls
    /// what waits for it. Returns the node's key, or 0 when it is missing and not to be made.
    public Key SetAt(Key parent, string path, TypedValue value, NodeFlags flags = NodeFlags.None, SetFlags setFlags = SetFlags.Create)
    {
        List<(Watch, Key)> due;
        Node n;
        lock (_gate)
        {
            n = Find(parent);
            var parts = Parts(path).ToList();
            for (int i = 0; i < parts.Count; i++)
            {
                var c = n.Child(parts[i]);
                if (c == null)
                {
                    if (!setFlags.HasFlag(SetFlags.Create)) return default;
                    // the last node is made with its value, as its key may tell the person it holds
                    c = Make(n, parts[i], flags, i == parts.Count - 1 ? value : null);
                }
                n = c;
            }
            n.Flags = flags;
            n.Value = value;
            due = Due(n);
        }
        Fire(due, n);
        return n.Key;
    }

    /// The key of the node at path under parent, or 0.
    public Key Resolve(Key parent, string path)
    {
        lock (_gate)
        {
            if (!_nodes.TryGetValue(parent.m_key, out var n)) return default;
            foreach (var part in Parts(path)) if ((n = n?.Child(part)) == null) return default;
            return n.Key;
        }
    }

    /// Like BindOneShot, but cb stays and is called on every value set, until Unbind.
    public Key Bind(Key key, string path, Il2CppSystem.Object owner, ValueChangedCallback cb)
        => Bind(key, path, owner, cb, oneShot: false);

    /// Drops every callback the owner has bound.
    public void Unbind(Il2CppSystem.Object owner)
    {
        lock (_gate)
            foreach (var n in _nodes.Values.ToList())
                if (n.Watches.RemoveAll(w => w.Owner != null && w.Owner == owner) > 0) Release(n);
    }

    // --- the graph ---------------------------------------------------------------------------

    private Key Bind(Key key, string path, Il2CppSystem.Object owner, ValueChangedCallback cb, bool oneShot)
    {
        if (cb == null) throw new ArgumentNullException(nameof(cb));
        Node n;
        lock (_gate)
        {
            n = Find(key);
            foreach (var part in Parts(path))
                n = n.Child(part) ?? Make(n, part, NodeFlags.RemoveWhenUnused, PropertyOf(n.Value, part));
            if (n.Value == null || !oneShot) n.Watches.Add(new Watch { Cb = cb, Owner = owner, OneShot = oneShot });
        }
        if (n.Value != null)
        {
            Call(cb, n.Key, n.Value);
            if (oneShot) lock (_gate) Release(n);
        }
        return n.Key;
    }

    private Node Find(Key key) =>
        _nodes.TryGetValue(key.m_key, out var n) ? n : throw new KeyNotFoundException($"no binding node 0x{key.m_key:X}");

    private static IEnumerable<string> Parts(string path) =>
        (path ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// A named property of the record or interop object a value holds, or null.
    private static TypedValue PropertyOf(TypedValue value, string name)
    {
        var obj = (value as ReferenceTypedValue)?.m_value;
        if (obj == null || !PropertyIdentifierSet.Instance.TryGetId(name, out uint id)) return null;
        if (obj is Record rec) return rec.TryGetValue(id, out var v) ? v : null;
        if (obj is InteropReference ir) return ir.GetProperty(id);
        return null;
    }

    private Node Make(Node parent, string name, NodeFlags flags, TypedValue value = null)
    {
        var n = new Node { Name = name ?? "", Key = new Key(NewKey(value)), Flags = flags, Value = value, Up = parent };
        _nodes[n.Key.m_key] = n;
        if (parent != null)
        {
            n.Prev = parent.Last;
            if (parent.Last != null) parent.Last.Next = n; else parent.First = n;
            parent.Last = n;
            parent.Count++;
        }
        return n;
    }

    /// A new node's key: its number, or for a node made holding a person's reference, the address of
    /// the person's record in the game's memory while no other node has that key.
    private ulong NewKey(TypedValue value)
    {
        ++_nextKey;
        ulong at = (value as ReferenceTypedValue)?.m_value is FM.UI.PersonReference p ? (ulong)StandIn.Screens.PersonFields.PersonAt(p.m_index) : 0;
        return at != 0 && !_nodes.ContainsKey(at) ? at : _nextKey;
    }

    /// Takes a node and its subtree out of the graph.
    private void Unlink(Node n)
    {
        for (var c = n.First; c != null; c = c.Next) Forget(c);
        _nodes.Remove(n.Key.m_key);
        n.Watches.Clear();
        var p = n.Up;
        if (p == null) return;
        if (n.Prev != null) n.Prev.Next = n.Next; else p.First = n.Next;
        if (n.Next != null) n.Next.Prev = n.Prev; else p.Last = n.Prev;
        p.Count--;
        n.Up = n.Prev = n.Next = null;
    }

    private void Forget(Node n)
    {
        for (var c = n.First; c != null; c = c.Next) Forget(c);
        _nodes.Remove(n.Key.m_key);
        n.Watches.Clear();
    }

    /// Removes nodes marked RemoveWhenUnused from here up while nothing waits on or under them.
    private void Release(Node n)
    {
        while (n != null && n != _root && n.Flags.HasFlag(NodeFlags.RemoveWhenUnused)
               && n.Watches.Count == 0 && n.Count == 0 && _nodes.ContainsKey(n.Key.m_key))
        {
            var up = n.Up;
            Unlink(n);
            n = up;
        }
    }

    /// The callbacks a new value on n is due to: one-shots are taken off the node.
    private static List<(Watch, Key)> Due(Node n)
    {
        var due = new List<(Watch, Key)>();
        if (n.Value == null) return due;
        foreach (var w in n.Watches) due.Add((w, n.Key));
        n.Watches.RemoveAll(w => w.OneShot);
        return due;
    }

    private void Fire(List<(Watch W, Key K)> due, Node n)
    {
        foreach (var (w, k) in due) Call(w.Cb, k, n.Value);
        if (due.Any(d => d.W.OneShot)) lock (_gate) Release(n);
    }

    private static void Call(ValueChangedCallback cb, Key key, TypedValue value)
    {
        try { cb.Invoke(key, value); }
        catch (Exception e) { Console.Error.WriteLine($"binding callback on 0x{key.m_key:X}: {(e.InnerException ?? e).Message}"); }
    }

    private static bool Same(ValueChangedCallback a, ValueChangedCallback b) =>
        ReferenceEquals(a, b) || (a != null && b != null && Equals(a.Managed, b.Managed));
}

/// The game's binding subsystem: the one binding graph, got through GameSubsystems.
public class BindingSubsystem : Bindings, IGameSubsystem
{
    public BindingSubsystem() { }
}

/*
 * Reads and writes the game's binding value graph for diagnostics. Nodes are fetched by ulong key
 * from the BindingSubsystem. Describe, PersonIndexUnder and AncestorWithChild walk their Parent,
 * FirstChild and NextSibling links. NodeObject unwraps a node's ReferenceTypedValue to the object
 * it holds, and Interop and InteropSet then inspect or change that object. Interop reaches the
 * game's internal property lookups by reflection on the managed wrapper type that ManagedType
 * finds, and DescribeValue turns any TypedValue into a short string. Most runtime reads sit in
 * their own try/catch, so one failing node or field yields a marker string instead of aborting the
 * report.
 */
using FM.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using SI.Bindable.Reference.Core;
using SI.Core;
using SI.Interop;

namespace FmLlm;

/// Probe helpers for the BindingSubsystem value graph.
internal static class BindingProbe
{
    /// The binding subsystem.
    private static Bindings B() => SI.Core.GameSubsystems.Get<BindingSubsystem>();

    /// Describe a TypedValue's runtime flavour so we can pull a readable string out.
    public static string DescribeValue(TypedValue v)
    {
        // Null in gives null out, not a string.
        if (v == null) return null;
        string il2t;
        // The type name is read first so every later path, including the error path, can prefix
        // it; "?" if even that fails.
        try { il2t = v.GetIl2CppType().Name; } catch { il2t = "?"; }
        try
        {
            // A node value may be a ReferenceTypedValue holding an object; unwrap it instead of
            // stopping at the wrapper.
            var rtv = ((Il2CppObjectBase)v).TryCast<ReferenceTypedValue>();
            if (rtv != null)
            {
                var inner = rtv.m_value;
                // A wrapper holding nothing reads as "<wrapper type>: null".
                if (inner == null) return il2t + ": null";
                string itype;
                try { itype = inner.GetIl2CppType().FullName; } catch { itype = "?"; }
                string s;
                // The plain ToString text is used only when the held object is not a record
                // reference.
                try { s = inner.ToString(); } catch { s = "?"; }
                // A record reference is described by its index, type and data.
                var rec = ((Il2CppObjectBase)inner).TryCast<DatabaseRecordReference>();
                if (rec != null)
                {
                    string extra = "";
                    // Each field has its own try, so a failing property drops only that field from
                    // a string like "[type] index=… type=… data1=0x…".
                    try { extra += $" index={rec.m_index}"; } catch { }
                    try { extra += $" type={rec.Type}"; } catch { }
                    try { extra += $" data1=0x{rec.Data1:X}"; } catch { }
                    return $"{il2t}: [{itype}]{extra}";
                }
                return $"{il2t}: [{itype}] {s}";
            }
            var nv = ((Il2CppObjectBase)v).TryCast<NumericTypedValue>();
            if (nv != null)
            {
                // Numeric values are printed through AsString with a "num " prefix.
                try { return "num " + v.AsString(); } catch { return "num ?"; }
            }
        }
        catch (System.Exception e) { return il2t + ": <" + e.Message + ">"; }
        // Any other flavour falls back to its own ToString.
        try { return il2t + ": " + v.ToString(); } catch { return il2t; }
    }

    /// <summary>
    /// Misses are cached as null too, so a name that no assembly defines is not searched again.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Type> TypeCache =
        new System.Collections.Generic.Dictionary<string, System.Type>();

    /// The managed twin of an il2cpp type name, searched across loaded assemblies (cached).
    private static System.Type ManagedType(string fullName)
    {
        if (TypeCache.TryGetValue(fullName, out var t)) return t;
        foreach (var asm in System.AppDomain.CurrentDomain.GetAssemblies())
        {
            // An assembly that throws on lookup is treated as not defining the type; the first one
            // that does define it wins.
            try { t = asm.GetType(fullName); } catch { t = null; }
            if (t != null) break;
        }
        TypeCache[fullName] = t;
        return t;
    }

    /// The interop property's descriptive name via the il2cpp registry.
    public static string PropName(uint id)
    {
        // Returns "" when the registry or the info is absent, and the exception message in angle
        // brackets if the lookup throws.
        try { return IdentifierSet<PropertyIdentifierSet, PropertyID, PropertyIDInfo>.Instance?.GetInfo(id)?.TryCast<IdentifierInfo>()?.Name ?? ""; }
        catch (System.Exception e) { return "<" + e.Message + ">"; }
    }

    /// The raw il2cpp object a node holds, or null.
    public static Il2CppSystem.Object NodeObject(ulong k)
    {
        var bindings = B();
        var key = new Bindings.Key(k);
        // B() may return null, so the ?. yields a null node rather than throwing.
        var node = bindings?.GetNode(ref key);
        if (node == null) return null;
        // Null as well when the node's value is not a ReferenceTypedValue.
        return node.Value?.TryCast<ReferenceTypedValue>()?.m_value;
    }

    /// The properties of an interop reference or record: id, description, value kind and value.
    public static System.Collections.Generic.Dictionary<string, object> Interop(ulong k)
    {
        var o = NodeObject(k);
        if (o == null) return new System.Collections.Generic.Dictionary<string, object> { ["error"] = "node has no object" };
        string fullname;
        try { fullname = o.GetIl2CppType().FullName; } catch { fullname = "?"; }
        var result = new System.Collections.Generic.Dictionary<string, object> { ["type"] = fullname };
        // When no managed twin exists, inst stays null, the interop property list is skipped, Desc
        // falls back to PropName and Kind returns "".
        var mt = ManagedType(fullname);
        object inst = null;
        // The wrapper is built from the raw il2cpp pointer, so reflection calls below run on the
        // live game object.
        try { if (mt != null) inst = System.Activator.CreateInstance(mt, (nint)o.Pointer); }
        catch (System.Exception e) { result["ctorError"] = e.Message; }
        // The game's own property lookups, called via reflection on the managed twin.
        string Desc(uint id)
        {
            string d = "";
            // An empty or failed description falls back to the registry name.
            try { d = mt?.GetMethod("GetPropertyDescriptionInternal")?.Invoke(inst, new object[] { id }) as string ?? ""; } catch { }
            return d.Length > 0 ? d : PropName(id);
        }
        string Kind(uint id)
        {
            try
            {
                // The returned descriptor's Kind, Type and IsList are read by reflection, giving
                // text like "<kind> <type full name> list".
                var vt = mt?.GetMethod("GetPropertyTypeInternal")?.Invoke(inst, new object[] { id });
                if (vt == null) return "";
                var kind = vt.GetType().GetProperty("Kind")?.GetValue(vt)?.ToString();
                string t = "";
                try { t = (vt.GetType().GetProperty("Type")?.GetValue(vt) as Il2CppSystem.Type)?.FullName ?? ""; } catch { }
                var list = vt.GetType().GetProperty("IsList")?.GetValue(vt);
                // Only a boxed true appends " list"; null or false add nothing.
                return kind + " " + t + (list is true ? " list" : "");
            }
            catch (System.Exception e) { return "<" + e.Message + ">"; }
        }
        var props = new System.Collections.Generic.List<object>();
        // Interop fields: enumerate the class's own properties.
        var ir = o.TryCast<InteropReference>();
        if (ir != null && mt != null)
        {
            // The il2cpp list is filled in place by GetPropertiesInternal. If that call throws,
            // the error is recorded and the loop walks whatever the list holds, possibly nothing.
            var ids = new Il2CppSystem.Collections.Generic.List<PropertyID>();
            try { mt.GetMethod("GetPropertiesInternal")?.Invoke(inst, new object[] { ids }); }
            catch (System.Exception e) { result["propsError"] = e.InnerException?.Message ?? e.Message; }
            for (int i = 0; i < ids.Count; i++)
            {
                uint id = ids[i].ID;
                int v = 0; bool ok = false;
                // Values are read as int; a failed read gives a null value instead of 0.
                try { ok = ir.TryGetValue(id, ref v); } catch { }
                props.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    ["id"] = id.ToString("X"), ["desc"] = Desc(id), ["kind"] = Kind(id), ["value"] = ok ? v : null,
                });
            }
        }
        // Record fields: the record's own value table.
        var rec = o.TryCast<Record>();
        if (rec != null)
        {
            try
            {
                // The record is viewed as its table of property id to TypedValue and each entry
                // becomes one row.
                var e = ((Il2CppSystem.Collections.Generic.Dictionary<uint, TypedValue>)rec).GetEnumerator();
                while (e.MoveNext())
                {
                    var kv = e.Current;
                    string val;
                    try { val = DescribeValue(kv.Value); } catch { val = "?"; }
                    props.Add(new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["id"] = kv.Key.ToString("X"), ["desc"] = Desc(kv.Key), ["kind"] = Kind(kv.Key), ["value"] = val,
                    });
                }
            }
            catch (System.Exception e) { result["recordError"] = e.Message; }
        }
        result["properties"] = props;
        return result;
    }

    /// Write an interop value through the game's own SetValue accessor and report the value
    /// before and after.
    public static string InteropSet(ulong k, uint prop, int value)
    {
        // Returns a message string rather than throwing when the node holds no interop reference.
        var o = NodeObject(k);
        var ir = o?.TryCast<InteropReference>();
        if (ir == null) return "node is not an interop reference";
        int before = 0; bool had = ir.TryGetValue(prop, ref before);
        // SetValue has no try of its own, so its exceptions reach the caller.
        ir.SetValue(prop, value);
        int after = 0; bool has = ir.TryGetValue(prop, ref after);
        // For example "prop 1A: 3 -> 5"; "?" marks a side whose read failed.
        return $"prop {prop:X}: {(had ? before.ToString() : "?")} -> {(has ? after.ToString() : "?")}";
    }

    /// The database index of the first PersonReference found under a node, or -1.
    public static int PersonIndexUnder(ulong rootKey, out string via)
    {
        via = "";
        var bindings = B();
        if (bindings == null) { via = "no BindingSubsystem"; return -1; }
        var key = new Bindings.Key(rootKey);
        var root = bindings.GetNode(ref key);
        if (root == null) { via = "no node"; return -1; }
        // Breadth-first down to two levels below the root, visiting at most 400 nodes.
        var queue = new System.Collections.Generic.Queue<(IReadOnlyNode, int)>();
        queue.Enqueue((root, 0));
        // The budget counts dequeued nodes, so at most 400 are examined. Nodes are visited level
        // by level, so a match nearer the root wins.
        int budget = 400;
        while (queue.Count > 0 && budget-- > 0)
        {
            var (n, depth) = queue.Dequeue();
            try
            {
                // A node matches only if its value unwraps to a PersonReference; any error while
                // reading it counts as no match.
                if (n.Value?.TryCast<ReferenceTypedValue>()?.m_value?.TryCast<PersonReference>() is PersonReference pr)
                {
                    via = "node " + n.Name;
                    return pr.m_index;
                }
            }
            catch { }
            // Depth 0 is the root, so children go in only from depths 0 and 1, stopping at
            // grandchildren.
            if (depth < 2)
                try { for (var c = n.FirstChild; c != null; c = c.NextSibling) queue.Enqueue((c, depth + 1)); }
                catch { }
        }
        via = "no PersonReference under root";
        return -1;
    }

    /// Climb from a node to its nearest ancestor (self first) that has a child named
    /// `childName`; 0 if there is none within maxUp levels.
    public static ulong AncestorWithChild(ulong k, string childName, int maxUp = 8)
    {
        var bindings = B();
        if (bindings == null) return 0;
        var key = new Bindings.Key(k);
        var node = bindings.GetNode(ref key);
        // up runs from 0 to maxUp inclusive, so the default checks the node and 8 ancestors. A
        // null node ends the climb early.
        for (int up = 0; node != null && up <= maxUp; up++, node = node.Parent)
        {
            try
            {
                for (var c = node.FirstChild; c != null; c = c.NextSibling)
                    if (c.Name == childName) return node.Key.m_key;
            }
            catch { return 0; }
        }
        return 0;
    }

    /// Walk a subtree by binding Key. up climbs to an ancestor first.
    public static System.Collections.Generic.Dictionary<string, object> Describe(ulong k, int childLimit, int up = 0)
    {
        var bindings = B();
        if (bindings == null) return new System.Collections.Generic.Dictionary<string, object> { ["error"] = "no BindingSubsystem" };
        var key = new Bindings.Key(k);
        var node = bindings.GetNode(ref key);
        if (node == null) return new System.Collections.Generic.Dictionary<string, object> { ["error"] = "no node for key" };
        // The climb stops silently at the root when there are fewer than `up` ancestors.
        for (int i = 0; i < up && node.Parent != null; i++) node = node.Parent;

        var path = new System.Collections.Generic.List<string>();
        try
        {
            var cur = node;
            // Names are inserted at the front so the path reads root first; at most 40 names are
            // kept.
            while (cur != null && path.Count < 40)
            {
                path.Insert(0, cur.Name ?? "?");
                cur = cur.Parent;
            }
        }
        catch (System.Exception e) { path.Add("<" + e.Message + ">"); }

        var childrenInfo = new System.Collections.Generic.List<object>();
        try
        {
            int n = 0;
            // A childLimit of zero or less lists no children.
            for (var c = node.FirstChild; c != null && n < childLimit; c = c.NextSibling, n++)
            {
                string cval;
                try { cval = DescribeValue(c.Value); } catch (System.Exception e) { cval = "<" + e.Message + ">"; }
                childrenInfo.Add(new System.Collections.Generic.Dictionary<string, object>
                {
                    ["name"] = c.Name, ["key"] = c.Key.m_key.ToString("X"),
                    ["value"] = cval, ["children"] = c.ChildCount,
                });
            }
        }
        catch (System.Exception e) { childrenInfo.Add("<" + e.Message + ">"); }

        string val;
        try { val = DescribeValue(node.Value); } catch (System.Exception e) { val = "<" + e.Message + ">"; }
        return new System.Collections.Generic.Dictionary<string, object>
        {
            ["path"] = string.Join("/", path), ["name"] = node.Name,
            ["key"] = node.Key.m_key.ToString("X"), ["value"] = val,
            ["children"] = node.ChildCount, ["first_children"] = childrenInfo,
        };
    }
}

/*
 * Maps relative addresses inside GameAssembly.dll back to the il2cpp method whose code contains
 * them. The first Resolve call takes the lock and runs Build, which walks every assembly, class
 * and method the runtime lists into two parallel arrays of start offsets and names sorted by
 * start. Build runs only while _starts is null, so later calls reuse the table. Resolve parses
 * each hex input and binary-searches the starts for the nearest one at or below it. It reports
 * that method, the offset into it and the next start, so a caller can judge whether the address
 * really falls inside it.
 */
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace FmLlm;

internal static partial class AddrMap
{
    /// <summary>
    /// Held for the whole of Resolve so the lazy Build runs once and no caller reads the arrays
    /// while they are being filled.
    /// </summary>
    private static readonly object Lock = new();
    /// <summary>
    /// Offsets from the module base, ascending and unique because they are the keys of a
    /// SortedDictionary; null until Build runs.
    /// </summary>
    private static ulong[] _starts;
    private static string[] _names;  // parallel to _starts, sorted by start

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string name);

    /// <summary>
    /// The module handle of a loaded DLL is its load address; 0 when GameAssembly.dll is not
    /// loaded. It is read afresh on each access.
    /// </summary>
    public static ulong Base => (ulong)GetModuleHandleW("GameAssembly.dll");

    /// <summary>
    /// A null pointer becomes "" instead of null, so the name concatenations in Build never see
    /// null.
    /// </summary>
    private static string Str(nint p) => p == nint.Zero ? "" : Marshal.PtrToStringAnsi(p) ?? "";

    /// The outermost il2cpp declaring class of `klass`.
    private static nint OuterMost(nint klass)
    {
        // For A nested in B nested in C, the loop steps A→B→C and returns C, since C has no
        // declaring type.
        var cur = klass;
        while (true)
        {
            var next = IL2CPP.il2cpp_class_get_declaring_type(cur);
            if (next == nint.Zero) return cur;
            cur = next;
        }
    }

    /// <summary>
    /// Fills the table from the il2cpp runtime: every method of every class of every assembly in the
    /// domain, named "Namespace.Outer/Class::Method", keyed by its code pointer (the first word of the
    /// method info) less the GameAssembly.dll base. Methods without code (or with code below the
    /// module) are left out; where several share one start, the first met keeps it.
    /// </summary>
    private static void Build()
    {
        // With a zero base the outer loop condition fails at once and the table stays empty, so
        // Resolve reports 0 methods and a null method for every address.
        var gaBase = Base;
        var table = new System.Collections.Generic.SortedDictionary<ulong, string>();
        uint count = 0;
        // count is filled by ref; the result is a native array of assembly pointers, read one
        // pointer-size slot at a time.
        var assemblies = IL2CPP.il2cpp_domain_get_assemblies(IL2CPP.il2cpp_domain_get(), ref count);
        for (int a = 0; a < count && gaBase != 0; a++)
        {
            var image = IL2CPP.il2cpp_assembly_get_image(Marshal.ReadIntPtr(assemblies, a * nint.Size));
            uint classes = IL2CPP.il2cpp_image_get_class_count(image);
            for (uint c = 0; c < classes; c++)
            {
                var klass = IL2CPP.il2cpp_image_get_class(image, c);
                var outer = OuterMost(klass);
                var ns = Str(IL2CPP.il2cpp_class_get_namespace(outer));
                // Only the outermost class and the class itself appear: Inner in Outer in
                // namespace N gives "N.Outer/Inner", and for A in B in C the middle level B is
                // dropped, giving "N.C/A".
                var cls = (ns.Length > 0 ? ns + "." : "") + (outer != klass ? Str(IL2CPP.il2cpp_class_get_name(outer)) + "/" : "") + Str(IL2CPP.il2cpp_class_get_name(klass));
                nint iter = nint.Zero, method;
                // iter is an opaque cursor that starts at zero and is advanced by the runtime; a
                // zero return ends the list.
                while ((method = IL2CPP.il2cpp_class_get_methods(klass, ref iter)) != nint.Zero)
                {
                    var code = (ulong)Marshal.ReadIntPtr(method);   // the method info starts with its code pointer
                    if (code <= gaBase) continue;
                    table.TryAdd(code - gaBase, cls + "::" + Str(IL2CPP.il2cpp_method_get_name(method)));
                }
            }
        }
        // Both arrays come from the same sorted dictionary, so index i in one matches index i in
        // the other.
        _starts = System.Linq.Enumerable.ToArray(table.Keys);
        _names = System.Linq.Enumerable.ToArray(table.Values);
    }

    /// <summary>
    /// The result holds the table size, the base in hex, the build time, and one row per non-blank
    /// input. buildSeconds is near zero once the table exists, because the stopwatch then times no
    /// Build.
    /// </summary>
    public static System.Collections.Generic.Dictionary<string, object> Resolve(
        System.Collections.Generic.IEnumerable<string> rvas)
    {
        lock (Lock)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (_starts == null) Build();
            var result = new System.Collections.Generic.Dictionary<string, object>
            {
                ["methods"] = _starts.Length,
                ["base"] = Base.ToString("X"),
                ["buildSeconds"] = System.Math.Round(sw.Elapsed.TotalSeconds, 2),
            };
            var resolved = new System.Collections.Generic.List<object>();
            foreach (var raw in rvas)
            {
                // "0x1A2B" and " 1a2b " both become a bare hex string here.
                var k = raw.Trim().Replace("0x", "").Replace("0X", "");
                // Blank entries are skipped and produce no row.
                if (k.Length == 0) continue;
                ulong rva;
                // Non-hex text, or more than 16 hex digits, throws here and yields a "not hex" row
                // that echoes the raw input.
                try { rva = System.Convert.ToUInt64(k, 16); }
                catch
                {
                    resolved.Add(new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["rva"] = raw, ["error"] = "not hex",
                    });
                    continue;
                }
                var idx = System.Array.BinarySearch(_starts, rva);
                // With starts [0x100, 0x200] and rva 0x250, BinarySearch returns ~2; ~~2 - 1 = 1
                // gives the method at 0x200, offset +0x50, nextStart null. An exact hit on 0x200
                // also gives index 1, with offset +0x0.
                if (idx < 0) idx = ~idx - 1;  // the method containing rva starts before it
                // An rva below the first start, for example 0x50, gives ~0, which becomes -1, so
                // no method is named.
                if (idx < 0)
                    resolved.Add(new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["rva"] = k, ["method"] = null,
                    });
                else
                    resolved.Add(new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["rva"] = k,
                        ["method"] = _names[idx],
                        ["start"] = _starts[idx].ToString("X"),
                        ["offset"] = "+0x" + (rva - _starts[idx]).ToString("X"),
                        ["nextStart"] = idx + 1 < _starts.Length ? _starts[idx + 1].ToString("X") : null,
                    });
            }
            result["resolved"] = resolved;
            return result;
        }
    }
}

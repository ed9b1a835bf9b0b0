// Stand-in for the il2cpp runtime's reflection calls (domain → assemblies → images → classes →
// methods). The stand-in game's managed assemblies play the runtime's; a method is a small native
// block whose first word is its code pointer (as il2cpp's MethodInfo), then its name (UTF-8) and
// class. Code pointers lie in the code section of the mapped GameAssembly.dll, 16 bytes apiece in a
// fixed order (types, then methods, by metadata token); abstract and open generic methods have none.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime;

public static partial class IL2CPP
{
    private static readonly string[] DomainAssemblies = { "SI.Game", "UnityEngine" };
    private static readonly object DomainLock = new();
    private static IntPtr _domain, _assemblies;
    private static int _assemblyCount;
    private static readonly Dictionary<IntPtr, Type[]> ImageClasses = new();
    private static readonly Dictionary<IntPtr, IntPtr[]> ClassMethods = new();
    private static readonly Dictionary<string, IntPtr> NativeNames = new();

    public static IntPtr il2cpp_domain_get()
    {
        lock (DomainLock)
        {
            if (_domain == IntPtr.Zero) MakeDomain();
            return _domain;
        }
    }

    /// The domain's assemblies: a native array of assembly pointers, its length in size.
    public static IntPtr il2cpp_domain_get_assemblies(IntPtr domain, ref uint size)
    {
        il2cpp_domain_get();
        size = (uint)_assemblyCount;
        return _assemblies;
    }

    public static IntPtr il2cpp_assembly_get_image(IntPtr assembly) => Marshal.ReadIntPtr(assembly);

    public static uint il2cpp_image_get_class_count(IntPtr image)
    {
        lock (DomainLock) return ImageClasses.TryGetValue(image, out var t) ? (uint)t.Length : 0;
    }

    public static IntPtr il2cpp_image_get_class(IntPtr image, uint index)
    {
        lock (DomainLock) return ImageClasses.TryGetValue(image, out var t) && index < t.Length ? ClassPointer(t[index]) : IntPtr.Zero;
    }

    /// The class's methods one by one: iter starts at zero; zero is returned after the last.
    public static IntPtr il2cpp_class_get_methods(IntPtr klass, ref IntPtr iter)
    {
        lock (DomainLock)
        {
            if (!ClassMethods.TryGetValue(klass, out var ms) || (long)iter >= ms.Length) return IntPtr.Zero;
            var m = ms[(long)iter];
            iter = (IntPtr)((long)iter + 1);
            return m;
        }
    }

    public static IntPtr il2cpp_method_get_name(IntPtr method) => Marshal.ReadIntPtr(method, IntPtr.Size);

    public static IntPtr il2cpp_class_get_name(IntPtr klass) => ClassType(klass) is { } t ? NativeName(t.Name) : IntPtr.Zero;

    /// A nested class has no namespace of its own, as in il2cpp.
    public static IntPtr il2cpp_class_get_namespace(IntPtr klass)
        => ClassType(klass) is { } t ? NativeName(t.DeclaringType != null ? "" : t.Namespace ?? "") : IntPtr.Zero;

    private static IntPtr NativeName(string s)
    {
        lock (NativeNames)
        {
            if (!NativeNames.TryGetValue(s, out var p)) NativeNames[s] = p = Marshal.StringToCoTaskMemUTF8(s);
            return p;
        }
    }

    private static void MakeDomain()
    {
        var (code, codeSize) = CodeSection();
        long next = 0;
        var images = new List<IntPtr>();
        foreach (var name in DomainAssemblies)
        {
            Assembly asm;
            try { asm = Assembly.Load(name); } catch (FileNotFoundException) { continue; }
            Type[] types;
            try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            types = types.OrderBy(t => t.MetadataToken).ToArray();
            var image = Marshal.AllocHGlobal(16);
            ImageClasses[image] = types;
            foreach (var t in types)
            {
                const BindingFlags all = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
                var methods = t.GetMethods(all).Cast<MethodBase>().Concat(t.GetConstructors(all)).OrderBy(m => m.MetadataToken).ToArray();
                var infos = new IntPtr[methods.Length];
                for (int i = 0; i < methods.Length; i++)
                {
                    var m = methods[i];
                    long ptr = 0;
                    if (!m.IsAbstract && !m.ContainsGenericParameters && code != 0 && 16 * (next + 1) <= codeSize) ptr = code + 16 * next++;
                    var info = Marshal.AllocHGlobal(3 * IntPtr.Size);
                    Marshal.WriteIntPtr(info, (IntPtr)ptr);
                    Marshal.WriteIntPtr(info, IntPtr.Size, NativeName(m.Name));
                    Marshal.WriteIntPtr(info, 2 * IntPtr.Size, ClassPointer(t));
                    infos[i] = info;
                }
                ClassMethods[ClassPointer(t)] = infos;
            }
            var assembly = Marshal.AllocHGlobal(16);
            Marshal.WriteIntPtr(assembly, image);
            images.Add(assembly);
        }
        _assemblies = Marshal.AllocHGlobal(Math.Max(1, images.Count) * IntPtr.Size);
        for (int i = 0; i < images.Count; i++) Marshal.WriteIntPtr(_assemblies, i * IntPtr.Size, images[i]);
        _assemblyCount = images.Count;
        _domain = Marshal.AllocHGlobal(16);
    }

    /// Start and size of GameAssembly.dll's code (BaseOfCode and SizeOfCode of its PE header); 0 when
    /// the module is not mapped.
    private static (long start, long size) CodeSection()
    {
        foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
        {
            if (!m.ModuleName.Equals("GameAssembly.dll", StringComparison.OrdinalIgnoreCase)) continue;
            var b = m.BaseAddress;
            var opt = b + Marshal.ReadInt32(b, 0x3C) + 24;
            return ((long)b + Marshal.ReadInt32(opt, 20), Marshal.ReadInt32(opt, 4));
        }
        return (0, 0);
    }
}

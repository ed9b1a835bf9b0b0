// Stand-in for Il2CppInterop.Runtime.IL2CPP, the calls into the game's runtime. Classes are known
// by a pointer per managed type (ClassPointer), a small native block so the address is real and
// never reused; strings are the Il2CppSystem.String objects behind their pointers.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime;

public static partial class IL2CPP
{
    private static readonly Dictionary<Type, IntPtr> ClassByType = new();
    private static readonly Dictionary<IntPtr, Type> TypeByClass = new();

    /// The class pointer standing for a managed type (made on first ask, kept for the process).
    public static unsafe IntPtr ClassPointer(Type type)
    {
        lock (ClassByType)
        {
            if (ClassByType.TryGetValue(type, out var p)) return p;
            p = (IntPtr)NativeMemory.AllocZeroed(64);
            ClassByType[type] = p;
            TypeByClass[p] = type;
            return p;
        }
    }

    /// The managed type a class pointer stands for, or null.
    public static Type ClassType(IntPtr klass)
    {
        lock (ClassByType) return TypeByClass.TryGetValue(klass, out var t) ? t : null;
    }

    /// The class that declares (nests) this one, or zero for a top-level class.
    public static IntPtr il2cpp_class_get_declaring_type(IntPtr klass)
        => ClassType(klass)?.DeclaringType is { } outer ? ClassPointer(outer) : IntPtr.Zero;

    /// The text of the string object at this pointer; null for a null pointer.
    public static string Il2CppStringToManaged(IntPtr il2CppString)
    {
        if (il2CppString == IntPtr.Zero) return null;
        return Il2CppObjectBase.FromPointer(il2CppString) is Il2CppSystem.String s
            ? s.Value
            : throw new ArgumentException($"No string object at 0x{il2CppString:X}");
    }
}

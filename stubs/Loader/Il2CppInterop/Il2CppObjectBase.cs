// Stand-in for Il2CppInterop.Runtime's Il2CppObjectBase: the managed face of an object of the
// game's native runtime. There is no native runtime here, so Pointer is a made-up address, unique
// per object, that stands for the object's identity (the plugin uses it as a key and compares it).
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    private static long _next = 0x7F10_0000_0000;

    public IntPtr Pointer { get; }
    public bool WasCollected { get; protected set; }

    public Il2CppObjectBase(IntPtr pointer)
    {
        Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Add(ref _next, 0x40);
    }

    public T TryCast<T>() where T : class => this as T;

    public T Cast<T>() where T : class
        => this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");
}

// Stand-in for Il2CppInterop.Runtime's Il2CppObjectBase: the managed face of an object of the
// game's native runtime. There is no native runtime here, so Pointer is a made-up address, unique
// per object, that stands for the object's identity (the plugin uses it as a key and compares it).
// Objects are listed weakly by pointer, so a pointer leads back to its object (FromPointer).
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes;

public class Il2CppObjectBase
{
    private static long _next = 0x7F10_0000_0000;
    private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Live = new();
    private static int _pruneAt = 1024;

    public IntPtr Pointer { get; }
    public bool WasCollected { get; protected set; }

    public Il2CppObjectBase(IntPtr pointer)
    {
        Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Add(ref _next, 0x40);
        lock (Live)
        {
            if (Live.TryGetValue(Pointer, out var w) && w.TryGetTarget(out _)) return;
            Live[Pointer] = new WeakReference<Il2CppObjectBase>(this);
            if (Live.Count < _pruneAt) return;
            foreach (var k in Live.Where(p => !p.Value.TryGetTarget(out _)).Select(p => p.Key).ToList()) Live.Remove(k);
            _pruneAt = Math.Max(1024, Live.Count * 2);
        }
    }

    /// The live object first made with this pointer, or null.
    public static Il2CppObjectBase FromPointer(IntPtr pointer)
    {
        lock (Live) return Live.TryGetValue(pointer, out var w) && w.TryGetTarget(out var o) ? o : null;
    }

    public T TryCast<T>() where T : class => this as T;

    public T Cast<T>() where T : class
        => this as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");
}

// Stand-in for Il2CppInterop.Runtime.InteropTypes.Arrays: arrays of the game's runtime. A struct
// array lives in native memory laid out as the runtime lays it out (a header of four pointer-sized
// words, the last holding the length, then the elements), so element 0 is at Pointer + 4 * IntPtr.Size.
using System.Collections;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
{
    protected Il2CppArrayBase(IntPtr pointer) : base(pointer) { }

    public abstract int Length { get; }
    public abstract T this[int index] { get; set; }

    public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return this[i]; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    protected void Check(int index)
    {
        if ((uint)index >= (uint)Length) throw new IndexOutOfRangeException();
    }
}

public sealed unsafe class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
{
    private static readonly int Header = 4 * IntPtr.Size;

    public Il2CppStructArray(long size) : base(Alloc(size)) { }

    public Il2CppStructArray(T[] items) : this(items.Length)
    {
        items.AsSpan().CopyTo(new Span<T>(Data, items.Length));
    }

    public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);

    private static IntPtr Alloc(long size)
    {
        if (size < 0 || size > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(size));
        var p = (IntPtr)NativeMemory.AllocZeroed((nuint)(Header + size * sizeof(T)));
        *(long*)(p + 3 * IntPtr.Size) = size;
        return p;
    }

    private T* Data => (T*)(Pointer + Header);

    public override int Length => (int)*(long*)(Pointer + 3 * IntPtr.Size);

    public override T this[int index]
    {
        get { Check(index); return Data[index]; }
        set { Check(index); Data[index] = value; }
    }

    ~Il2CppStructArray() => NativeMemory.Free((void*)Pointer);
}

public sealed class Il2CppStringArray : Il2CppArrayBase<string>
{
    private readonly string[] _items;

    /// <summary>
    /// This string array keeps its items in a managed array, unlike Il2CppInterop's, which wraps a
    /// native array of the game's runtime; its Pointer is only the made-up address Il2CppObjectBase
    /// hands out.
    /// </summary>
    public Il2CppStringArray(long size) : base(IntPtr.Zero) { _items = new string[size]; }
    public Il2CppStringArray(string[] items) : base(IntPtr.Zero) { _items = (string[])items.Clone(); }

    public override int Length => _items.Length;

    public override string this[int index]
    {
        get { Check(index); return _items[index]; }
        set { Check(index); _items[index] = value; }
    }
}

// Stand-in for Il2CppSystem.ReadOnlySpan<T> and MemoryExtensions: a runtime value holding a copy
// of its elements (for chars, the text of the string it was made from).
namespace Il2CppSystem;

public sealed class ReadOnlySpan<T> : Object
{
    private readonly T[] _items;

    public ReadOnlySpan(T[] items) { _items = items ?? []; }

    public int Length => _items.Length;
    public T this[int index] => _items[index];
    public T[] ToArray() => (T[])_items.Clone();

    public override string ToString() => _items is char[] c ? new string(c) : base.ToString();
}

public static class MemoryExtensions
{
    public static ReadOnlySpan<char> AsSpan(string text) => new((text ?? "").ToCharArray());
}

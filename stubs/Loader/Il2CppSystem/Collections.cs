// Stand-in for Il2CppSystem.Collections.Generic List<T> and Dictionary<TKey, TValue>: runtime
// objects that hold their items in a managed list or dictionary and can be used as one.
using System.Collections;
using SCG = System.Collections.Generic;

namespace Il2CppSystem.Collections.Generic;

/// <summary>
/// Unlike Il2CppInterop's List&lt;T&gt;, which wraps a list living in the game's native runtime,
/// this stub keeps its items in a managed list, so nothing is shared with native code.
/// </summary>
public class List<T> : Object, SCG.IList<T>
{
    private readonly SCG.List<T> _items = new();

    public List() { }

    public int Count => _items.Count;
    public bool IsReadOnly => false;

    public T this[int index] { get => _items[index]; set => _items[index] = value; }

    public void Add(T item) => _items.Add(item);
    public void Insert(int index, T item) => _items.Insert(index, item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public bool Remove(T item) => _items.Remove(item);
    public void Clear() => _items.Clear();
    public bool Contains(T item) => _items.Contains(item);
    public int IndexOf(T item) => _items.IndexOf(item);
    public void CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);

    public SCG.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>
/// As with the list, the pairs live in a managed dictionary here, not in a native runtime
/// dictionary as in Il2CppInterop.
/// </summary>
public class Dictionary<TKey, TValue> : Object, SCG.IDictionary<TKey, TValue>
{
    private readonly SCG.Dictionary<TKey, TValue> _items = new();

    public Dictionary() { }

    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public SCG.ICollection<TKey> Keys => _items.Keys;
    public SCG.ICollection<TValue> Values => _items.Values;

    public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }

    public void Add(TKey key, TValue value) => _items.Add(key, value);
    public bool ContainsKey(TKey key) => _items.ContainsKey(key);
    public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
    public bool Remove(TKey key) => _items.Remove(key);
    public void Clear() => _items.Clear();

    void SCG.ICollection<SCG.KeyValuePair<TKey, TValue>>.Add(SCG.KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
    bool SCG.ICollection<SCG.KeyValuePair<TKey, TValue>>.Contains(SCG.KeyValuePair<TKey, TValue> item) => ((SCG.ICollection<SCG.KeyValuePair<TKey, TValue>>)_items).Contains(item);
    bool SCG.ICollection<SCG.KeyValuePair<TKey, TValue>>.Remove(SCG.KeyValuePair<TKey, TValue> item) => ((SCG.ICollection<SCG.KeyValuePair<TKey, TValue>>)_items).Remove(item);
    void SCG.ICollection<SCG.KeyValuePair<TKey, TValue>>.CopyTo(SCG.KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((SCG.ICollection<SCG.KeyValuePair<TKey, TValue>>)_items).CopyTo(array, arrayIndex);

    /// Walks the pairs: MoveNext, then Current.Key / Current.Value.
    public Enumerator GetEnumerator() => new(_items);
    SCG.IEnumerator<SCG.KeyValuePair<TKey, TValue>> SCG.IEnumerable<SCG.KeyValuePair<TKey, TValue>>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public sealed class Enumerator : SCG.IEnumerator<SCG.KeyValuePair<TKey, TValue>>
    {
        private SCG.Dictionary<TKey, TValue>.Enumerator _e;

        internal Enumerator(SCG.Dictionary<TKey, TValue> items) { _e = items.GetEnumerator(); }

        public SCG.KeyValuePair<TKey, TValue> Current => _e.Current;
        object IEnumerator.Current => Current;
        public bool MoveNext() => _e.MoveNext();
        public void Reset() => throw new NotSupportedException();
        public void Dispose() => _e.Dispose();
    }
}

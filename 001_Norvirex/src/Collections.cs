/*
 * Provides immutable list, set and map types that compare by contents, so two instances built
 * separately with equal elements are equal and hash alike. Each change method copies the backing
 * array, HashSet or Dictionary, applies the change to the copy and wraps the result in a new
 * instance, leaving the original untouched. VListExt adds conversions from any sequence, plus the
 * builder that lets collection expressions produce a VList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Norvirex;

/// An immutable list compared by its contents: every change returns a new list.
[System.Runtime.CompilerServices.CollectionBuilder(typeof(VListExt), nameof(VListExt.create))]
public sealed class VList<T> : IReadOnlyList<T>, IEquatable<VList<T>>
{
    /// <summary>
    /// Backing array; no member writes to it after construction, so every change goes through a
    /// fresh copy.
    /// </summary>
    readonly T[] items;

    public VList(IEnumerable<T> items)
    {
        // An array argument is stored as it is; any other sequence is copied into a new array.
        this.items = items as T[] ?? items.ToArray();
    }

    /// <summary>
    /// Used by the change methods and conversions, each of which passes an array it has just built
    /// or cloned.
    /// </summary>
    VList(T[] items, bool owned)
    {
        this.items = items;
    }

    public int Count => items.Length;
    public int count => items.Length;
    public bool isEmpty => items.Length == 0;

    public T this[int i] => items[i];

    /// <summary>
    /// On an empty list these return default, such as 0 for int, which can't be told apart from a
    /// stored default value.
    /// </summary>
    public T? first => items.Length == 0 ? default : items[0];
    public T? last => items.Length == 0 ? default : items[^1];

    public VList<T> Add(T item)
    {
        // Copies into an array one slot longer and fills the last slot, so [1, 2] with 3 becomes
        // [1, 2, 3].
        var a = new T[items.Length + 1];
        items.CopyTo(a, 0);
        a[^1] = item;
        return new VList<T>(a, true);
    }

    public VList<T> AddRange(IEnumerable<T> more) => new(items.Concat(more).ToArray(), true);

    /// <summary>
    /// An index outside 0..Count-1 throws from the array write.
    /// </summary>
    public VList<T> SetAt(int i, T item)
    {
        var a = (T[])items.Clone();
        a[i] = item;
        return new VList<T>(a, true);
    }

    /// <summary>
    /// Keeps every position but i, so an index outside the list leaves all elements in the copy.
    /// </summary>
    public VList<T> RemoveAt(int i) => new(items.Where((_, k) => k != i).ToArray(), true);

    /// <summary>
    /// List.Insert accepts i equal to Count, which appends, and throws for any larger or negative
    /// index.
    /// </summary>
    public VList<T> Insert(int i, T item)
    {
        var l = items.ToList();
        l.Insert(i, item);
        return new VList<T>(l.ToArray(), true);
    }

    public VList<T> Where2(Func<T, bool> keep) => new(items.Where(keep).ToArray(), true);

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

    /// <summary>
    /// Equal means the same length and pairwise-equal elements under the default comparer, so order
    /// matters and [1, 2] differs from [2, 1].
    /// </summary>
    public bool Equals(VList<T>? o)
    {
        if (o is null) return false;
        if (ReferenceEquals(this, o)) return true;
        if (o.items.Length != items.Length) return false;
        var cmp = EqualityComparer<T>.Default;
        for (var i = 0; i < items.Length; i++)
            if (!cmp.Equals(items[i], o.items[i])) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is VList<T> l && Equals(l);

    /// <summary>
    /// Adds the elements in order, matching Equals, so equal lists give equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var h = new HashCode();
        foreach (var v in items) h.Add(v);
        return h.ToHashCode();
    }

    /// <summary>
    /// Two nulls are equal, and null never equals a list.
    /// </summary>
    public static bool operator ==(VList<T>? a, VList<T>? b) => a is not null ? a.Equals(b) : b is null;
    public static bool operator !=(VList<T>? a, VList<T>? b) => !(a == b);

    public static implicit operator VList<T>(List<T> l) => new(l.ToArray(), true);
    /// <summary>
    /// The array is cloned, so later writes to the source array don't show in the list.
    /// </summary>
    public static implicit operator VList<T>(T[] a) => new((T[])a.Clone(), true);

    /// <summary>
    /// Prints the elements comma-separated in brackets, e.g. "[1, 2]".
    /// </summary>
    public override string ToString() => "[" + string.Join(", ", items) + "]";

    public static readonly VList<T> Empty = new(Array.Empty<T>());
}

/// An immutable set compared by its members.
public sealed class VSet<T> : IReadOnlyCollection<T>, IEquatable<VSet<T>>
{
    readonly HashSet<T> items;

    public VSet(IEnumerable<T> items)
    {
        // The HashSet drops duplicates under the default comparer, so {1, 1, 2} holds two members.
        this.items = new HashSet<T>(items);
    }

    public int Count => items.Count;

    public bool contains(T v) => items.Contains(v);
    public bool Contains(T v) => items.Contains(v);

    /// <summary>
    /// Rebuilds from the current members plus v, so adding an existing member yields an equal set.
    /// </summary>
    public VSet<T> Add(T v) => new(items.Append(v));
    public VSet<T> Remove(T v) => new(items.Where(x => !EqualityComparer<T>.Default.Equals(x, v)));

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

    /// <summary>
    /// SetEquals ignores order, so the same members inserted in any order give equal sets.
    /// </summary>
    public bool Equals(VSet<T>? o) => o is not null && items.SetEquals(o.items);

    public override bool Equals(object? obj) => obj is VSet<T> s && Equals(s);

    public override int GetHashCode()
    {
        var h = 0;
        // XOR doesn't depend on order, which keeps the hash consistent with SetEquals; a null
        // member adds 0.
        foreach (var v in items) h ^= v?.GetHashCode() ?? 0;
        return h;
    }

    public static bool operator ==(VSet<T>? a, VSet<T>? b) => a is not null ? a.Equals(b) : b is null;
    public static bool operator !=(VSet<T>? a, VSet<T>? b) => !(a == b);

    public static readonly VSet<T> Empty = new(Array.Empty<T>());
}

/// An immutable map compared by its entries.
public sealed class VMap<K, V> : IReadOnlyDictionary<K, V>, IEquatable<VMap<K, V>> where K : notnull
{
    readonly Dictionary<K, V> map;

    public VMap(IEnumerable<KeyValuePair<K, V>> pairs)
    {
        // Copying the pairs into a Dictionary throws ArgumentException if two pairs share a key.
        map = new Dictionary<K, V>(pairs);
    }

    /// <summary>
    /// Throws KeyNotFoundException for a missing key, whereas get returns default.
    /// </summary>
    public V this[K key] => map[key];

    public V? get(K key) => map.TryGetValue(key, out var v) ? v : default;

    public IEnumerable<K> Keys => map.Keys;
    public IEnumerable<V> Values => map.Values;
    public int Count => map.Count;

    public bool ContainsKey(K key) => map.ContainsKey(key);
    public bool TryGetValue(K key, out V value) => map.TryGetValue(key, out value!);

    /// <summary>
    /// Copies the entries, then adds the key or overwrites its value.
    /// </summary>
    public VMap<K, V> Set(K key, V value) => new(new Dictionary<K, V>(map) { [key] = value });

    public VMap<K, V> Remove(K key)
    {
        var d = new Dictionary<K, V>(map);
        // Removing a key that is absent leaves the copy with the same entries.
        d.Remove(key);
        return new VMap<K, V>(d);
    }

    public IEnumerator<KeyValuePair<K, V>> GetEnumerator() => map.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => map.GetEnumerator();

    public bool Equals(VMap<K, V>? o)
    {
        // Equal counts plus every key of this map found in the other with an equal value means
        // both maps hold the same entries.
        if (o is null || o.map.Count != map.Count) return false;
        var cmp = EqualityComparer<V>.Default;
        foreach (var (k, v) in map)
            if (!o.map.TryGetValue(k, out var other) || !cmp.Equals(v, other)) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is VMap<K, V> m && Equals(m);

    public override int GetHashCode()
    {
        var h = 0;
        // Each entry's key and value are combined first, then XORed, so the order of entries
        // doesn't change the hash.
        foreach (var (k, v) in map) h ^= HashCode.Combine(k, v);
        return h;
    }

    public static readonly VMap<K, V> Empty = new(new Dictionary<K, V>());
}

public static class VListExt
{
    public static VList<T> toVList<T>(this IEnumerable<T> l) => new(l);
    /// <summary>
    /// Target of the CollectionBuilder attribute on VList, so a collection expression typed as
    /// VList&lt;T&gt; copies its span into a new array.
    /// </summary>
    public static VList<T> create<T>(ReadOnlySpan<T> items) => new(items.ToArray());
    public static VSet<T> toVSet<T>(this IEnumerable<T> l) => new(l);
}

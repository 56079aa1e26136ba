/*
 * Adds Kotlin-named extension methods for sequences and read-only lists, mostly thin wrappers over
 * LINQ that copy their result into a new List. Index lookups give null or a fallback instead of
 * throwing, and negative counts are clamped to zero. groupByOrdered and the sumOf overloads are
 * written as plain loops.
 */
using System.Collections;

namespace Norvirex;

// Kotlin-style collection helpers.
public static class ListExt
{
    /// <summary>
    /// There are two versions because T? means a nullable reference for classes but
    /// Nullable&lt;T&gt; for structs, and one generic method cannot return both.
    /// </summary>
    public static T? getOrNull<T>(this IReadOnlyList<T> l, Int32 i) where T : class =>
        i >= 0 && i < l.Count ? l[i] : null;

    public static T? getOrNullV<T>(this IReadOnlyList<T> l, Int32 i) where T : struct =>
        i >= 0 && i < l.Count ? l[i] : null;

    /// <summary>
    /// The fallback gets the out-of-range index itself, so index 5 on a 3-item list calls
    /// fallback(5).
    /// </summary>
    public static T getOrElse<T>(this IReadOnlyList<T> l, Int32 i, Func<Int32, T> fallback) =>
        i >= 0 && i < l.Count ? l[i] : fallback(i);

    /// <summary>
    /// The last chunk may be shorter: 5 items with n=2 give [[a,b],[c,d],[e]]. Chunk throws
    /// ArgumentOutOfRangeException when n is below 1.
    /// </summary>
    public static List<List<T>> chunked<T>(this IEnumerable<T> l, Int32 n) =>
        l.Chunk(n).Select(c => c.ToList()).ToList();

    /// <summary>
    /// A negative n is clamped to 0 and gives an empty list. In drop and takeLast the same clamp
    /// means nothing is skipped or kept.
    /// </summary>
    public static List<T> take<T>(this IEnumerable<T> l, Int32 n) => l.Take(Math.Max(0, n)).ToList();

    public static List<T> drop<T>(this IEnumerable<T> l, Int32 n) => l.Skip(Math.Max(0, n)).ToList();

    public static List<T> takeLast<T>(this IEnumerable<T> l, Int32 n) => l.TakeLast(Math.Max(0, n)).ToList();

    public static List<T> distinctBy<T, K>(this IEnumerable<T> l, Func<T, K> key) where K : notnull =>
        l.DistinctBy(key).ToList();

    /// Kotlin groupBy keeps first-seen key order AND the original element order
    /// within each group.
    public static List<(K Key, List<T> Items)> groupByOrdered<T, K>(this IEnumerable<T> l, Func<T, K> key)
        where K : notnull
    {
        // The key order is kept in its own list because Dictionary enumeration order is not
        // guaranteed. Items keyed a,b,a give [(a,[x1,x3]),(b,[x2])].
        List<K> order = [];
        Dictionary<K, List<T>> groups = [];
        foreach (T item in l)
        {
            K k = key(item);
            if (!groups.TryGetValue(k, out List<T>? g))
            {
                g = [];
                groups[k] = g;
                order.Add(k);
            }
            g.Add(item);
        }
        return order.Select(k => (k, groups[k])).ToList();
    }

    // Kotlin `sumOf` by selector type.
    public static Decimal sumOf<T>(this IEnumerable<T> l, Func<T, Decimal> f)
    {
        // Decimal addition throws OverflowException instead of wrapping.
        Decimal s = 0m;
        foreach (T x in l)
            s += f(x);
        return s;
    }

    public static Int32 sumOf<T>(this IEnumerable<T> l, Func<T, Int32> f)
    {
        Int32 s = 0;
        foreach (T x in l)
            s += f(x);
        return s;
    }

    public static Int64 sumOf<T>(this IEnumerable<T> l, Func<T, Int64> f)
    {
        Int64 s = 0;
        foreach (T x in l)
            s += f(x);
        return s;
    }

    public static Double sumOf<T>(this IEnumerable<T> l, Func<T, Double> f)
    {
        Double s = 0.0;
        foreach (T x in l)
            s += f(x);
        return s;
    }

    /// <summary>
    /// Gives true for an empty sequence as well as when p fails for every element.
    /// </summary>
    public static Boolean none<T>(this IEnumerable<T> l, Func<T, Boolean> p) => !l.Any(p);
}

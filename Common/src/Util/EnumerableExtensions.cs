/*
 * Helpers that wrap one item as a sequence, drop nulls, test emptiness, add items to a collection
 * conditionally and split a sequence in one pass into two lists; AddRangeIfNotNull goes through
 * AddIfNotNull, which goes through AddIf.
 */
namespace Common.Util;

/// <summary>
/// Small LINQ-style helpers for sequences and collections.
/// </summary>
public static class EnumerableExtensions
{
    /// <summary>Wraps a single item into a sequence.</summary>
    public static IEnumerable<T> Yield<T>(this T item)
    {
        // Nothing runs until the sequence is enumerated, and each enumeration yields the item
        // again.
        yield return item;
    }

    public static IEnumerable<T> SkipNull<T>(this IEnumerable<T> source)
    {
        return source.Where(x => x is not null);
    }

    /// <summary>
    /// Any stops at the first element, so at most one item is enumerated.
    /// </summary>
    public static bool IsEmpty<T>(this IEnumerable<T> source) => !source.Any();

    public static bool IsNotEmpty<T>(this IEnumerable<T> source) => source.Any();

    public static void AddIf<T>(this ICollection<T> collection, T item, bool condition)
    {
        if (condition)
        {
            collection.Add(item);
        }
    }

    public static void AddIfNotNull<T>(this ICollection<T> collection, T item)
    {
        // For a non-nullable value type the test is always true, so every item is added.
        collection.AddIf(item, item is not null);
    }

    public static void AddRangeIfNotNull<T>(this ICollection<T> collection, params T[] items)
    {
        foreach (var item in items)
        {
            collection.AddIfNotNull(item);
        }
    }

    /// <summary>Splits the items, in order, into those matching the predicate and the rest.</summary>
    public static void Fork<T>(this IEnumerable<T> source, Func<T, bool> predicate, out List<T> matching, out List<T> rest)
    {
        var matched = new List<T>();
        var others = new List<T>();
        // The source is enumerated once; for 1,2,3,4 with an even test, matching gets 2,4 and rest
        // gets 1,3.
        foreach (var item in source)
        {
            (predicate(item) ? matched : others).Add(item);
        }

        matching = matched;
        rest = others;
    }
}

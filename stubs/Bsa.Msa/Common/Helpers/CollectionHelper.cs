// Stand-in for the outside library Bsa.Msa (not served by any package registry): collection helpers of
// Bsa.Msa.Common.Helpers that the project calls (list.FastAny(), items.Batch(size, action)).

namespace Bsa.Msa.Common.Helpers;

/// <summary>Small collection helpers.</summary>
public static class CollectionHelper
{
    /// <summary>Whether the list is not null and holds at least one item.</summary>
    public static bool FastAny<T>(this List<T> source) => source is { Count: > 0 };

    /// <summary>Whether the collection is not null and holds at least one item.</summary>
    public static bool FastAny<T>(this ICollection<T> source) => source is { Count: > 0 };

    /// <summary>
    /// Calls <paramref name="action"/> for each run of up to <paramref name="size"/> consecutive items, in order
    /// (100 items in batches of 20 give five calls). A null or empty source makes no call.
    /// </summary>
    public static void Batch<T>(this IEnumerable<T> source, int size, Action<List<T>> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentOutOfRangeException.ThrowIfLessThan(size, 1);
        if (source == null)
        {
            return;
        }

        var batch = new List<T>(size);
        foreach (var item in source)
        {
            batch.Add(item);
            if (batch.Count == size)
            {
                action(batch);
                batch = new List<T>(size);
            }
        }

        if (batch.Count > 0)
        {
            action(batch);
        }
    }
}

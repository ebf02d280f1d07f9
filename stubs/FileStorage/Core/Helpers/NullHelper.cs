// Stand-in for the outside FileStorage library (FileStorage.Core.Helpers), which no registry serves.
// Null-or-empty test for sequences.
namespace FileStorage.Core.Helpers;

public static class NullHelper
{
    /// <summary>True when the sequence is null or holds no item.</summary>
    public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
    {
        if (source is null)
            return true;
        if (source is ICollection<T> collection)
            return collection.Count == 0;
        if (source is IReadOnlyCollection<T> readOnly)
            return readOnly.Count == 0;
        using var enumerator = source.GetEnumerator();
        return !enumerator.MoveNext();
    }
}

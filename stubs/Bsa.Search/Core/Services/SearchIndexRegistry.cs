// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Services), which no registry serves.
// The named indexes of this process, shared by every SearchService object.
using System.Collections.Concurrent;
using Bsa.Search.Core.Abstractions.Rest;

namespace Bsa.Search.Core.Services;

public sealed class SearchIndexRegistry
{
    private readonly ConcurrentDictionary<string, IDocumentIndex> _indexes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The registry every SearchService of the process uses.</summary>
    public static SearchIndexRegistry Shared { get; } = new();

    public bool Exists(string indexName) => indexName != null && _indexes.ContainsKey(indexName);

    /// <summary>The index with the name, created empty when missing.</summary>
    public IDocumentIndex GetOrCreate(string indexName)
    {
        ArgumentException.ThrowIfNullOrEmpty(indexName);
        return _indexes.GetOrAdd(indexName, _ => new DocumentCollection());
    }

    /// <summary>The index, or null when missing.</summary>
    public IDocumentIndex Find(string indexName)
        => indexName != null && _indexes.TryGetValue(indexName, out var index) ? index : null;

    /// <summary>Drops the index with the name and puts an empty one in its place.</summary>
    public IDocumentIndex Recreate(string indexName)
    {
        ArgumentException.ThrowIfNullOrEmpty(indexName);
        var index = new DocumentCollection();
        _indexes[indexName] = index;
        return index;
    }

    /// <summary>Names and indexes, ordered by name.</summary>
    public IReadOnlyList<KeyValuePair<string, IDocumentIndex>> All()
        => _indexes.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase).ToList();
}

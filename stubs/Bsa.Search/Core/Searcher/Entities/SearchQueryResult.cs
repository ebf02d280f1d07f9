// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Searcher.Entities), which no registry serves.
// Answer of the in-memory index: the matches per shard (the in-memory index has one shard).
using Bsa.Search.Core.Common.Entities.Searchers;

namespace Bsa.Search.Core.Searcher.Entities;

public sealed class SearchQueryResult
{
    /// <summary>All matches before paging.</summary>
    public int Total { get; set; }

    public List<ShardSearchResult> ShardResult { get; set; } = new();
}

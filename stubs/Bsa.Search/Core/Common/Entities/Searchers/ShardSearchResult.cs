// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Common.Entities.Searchers), which no registry serves.
// Matches of one part (shard) of an index, keyed by the document's number in that part.
namespace Bsa.Search.Core.Common.Entities.Searchers;

public sealed class ShardSearchResult
{
    /// <summary>Matches in order, best first.</summary>
    public Dictionary<int, FoundDocument> FoundDocs { get; set; } = new();
}

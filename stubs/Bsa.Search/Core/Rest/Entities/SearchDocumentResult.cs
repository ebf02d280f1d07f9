// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest.Entities), which no registry serves.
// Answer to a search: the hits, best first.
namespace Bsa.Search.Core.Rest.Entities;

public sealed class SearchDocumentResult
{
    /// <summary>All matches before the count limit.</summary>
    public int Total { get; set; }

    public List<SearchHit> Hits { get; set; } = new();
}

// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest.Entities), which no registry serves.
// One document found by a search.
namespace Bsa.Search.Core.Rest.Entities;

public sealed class SearchHit
{
    /// <summary>The id the document was indexed with.</summary>
    public string Id { get; set; }

    /// <summary>The index the document is in.</summary>
    public string IndexName { get; set; }

    /// <summary>Number of query-term occurrences; higher is better.</summary>
    public int Score { get; set; }

    /// <summary>The requested stored fields.</summary>
    public Dictionary<string, string> Fields { get; set; }
}

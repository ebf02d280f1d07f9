// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Common.Entities.Searchers), which no registry serves.
// One document found by the in-memory index.
namespace Bsa.Search.Core.Common.Entities.Searchers;

public sealed class FoundDocument
{
    /// <summary>The id the document was saved with.</summary>
    public string ExternalId { get; set; }

    /// <summary>Number of query-term occurrences; higher is better.</summary>
    public int Score { get; set; }

    /// <summary>The requested stored fields.</summary>
    public Dictionary<string, string> Fields { get; set; }
}

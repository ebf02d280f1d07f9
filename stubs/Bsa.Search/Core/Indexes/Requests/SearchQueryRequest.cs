// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Indexes.Requests), which no registry serves.
// A search of the in-memory index: parsed query, paging and the fields to return.
using Bsa.Search.Core.Queries;

namespace Bsa.Search.Core.Indexes.Requests;

public sealed class SearchQueryRequest
{
    /// <summary>Query made by SearchQueryParserHelper.Parse.</summary>
    public ParsedQuery Query { get; set; }

    /// <summary>Matches to skip, best first.</summary>
    public int Offset { get; set; }

    /// <summary>Most matches to return (0 or less gives the default count).</summary>
    public int Size { get; set; }

    /// <summary>Stored fields to return with each match: "id", "*" or field names.</summary>
    public List<string> Fields { get; set; }
}

// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest.Entities), which no registry serves.
// A search of an index (or of all with "*"), in the query syntax of SearchQueryParserHelper.
namespace Bsa.Search.Core.Rest.Entities;

public sealed class SearchDocumentRequest
{
    /// <summary>Query text, e.g. "IVAN* PETROV*" or "\"john@mail.ru\"".</summary>
    public string Query { get; set; }

    /// <summary>Index to search; "*" or empty searches every index.</summary>
    public string IndexName { get; set; }

    /// <summary>Field searched by terms without a field prefix; "*" searches every field.</summary>
    public string Field { get; set; }

    /// <summary>Stored fields returned with each hit: "id", "*" or field names.</summary>
    public List<string> Fields { get; set; }

    /// <summary>Most hits to return (0 or less gives 100).</summary>
    public int Count { get; set; }
}

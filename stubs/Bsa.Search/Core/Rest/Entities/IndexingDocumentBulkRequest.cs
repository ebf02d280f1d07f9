// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest.Entities), which no registry serves.
// Documents to index into one index.
namespace Bsa.Search.Core.Rest.Entities;

public sealed class IndexingDocumentBulkRequest
{
    /// <summary>The index; it is created when missing.</summary>
    public string IndexName { get; set; }

    public List<IndexDocumentData> Items { get; set; }
}

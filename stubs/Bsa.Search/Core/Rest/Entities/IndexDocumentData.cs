// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest.Entities), which no registry serves.
// A document sent for indexing: id, fields and whether it replaces a document with the same id.
namespace Bsa.Search.Core.Rest.Entities;

public sealed class IndexDocumentData
{
    public string Id { get; set; }

    /// <summary>True replaces a held document with the same id; false keeps the held one.</summary>
    public bool Overwrite { get; set; }

    public List<IndexFieldData> Fields { get; set; }
}

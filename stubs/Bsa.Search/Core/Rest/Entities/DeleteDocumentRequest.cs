// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest.Entities), which no registry serves.
// Ids of documents to remove from one index.
namespace Bsa.Search.Core.Rest.Entities;

public sealed class DeleteDocumentRequest
{
    public string IndexName { get; set; }

    public List<string> Ids { get; set; }
}

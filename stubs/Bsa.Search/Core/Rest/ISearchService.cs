// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest), which no registry serves.
// Contract of a search node: index, delete, search and manage indexes.
using Bsa.Search.Core.Rest.Entities;

namespace Bsa.Search.Core.Rest;

public interface ISearchService
{
    void Indexing(IndexingDocumentBulkRequest request);

    void DeleteDocument(DeleteDocumentRequest request);

    SearchDocumentResult Search(SearchDocumentRequest request);

    /// <summary>True when the node can serve the index.</summary>
    bool IsReady(string indexName);

    /// <summary>Drops the index and creates it empty.</summary>
    void CreateIndex(string indexName);
}

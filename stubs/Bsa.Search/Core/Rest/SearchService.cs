// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Rest), which no registry serves.
// The search node, run in process: every SearchService object works on the same named indexes.
using Bsa.Search.Core.Abstractions.Configuration;
using Bsa.Search.Core.Client;
using Bsa.Search.Core.Common.Interfaces;
using Bsa.Search.Core.Entities;
using Bsa.Search.Core.Queries.Helpers;
using Bsa.Search.Core.Rest.Entities;
using Bsa.Search.Core.Services;
using Bsa.Search.Core.Terms.Selectors;

namespace Bsa.Search.Core.Rest;

/// <summary>
/// Indexes and searches documents in this process (see SearchIndexRegistry.Shared). Field names
/// and query words compare without case; see SearchQueryParserHelper for the query syntax.
/// </summary>
public sealed class SearchService : ISearchService
{
    private const string InProcessNode = "in-process";
    private readonly SearchIndexRegistry _registry = SearchIndexRegistry.Shared;
    private readonly IWordSelector _wordSelector = new IndexWordSelector();
    private readonly string _node;

    public SearchService()
        : this((string)null)
    {
    }

    /// <param name="apiUrl">Address of the node (from the service registry); it only names the node here.</param>
    public SearchService(string apiUrl)
    {
        _node = string.IsNullOrWhiteSpace(apiUrl) ? InProcessNode : apiUrl;
    }

    public SearchService(ISearchServiceSettings settings)
        : this(settings?.ApiUrl)
    {
    }

    public void Indexing(IndexingDocumentBulkRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var index = _registry.GetOrCreate(request.IndexName);
        foreach (var item in request.Items ?? [])
        {
            if (item == null || string.IsNullOrEmpty(item.Id))
                continue;
            var fields = (item.Fields ?? [])
                .Where(f => f != null && !string.IsNullOrEmpty(f.Name))
                .Select(f => new KeyValuePair<string, string>(f.Name, f.Value ?? string.Empty));
            index.Save(new StoredDocument(item.Id, fields, _wordSelector), item.Overwrite);
        }
    }

    public void DeleteDocument(DeleteDocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var index = _registry.Find(request.IndexName);
        if (index == null)
            return;
        foreach (var id in request.Ids ?? [])
            index.Delete(id);
    }

    public SearchDocumentResult Search(SearchDocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = new SearchDocumentResult();
        var query = SearchQueryParserHelper.Parse(request.Query, string.IsNullOrEmpty(request.Field) ? "*" : request.Field);

        var indexes = string.IsNullOrEmpty(request.IndexName) || request.IndexName == "*"
            ? _registry.All()
            : _registry.Find(request.IndexName) is { } single
                ? [new KeyValuePair<string, Abstractions.Rest.IDocumentIndex>(request.IndexName, single)]
                : [];

        var matches = indexes
            .SelectMany(x => x.Value.Find(query).Select(m => (IndexName: x.Key, m.Number, m.Document, m.Score)))
            .OrderByDescending(x => x.Score)
            .ToList();

        result.Total = matches.Count;
        result.Hits = matches
            .Take(SearchLimits.Clamp(request.Count))
            .Select(x => new SearchHit
            {
                Id = x.Document.ExternalId,
                IndexName = x.IndexName,
                Score = x.Score,
                Fields = x.Document.Project(request.Fields)
            })
            .ToList();
        return result;
    }

    /// <summary>The in-process node is always loaded; a missing index is created on first indexing.</summary>
    public bool IsReady(string indexName) => true;

    public void CreateIndex(string indexName) => _registry.Recreate(indexName);

    /// <summary>True when the index has been created.</summary>
    public bool IsExists(string indexName) => _registry.Exists(indexName);

    /// <summary>The node's name and its indexes with their document counts.</summary>
    public SearchNodeInfo GetInfo() => new()
    {
        Node = _node,
        Indexes = _registry.All().Select(x => new SearchIndexInfo { Name = x.Key, Documents = x.Value.Count }).ToList()
    };
}

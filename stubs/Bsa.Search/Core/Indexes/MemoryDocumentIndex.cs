// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Indexes), which no registry serves.
// An index that lives in this object only: documents are lost when the object goes away.
using Bsa.Search.Core.Abstractions.Configuration;
using Bsa.Search.Core.Abstractions.Rest;
using Bsa.Search.Core.Common.Entities.Searchers;
using Bsa.Search.Core.Common.Interfaces;
using Bsa.Search.Core.Documents;
using Bsa.Search.Core.Entities;
using Bsa.Search.Core.Indexes.Requests;
using Bsa.Search.Core.Searcher.Entities;

namespace Bsa.Search.Core.Indexes;

public sealed class MemoryDocumentIndex
{
    private readonly IWordSelector _wordSelector;
    private readonly IDocumentIndex _documents = new DocumentCollection();

    public MemoryDocumentIndex(IWordSelector wordSelector)
    {
        ArgumentNullException.ThrowIfNull(wordSelector);
        _wordSelector = wordSelector;
    }

    /// <summary>Adds the documents; one with an id already held replaces the earlier one.</summary>
    public void Save(IEnumerable<IndexDocument> documents)
    {
        ArgumentNullException.ThrowIfNull(documents);
        foreach (var document in documents)
        {
            if (document == null)
                continue;
            var fields = document.Fields.Select(f => new KeyValuePair<string, string>(f.Name, f.Value));
            _documents.Save(new StoredDocument(document.ExternalId, fields, _wordSelector), overwrite: true);
        }
    }

    public void Delete(IEnumerable<string> externalIds)
    {
        ArgumentNullException.ThrowIfNull(externalIds);
        foreach (var id in externalIds)
            _documents.Delete(id);
    }

    public void Clear() => _documents.Clear();

    public SearchQueryResult Search(SearchQueryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = new SearchQueryResult();
        if (request.Query == null)
            return result;

        var matches = _documents.Find(request.Query);
        var shard = new ShardSearchResult();
        foreach (var match in matches.Skip(Math.Max(0, request.Offset)).Take(SearchLimits.Clamp(request.Size)))
        {
            shard.FoundDocs[match.Number] = new FoundDocument
            {
                ExternalId = match.Document.ExternalId,
                Score = match.Score,
                Fields = match.Document.Project(request.Fields)
            };
        }

        result.Total = matches.Count;
        result.ShardResult.Add(shard);
        return result;
    }
}

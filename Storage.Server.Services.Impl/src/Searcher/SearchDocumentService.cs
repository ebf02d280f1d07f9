using System.Globalization;
using Bsa.Search.Core.Documents;
using Bsa.Search.Core.Indexes;
using Bsa.Search.Core.Indexes.Requests;
using Bsa.Search.Core.Queries.Helpers;
using Bsa.Search.Core.Terms.Selectors;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Impl.Helpers;

namespace Storage.Server.Services.Impl.Contacts;

/// <summary>
/// Full-text index of documents: the name, the owner, the ids and the extracted text of each
/// document, kept in process memory (empty after a restart until the documents are indexed again).
/// A search gives the matching documents as the repository has them now, read for the user; a hit
/// whose document is gone gives a null item.
/// </summary>
public sealed class SearchDocumentService : ISearchDocumentService
{
    private const string IdField = "id";
    private const string FileNameField = "fileName";
    private const string ContentField = "content";
    private const string OwnerIdField = "ownerId";
    private const string DocumentIdField = "documentId";
    private const string FileIdField = "fileId";
    private const string AllFields = "*";

    private readonly IDocumentRepository _documentRepository;
    private readonly MemoryDocumentIndex _index = new(new IndexWordSelector());

    public SearchDocumentService(IDocumentRepository documentRepository)
    {
        _documentRepository = documentRepository;
    }

    public void DropAndCreate()
    {
        _index.Clear();
    }

    /// <summary>Indexes the document with its text again; an earlier entry of it is replaced.</summary>
    public void Indexing(DocumentInfo doc, string text)
    {
        ArgumentNullException.ThrowIfNull(doc);

        var id = doc.Id.ToString(CultureInfo.InvariantCulture);
        var document = new IndexDocument(id);
        document.Add(new IndexField(IdField, id));
        document.Add(new IndexField(DocumentIdField, id));
        document.Add(new IndexField(FileIdField, doc.FileId.ToString(CultureInfo.InvariantCulture)));
        document.Add(new IndexField(FileNameField, doc.Name ?? string.Empty));
        if (doc.OwnerId.HasValue)
            document.Add(new IndexField(OwnerIdField, doc.OwnerId.Value.ToString(CultureInfo.InvariantCulture)));
        document.Add(new IndexField(ContentField, text ?? string.Empty));
        _index.Save(new[] { document });
    }

    /// <summary>
    /// All conditions must match. A condition on all fields or on the name or text finds words by
    /// their beginning, one marked as a phrase finds its words in a row, an id condition finds the
    /// id itself.
    /// </summary>
    public SearchDocumentBatch Search(List<SearchFieldCondition> conditions, long userId, int offset, int count)
    {
        var query = string.Join(" ", (conditions ?? new List<SearchFieldCondition>(0))
            .Where(x => !string.IsNullOrWhiteSpace(x?.Value))
            .Select(GetQuery)
            .Where(x => x.Length > 0));
        if (query.Length == 0 || count <= 0)
            return new SearchDocumentBatch { Items = new List<DocumentInfo>(0), SourceCount = 0 };

        var result = _index.Search(new SearchQueryRequest
        {
            Query = SearchQueryParserHelper.Parse(query, AllFields),
            Offset = Math.Max(0, offset),
            Size = count,
            Fields = new List<string> { IdField }
        });

        var ids = result.ShardResult
            .SelectMany(x => x.FoundDocs.OrderBy(doc => doc.Key).Select(doc => long.Parse(doc.Value.ExternalId, CultureInfo.InvariantCulture)))
            .ToList();
        var documents = ids.Count == 0
            ? new Dictionary<long, DocumentInfo>()
            : _documentRepository.GetUserReads(userId, ids).Where(x => x != null).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => x.First());

        return new SearchDocumentBatch
        {
            Items = ids.Select(id => documents.GetValueOrDefault(id)).ToList(),
            SourceCount = ids.Count
        };
    }

    private static string GetQuery(SearchFieldCondition condition)
    {
        var value = condition.Value.Replace("\"", " ", StringComparison.Ordinal).Trim();
        var field = condition.Field switch
        {
            SearchField.FileName => FileNameField,
            SearchField.Content => ContentField,
            SearchField.OwnerId => OwnerIdField,
            SearchField.DocumentId => DocumentIdField,
            SearchField.FileId => FileIdField,
            _ => null
        };

        if (condition.AsPhrase)
            return field == null ? $"\"{value}\"" : $"{field}:\"{value}\"";

        var words = condition.Field is SearchField.OwnerId or SearchField.DocumentId or SearchField.FileId
            ? value
            : value.GetQuery();
        if (field == null)
            return words;
        return string.Join(" ", words.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(word => $"{field}:{word}"));
    }
}

using System.Globalization;
using System.Text.RegularExpressions;
using Bsa.Search.Core.Documents;
using Bsa.Search.Core.Indexes;
using Bsa.Search.Core.Indexes.Requests;
using Bsa.Search.Core.Abstractions.Configuration;
using Bsa.Search.Core.Queries.Helpers;
using Bsa.Search.Core.Terms.Selectors;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;

namespace Storage.Server.Services.Impl.Contacts;

/// <summary>
/// Full-text index of e-mail messages (sender, recipients, subject, body, with folder, owner and
/// date), kept in process memory (empty after a restart until the messages are indexed again).
/// A search gives the ids of the matching messages; the other conditions of the context (flags,
/// labels, size) are applied by the repository to those ids.
/// </summary>
public sealed class SearchEmailService : ISearchEmailService
{
    private const string IdField = "id";
    private const string FolderIdField = "folderId";
    private const string OwnerIdField = "ownerId";
    private const string DateField = "date";
    private const string FromField = "from";
    private const string ToField = "to";
    private const string SubjectField = "subject";
    private const string BodyField = "body";
    private const string AllFields = "*";

    private static readonly Regex HtmlTag = new(@"<[^>]*>", RegexOptions.Compiled);
    private static readonly Regex Word = new(@"[\w\d]+", RegexOptions.Compiled);

    private readonly MemoryDocumentIndex _index = new(new IndexWordSelector());

    public void DropAndCreate()
    {
        _index.Clear();
    }

    /// <summary>
    /// Indexes the messages again; an earlier entry of a message is replaced, a deleted message is
    /// taken out of the index.
    /// </summary>
    public void Indexing(ICollection<EmailMessage> items)
    {
        if (items == null || items.Count == 0)
            return;

        var deleted = items.Where(x => x != null && x.IsDeleted)
            .Select(x => x.Id.ToString(CultureInfo.InvariantCulture))
            .ToList();
        if (deleted.Count > 0)
            _index.Delete(deleted);

        var documents = items.Where(x => x != null && !x.IsDeleted).Select(ToDocument).ToList();
        if (documents.Count > 0)
            _index.Save(documents);
    }

    /// <summary>
    /// Text conditions match as substrings of words, all of them must match; Query is looked for in
    /// every field. The hits are limited to the context's folders and owners and its date range.
    /// </summary>
    public List<long> Search(SearchEmailContext context)
    {
        if (context == null)
            return new List<long>();

        var terms = new List<string>();
        AddTerms(terms, null, context.Query);
        AddTerms(terms, FromField, context.From);
        AddTerms(terms, ToField, context.To);
        AddTerms(terms, SubjectField, context.Subject);
        AddTerms(terms, BodyField, context.Body);
        if (terms.Count == 0)
            return new List<long>();

        var result = _index.Search(new SearchQueryRequest
        {
            Query = SearchQueryParserHelper.Parse(string.Join(" ", terms), AllFields),
            Offset = 0,
            Size = SearchLimits.MaxCount,
            Fields = new List<string> { IdField, FolderIdField, OwnerIdField, DateField }
        });

        var folderIds = context.FolderIds is { Count: > 0 } ? context.FolderIds.ToHashSet() : null;
        var ownerIds = context.OwnerIds is { Count: > 0 } ? context.OwnerIds.ToHashSet() : null;

        var ids = new List<long>();
        foreach (var doc in result.ShardResult.SelectMany(x => x.FoundDocs.OrderBy(d => d.Key).Select(d => d.Value)))
        {
            var fields = doc.Fields ?? new Dictionary<string, string>();
            if (folderIds != null && !(TryGetLong(fields, FolderIdField, out var folderId) && folderIds.Contains(folderId)))
                continue;
            if (ownerIds != null && !(TryGetLong(fields, OwnerIdField, out var ownerId) && ownerIds.Contains(ownerId)))
                continue;
            if (context.StartDate.HasValue || context.EndDate.HasValue)
            {
                if (!TryGetLong(fields, DateField, out var ticks))
                    continue;
                // The range includes StartDate and excludes EndDate, as the repository's does.
                if (context.StartDate.HasValue && ticks < context.StartDate.Value.Ticks)
                    continue;
                if (context.EndDate.HasValue && ticks >= context.EndDate.Value.Ticks)
                    continue;
            }

            ids.Add(long.Parse(doc.ExternalId, CultureInfo.InvariantCulture));
        }

        return ids;
    }

    private static IndexDocument ToDocument(EmailMessage message)
    {
        var id = message.Id.ToString(CultureInfo.InvariantCulture);
        var document = new IndexDocument(id);
        document.Add(new IndexField(IdField, id));
        document.Add(new IndexField(FolderIdField, message.FolderId.ToString(CultureInfo.InvariantCulture)));
        document.Add(new IndexField(OwnerIdField, message.OwnerId.ToString(CultureInfo.InvariantCulture)));
        if (message.Date.HasValue)
            document.Add(new IndexField(DateField, message.Date.Value.Ticks.ToString(CultureInfo.InvariantCulture)));

        var from = message.From != null
            ? $"{message.From.Name} {message.From.Address}"
            : $"{message.FromDisplayName} {message.FromAddress}";
        document.Add(new IndexField(FromField, from));
        var to = (message.To ?? new List<string>()).Concat(message.Cc ?? new List<string>());
        document.Add(new IndexField(ToField, $"{message.ToName} {string.Join(" ", to)}"));
        document.Add(new IndexField(SubjectField, message.Subject ?? string.Empty));

        var body = string.IsNullOrEmpty(message.Body)
            ? HtmlTag.Replace(message.HtmlBody ?? string.Empty, " ")
            : message.Body;
        document.Add(new IndexField(BodyField, body));
        return document;
    }

    private static void AddTerms(List<string> terms, string? field, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        foreach (Match match in Word.Matches(value))
        {
            var word = $"*{match.Value.ToUpperInvariant()}*";
            terms.Add(field == null ? word : $"{field}:{word}");
        }
    }

    private static bool TryGetLong(Dictionary<string, string> fields, string name, out long value)
    {
        value = 0;
        return fields.TryGetValue(name, out var text)
               && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }
}

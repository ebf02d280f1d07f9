// Stand-in for the outside Bsa.Search library (Bsa.Search.Core), which no registry serves.
// One in-process index: documents by id, searched by matching every document against the query.
using Bsa.Search.Core.Abstractions.Rest;
using Bsa.Search.Core.Entities;
using Bsa.Search.Core.Queries;

namespace Bsa.Search.Core;

/// <summary>Thread-safe document store of one index. Each document gets a number when first added.</summary>
public sealed class DocumentCollection : IDocumentIndex
{
    private readonly object _sync = new();
    private readonly Dictionary<string, (int Number, StoredDocument Document)> _documents = new(StringComparer.Ordinal);
    private int _nextNumber;

    public int Count
    {
        get
        {
            lock (_sync)
                return _documents.Count;
        }
    }

    public void Save(StoredDocument document, bool overwrite)
    {
        ArgumentNullException.ThrowIfNull(document);
        lock (_sync)
        {
            if (_documents.TryGetValue(document.ExternalId, out var existing))
            {
                if (overwrite)
                    _documents[document.ExternalId] = (existing.Number, document);
                return;
            }

            _documents[document.ExternalId] = (_nextNumber++, document);
        }
    }

    public bool Delete(string externalId)
    {
        if (externalId == null)
            return false;
        lock (_sync)
            return _documents.Remove(externalId);
    }

    public void Clear()
    {
        lock (_sync)
        {
            _documents.Clear();
            _nextNumber = 0;
        }
    }

    public IReadOnlyList<(int Number, StoredDocument Document, int Score)> Find(ParsedQuery query)
    {
        ArgumentNullException.ThrowIfNull(query);
        List<(int Number, StoredDocument Document)> snapshot;
        lock (_sync)
            snapshot = _documents.Values.ToList();

        return snapshot
            .Select(x => (x.Number, x.Document, Score: query.Score(x.Document)))
            .Where(x => x.Score > 0)
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Number)
            .ToList();
    }
}

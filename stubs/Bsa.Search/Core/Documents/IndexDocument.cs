// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Documents), which no registry serves.
// A document for the in-memory index: the caller's id and its fields.
namespace Bsa.Search.Core.Documents;

public sealed class IndexDocument
{
    private readonly List<IndexField> _fields = new();

    public IndexDocument(string externalId)
    {
        ArgumentException.ThrowIfNullOrEmpty(externalId);
        ExternalId = externalId;
    }

    /// <summary>The caller's id; a later document with the same id replaces this one.</summary>
    public string ExternalId { get; }

    public IReadOnlyList<IndexField> Fields => _fields;

    public void Add(IndexField field)
    {
        ArgumentNullException.ThrowIfNull(field);
        _fields.Add(field);
    }
}

// Stand-in for the outside Bsa.Search library (Bsa.Search.Core.Abstractions.Rest), which no registry serves.
// What every index of the in-process engine offers: keep, remove and find documents.
using Bsa.Search.Core.Entities;
using Bsa.Search.Core.Queries;

namespace Bsa.Search.Core.Abstractions.Rest;

public interface IDocumentIndex
{
    int Count { get; }

    /// <summary>Adds the document, or replaces the one with the same id when overwrite is true.</summary>
    void Save(StoredDocument document, bool overwrite);

    bool Delete(string externalId);

    void Clear();

    /// <summary>Matching documents, best score first, then in the order they were first added.</summary>
    IReadOnlyList<(int Number, StoredDocument Document, int Score)> Find(ParsedQuery query);
}

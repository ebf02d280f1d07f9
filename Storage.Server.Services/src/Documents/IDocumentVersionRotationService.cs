/*
 * Declares two per-document operations, each taking a document id and returning an int.
 */
namespace Storage.Server.Services.Documents;

public interface IDocumentVersionRotationService
{
    int Rotate(long documentId);

    int GetVersionsLimit(long documentId);
}

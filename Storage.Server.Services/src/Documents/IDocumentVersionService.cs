/*
 * Declares request-based paging and naming of document versions, plus deleting a version
 * identified by document id and file id for a User.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Documents.Entities;

namespace Storage.Server.Services.Documents;

public interface IDocumentVersionService
{
    DocumentVersionPage GetVersions(GetDocumentVersionsRequest request);
    DocumentVersionItem SetName(SetDocumentVersionNameRequest request);
    void Delete(long documentId, long fileId, User user);
}

/*
 * Pages, reads and renames document versions and keeps per-user request records. TryAddRequest
 * reports with a bool whether a record was added. DeleteExpiredRequests works in batches of
 * batchSize and returns a count.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Dal.Files.Entities;

namespace Storage.Server.Dal.Files;

public interface IDocumentVersionRepository
{
    IReadOnlyList<DocumentVersion> GetPage(DocumentVersionPageRequest request);
    DocumentVersion GetByFileId(long documentId, long fileId);
    DocumentVersionNameResult SetName(DocumentVersionNameUpdate update);
    DocumentVersionRequest GetRequest(long userId, string requestId);
    bool TryAddRequest(DocumentVersionRequest request);
    int DeleteExpiredRequests(DateTime before, int batchSize);
    bool IsCleanupAllowed();
}

/*
 * Declares pending file share records tied to DLP scan actions: inserts returning a long id,
 * updates, and reads by document, file and action, optionally narrowed by status and pending
 * action type.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal.Dlp.Entities;

namespace Storage.Server.Dal.Dlp;

public interface IFileSharePendingRepository
{
    long Insert(
        FileSharePendingEntity item,
        ISessionContext session = null);

    void Update(
        FileSharePendingEntity item,
        ISessionContext session = null);

    List<FileSharePendingEntity> GetByDocumentAndAction(
        long documentId,
        long fileId,
        DlpScanActions action,
        FileSharePendingStatus? status = null,
        FilePendingActionType? pendingAction = null,
        ISessionContext session = null);
}

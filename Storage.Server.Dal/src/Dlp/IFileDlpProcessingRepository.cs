/*
 * Declares DLP processing records per file: inserts returning a long id, updates, reads by
 * document and file or by file ids for one scan action, and batch acquisition.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal.Dlp.Entities;

namespace Storage.Server.Dal.Dlp;

public interface IFileDlpProcessingRepository
{
    long Insert(
        FileDlpProcessingEntity item,
        ISessionContext session = null);

    void Update(
        FileDlpProcessingEntity item,
        ISessionContext session = null);

    List<FileDlpProcessingEntity> GetByDocumentAndAction(
        long documentId,
        long fileId,
        DlpScanActions action,
        ISessionContext session = null);

    ICollection<FileDlpProcessingEntity> GetByFileIds(
        ICollection<long> fileIds,
        DlpScanActions action,
        ISessionContext session = null);

    /// <summary>
    /// Takes only a limit and an optional session, with no document, file or action filter.
    /// </summary>
    List<FileDlpProcessingEntity> AcquireForProcessing(
        int limit,
        ISessionContext session = null);
}

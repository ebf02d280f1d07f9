/*
 * Declares DLP scan bookkeeping keyed by file id and DlpScanActions: resolving DlpSettingsDto
 * profiles, computing or filling a FileDlpScanCheckResult, enqueueing work, reading processing
 * entities or DTOs, and deriving an access decision or upload status. The result of
 * ResolveProfiles has the parameter type FillCheckNeedScan takes.
 */
using Storage.Server.Contracts.Dlp;
using Storage.Server.Dal.Dlp.Entities;

namespace Storage.Server.Services.Dlp;

public interface IFileDlpProcessingService
{
    ICollection<DlpSettingsDto> ResolveProfiles(long? customerId, DlpScanActions action);
    void FillCheckNeedScan(FileDlpScanCheckResult result, ICollection<DlpSettingsDto> profiles);
    ICollection<FileDlpProcessingEntity> GetByFileIds(ICollection<long> fileIds, DlpScanActions action);
    ICollection<FileDlpProcessingDto> GetByFileAndAction(ICollection<long> fileIds, DlpScanActions action);
    void Enqueue(long fileId, long? customerId, DlpScanActions action, long? documentId = null,
        long? initiatorUserId = null);
    FileDlpScanCheckResult CheckNeedScan(long fileId, long? customerId, DlpScanActions action,
        long? documentId = null);
    FileDlpAccessDecision GetAccessDecision(long fileId, long? customerId, DlpScanActions action,
        long? documentId = null);
    /// <summary>
    /// This overload takes a precomputed check result and processing entries, which are the types
    /// returned by CheckNeedScan and GetByFileIds.
    /// </summary>
    FileDlpAccessDecision GetAccessDecision(FileDlpScanCheckResult result,
        ICollection<FileDlpProcessingEntity> entries);
    void EnsureAllowed(long fileId, long? customerId, DlpScanActions action, long? documentId = null);
    List<FileDlpProcessingDto> GetByFileAndAction(long fileId, DlpScanActions action, long? documentId = null);
    DlpUploadStatus GetUploadStatus(long fileId, long? customerId, long? documentId = null);
}

/*
 * Gathers documents and files for batch DLP checks and decides whether a file download or an
 * internal share may go ahead now or must wait for a DLP/AV scan. The download path fills in
 * missing document, directory and file ids from one another. It then combines three inputs: the
 * need-scan decision, the stored access decision and any existing processing operation. When a new
 * scan is needed, it both enqueues an operation and requests the scan. Sharing runs the same
 * need-scan check per document, shares ready documents through a narrowed copy of the request, and
 * saves pending shares for documents that wait on a scan.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Dlp;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService : IDocumentService, IDisposable
{
    #region private methods

    /// <summary>
    /// Собирает документы и файлы для пакетной DLP-проверки по идентификаторам документов, файлов и каталогов
    /// </summary>
    private DlpScanMassRequest ResolveBatchItems(BatchDlpScanRequest request)
    {
        // Returned unfilled when the request is null, so callers get an object rather than null.
        DlpScanMassRequest tmpResult = new();

        if (request == null)
        {
            return tmpResult;
        }

        // FastAny(f => true) only tests that the sequence has an element; ids are then reduced to
        // distinct positive values, e.g. [0, 5, 5, -1] becomes [5], and the repository is queried
        // only if any remain.
        if (request.DocumentIds is { } && request.DocumentIds.FastAny(f => true))
        {
            var tmpIds = request.DocumentIds.Where(x => x > 0).Distinct().ToList();

            if (tmpIds.FastAny())
            {
                var tmpDocuments = _documentRepository.GetShort(tmpIds);
                tmpResult.Documents = tmpDocuments;
            }
        }

        // File ids get the same positive/distinct filtering, but the repository call is made even
        // when the filtered list is empty.
        if (request.FileIds is { } && request.FileIds.FastAny(f => true))
        {
            var tmpFileIds = request.FileIds.Where(x => x > 0).Distinct().ToList();

            var tmpFiles = _fileRepository.GetByIds(tmpFileIds);
            tmpResult.Files = tmpFiles;
        }

        // Directory ids are expanded (to descendants when Recursive is set) and documents are
        // fetched with one repository call per directory.
        if (request.DirectoryIds is { } && request.DirectoryIds.FastAny(f => true))
        {
            var tmpDirectoryIds = ResolveDirectoryIds(request.DirectoryIds, request.Recursive);

            List<DocumentInfo> tmpDocuments = [];
            foreach (var dirId in tmpDirectoryIds)
            {
                var res = _documentRepository.GetShort(dirId);

                if (res.FastAny())
                {
                    tmpDocuments.AddRange(res);
                }
            }

            // Documents fetched by id are placed ahead of those found through directories; the two
            // lists are concatenated without removing duplicates.
            if (tmpResult.Documents != null)
            {
                tmpDocuments.InsertRange(0, tmpResult.Documents);
            }

            tmpResult.Documents = tmpDocuments;
        }

        return tmpResult;
    }

    /// <summary>
    /// Breadth-first walk over the directory hierarchy in which the visited set doubles as the
    /// result, ordered by first visit. Non-positive input ids are dropped. Without recursion the
    /// result is just the distinct positive inputs. Example: inputs [3, 3] with children of 3 being
    /// [4, 5] and children of 4 being [5] give [3, 4, 5].
    /// </summary>
    private List<long> ResolveDirectoryIds(IEnumerable<long> directoryIds, bool recursive)
    {
        HashSet<long> visited = [];
        if (directoryIds == null)
        {
            return visited.ToList();
        }

        Queue<long> queue = new(directoryIds.Where(x => x > 0));

        while (queue.Count > 0)
        {
            long currentDirectoryId = queue.Dequeue();

            // Add returns false for an id already reached, so cycles or shared children in the
            // hierarchy cannot loop or repeat.
            if (!visited.Add(currentDirectoryId))
            {
                continue;
            }

            if (!recursive)
            {
                continue;
            }

            List<long> children = _directoryHierarchyRepository.GetChildren(currentDirectoryId);
            if (children is not { Count: > 0 })
            {
                continue;
            }

            // The Contains filter only trims the queue; an id enqueued twice before its first
            // visit is still caught by the Add check above.
            foreach (long childId in children.Where(x => x > 0 && !visited.Contains(x)))
            {
                queue.Enqueue(childId);
            }
        }

        return visited.ToList();
    }

    /// <summary>
    /// Splits a total into chunk sizes, with only the last chunk smaller, e.g. total 10 and batch 4
    /// give [4, 4, 2]; a zero or negative argument gives an empty list.
    /// </summary>
    private static List<int> BuildBatchSizes(int totalCount, int batchSize)
    {
        List<int> result = [];
        if (totalCount <= 0 || batchSize <= 0)
        {
            return result;
        }

        for (int offset = 0; offset < totalCount; offset += batchSize)
        {
            result.Add(Math.Min(batchSize, totalCount - offset));
        }

        return result;
    }

    /// <summary>
    /// Builds a log string of distinct positive ids, e.g. [2, 0, 2, 7] gives "2,7"; null input or
    /// no positive ids gives an empty string.
    /// </summary>
    private static string FormatIdsForLog(IEnumerable<long> ids)
    {
        if (ids == null)
        {
            return string.Empty;
        }

        List<long> uniqueIds = ids.Where(x => x > 0).Distinct().ToList();
        if (!uniqueIds.FastAny())
        {
            return string.Empty;
        }

        return string.Join(",", uniqueIds);
    }

    /// <summary>
    /// Result for a file that could not be resolved: no scan is needed, no profile applies and the
    /// action is not allowed, so callers stop here.
    /// </summary>
    private static FileDlpScanCheckResult BuildNotFoundResult(long? documentId, long fileId, long? directoryId, DlpScanActions action, string message)
    {
        return new FileDlpScanCheckResult
        {
            Action = action,
            DocumentId = documentId,
            FileId = fileId,
            DirectoryId = directoryId,
            NeedScan = false,
            HasApplicableProfile = false,
            IsAllowed = false,
            Message = message
        };
    }
    #endregion

    #region public methods

    /// <summary>
    /// Maps the internal decision to client flags. CanDownloadNow requires permission with no scan
    /// running or just started. IsPending covers both a running and a newly started scan, while
    /// ScanStarted covers only the new one. Example: HasActiveScan true gives CanDownloadNow false,
    /// IsPending true, ScanStarted false.
    /// </summary>
    public FileDownloadCheckResult GetFileDownloadScanStatus(FileDlpScanRequest request, User user)
    {
        FileDlpScanCheckResult coreResult = GetFileDownloadScanStatusInternal(request, user);
        return new FileDownloadCheckResult
        {
            CanDownloadNow  = coreResult.IsAllowed && !coreResult.HasActiveScan && !coreResult.ShouldEnqueue,
            IsPending       = coreResult.HasActiveScan || coreResult.ShouldEnqueue,
            ScanStarted     = coreResult.ShouldEnqueue,
            Message         = coreResult.Message,
            DocumentId      = coreResult.DocumentId,
            FileId          = coreResult.FileId,
        };
    }

    private FileDlpScanCheckResult GetFileDownloadScanStatusInternal(FileDlpScanRequest request, User user)
    {
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Запрос не может быть пустым.");
        }

        var tmpModule = user?.ApiContext?.Module;

        var tmpDocumentId = request.DocumentId;
        var tmpDirectoryId = request.DirectoryId;
        var tmpFileId = request.FileId;

        // Ids are resolved in order: the document from the file, then the directory (and possibly
        // the file) from the document record, then the directory from the file record. The
        // document comes first so its record can supply the file id when the request carries 0.
        if (!tmpDocumentId.HasValue)
        {
            tmpDocumentId = _documentRepository?.GetDocumentIdByFileId(tmpFileId);
        }

        if (tmpDocumentId.HasValue && !tmpDirectoryId.HasValue)
        {
            var tmpDocumentInfo = _documentRepository.GetShort(new List<long> {tmpDocumentId.Value}).FirstOrDefault();
            tmpDirectoryId = tmpDocumentInfo?.DirectoryId;
            // A non-zero file id from the request wins; 0 is replaced by the document's file id,
            // or stays 0 if the document was not found.
            tmpFileId = tmpFileId == 0 ? tmpDocumentInfo?.FileId ?? 0 : tmpFileId;
        }

        if (!tmpDirectoryId.HasValue && tmpFileId > 0)
        {
            tmpDirectoryId = _fileRepository.Get(tmpFileId)?.DirectoryId;
        }

        // After resolution, a non-positive file id means there is nothing to download.
        if (tmpFileId <= 0)
        {
            return BuildNotFoundResult(tmpDocumentId, tmpFileId, tmpDirectoryId, DlpScanActions.Download, "Файл для скачивания не найден.");
        }

        // The customer can only be derived when a directory id is known; otherwise it stays null.
        var tmpCustomerId = tmpDirectoryId.HasValue ? ResolveCustomerId(tmpDirectoryId.Value) : null;

        // Without the processing service, or when this module does not require DLP for downloads,
        // no scan state is consulted at all.
        if (_fileDlpProcessingService == null || !IsDlpRequiredForAction(DlpScanActions.Download, tmpModule))
        {
            return BuildBypassedScanResult(tmpDocumentId, tmpFileId, tmpDirectoryId, tmpCustomerId, DlpScanActions.Download);
        }

        var tmpNeedScan = CheckFileNeedScan(
            tmpDocumentId,
            tmpFileId,
            tmpDirectoryId,
            tmpCustomerId,
            DlpScanActions.Download,
            tmpModule);

        // The customer for a new operation falls back from the need-scan result to the directory's
        // customer and then to the user's.
        var tmpCustomerIdForOperation = tmpNeedScan.CustomerId ?? tmpCustomerId ?? user?.CustomerId;
        var tmpAccessDecision = GetDlpScanStatus(tmpNeedScan.DocumentId, tmpNeedScan.FileId, tmpNeedScan.DirectoryId, DlpScanActions.Download, tmpModule);
        // Any operation returned for this file, action and document counts as existing; a null
        // list counts as none.
        var tmpHasExistingOperation = _fileDlpProcessingService.GetByFileAndAction(
            tmpNeedScan.FileId,
            DlpScanActions.Download,
            tmpNeedScan.DocumentId)?.Count > 0;

        // Starts as allowed; each branch below overwrites the flags it decides.
        var tmpCoreResult = new FileDlpScanCheckResult
        {
            Action = DlpScanActions.Download,
            DocumentId = tmpNeedScan.DocumentId,
            FileId = tmpNeedScan.FileId,
            DirectoryId = tmpNeedScan.DirectoryId,
            CustomerId = tmpNeedScan.CustomerId,
            HasApplicableProfile = tmpNeedScan.HasApplicableProfile,
            NeedScan = tmpNeedScan.NeedScan,
            Message = tmpNeedScan.Message,
            IsAllowed = true
        };

        // Branches are checked in this order: no scan needed, scan running, operation already
        // exists, new scan to enqueue, stored decision. A running scan is therefore reported as
        // pending even when an operation also exists.
        if (!tmpNeedScan.NeedScan || !tmpNeedScan.HasApplicableProfile)
        {
            tmpCoreResult.IsAllowed = true;
            tmpCoreResult.HasActiveScan = false;
            tmpCoreResult.ShouldEnqueue = false;
            tmpCoreResult.NeedScan = false;
            return tmpCoreResult;
        }

        // IsAllowed stays true here, but the wrapper still blocks the download because
        // HasActiveScan is set.
        if (tmpAccessDecision.HasActiveScan)
        {
            tmpCoreResult.IsAllowed = true;
            tmpCoreResult.HasActiveScan = true;
            tmpCoreResult.ShouldEnqueue = false;
            tmpCoreResult.Message = tmpAccessDecision.Message;
            if (string.IsNullOrWhiteSpace(tmpCoreResult.Message))
            {
                tmpCoreResult.Message = "Идёт DLP/AV-проверка файла.";
            }

            return tmpCoreResult;
        }

        // An existing operation prevents a second enqueue; a denial falls back to fixed text when
        // the stored decision has no message.
        if (tmpHasExistingOperation)
        {
            tmpCoreResult.IsAllowed = tmpAccessDecision.IsAllowed;
            tmpCoreResult.HasActiveScan = tmpAccessDecision.HasActiveScan;
            tmpCoreResult.ShouldEnqueue = false;
            tmpCoreResult.Message = tmpAccessDecision.IsAllowed == false
                ? (tmpAccessDecision.Message ?? "Доступ к скачиванию файла запрещён политикой безопасности.")
                : tmpNeedScan.Message;
            return tmpCoreResult;
        }

        if (tmpNeedScan.ShouldEnqueue)
        {
            // The operation is recorded with the initiating user before the scan itself is
            // requested; both calls receive the same customer id.
            _fileDlpProcessingService.Enqueue(
                tmpNeedScan.FileId,
                tmpCustomerIdForOperation,
                tmpNeedScan.Action,
                tmpNeedScan.DocumentId,
                user?.Id);

            RequestDlpScan(
                tmpNeedScan.FileId,
                tmpNeedScan.DirectoryId,
                tmpNeedScan.Action,
                tmpNeedScan.DocumentId,
                tmpCustomerIdForOperation,
                user);

            tmpCoreResult.IsAllowed = true;
            tmpCoreResult.HasActiveScan = false;
            tmpCoreResult.ShouldEnqueue = true;
            tmpCoreResult.NeedScan = true;
            tmpCoreResult.Message = "Файл отправлен на DLP/AV-проверку, по результату придёт уведомление.";
            return tmpCoreResult;
        }

        // Reached when a scan is needed but nothing is to be enqueued and no operation exists, so
        // the stored access decision is used as is.
        tmpCoreResult.IsAllowed = tmpAccessDecision.IsAllowed;
        tmpCoreResult.HasActiveScan = tmpAccessDecision.HasActiveScan;
        tmpCoreResult.ShouldEnqueue = false;
        tmpCoreResult.NeedScan = tmpNeedScan.NeedScan;
        tmpCoreResult.Message = tmpAccessDecision.IsAllowed ? tmpNeedScan.Message : (tmpAccessDecision.Message ?? "Доступ к скачиванию файла запрещён политикой безопасности.");
        if (tmpCoreResult.HasActiveScan && string.IsNullOrWhiteSpace(tmpCoreResult.Message))
        {
            tmpCoreResult.Message = "Идёт DLP/AV-проверка файла.";
        }

        return tmpCoreResult;
    }

    /// <summary>
    /// Shortcut-type documents abort the whole request before anything is shared. Each document
    /// gets its own ShareInternal need-scan decision. NeedScan and HasApplicableProfile are true if
    /// any document has them, and Reason is the first non-blank reason.
    /// </summary>
    public DocumentShareDlpResult ShareEntityWithDlp(ShareEntityRequest request)
    {
        CheckRights(request);

        var tmpDocuments = _documentRepository.GetShort(request.Ids.ToList()).ToList();

        if (tmpDocuments.Any(x => x.Type.IsLabel()))
        {
            throw new ApiException(ApiStatusCode.ShareLabel, "Cannot share a shortcut");
        }

        List<(DocumentInfo Document, FileDlpScanCheckResult Decision)> tmpDecisions =
            new(tmpDocuments.Count);

        var tmpAction = DlpScanActions.ShareInternal;

        foreach (var tmpDocument in tmpDocuments)
        {
            var tmpDecision = CheckFileNeedScan(tmpDocument.Id, tmpDocument.FileId, tmpDocument.DirectoryId,
                null,
                DlpScanActions.ShareInternal,
                request.User?.ApiContext?.Module);
            tmpDecisions.Add((tmpDocument, tmpDecision));
        }

        bool tmpNeedScan = tmpDecisions.Any(item => item.Decision.NeedScan);
        bool tmpHasApplicableProfile = tmpDecisions.Any(item => item.Decision.HasApplicableProfile);
        string tmpReason = tmpDecisions
            .Select(item => item.Decision.Reason)
            .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

        // When no document both needs a scan and has a profile, the original request is shared
        // unchanged and nothing is deferred.
        if (!tmpHasApplicableProfile || !tmpNeedScan)
        {
            ShareEntity(request);
            return new DocumentShareDlpResult
            {
                Deferred = false,
                NeedScan = tmpNeedScan,
                HasApplicableProfile = tmpHasApplicableProfile,
                Reason = tmpReason
            };
        }

        // Documents needing a new scan. A document that needs a scan but is neither enqueued,
        // scanning nor allowed falls into none of the groups below and is not shared.
        List<(long Id, long FileId, long? CustomerId, DlpScanActions Action, long DirectoryId)> tmpScanItems =
            tmpDecisions
                .Where(item => item.Decision.NeedScan && item.Decision.ShouldEnqueue)
                .Select(item => (item.Document.Id, item.Document.FileId, item.Decision.CustomerId,
                    item.Decision.Action, item.Document.DirectoryId))
                .ToList();

        // Documents that need no scan, or whose stored check already allows them, are shared now,
        // through a copy of the request limited to their ids.
        List<long> tmpReadyDocumentIds =
            tmpDecisions
                .Where(item => !item.Decision.NeedScan
                    || !item.Decision.ShouldEnqueue && !item.Decision.HasActiveScan && item.Decision.IsAllowed)
                .Select(item => item.Document.Id)
                .ToList();

        if (tmpReadyDocumentIds.Count > 0)
        {
            // The copy keeps every request setting but only the ready ids; ToList gives it its own
            // user and role lists.
            ShareEntityRequest tmpDirectRequest = new()
            {
                User = request.User,
                Ids = tmpReadyDocumentIds,
                UserIds = request.UserIds?.ToList(),
                EntityType = request.EntityType,
                Type = request.Type,
                RoleIds = request.RoleIds?.ToList(),
                Notify = request.Notify,
                ApiContext = request.ApiContext,
                Recursive = request.Recursive,
            };

            ShareEntity(tmpDirectRequest);
        }

        // The enqueue uses each decision's action, while the scan request and pending share use
        // ShareInternal; the pending share keeps the full original request.
        foreach (var item in tmpScanItems)
        {
            _fileDlpProcessingService?.Enqueue(item.FileId, item.CustomerId, item.Action, item.Id, request.User?.Id);
            RequestDlpScan(
                fileId: item.FileId,
                directoryId: item.DirectoryId,
                action: tmpAction,
                documentId: item.Id,
                customerId: item.CustomerId,
                initiator: request.User);

            SavePendingShare(item.Id, item.FileId, item.CustomerId, request, tmpAction);
        }

        // Documents whose scan is already running are saved to be shared once their check
        // finishes.
        var tmpNotQueued = tmpDecisions
            .Where(item => item.Decision.NeedScan && !item.Decision.ShouldEnqueue && item.Decision.HasActiveScan)
            .ToList();
        foreach (var item in tmpNotQueued)
        {
            SavePendingShare(item.Document.Id, item.Document.FileId, item.Decision.CustomerId, request, tmpAction);
        }

        // Deferred is true when at least one document's share was saved to wait for a scan.
        return new DocumentShareDlpResult
        {
            Deferred = tmpScanItems.Count > 0 || tmpNotQueued.Count > 0,
            NeedScan = tmpNeedScan,
            HasApplicableProfile = tmpHasApplicableProfile,
            Reason = tmpReason
        };
    }

    /// <summary>
    /// Shares directly with no DLP step; a null request throws ArgumentNullException.
    /// </summary>
    public void ShareEntityQueue(ShareEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        ShareEntity(request);
    }

    #endregion
}

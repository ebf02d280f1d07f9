/*
 * Moves documents between directories and decides, for single files and for batches, whether a
 * DLP/AV scan must run before an action may go ahead. TryMoveDocument checks edit rights and name
 * clashes, relocates stored version files, saves the document and optional file entity, publishes
 * size recalculation messages and appends audit entries through GetUserActionMove. The single-file
 * scan check builds a DlpScanMassRequest from a document, directory or file id and passes it to
 * the mass CheckFileNeedScan. That method merges stored processing records, resolved profiles and
 * access decisions into one result per file. CheckBatchNeedScan runs that check unless the action
 * is bypassed, then folds the item flags into one batch verdict and message.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Dlp.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService : IDocumentService, IDisposable
{
    /// <summary>
    /// Throws when the target is the current directory or does not exist, and returns false when
    /// rights checks fail. On success it mutates the document and optional file entity, persists
    /// them and appends three audit entries to the caller's actions list.
    /// </summary>
    private bool TryMoveDocument(DocumentInfo document, User user, long targetDirectoryId, bool restoreToOriginalDirectories, string originDocumentName, List<UserActionData> actions, UserActionType userActionType, FileEntity? file = null)
    {
        // The comparison uses the document's current DirectoryId, so this rejection happens before
        // any lookup.
        if (targetDirectoryId == document.DirectoryId)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"Can not move to self {document.DirectoryId}");
        }
        var newDir = _directoryService.GetLocalDir(targetDirectoryId);
        // The origin directory is read before DirectoryId is overwritten further down, so the
        // audit entry can still show where the document came from.
        var originDir = _directoryService.GetLocalDir(document.DirectoryId);
        if (newDir == null)
        {
            throw new ApiException(ApiStatusCode.Conflict, $"Can not restore directory not found {targetDirectoryId}");
        }

        // A restore by a super admin skips both rights checks. A null user gives false here, so
        // the restore is not treated as approved.
        var restoreWasApproved = userActionType == UserActionType.RestoreDocument && (user?.IsSuperAdmin() ?? false);
        if (!restoreWasApproved && !_directoryService.HasRightsToDirectory(newDir, user, AccessType.Edit))
        {
            return false;
        }
        // The second check uses the target id rather than the loaded directory and is skipped when
        // restoring to original directories.
        if (!restoreWasApproved && !restoreToOriginalDirectories && !_directoryService.HasRightsToDirectory(targetDirectoryId, user, AccessType.Edit))
        {
            return false;
        }

        // On a name clash in the target, the document is renamed before saving. originDocumentName
        // keeps the old name for the audit path.
        if (_documentRepository.IsExistsInDirectory(newDir.Id, document.Name))
        {
            document.Name = GetCopyName(document.Name, newDir.Id);
        }
        // Stored files are moved from the file entity's own directory when one is passed,
        // otherwise from the document's directory. A file already in the target causes no file
        // move, even though the document itself moves.
        var moveFromDirectoryId = file?.DirectoryId ?? document.DirectoryId;
        if (file != null && moveFromDirectoryId != targetDirectoryId)
        {
            var versions = _documentRepository.GetVersions(document.Id).ToList();
            foreach (var storageVersion in versions)
            {
                // Only versions with a positive Size have their stored file moved.
                if (storageVersion.Size > 0)
                {
                    _fileService.Move(moveFromDirectoryId, targetDirectoryId, storageVersion.FileId);
                }
            }

            // The file entity is updated so the record saved below matches the new location of its
            // data.
            file.DirectoryId = targetDirectoryId;
        }

        document.DirectoryId = targetDirectoryId;
        // Only a label-type document that is being restored loses its SourceDirectoryId.
        if (document.Type.IsLabel() && userActionType == UserActionType.RestoreDocument)
        {
            document.SourceDirectoryId = null;
        }

        // Hash is cleared on every successful move and persisted together with the new directory.
        document.Hash = null;
        _documentRepository.Save(new List<DocumentInfo> { document });
        if (file != null)
        {
            _fileRepository.Save(new List<FileEntity> { file });
        }

        SendRecalcEvent(document);
        // Size recalculation is requested for both directories only when the stored data actually
        // changed directory. SendRecalcEvent above is sent regardless.
        if (moveFromDirectoryId != targetDirectoryId)
        {
            _singleRmqBus.Publish(new RecalcDirectorySizeMessage { DirectoryId = moveFromDirectoryId });
            _singleRmqBus.Publish(new RecalcDirectorySizeMessage { DirectoryId = targetDirectoryId });
        }

        // Audit entries are built after saving, so they carry the final, possibly renamed, name
        // and the new directory.
        GetUserActionMove(user, userActionType, document, originDocumentName, originDir, newDir, actions);
        return true;
    }

    /// <summary>
    /// Wraps MoveDocument with the MoveDocument action type and turns a false result into a
    /// NotAcceptable error. When it does not throw, it returns true.
    /// </summary>
    public bool MoveDocumentExceptionThrow(long[] ids, User user, long? toDirectoryId)
    {
        if (!MoveDocument(ids, user, toDirectoryId, UserActionType.MoveDocument))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not move a document to directory {toDirectoryId}");
        }

        return true;
    }

    /// <summary>
    /// Adds one document entry and two folder entries cloned from it, for source and destination,
    /// both marked IsAdditional. OldValue is built from the original name in the old directory, and
    /// NewValue from the current name in the new one. For example, "a.txt" moved into a directory
    /// that already holds "a.txt" gets a NewValue built from the name GetCopyName returned.
    /// </summary>
    private void GetUserActionMove(User user, UserActionType userActionType, DocumentInfo document, string originDocumentName, DocumentDirectory originDirectory, DocumentDirectory directory, List<UserActionData> actions)
    {
        var action = new UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.Document,
            EntityId = document.Id,
            Type = userActionType,
            UserId = user.Id,
            CustomerId = user.CustomerId,
            Obj = new MoveDocumentUserActionJson
            {
                Context = user.ApiContext,
                Document = document,
                OriginDocumentName = originDocumentName,
                OldDirectory = originDirectory,
                NewDirectory = directory,
                OldValue = _createPathService.GetDocumentPath(originDocumentName, originDirectory.Id),
                NewValue = _createPathService.GetDocumentPath(document.Name, directory.Id)
            }
        };

        var sourceDirectoryAction = action.Clone();
        sourceDirectoryAction.EntityType = EntityTypes.Folder;
        sourceDirectoryAction.EntityId = originDirectory.Id;
        sourceDirectoryAction.IsAdditional = true;
        var destinationDirectoryAction = action.Clone();
        destinationDirectoryAction.EntityType = EntityTypes.Folder;
        destinationDirectoryAction.EntityId = directory.Id;
        destinationDirectoryAction.IsAdditional = true;

        // The list order is document entry, then source folder, then destination folder.
        actions.Add(action);
        actions.Add(sourceDirectoryAction);
        actions.Add(destinationDirectoryAction);
    }

    public bool RestoreDocument(long[] ids, User user, long? toDirectoryId)
    {
        ArgumentNullException.ThrowIfNull(user);
        // ApiContext is cleared on the caller's user object before the move, so the recorded
        // Context of a restore is null.
        user.ApiContext = null;
        return MoveDocument(ids, user, toDirectoryId, UserActionType.RestoreDocument);
    }

    public void AddRoles(List<long> ids, List<long> roleIds, AccessType type, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Role assignment is delegated with the Document entity type and the acting user's id.
        _accessRightsService.AddRoles(ids, roleIds, EntityTypes.Document, type, user.Id);
    }

    /// <summary>
    /// Проверяет, нужно ли провести проверку файла через DLP/AV.
    /// Проверяемый файл в первую очередь приходит как FileId.
    /// </summary>
    public FileDlpScanCheckResult? CheckFileNeedScan(
        long? documentId,
        long fileId,
        long? directoryId,
        long? customerId,
        DlpScanActions action,
        Modules? module = null)
    {
        var request = new DlpScanMassRequest
        {
            FileId = fileId,
            Action = action,
            CustomerId = customerId,
            Module = module
        };

        // A document id takes precedence over directoryId. The directory is then taken from the
        // document itself, and an unknown document throws NotFound.
        if (documentId.HasValue)
        {
            var documents = _documentRepository.GetShort(new List<long> { documentId.Value });
            var document = documents.FirstOrDefault();
            if (document == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {documentId}");
            }

            request.Directory = _documentDirectoryRepository.GetByIds(new List<long> { document.DirectoryId }).FirstOrDefault();
            // With a document, the result's FileId comes from that document's FileId, not from the
            // fileId argument.
            request.Documents = documents;
        }
        else if (directoryId.HasValue)
        {
            request.Directory = _documentDirectoryRepository.GetByIds(new List<long> { directoryId.Value }).FirstOrDefault();
        }

        // The file is loaded by id only when no document was resolved.
        if (!request.Documents.FastAny())
        {
            request.Files = _fileRepository.GetByIds(new List<long> { fileId });
        }

        // The result is null when the mass check returns nothing, for example when the file id
        // matches no file and no document was given.
        return CheckFileNeedScan(request).FirstOrDefault();
    }

    /// <summary>
    /// Results are built from Documents when any exist, otherwise from Files. With neither, the
    /// result is an empty list.
    /// </summary>
    public ICollection<FileDlpScanCheckResult> CheckFileNeedScan(DlpScanMassRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = new List<FileDlpScanCheckResult>();
        var directoryId = request.Directory?.Id;
        var customerId = request.CustomerId;
        var action = request.Action;
        long[] fileIds;

        // When DLP is not required for this action and module, or no processing service exists,
        // every item gets a bypassed result and no processing records are read.
        if (!IsDlpRequiredForAction(action, request.Module) || _fileDlpProcessingService == null)
        {
            if (request.Documents.FastAny())
            {
                foreach (var document in request.Documents)
                {
                    result.Add(BuildBypassedScanResult(document.Id, document.FileId, directoryId, customerId, action));
                }
            }
            else if (request.Files.FastAny())
            {
                foreach (var file in request.Files)
                {
                    result.Add(BuildBypassedScanResult(null, file.Id, directoryId, customerId, action));
                }
            }

            return result;
        }

        if (request.Documents.FastAny())
        {
            // Each document's FileId is collected so all stored processing records can be fetched
            // in one call below.
            fileIds = request.Documents.Select(x => x.FileId).ToArray();
            foreach (var document in request.Documents)
            {
                result.Add(new FileDlpScanCheckResult
                {
                    Action = action,
                    DocumentId = document.Id,
                    FileId = document.FileId,
                    DirectoryId = directoryId,
                    CustomerId = customerId
                });
            }
        }
        else if (request.Files.FastAny())
        {
            foreach (var file in request.Files)
            {
                result.Add(new FileDlpScanCheckResult
                {
                    Action = action,
                    FileId = file.Id,
                    DirectoryId = directoryId,
                    CustomerId = customerId
                });
            }

            fileIds = request.Files.Select(x => x.Id).ToArray();
        }
        else
        {
            return result;
        }

        // Processing records for all files are loaded once and grouped by file id, and profiles
        // are resolved once for the whole request.
        var dbProcessings = _fileDlpProcessingService
            .GetByFileIds(fileIds, action)
            .GroupBy(x => x.FileId)
            .ToList();
        var profiles = _fileDlpProcessingService.ResolveProfiles(request.CustomerId, request.Action);
        foreach (var item in result)
        {
            // A file with no stored records gets an empty list, which counts as neither active nor
            // completed.
            var processings = dbProcessings.FirstOrDefault(x => x.Key == item.FileId)?.ToList() ?? new List<FileDlpProcessingEntity>(0);
            _fileDlpProcessingService.FillCheckNeedScan(item, profiles);
            // FillCheckNeedScan sets NeedScan and HasApplicableProfile. Enqueueing starts as true
            // only when both are set.
            item.ShouldEnqueue = item.NeedScan && item.HasApplicableProfile;
            var hasActiveProcessing = processings.Any(x => x.Status is FileDlpProcessingStatus.Pending or FileDlpProcessingStatus.InProgress);
            // A Cancelling record counts as a stored result only once Attempts has reached
            // MaxAttempts. For example, with Attempts 3 and MaxAttempts 3 it counts, but with
            // Attempts 2 it does not.
            var hasStoredCheckResult = processings.Any(x => x.Status is FileDlpProcessingStatus.Completed or FileDlpProcessingStatus.Blocked or FileDlpProcessingStatus.Cancelled
                || (x.Status == FileDlpProcessingStatus.Cancelling && !(x.Attempts < x.MaxAttempts)));

            // An active or finished check prevents queuing the same file again.
            if (hasActiveProcessing || hasStoredCheckResult)
            {
                item.ShouldEnqueue = false;
            }

            // When the decision is null, IsAllowed and Message keep the values FillCheckNeedScan
            // gave them.
            var decision = _fileDlpProcessingService.GetAccessDecision(item, processings);

            if (decision != null)
            {
                // The scan counts as active if either the decision or a Pending/InProgress record
                // says so. A default message is used when the decision gave none.
                item.HasActiveScan = decision.HasActiveScan || hasActiveProcessing;
                item.IsAllowed = decision.IsAllowed;
                item.Message = decision.Message;
                if (item.HasActiveScan && string.IsNullOrWhiteSpace(item.Message))
                {
                    item.Message = "Идёт DLP/AV-проверка файла.";
                }

                if (item.HasActiveScan)
                {
                    item.ShouldEnqueue = false;
                }
            }

            // An active record marks the scan active and stops enqueueing even when no decision
            // was returned.
            if (hasActiveProcessing)
            {
                item.HasActiveScan = true;
                item.ShouldEnqueue = false;
            }

            // An upload with a scan still running is allowed, overriding the decision's IsAllowed,
            // and gets an informational message.
            if (action == DlpScanActions.Upload && item.HasActiveScan)
            {
                item.IsAllowed = true;
                item.Message = "Файл загружен, идёт DLP/AV-проверка.";
            }
        }

        return result;
    }

    public BatchDlpScanResult CheckBatchNeedScan(BatchDlpScanRequest request, User? user)
    {
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Запрос на DLP/AV-проверку не может быть пустым.");
        }

        // The module comes from the user's ApiContext. Unlike the mass check, the bypass decision
        // here does not look at the processing service, although the later mass check still does.
        var module = user?.ApiContext?.Module;
        var bypass = !IsDlpRequiredForAction(request.Action, module);
        var dlpRequest = ResolveBatchItems(request);
        // The batch starts fully permissive, and only items turn flags off or on.
        var batchResult = new BatchDlpScanResult
        {
            IsAllowed = true,
            CanProceedNow = true,
            HasActiveScan = false,
            NeedScan = false,
            ShouldEnqueue = false,
            Items = new List<FileDlpScanCheckResult>()
        };
        // Stays empty unless Information logging is enabled. It is reused in the completion log.
        var requestedDirectoryIds = string.Empty;
        var itemBlockMessages = new List<string>();
        if (_logger.IsEnabled(LogLevel.Information))
        {
            requestedDirectoryIds = FormatIdsForLog(request.DirectoryIds ?? Enumerable.Empty<long>());
            _logger.LogInformation(
                "DlpCheckBatch start;Action={RequestAction};Recursive={RequestRecursive};DirectoryIds={RequestedDirectoryIds};DocumentIdsCount={DocumentIdsCount};FileIdsCount={FileIdsCount}",
                (int)request.Action,
                request.Recursive,
                requestedDirectoryIds,
                request.DocumentIds?.Count ?? 0,
                request.FileIds?.Count ?? 0);
        }

        if (bypass)
        {
            // In bypass, each item uses its own DirectoryId and the user's CustomerId. Files are
            // ignored whenever any documents were resolved.
            if (dlpRequest.Documents.FastAny())
            {
                foreach (var document in dlpRequest.Documents)
                {
                    batchResult.Items.Add(BuildBypassedScanResult(
                        document.Id,
                        document.FileId,
                        document.DirectoryId,
                        user?.CustomerId,
                        request.Action));
                }
            }
            else if (dlpRequest.Files.FastAny())
            {
                foreach (var file in dlpRequest.Files)
                {
                    batchResult.Items.Add(BuildBypassedScanResult(
                        null,
                        file.Id,
                        file.DirectoryId,
                        user?.CustomerId,
                        request.Action));
                }
            }
        }
        else
        {
            // ProcessBatchItem sets CustomerId only for ApproveRequiredApply before running the
            // mass check.
            batchResult.Items.AddRange(ProcessBatchItem(dlpRequest, user));
        }

        foreach (var item in batchResult.Items)
        {
            // An item is safe only when it is allowed with no active scan and nothing queued. It
            // is hard-blocked when it is disallowed with neither. A disallowed item that is still
            // scanning stops CanProceedNow but does not set IsAllowed to false.
            var isSafeForNow = item.IsAllowed && !item.HasActiveScan && !item.ShouldEnqueue;
            var isHardBlocked = !item.IsAllowed && !item.HasActiveScan && !item.ShouldEnqueue;

            if (item.HasActiveScan)
            {
                batchResult.HasActiveScan = true;
            }

            if (item.NeedScan)
            {
                batchResult.NeedScan = true;
            }

            if (item.ShouldEnqueue)
            {
                batchResult.ShouldEnqueue = true;
            }

            if (!isSafeForNow)
            {
                batchResult.CanProceedNow = false;
            }

            if (isHardBlocked)
            {
                batchResult.IsAllowed = false;
                if (!string.IsNullOrWhiteSpace(item.Message))
                {
                    itemBlockMessages.Add(item.Message);
                }
            }
        }

        // The first non-blank block message becomes the batch message. The completion log is
        // skipped on this early return.
        if (!batchResult.IsAllowed)
        {
            batchResult.Message = itemBlockMessages.FirstOrDefault();
            return batchResult;
        }

        // When this branch is reached, no item is hard-blocked, so every unsafe item has an active
        // scan or is queued. That means one of the two messages is always set, and an active scan
        // takes precedence.
        if (!batchResult.CanProceedNow)
        {
            if (batchResult.HasActiveScan)
            {
                batchResult.Message = "Идёт проверка DLP/AV для выбранных элементов.";
            }
            else if (batchResult.ShouldEnqueue)
            {
                batchResult.Message = "Файлы поставлены в очередь на DLP/AV-проверку.";
            }

            return batchResult;
        }

        // The completion log is written only when every item is safe to proceed now.
        batchResult.Message = null;
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "DlpCheckBatch completed;Action={RequestAction};Recursive={RequestRecursive};DirectoryIds={RequestedDirectoryIds};IsAllowed={ResultIsAllowed};CanProceedNow={ResultCanProceedNow};HasActiveScan={ResultHasActiveScan};NeedScan={ResultNeedScan};ShouldEnqueue={ResultShouldEnqueue}",
                (int)request.Action,
                request.Recursive,
                requestedDirectoryIds,
                batchResult.IsAllowed,
                batchResult.CanProceedNow,
                batchResult.HasActiveScan,
                batchResult.NeedScan,
                batchResult.ShouldEnqueue);
        }

        return batchResult;
    }

    /// <summary>
    /// A null item yields a not-found result with action None and file id 0. Download is routed to
    /// GetFileDownloadScanStatusInternal, and an explicit module overrides the user's.
    /// </summary>
    private FileDlpScanCheckResult ProcessBatchItem(FileDlpScanRequest request, User? user, Modules? module = null)
    {
        if (request == null)
        {
            return BuildNotFoundResult(
                null,
                0,
                null,
                DlpScanActions.None,
                "Элемент батча не задан.");
        }

        if (request.Action == DlpScanActions.Download)
        {
            return GetFileDownloadScanStatusInternal(request, user);
        }

        // Only ApproveRequiredApply passes the user's customer id. All other actions check without
        // one.
        var customerId = request.Action == DlpScanActions.ApproveRequiredApply ? user?.CustomerId : null;

        return CheckFileNeedScan(
            request.DocumentId,
            request.FileId,
            request.DirectoryId,
            customerId,
            request.Action,
            module ?? user?.ApiContext?.Module);
    }

    /// <summary>
    /// Mutates the caller's request: CustomerId is overwritten, and cleared for any action other
    /// than ApproveRequiredApply. Module is filled from the user only when it is not already set.
    /// </summary>
    private ICollection<FileDlpScanCheckResult> ProcessBatchItem(DlpScanMassRequest request, User? user)
    {
        if (request == null)
        {
            return new List<FileDlpScanCheckResult>(1)
            {
                BuildNotFoundResult(
                    null,
                    0,
                    null,
                    DlpScanActions.None,
                    "Элемент батча не задан.")
            };
        }
        var action = request.Action;
        request.CustomerId = action == DlpScanActions.ApproveRequiredApply ? user?.CustomerId : null;
        request.Module ??= user?.ApiContext?.Module;

        return CheckFileNeedScan(request);
    }
}

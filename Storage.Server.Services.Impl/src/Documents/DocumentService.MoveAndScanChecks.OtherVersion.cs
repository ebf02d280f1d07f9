/*
 * Collects the storage file ids that belong to a document, moves and restores documents between
 * directories, grants roles on documents, and decides whether files need a DLP/AV scan. A move
 * resolves a target directory for each document, checks write rights, renames on a name clash,
 * relocates version files, saves the document and file records, then publishes size-recalculation
 * messages and records user actions. Restore maps the requested or stored directory through
 * ChangeRestoreDirectory and then reuses MoveDocument. The batch DLP check resolves items, walks
 * them in chunks, and merges each per-file result from CheckFileNeedScan or the download path into
 * one verdict.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Files;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using System.Threading.Channels;
using System.Collections.Concurrent;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Builds the id list from the current file, every version file, the previews of those
        /// files, the original file when it differs, the preview file and the offline file. Only
        /// the preview id is checked with Contains, so a version whose FileId equals the current
        /// file appears twice. Clearing the preview cache entry is a side effect of calling this.
        /// </summary>
        private List<long> GetAllFilesFoDocument(DocumentInfo document)
        {
            var filesId = new List<long> { document.FileId };

            var versions = _documentRepository.GetVersions(document.Id);
            var versionFileIds = versions.Select(x => x.FileId);
            filesId.AddRange(versionFileIds);

            // Previews are looked up only for the current and version files gathered so far, so
            // previews of the original, preview or offline files are not added.
            var previewItems = _filePreviewRepository.GetByFileId(filesId);
            foreach (var preview in previewItems)
                filesId.Add(preview.PreviewFileId);

            if (document.OriginalFileId != null && document.OriginalFileId != document.FileId)
                filesId.Add(document.OriginalFileId.Value);

            if (document.PreviewFileId != null)
            {
                if (!filesId.Contains(document.PreviewFileId.Value))
                    filesId.Add(document.PreviewFileId.Value);

                // The cached preview value is replaced with null so the cache no longer serves the
                // old preview for this file.
                if (_previewCache.IsExists(document.PreviewFileId.Value))
                    _previewCache.SetValue(document.PreviewFileId.Value, null);
            }
            
            if (document.OfflineFileId != null)
                filesId.Add(document.OfflineFileId.Value);

            return filesId;
        }

        #region Move

        /// <summary>
        /// Returns true at the first readable document whose name already exists in the writable
        /// target directory, and false when none clash or ids is empty. toDirectoryId is not reset
        /// between documents, so once it is resolved from the first document's file it is used for
        /// all later ones.
        /// </summary>
        public bool CheckConflictDocument(long[] ids, User user, long? toDirectoryId)
        {
            ArgumentNullException.ThrowIfNull(user);
            var documents = _documentRepository.GetUserReads(user.Id, ids.Distinct());
            foreach (var document in documents)
            {
                var file = _fileService.GetFileInfo(document.FileId);
                if (toDirectoryId == null)
                    toDirectoryId = file.DirectoryId;

                // With no argument and no file directory, the first directory the repository
                // returns for this user is used as the target.
                if (toDirectoryId == null)
                    toDirectoryId = _documentDirectoryRepository.Get(new GetDocumentDirectory { User = user }).FirstOrDefault()?.Id;

                if (toDirectoryId != null)
                {
                    if (toDirectoryId == document.DirectoryId)
                        throw new ApiException(ApiStatusCode.BadRequest, $"Can not move to self {document.DirectoryId}");
                    // Documents whose target is null after UnDeleteDirectory, or lacks write
                    // rights by object or by id, are skipped instead of failing the whole check.
                    var dir = _directoryService.UnDeleteDirectory(user, (long)toDirectoryId);
                    if (dir == null || !_directoryService.HasRightsToDirectory(dir, user, AccessType.Write)
                        || !_directoryService.HasRightsToDirectory((long)toDirectoryId, user, AccessType.Write))
                        continue;

                    if (_documentRepository.IsExistsInDirectory(dir.Id, document.Name))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Moves only the ids returned by HasRightsToDocuments for Write access and returns true if
        /// at least one document was saved. User actions are collected across the loop and saved in
        /// one call at the end, so an exception thrown for a later document skips that call while
        /// earlier documents stay saved.
        /// </summary>
        public bool MoveDocument(long[] ids, User user, long? toDirectoryId, UserActionType userActionType = UserActionType.Move)
        {
            var documentIds = HasRightsToDocuments(user, AccessType.Write, ids.Distinct().ToList());
            var documents = _documentRepository.GetShort(documentIds.ToList());
            var success = false;
            var requestedDirectoryId = toDirectoryId;
            var userActions = new List<UserActionData>();
            foreach (var document in documents)
            {
                var oldName = document.Name;
                document.Hash = string.Empty;
                var file = _fileService.GetFileInfo(document.FileId);

                // Delete, Undelete and DeleteForever skip EnsureFileOperationAllowed; every other
                // action type, UndeleteMove included, runs it with the user's module, which is
                // null when the user or its context is null.
                if (userActionType != UserActionType.Delete && userActionType != UserActionType.Undelete && userActionType != UserActionType.DeleteForever)
                    EnsureFileOperationAllowed(document, user?.ApiContext?.Module);

                // toDirectoryId is reset per document. With a null argument, each document goes
                // to the directory resolved for its own file.
                toDirectoryId = requestedDirectoryId;
                if (toDirectoryId == null)
                    toDirectoryId = file.DirectoryId;

                // Last fallback: the user's Archive directory. If that is also null, the document
                // is left where it is and not counted as a success.
                if (toDirectoryId == null)
                    toDirectoryId = _directoryService.GetDirectory(DirectoryType.Archive, user)?.Id;

                if (toDirectoryId != null)
                {
                    if (toDirectoryId == document.DirectoryId)
                        throw new ApiException(ApiStatusCode.BadRequest, $"Can not move to self {document.DirectoryId}");
                    var directory = _directoryService.GetLocalDir(toDirectoryId.Value);
                    var oldDirectory = _directoryService.GetLocalDir(document.DirectoryId);
                    // A missing target directory throws Conflict, while failed write rights only
                    // skip the document silently.
                    if (directory != null)
                    {
                        if (_directoryService.HasRightsToDirectory(directory, user, AccessType.Write)
                            && _directoryService.HasRightsToDirectory(toDirectoryId.Value, user, AccessType.Write))
                        {
                            // A clashing name is replaced with the result of GetCopyName for the
                            // target directory before saving.
                            if (_documentRepository.IsExistsInDirectory(directory.Id, document.Name))
                                document.Name = GetCopyName(document.Name, directory.Id);

                            var docFileDirId = file.DirectoryId;
                            var needRaffDirSize = false;
                            // Example: file directory 5, target 9. Every version with Size above
                            // zero is moved from 5 to 9, and needRaffDirSize makes both 5 and 9
                            // recalculate. When the file has no directory, nothing is moved and
                            // only the document size is recalculated.
                            if (docFileDirId != toDirectoryId)
                            {
                                var versions = _documentRepository.GetVersions(document.Id).ToList();
                                foreach (var version in versions)
                                {
                                    // Versions with no size have no stored file to move and are
                                    // skipped, as are files without a source directory.
                                    if (version.Size <= 0 || docFileDirId == null) continue;
                                    _fileService.Move(docFileDirId.Value, toDirectoryId.Value, version.FileId);
                                }

                                needRaffDirSize = docFileDirId != null;
                            }

                            // The file record follows the document into the new directory, so the
                            // next call reads the new directory from the file.
                            document.DirectoryId = toDirectoryId.Value;
                            file.DirectoryId = document.DirectoryId;
                            document.Hash = null;
                            _documentRepository.Save([document]);
                            _fileRepository.Save([file]);
                            success = true;
                            // DeleteOldVersions runs after the save and before the size message,
                            // so the recalculation sees the versions that remain.
                            DeleteOldVersions(document.Id);
                            _singleRmqBus.Publish(new RecalcDocumentSizeMessage { DocumentId = document.Id }); // Обновляем размер документа
                            if (needRaffDirSize)
                            {
                                _singleRmqBus.Publish(new RecalcDirectorySizeMessage { DirectoryId = docFileDirId.Value }); // Обновляем размер исходной директории            
                                if (toDirectoryId != null)
                                    _singleRmqBus.Publish(new RecalcDirectorySizeMessage { DirectoryId = toDirectoryId.Value }); // Обновляем размер конечной директории
                            }

                            // Receives the directory loaded before the move as the origin, so the
                            // logged old path is the pre-move location.
                            GetUserActionMove(user, userActionType, document, oldName, oldDirectory, directory, userActions);
                        }
                    }
                    else
                        throw new ApiException(ApiStatusCode.Conflict, $"Can not restore file directory not found {toDirectoryId.Value}");
                }
            }

            _userActionService.Save(userActions);


            return success;
        }

        /// <summary>
        /// Adds three entries: the document action, plus clones re-targeted at the origin and
        /// destination directories and flagged IsAdditional. Both directories must be non-null,
        /// because their Id is read to build the old and new paths from the old and new names.
        /// </summary>
        private void GetUserActionMove(User user, UserActionType userActionType, DocumentInfo document,
            string originDocumentName, DocumentDirectory originDirectory, DocumentDirectory directory, 
            List<UserActionData> actions)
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
                    Context = user?.ApiContext,
                    Document = document,
                    OriginDocumentName = originDocumentName,
                    OldDirectory = originDirectory,
                    NewDirectory = directory,
                    OldValue = _createPathService.GetDocumentPath(originDocumentName, originDirectory.Id),
                    NewValue = _createPathService.GetDocumentPath(document.Name, directory.Id)
                }
            };

            var originDirectoryUserAction = action.Clone();
            originDirectoryUserAction.EntityType = EntityTypes.Directory;
            originDirectoryUserAction.EntityId = originDirectory.Id;
            originDirectoryUserAction.IsAdditional = true;

            var directoryUserAction = action.Clone();
            directoryUserAction.EntityType = EntityTypes.Directory;
            directoryUserAction.EntityId = directory.Id;
            directoryUserAction.IsAdditional = true;

            actions.Add(action);
            actions.Add(originDirectoryUserAction);
            actions.Add(directoryUserAction);
        }

        /// <summary>
        /// Sets ApiContext to null on the caller's user object, so MoveDocument passes a null
        /// module to EnsureFileOperationAllowed and the caller sees the cleared context afterwards.
        /// </summary>
        public bool RestoreDocument(long[] ids, User user, long? toDirectoryId)
        {
            ArgumentNullException.ThrowIfNull(user);
            user.ApiContext = null;

            // With an explicit target, every id is moved in one MoveDocument call to the directory
            // that ChangeRestoreDirectory returns.
            if (toDirectoryId != null)
            {
                toDirectoryId = ChangeRestoreDirectory(toDirectoryId.Value, user);
                //Если мы получили инфу о директории из карточки, она будет именно в архиве 
                return MoveDocument(ids, user, toDirectoryId, UserActionType.UndeleteMove);
            }

            var documents = _documentRepository.GetShort(ids.ToList());
            var success = false;
            foreach (var document in documents)
            {
                var file = _fileService.GetFileInfo(document.FileId);
                // Without a target, each document goes to the mapped directory of its own file. A
                // file with no directory passes null, which makes MoveDocument fall back to the
                // file directory and then the Archive directory.
                toDirectoryId = file.DirectoryId.HasValue ? ChangeRestoreDirectory(file.DirectoryId.Value, user) : null;
                // success is overwritten on each pass, so the return value reflects only the last
                // document.
                success = MoveDocument([document.Id], user, toDirectoryId, UserActionType.UndeleteMove);
            }

            return success;
        }

        #endregion Move

        #region Permissions

        /// <summary>
        /// Passes the document ids as EntityTypes.Document together with the acting user's id; the
        /// user is required only for that id.
        /// </summary>
        public void AddRoles(List<long> ids, List<long> roleIds, AccessType type, User user)
        {
            ArgumentNullException.ThrowIfNull(user);
            _accessRightsService.AddRoles(ids, roleIds, EntityTypes.Document, type, user.Id);
        }
        #endregion Permissions

        #region Dlp
        /// <summary>
        /// Builds the scan verdict for one file. Example: an existing item with status Failed sets
        /// needCheck, which forces HasActiveScan true and ShouldEnqueue false, and for Upload also
        /// IsAllowed true. Items that are Processing, Pending, PendingRetry, or Cancelled with
        /// Attempts at or above MaxAttempts only block enqueueing and do not set HasActiveScan.
        /// </summary>
        public FileDlpScanCheckResult CheckFileNeedScan(long? documentId, long fileId, long? directoryId, long? customerId, DlpScanActions action, Modules? module = null)
        {
            // A fileId of 0 counts as missing; the document is loaded only when the directory or
            // the file id still has to be filled in.
            if (documentId != null && (directoryId == null || fileId == 0))
            {
                var document = _documentRepository.GetShort([documentId.Value])
                    .FirstOrDefault();

                if (document != null)
                {
                    // A caller-supplied directory wins; the document's directory is used only when
                    // none was given.
                    directoryId ??= document.DirectoryId;
                    if (fileId == 0)
                        fileId = document.FileId;
                }
            }

            // The customer is derived from the directory only when the caller gave none.
            if (customerId == null && directoryId != null)
                customerId = ResolveCustomerId(directoryId.Value);

            // When the action and module do not require DLP, a bypass result is returned before
            // any scan record is read.
            if (!IsDlpRequiredForAction(action, module))
                return BuildBypassedScanResult(documentId, fileId, directoryId, customerId, action);

            // A null answer from the processing service becomes a default result, so the fields
            // below can always be set.
            var result = _fileDlpProcessingService.CheckNeedScan(fileId, customerId, action, documentId) 
                ?? new FileDlpScanCheckResult();
            result.Action = action;
            result.DocumentId = documentId;
            result.FileId = fileId;
            result.DirectoryId = directoryId;
            result.CustomerId = customerId;
            // Enqueueing needs both a scan requirement and an applicable profile; later checks can
            // only turn it off, never back on.
            result.ShouldEnqueue = result.NeedScan && result.HasApplicableProfile;

            var items = _fileDlpProcessingService?.GetByFileAndAction(fileId, action, documentId);
            // The comparison with true turns a null item list into false for both flags.
            bool needCheck = items?.Any(x => x.Status == FileDlpProcessingStatus.New
                || x.Status == FileDlpProcessingStatus.Failed) == true;
            bool IsActive = items?.Any(x => x.Status == FileDlpProcessingStatus.Processing
                || x.Status == FileDlpProcessingStatus.Pending
                || x.Status == FileDlpProcessingStatus.PendingRetry
                || (x.Status == FileDlpProcessingStatus.Cancelled && !(x.Attempts < x.MaxAttempts))) == true;
                            
            if (needCheck || IsActive)
                result.ShouldEnqueue = false;

            //Получаем решение относительно файла 
            var decision = _fileDlpProcessingService?.GetAccessDecision(fileId, customerId, action, documentId);
            // The access decision supplies IsAllowed and Message; HasActiveScan is true when the
            // decision reports one or a New or Failed item exists, and a default in-progress
            // message fills a blank one.
            if (decision != null)
            {
                result.HasActiveScan = decision.HasActiveScan || needCheck;
                result.IsAllowed = decision.IsAllowed;
                result.Message = decision.Message;
                if (result.HasActiveScan && string.IsNullOrWhiteSpace(result.Message))
                    result.Message = "Идёт DLP/AV-проверка файла.";
                if (result.HasActiveScan)
                    result.ShouldEnqueue = false;
            }

            if (needCheck)
            {
                result.HasActiveScan = true;
                result.ShouldEnqueue = false;
            }

            // Uploads are let through while a scan runs, with a message that the file was uploaded
            // and is being checked.
            if (action == DlpScanActions.Upload && result.HasActiveScan)
            {
                result.IsAllowed = true;
                result.Message = "Файл загружен, идёт DLP/AV-проверка.";
            }
            
            return result;
        }

        /// <summary>
        /// Merges per-item results into one verdict. Example: two items, one with HasActiveScan and
        /// one fully allowed, give IsAllowed true, CanProceedNow false and the in-progress message.
        /// The completion log is written only on the path where every item is allowed.
        /// </summary>
        public BatchDlpScanResult CheckBatchNeedScan(BatchDlpScanRequest request, User user, Modules? module = null)
        {
            if (request == null)
                throw new ApiException(ApiStatusCode.BadRequest, "Запрос на DLP/AV-проверку не может быть пустым.");

            // The explicit module takes priority over the module in the user's API context.
            var effectiveModule = module ?? user?.ApiContext?.Module;

            var needBypassDlp = !IsDlpRequiredForAction(request.Action, effectiveModule);

            var batchItems = ResolveBatchItems(request);
            // Item ranges are cut from BuildBatchSizes using the item count and MaxBatchDlpItems.
            var batchSizes = BuildBatchSizes(batchItems.Count, MaxBatchDlpItems);
            var requestedDirectoryIds = FormatIdsForLog(request.DirectoryIds ?? Enumerable.Empty<long>());

            var result = new BatchDlpScanResult
            {
                IsAllowed = true,
                CanProceedNow = true,
                HasActiveScan = false,
                NeedScan = false,
                ShouldEnqueue = false,
                Items = []
            };
            var messages = new List<string>();

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation(
                    "DlpCheckBatch start;Action={RequestAction};Recursive={RequestRecursive};DirectoryIds={RequestedDirectoryIds};DocumentIdsCount={DocumentIdsCount};FileIdsCount={FileIdsCount};ResolvedItemsCount={ItemsCount};BatchCount={BatchSizesCount};BatchSizes={Join}",
                    (int)request.Action,
                    request.Recursive,
                    requestedDirectoryIds,
                    request.DocumentIds?.Count ?? 0,
                    request.FileIds?.Count ?? 0,
                    batchItems.Count,
                    batchSizes.Count,
                    string.Join(",", batchSizes));

            var processed = 0;
            // Example: sizes [100, 50] with 120 items give items 0 to 99 and then 100 to 119,
            // where currentBatchSize is 20. Non-positive sizes are skipped, and the loop stops
            // once every item is processed.
            for (var batchIdx = 0; batchIdx < batchSizes.Count; batchIdx++)
            {
                var batchSize = batchSizes[batchIdx];
                if (batchSize <= 0)
                    continue;

                if (processed >= batchItems.Count)
                    break;

                var end = Math.Min(batchItems.Count, processed + batchSize);
                var currentBatchSize = end - processed;

                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation(
                        "DlpCheckBatch processing;Action={RequestAction};BatchIndex={BatchIndex};BatchSize={CurrentBatchSize};TotalItems={ItemsCount}",
                        (int)request.Action,
                        batchIdx + 1,
                        currentBatchSize,
                        batchItems.Count);

                for (var i = processed; i < end; i++)
                {
                    var preComputed = batchItems[i].PrecalculatedResult;
                    // A precomputed result is used first. Bypassed items take the customer from
                    // the user, not from the directory, and the file id defaults to 0.
                    var itemResult = preComputed
                        ?? (needBypassDlp
                            ? BuildBypassedScanResult(
                                batchItems[i].Request?.DocumentId,
                                batchItems[i].Request?.FileId ?? 0,
                                batchItems[i].Request?.DirectoryId,
                                user?.CustomerId,
                                request.Action)
                            : ProcessBatchItem(batchItems[i].Request, user, effectiveModule));

                    result.Items.Add(itemResult);

                    // An item lets the batch proceed only when it is allowed with no scan running
                    // and nothing to enqueue.
                    var allowed = itemResult.IsAllowed
                        && !itemResult.HasActiveScan
                        && !itemResult.ShouldEnqueue;

                    // An item blocks the batch only when it is denied outright; a denial while a
                    // scan is running or queued only delays the batch.
                    var needBlockUploadFile = !itemResult.IsAllowed
                        && !itemResult.HasActiveScan
                        && !itemResult.ShouldEnqueue;

                    if (itemResult.HasActiveScan)
                    {
                        result.HasActiveScan = true;
                    }

                    if (itemResult.NeedScan)
                    {
                        result.NeedScan = true;
                    }

                    if (itemResult.ShouldEnqueue)
                    {
                        result.ShouldEnqueue = true;
                    }

                    if (!allowed)
                    {
                        result.CanProceedNow = false;
                    }


                    if (needBlockUploadFile)
                    {
                        result.IsAllowed = false;

                        // Blank messages are ignored, so the batch message comes from the first
                        // blocked item that has text.
                        if (!string.IsNullOrWhiteSpace(itemResult.Message))
                            messages.Add(itemResult.Message);
                    }
                }

                processed = end;
            }

            // A hard block takes priority and returns before the pending-scan messages are
            // considered.
            if (!result.IsAllowed)
            {
                result.Message = messages.FirstOrDefault();
                return result;
            }

            if (!result.CanProceedNow)
            {
                // An active scan outranks enqueueing when picking the message; if neither is set,
                // Message keeps its default.
                if (result.HasActiveScan)
                    result.Message = "Идёт проверка DLP/AV для выбранных элементов.";
                else if (result.ShouldEnqueue)
                    result.Message = "Файлы поставлены в очередь на DLP/AV-проверку.";
                return result;
            }

            // A batch that can proceed carries no message.
            result.Message = null;

            if (_logger.IsEnabled(LogLevel.Information))
                _logger.LogInformation(
                    "DlpCheckBatch completed;Action={RequestAction};Recursive={RequestRecursive};DirectoryIds={RequestedDirectoryIds};TotalItems={ItemsCount};BatchCount={BatchSizesCount};IsAllowed={ResultIsAllowed};CanProceedNow={ResultCanProceedNow};HasActiveScan={ResultHasActiveScan};NeedScan={ResultNeedScan};ShouldEnqueue={ResultShouldEnqueue}",
                    (int)request.Action,
                    request.Recursive,
                    requestedDirectoryIds,
                    batchItems.Count,
                    batchSizes.Count,
                    result.IsAllowed,
                    result.CanProceedNow,
                    result.HasActiveScan,
                    result.NeedScan,
                    result.ShouldEnqueue);

            return result;
        }

        /// <summary>
        /// A null item yields a not-found result with action None. Download items take the
        /// download-status path. Other items go through CheckFileNeedScan, which gets the user's
        /// customer only for DeleteFile and otherwise resolves it from the directory.
        /// </summary>
        private FileDlpScanCheckResult ProcessBatchItem(FileDlpScanRequest request, User user, Modules? module = null)
        {
            if (request == null)
                return BuildNotFoundResult(null, 0, null, DlpScanActions.None, "Элемент батча не задан.");

            if (request.Action == DlpScanActions.Download)
                return GetFileDownloadScanStatusInternal(request, user);

            long? customerId = request.Action == DlpScanActions.DeleteFile ? user?.CustomerId : null;
            return CheckFileNeedScan(
                request.DocumentId,
                request.FileId,
                request.DirectoryId,
                customerId,
                request.Action,
                module ?? user?.ApiContext?.Module);
        }
        #endregion Dlp
    }
}

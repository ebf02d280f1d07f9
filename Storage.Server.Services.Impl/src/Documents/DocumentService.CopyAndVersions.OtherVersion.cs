/*
 * Adds document-level operations to the partial DocumentService: scheduling DLP scans for uploaded
 * files, saving and linking document versions, cleaning up orphaned candidate files, copying
 * documents and directories between folders, and reading, restoring and retyping editor versions.
 * Version-reading and restore methods first pass through GetAuthorizedDocument, which loads the
 * document and enforces ownership or access rights before any file is touched. Copy operations
 * share the CopyRules switch: KeepBoth generates a free name, Replace reuses the existing target,
 * and JustAdd skips or reuses it. DLP scheduling logs its decisions and errors instead of
 * throwing, so it does not interrupt the operation that called it.
 */
using Storage.Server.Contracts.Messages;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Common.Extensions;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.UserActions.Entities;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Storage.Server.Services.Impl.Documents
{
    /// <summary>
    /// Доступ к документам
    /// </summary>
    public sealed partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Resolves the directory by id and hands off to the directory-based overload. A failed
        /// lookup is only logged, so scheduling still runs with a null directory and falls back to
        /// the file's own DirectoryId.
        /// </summary>
        private void ScheduleUploadScan(FileEntity fileInfo, long directoryId, Contracts.Models.User initiator, long? documentId = null, Modules? module = null)
        {
            DocumentDirectoryDataModel directory = null;

            try
            {
                directory = _directoryService.GetDirectory(directoryId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось получить директорию {DirectoryId} для DLP-проверки.", directoryId);
            }

            ScheduleUploadScan(fileInfo, directory, initiator, documentId, module);
        }

        /// <summary>
        /// Decides whether an uploaded file needs a DLP scan, then both records the job through
        /// _fileDlpProcessingService and publishes a start message. Every failure path logs and
        /// returns, and the final catch swallows exceptions, so this method never throws to its
        /// caller.
        /// </summary>
        private void ScheduleUploadScan(FileEntity fileInfo, DocumentDirectoryDataModel directory, Contracts.Models.User initiator, long? documentId = null, Modules? module = null)
        {
            // Unsaved files (Id of zero or below) cannot be scanned or referenced by a queue
            // message.
            if (fileInfo == null || fileInfo.Id <= 0)
            {
                return;
            }

            if (!IsDlpRequiredForAction(DlpScanActions.Upload, module))
            {
                return;
            }

            // The directory record wins over the file's DirectoryId; a value of 0 or below is
            // turned into null, so for example DirectoryId 0 is sent and logged as no directory.
            var normalizedDirectoryId = directory?.Id ?? fileInfo.DirectoryId;
            var normalizedDirectoryId2 = normalizedDirectoryId is > 0 ? normalizedDirectoryId : (long?)null;
            // CustomerId is taken from the directory only when it is positive; otherwise it is
            // resolved from the normalized directory id, which may be null.
            var customerId = directory?.CustomerId is > 0 ? directory.CustomerId : ResolveCustomerId(normalizedDirectoryId2);
            // A file held only in local storage is synced to the main store first, blocking on the
            // async call; if sync reports false, nothing is queued, because the scanner would have
            // no file to read.
            if (fileInfo.IsLocal && fileInfo.StorageId is > 0)
            {
                var synced = _documentOrchestrationService
                    .EnsureFileSyncedAsync(fileInfo.Id, fileInfo.StorageId.Value, default)
                    .GetAwaiter()
                    .GetResult();

                if (!synced)
                {
                    _logger.LogWarning(
                        "Файл {FileInfoId} не удалось синхронизировать в основной стор перед DLP, сообщение не отправлено в очередь.",
                        fileInfo.Id);

                    return;
                }
            }

            var scanCheck = CheckFileNeedScan(
                documentId: documentId,
                fileId: fileInfo.Id,
                directoryId: normalizedDirectoryId2,
                customerId: customerId,
                action: DlpScanActions.Upload,
                module: module);

            // Scanning happens only when all three flags are true. A null scanCheck skips both
            // early returns below and ends in the warning branch, because the property pattern
            // never matches null.
            var shouldScan = scanCheck is { NeedScan: true, HasApplicableProfile: true, ShouldEnqueue: true };
            // Order of checks: no scan needed, then no applicable profile, both logged at
            // Information; any other non-enqueue outcome, including a null result, is logged as a
            // warning with all flags.
            if (scanCheck != null && !scanCheck.NeedScan)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Для файла {FileInfoId} DLP-проверка не требуется (DirectoryId={NormalizedDirectoryId}, CustomerId={CustomerId}, Reason={ScanCheckReason}).",
                        fileInfo.Id,
                        normalizedDirectoryId2,
                        customerId,
                        scanCheck?.Reason);
                }

                return;
            }

            if (scanCheck != null && !scanCheck.HasApplicableProfile)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation(
                        "Для файла {FileInfoId} нет подходящих профилей DLP (DirectoryId={NormalizedDirectoryId}, CustomerId={CustomerId}).",
                        fileInfo.Id,
                        normalizedDirectoryId2,
                        customerId);
                }

                return;
            }

            if (!shouldScan)
            {
                _logger.LogWarning(
                    "DLP-проверка не запланирована, хотя файл требует проверки. FileId={FileInfoId};DocumentId={DocumentId};DirectoryId={NormalizedDirectoryId};CustomerId={CustomerId};NeedScan={ScanCheckNeedScan};HasApplicableProfile={ScanCheckHasApplicableProfile};ShouldEnqueue={ScanCheckShouldEnqueue};Reason={ScanCheckReason}",
                    fileInfo.Id,
                    documentId,
                    normalizedDirectoryId2,
                    customerId,
                    scanCheck?.NeedScan,
                    scanCheck?.HasApplicableProfile,
                    scanCheck?.ShouldEnqueue,
                    scanCheck?.Reason);

                return;
            }

            // Without a bus the message cannot be published, so the job is not recorded either.
            if (_singleRmqBus == null)
            {
                _logger.LogWarning("Шина RabbitMQ недоступна, файл {FileInfoId} не отправлен на DLP-проверку.", fileInfo.Id);

                return;
            }

            try
            {
                // The job is recorded here first, which is why the message below carries
                // SkipEnqueue = true: the consumer must not create a second record for the same
                // file.
                _fileDlpProcessingService.Enqueue(
                    fileInfo.Id,
                    customerId,
                    DlpScanActions.Upload,
                    documentId,
                    initiator?.Id);

                var message = new FileDlpProcessingStartMessage
                {
                    FileId = fileInfo.Id,
                    DocumentId = documentId,
                    DirectoryId = normalizedDirectoryId2,
                    CustomerId = customerId,
                    Action = DlpScanActions.Upload,
                    SkipEnqueue = true,
                    InitiatorUserId = initiator?.Id
                };

                _singleRmqBus.Publish(message);

                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug(
                        "Сообщение на DLP-проверку файла {FileInfoId} отправлено в RMQ (SkipEnqueue=true). DocumentId={DocumentId};DirectoryId={NormalizedDirectoryId};CustomerId={CustomerId}.",
                        fileInfo.Id,
                        documentId,
                        normalizedDirectoryId2,
                        customerId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось инициировать DLP-проверку файла {FileInfoId}.", fileInfo.Id);
            }
        }

        /// <summary>
        /// Inserts the document only when it has no RevisionId, then links the file as a version
        /// and prunes older versions. Documents that already carry a RevisionId are only linked,
        /// not saved again.
        /// </summary>
        private void SaveDocument(DocumentInfo doc)
        {
            if (!doc.RevisionId.HasValue)
            {
                _documentRepository.Save(new List<DocumentInfo> { doc });
            }

            _documentRepository.LinkVersion(doc.FileId, doc.Id, doc.RevisionId);

            DeleteOldVersions(doc.Id);
        }

        /// <summary>
        /// Compensation for a failed operation: removes a newly created file only if no document
        /// references it yet. Errors here are logged together with the original exception's message
        /// and never rethrown, so the caller's original failure is what surfaces.
        /// </summary>
        private void DeleteUnlinkedCandidateFile(long fileId, Exception sourceException)
        {
            try
            {
                var linkedDocumentIds = _documentRepository.GetDocumentIdsByFileIds(new List<long> { fileId });
                // Any document link means the file is in use, so deleting it would break that
                // document.
                if (linkedDocumentIds.FastAny())
                {
                    _logger.LogWarning(
                        sourceException,
                        "Candidate-файл {FileId} уже связан с документом и не будет удалён при компенсации.",
                        fileId);

                    return;
                }

                _fileService.Delete(new List<long> { fileId }, full: true);
            }
            catch (Exception compensationException)
            {
                _logger.LogError(
                    compensationException,
                    "Не удалось безопасно компенсировать candidate-файл {FileId}. SourceException={SourceException}",
                    fileId,
                    sourceException.Message);
            }
        }

        /// <summary>
        /// Returns fileName unchanged if it is free in the directory, otherwise appends a counter
        /// before the extension. For "report.v2.pdf" the extension is "pdf" (text after the last
        /// dot), the base is "report.v2", and candidates run "report.v2(0).pdf",
        /// "report.v2(1).pdf", and so on; a name without a dot becomes "name(0)".
        /// </summary>
        public string GetCopyName(string fileName, long directoryId)
        {
            var currentFileName = fileName;
            var extension = fileName.Contains('.') ? fileName.Split('.').LastOrDefault() : null;
            if (extension != null)
            {
                currentFileName = currentFileName.Replace("." + extension, "");
            }

            // After 100 tries the last candidate, "name(99)", is returned whether or not it is
            // still taken.
            const int maxTry = 100;
            var i = 0;
            while (_documentRepository.IsExistsInDirectory(directoryId, fileName) && i < maxTry)
            {
                fileName = extension != null ? $"{currentFileName}({i}).{extension}" : $"{currentFileName}({i})";
                i++;
            }

            return fileName;
        }

        /// <summary>
        /// Copies every document of fromDirectory into toDirectoryId, creating a new stored file
        /// for each and publishing preview and size-recalculation messages. Copying a directory
        /// into itself is logged and ignored.
        /// </summary>
        public void CopyDocuments(DocumentDirectory fromDirectory, long toDirectoryId, CopyRules rules)
        {
            ArgumentNullException.ThrowIfNull(fromDirectory);
            if (toDirectoryId == fromDirectory.Id)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Can not copy to self;FromDirectoryId={FromDirectoryId};toDirectoryId={ToDirectoryId}", fromDirectory.Id, toDirectoryId);
                }

                return;
            }

            var docs = _documentRepository.GetShort(fromDirectory.Id);
            foreach (var simpleDoc in docs)
            {
                // This check runs before the try, so its exception leaves the loop without the
                // error log below.
                EnsureFileOperationAllowed(simpleDoc);

                var id = simpleDoc.Id;
                try
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Copy documentId={DocumentInfoId};Name={DocumentInfoName};Size:{DocumentInfoSize};FromDirectoryId={FromDirectoryId};toDirectoryId={ToDirectoryId}", simpleDoc.Id, simpleDoc.Name, simpleDoc.Size, fromDirectory.Id, toDirectoryId);
                    }

                    var doc = _fileService.Get(simpleDoc);

                    // copy refers to the same object as simpleDoc; resetting Id to 0 and clearing
                    // Hash and OfflineFileId prepares it to be saved as a new record in the target
                    // directory.
                    var copy = simpleDoc;
                    copy.Hash = null;
                    copy.Id = 0;
                    copy.DirectoryId = toDirectoryId;
                    copy.OfflineFileId = null;

                    // Name collisions in the target are resolved by the rule: KeepBoth picks a
                    // free name, Replace switches to the existing target document so its record
                    // receives the new file, and JustAdd skips this document entirely.
                    var existsDocId = _documentRepository.GetIdByName(toDirectoryId, copy.Name);
                    if (existsDocId != null)
                    {
                        switch (rules)
                        {
                            case CopyRules.KeepBoth:
                                copy.Name = GetCopyName(copy.Name, copy.DirectoryId);
                                break;
                            case CopyRules.Replace:
                                var existsDoc = _documentRepository.GetShort([existsDocId.Value]).FirstOrDefault();
                                if (existsDoc != null)
                                {
                                    copy = existsDoc;
                                }

                                break;
                            case CopyRules.JustAdd:
                                continue;
                        }
                    }

                    // Documents whose file could not be loaded produce no copy and no messages.
                    if (doc?.File != null)
                    {
                        // An empty stream stands in when no content was loaded, and it is attached
                        // to doc; the position is reset so Save reads from the start.
                        using var fileStream = doc?.Stream ?? new MemoryStream();
                        if (doc.Stream == null)
                        {
                            doc.Stream = fileStream;
                        }
                        fileStream.Position = 0;

                        var file = doc.File;
                        // A new file entity is built from the source metadata so the copy gets its
                        // own stored file in the target directory rather than sharing the source
                        // file.
                        var fileToSave = new FileEntity {
                            Name = file.Name,
                            MimeType = file.MimeType,
                            OwnerId = file.OwnerId,
                            Size = file.Size,
                            Description = file.Description,
                            AccessModifier = (int)file.AccessModifier,
                            DirectoryId = toDirectoryId,
                            Status = file.Status
                        };

                        var fileMove = _fileService.Save(new SaveFileServiceRequest
                        {
                            SkipSaveLocalStorage = true,
                            Item = fileToSave,
                            Stream = fileStream
                        });

                        // The document is saved before linking so that copy.Id is available; the
                        // null revision marks this file as a fresh version link, and the preview
                        // and size messages use that id.
                        copy.FileId = fileMove.Id;
                        _documentRepository.Save(new List<DocumentInfo> { copy });
                        _documentRepository.LinkVersion(copy.FileId, copy.Id, null);

                        PublishFilePreviewCreateMessage(new List<long> { copy.Id }, copy.OwnerId, EntityTypes.Document);

                        _singleRmqBus.Publish(new RecalcDocumentSizeMessage { DocumentId = copy.Id });
                    }
                }
                catch (Exception ex)
                {
                    // The error is logged and rethrown, so one failing document stops the copy of
                    // all remaining documents.
                    _logger.LogError(ex, "Not found docId:{DocId};Name:{DocumentInfoName};DirectoryId:{DocumentInfoDirectoryId}{EMessage}", id, simpleDoc.Name, simpleDoc.DirectoryId, ex.Message, ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Finds or creates a subdirectory named like directory under parentId and grants it the
        /// access rights of the parent plus those of the source directory. JustAdd and Replace
        /// reuse an existing same-named directory; KeepBoth creates a sibling with a generated copy
        /// name.
        /// </summary>
        public DocumentDirectory GetOrAdd(long parentId, DocumentDirectory directory, CopyRules rule)
        {
            ArgumentNullException.ThrowIfNull(directory);
            // Rights of both parent and source are gathered before any save, so the result
            // inherits the union of the two.
            var rights = _accessRightsService.GetRights(parentId, EntityTypes.DocumentDIrectory);
            if (directory.Id > 0)
            {
                rights.AddRange(_accessRightsService.GetRights(directory.Id, EntityTypes.DocumentDIrectory));
            }

            var newDocumentDirectory = _directoryService.GetExists(parentId, directory.Name);
            if (newDocumentDirectory == null)
            {
                // A new clone starts with HasRights false and no hash; ParentId and SourceParentId
                // both point at the new parent.
                newDocumentDirectory = directory.Clone();
                newDocumentDirectory.Hash = null;
                newDocumentDirectory.HasRights = false;
                newDocumentDirectory.ParentId = parentId;
                newDocumentDirectory.SourceParentId = parentId;
                newDocumentDirectory.AuthorId = directory.AuthorId;
                _directoryService.Save(newDocumentDirectory);
            }
            else
            {
                switch (rule)
                {
                    case CopyRules.JustAdd:
                        break;
                    case CopyRules.Replace:
                        break;
                    case CopyRules.KeepBoth:
                        newDocumentDirectory = directory.Clone();
                        newDocumentDirectory.HasRights = false;
                        newDocumentDirectory.ParentId = parentId;
                        newDocumentDirectory.SourceParentId = parentId;
                        newDocumentDirectory.PatternId = null;
                        newDocumentDirectory.AuthorId = directory.AuthorId;
                        newDocumentDirectory.Hash = null;
                        newDocumentDirectory.Name = _documentDirectoryRepository.GetCopyName(parentId, newDocumentDirectory.Name);
                        _directoryService.Save(newDocumentDirectory);
                        break;
                }
            }

            // Each right is reapplied one principal at a time on whichever directory is returned,
            // including an existing one that was reused; kinds other than Role and User are
            // ignored.
            if (rights.FastAny())
            {
                var objectIds = new List<long> { newDocumentDirectory.Id };
                foreach (var right in rights)
                {
                    switch (right.Kind)
                    {
                        case AccessRightKind.Role:
                            _accessRightsService.AddRoles(objectIds, [right.PrincipalId], right.EntityType, right.Type, newDocumentDirectory.OwnerId);
                            break;
                        case AccessRightKind.User:
                            _accessRightsService.AddUsers(objectIds, [right.PrincipalId], right.EntityType, right.Type, newDocumentDirectory.OwnerId);
                            break;
                    }
                }
            }

            return newDocumentDirectory;
        }

        /// <summary>
        /// Returns all versions with the highest FileId first.
        /// </summary>
        public List<DocumentVersion> GetVersions(long id)
        {
            return _documentRepository.GetVersions(id).OrderByDescending(x => x.FileId).ToList();
        }

        /// <summary>
        /// Returns one page of the editor history after checking download access. Offset below 0
        /// becomes 0 and count is clamped to 1..100, so a request for 500 items returns at most 100
        /// and a count of 0 returns 1.
        /// </summary>
        public EditorDocumentHistory GetEditorHistory(long id, Contracts.Models.User user, int offset, int count)
        {
            var document = GetAuthorizedDocument(id, user, AccessType.Download);
            offset = Math.Max(0, offset);
            count = Math.Clamp(count, 1, 100);
            var versions = _documentRepository.GetEditorVersions(id, offset, count, out var totalCount);
            var userIds = versions
                .Where(x => x.OwnerId > 0)
                .Select(x => x.OwnerId)
                .Distinct()
                .ToList();
            // Owner names are fetched in one batch; the repository is not called when no version
            // has a positive OwnerId.
            var users = userIds.FastAny()
                ? _userRepository.GetByIds(userIds).ToDictionary(x => x.Id)
                : new Dictionary<long, Contracts.Models.User>();
            // CurrentVersion is the version number of the document's current file, or 0 when that
            // file has no editor version record.
            var currentVersion = _documentRepository.GetEditorVersion(id, document.FileId);

            return new EditorDocumentHistory
            {
                CurrentFileId = document.FileId,
                CurrentVersion = currentVersion?.Number ?? 0,
                TotalCount = totalCount,
                History = versions.Select(FormatHistoryItem).ToList()
            };

            // Local function that captures users; an owner missing from the dictionary gives a
            // null UserName rather than an error.
            EditorDocumentHistoryItem FormatHistoryItem(DocumentVersion version)
            {
                users.TryGetValue(version.OwnerId, out var versionUser);
                return new EditorDocumentHistoryItem
                {
                    VersionId = version.FileId,
                    Number = version.Number ?? 0,
                    UserId = version.OwnerId,
                    UserName = versionUser?.Name,
                    Date = version.UploadDateTime,
                    Comment = version.Comment,
                    PreviousVersionId = version.PreviousFileId,
                    OperationType = version.OperationType,
                    BaseFileId = version.BaseFileId,
                    OperationData = version.OperationData
                };
            }
        }

        /// <summary>
        /// Builds the descriptor an editor needs to open a historical version, including a key for
        /// it and for the version just before it.
        /// </summary>
        public EditorDocumentHistoryVersion GetEditorHistoryVersion(long id, long versionId, Contracts.Models.User user)
        {
            GetAuthorizedDocument(id, user, AccessType.Download);
            var version = _documentRepository.GetEditorVersion(id, versionId);
            if (version == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Version {versionId} was not found for document {id}");
            }

            var file = _fileService.GetByRequest(new Services.Files.Entities.FileRequest {
                Id = versionId,
                User = user
            });
            // The stream is only used to confirm that the version file exists and is readable; it
            // is disposed when the method returns.
            if (file?.File == null || file.Stream == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Version file {versionId} was not found");
            }

            using var disposableStream = file.Stream;
            // The key is the SHA-1 hash of "documentId_fileId", for example "5_12" for document 5
            // and file 12, so the same version always gets the same key.
            var versionKey = GetEditorVersionKey(id, version.FileId);
            var fileType = file.File.MimeType.GetCurrentOrDefaultExtension(file.File.Name).TrimStart('.');
            var previousVersion = _documentRepository.GetPreviousEditorVersion(id, version.Number.Value);
            var previousFile = previousVersion == null ? null : _fileService.GetFileInfo(previousVersion.FileId);

            return new EditorDocumentHistoryVersion
            {
                DocumentId = id,
                VersionId = version.FileId,
                Version = version.Number.Value,
                Key = versionKey,
                FileType = fileType,
                ChangesFileId = version.ChangesFileId,
                Previous = previousVersion == null || previousFile == null
                    ? null
                    : new EditorDocumentHistoryPreviousVersion
                    {
                        VersionId = previousVersion.FileId,
                        Key = GetEditorVersionKey(id, previousVersion.FileId),
                        FileType = previousFile.MimeType.GetCurrentOrDefaultExtension(previousFile.Name).TrimStart('.')
                    }
            };
        }

        /// <summary>
        /// Restores an old version by saving its content as a new current file.
        /// expectedCurrentFileId gives optimistic concurrency: if the document's file has changed
        /// since the caller last read it, the restore is refused with Conflict.
        /// </summary>
        public DocumentDataModel RestoreVersion(long id, long versionId, long expectedCurrentFileId, Contracts.Models.User user)
        {
            var document = GetAuthorizedDocument(id, user, AccessType.Edit);
            if (expectedCurrentFileId <= 0 || document.FileId != expectedCurrentFileId)
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Document {id} current version has changed");
            }

            var version = _documentRepository.GetEditorVersion(id, versionId);
            if (version == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Version {versionId} was not found for document {id}");
            }

            var file = _fileService.GetByRequest(new Services.Files.Entities.FileRequest {
                Id = versionId,
                User = user
            });
            if (file?.File == null || file.Stream == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Version file {versionId} was not found");
            }

            using var restoredStream = file.Stream;
            var previousFileId = document.FileId;
            // The restored file takes the document's name and the old file's MIME type, and is
            // owned by the restoring user.
            var fileResult = new FileResult
            {
                File = new FileDataModel {
                    Name = document.Name,
                    MimeType = file.File.MimeType,
                    OwnerId = user.Id,
                    Description = document.Name,
                    AccessModifier = FileAccessModifier.LimitedAccess
                },
                Stream = restoredStream
            };

            // Clearing RevisionId makes the save treat this as a new revision; after
            // SaveExistsIfCurrent, document.FileId is read as the id of the newly created file.
            document.RevisionId = null;
            SaveExistsIfCurrent(fileResult, user, null, document, expectedCurrentFileId);

            var sourceEvent = new UserActionData {
                Date = DateTime.UtcNow,
                EntityType = EntityTypes.Document,
                EntityId = id,
                Type = UserActionType.RestoreEditorDocumentVersion,
                UserId = user.Id,
                CustomerId = user.CustomerId,
                Obj = new DocumentUserActionJson {
                    Context = user.ApiContext,
                    Document = document,
                    PrevFileId = previousFileId,
                    FileId = document.FileId,
                    OldValues = new Dictionary<UserActionJsonValueKeys, List<string>> {
                        [UserActionJsonValueKeys.RevisionId] = [versionId.ToString(CultureInfo.InvariantCulture)]
                    },
                    NewValues = new Dictionary<UserActionJsonValueKeys, List<string>> {
                        [UserActionJsonValueKeys.RevisionId] = [document.FileId.ToString(CultureInfo.InvariantCulture)]
                    }
                }
            };

            // The same action is recorded a second time against the parent directory, marked as
            // additional, so the restore also appears in the directory's history.
            var directoryEvent = sourceEvent.Clone();
            directoryEvent.EntityType = EntityTypes.DocumentDIrectory;
            directoryEvent.EntityId = document.DirectoryId;
            directoryEvent.IsAdditional = true;
            _userActionService.Save([sourceEvent, directoryEvent]);

            _logger.LogInformation(
                "Версия документа восстановлена как новый файл. DocumentId={DocumentId}; UserId={UserId}; PreviousFileId={PreviousFileId}; SourceFileId={SourceFileId}; NewFileId={NewFileId}",
                id,
                user.Id,
                previousFileId,
                versionId,
                document.FileId);

            return document.Map();
        }

        /// <summary>
        /// Loads a document and requires that the user owns it or holds accessType on it; throws
        /// NotFound or AccessDeniedException otherwise. The rights lookup runs only for users who
        /// are not the owner.
        /// </summary>
        private DocumentInfo GetAuthorizedDocument(long id, Contracts.Models.User user, AccessType accessType)
        {
            ArgumentNullException.ThrowIfNull(user);
            var document = _documentRepository.GetShort([id]).FirstOrDefault();
            if (document == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
            }

            if (document.OwnerId != user.Id && !HasRightsToDocuments(user, accessType, [id]).Contains(id))
            {
                throw new AccessDeniedException($"user {user.Id} does not have {accessType} access to document {id}");
            }

            return document;
        }

        private static string GetEditorVersionKey(long documentId, long fileId)
        {
            return StringHelper.GetSha1Hash($"{documentId}_{fileId}");
        }

        /// <summary>
        /// Changes the document type when the user has Edit rights and returns the re-read
        /// document. A missing document gets the same AccessError as missing rights.
        /// </summary>
        public DocumentDataModel ChangeType(long id, DocumentType type, Contracts.Models.User user)
        {
            var document = _documentRepository.GetShort([id]).FirstOrDefault();
            if (document != null && HasRightsToDocuments(user, AccessType.Edit, [id]).Contains(id))
            {
                _documentRepository.ChangeType(id, type);
                document = _documentRepository.GetShort([id]).FirstOrDefault();
            }
            else
            {
                throw new ApiException(ApiStatusCode.AccessError, "User does not have access rights");
            }

            return document?.Map();
        }
    }
}

/*
 * Handles several document operations: scheduling DLP scans for uploaded files, saving documents
 * and linking their versions, copying documents and directories between folders, listing versions
 * and editor history, and restoring an older version as the new current file. All of them work
 * through injected repositories and services, a single RabbitMQ bus and a logger. DLP helpers log
 * and swallow their own failures. Copy, history and restore paths throw ApiException or
 * AccessDeniedException, or rethrow after logging. Restore depends on GetAuthorizedDocument and an
 * expected current file id, and it writes user actions only after the save has been called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using FileInfo = Storage.Server.Dal.Files.Entities.FileEntity;
using Storage.Server.Services.AccessRights;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Services.Impl.Mappings;


namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService : IDocumentService, IDisposable
{
    /// <summary>
    /// Publishes a scan start message directly, with SkipEnqueue set, and makes no Enqueue call. It
    /// returns silently when the bus is missing or the file id is not positive. Any publish failure
    /// is logged and never reaches the caller.
    /// </summary>
    private void RequestDlpScan(
        long fileId,
        long? directoryId,
        DlpScanActions action,
        long? documentId = null,
        long? customerId = null,
        User initiator = null)
    {
        if (_singleRmqBus == null || fileId <= 0)
        {
            return;
        }

        try
        {
            // A directory id of zero or less is sent as null. The customer and initiator are
            // passed through as given.
            var message = new FileDlpProcessingStartMessage
            {
                FileId = fileId,
                DocumentId = documentId,
                DirectoryId = directoryId > 0 ? directoryId : null,
                CustomerId = customerId,
                Action = action,
                SkipEnqueue = true,
                InitiatorUserId = initiator?.Id
            };

            _singleRmqBus.Publish(message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось инициировать DLP-проверку файла {FileId}.", fileId);
        }
    }

    /// <summary>
    /// Resolves the directory model before delegating. If the lookup throws, the error is only
    /// logged and null is passed on, so the other overload falls back to fileInfo.DirectoryId and
    /// ResolveCustomerId.
    /// </summary>
    private void ScheduleUploadScan(
        FileInfo fileInfo,
        long directoryId,
        User initiator,
        long? documentId = null,
        Modules? module = null)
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
    /// The steps are ordered as gates. First the file must be valid. Then DLP must be required for
    /// Upload in this module, and a local file must sync to the main store. Only then is the scan
    /// check consulted. If any gate fails, the method returns without a message and no exception
    /// escapes.
    /// </summary>
    private void ScheduleUploadScan(
        FileInfo fileInfo,
        DocumentDirectoryDataModel directory,
        User initiator,
        long? documentId = null,
        Modules? module = null)
    {
        if (fileInfo == null || fileInfo.Id <= 0)
        {
            return;
        }

        if (!IsDlpRequiredForAction(DlpScanActions.Upload, module))
        {
            return;
        }

        // Example: with a null directory and a file DirectoryId of 0, normalizedDirectoryId is
        // null. The customer then comes from ResolveCustomerId(null), because no directory
        // CustomerId is available.
        var directoryId = directory?.Id ?? fileInfo.DirectoryId;
        var normalizedDirectoryId = directoryId > 0 ? directoryId : null;
        var customerId = directory?.CustomerId is { } directoryCustomerId
            ? (long?)directoryCustomerId
            : ResolveCustomerId(normalizedDirectoryId);

        // A local file that has a storage id is synced synchronously, blocking on the async call.
        // If the sync fails, the file is not scanned, because nothing is enqueued.
        if (fileInfo.IsLocal && fileInfo.StorageId != null)
        {
            var syncSuccess = _documentOrchestrationService
                .EnsureFileSyncedAsync(fileInfo.Id, fileInfo.StorageId.Value, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
            if (!syncSuccess)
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
            directoryId: normalizedDirectoryId,
            customerId: customerId,
            action: DlpScanActions.Upload,
            module: module);
        // All three flags must be true. A null scanCheck makes needsScan false, and it then
        // reaches the warning branch below instead of the two informational ones.
        var needsScan = scanCheck is { NeedScan: true, HasApplicableProfile: true, ShouldEnqueue: true };

        // A result that says no scan is needed is an expected outcome, logged at Information with
        // the reason from the check.
        if (scanCheck != null && !scanCheck.NeedScan)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Для файла {FileInfoId} DLP-проверка не требуется (DirectoryId={NormalizedDirectoryId}, CustomerId={CustomerId}, Reason={ScanCheckReason}).",
                    fileInfo.Id,
                    normalizedDirectoryId,
                    customerId,
                    scanCheck.Reason);
            }

            return;
        }

        // The scan is needed, but no DLP profile applies, so there is nothing to run.
        if (scanCheck != null && !scanCheck.HasApplicableProfile)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation(
                    "Для файла {FileInfoId} нет подходящих профилей DLP (DirectoryId={NormalizedDirectoryId}, CustomerId={CustomerId}).",
                    fileInfo.Id,
                    normalizedDirectoryId,
                    customerId);
            }

            return;
        }

        // The cases left here are a null check result, or a needed scan with a profile whose
        // ShouldEnqueue is false. Both are unexpected and logged as a warning with every flag.
        if (!needsScan)
        {
            _logger.LogWarning(
                "DLP-проверка не запланирована, хотя файл требует проверки. FileId={FileInfoId};DocumentId={DocumentId};DirectoryId={NormalizedDirectoryId};CustomerId={CustomerId};NeedScan={ScanCheckNeedScan};HasApplicableProfile={ScanCheckHasApplicableProfile};ShouldEnqueue={ScanCheckShouldEnqueue};Reason={ScanCheckReason}",
                fileInfo.Id,
                documentId,
                normalizedDirectoryId,
                customerId,
                scanCheck?.NeedScan,
                scanCheck?.HasApplicableProfile,
                scanCheck?.ShouldEnqueue,
                scanCheck?.Reason);
            return;
        }

        if (_singleRmqBus == null)
        {
            _logger.LogWarning(
                "Шина RabbitMQ недоступна, файл {FileInfoId} не отправлен на DLP-проверку.",
                fileInfo.Id);
            return;
        }

        try
        {
            // Enqueue runs before Publish inside the same try. If Enqueue throws, nothing is
            // published. If Publish throws after a successful Enqueue, the enqueued entry remains
            // and the error is only logged.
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
                DirectoryId = normalizedDirectoryId,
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
                    normalizedDirectoryId,
                    customerId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось инициировать DLP-проверку файла {FileInfoId}.", fileInfo.Id);
        }
    }

    /// <summary>
    /// A main save (RevisionId null) persists the document, links its file, and schedules version
    /// rotation. With a RevisionId set, the document is not saved here, so it must already have an
    /// Id for LinkVersion to reference.
    /// </summary>
    private void SaveDocument(DocumentInfo doc)
    {
        if (doc.RevisionId == null)
        {
            _documentRepository.Save(new List<DocumentInfo> { doc });
        }

        _documentRepository.LinkVersion(doc.FileId, doc.Id, doc.RevisionId);
        if (doc.RevisionId == null)
        {
            ScheduleVersionRotation(doc.Id);
        }
    }

    /// <summary>
    /// Candidate-файл ещё не попал в основной снапшот и не привязан. При ошибке синхронизации
    /// не следует оставлять orphan-файл на диске и в симлинках.
    /// </summary>
    private void DeleteUnlinkedCandidateFile(long fileId, Exception sourceException)
    {
        try
        {
            // Candidate ещё не привязан к документу. Если он неожиданно попал в маппинг,
            // его нельзя компенсировать удалением.
            var linkedDocumentIds = _documentRepository.GetDocumentIdsByFileIds(new List<long> { fileId });
            // Any existing link means another document owns the file, so deleting it would break
            // that document.
            if (linkedDocumentIds.FastAny())
            {
                _logger.LogWarning(sourceException,
                    "Candidate-файл {FileId} уже связан с документом и не будет удалён при компенсации.",
                    fileId);
                return;
            }

            _fileService.Delete(new List<long> { fileId }, true);
        }
        catch (Exception deleteEx)
        {
            // Lookup and delete failures are logged together with the original exception message
            // and are not rethrown.
            _logger.LogError(deleteEx,
                "Не удалось безопасно компенсировать candidate-файл {FileId}. SourceException={SourceException}",
                fileId,
                sourceException.Message);
        }
    }

    /// <summary>
    /// Tries the given name first, then the base name with a counter before the extension. Example:
    /// if "report.pdf" exists, the next try is "report(0).pdf", then "report(1).pdf". After 100
    /// attempts, the last candidate "report(99).pdf" is returned without another existence check.
    /// </summary>
    public string GetCopyName(string name, long directoryId)
    {
        var origName = name;
        // Path.GetExtension yields ".pdf" or an empty string. The dot is trimmed so that it can be
        // added back around the counter.
        var ext = Path.GetExtension(origName)?.TrimStart('.');
        if (!string.IsNullOrEmpty(ext))
        {
            origName = origName.Replace("." + ext, "");
        }

        var i = 0;
        while (_documentRepository.IsExistsInDirectory(directoryId, name) && i < 100)
        {
            name = string.IsNullOrEmpty(ext) ? $"{origName}({i})" : $"{origName}({i}).{ext}";
            ++i;
        }

        return name;
    }

    /// <summary>
    /// Copies each document from the source directory into the target, one at a time. Name
    /// conflicts are resolved by rules. The first failure stops the loop, and documents already
    /// copied stay in the target.
    /// </summary>
    public void CopyDocuments(DocumentDirectory fromDirectory, long toDirectoryId, CopyRules rules)
    {
        ArgumentNullException.ThrowIfNull(fromDirectory);
        // Copying a directory into itself is a logged no-op, not an error.
        if (toDirectoryId == fromDirectory.Id)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Can not copy to self;FromDirectoryId={FromDirectoryId};toDirectoryId={ToDirectoryId}", fromDirectory.Id, toDirectoryId);
            }

            return;
        }

        var oldDocuments = _documentRepository.GetShort(fromDirectory.Id);
        foreach (var docInfo in oldDocuments)
        {
            // Runs before the try, so a rejected document stops the whole copy without the error
            // log below.
            EnsureFileOperationAllowed(docInfo);
            var oldDocId = docInfo.Id;
            try
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Copy documentId={DocumentInfoId};Name={DocumentInfoName};Size:{DocumentInfoSize};FromDirectoryId={FromDirectoryId};toDirectoryId={ToDirectoryId}",
                        docInfo.Id, docInfo.Name, docInfo.Size, fromDirectory.Id, toDirectoryId);
                }

                // doc and docInfo are the same object. Clearing Id, Hash and OfflineFileId and
                // setting the target directory therefore also changes docInfo. FileId is kept, so
                // docInfo.FileId still points at the source file.
                var doc = docInfo;
                doc.Hash = null;
                doc.Id = 0;
                doc.DirectoryId = toDirectoryId;
                doc.OfflineFileId = null;
                // The conflict check is by name in the target directory.
                var oldDocumentId = _documentRepository.GetIdByName(toDirectoryId, doc.Name);
                if (oldDocumentId != null)
                {
                    switch (rules)
                    {
                        case CopyRules.Skip:
                            // Skip moves on to the next source document and leaves the existing
                            // target document untouched.
                            continue;
                        case CopyRules.Rename:
                            doc.Name = GetCopyName(doc.Name, doc.DirectoryId);
                            break;
                        // Overwrite swaps doc for the existing target record, so the copied file
                        // becomes that document's new main version. If the record cannot be
                        // loaded, the reset copy is saved as a new document instead.
                        case CopyRules.Overwrite:
                            var exists = _documentRepository.GetShort(new List<long> { oldDocumentId.Value }).FirstOrDefault();
                            if (exists != null)
                            {
                                doc = exists;
                            }

                            break;
                    }
                }

                // Documents without a file (FileId of zero or less) are not saved in the target at
                // all.
                if (docInfo.FileId > 0)
                {
                    // The physical file is copied under the chosen name. The document is saved
                    // with the new file id and linked as its main version (null revision). Then
                    // preview generation and size recalculation are requested.
                    var newInfo = _fileService.CopyToDirectory(docInfo.FileId, toDirectoryId, doc.Name, null);
                    doc.FileId = newInfo.Id;
                    _documentRepository.Save(new List<DocumentInfo> { doc });
                    _documentRepository.LinkVersion(doc.FileId, doc.Id, null);

                    PublishFilePreviewCreateMessage(new List<long> {doc.Id}, doc.OwnerId, EntityTypes.Document);
                    SendRecalcDocumentEvent(doc);
                }
            }
            catch (Exception ex)
            {
                // Because docInfo was mutated earlier, the logged Name and DirectoryId may already
                // be the target values. The exception is rethrown after logging.
                _logger.LogError(ex, "Not found docId:{DocId};Name:{DocumentInfoName};DirectoryId:{DocumentInfoDirectoryId};Message:{EMessage}", 
                    oldDocId, docInfo.Name, 
                    docInfo.DirectoryId,ex.Message);
                throw;
            }
        }
    }

    /// <summary>
    /// Publishes only the document id. The size itself is computed elsewhere from this message.
    /// </summary>
    private void SendRecalcDocumentEvent(DocumentInfo newDocument)
    {
        _singleRmqBus.Publish(new RecalcDocumentSizeMessage
        {
            DocumentId = newDocument.Id
        });
    }

    /// <summary>
    /// Returns a directory under parentId that matches the given one by name, creating or renaming
    /// it according to the rule. It then copies the access rights of the parent, and of the source
    /// directory when it exists, onto the result.
    /// </summary>
    public DocumentDirectory GetOrAdd(long parentId, DocumentDirectory directory, CopyRules rule)
    {
        ArgumentNullException.ThrowIfNull(directory);
        var rights = _accessRightsService.GetRights(parentId, EntityTypes.Directory);
        if (directory.Id > 0)
        {
            // A directory with no positive Id has no stored rights, so only the parent's rights
            // are collected.
            rights.AddRange(_accessRightsService.GetRights(directory.Id, EntityTypes.Directory));
        }
        var dir = _directoryService.GetExists(parentId, directory.Name);
        switch (dir)
        {
            // There is no same-named directory under the parent, so a clone is saved there with a
            // cleared Hash and rights flag. Unlike Rename, PatternId is kept.
            case null:
                dir = directory.Clone();
                dir.Hash = null;
                dir.HasRights = false;
                dir.ParentId = parentId;
                dir.SourceParentId = parentId;
                dir.AuthorId = directory.AuthorId;
                _directoryService.Save(dir);
                break;
            default:
                switch (rule)
                {
                    case CopyRules.Overwrite:
                    // Overwrite and Skip both reuse the existing directory as it is. Its contents
                    // are not touched here.
                    case CopyRules.Skip:
                        break;
                    case CopyRules.Rename:
                        dir = directory.Clone();
                        dir.HasRights = false;
                        dir.ParentId = parentId;
                        dir.SourceParentId = parentId;
                        dir.PatternId = null;
                        dir.AuthorId = directory.AuthorId;
                        dir.Hash = null;
                        // Rename saves a fresh clone under a free copy name from the directory
                        // repository and drops the pattern link.
                        dir.Name = _documentDirectoryRepository.GetCopyName(parentId, dir.Name);
                        _directoryService.Save(dir);
                        break;
                }
                break;
        }

        // Rights are applied even to a reused existing directory. Each right is added for one
        // principal at a time. Kinds other than Role and User are ignored.
        if (rights.FastAny())
        {
            var dirIds = new List<long> { dir.Id };
            foreach (var right in rights)
            {
                switch (right.Kind)
                {
                    case AccessRightKind.Role:
                        _accessRightsService.AddRoles(dirIds, new List<long> { right.PrincipalId }, right.EntityType, right.Type, dir.OwnerId);
                        break;
                    case AccessRightKind.User:
                        _accessRightsService.AddUsers(dirIds, new List<long> { right.PrincipalId }, right.EntityType, right.Type, dir.OwnerId);
                        break;
                }
            }
        }

        return dir;
    }

    public ICollection<DocumentVersion> GetVersions(long id)
    {
        // Sorted by FileId descending, so the highest file id comes first.
        return _documentRepository.GetVersions(id)
            .OrderByDescending(x => x.FileId)
            .ToList();
    }

    public ICollection<DocumentVersion> GetMainVersions(long id, long? fileId, int? offset, int? count)
    {
        // Paging is off only when both arguments are null. Otherwise count defaults to 20 and
        // negatives become 0. Example: offset 40 and count null give (40, 20). Offset null and
        // count -5 give (0, 0).
        int? versionCount = offset == null && count == null ? null : Math.Max(0, count ?? 20);
        return _documentRepository.GetMainVersions(id, fileId, Math.Max(0, offset ?? 0), versionCount);
    }

    /// <summary>
    /// Read access is checked before any history is loaded, so an unauthorized caller gets an
    /// exception instead of an empty list.
    /// </summary>
    public EditorDocumentHistory GetEditorHistory(long id, User user, int offset, int count)
    {
        var document = GetAuthorizedDocument(id, user, AccessType.Read);
        offset = Math.Max(0, offset);
        // Example: count 500 becomes 100, and count 0 becomes 1, so each page holds between 1 and
        // 100 entries.
        count = Math.Clamp(count, 1, 100);
        var versions = _documentRepository.GetEditorVersions(id, offset, count, out var totalCount);
        // Owners are fetched in one batch. Non-positive owner ids are skipped, and items whose
        // owner is not found are left to MapEditorHistoryItem.
        var userIds = versions
            .Where(x => x.OwnerId > 0)
            .Select(x => x.OwnerId)
            .Distinct()
            .ToList();
        var users = userIds.FastAny()
            ? _userRepository.GetByIds(userIds).ToDictionary(x => x.Id)
            : new Dictionary<long, User>();

        // The current version number is the history entry that matches the document's current
        // FileId, or 0 if none matches.
        var currentVersion = _documentRepository.GetEditorVersion(id, document.FileId);

        return new EditorDocumentHistory
        {
            CurrentFileId = document.FileId,
            CurrentVersion = currentVersion?.Number ?? 0,
            TotalCount = totalCount,
            History = versions.Select(x => MapEditorHistoryItem(id, x, users)).ToList()
        };
    }

    /// <summary>
    /// Builds the descriptor for one history version plus its immediate predecessor. The version
    /// file is opened only to confirm that it is readable, and the stream is disposed by the using
    /// block.
    /// </summary>
    public EditorDocumentHistoryVersion GetEditorHistoryVersion(long id, long versionId, User user)
    {
        GetAuthorizedDocument(id, user, AccessType.Read);
        var version = _documentRepository.GetEditorVersion(id, versionId);
        if (version == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Version {versionId} was not found for document {id}");
        }

        var fileResult = _fileService.GetByRequest(new FileRequest { Id = versionId, User = user });
        if (fileResult?.File == null || fileResult.Stream == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Version file {versionId} was not found");
        }

        using (fileResult.Stream)
        {
            var fileType = FileMimeType.GetCurrentOrDefaultExtension(fileResult.File.MimeType, fileResult.File.Name)
                .TrimStart('.');
            // The predecessor is looked up by version number. Previous stays null when either the
            // predecessor or its file info is missing.
            var previousVersion = _documentRepository.GetPreviousEditorVersion(id, version.Number!.Value);
            var previousFile = previousVersion == null ? null : _fileService.GetFileInfo(previousVersion.FileId);

            return new EditorDocumentHistoryVersion
            {
                DocumentId = id,
                VersionId = version.FileId,
                Version = version.Number!.Value,
                Key = GetEditorVersionKey(id, version.FileId),
                FileType = fileType,
                ChangesFileId = version.ChangesFileId,
                Previous = previousVersion != null && previousFile != null
                    ? new EditorDocumentHistoryPreviousVersion
                    {
                        VersionId = previousVersion.FileId,
                        Key = GetEditorVersionKey(id, previousVersion.FileId),
                        FileType = FileMimeType.GetCurrentOrDefaultExtension(previousFile.MimeType, previousFile.Name)
                            .TrimStart('.')
                    }
                    : null
            };
        }
    }

    /// <summary>
    /// Restores by writing the historical content as a brand-new current file instead of promoting
    /// the old file. Optimistic concurrency applies: the caller must send the document's current
    /// file id, and any mismatch or a non-positive value yields Conflict before anything is read.
    /// </summary>
    public Services.Documents.DocumentDataModel RestoreVersion(
        long id,
        long versionId,
        long expectedCurrentFileId,
        User user)
    {
        var document = GetAuthorizedDocument(id, user, AccessType.Write);
        if (expectedCurrentFileId <= 0 || document.FileId != expectedCurrentFileId)
        {
            throw new ApiException(ApiStatusCode.Conflict, $"Document {id} current version has changed");
        }

        // The version must belong to this document's editor history, not just be any readable file
        // id.
        if (_documentRepository.GetEditorVersion(id, versionId) == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Version {versionId} was not found for document {id}");
        }

        var fileResult = _fileService.GetByRequest(new FileRequest { Id = versionId, User = user });
        if (fileResult?.File == null || fileResult.Stream == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Version file {versionId} was not found");
        }

        // The stream stays open until the method returns, which covers the save that consumes it.
        using var stream = fileResult.Stream;
        var previousFileId = document.FileId;
        // The new file takes the document's name and the caller as owner. Only the MIME type comes
        // from the version file.
        var source = new FileResult
        {
            File = new FileDataModel
            {
                Name = document.Name,
                MimeType = fileResult.File.MimeType,
                OwnerId = user.Id,
                Description = document.Name,
                AccessModifier = FileAccessModifier.Copy
            },
            Stream = stream
        };

        // Создаём новую "текущую" версию из истории, а не переводим старый файл версий
        // в состояние Main. Это сохраняет независимость истории и текущего файла.
        document.RevisionId = null;
        // The expected current file id is passed again to the save method. previousFileId was
        // captured beforehand, so the user action records the file that was replaced.
        SaveExistsIfCurrent(
            fileResult: source,
            user: user,
            device: null,
            doc: document,
            expectedCurrentFileId: expectedCurrentFileId);

        // Пишем две записи: одна относится к документу, другая — к его родительской директории.
        var action = new UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.Document,
            EntityId = id,
            Type = UserActionType.ChangeDocumentVersion,
            UserId = user.Id,
            CustomerId = user.CustomerId,
            Obj = new DocumentUserActionJson
            {
                Context = user.ApiContext,
                Document = document,
                PrevFileId = previousFileId,
                FileId = document.FileId,
                OldValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                {
                    { UserActionJsonValueKeys.FileVersionId, new List<string> { versionId.ToString(System.Globalization.CultureInfo.InvariantCulture) } }
                },
                NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                {
                    { UserActionJsonValueKeys.FileVersionId, new List<string> { document.FileId.ToString(System.Globalization.CultureInfo.InvariantCulture) } }
                }
            }
        };
        // The directory record is derived from the document action and only retargeted to the
        // parent directory, marked as additional.
        var directoryAction = action.Clone();
        directoryAction.EntityType = EntityTypes.Directory;
        directoryAction.EntityId = document.DirectoryId;
        directoryAction.IsAdditional = true;
        _userActionService.Save(new List<UserActionData> { action, directoryAction });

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
    /// Existence is checked before rights, so an unknown id yields NotFound whatever the caller's
    /// access. A null user throws ArgumentNullException.
    /// </summary>
    private DocumentInfo GetAuthorizedDocument(long id, User user, AccessType accessType)
    {
        ArgumentNullException.ThrowIfNull(user);
        var document = _documentRepository.GetShort(new List<long> { id }).FirstOrDefault();
        if (document == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
        }

        var hasRights = HasRightsToDocuments(user, accessType, new List<long> { id });
        if (!hasRights.Contains(id))
        {
            throw new AccessDeniedException($"user {user.Id} does not have {accessType} access to document {id}");
        }

        return document;
    }

    /// <summary>
    /// A deterministic SHA-1 of "documentId_fileId". Example: document 5 with file 12 hashes the
    /// string "5_12", so the same pair always gives the same key.
    /// </summary>
    private static string GetEditorVersionKey(long documentId, long fileId)
    {
        return StringHelper.GetSha1Hash($"{documentId}_{fileId}");
    }
}

/*
 * Saves documents into directories and runs the follow-up work for each save: version trimming,
 * conversion queuing, sharing, publishing, version linking, metric recalculation, size
 * recalculation, upload scanning and preview requests. SaveDocument builds one DocumentInfo and
 * passes it to Save. Save persists the batch through the repository, then calls DeleteOldVersions
 * and Notify for each result, and only after that queues sharing and the per-document steps. The
 * same class also creates document labels, forwards server actions and archive extraction to the
 * message bus, sums version sizes, and reads preview bytes through a cache keyed by file id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Autofac;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Cryptography;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Files;
using Storage.Server.Common.Utils;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Converters;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.GlobalSearch;
using Storage.Server.Contracts.Helpers;
using DeviceUtils = Storage.Server.Contracts.Helpers.DeviceUtils;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Messages.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Contracts.VersionControl;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Documents;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Messages.Documents;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Audit;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Entities;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Queue.Tasks;
using Storage.Server.Services.Rights;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using StoreNames = Storage.Server.Services.Files.Entities.StoreNames;
using Storage.Server.Services.Impl.FilePreview;
using Storage.Server.Services.Impl.Tasks.S3FileUploadTask;
using Storage.Server.Services.Impl.Documents.Justification;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DocumentService : IDocumentService
    {
        /// <summary>
        /// Сохранение документа в указанную папку errors.Conflict;errors.FileNotExist
        /// </summary>
        public DocumentInfo SaveDocument(FileEntity fileInfo, long directoryId, User? user, Device? device, long[]? roleIds, long[]? userIds, Modules? module = null)
        {
            ArgumentNullException.ThrowIfNull(fileInfo);

            // The directory is loaded first because its OwnerId, SendNotification flag and the
            // entity itself feed the owner choice and the save request.
            var dir = _directoryService.GetDirectory(directoryId);

            // Owner resolution runs in three steps: the user's id, else the directory owner, else
            // a device. For example, with no user, directory owner 42 and device 7, ownerId goes
            // from -1 to 42 and then to -7.
            var ownerId = user?.Id ?? -1;

            if (ownerId < 0 && dir.OwnerId is not null)
            {
                ownerId = dir.OwnerId.Value;
            }

            // With no user, a device owner overrides the directory owner and is stored as the
            // negated device id.
            if (user is null && device is not null)
            {
                ownerId = -device.Id;
            }

            // Status is fixed at 1, and OriginalMimeType starts equal to MimeType.
            var document = new DocumentInfo
            {
                Name = fileInfo.Name,
                Description = fileInfo.Description,
                Date = DateTime.UtcNow,
                DirectoryId = directoryId,
                MimeType = fileInfo.MimeType,
                OriginalMimeType = fileInfo.MimeType,
                FileId = fileInfo.Id,
                Status = 1,
                OwnerId = ownerId,
                Size = fileInfo.Size
            };

            var accessModifier = fileInfo.AccessModifier;

            // IsSkipConvert is false, so Save's Notify step queues a conversion whenever a user is
            // present. Only the first saved document is kept from the returned list.
            var document2 = Save(new SaveDocumentInfoRequest
            {
                AccessType = AccessType.ReadWrite,
                RoleIds = roleIds?.ToList(),
                UserIds = userIds?.ToList(),
                Documents = new List<DocumentInfo> { document },
                Directory = dir,
                User = user,
                AccessModifier = (Storage.Server.Dal.Files.Entities.FileAccessModifier)accessModifier,
                Notify = dir.SendNotification,
                IsSkipConvert = false
            }).FirstOrDefault();

            // An explicit module argument takes precedence over the module in the caller's API
            // context.
            var mod = module ?? user?.ApiContext?.Module;
            // The document id passed to the scan is null when Save returned nothing.
            ScheduleUploadScan(fileInfo, dir, user, document2?.Id, mod);

            // A preview request is published only when the saved document has no preview file yet.
            if (document2?.PreviewFileId == null)
            {
                PublishFilePreviewCreateMessage([document2.Id], user?.Id);
            }

            return document2;
        }


        /// <summary>
        /// Сохранить документы errors.Conflict;errors.FileNotExist
        /// </summary>
        /// <param name="request"></param>
        public List<DocumentInfo> Save(SaveDocumentInfoRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            
            // Every saved entry is processed in two passes. The first pass trims versions and
            // queues conversion. The second pass runs after sharing is queued.
            var saveResults = _documentRepository.Save(request.Documents, false);
            foreach (var saved in saveResults)
            {
                DeleteOldVersions(saved.Id);
                Notify(saved, request);
            }

            var ids = saveResults.Select(x => x.Id).ToList();

            // Sharing is queued only when either list has entries. It grants ReadWrite on every
            // saved id.
            if (request.UserIds.FastAny() || request.RoleIds.FastAny())
            {
                ShareEntityQueue(new ShareEntityRequest
                {
                    User = request.User,
                    Ids = ids,
                    UserIds = request.UserIds,
                    Type = AccessType.ReadWrite,
                    RoleIds = request.RoleIds,
                    EntityType = EntityTypes.Document
                });
            }

            // Null entries are skipped in this pass.
            foreach (var saveResult in saveResults)
            {
                if (saveResult != null)
                {
                    PublishDocument(saveResult);
                    // The saved file is linked to its document as a version.
                    _documentRepository.LinkVersion(saveResult.FileId, saveResult.Id, null);
                    // A document without an owner recalculates metrics for owner -1.
                    RecalcUserMetrics(saveResult.OwnerId ?? -1);
                    TryEnqueuePostUploadMessage(new RecalcDocumentSizeMessage { DocumentId = saveResult.Id }, nameof(RecalcDocumentSizeMessage), saveResult.Id, saveResult.FileId, saveResult.OwnerId);
                }
            }

            return saveResults;
        }

        public List<DocumentInfo> SaveDocumentLabel(long documentId, User currentUser)
        {
            ArgumentNullException.ThrowIfNull(currentUser);

            // A missing document raises the same AccessDeniedException type as a lack of rights.
            var document = _documentRepository.GetShort(new List<long> { documentId }).FirstOrDefault() ?? throw new AccessDeniedException($"document not found {documentId}");
            
            if (!HasRightsToDocuments(currentUser, AccessType.ReadWrite, new List<long> { documentId }).FastAny())
            {
                throw new AccessDeniedException($"user {currentUser.Id} does not have access right to document");
            }

            // The fetched record is reused as a new label entry. FileId is set to the source
            // document's Id, Id is reset to 0, Type becomes DocumentLabel and Hash is cleared.
            document.FileId = document.Id;
            document.Id = 0;
            document.Type = DocumentType.DocumentLabel;
            document.Hash = null;

            var request = new List<DocumentInfo> { document };
            var documents = _documentRepository.Save(request, false);
            var documentDir = _directoryService.GetDirectory(document.DirectoryId);
            var doc = documents.FirstOrDefault();
            if (doc == null)
            {
                // A save that returns no document is reported with a plain Exception.
                throw new Exception($"Document don't saved as document label : fileid={document.FileId}");
            }
            // Two audit records are written. One is for the label; the other is a clone pointing
            // at the containing directory, marked IsAdditional. Both are saved in one call.
            var userAction = new UserActionData
            {
                UserId = currentUser.Id,
                Type = UserActionType.AddDocumentLabel2Document,
                Date = DateTime.UtcNow,
                EntityType = EntityTypes.DocumentLabel,
                EntityId = doc.Id,
                CustomerId = currentUser.CustomerId,
                Obj = new AddDocumentUserActionJson
                {
                    Name = document.Name,
                    DirectoryId = document.DirectoryId,
                    MimeType = document.MimeType,
                    DirectoryName = documentDir?.Name,
                    Context = currentUser?.ApiContext
                }
            };
            var userActionAdditional = userAction.Clone();
            userActionAdditional.EntityId = document.DirectoryId;
            userActionAdditional.EntityType = EntityTypes.Directory;
            userActionAdditional.IsAdditional = true;
            _userActionService.Save(new List<UserActionData> { userAction, userActionAdditional });

            // Version trimming runs after the audit records are stored.
            documents.ForEach(documentInfo =>
            {
                DeleteOldVersions(documentInfo.Id);
            });

            return documents;
        }

        /// <summary>
        /// Обработать документ Серверное действие errors.AccessDenied;errors.DocConversionError
        /// </summary>
        /// <param name="request"></param>
        public List<UserTask> SaveAction(DocumentServerActionRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            
            var idList = new List<long> { request.DocumentId };

            // Server actions need Write rights; reading alone is not enough.
            if (!HasRightsToDocuments(request.User, AccessType.Write, idList).FastAny())
            {
                throw new AccessDeniedException($"user {request.User.Id} does not have access right to document");
            }

            // The request itself is published on the bus for asynchronous handling, so the
            // returned task list is always empty.
            _singleRmqBus.Publish(request);
            return new List<UserTask>();
        }

        public void PublishFilePreviewCreateMessage(List<long> items, long? userId, EntityTypes entityType = EntityTypes.Document)
        {
            // Previews are always requested at a fixed 230 by 130 size, for documents unless
            // another entity type is passed.
            _singleRmqBus.Publish(new FileToCheckPreviewMessage
            {
                EntityIds = items,
                EntityType = entityType,
                UserId = userId,
                Height = 130,
                Width = 230
            });
        }

        /// <summary>
        /// Returns None for types that cannot be previewed. Otherwise it reports the state of the
        /// existing CreateFilePreview task found by file id. NotFound maps to Error, New and
        /// InProgress map to Process, and any other status stays NoPreview.
        /// </summary>
        public FilePreviewStatus GetPreviewStatus(DocumentInfo item, long? userId)
        {
            var fileId = item.FileId;
            var mimeType = item.MimeType;
            var result = FilePreviewStatus.NoPreview;
            if (!FilePreviewService.IsPreviewAvailable(mimeType, item.Name))
            {
                return FilePreviewStatus.None;
            }
            var task = _taskRepository.GetTaskByFileId(fileId, UserTaskType.CreateFilePreview);
            if (task is not null)
            {
                switch (task.Status)
                {
                    case UserTaskStatus.NotFound:
                        result = FilePreviewStatus.Error;
                        break;
                    case UserTaskStatus.New:
                    case UserTaskStatus.InProgress:
                        result = FilePreviewStatus.Process;
                        break;
                }
            }
            else
            {
                // When no task exists, a request is published with the document id, not the file
                // id, and the status is reported as Process straight away.
                PublishFilePreviewCreateMessage(new List<long> { item.Id }, userId);
                result = FilePreviewStatus.Process;
            }
            return result;
        }

        private void Notify(DocumentInfo doc, SaveDocumentInfoRequest request)
        {
            // Without a user on the request, nothing is queued for the document.
            var request1 = request.User;
            if (request1 == null)
            {
                return;
            }
            if (!request.IsSkipConvert)
            {
                // The conversion message carries the access modifier, access type and sharing
                // lists, so post-conversion work can apply the same rights.
                var documentConversionMessage = new DocumentConversionMessage
                {
                    Document = doc,
                    FileId = doc.FileId,
                    UserId = request1.Id,
                    CustomerId = request1.CustomerId,
                    AccessModifier = request.AccessModifier,
                    AccessType = request.AccessType,
                    RoleIds = request.RoleIds,
                    UserIds = request.UserIds
                };
                TryEnqueuePostUploadMessage(documentConversionMessage, nameof(DocumentConversionMessage), doc.Id, doc.FileId, request1.Id);
            }
        }


        /// <summary>
        /// Уделить все документы и папки, доступные пользователю User errors.AccessDenied
        /// </summary>
        /// <param name="user"></param>
        /// <param name="deleteUser"></param>
        /// <returns></returns>
        public bool DeleteAllDirectories(User? user, User deleteUser)
        {
            // Only the acting user is checked for null. Directories are listed for deleteUser, and
            // deletion runs as user.
            ArgumentNullException.ThrowIfNull(user);

            var dirs = _documentDirectoryRepository.Get(new GetDocumentDirectory { User = deleteUser });
            
            foreach (var directory in dirs)
            {
                // Trash, Network and MyFilesSystemDirId directories are left in place.
                switch (directory.Type)
                {
                    case DirectoryType.Trash:
                        continue;
                    case DirectoryType.Network:
                        continue;
                    case DirectoryType.MyFilesSystemDirId:
                        continue;
                }
                // Processing stops at the first failed deletion and returns false. Directories
                // already deleted stay deleted.
                if (!DeleteDirectory(directory, user, null, false))
	            {
                    return false;
                }
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Delete directoryId: {DirectoryId};", directory.Id);
                }
            }
            return true;
        }


        public long UnarchiveDocument(long id, User user, long destDirId)
        {
            ArgumentNullException.ThrowIfNull(user);
            
            var idList = new List<long> { id };
            
            // Extraction needs only Read rights on the archive document.
            if (!HasRightsToDocuments(user, AccessType.Read, idList).FastAny())
            {
                throw new AccessDeniedException($"user {user.Id} does not have access right to document");
            }

            var document = _documentRepository.Get(new GetDocument { Id = id, User = user }).FirstOrDefault();
            if (document is { Name: not null } && !string.IsNullOrEmpty(document.Name))
            {
                var directoryId = destDirId;
                // A destination of 0 means the archive's own directory.
                if (directoryId == 0)
                {
                    directoryId = document.DirectoryId;
                }
                // The folder name comes from the document name. Invalid file-name characters are
                // replaced by underscores, then the extension is removed, so "x/y.zip" becomes
                // "x_y".
                var targetDir = string.Join("_", document.Name.Split(Path.GetInvalidFileNameChars()));
                targetDir = Path.GetFileNameWithoutExtension(targetDir);

                // If that folder already exists, or the document is missing or unnamed, no task is
                // created and 0 is returned.
                if (!_documentDirectoryRepository.IsExists(directoryId, targetDir))
                {
                    // The task is saved as New before publishing, so the message can carry it and
                    // its id can be returned to the caller for tracking.
                    var task = _taskRepository.Save(new UserTask
                    {
                        Status = UserTaskStatus.New,
                        Type = UserTaskType.UnarchivingFile,
                        UserId = user.Id
                    });
                    _singleRmqBus.Publish(new UnarchivingFileDirectoryMessage
                    {
                        User = user,
                        DestDirId = directoryId,
                        DocumentId = id,
                        Task = task
                    });
                    return task.Id;
                }
            }
            return 0;
        }

        public long GetSizeByDocumentId(long documentId, User user)
        {
            ArgumentNullException.ThrowIfNull(user);

            // The size counts every stored version, not just the current one. A document with no
            // versions yields 0.
            if (!HasRightsToDocuments(user, AccessType.Read, new List<long> { documentId }).FastAny())
            {
                throw new AccessDeniedException($"user {user.Id} does not have access right to document");
            }
            long size = 0;
            // Example: versions of 100, 250 and 50 bytes give 400.
            var versions = _documentRepository.GetVersions(documentId).Select(x => x.Size);
            foreach (var e in versions)
            {
                size += e;
            }
            return size;
        }

        public async Task<byte[]> GetFilePreview(long fileId, User user)
        {
            // A cached entry holding null counts as a miss, and the file is read again.
            if (_previewCache.TryGetValue(fileId, out var previewCache) && previewCache != null)
            {
                return previewCache;
            }
            // The whole file is copied into memory before it is cached by file id. Later calls for
            // the same id skip the file service and its user-specific request.
            var fileStream = _fileService.GetByRequest(new FileRequest { Id = fileId, User = user }).Stream;
            await using var ms = new MemoryStream();
            await fileStream.CopyToAsync(ms).ConfigureAwait(false);
            var bytes = ms.ToArray();
            _previewCache.SetValue(fileId, bytes);
            return bytes;
        }

        /// <summary>
        /// Удалить старые версии, при превышении допустимого лимита.
        /// </summary>
        private void DeleteOldVersions(long docId)
        {
            // The oldest version by date decides whose customer limit applies.
            var docVersion = _documentRepository.GetVersions(docId).OrderBy(info => info.Date).FirstOrDefault();

            List<DocumentVersion> delVersions;
            // A version owned by a non-positive id, such as a device, gets the default limit of
            // 99, as does an owner who cannot be found.
            if (docVersion is { OwnerId: > 0 })
            {
                var user = _userRepository.GetByIds(new List<long> { docVersion.OwnerId }).FirstOrDefault();
                if (user != null)
                {
                    var customerSetting = _customerSettingsService.Get(user.CustomerId);
                    // The repository returns the versions it removed, so their files can be
                    // deleted here.
                    delVersions = _documentRepository.DeleteOldVersions(docId, customerSetting.DocVersionsLimit).ToList();
                }
                else
                {
                    delVersions = _documentRepository.DeleteOldVersions(docId, 99).ToList();
                }                
            }
            else
            {
                delVersions = _documentRepository.DeleteOldVersions(docId, 99).ToList();
            }

            if (delVersions.FastAny())
            {
                // Both the content file and the changes file of each removed version are
                // collected. Nulls and duplicates are dropped, so versions (5, null) and (5, 9)
                // give [5, 9].
                var fileIds = delVersions.SelectMany(version => new[] { (long?)version.FileId, version.ChangesFileId })
                    .Where(fileId => fileId.HasValue)
                    .Select(fileId => fileId!.Value)
                    .Distinct()
                    .ToList();

                // File deletion failures are logged and swallowed, so a save or label creation
                // that triggered the trim still completes.
                try
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Deleting next files: [{Join}]", string.Join(",", fileIds));
                    }
                    _fileService.Delete(fileIds, true);
                }
                catch (Exception e)
                {
                    _logger.LogError("Error deleting files [{Join}]\nerror: {EMessage}", string.Join(",", fileIds), e.Message);
                }
            }
        }

        /// <summary>
        /// Pairs a DLP scan request with an optional result already computed for it.
        /// </summary>
        private sealed class BatchScanItem
        {
            public FileDlpScanRequest Request { get; set; } = null!;
            /// <summary>
            /// Null means no result has been computed yet for this request.
            /// </summary>
            public FileDlpScanCheckResult? PrecalculatedResult { get; set; }
        }
    }
}

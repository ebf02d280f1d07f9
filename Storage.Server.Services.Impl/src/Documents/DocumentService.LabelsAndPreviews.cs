/*
 * Handles document saving, label (shortcut) and web-label documents, preview status and preview
 * bytes, bulk directory deletion for a user, and the start of unarchive and recognition jobs.
 * Public entry points first check rights, through HasRightsToDocuments or the directory service.
 * They then load or persist records through the repositories and hand longer work to background
 * consumers, either by publishing on _singleRmqBus or through TryEnqueuePostUploadMessage.
 * SaveDocumentLabel and SaveWebLabel only prepare a DocumentInfo. Both then pass it to SaveLabel,
 * which enforces the directory and name rules, saves the document and records user actions.
 * _previewCache is the shared state: GetFilePreview fills it and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Messages.RecognitionDocument;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Messages.Documents;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DocumentService : IDocumentService, IDisposable
    {
        /// <summary>
        /// Holds a DLP scan request together with a check result of the FileDlpScanCheckResult
        /// type.
        /// </summary>
        private sealed class BatchScanItem
        {
            public FileDlpScanRequest Request { get; set; }
            public FileDlpScanCheckResult PrecalculatedResult { get; set; }
        }

        private static readonly int ContentMatchLimit = 5000;

        #region INTERFACE IDocumentService

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public List<DocumentInfo> Save(SaveDocumentInfoRequest request) {
            // Documents are saved first, in one repository call, so the ids used by the later
            // notification, sharing and publishing steps exist. Each saved document gets a
            // conversion notification, then all are optionally shared, then each non-null one is
            // published and post-processed.
            ArgumentNullException.ThrowIfNull(request);

            var saved = _documentRepository.Save(request.Documents);

            foreach (var doc in saved)
                Notify(doc, request);

            var savedIds = saved.Select(x => x.Id).ToList();

            // Sharing runs only when at least one user id or role id is given. A single request
            // grants Write access on all saved ids at once, rather than one request per document.
            if (request.UserIds.FastAny() || request.RoleIds.FastAny()) {
                ShareEntityQueue(new ShareEntityRequest {
                    User = request.User,
                    Ids = savedIds,
                    UserIds = request.UserIds,
                    Type = AccessType.Write,
                    RoleIds = request.RoleIds,
                    EntityType = EntityTypes.File
                });
            }

            foreach (var doc in saved) {
                // Null entries in the saved list are skipped for publishing, version linking and
                // metric recalculation.
                if (doc == null)
                    continue;

                PublishDocument(doc);

                _documentRepository.LinkVersion(doc.FileId, doc.Id, null);
                // A document without an owner passes -1 as the owner id to the metrics
                // recalculation.
                RecalcUserMetrics(doc.OwnerId ?? -1);
                SendRecalcEvent(doc);
            }

            return saved;
        }

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public List<DocumentInfo> SaveDocumentLabel(GenerateDocumentLabelRequest request) {
            // Id 0 means a new label pointing at EntityId. Any other Id means an existing label
            // document, of which only the name is changed. Both paths end in SaveLabel, which
            // checks the target directory and the name.
            ArgumentNullException.ThrowIfNull(request);
            User user = request.User;
            ArgumentNullException.ThrowIfNull(user, "user");

            var entityId = request.EntityId;
            DocumentType type = request.Type;

            // Only Label and DirectoryLabel are accepted here. Web labels go through SaveWebLabel
            // instead.
            if (type != DocumentType.Label && type != DocumentType.DirectoryLabel) {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Incorrect type of a label");
            }

            DocumentInfo document = new DocumentInfo();

            // A directory label needs only Read access to the directory and starts from an empty
            // DocumentInfo. A document label needs Read access to the target document and starts
            // from a copy of its short record, so fields not reset below keep the target's values.
            if (request.Id == 0) {
                if (type == DocumentType.DirectoryLabel) {
                    if (_directoryService.GetDirectoryHasRights(entityId, user, AccessType.Read) == null) {
                        throw new AccessDeniedException($"Directory not found {entityId}");
                    }
                }
                else if (type == DocumentType.Label) {
                    if (!HasRightsToDocuments(user, AccessType.Read, [entityId]).FastAny()) {
                        throw new AccessDeniedException($"User {user.Id} does not have access right to document");
                    }

                    document = _documentRepository.GetShortById(entityId);

                    if (document == null) {
                        throw new AccessDeniedException($"Document not found {entityId}");
                    }
                }

                // The record is turned into the label itself. Id becomes 0, the same value this
                // method treats as new. Hash is cleared, and FileId holds the target document or
                // directory id instead of a real file id.
                document.DirectoryId = request.DirectoryId;
                document.Id = 0;
                document.Type = type;
                document.Name = request.Name;
                document.Hash = null;
                document.FileId = entityId;
                document.OwnerId = user.Id;
                document.Description = $"Link {type} to {entityId}";
            }
            else {
                // Renaming an existing label needs Full access, a stricter level than the Read
                // access needed to create one.
                if (!HasRightsToDocuments(user, AccessType.Full, [request.Id]).FastAny()) {
                    throw new AccessDeniedException($"User {user.Id} does not have access right to document");
                }

                document = _documentRepository.GetShortById(request.Id);

                if (document == null) {
                    throw new ApiException(ApiStatusCode.NotFound, $"Document is not found {request.Id}");
                }

                document.Name = request.Name;
            }

            return SaveLabel(document, user);
        }

        /// <summary>
        /// Save
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public List<DocumentInfo> SaveWebLabel(GenerateWebLabelRequest request) {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.User, "request.User");

            // A new web label starts as a LabelExternal document owned by the caller. An existing
            // one is loaded by id and validated in the else branch below.
            DocumentInfo document = request.Id == 0 ? new DocumentInfo {
                OwnerId = request.User.Id,
                DirectoryId = request.DirectoryId,
                Name = request.Name,
                Type = DocumentType.LabelExternal,
                Description = "Link to url"
            } : _documentRepository.GetShortById(request.Id);

            if (request.Id == 0) {
                // The URL lives in a separate external link record. That record's id is stored as
                // the label's FileId, which is how GetWebLabel and the update path below find the
                // URL again.
                var savedLink = _externalLinkDocumentsRepository.Save([new ExternalLinkDocuments { Url = request.Url }]).FirstOrDefault();

                if (savedLink == null) {
                    throw new ApiException(ApiStatusCode.NotFound, "Cannot save a web label document");
                }

                document.FileId = savedLink.Id;
            }
            else {
                if (document == null) {
                    throw new ApiException(ApiStatusCode.NotFound, $"Document is not found {request.Id}");
                }

                // An existing document of any other type is refused with NotFound rather than a
                // type error.
                if (document.Type != DocumentType.LabelExternal) {
                    throw new ApiException(ApiStatusCode.NotFound, $"Document {request.Id} is not a web label");
                }

                if (!HasRightsToDocuments(request.User, AccessType.Full, [request.Id]).FastAny()) {
                    throw new AccessDeniedException($"User {request.User.Id} does not have access right to document");
                }

                // For a web label, FileId is the external link id, so the URL record is looked up
                // by it.
                var savedLink = _externalLinkDocumentsRepository.Get(new List<long> { document.FileId }).FirstOrDefault();

                if (savedLink == null) {
                    throw new ApiException(ApiStatusCode.NotFound, "Web link is not found");
                }

                // The link record is written again only when the URL actually differs, so a rename
                // alone causes no link write.
                if (savedLink.Url != request.Url) {
                    savedLink.Url = request.Url;
                    _externalLinkDocumentsRepository.Save([savedLink]);
                }

                document.Name = request.Name;
            }

            return SaveLabel(document, request.User);
        }

        /// <summary>
        /// GetWebLabel
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public ExternalLinkDocuments GetWebLabel(long id) {
            // The id is an external link id, that is, a web label's FileId, not a document id. The
            // result is null when no record matches.
            return _externalLinkDocumentsRepository.Get(new List<long> { id }).FirstOrDefault();
        }

        /// <summary>
        /// SaveLabel
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public List<DocumentInfo> SaveLabel(DocumentInfo doc, User user) {
            // The caller needs Write access to the label's directory. The name must be non-blank
            // and must have no extension: "Report.pdf" gives ".pdf" and is refused, while "Report"
            // passes.
            DocumentDirectory directory = _directoryService.GetDirectoryHasRights(doc.DirectoryId, user, AccessType.Write);

            if (directory == null) {
                throw new AccessDeniedException($"User {user.Id} does not have access right to directory");
            }

            if (string.IsNullOrWhiteSpace(doc.Name)) {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Name cannot be null");
            }

            if (Path.GetExtension(doc.Name).Length > 0) {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Not acceptable using extension in shortcut naming");
            }

            // The document is saved alone. An empty result from the repository is reported as
            // BadRequest.
            var saved = _documentRepository.Save([doc]);
            var savedDoc = saved.FirstOrDefault();

            if (savedDoc == null) {
                throw new ApiException(ApiStatusCode.BadRequest, $"Document don't saved as document label fileId:{doc.FileId}");
            }

            // Two user action records are written. The first is a DocumentEdit on the saved
            // document. The second, built below, points at the parent directory and is flagged
            // IsAdditional. Both go to the user action service in one call.
            UserActionData data = new UserActionData {
                UserId = user.Id,
                Type = UserActionType.DocumentEdit,
                Date = DateTime.UtcNow,
                EntityType = EntityTypes.Document,
                EntityId = savedDoc.Id,
                CustomerId = user.CustomerId,
                Obj = new AddDocumentUserActionJson {
                    Name = doc.Name,
                    DirectoryId = doc.DirectoryId,
                    MimeType = doc.MimeType,
                    DirectoryName = directory.Name,
                    Context = user?.ApiContext
                }
            };

            UserActionData data2 = data.Clone();
            data2.EntityId = doc.DirectoryId;
            data2.EntityType = EntityTypes.Directory;
            data2.IsAdditional = true;
            _userActionService.Save([data, data2]);

            return saved;
        }

        /// <summary>
        /// SaveAction
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public List<UserTask> SaveAction(DocumentServerActionRequest request) {
            // Full access to the target document is required. The request object itself is then
            // published on the bus for a consumer to carry out, and the returned task list is
            // always empty.
            ArgumentNullException.ThrowIfNull(request);

            var fileIds = new List<long> { request.DocumentId };

            if (!HasRightsToDocuments(request.User, AccessType.Full, fileIds).FastAny()) {
                throw new AccessDeniedException($"user {request.User.Id} does not have access right to document");
            }

            _singleRmqBus.Publish(request);

            return new List<UserTask>();
        }

        /// <summary>
        /// PublishFilePreviewCreateMessage
        /// </summary>
        /// <param name="items"></param>
        /// <param name="userId"></param>
        /// <param name="entityType"></param>
        public void PublishFilePreviewCreateMessage(List<long> items, long? userId, EntityTypes entityType = EntityTypes.File) {
            // Preview generation is requested at a fixed 230 by 130 size. The entity ids are
            // treated as files unless another entity type is passed.
            _singleRmqBus.Publish(new FileToCheckPreviewMessage {
                EntityIds = items,
                EntityType = entityType,
                UserId = userId,
                Height = 130,
                Width = 230
            });
        }

        /// <summary>
        /// GetPreviewStatus
        /// </summary>
        /// <param name="item"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public FilePreviewStatus GetPreviewStatus(DocumentInfo item, long? userId) {
            // Items with no preview support are answered with NotSuuported at once. Otherwise the
            // existing preview task is looked up by FileId. NotFoundEntity maps to NotAvailable,
            // while New and Processing map to Processing. Any other task status leaves the enum's
            // default value.
            ArgumentNullException.ThrowIfNull(item);

            var fileId = item.FileId;
            var mime = item.MimeType;

            var previewStatus = default(FilePreviewStatus);

            if (!Impl.Files.FilePreviewService.IsPreviewAvailable(mime, item.Name))
                return FilePreviewStatus.NotSuuported;

            var task = _taskRepository.GetTaskByFileId(fileId, UserTaskType.PreviewDocument);

            if (task != null) {
                switch (task.Status) {
                    case UserTaskStatus.NotFoundEntity:
                        previewStatus = FilePreviewStatus.NotAvailable;
                        break;

                    case UserTaskStatus.New:
                    case UserTaskStatus.Processing:
                        previewStatus = FilePreviewStatus.Processing;
                        break;
                }
            }
            else {
                // With no preview task yet, a creation request is published, carrying the document
                // id rather than the file id. Processing is reported straight away, without
                // waiting for the consumer.
                PublishFilePreviewCreateMessage(new List<long> { item.Id }, userId);
                previewStatus = FilePreviewStatus.Processing;
            }

            return previewStatus;
        }

        #endregion

        #region SAVE NOTIFICATIONS

        /// <summary>
        /// Notify
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="request"></param>
        private void Notify(DocumentInfo doc, SaveDocumentInfoRequest request) {
            // Nothing is sent without a user, since the message needs the user and customer ids.
            // The conversion message also carries the request's access and sharing settings, and
            // it is skipped when IsSkipConvert is set.
            var user = request.User;

            if (user == null) {
                return;
            }

            if (!request.IsSkipConvert) {
                var replicationData = new DocumentConversionMessage {
                    Document = doc,
                    FileId = doc.FileId,
                    UserId = user.Id,
                    CustomerId = user.CustomerId,
                    AccessModifier = request.AccessModifier,
                    AccessType = request.AccessType,
                    RoleIds = request.RoleIds,
                    UserIds = request.UserIds,
                };

                TryEnqueuePostUploadMessage(replicationData, nameof(DocumentConversionMessage), doc.Id, doc.FileId, user.Id);
            }
        }
        #endregion

        #region DELETE, MOVE ETC

        /// <summary>
        /// DeleteAll
        /// </summary>
        /// <param name="user"></param>
        /// <param name="deleteUser"></param>
        /// <returns></returns>
        public bool DeleteAllDirectories(User user, User deleteUser) {
            // The user argument must be non-null. The directories listed and deleted, however, are
            // those owned by deleteUser, which is also the user passed to each deletion.
            // SharedByMe, Trash and UserDirectoryRecycleBinNew directories are left untouched.
            ArgumentNullException.ThrowIfNull(user);

            var getFiles = new GetDocumentDirectory {
                User = deleteUser,
                OwnerId = deleteUser?.Id
            };

            var directories = _documentDirectoryRepository.GetDirectories(getFiles);

            foreach (var dir in directories) {
                switch (dir.Type) {
                    case DirectoryType.SharedByMe:
                    case DirectoryType.Trash:
                    case DirectoryType.UserDirectoryRecycleBinNew:
                        break;
                    default:
                        // Deleted for good by their owner, built-in (pattern) folders too. The loop
                        // stops at the first failure and returns false. Directories deleted before
                        // it stay deleted.
                        if (!DeleteDirectory(dir, deleteUser, null, false)) {
                            return false;
                        }

                        // Checking IsEnabled first avoids building the log call when Information
                        // logging is switched off.
                        if (_logger.IsEnabled(LogLevel.Information)) {
                            _logger.LogInformation("Delete directoryId: {DirectoryId};", dir.Id);
                        }

                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// UnarchiveDocument
        /// </summary>
        /// <param name="id"></param>
        /// <param name="user"></param>
        /// <param name="destDirId"></param>
        /// <returns></returns>
        public long UnarchiveDocument(long id, User user, long destDirId) {
            // Read access to the document is enough to start an unarchive job. A missing document,
            // or one with an empty name, is reported as BadRequest with code 53002.
            ArgumentNullException.ThrowIfNull(user);

            var document = new List<long> { id };

            if (!HasRightsToDocuments(user, AccessType.Read, document).FastAny()) {
                throw new AccessDeniedException($"user {user.Id} does not have access right to document");
            }

            var message = _documentRepository.GetDocuments(new GetDocument {
                User = user,
                Id = id
            }).Result.FirstOrDefault();

            if (message == null || string.IsNullOrEmpty(message.Name)) {
                throw new ApiException(ApiStatusCode.BadRequest, 53002, "DocumentNotFound");
            }

            var destId = destDirId;

            // A destination of 0 means the archive is unpacked into the document's own directory.
            if (destId == 0) {
                destId = message.DirectoryId;
            }

            // Upload rights on the destination are checked before any task is saved, so a refused
            // request leaves no task behind.
            CheckUploadRights(destId, user, null);

            // The task is saved as Processing and sent with the message, so the consumer can
            // update it. Its id is returned to the caller to follow progress.
            var task = _taskRepository.Save(new UserTask {
                Status = UserTaskStatus.Processing,
                Type = UserTaskType.UnarchivingFile,
                UserId = user.Id
            });

            _singleRmqBus.Publish(new UnarchivingFileDirectoryMessage {
                User = user,
                DestDirId = destId,
                DocumentId = id,
                Task = task
            });

            return task.Id;
        }

        #endregion

        #region INFO

        /// <summary>
        /// GetSizeByDocumentId
        /// </summary>
        /// <param name="documentId"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public long GetSizeByDocumentId(long documentId, User user) {
            // The method returns the total size of all stored versions of the document. For
            // example, versions of 100 and 250 bytes give 350, and a document with no versions
            // gives 0.
            ArgumentNullException.ThrowIfNull(user);

            if (!HasRightsToDocuments(user, AccessType.Read, new List<long> { documentId }).FastAny()) {
                throw new AccessDeniedException($"user {user.Id} does not have access right to document");
            }

            var versions = _documentRepository.GetVersions(documentId);
            long totalSize = 0;
            var sizesList = versions.Select(x => x.Size);

            foreach (var size in sizesList) {
                totalSize += size;
            }

            return totalSize;
        }

        /// <summary>
        /// GetFilePreview
        /// </summary>
        /// <param name="fileId"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public async Task<byte[]> GetFilePreview(long fileId, User user) {
            // Preview bytes are cached by file id, and a null cached entry counts as a miss. On a
            // miss, the whole file stream from the file service is copied into memory and the
            // resulting array is cached for later calls.
            byte[] bytes;

            if (_previewCache.TryGetValue(fileId, out var previewCached) && previewCached != null) {
                bytes = previewCached;
            }
            else {
                await using var stream = _fileService.GetByRequest(new FileRequest {
                    Id = fileId,
                    User = user
                }).Stream;

                await using var ms = new MemoryStream();
                await stream.CopyToAsync(ms).ConfigureAwait(false);
                bytes = ms.ToArray();
                _previewCache.SetValue(fileId, bytes);
            }

            return bytes;
        }

        #endregion

        #region VERSIONS

        /// <summary>
        /// ScheduleVersionRotation
        /// </summary>
        /// <param name="docId"></param>
        private void ScheduleVersionRotation(long docId) {
            // Version rotation goes through the same post-upload enqueue helper as conversion,
            // keyed only by the document id.
            TryEnqueuePostUploadMessage(new RotateDocumentVersionsMessage { DocumentId = docId }, nameof(RotateDocumentVersionsMessage), docId);
        }

        #endregion

        /// <summary>
        /// GetDocumentPath
        /// </summary>
        /// <param name="docId"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public DirectoryShortParent GetDocumentPath(long docId, User user) {
            // Read access to the document is required. The result is the path of the directory
            // that contains the document, not of the document itself.
            ArgumentNullException.ThrowIfNull(user);

            var docIds = new List<long> { docId };

            if (!HasRightsToDocuments(user, AccessType.Read, docIds).FastAny()) {
                throw new AccessDeniedException($"user {user.Id} does not have access right to document");
            }

            var doc = _documentRepository.GetShort(docIds).FirstOrDefault();

            if (doc == null) {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {docId}");
            }

            return _directoryService.GetDirectoryPath(doc.DirectoryId, user, true);
        }

        /// <summary>
        /// RecognitionDocument
        /// </summary>
        /// <param name="id"></param>
        /// <param name="toDirectoryId"></param>
        /// <param name="type"></param>
        /// <param name="user"></param>
        /// <returns></returns>
        public long RecognitionDocument(long id, long toDirectoryId, string type, User user) {
            // Only "docx" and "xlsx" are accepted, compared exactly. "pdf" and "DOCX" are both
            // refused with NotAcceptable.
            ArgumentNullException.ThrowIfNull(user);

            if (id <= 0) {
                throw new ApiException(ApiStatusCode.BadRequest, "DocumentId is incorrect");
            }

            if (string.IsNullOrEmpty(type) || type != "docx" && type != "xlsx") {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Incorrect type parameter");
            }

            // The returned record supplies the document's directory, type, MIME type and file id,
            // all used below.
            var document = CheckRightsToDirectory(id, user, AccessType.Read);

            var destDir = _directoryService.GetDirectoryHasRights(toDirectoryId, user, AccessType.Write);

            var destId = toDirectoryId;
            // The document's own directory replaces the requested target in three cases: the
            // target id is 0, the user has no write access to the target, or the target has a
            // PatternId. For example, toDirectoryId 42 without write access falls back to
            // document.DirectoryId.
            if (destId == 0 || destDir == null || destDir.PatternId.HasValue) {
                destId = document.DirectoryId;
            }

            // Write access is verified again on the final destination, which may be the document's
            // own directory after the fallback.
            _directoryService.CheckRightsToDirectory(destId, user, AccessType.Write);

            if (document != null) {
                // Label documents are refused, and only PDF source files are accepted for
                // recognition.
                if (document.Type.IsLabel()) {
                    throw new ApiException(ApiStatusCode.NotAcceptable, "Incorrect document type");
                }

                if (document.MimeType != "application/pdf") {
                    throw new ApiException(ApiStatusCode.NotAcceptable, "Incorrect MimeType");
                }

                // As with unarchiving, a Processing task is saved and passed in the message, and
                // its id is returned.
                var task = _taskRepository.Save(new UserTask {
                    Status = UserTaskStatus.Processing,
                    Type = UserTaskType.RecognitionDocument,
                    UserId = user.Id
                });

                _singleRmqBus.Publish(new RecognitionDocumentStartMessage {
                    User = user,
                    DestDirId = destId,
                    DocumentId = id,
                    FileId = document.FileId,
                    Type = type,
                    Task = task
                });

                return task.Id;
            }

            // This is reached only when no document record was returned for the id.
            throw new ApiException(ApiStatusCode.BadRequest, "Cannot create a RecognitionDocument task");
        }

        #region DISPOSE

        public void Dispose() {
            // The null-conditional call makes Dispose a no-op when no preview cache was set.
            _previewCache?.Dispose();
        }
        #endregion
    }
}

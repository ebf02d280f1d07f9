/*
 * Document-level operations for the storage API: getting, searching, copying, favouriting,
 * converting, downloading, creating and uploading documents, with each request checked against a
 * user's rights or a shared link. Most public methods resolve access first, through
 * CheckAccessToFile, the directory service or the link service. They then hand storage work to the
 * file and document services and record user actions, often as one batch per request. DLP checks
 * and flags run only when the caller's API context module is the disk module, and the customer id
 * the DLP service needs is resolved from the document's directory. The upload buffer threshold,
 * the buffer directory and whether a sample template exists are fixed once, when the instance is
 * built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Common.Utils;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Chat;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Common.Messages;
using Storage.Server.Contracts.Cryptoki;
using Storage.Server.Contracts.Files.Entities.EditorHistory;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Helpers;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Reads;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Impl.Streams;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.Users;
using Storage.Server.Services.UserAccessExcludes;
using Storage.Server.Common;
using Storage.Server.Common.Exceptions;

namespace Storage.Server.Controllers.Services
{
    /// <inheritdoc />
    public sealed class LocalDocumentService : ILocalDocumentService
    {
        private readonly IDocumentRepository _documentRepository;
        private readonly IFileService _fileService;
        private readonly ICache<string, byte[]> _cache;
        private readonly IUserActionService _actionService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IDocumentService _documentService;
        private readonly ICustomersService _customersService;
        private readonly IDirectoryService _directoryService;
        private readonly ILinkService _linkService;
        private readonly ISharedService _sharedService;
        private readonly IUserFavoriteRepository _favoriteRepository;
        private readonly IExportedDocumentRepository _exportedDocumentRepository;
        private readonly ILogger _logger;
        private readonly IUserService _userService;
        private readonly IRoleService _roleService;
        private readonly IUserReadRepository _readRepository;
        private readonly IQuotaValidateService _quotaValidateService;
        private readonly IFileGroupValidationService _fileGroupValidationService;
        private readonly IFileDlpProcessingService _fileDlpProcessingService;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly IUserAccessExcludesService _userAccessExcludesService;
        /// <summary>
        /// Byte count handed to HybridBufferedStream.Create as its threshold in SaveFileEntityExt.
        /// It comes from the storage.upload.buffer.thresholdBytes setting, with 67108864 (64 × 1024
        /// × 1024) as the fallback.
        /// </summary>
        private readonly long _uploadBufferThreshold;
        /// <summary>
        /// Directory handed to HybridBufferedStream.Create alongside the threshold. It is created
        /// at construction, so it exists before the first upload is buffered.
        /// </summary>
        private readonly string _uploadBufferDirectory;
        /// <summary>
        /// Compared with the document mime type in DownloadOffline: a PDF is served from its own
        /// file, and any other type needs a generated offline file.
        /// </summary>
        private static readonly string _pdfMimeType = "application/pdf";
        /// <summary>
        /// Base directory where the sample template files are looked up when an empty stored file
        /// is replaced on download.
        /// </summary>
        private readonly string _directory;
        /// <summary>
        /// Set once at construction, and only from the presence of sample.docx. Both download paths
        /// test this flag before they swap a zero-length stream for a template. Samples for other
        /// types are looked up separately in GetTemplateStream.
        /// </summary>
        private bool _isSampleExists = false;

        /// <inheritdoc />
        public LocalDocumentService(
            IDocumentRepository documentRepository,
            IFileService fileService,
            ICache<string, byte[]> cache,
            IUserActionService actionService,
            IMessageSettingsService messageSettingsService,
            IDocumentService documentService,
            ICustomersService customersService,
            IDirectoryService directoryService,
            ILinkService linkService,
            ISharedService sharedService,
            IUserFavoriteRepository favoriteRepository,
            IExportedDocumentRepository exportedDocumentRepository,
            ILogger<LocalDocumentService> logger,
            IUserService userService, IRoleService roleService, IUserReadRepository readRepository, IQuotaValidateService quotaValidateService, IFileGroupValidationService fileGroupValidationService, IFileDlpProcessingService fileDlpProcessingService, ISingleRmqBus singleRmqBus, IUserAccessExcludesService userAccessExcludesService)
        {
            _documentRepository = documentRepository;
            _fileService = fileService;
            _cache = cache;
            _actionService = actionService;
            _messageSettingsService = messageSettingsService;
            _documentService = documentService;
            _customersService = customersService;
            _directoryService = directoryService;
            _linkService = linkService;
            _sharedService = sharedService;
            _favoriteRepository = favoriteRepository;
            _exportedDocumentRepository = exportedDocumentRepository;
            _logger = logger;
            _userService = userService;
            _roleService = roleService;
            _readRepository = readRepository;
            _quotaValidateService = quotaValidateService;
            _fileGroupValidationService = fileGroupValidationService;
            _fileDlpProcessingService = fileDlpProcessingService;
            _singleRmqBus = singleRmqBus;
            _userAccessExcludesService = userAccessExcludesService;
            // Both helpers read message settings through _messageSettingsService, so that field
            // has to be assigned before these two calls. Moving them above the assignment would
            // throw a null reference during construction.
            _uploadBufferThreshold = ParseUploadThreshold();
            // ResolveUploadDirectory creates the directory. If it cannot be created, the exception
            // from Directory.CreateDirectory escapes the constructor and the service cannot be
            // built.
            _uploadBufferDirectory = ResolveUploadDirectory();
            // Falls back to the process's current directory when the domain base directory is
            // null.
            _directory = AppDomain.CurrentDomain.BaseDirectory ?? Directory.GetCurrentDirectory();
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Current Base directory:{Directory}", _directory);
            }

            // Only checked here, so a sample.docx added after startup is not picked up until a new
            // instance is created.
            if (File.Exists(Path.Combine(_directory, "sample.docx")))
            {
                _isSampleExists = true;
            }
        }

        #region TemplateMethods

        /// <summary>
        /// Текущее приложение является приложением модульного облака.
        /// </summary>
        /// <param name="user">Контекст пользователя.</param>
        /// <returns> **true** - Текущее приложение является приложением "Модульный диск"; иначе - **false**.</returns>
        private static bool IsDiskModule(User user)
            => user?.ApiContext?.Module == Modules.Disk;

        /// <inheritdoc />
        public long GetOldLink(long id, User user)
        {
            // Looks up the export record keyed by the old document id and returns the id that
            // document was exported to. NotFound is thrown when no export record exists for that
            // id.
            var link = _exportedDocumentRepository.GetByFromId(id);
            if (link == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found old id={id}");
            }

            return link.ToId;
        }

        /// <inheritdoc />
        public List<object> GetSharedUsers(User user, long entityId)
        {
            // The caller must hold at least View on the document before the other principals with
            // access are listed.
            if (!_sharedService.HasRights(EntityTypes.Document, entityId, user, AccessType.View))
            {
                throw new ApiException(ApiStatusCode.AccessDeny, $"User {user.Id} does not have access rights to document {entityId}");
            }

            // Users those may view document
            var useAccessRightResponse = _sharedService.CheckAccessRightResponse(EntityTypes.Document, entityId, user);
            // Collects principal ids in this order: the owner, then users granted directly, then
            // every member of each granted role. The same id can be added more than once at this
            // point.
            var list = new List<long>();
            if (useAccessRightResponse.OwnerId.HasValue)
            {
                list.Add(useAccessRightResponse.OwnerId.Value);
            }

            if (useAccessRightResponse.UserAccessRights.FastAny())
            {
                // Only entries whose access type has a value above zero count as having access;
                // entries with a zero type are skipped.
                list.AddRange(useAccessRightResponse.UserAccessRights.Where(u => (int)u.Type > 0).Select(x => x.PrincipalId));
            }

            if (useAccessRightResponse.RoleAccessRights.FastAny())
            {
                foreach (var roleAccessRight in useAccessRightResponse.RoleAccessRights)
                {
                    // Role rights are expanded to user ids through the role service, so one role
                    // entry can add many users.
                    if ((int)roleAccessRight.Type > 0)
                    {
                        list.AddRange(_roleService.GetUserIds(roleAccessRight.PrincipalId));
                    }
                }
            }

            if (list.FastAny())
            {
                // Except removes the caller and also collapses duplicates, because LINQ Except
                // yields distinct elements. Example: owner 5, direct rights for 7 and 5, caller 7
                // gives [5, 7, 5], which becomes [5].
                list = list.Except(new List<long>() { user.Id }).ToList();
                var result = new List<object>(list.Count);
                // Customer ids are fetched only in SaaS mode. Otherwise null is passed to Map for
                // every user.
                var customerIds = MessageSettingsHelper.IsSaas(_messageSettingsService) ? _customersService.GetAvailableCustomers(user) : null;
                var users = _userService.GetByIds(list);
                foreach (var u in users)
                {
                    // Copies the caller's API context onto each loaded user, so Map sees the same
                    // context as the request. This changes the user objects returned by GetByIds.
                    u.ApiContext = user.ApiContext;
                    result.Add(_userService.Map(u, MappingUserFlags.Mini, customerIds));
                }

                return result;
            }

            // Reached when there is neither an owner nor any principal with a positive access
            // type. When the caller is the only principal, the branch above returns an empty list
            // instead.
            return new List<object>(0);
        }

        /// <inheritdoc />
        public FileEntityExt SaveFile(IFormFile file, FileAccessModifier fileAccessModifier, User user)
        {
            // The client file name is HTML-decoded first, so "a&amp;b.txt" becomes "a&b.txt". Then
            // it goes through the file-group name check, which returns the normalized name used
            // from here on.
            var fileName = WebUtility.HtmlDecode(file.FileName);
            fileName = ValidateFileNameEarly(user, null, fileName);
            // Size is taken from the form file here, but SaveFileEntityExt overwrites it with the
            // buffered stream's length.
            var fileInfo = new FileEntity
            {
                Name = fileName,
                MimeType = file.ContentType,
                OwnerId = user.Id,
                Size = file.Length,
                Description = fileName,
                AccessModifier = (int)fileAccessModifier
            };
            // Passing true turns on file-group validation in the file service, on top of the
            // name-only check already done.
            return SaveFileEntityExt(file.OpenReadStream(), fileInfo, user, true);
        }

        /// <inheritdoc />
        public FileEntityExt SaveFileEntityExt(Stream stream, FileEntity fileInfo, User user, bool applyFileGroupValidation = false)
        {
            // The incoming stream is wrapped so its length is known before saving. The using
            // declaration disposes the wrapper when the method returns, which is after the file
            // service has consumed it.
            using var bufferedStream = HybridBufferedStream.Create(stream, _uploadBufferThreshold, _uploadBufferDirectory);
            // The caller's Size is always replaced, so the stored size matches the bytes actually
            // read, whatever the caller passed.
            fileInfo.Size = bufferedStream.Length;
            var saved = _fileService.Save(new SaveFileServiceRequest
            {
                Item = fileInfo,
                Stream = bufferedStream,
                User = user,
                ApplyFileGroupValidation = applyFileGroupValidation
            });
            // A file with no directory uses 0, and ResolveCustomerId returns null for any id of 0
            // or below, so the DLP calls get no customer.
            var dlpDirectoryId = saved.DirectoryId ?? 0L;
            var dlpCustomerId = ResolveCustomerId(dlpDirectoryId);
            // DLP is used only for disk-module callers and only when a DLP service was injected.
            // Otherwise no check is made and the upload status is NotRequired.
            var useDisk = IsDiskModule(user) && _fileDlpProcessingService != null;
            var dlpCheck = useDisk
                ? _fileDlpProcessingService.CheckNeedScan(saved.Id, dlpCustomerId, DlpScanActions.Copy, null)
                : null;
            // The file is queued and a scan message is published only when the service reports
            // both that a scan is needed and that it should be queued. The published message
            // carries SkipEnqueue because the enqueue has just been done here.
            if (useDisk && dlpCheck != null && dlpCheck.NeedScan && dlpCheck.ShouldEnqueue)
            {
                _fileDlpProcessingService.Enqueue(saved.Id, dlpCustomerId, DlpScanActions.Copy, null, null);
                RequestDlpScan(saved.Id, saved.DirectoryId, DlpScanActions.Copy, customerId: dlpCustomerId);
            }
            // Read after the possible enqueue, so a newly queued scan is reflected in the returned
            // status.
            var uploadStatus = useDisk
                ? _fileDlpProcessingService.GetUploadStatus(saved.Id, dlpCustomerId)
                : DlpUploadStatus.NotRequired;
            // The returned Url joins the configured API URL with the stream endpoint. Example:
            // saved id 42 gives "{ApiUrl}/v1/files/stream?id=42".
            return new FileEntityExt
            {
                AccessModifier = saved.AccessModifier,
                Description = saved.Description,
                DirectoryId = saved.DirectoryId,
                ExternalId = saved.ExternalId,
                Id = saved.Id,
                Json = saved.Json,
                MimeType = saved.MimeType,
                Name = saved.Name,
                OwnerId = saved.OwnerId,
                Size = saved.Size,
                Status = saved.Status,
                Timestamp = saved.Timestamp,
                StorageId = saved.StorageId,
                DlpScanRequired = dlpCheck?.NeedScan ?? false,
                UploadDlpStatus = uploadStatus,
                Url = $"{_messageSettingsService.GetDefault(MessageKeys.ApiUrl, MessageKeys.ApiUrlDefault)}/v1/files/stream?id={saved.Id}"
            };
        }

        /// <summary>
        /// The setting must parse as a long greater than zero. For example, "1048576" gives 1 MiB,
        /// while "0", "-5", "abc" or an empty value all fall back to 67108864.
        /// </summary>
        private long ParseUploadThreshold()
        {
            var raw = _messageSettingsService.GetDefault("storage.upload.buffer.thresholdBytes", string.Empty);
            if (long.TryParse(raw, out var parsed) && parsed > 0)
            {
                return parsed;
            }

            return 67108864L;
        }

        /// <summary>
        /// A blank or missing setting gives a StorageTemp folder under the system temp path.
        /// CreateDirectory does nothing when the folder already exists.
        /// </summary>
        private string ResolveUploadDirectory()
        {
            var configured = _messageSettingsService.GetDefault("storage.upload.buffer.tempPath", string.Empty);
            var directory = string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Path.GetTempPath(), "StorageTemp")
                : configured;

            Directory.CreateDirectory(directory);
            return directory;
        }

        /// <summary>
        /// Отмена шаіринга документа
        /// </summary>
        /// <param name="request">Запрос</param>
        private void UnShareDocumentUsers(ShareEntityRequest request)
        {
            _documentService.UnShareEntity(request);
        }

        /// <summary>
        /// Сделать шаринг документа
        /// </summary>
        /// <param name="request">Запрос</param>
        private void ShareDocumentUsers(ShareEntityRequest request)
        {
            _documentService.ShareEntityQueue(request);
        }

        /// <inheritdoc />
        public List<DocumentDataModel> Get(DocumentRequestModel request, User user)
        {
            // A null request, null ids or an empty id list is rejected with BadRequest before
            // anything is read.
            if (request?.Ids == null || request.Ids.Count == 0)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Empty collections of documents");
            }

            // Rights are checked and previews requested inside the document service, so the list
            // may hold fewer documents than the ids asked for.
            var dReq = new Storage.Server.Services.Documents.Entities.DocumentRequest
            {
                User = user,
                Ids = request.Ids,
                NeedCheckRights = true,
                NeedPreview = true
            };
            return _documentService.GetDocuments(dReq);
        }
        /// <inheritdoc />
        public string GetPath(long id, User user)
        {
            // Goes through Get, so the access check and the per-user exclude lookup both run
            // before the path is resolved.
            var doc = Get(id, user);
            return _fileService.GetPath(doc.FileId, doc.DirectoryId);
        }
        /// <inheritdoc />
        public string GetPath(long fileId, long dirId, User user)
        {
            // This overload passes the ids straight to the file service; the user argument is not
            // consulted.
            return _fileService.GetPath(fileId, dirId);
        }

        /// <inheritdoc />
        public DocumentDataModel Get(long id, User user)
        {
            // NeedCheckRights makes the document service apply the user's rights.
            // ThrowAccessRights is the gate here, and IsExcludedByUser is only filled in after it
            // returns.
            var dReq = new Storage.Server.Services.Documents.Entities.DocumentRequest { User = user, Ids = new List<long> { id }, NeedCheckRights = true };
            var doc = _documentService.GetDocuments(dReq).FirstOrDefault();
            doc.ThrowAccessRights();

            // Чтение "исключений", если документ в доступе нескольких пользователей
            doc.IsExcludedByUser = _userAccessExcludesService.HasExcludes(doc.Id, EntityTypes.Document, user);

            return doc;
        }

        /// <inheritdoc />
        public IEnumerable<DocumentDataModel> Search(string text, User user, long? directoryId = null, SearchField field = SearchField.Name)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            // Every "*" is stripped, so "rep*ort*" searches for "report", and a null text stays
            // null. Only the first page of 1000 results from offset 0 is returned.
            var dReq = new Storage.Server.Services.Documents.Entities.DocumentRequest { Like = text?.Replace("*", ""), DirectoryId = directoryId, User = user, Field = field, Offset = 0, Size = 1000 };
            var cretes = _documentService.SearchDocumentsPage(dReq);
            return cretes.Items;
        }

        /// <inheritdoc />
        public bool Read(long id, User user, bool doNotCheckRights = false)
        {
            // Without a user nothing is recorded and false is returned. With doNotCheckRights the
            // read is stored directly; otherwise CheckAccessToFile throws on missing Read rights
            // before anything is stored.
            if (user != null)
            {
                if (doNotCheckRights)
                {
                    _readRepository.Add(id, user.Id, EntityTypes.Document);
                }
                else
                {
                    CheckAccessToFile(id, user, null);
                    _readRepository.Add(id, user.Id, EntityTypes.Document);
                }

                return true;
            }

            return false;
        }

        /// <inheritdoc />
        public List<DocumentDataModel> Copy(DocumentCopyRequest request)
        {
            var ret = new List<DocumentDataModel>();
            // Several ids with one name are rejected because every copy would otherwise be given
            // the same name.
            if (request.Ids.Count > 1 && !string.IsNullOrEmpty(request.Name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Name can not be set if Ids more than 1");
            }

            var actions = new List<UserActionData>();
            foreach (var id in request.Ids)
            {
                // Copy needs Edit on each source document, and for disk-module callers the DLP
                // copy check must also pass.
                var doc = CheckAccessToFile(id, request.User, null, AccessType.Edit);
                EnsureFileOperationAllowed(doc, request.User);
                FileResult file = null;
                // The source id, name and directory are captured before doc is changed below,
                // since the user actions must describe the original document.
                var sourceDocumentId = doc.Id;
                var sourceDocumentName = doc.Name;
                var sourceParentId = doc.DirectoryId;
                long? version = null;
                // A requested FileId is used only when it is one of this document's versions. Any
                // other value leaves file null, and NotFound is thrown next.
                if (request.FileId.HasValue)
                {
                    // Проверяем, передали нам будущую версию или одну из уже имеющихся
                    if (_documentService.GetVersions(id).Select(v => v.FileId).Contains(request.FileId.Value))
                    {
                        file = _fileService.GetByRequest(
                            new Storage.Server.Services.Files.Entities.FileRequest { Id = request.FileId.Value, User = request.User });
                        version = request.FileId;
                    }
                }
                else
                {
                    file = _fileService.GetByRequest(
                        new Storage.Server.Services.Files.Entities.FileRequest { Id = doc.FileId, User = request.User });
                }

                if (file?.Stream == null || file?.File == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
                }

                if (!string.IsNullOrEmpty(request.Name))
                {
                    doc.Name = request.Name;
                }

                // The source directory is checked first: copying out of a DeleteDrawDirectory is
                // refused even when a different target is given.
                var otherDirectory = _directoryService.GetDirectory(doc.DirectoryId);

                if (otherDirectory.Type == DirectoryType.DeleteDrawDirectory)
                {
                    throw new ApiException(ApiStatusCode.AccessDeny, $"Can not copy to directory {otherDirectory.Id} with type {otherDirectory.Type}");
                }

                // Without a target directory the copy goes into the source directory. With one,
                // CheckDirectory refuses trash, deleted, draw-deleted and crypto-container
                // targets.
                if (request.DirectoryId.HasValue)
                {
                    doc.DirectoryId = request.DirectoryId.Value;
                    otherDirectory = _directoryService.GetDirectory(doc.DirectoryId);
                    CheckDirectory(otherDirectory);
                }

                // Edit rights are checked on whichever directory ends up as the target.
                if (!_directoryService.HasRightsToDirectory(otherDirectory.Id, request.User, AccessType.Edit))
                {
                    throw new ApiException(ApiStatusCode.AccessDeny, $"Access deny to directory {otherDirectory.Id}");
                }

                // The copy name is derived from the possibly renamed doc name within the target
                // directory. The file's id is cleared so that it is saved as a new file record.
                var newName = _documentService.GetCopyName(doc.Name, doc.DirectoryId);
                file.File.Name = newName;
                file.File.Id = 0;

                doc.Hash = string.Empty;
                var fileId = _documentService.SaveFile(file, FileAccessModifier.ReadWriteDelete, request.User, null, doc.DirectoryId);
                // The new document is saved under the file just stored. The module comes from the
                // user's API context, or from the request's context when the user has none.
                doc = _documentService.SaveDocument(fileId, doc.DirectoryId, request.User, null, null, null, request.User?.ApiContext?.Module ?? request.ApiContext?.Module);

                ret.Add(doc.Map());
                // User actions are only collected inside the loop and saved in one batch
                // afterwards. If a later id throws, copies already made stay saved but none of the
                // actions are stored.
                CreateCopyUserActions(request, sourceDocumentId, sourceDocumentName, version, doc, otherDirectory, actions, sourceParentId);
            }

            if (actions.FastAny())
            {
                _actionService.Save(actions);
            }

            // DLP flags are filled on the mapped copies only for disk-module callers.
            ApplyDlpFlags(ret, DlpScanActions.Copy, request.User);

            return ret;
        }

        /// <summary>
        /// Builds one primary CopyDocument action on the source document, plus additional clones on
        /// the source directory, the new document and the target directory. Example: copying
        /// document 10 from directory 3 into directory 8 as document 11 adds actions on 10, 3, 11
        /// and 8.
        /// </summary>
        private static void CreateCopyUserActions(DocumentCopyRequest request, long sourceDocumentId, string sourceDocumentName, long? version, DocumentInfo doc,
            DocumentDirectoryDataModel otherDirectory, ICollection<UserActionData> actions, long sourceParentId)
        {
            var userAction = new UserActionData()
            {
                Date = DateTime.UtcNow,
                UserId = request.User.Id,
                EntityId = sourceDocumentId,
                EntityType = EntityTypes.Document,
                Type = UserActionType.CopyDocument,
                CustomerId = request.User.CustomerId,
                Obj = new DocumentUserActionJson()
                {
                    Context = request.ApiContext,
                    Document = new DocumentInfo { Name = sourceDocumentName, Id = sourceDocumentId },
                    FileId = version,
                    Name = sourceDocumentName,
                    NewName = doc.Name,
                    NewDocumentId = doc.Id,
                    ToDirectoryId = request.DirectoryId,
                    ToDirectoryName = otherDirectory?.Name
                }
            };
            actions.Add(userAction);

            // Для папки
            var sourceDirAction = userAction.Clone();
            sourceDirAction.EntityId = sourceParentId;
            sourceDirAction.EntityType = EntityTypes.Directory;
            sourceDirAction.IsAdditional = true;
            actions.Add(sourceDirAction);

            // Для документа
            var docAction = userAction.Clone();
            docAction.EntityId = doc.Id;
            // This clone keeps EntityType Document from the primary action; only the id and the
            // additional flag change.
            docAction.IsAdditional = true;
            actions.Add(docAction);

            // Для папки назначения
            if (otherDirectory != null)
            {
                var toDirAction = userAction.Clone();
                toDirAction.EntityId = otherDirectory.Id;
                toDirAction.EntityType = EntityTypes.Directory;
                toDirAction.IsAdditional = true;
                actions.Add(toDirAction);
            }
        }

        /// <summary>
        /// Rejects the four directory types that cannot receive a copy. All other types pass
        /// without change.
        /// </summary>
        private static void CheckDirectory(DocumentDirectoryDataModel directory)
        {
            switch (directory.Type)
            {
                case DirectoryType.Trash:
                case DirectoryType.Deleted:
                case DirectoryType.DeleteDrawDirectory:
                case DirectoryType.CryptoContainer:
                    throw new ApiException(ApiStatusCode.AccessDeny, $"Can not copy to directory {directory.Id} with type {directory.Type}");
            }
        }

        /// <inheritdoc />
        public bool Favorite(long id, int status, User user)
        {
            // The favourite action is logged before the access check, so it is written even when
            // CheckAccessToFile then throws.
            var doc = _documentRepository.GetUserReads(user.Id, id);
            _actionService.LogUserActions(user.Id, UserActionType.AddDocumentToFavorites, new { id }, $"Документ добавили в избранное '{doc?.Name}'");

            CheckAccessToFile(id, user, null);
            // Status 1 adds and 0 removes; any other value changes nothing but still returns true.
            if (status == 1)
            {
                _favoriteRepository.Add(new long[] { id }, user.Id, EntityTypes.Document);
            }

            if (status == 0)
            {
                _favoriteRepository.Remove(new long[] { id }, user.Id, EntityTypes.Document);
            }

            return true;
        }

        /// <inheritdoc />
        public AccessRightResponse GetShares(User user)
        {
            return _documentService.GetShares(user);
        }

        /// <inheritdoc/>
        public long Convert(long id, string type, User user, string uid)
        {
            // An empty type is refused with AccessDeny before any lookup.
            if (string.IsNullOrEmpty(type))
            {
                throw new ApiException(ApiStatusCode.AccessDeny, "Incorrect type parameter");
            }

            // The link is looked up by uid and may be null. CheckAccessToFile then accepts either
            // the link or the user's own Read rights.
            var accessByLink = _linkService.GetLink(uid, AccessType.Read);
            var doc = CheckAccessToFile(id, user, accessByLink);
            return _documentService.Convert(doc, type, user);
        }

        /// <inheritdoc />
        public FileStreamResultLocal DownloadByLink(LinkItem link, CancellationToken cancellationToken, User user = null, bool download = false, ApiContext apiContext = null)
        {
            // A null link, such as an unknown uid resolved by the caller, is refused as AccessDeny
            // rather than NotFound.
            if (link == null)
            {
                throw new ApiException(ApiStatusCode.AccessDeny, "You do not have access to file");
            }

            var doc = _documentRepository.GetShort(new List<long>() { link.EntityId }).FirstOrDefault();
            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {link.Uid}");
            }

            // Links with the FileStorage lifetime also require the user to have Read on the
            // document itself, so these links are not enough on their own.
            if (link.LifeTime == LinkLifeTimeType.FileStorage
                && !_documentService.HasRightsToDocuments(user, AccessType.Read, new List<long> { link.EntityId }).Contains(link.EntityId))
            {
                throw new ApiException(ApiStatusCode.AccessDeny, "You do not have access to file");
            }

            var fileId = doc.FileId;
            // A Version link with a positive version serves that file only if it is an
            // editor-history file of this document. Otherwise, unless the link is pinned with
            // NotLastVersion, the first entry from GetVersions replaces the document's file id.
            if (link.LifeTime == LinkLifeTimeType.Version && link.Version > 0) // Просмотр старой версии
            {
                if (!_documentRepository.IsEditorHistoryFile(doc.Id, link.Version))
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Version file not found for document {doc.Id}");
                }

                fileId = link.Version;
            }
            else if (!link.NotLastVersion)
            {
                var versionDoc = _documentService.GetVersions(doc.Id).FirstOrDefault();
                if (versionDoc != null)
                {
                    fileId = versionDoc.FileId;
                }
            }

            // Offline links override any version choice and need a generated offline file, else
            // NotFound.
            if (link.EntityType == EntityTypes.OfflineDoc)
            {
                if (!doc.OfflineFileId.HasValue)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Offline document is not generated for this doc  {doc.Id}");
                }

                fileId = doc.OfflineFileId.Value;
            }

            // The DLP check runs on the finally chosen file id, before any content is opened.
            EnsureDlpAllowed(fileId, doc.DirectoryId, doc.Id, user);

            // The asynchronous read is blocked on with Result, and the caller's cancellation token
            // is passed through to it.
            var file = _fileService.GetAsync(new Storage.Server.Services.Files.Entities.FileRequest { Id = fileId, CancellationToken = cancellationToken }).Result;

            if (file?.Stream == null || file?.File == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {doc.Id}");
            }

            // A stored file of zero length is replaced by a sample template for its mime type, but
            // only if sample.docx was found at startup.
            if (_isSampleExists && file.Stream.Length == 0)
            {
                file.Stream = GetTemplateStream(file.File.MimeType);
            }

            // Возвращаем, даже если пользователь не авторизовался
            if (user != null)
            {
                // The read is recorded without a rights check, since access was already
                // established through the link.
                Read(doc.Id, user, true);
            }

            var res = file.File;
            var ret = new FileStreamResultLocal(file.Stream, res.MimeType, download)
            {
                FileDownloadName = res.Name,
                EnableRangeProcessing = true
            };

            // With download false the name is dropped from the result; with download true it is
            // kept.
            if (!download)
            {
                ret.FileDownloadName = null;
            }

            _actionService.Save(new List<UserActionData>
            {
                new()
                {
                    // Anonymous downloads are recorded under the id of the user who owns the link.
                    UserId = user?.Id ?? link.UserId,
                    Type = UserActionType.DownloadAnonymousDocument,
                    EntityType = EntityTypes.Document,
                    EntityId = doc.Id,
                    Date = DateTime.UtcNow,
                    CustomerId = user?.CustomerId,
                    Obj = new DownloadDocumentByLinkUserActionJson
                    {
                        Link = link,
                        Version = fileId,
                        Document = doc,
                        Context = apiContext
                    },
                    Description = $"Скачивание документа по ссылке {doc.Id}"
                }
            });

            // The link's last access date is updated only after the action has been saved, so a
            // failed download does not touch it.
            _linkService.UpdateLastAccessDate(link.Id);
            return ret;
        }

        #region DLP

        /// <summary>
        /// Проверяет, разрешена ли операция с файлом по статусу DLP-проверки.
        /// Если проверка незавершена или заблокирована, выбрасывает <see cref="ApiException"/>.
        /// DLP применяется только для пользователей модульного облака.
        /// </summary>
        /// <param name="fileId">Идентификатор файла.</param>
        /// <param name="directoryId">Идентификатор директории файла, по ней определяется организация.</param>
        /// <param name="documentId">Идентификатор документа.</param>
        /// <param name="user">Пользователь; DLP применяется, если пользователь работает в модульном облаке.</param>
        private void EnsureDlpAllowed(long fileId, long directoryId, long? documentId, User user)
        {
            // Non-disk callers skip DLP entirely.
            if (!IsDiskModule(user))
            {
                return;
            }

            var decision = GetDlpDecision(fileId, directoryId, DlpScanActions.Download, documentId);
            // A null decision means there is no DLP service or the file id is 0 or below, and the
            // operation is allowed.
            if (decision == null || decision.IsAllowed)
            {
                return;
            }

            // Refused downloads carry the sub-code 51006 and the service's message, or a default
            // message when it has none.
            throw new ApiException(ApiStatusCode.AccessDeny, 51006,
                decision.Message ?? "Статус проверки файла не позволяет выполнить операцию.");
        }

        #endregion DLP

        /// <inheritdoc />
        public bool CheckDownload(long id, User user, long? fileId = null, string uid = null)
        {
            var accessByLink = _linkService.GetLink(uid, AccessType.Read);
            // When a link resolves, the user is passed as null, so only the link is evaluated and
            // the user's own rights are not used as a fallback. AccessType.Any is required.
            var doc = CheckAccessToFile(id, accessByLink == null ? user : null, accessByLink, AccessType.Any);
            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.AccessDeny, $"You do not have access to file {id}");
            }

            return true;
        }

        /// <inheritdoc />
        public IActionResult Download(DocumentDownloadRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var accessByLink = _linkService.GetLink(request.Uid, AccessType.Read);
            // Same rule as CheckDownload: a resolved link replaces user-based rights entirely.
            var doc = CheckAccessToFile(request.Id, accessByLink == null ? request.User : null, accessByLink, AccessType.Any);
            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.AccessDeny, $"You do not have access to file {request.Id}");
            }

            var fileId = doc.FileId;
            if (request.Preview)
            {
                // With no preview yet, a creation message is published and null is returned, so
                // callers must handle a null result as a preview that is still being built.
                if (!doc.PreviewFileId.HasValue)
                {
                    // превью не найдено, начинаем формировать
                    _documentService.PublishFilePreviewCreateMessage(new List<long> { doc.Id }, request.User?.Id, EntityTypes.Document);
                    return null;
                }

                // превью нашли, начинаем скачивать
                fileId = doc.PreviewFileId.Value;
                // A preview is always served inline, whatever download flag was requested.
                request.Download = false;
            }

            // A requested FileId that is one of this document's versions wins even over the
            // preview. Example: Preview with preview file 90 and version 55 requested serves 55,
            // still inline.
            if (request.FileId.HasValue && _documentRepository.GetVersions(request.Id).Any(x => x.FileId == request.FileId.Value))
            {
                fileId = request.FileId.Value;
            }

            if (accessByLink != null)
            {
                // The link's last access is updated before the download, so it changes even if the
                // later steps throw.
                _linkService.UpdateLastAccessDate(accessByLink.Id);
            }

            return Download(doc, request.User, request.EnableRangeProcessing, request.Download, fileId, accessByLink, request.Context);
        }

        /// <inheritdoc />
        public async Task<List<FilePreviewResponse>> GetFilePreviews(DocumentsPreviewRequest request, User user)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Request is null");
            }

            // Requested documents are loaded first so their directories can be checked together.
            var documents = _documentRepository.GetShort(request.DocumentIds);
            var directories = new List<long>();
            if (request.DirectoryId.HasValue)
            {
                directories.Add(request.DirectoryId.Value);
                directories.AddRange(documents?.Select(x => x.DirectoryId).Where(x => x != request.DirectoryId.Value).Distinct() ?? Enumerable.Empty<long>());
            }
            else
            {
                directories = documents?.Select(x => x.DirectoryId).Distinct().ToList();
            }

            // With no documents and no directory the list is empty, and the request is refused.
            if (!directories.FastAny())
            {
                throw new ApiException(ApiStatusCode.AccessDeny, $"User {user.Id} haven't got a directory");
            }

            foreach (var dirId in directories)
            {
                // Read on a directory is enough, and Upload is accepted when Read is missing. A
                // single failing directory refuses the whole request.
                var dir = _directoryService.GetDirectoryHasRights(dirId, user, AccessType.Read) ?? _directoryService.GetDirectoryHasRights(dirId, user, AccessType.Upload);
                if (dir == null)
                {
                    throw new ApiException(ApiStatusCode.AccessDeny, $"User {user.Id} does not have access rights to directory {dirId}");
                }
            }

            if (!documents.FastAny())
            {
                // Reached only when no documents were found. The directory id must then be set, or
                // the empty-directory check above would already have thrown. Page size is capped
                // at 15: null or 20 gives 15, and 5 gives 5.
                documents = _documentRepository.Get(new Storage.Server.Dal.Files.Entities.GetDocument
                {
                    DirectoryId = request.DirectoryId.Value,
                    Offset = request.Offset,
                    Size = request.Size.HasValue && request.Size.Value <= 15 ? request.Size.Value : 15
                });
            }

            var total = documents?.Count ?? 0;
            var ret = new List<FilePreviewResponse>(total);
            foreach (var doc in documents)
            {
                if (doc == null)
                {
                    continue;
                }

                var preview = (string)null;
                var status = FilePreviewStatus.InProgress;

                // Without a preview file only a status is returned. With one, the bytes are
                // base64-encoded and the status becomes Done. Previews are awaited one document at
                // a time.
                if (!doc.PreviewFileId.HasValue)
                {
                    status = _documentService.GetPreviewStatus(doc, user?.Id);
                }
                else
                {
                    var res = await _documentService.GetFilePreview(doc.PreviewFileId.Value, user).ConfigureAwait(false);
                    preview = System.Convert.ToBase64String(res);
                    status = FilePreviewStatus.Done;
                }

                ret.Add(new FilePreviewResponse
                {
                    DocumentId = doc.Id,
                    Base64 = preview,
                    Status = status
                });
            }

            return ret;
        }

        private IActionResult Download(DocumentInfo doc, User user, bool enableRangeProcessing, bool download, long docFileId, LinkItem link = null, ApiContext context = null)
        {
            var docId = doc.Id;
            // The DLP check comes first, so a blocked file is never opened.
            EnsureDlpAllowed(docFileId, doc.DirectoryId, doc.Id, user);

            var file = _fileService.GetByRequest(new Storage.Server.Services.Files.Entities.FileRequest { Id = docFileId, User = user });
            if (file?.Stream == null || file?.File == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {docId}");
            }

            // Reads are recorded with a rights check only for a signed-in user who did not come
            // through a link; link downloads record nothing here.
            if (user != null && link == null)
            {
                Read(doc.Id, user);
            }

            var dataModel = file.File;
            var stream = file.Stream;

            // A file whose declared size is positive but whose stream is empty is treated as
            // missing from storage. So the template swap below only applies to files recorded with
            // size 0.
            if (dataModel.Size > 0 && stream.Length == 0)
            {
                throw new ApiException(ApiStatusCode.FileSizeEquals0,
                    $"Document {doc.Id} not found  in file storage with Size:{dataModel.Size}");
            }

            var name = doc.Name;
            // A name without a dot gets the extension for its mime type. Example: "report" stored
            // as application/pdf becomes "report" plus the extension that GetExtensionSafe
            // returns.
            if (!name.Contains("."))
            {
                var ext = FileMimeType.GetExtensionSafe(dataModel.MimeType);
                if (!string.IsNullOrWhiteSpace(ext))
                {
                    name += ext;
                }
            }

            if (_isSampleExists && stream.Length == 0)
            {
                file.Stream = GetTemplateStream(dataModel.MimeType);
                stream = file.Stream;
            }

            // The range-processing flag is passed both to the constructor and to
            // EnableRangeProcessing.
            var result = new FileStreamResultLocal(new ProxyMemoryStream(stream), dataModel.MimeType, enableRangeProcessing)
            {
                FileDownloadName = name,
                EnableRangeProcessing = enableRangeProcessing
            };

            // The modified time is taken from the document's timestamp, then the document date,
            // then the file's timestamp. The same value is used for Last-Modified and for the
            // entity tag.
            var timestamp = doc.Timestamp ?? doc.Date ?? dataModel.Timestamp;
            if (timestamp.HasValue)
            {
                result.LastModified = new DateTimeOffset(WebDavServiceUtils.NormalizeTimestamp(timestamp.Value));
            }

            var entityTag = WebDavServiceUtils.GetEntityTag(timestamp);
            if (!string.IsNullOrWhiteSpace(entityTag))
            {
                result.EntityTag = new EntityTagHeaderValue(entityTag);
            }

            if (!download)
            {
                // For HTML-like types the download name is kept and the event is logged; for every
                // other type the name is dropped when download is false.
                var mime = doc.MimeType ?? string.Empty;
                if (mime == "text/html" ||
                    mime == "text/x-html-insertion" ||
                    mime == "application/xhtml+xml" ||
                    mime == "text/webviewhtml")
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Межсайтовый скриптинг хранимый (Stored XSS");
                    }
                }
                else
                {
                    result.FileDownloadName = null;
                }
            }

            // The download action is saved once the result is built, before the caller streams its
            // content.
            SaveUserActionDownload(doc, user, docFileId, link, context);

            return result;
        }

        /// <inheritdoc />
        public void ApplyDlpFlags(IEnumerable<DocumentDataModel> documents, DlpScanActions action, User user = null)
        {
            // A null list, or a caller outside the disk module, leaves every document's flags
            // unchanged.
            if (documents == null)
            {
                return;
            }

            if (!IsDiskModule(user))
            {
                return;
            }

            // The cache is shared across the whole list, so each directory's customer is resolved
            // once. Example: three documents in directory 7 cause one directory lookup.
            var customerCache = new Dictionary<long, long?>();
            foreach (var document in documents)
            {
                ApplyDlpFlag(document, action, customerCache);
            }
        }

        /// <summary>
        /// Заполняет для документа признаки DLP: требуется ли проверка и статус проверки файла.
        /// Вычисляются на сервере, чтобы не выполнять запросы к БД на клиенте для каждой строки списка.
        /// </summary>
        /// <param name="document">Документ.</param>
        /// <param name="action">Действие, в рамках которого запрашивается документ.</param>
        /// <param name="customerCache">Кэш идентификаторов клиентов по директориям (опционально).</param>
        private void ApplyDlpFlag(DocumentDataModel document, DlpScanActions action, IDictionary<long, long?> customerCache = null)
        {
            // Skips documents without a file or when no DLP service is injected. This method has
            // no module check of its own; Upload by URL calls it directly.
            if (document == null || _fileDlpProcessingService == null || document.FileId <= 0)
            {
                return;
            }

            var customerId = document.DirectoryId > 0 ? ResolveCustomerId(document.DirectoryId, customerCache) : null;
            var decision = _fileDlpProcessingService.GetAccessDecision(document.FileId, customerId, action, document.Id);
            // DlpScanRequired reflects whether a scan is active for the file, not whether one will
            // be started.
            document.DlpScanRequired = decision?.HasActiveScan ?? false;
            document.UploadDlpStatus = _fileDlpProcessingService.GetUploadStatus(document.FileId, customerId, document.Id);
        }

        /// <summary>
        /// Проверяет, разрешена ли операция с файлом по DLP документа.
        /// DLP применяется только для пользователей модульного облака.
        /// </summary>
        /// <param name="document">Документ.</param>
        /// <param name="user">Пользователь; DLP применяется, если пользователь работает в модульном облаке.</param>
        private void EnsureFileOperationAllowed(DocumentInfo document, User user = null)
        {
            // Non-disk callers, and documents without a file, skip the check. For the rest, the
            // DLP service's EnsureAllowed for a copy decides the outcome.
            if (!IsDiskModule(user))
            {
                return;
            }

            if (document == null || document.FileId <= 0)
            {
                return;
            }

            var customerId = document.DirectoryId > 0 ? ResolveCustomerId(document.DirectoryId) : null;
            _fileDlpProcessingService.EnsureAllowed(document.FileId, customerId, DlpScanActions.Copy, document.Id);
        }

        /// <summary>
        /// Возвращает решение DLP по доступу к файлу, полученному по его физическому идентификатору.
        /// </summary>
        /// <param name="fileId">Физический идентификатор файла.</param>
        /// <param name="directoryId">Идентификатор директории файла, по ней определяется организация.</param>
        /// <param name="action">Действие, в рамках которого запрашивается файл.</param>
        /// <param name="documentId">Идентификатор документа (опционально).</param>
        /// <returns>Решение DLP или <see langword="null"/>, если проверка DLP не используется.</returns>
        private FileDlpAccessDecision GetDlpDecision(long fileId, long directoryId, DlpScanActions action, long? documentId = null)
        {
            // Null means DLP is not used for this call, and EnsureDlpAllowed lets the operation
            // proceed.
            if (_fileDlpProcessingService == null || fileId <= 0)
            {
                return null;
            }

            var customerId = ResolveCustomerId(directoryId);
            return _fileDlpProcessingService.GetAccessDecision(fileId, customerId, action, documentId);
        }

        /// <summary>
        /// Определяет идентификатор клиента (организации) по директории. Идентификатор передаётся в микросервис DLP,
        /// который проверяет файл именно в настройках организации владельца файла.
        /// </summary>
        /// <param name="directoryId">Идентификатор директории.</param>
        /// <param name="cache">Кэш уже определённых идентификаторов (опционально).</param>
        /// <returns>Идентификатор клиента или <see langword="null"/>, если определить не удалось.</returns>
        private long? ResolveCustomerId(long directoryId, IDictionary<long, long?> cache = null)
        {
            // Ids of 0 or below give null without a lookup.
            if (directoryId <= 0)
            {
                return null;
            }

            if (cache != null && cache.TryGetValue(directoryId, out var cached))
            {
                return cached;
            }

            long? customerId = null;
            try
            {
                // A lookup failure is logged as a warning and gives null rather than propagating,
                // so DLP then runs without a customer id.
                customerId = _directoryService.GetDirectory(directoryId)?.CustomerId;
            }
            catch (Exception ex)
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning(
                        "Не удалось определить клиента для директории {DirectoryId}: {ExMessage}",
                        directoryId,
                        ex.Message);
                }
            }

            // Null results are cached too, so a failing directory is not looked up again within
            // the same list. Add cannot collide because the key was just missed.
            cache?.Add(directoryId, customerId);
            return customerId;
        }

        /// <summary>
        /// Инициирует DLP-проверку файла по явному запросу.
        /// </summary>
        /// <param name="fileId">Идентификатор файла.</param>
        /// <param name="directoryId">Идентификатор директории файла (для определения клиента).</param>
        /// <param name="action">Действие, в рамках которого запрашивается проверка.</param>
        /// <param name="documentId">Идентификатор документа.</param>
        /// <param name="customerId">Идентификатор клиента или <see langword="null"/> если не определен.</param>
        private void RequestDlpScan(long fileId, long? directoryId, DlpScanActions action, long? documentId = null, long? customerId = null)
        {
            // Without a bus, or for a file id of 0 or below, no message is sent.
            if (_singleRmqBus == null || fileId <= 0)
            {
                return;
            }

            try
            {
                var message = new FileDlpProcessingStartMessage
                {
                    FileId = fileId,
                    DocumentId = documentId,
                    DirectoryId = directoryId > 0 ? directoryId : null,
                    CustomerId = customerId,
                    Action = action,
                    SkipEnqueue = true
                };

                // Publish failures are only logged, so the upload that triggered the scan still
                // succeeds.
                _singleRmqBus.Publish(message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось инициировать DLP-проверку файла {FileId}.", fileId);
            }
        }

        /// <summary>
        /// Сохранить событие о скачивании документа
        /// </summary>
        private void SaveUserActionDownload(DocumentInfo doc, User user, long docFileId, LinkItem link, ApiContext context)
        {
            _actionService.Save(new List<UserActionData>
            {
                new()
                {
                    // Anonymous downloads are recorded under user id -1 with no customer.
                    UserId = user?.Id ?? -1,
                    Type = UserActionType.DownloadDocument,
                    EntityType = EntityTypes.Document,
                    Date = DateTime.UtcNow,
                    EntityId = doc.Id,
                    CustomerId = user?.CustomerId,
                    Obj = new DownloadDocumentUserActionJson
                    {
                        Link = link,
                        Version = docFileId,
                        Document = doc,
                        Context = context
                    },
                    Description = $"Скачивание документа пользователем {doc.Id}"
                }
            });
        }

        /// <inheritdoc />
        public IActionResult DownloadOffline(long id, User user, bool enableRangeProcessing = false, bool download = false, string uid = null, ApiContext context = null)
        {
            var accessByLink = _linkService.GetLink(uid, AccessType.Read);
            var doc = CheckAccessToFile(id, accessByLink == null ? user : null, accessByLink);
            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.AccessDeny, $"You do not have access to file {id}");
            }

            var fileId = doc.FileId;
            // PDFs are served from their main file. Any other type needs a generated offline file,
            // and Conflict is returned until one exists.
            if (doc.MimeType != _pdfMimeType)
            {
                if (!doc.OfflineFileId.HasValue)
                {
                    throw new ApiException(ApiStatusCode.Conflict, $"Please generate offline file for document id {id}");
                }

                fileId = doc.OfflineFileId.Value;
            }

            if (accessByLink != null)
            {
                _linkService.UpdateLastAccessDate(accessByLink.Id);
            }

            return Download(doc, user, enableRangeProcessing, download, fileId, accessByLink, context);
        }

        /// <inheritdoc />
        public List<DocumentDataModel> Upload(string url, long id, User user, Device device, bool generateNewVersion = true,
            bool keepVersion = false, bool skipFileGroupValidation = false, LinkItem accessLink = null, long? expectedCurrentFileId = null)
        {
            // A null or empty URL is refused before the document is read.
            if (string.IsNullOrEmpty(url))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Url can not be empty");
            }

            try
            {
                var ret = new List<DocumentDataModel>(1);

                var doc = _documentRepository.GetShort(new List<long>() { id })?.FirstOrDefault();
                if (doc == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound);
                }

                // With validation skipped, the name is only normalized, and a blank name is kept
                // as is. Otherwise it is normalized and then passed through the file-group name
                // check.
                var normalizedName = skipFileGroupValidation
                    ? NormalizeFileNameSafe(doc.Name)
                    : FileGroupNameHelper.NormalizeFileName(doc.Name);
                if (!skipFileGroupValidation)
                {
                    normalizedName = ValidateFileNameEarly(user, doc.DirectoryId, normalizedName);
                }

                doc.Name = normalizedName;
                // Write access is checked before the content is fetched and again just before
                // saving, so rights revoked while the bytes were downloading are still caught.
                EnsureCurrentWriteAccess(doc, user, accessLink);

                var b = GetBytes(url);
                // A null or empty body is treated as NotFound for that URL.
                if (!b.FastAny())
                {
                    throw new ApiException(ApiStatusCode.NotFound, "Not found: " + url);
                }

                if (user != null)
                {
                    _readRepository.Add(id, user.Id, EntityTypes.Document);
                }

                // The document is read again after the fetch, to compare its current file with the
                // version the caller expects. Example: expected 100 with current 101 gives
                // Conflict.
                var optimisticDoc = _documentRepository.GetShort(new List<long> { id })?.FirstOrDefault();
                if (optimisticDoc == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
                }

                var fileId = optimisticDoc.FileId;
                if (expectedCurrentFileId.HasValue && fileId != expectedCurrentFileId.Value)
                {
                    throw new ApiException(ApiStatusCode.Conflict, $"Document {id} current version has changed");
                }

                using var file = new MemoryStream(b);
                file.Position = 0;

                var modifier = FileAccessModifier.ReadWriteDelete;
                var f = new FileDataModel
                {
                    OwnerId = user?.Id ?? -1,
                    MimeType = doc.MimeType,
                    Size = file.Length,
                    Name = doc.Name,
                    Description = doc.Name,
                    AccessModifier = modifier
                };

                // Without a new version, the file is saved under the current file id instead of a
                // new one.
                if (!generateNewVersion)
                {
                    f.Id = fileId;
                }

                var result = new FileResult
                {
                    File = f,
                    Stream = file
                };

                EnsureCurrentWriteAccess(doc, user, accessLink);
                if (keepVersion)
                {
                    // With keepVersion the current file id is recorded as the revision. After
                    // saving, the file and the document are pointed back at it, so the returned
                    // model shows the pre-save file id.
                    doc.RevisionId = fileId;
                }

                // The conditional save, which passes the expected file id to the document service,
                // is used only when an expected id is given and keepVersion is off.
                if (!keepVersion && expectedCurrentFileId.HasValue)
                {
                    _documentService.SaveExistsIfCurrent(result, user, device, doc, expectedCurrentFileId.Value);
                }
                else
                {
                    _documentService.SaveExists(result, user, device, doc);
                }

                if (keepVersion)
                {
                    f.Id = fileId;
                    doc.FileId = fileId;
                }

                var mapped = doc.Map();
                // DLP flags are set here regardless of the caller's module, because ApplyDlpFlag
                // is called directly.
                ApplyDlpFlag(mapped, DlpScanActions.Copy);
                ret.Add(mapped);

                return ret;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка сохранения документа по URL. DocumentId={DocumentId}; UserId={UserId}; LinkId={LinkId}",
                    id, user?.Id, accessLink?.Id);
                // Rethrown with throw; so the original stack is kept after logging.
                throw;
            }
        }

        /// <inheritdoc />
        public void SaveVersionChanges(string url, long documentId, long versionFileId, User user)
        {
            // A blank URL or a missing user silently does nothing.
            if (string.IsNullOrWhiteSpace(url) || user == null)
            {
                return;
            }

            var version = _documentRepository.GetEditorVersion(documentId, versionFileId);
            var doc = _documentRepository.GetShort(new List<long> { documentId })?.FirstOrDefault();
            if (version == null || doc == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Версия для пакета изменений не найдена");
            }

            var changesBytes = GetBytes(url);
            if (!changesBytes.FastAny())
            {
                throw new ApiException(ApiStatusCode.NotFound, "Пакет изменений пуст");
            }

            using var changesStream = new MemoryStream(changesBytes);
            // The changes package is stored as a zip in the document's directory, named after the
            // document. Example: "Report.docx" gives "Report.docx.changes.zip".
            var changesFile = _fileService.Save(new SaveFileServiceRequest
            {
                Item = new FileEntity
                {
                    Name = doc.Name + ".changes.zip",
                    MimeType = "application/zip",
                    Description = $"Пакет изменений версии {versionFileId}",
                    OwnerId = user.Id,
                    AccessModifier = (int)FileAccessModifier.ReadWriteDelete,
                    Status = FileStatus.Active,
                    DirectoryId = doc.DirectoryId
                },
                Stream = changesStream,
                User = user
            });
            var linked = false;
            try
            {
                // If linking throws or returns false, the file just saved is deleted so it is not
                // left behind. On a throw, the original exception still propagates afterwards.
                linked = _documentRepository.LinkChangesFile(documentId, versionFileId, changesFile.Id);
            }
            catch
            {
                TryDeleteChangesCandidate(changesFile.Id, documentId, versionFileId);
                throw;
            }

            if (!linked)
            {
                TryDeleteChangesCandidate(changesFile.Id, documentId, versionFileId);
            }
        }

        private void TryDeleteChangesCandidate(long changesFileId, long documentId, long versionFileId)
        {
            try
            {
                // Deletion errors are only logged, so they never replace the exception or result
                // of the caller.
                _fileService.Delete(new List<long> { changesFileId }, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось удалить несвязанный пакет изменений. DocumentId={DocumentId}; VersionFileId={VersionFileId}; ChangesFileId={ChangesFileId}",
                    documentId, versionFileId, changesFileId);
            }
        }

        private void EnsureCurrentWriteAccess(DocumentInfo document, User user, LinkItem accessLink)
        {
            // Without a user only an anonymous write link can authorize the save.
            if (user == null)
            {
                EnsureAnonymousWriteAccess(document, accessLink);
                return;
            }

            // A user needs Edit on the document. If a link is also given, the link must confirm
            // write access too, so both have to pass.
            if (!_documentService.HasRightsToDocuments(user, AccessType.Edit, new List<long> { document.Id }).Contains(document.Id))
            {
                _logger.LogWarning(
                    "Сохранение документа по URL запрещено из-за отсутствия актуального права на запись. DocumentId={DocumentId}; UserId={UserId}",
                    document.Id, user.Id);
                throw new AccessDeniedException($"user {user.Id} does not have write access right to document {document.Id}");
            }

            if (accessLink != null)
            {
                EnsureAnonymousWriteAccess(document, accessLink);
            }
        }

        private void EnsureAnonymousWriteAccess(DocumentInfo document, LinkItem accessLink)
        {
            // The link must be current, its access type must include Edit, and it must grant Edit
            // on this document. Otherwise AccessDeniedException is thrown.
            var currentLink = GetCurrentWriteLink(accessLink);
            if (currentLink != null && currentLink.AccessType.HasRights(AccessType.Edit) && _documentService.HasRightDocument(currentLink, document, AccessType.Edit))
            {
                return;
            }

            _logger.LogWarning(
                "Сохранение документа по URL запрещено: действующая анонимная ссылка на запись отсутствует. DocumentId={DocumentId}; LinkId={LinkId}",
                document.Id, accessLink?.Id);
            throw new AccessDeniedException($"anonymous write access is not confirmed for document {document.Id}");
        }

        private LinkItem GetCurrentWriteLink(LinkItem accessLink)
        {
            if (accessLink == null)
            {
                return null;
            }

            _linkService.GetLink(accessLink.Uid, AccessType.Edit);
            // The link is re-read by uid with Edit access rather than trusting the passed object,
            // so a revoked or downgraded link fails.
            return _linkService.GetLink(accessLink.Uid, AccessType.Edit);
        }

        /// <inheritdoc />
        public byte[] GetBytes(string url)
        {
            // Only the configured document server is read from: the callers pass the addresses it serves its files at.
            DocumentServerUrlGuard.EnsureAllowed(url, _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault));
            // The handler's certificate callback accepts the server only when there are no policy
            // errors, with protocols taken from SslHelpers. The handler and client are disposed
            // after each call.
            byte[] res = null;

            using (var handler = new HttpClientHandler
            {
                SslProtocols = SslHelpers.GetSslProtocols(),
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback =
                    (httpRequestMessage, cert, cetChain, policyErrors) => policyErrors == SslPolicyErrors.None
            })
            using (var client = new HttpClient(handler))
            {
                // Both the request and the body read are blocked on with Result.
                res = client.GetAsync(url).Result.Content.ReadAsByteArrayAsync().Result;
            }

            return res;
        }

        /// <inheritdoc />
        public List<DocumentDataModel> Create(CreateDocumentRequest request, User user, ApiContext context = null)
        {
            // Anonymous creation is allowed only when a link uid is supplied.
            if (user == null && string.IsNullOrWhiteSpace(request.Uid))
            {
                throw new ApiException(ApiStatusCode.AccessDeny, "User context null or empty");
            }

            if (!string.IsNullOrWhiteSpace(request.Uid))
            {
                // The link is fetched with a null access type, and the upload below enforces its
                // rights.
                request.AccessByLink = _linkService.GetLink(request.Uid, null);
            }

            if (!request.DirectoryId.HasValue)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "DirectoryId can not be empty");
            }

            var name = request.Name;

            if (string.IsNullOrEmpty(name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Name can not be empty");
            }

            var tmp = name.Split(".");
            if (name.Contains(".") && tmp.Length <= 1)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Name can not be empty");
            }

            var dirId = request.DirectoryId.Value;
            var dir = _directoryService.GetDirectory(dirId);

            // Trash, deleted, draw-deleted and crypto-container directories cannot receive new
            // files. A null directory does not match the property pattern, so it is not refused
            // here.
            if (dir is
                {
                    Type: DirectoryType.Trash or
                    DirectoryType.Deleted or
                    DirectoryType.DeleteDrawDirectory or
                    DirectoryType.CryptoContainer
                })
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Can not create file into directory type {dir.Type}");
            }

            // Names must be unique within the directory, and an existing match gives Conflict.
            var existId = _documentRepository.GetIdByName(dirId, name);
            if (existId.HasValue)
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Document with name {name} already exists in directory {request.DirectoryId}");
            }

            if (string.IsNullOrEmpty(request.MimeType))
            {
                // A missing mime type is derived from the name's extension.
                request.MimeType = FileMimeType.GetMimeType(name);
            }

            // The owner is the user, else the link's owner, else -1.
            var userId = user != null ? user.Id : request.AccessByLink?.UserId ?? -1;

            // The new document always starts as a zero-length stream. Downloads later swap in a
            // sample template when one is available.
            var stream = GetEmptyDocs(name);
            using (stream)
            {
                stream.Position = 0;

                const FileAccessModifier modifier = FileAccessModifier.ReadWriteDelete;
                var ret = new FileResult
                {
                    File = new FileDataModel
                    {
                        OwnerId = userId,
                        MimeType = request.MimeType,
                        Size = stream.Length,
                        Name = name,
                        Description = name,
                        AccessModifier = modifier
                    },
                    Stream = stream
                };
                var docs = new List<DocumentDataModel>();
                var uploadInfo = new DocumentUploadInfo { Directories = new[] { dirId } };

                // SkipSaveAction is set because this method writes its own AddDocument action and
                // the directory clone below.
                _documentService.Upload(new UploadDocumentRequest
                {
                    File = ret,
                    User = user,
                    DirectoryId = dirId,
                    Result = docs,
                    Rules = CopyRules.Send,
                    RoleIds = uploadInfo.RoleIds,
                    UserIds = uploadInfo.UserIds,
                    SkipSaveAction = true,
                    AccessByLink = request.AccessByLink,
                    ApiContext = context
                });
                var doc = docs.FirstOrDefault();

                // When the upload produced no document, no actions are written and the empty list
                // is returned.
                if (doc != null)
                {
                    var action = new UserActionData
                    {
                        UserId = userId,
                        Type = UserActionType.AddDocument,
                        Date = DateTime.UtcNow,
                        EntityType = EntityTypes.Document,
                        EntityId = doc.Id,
                        CustomerId = user?.CustomerId,
                        Obj = new AddDocumentUserActionJson
                        {
                            Name = request.Name,
                            DirectoryId = request.DirectoryId,
                            MimeType = request.MimeType,
                            DirectoryName = dir?.Name,
                            Context = context
                        }
                    };

                    var directoryAction = action.Clone();
                    directoryAction.EntityId = request.DirectoryId;
                    directoryAction.EntityType = EntityTypes.Directory;
                    directoryAction.IsAdditional = true;

                    _actionService.Save(new List<UserActionData>() { action, directoryAction });
                }

                return docs;
            }
        }

        /// <inheritdoc />
        public List<DocumentDataModel> Upload(IFormFileCollection files, User user, DocumentUploadInfo docHeaderInfo)
        {
            var res = new List<DocumentDataModel>();
            // Validates the files against the header and yields a single target directory, on
            // which Edit is required before any file is stored.
            var dirId = DocumentUploadHelpers.Validate(files, docHeaderInfo);

            CheckAccessToDirectory(dirId, AccessType.Edit, user);

            foreach (var file in files)
            {
                // Each file goes through the single-file path, so name, quota and link checks run
                // per file.
                res.AddRange(Upload(file, user, docHeaderInfo));
            }

            ApplyDlpFlags(res, DlpScanActions.Copy, user);

            return res;
        }

        private DocumentInfo CheckAccessToFile(long id, User user, LinkItem link, AccessType type = AccessType.Read)
        {
            // Returns the document or throws. NotFound is thrown for an unknown id, and AccessDeny
            // when neither the link nor the user grants the requested type.
            var doc = _documentRepository.GetShort(new List<long> { id }).FirstOrDefault();
            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Document not found");
            }

            // A link is accepted only when it grants the right and its lifetime is not
            // FileStorage. FileStorage links fall through to the user's own rights.
            if (link != null && _documentService.HasRightDocument(link, doc, type) && link.LifeTime != LinkLifeTimeType.FileStorage)
            {
                return doc;
            }

            if (user != null)
            {
                if (_documentService
                    .HasRightsToDocuments(user, type, new List<long>() { id }).FastAny())
                {
                    return doc;
                }
            }

            throw new ApiException(ApiStatusCode.AccessDeny, "Please check your access rights for directory");
        }

        /// <inheritdoc />
        private void CheckAccessToDirectory(long directoryId, AccessType type, User user)
        {
            var d = _directoryService.HasRightsToDirectory(directoryId, user, type);
            if (!d)
            {
                throw new ApiException(ApiStatusCode.AccessDeny, "Please check your access rights for directory");
            }
        }

        /// <summary>
        /// Получить документы
        /// </summary>
        /// <param name="file">Файл</param>
        /// <param name="modifier">Модификатор доступа</param>
        /// <param name="user">Пользователь</param>
        /// <returns>Объект файла</returns>
        private static FileResult GetFileResult(IFormFile file, FileAccessModifier modifier, User user)
        {
            // The client file name is HTML-decoded. Anonymous uploads get owner -1, and the file
            // is marked Active.
            var fileName = WebUtility.HtmlDecode(file.FileName);

            var ret = new FileResult
            {
                File =
                    new FileDataModel
                    {
                        Name = fileName, MimeType = file.ContentType, OwnerId = user?.Id ?? -1,
                        Size = file.Length,
                        Description = fileName, AccessModifier = modifier, Status = FileStatus.Active
                    },
                Stream = file.OpenReadStream()
            };

            return ret;
        }

        /// <summary>
        /// Получить пустой документ
        /// </summary>
        /// <param name="name">Имя документа</param>
        /// <returns>Объект со сзодержимым</returns>
        private MemoryStream GetEmptyDocs(string name)
        {
            return new MemoryStream(Array.Empty<byte>());
        }

        /// <summary>
        /// Получить стрим для шаблонов
        /// </summary>
        /// <param name="mimetype">Расширение входящего документа</param>
        /// <returns>Объект стрима для шаблонов по умолчанию</returns>
        private MemoryStream GetTemplateStream(string mimetype)
        {
            // The extension is taken without its dot, so ".docx" becomes "docx". A cached byte
            // array for it is returned directly.
            var ext = FileMimeType.GetExtensionSafe(mimetype)?.Trim('.');
            var file = string.Empty;
            if (ext != null)
            {
                var cache = _cache[ext];
                if (cache != null)
                {
                    return new MemoryStream(cache);
                }

                // Only the document, presentation, spreadsheet and draw families have samples. Any
                // other extension leaves the path empty and yields an empty stream.
                switch (ext)
                {
                    case "doc":
                    case "docx":
                        file = Path.Combine(_directory, "sample.docx");
                        break;
                    case "ppt":
                    case "pptx":
                        file = Path.Combine(_directory, "sample.pptx");
                        break;
                    case "xls":
                    case "xlsx":
                        file = Path.Combine(_directory, "sample.xlsx");
                        break;
                    case "draw":
                    case ".draw":
                        file = Path.Combine(_directory, "sample.draw");
                        break;

                    default:
                        break;
                }
            }

            var arr = Array.Empty<byte>();
            // A missing sample file gives an empty array rather than an error.
            if (File.Exists(file))
            {
                arr = File.ReadAllBytes(file);
            }

            if (ext != null)
            {
                // The result, including an empty array, is cached under the extension with 600000
                // as the lifetime argument. A null extension is not cached.
                _cache.SetValue(ext, arr, 600000);
            }

            return new MemoryStream(arr);
        }

        /// <inheritdoc />
        public List<DocumentDataModel> Upload(IFormFile file, User user, DocumentUploadInfo docHeaderInfo)
        {
            // Every form upload is stored with ReadWriteDelete access.
            ArgumentNullException.ThrowIfNull(file, nameof(file));

            const FileAccessModifier modifier = FileAccessModifier.ReadWriteDelete;
            var result = GetFileResult(file, modifier, user);
            return Upload(result, user, docHeaderInfo);
        }

        private void FillDirectoryByType(User user, DocumentUploadInfo docHeaderInfo)
        {
            // Only signed-in users can target a directory by type. When the type resolves, it
            // replaces any directories given explicitly.
            if (user == null)
            {
                return;
            }

            if (docHeaderInfo.DirectoryType.HasValue)
            {
                var dir = _directoryService.GetDirectory(docHeaderInfo.DirectoryType.Value, user);
                if (dir != null)
                {
                    docHeaderInfo.Directories = new[] { dir.Id };
                }
            }
        }

        /// <inheritdoc />
        public List<DocumentDataModel> Upload(FileResult file, User user, DocumentUploadInfo docHeaderInfo, ApiContext context = null)
        {
            ArgumentNullException.ThrowIfNull(docHeaderInfo, nameof(docHeaderInfo));

            var ret = new List<DocumentDataModel>();
            // A missing upload name defaults to the file's own name.
            if (string.IsNullOrWhiteSpace(docHeaderInfo.Name))
            {
                if (!string.IsNullOrWhiteSpace(file?.File?.Name))
                {
                    docHeaderInfo.Name = file.File.Name;
                }
            }

            // ValidateUpload may normalize the name, which is then written back to the file. A
            // null stream counts as size 0 for the quota check.
            var dirId = ValidateUpload(user, docHeaderInfo, file?.Stream?.Length ?? 0L);
            if (!string.IsNullOrWhiteSpace(docHeaderInfo.Name))
            {
                file.File.Name = docHeaderInfo.Name;
            }

            var docsRequest = new UploadDocumentRequest
            {
                File = file,
                User = user,
                DirectoryId = dirId,
                Result = ret,
                DocumentId = docHeaderInfo.DocumentId,
                Rules = ResolveUploadConflictRule(dirId, user, docHeaderInfo.AccessByLink),
                RoleIds = docHeaderInfo?.RoleIds,
                UserIds = docHeaderInfo?.UserIds,
                AccessByLink = docHeaderInfo.AccessByLink,
                Device = docHeaderInfo.Device,
                ApiContext = context,
                ApplyFileGroupValidation = true
            };
            _documentService.Upload(docsRequest);
            ApplyDlpFlags(ret, DlpScanActions.Copy, user);
            return ret;
        }

        /// <summary>
        /// Определяет правило разрешения конфликта имён при загрузке.
        /// Если доступ есть только на загрузку, существующие файлы не заменяются.
        /// </summary>
        /// <param name="directoryId">Идентификатор директории назначения.</param>
        /// <param name="user">Пользователь выполняющий операцию.</param>
        /// <param name="accessByLink">Ссылка доступа (опционально).</param>
        /// <returns>Правило загрузки.</returns>
        private CopyRules ResolveUploadConflictRule(long directoryId, User user, LinkItem accessByLink)
        {
            // Example: an Upload link gives Rename, and any other link gives Send. A user with
            // Upload but not Edit on the directory gives Rename; otherwise Send.
            if (accessByLink != null)
            {
                if (accessByLink.AccessType != AccessType.Upload)
                {
                    return CopyRules.Send;
                }

                return CopyRules.Rename;
            }

            if (user != null
                && !_directoryService.HasRightsToDirectory(directoryId, user, AccessType.Edit)
                && _directoryService.HasRightsToDirectory(directoryId, user, AccessType.Upload))
            {
                return CopyRules.Rename;
            }

            return CopyRules.Send;
        }

        public long ValidateUpload(User user, DocumentUploadInfo docHeaderInfo, long size)
        {
            // Signed-in users without a link may have their target replaced by a directory type.
            // All others must have a link.
            if (user != null && docHeaderInfo.AccessByLink == null)
            {
                FillDirectoryByType(user, docHeaderInfo);
                if (docHeaderInfo.AccessByLink != null && docHeaderInfo.Directories == null && docHeaderInfo.AccessByLink.EntityType == EntityTypes.Directory)
                {
                    docHeaderInfo.Directories = new[] { docHeaderInfo.AccessByLink.EntityId };
                }
            }
            else
            {
                if (docHeaderInfo.AccessByLink == null)
                {
                    throw new ApiException(ApiStatusCode.AccessDeny, "Does not have access");
                }

                // A folder link with no explicit target uploads into the linked folder. The else
                // branch then checks the link against that folder.
                if (docHeaderInfo.Directories == null && docHeaderInfo.AccessByLink.EntityType == EntityTypes.Directory)
                {
                    docHeaderInfo.Directories = new[] { docHeaderInfo.AccessByLink.EntityId };
                }

                if (docHeaderInfo.Directories == null && docHeaderInfo.AccessByLink.EntityType == EntityTypes.Document)
                {
                    // A document link with no explicit target uploads into that document's
                    // directory, and CanUpload for documents decides.
                    var doc = _documentService.GetDocuments(new List<long>() { docHeaderInfo.AccessByLink.EntityId }).FirstOrDefault();
                    if (doc == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"Document not found by id {docHeaderInfo.AccessByLink.EntityId}");
                    }

                    docHeaderInfo.Directories = new[] { doc.DirectoryId };

                    if (!CanUpload(docHeaderInfo, doc))
                    {
                        throw new ApiException(ApiStatusCode.AccessDeny, "Can not access by link " + docHeaderInfo.AccessByLink.Uid);
                    }
                }
                else
                {
                    // Only the first listed directory is checked against the link.
                    var dir = docHeaderInfo.Directories?.FirstOrDefault();
                    if (!dir.HasValue)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + docHeaderInfo.AccessByLink.Uid);
                    }

                    if (!CanUpload(docHeaderInfo, dir.Value))
                    {
                        throw new ApiException(ApiStatusCode.AccessDeny, "Can not access by link " + docHeaderInfo.AccessByLink.Uid);
                    }
                }
            }

            // Validate returns the single target directory. The name check and the quota check
            // both run against it.
            var dirId = DocumentUploadHelpers.Validate(docHeaderInfo, 1);
            docHeaderInfo.Name = ValidateFileNameEarly(user, dirId, docHeaderInfo.Name);

            // A quota failure carries the rule name in lower case and a tooltip as extra data. A
            // missing rule gives null.
            if (!_quotaValidateService.CheckDirectoryQuotas(user, dirId, size, out var message, out var rule, out var tooltip))
            {
                throw new ApiException(ApiStatusCode.UserQuotaExceeded, message, new
                {
                    rule = rule.HasValue ? rule.Value.ToString().ToLowerInvariantLocal() : null,
                    tooltip
                });
            }

            return dirId;
        }

        /// <summary>
        /// Проверяет групповые правила файлового мониторинга только по имени файла.
        /// Используется для раннего отказа до отправки большого файла на сервер.
        /// </summary>
        /// <param name="user">Пользователь выполняющий операцию.</param>
        /// <param name="directoryId">Идентификатор директории назначения.</param>
        /// <param name="fileName">Имя файла до загрузки.</param>
        /// <returns>Нормализованное имя файла.</returns>
        public string ValidateFileNameEarly(User user, long? directoryId, string fileName)
        {
            // Checks only the name, so an upload can be refused before its content is sent. The
            // normalized name is returned.
            return FileGroupValidationGuard.EnsureFileNameAllowed(_fileGroupValidationService, user, directoryId, fileName);
        }

        /// <summary>
        /// Нормализует имя файла без прерывания операции для устаревшего пути сохранения по URL.
        /// </summary>
        /// <param name="fileName">Имя файла.</param>
        /// <returns>Нормализованное имя файла.</returns>
        private static string NormalizeFileNameSafe(string fileName)
        {
            // Null or blank names are returned unchanged instead of being normalized.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }

            return FileGroupNameHelper.NormalizeFileName(fileName);
        }

        private bool CanUpload(DocumentUploadInfo docHeaderInfo, long dirId)
        {
            if (docHeaderInfo.AccessByLink is null)
            {
                return false;
            }

            // The link's own access holds only in the folder it was given for (for a document link, the document's
            // folder) and, for a folder link, in the folders below it.
            var link = docHeaderInfo.AccessByLink;
            // Folder and DocVault links cover their own entity, and document links cover the
            // document's directory. Any other link type has no scope.
            var linkDirectoryId = link.EntityType switch
            {
                EntityTypes.Directory or EntityTypes.DocVault => link.EntityId,
                EntityTypes.Document => _documentService.GetDocuments(new List<long>() { link.EntityId }).FirstOrDefault()?.DirectoryId,
                _ => null
            };
            // A target is in scope when it is the link's folder or, for folder links only, a
            // folder that IsChild reports under it. Example: an Upload link on folder 10 allows
            // child folder 12.
            var inLinkScope = linkDirectoryId == dirId || (link.EntityType == EntityTypes.Directory && _directoryService.IsChild(link.EntityId, dirId));

            if (docHeaderInfo.AccessByLink.AccessType == AccessType.Upload && inLinkScope)
            {
                return true;
            }

            // Relies on access types being ordered, so any type at or above Edit counts.
            if (docHeaderInfo.AccessByLink.AccessType >= AccessType.Edit && inLinkScope)
            {
                return true;
            }

            // Outside the link's scope, the directory service decides, first for Edit and then for
            // Upload.
            if (_directoryService.HasRightToDirectory(docHeaderInfo.AccessByLink, dirId, AccessType.Edit))
            {
                return true;
            }

            if (_directoryService.HasRightToDirectory(docHeaderInfo.AccessByLink, dirId, AccessType.Upload))
            {
                return true;
            }

            return false;
        }

        private bool CanUpload(DocumentUploadInfo docHeaderInfo, DocumentInfo document)
        {
            if (docHeaderInfo.AccessByLink is null)
            {
                return false;
            }

            // For a document target, an Upload link or any link at Edit or above is accepted
            // without comparing it to the document. Weaker links go to the per-document checks.
            if (docHeaderInfo.AccessByLink.AccessType == AccessType.Upload)
            {
                return true;
            }

            if (docHeaderInfo.AccessByLink.AccessType >= AccessType.Edit)
            {
                return true;
            }

            if (_documentService.HasRightDocument(docHeaderInfo.AccessByLink, document, AccessType.Edit))
            {
                return true;
            }

            if (_documentService.HasRightDocument(docHeaderInfo.AccessByLink, document, AccessType.Upload))
            {
                return true;
            }

            return false;
        }
        #endregion TemplateMethods
    }
}

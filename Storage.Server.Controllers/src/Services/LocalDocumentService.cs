/*
 * Backs the document endpoints. It stores uploaded files, copies documents, serves downloads by
 * id, by access link, as offline copies or as previews, replaces a document's content from a URL
 * or a stream, and creates empty documents. Before any write it checks access links, directory and
 * document rights, file-name rules and quotas. Download paths first resolve shortcut chains with
 * GetDownloadDocument, then check rights, then run the DLP check, then open the stored stream and
 * record a user action. DLP work runs only for users whose request context is the Disk module. The
 * upload buffer settings, the base directory and the sample-template flag are fixed once in the
 * constructor and shared by every call.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using UAParser;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;

using Storage.HostBase;

using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Controllers.Entities;

using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Dlp;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Contracts.Files;
using Storage.Server.Services.Documents;
using Storage.Server.Services.UserAccessExcludes;
using Storage.Server.Contracts.Dlp;

using Storage.Server.Services;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.Auth;
using Newtonsoft.Json;

using Storage.Server.Contracts.Chat;

using DevGroup.iCalendar.CalDav.Server.WebDav.Interfaces;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Controllers.Services.Impl;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Reads;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Impl;
using Storage.Server.Services.Impl.Helpers;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Users;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;
using Telegram.Bot.Requests;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Dal.Dlp;
using Storage.Server.Services.Customers;

using Storage.Server.Dal;
using Microsoft.Extensions.Primitives;
using Storage.Server.Services.Categories;
using Microsoft.Net.Http.Headers;

using FileResult = Storage.Server.Services.Files.Entities.FileResult;
using Device = Storage.Server.Contracts.Models.Device;


namespace Storage.Server.Controllers.Services
{
    /// <summary>
    /// Holds no per-request state. Every field is assigned in the constructor and never reassigned,
    /// so one instance can serve concurrent calls as long as the injected services allow it.
    /// </summary>
    public sealed class LocalDocumentService : ILocalDocumentService
    {
        private readonly IDocumentRepository _documentRepository;
        private readonly IFileService _fileService;
        /// <summary>
        /// Maps a file extension without its dot (for example "docx") to template bytes.
        /// GetTemplateStream fills it and passes 600000 to SetValue as the lifetime argument.
        /// </summary>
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
        /// <summary>
        /// Read only by RequestDlpScan, which publishes the scan-start message and does nothing
        /// when this is null.
        /// </summary>
        private readonly Bsa.Msa.RabbitMq.Core.Interfaces.ISingleRmqBus _singleRmqBus;
        private readonly IUserAccessExcludesService _userAccessExcludesService;
        private readonly IDocumentDirectoryRepository _directoryRepository;
        private readonly ICategoryService _categoryService;
        /// <summary>
        /// DownloadOffline compares a document's MIME type with this value to serve PDF documents
        /// from their own file instead of a generated offline file.
        /// </summary>
        private static string _pdfMimeType = "application/pdf";
        /// <summary>
        /// Case-insensitive and stored without a leading dot, so "Plan.DOCX" matches after
        /// IsInternalCreatableFile strips the dot. Create skips the file-group upload checks for
        /// these extensions.
        /// </summary>
        private static readonly HashSet<string> InternalCreatableExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "docx",
            "xlsx",
            "pptx",
            "draw"
        };
        /// <summary>
        /// Size in bytes handed to HybridBufferedStream.Create for every SaveFileEntityExt call. It
        /// comes from ParseUploadThreshold and defaults to 64 MiB (67,108,864 bytes).
        /// </summary>
        private readonly long _uploadBufferThreshold;
        /// <summary>
        /// Directory handed to HybridBufferedStream.Create together with the threshold.
        /// ResolveUploadDirectory creates it at construction.
        /// </summary>
        private readonly string _uploadBufferDirectory;
        /// <summary>
        /// Folder searched for the sample.* template files used when a stored file turns out to be
        /// empty.
        /// </summary>
        private readonly string _directory;
        /// <summary>
        /// Set only in the constructor and only from the presence of sample.docx. Both download
        /// paths use it to decide whether an empty stream is swapped for a template, for every
        /// template type.
        /// </summary>
        private bool _isSampleExists;

        /// <summary>
        /// Assigns the dependencies first, because ParseUploadThreshold and ResolveUploadDirectory
        /// read settings through _messageSettingsService and would fail if they ran before it was
        /// set. Creating the buffer directory here means a bad temp path makes construction throw.
        /// </summary>
        public LocalDocumentService(IDocumentRepository documentRepository,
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
                                    IUserService userService,
                                    IRoleService roleService,
                                    IUserReadRepository readRepository,
                                    IQuotaValidateService quotaValidateService,
                                    IFileGroupValidationService fileGroupValidationService,
                                    IFileDlpProcessingService fileDlpProcessingService,
                                    Bsa.Msa.RabbitMq.Core.Interfaces.ISingleRmqBus singleRmqBus,
                                    IUserAccessExcludesService userAccessExcludesService,
                                    IDocumentDirectoryRepository documentDirectory,
                                    ICategoryService categoryService)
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
            _directoryRepository = documentDirectory;
            _categoryService = categoryService;

            // Both values are read once, so a settings change is seen only by instances created
            // after it.
            _uploadBufferThreshold = ParseUploadThreshold();
            _uploadBufferDirectory = ResolveUploadDirectory();

            // The current working directory is used only when the application base directory is
            // null.
            _directory = AppDomain.CurrentDomain.BaseDirectory ?? Directory.GetCurrentDirectory();

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Current Base directory:{Directory}", _directory);
            }

            // Only sample.docx is probed. sample.pptx, sample.xlsx and sample.draw are looked for
            // later, file by file, inside GetTemplateStream.
            if (File.Exists(Path.Combine(_directory, "sample.docx")))
            {
                _isSampleExists = true;
            }
        }

        /// <summary>
        /// A null user and a user without an ApiContext both count as not Disk. Anonymous link
        /// downloads and uploads therefore skip every DLP check that goes through this method.
        /// </summary>
        private static bool IsDiskModule(Contracts.Models.User user)
        {
            if (user == null)
            {
                return false;
            }

            return user.ApiContext?.Module == Modules.Disk;
        }

        /// <summary>
        /// Resolves the new id of a document that was exported under an older id. The user argument
        /// is not consulted. A missing mapping ends in NotFound.
        /// </summary>
        public long GetOldLink(long id, Contracts.Models.User user)
        {
            var item = _exportedDocumentRepository.GetByFromId(id);
            if (item == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found old id={id}");
            }

            return item.ToId;
        }

        /// <summary>
        /// Collects everyone who shares the document with the caller: the owner, users with a
        /// direct right and all members of roles with a right, minus the caller. The users are then
        /// mapped for the caller's device and customer scope.
        /// </summary>
        public List<object> GetSharedUsers(Contracts.Models.User user, long entityId)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            // Any read right is enough to see who else has access. A caller without it gets
            // NotAcceptable.
            if (!_sharedService.HasRights(EntityTypes.Document, entityId, user, AccessType.Read))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have access rights to document {entityId}");
            }

            // The right lists are read only after the access check above has passed.
            var accessRights = _sharedService.CheckAccessRightResponse(EntityTypes.Document, entityId, user);

            var ids = new List<long>();

            // The owner is added first, so the owner is still listed when no other rights exist.
            if (accessRights.OwnerId != null)
            {
                ids.Add(accessRights.OwnerId.Value);
            }

            if (accessRights.UserAccessRights.FastAny())
            {
                // Users whose right type is None or lower are dropped, which leaves out entries
                // that only record a revoked or empty right.
                ids.AddRange(accessRights.UserAccessRights.Where(u => u.Type > AccessType.None).Select(x => x.PrincipalId));
            }

            // Role rights expand into the role's member ids through the role service, so one role
            // entry can add many users.
            if (accessRights.RoleAccessRights.FastAny())
            {
                foreach (var right in accessRights.RoleAccessRights)
                {
                    // Roles whose right type is zero or below are skipped, like the None filter
                    // applied to user rights above.
                    if (right.Type > 0)
                    {
                        ids.AddRange(_roleService.GetUserIds(right.PrincipalId));
                    }
                }
            }

            if (ids.FastAny())
            {
                // Enumerable.Except also removes duplicates. Example: owner 5, direct right for 7,
                // role members 5, 7 and 9, caller 7; the list [5,7,5,7,9] becomes [5,9].
                ids = ids.Except(new List<long>() { user.Id }).ToList();
                // The list may stay empty when the caller was the only id; an empty list is
                // returned in that case as well.
                var users = new List<object>(ids.Count);

                // In SaaS mode the caller's available customers are passed to the mapper.
                // Otherwise null is passed.
                var availableCustomers = MessageSettingsHelper.IsSaas(_messageSettingsService) ? _customersService.GetAvailableCustomers(user) : null;

                foreach (var item in _userService.GetByIds(ids, false))
                {
                    item.ApiContext = user.ApiContext; // пробрасывем контекст запроса для того, чтобы в маппинге понимали, что за устройство просит маппинг
                    users.Add(_userService.Map(item, MappingUserFlags.Default, availableCustomers));
                }

                return users;
            }

            // Reached only when the document has no owner and no positive user or role rights.
            return new List<object>(0);
        }

        /// <summary>
        /// Сохраняет файл в БД
        /// </summary>
        public FileEntityExt SaveFile(IFormFile file, FileAccessModifier fileAccessModifier, Contracts.Models.User user)
        {
            // Throws before anything is written, so a missing form file never creates a file
            // record.
            ArgumentNullException.ThrowIfNull(file, nameof(file));

            // Form file names may arrive HTML-encoded; for example "a&amp;b.txt" becomes "a&b.txt"
            // before validation.
            var fileName = WebUtility.HtmlDecode(file.FileName);
            // The guard returns the name to use, which may differ from the decoded one. Later
            // steps use the returned name for both Name and Description.
            fileName = ValidateFileNameEarly(new ValidateFileNameRequest
            {
                User = user,
                FileName = fileName
            });

            // The form's Length is only provisional. SaveFileEntityExt overwrites Size with the
            // buffered stream's length before saving.
            var fileInfo = new FileEntity
            {
                Name = fileName,
                MimeType = file.ContentType,
                OwnerId = user.Id,
                Size = file.Length,
                Description = fileName,
                AccessModifier = (int)fileAccessModifier
            };

            // Form uploads always run the full upload checks, unlike other callers of
            // SaveFileEntityExt, which default to no checks.
            return SaveFileEntityExt(file.OpenReadStream(), fileInfo, user, applyFileGroupValidation: true);
        }

        /// <summary>
        /// Buffers the stream, saves the file, then, for Disk users only, asks the DLP service
        /// whether a scan is needed and queues it. The returned FileEntityExt carries the DLP flags
        /// and a stream URL.
        /// </summary>
        public FileEntityExt SaveFileEntityExt(Stream stream, FileEntity fileInfo, Contracts.Models.User user, bool applyFileGroupValidation = false)
        {
            // The using declaration disposes the buffer when the method returns, after
            // _fileService.Save has consumed it.
            using var bufferedStream = HybridBufferedStream.Create(
                stream,
                _uploadBufferThreshold,
                _uploadBufferDirectory);
            // The size is taken from the buffered copy, so a caller-supplied Size has no effect.
            fileInfo.Size = bufferedStream.Length;

            var saved = _fileService.Save(new SaveFileServiceRequest
            {
                Item = fileInfo,
                Stream = bufferedStream,
                User = user,
                Checks = applyFileGroupValidation
                    ? FileUploadChecks.All
                    : FileUploadChecks.None
            });

            // Despite its name this holds the saved file's directory id. It is 0 when the file has
            // no directory, and ResolveCustomerId then returns null.
            var directoryCustomerId = saved.DirectoryId.GetValueOrDefault();
            var customerId = ResolveCustomerId(directoryCustomerId);
            // No decision is made for non-Disk users or when the DLP service is absent. The result
            // stays null, and DlpScanRequired later falls back to false.
            var dlpDecision = IsDiskModule(user) && _fileDlpProcessingService != null
                ? _fileDlpProcessingService.CheckNeedScan(
                    saved.Id,
                    customerId,
                    DlpScanActions.Upload)
                : null;

            // A scan is started only when the decision asks for both a scan and a queue entry. A
            // decision with NeedScan but not ShouldEnqueue still marks DlpScanRequired, but queues
            // nothing here.
            if (IsDiskModule(user) &&
                dlpDecision != null &&
                dlpDecision.NeedScan &&
                dlpDecision.ShouldEnqueue)
            {
                // The queue entry is written before the start message is published. That is why
                // RequestDlpScan marks its message with SkipEnqueue.
                _fileDlpProcessingService.Enqueue(
                    saved.Id,
                    customerId,
                    DlpScanActions.Upload);

                RequestDlpScan(
                    saved.Id,
                    saved.DirectoryId,
                    DlpScanActions.Upload,
                    customerId: customerId);
            }

            // Read after any enqueue above, so a file queued in this call already reports its
            // queued status.
            var uploadDlpStatus = IsDiskModule(user) && _fileDlpProcessingService != null
                ? _fileDlpProcessingService.GetUploadStatus(saved.Id, customerId)
                : DlpUploadStatus.None;

            // Copies the saved fields one by one and adds the DLP flags and a download URL.
            var result = new FileEntityExt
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
                DlpScanRequired = dlpDecision?.NeedScan ?? false,
                UploadDlpStatus = uploadDlpStatus,
                Url = $"{_messageSettingsService.GetDefault(MessageKeys.ApiUrl, MessageKeys.ApiUrlDefault)}/v1/files/stream?id={saved.Id}"
            };

            return result;
        }

        /// <summary>
        /// Text that is not a number, an empty setting, zero and negative values all fall back to
        /// 64 MiB. For example, "1048576" gives 1 MiB and "0" gives 67,108,864.
        /// </summary>
        private long ParseUploadThreshold()
        {
            var settingValue = _messageSettingsService.GetDefault(
                "storage.upload.buffer.thresholdBytes",
                string.Empty);
            if (long.TryParse(settingValue, out var threshold) && threshold > 0)
            {
                return threshold;
            }

            // 64 × 1024 × 1024 = 67,108,864 bytes.
            return 64L * 1024 * 1024;
        }

        /// <summary>
        /// An empty or whitespace setting selects a "StorageTemp" folder under the system temp
        /// path. Directory.CreateDirectory does nothing when the folder already exists and throws
        /// when the path cannot be created.
        /// </summary>
        private string ResolveUploadDirectory()
        {
            var settingValue = _messageSettingsService.GetDefault(
                "storage.upload.buffer.tempPath",
                string.Empty);

            var directory = string.IsNullOrWhiteSpace(settingValue)
                ? Path.Combine(Path.GetTempPath(), "StorageTemp")
                : settingValue;

            Directory.CreateDirectory(directory);
            return directory;
        }

        private void UnShareDocumentUsers(ShareEntityRequest request)
        {
            _documentService.UnShareEntity(request);
        }

        private void ShareDocumentUsers(ShareEntityRequest request)
        {
            _documentService.ShareEntityQueue(request);
        }

        /// <summary>
        /// The batch lookup always asks for rights checks and preview data. A null request and an
        /// empty id list both end in BadRequest.
        /// </summary>
        public List<DocumentDataModel> Get(DocumentRequestModel request, Contracts.Models.User user)
        {
            if (request?.Ids == null || request.Ids.Count == 0)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Empty collections of documents");
            }

            var docRequest = new DocumentRequest
            {
                User = user,
                Ids = request.Ids,
                NeedCheckRights = true,
                NeedPreview = true
            };

            return _documentService.GetDocuments(docRequest);
        }

        /// <summary>
        /// Goes through Get(id, user), so missing rights or a missing document throw before a
        /// storage path is resolved.
        /// </summary>
        public string GetPath(long id, Contracts.Models.User user)
        {
            var doc = Get(id, user);
            var path = _fileService.GetPath(doc.FileId, doc.DirectoryId);
            return path;
        }

        /// <summary>
        /// Resolves the path from the given file and directory ids directly. The user argument is
        /// not consulted.
        /// </summary>
        public string GetPath(long fileId, long dirId, Contracts.Models.User user)
        {
            var path = _fileService.GetPath(fileId, dirId);
            return path;
        }

        /// <summary>
        /// Loads one document with rights checking. ThrowAccessRights decides whether it may be
        /// returned. The user's exclude flag is then added.
        /// </summary>
        public DocumentDataModel Get(long id, Contracts.Models.User user)
        {
            var request = new DocumentRequest
            {
                User = user,
                Ids = new List<long> { id },
                NeedCheckRights = true
            };

            // GetDocuments is given a single id, so FirstOrDefault picks that document or yields
            // null.
            var document = _documentService.GetDocuments(request).FirstOrDefault();

            document.ThrowAccessRights();
            document.IsExcludedByUser = _userAccessExcludesService.HasExcludes(document.Id, EntityTypes.Document, user);
            return document;
        }

        /// <summary>
        /// Returns only the first page of up to 1000 matches. Callers that need more must page
        /// through SearchDocumentsPage themselves.
        /// </summary>
        public IEnumerable<DocumentDataModel> Search(string text,
            Contracts.Models.User user,
            long? directoryId = null,
            SearchField field = SearchField.All)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            var docs = _documentService.SearchDocumentsPage(new DocumentRequest
            {
                Like = text?.Replace("*", ""),
                DirectoryId = directoryId,
                User = user,
                Field = field,
                Offset = 0,
                Size = 1000
            });

            return docs.Items;
        }

        /// <summary>
        /// Records that the user has read the document. A null user is a no-op that returns false.
        /// </summary>
        public bool Read(long id, Contracts.Models.User user, bool doNotCheckRights = false)
        {
            if (user != null)
            {
                if (doNotCheckRights)
                {
                    // The caller has already established access, as in DownloadByLink, which
                    // passes true after its own rights checks.
                    _readRepository.Add(id, user.Id, EntityTypes.Document);

                }
                else
                {
                    // AccessType.None asks only for some access to the document. CheckAccessToFile
                    // throws when there is none, so no read mark is written.
                    CheckAccessToFile(id, user, null, AccessType.None);
                    _readRepository.Add(id, user.Id, EntityTypes.Document);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies each listed document into its own folder or into request.DirectoryId. Common
        /// documents get a new file copy; shortcut types only get a new record. User actions are
        /// saved in one batch at the end.
        /// </summary>
        public List<DocumentDataModel> Copy(DocumentCopyRequest request)
        {
            var items = new List<DocumentDataModel>();

            // A single target name cannot be applied to several copies in the same folder, so a
            // name together with more than one id is rejected up front.
            if (request.Ids.Count > 1 && !string.IsNullOrEmpty(request.Name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Name can not be set if Ids more than 1");
            }

            var atLeastOneDocumentCopied = false;
            var actions = new List<UserActionData>();
            // Each id is checked and copied in turn. An exception on a later id stops the loop
            // before the batched actions and DLP flags are saved.
            foreach (var sourceDocumentId in request.Ids)
            {
                // Copying needs Write on the source document, and DLP must allow the source file
                // for the Upload action.
                var doc = CheckAccessToFile(sourceDocumentId, request.User, null, AccessType.Write);
                EnsureFileOperationAllowed(doc, request.User);
                var sourceDocName = doc.Name;
                var sourceParentDirId = doc.DirectoryId;

                // Remains null unless a specific version is copied. It is recorded as FileId in
                // the copy action.
                long? version = null;

                var fileId = doc.FileId;
                // Only non-label documents have a stored file to check. Shortcut types skip the
                // version and file checks.
                if (doc.Type.IsNotLabel())
                {
                    if (request.FileId.HasValue)
                    {
                        // The requested file must be one of the document's own versions. Any other
                        // file id is reported as NotFound, so files from other documents cannot be
                        // copied through this request.
                        if (_documentService.GetVersions(sourceDocumentId).Select(v => v.FileId).Contains(request.FileId.Value))
                        {
                            fileId = request.FileId.Value;
                            version = request.FileId;
                        }
                        else
                        {
                            throw new ApiException(ApiStatusCode.NotFound, $"Document not found {sourceDocumentId}");
                        }
                    }


                    // Guards against a document whose file record is gone, which would otherwise
                    // fail inside CopyToDirectory.
                    if (_fileService.GetFileInfo(fileId) == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"Document not found {sourceDocumentId}");
                    }
                }

                if (!string.IsNullOrEmpty(request.Name))
                {
                    // Path separators are replaced before the forbidden-character check, so "a/b"
                    // is not rejected for the slash alone.
                    doc.Name = FileNameHelper.ReplacePathSeparators(request.Name);
                    FileNameHelper.EnsureNoForbiddenChars(doc.Name);
                }

                // This first lookup is the source folder. Copying out of a Screenshots folder is
                // refused even when another target folder is given.
                var otherDirectory = _directoryService.GetDirectory(doc.DirectoryId);
                if (otherDirectory.Type == DirectoryType.Screenshots)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not copy to directory {otherDirectory.Id} with type {otherDirectory.Type}");
                }

                if (request.DirectoryId.HasValue)
                {
                    // The document object is retargeted in place, so later steps and the action
                    // log see the target folder.
                    doc.DirectoryId = request.DirectoryId.Value;
                    otherDirectory = _directoryService.GetDirectory(doc.DirectoryId);
                    CheckDirectory(otherDirectory);
                }

                // Write is required on the folder the copy lands in. When no target is given, that
                // is the source folder.
                if (!_directoryService.HasRightsToDirectory(otherDirectory.Id, request.User, AccessType.Write))
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"Access deny to directory {otherDirectory.Id}");
                }

                // Chooses a free name in the target folder based on the possibly renamed doc.Name.
                var name = _documentService.GetCopyName(doc.Name, doc.DirectoryId);

                switch (doc.Type)
                {
                    case DocumentType.Common:
                        // The hash is cleared so the new record is not treated as the same content
                        // as the source.
                        doc.Hash = string.Empty;
                        var cloneNew = _fileService.CopyToDirectory(fileId, doc.DirectoryId, name, request.User);
                        // The module comes from the user's context, or from the request's context
                        // when the user has none.
                        doc = _documentService.SaveDocument(cloneNew, doc.DirectoryId, request.User, null, null, null, request.User?.ApiContext?.Module ?? request.ApiContext?.Module);
                        items.Add(doc.Map());
                        // Categories are copied from the source id to the new document id, so they
                        // are copied only after the new document exists.
                        _categoryService.CopyCategories(sourceDocumentId, doc.Id, EntityTypes.Document, request.User); // копируем категории
                        atLeastOneDocumentCopied = true;
                        break;
                    // Shortcut types carry no file of their own. Setting Id to 0 makes SaveLabel
                    // store a new record with the copy name.
                    case DocumentType.Label:
                    case DocumentType.App:
                    case DocumentType.PageLabel:
                        doc.Id = 0;
                        doc.Name = name;
                        doc.Hash = string.Empty;
                        doc = _documentService.SaveLabel(doc, request.User).FirstOrDefault();
                        break;
                }

                // Actions are collected for every copied id and saved together after the loop.
                CreateCopyUserActions(request, sourceDocumentId, sourceDocName, version, doc, otherDirectory, actions, sourceParentDirId);
            }

            if (actions.FastAny())
            {
                _actionService.Save(actions);
            }

            // Only common documents were added to items, so DLP flags are applied only when at
            // least one of them was copied.
            if (atLeastOneDocumentCopied)
            {
                ApplyDlpFlags(items, DlpScanActions.Upload, request.User);
            }

            return items;
        }

        /// <summary>
        /// Adds the main CopyDocument record on the source document, plus additional clones for the
        /// source's parent folder, the new document and the folder the copy landed in. The clone
        /// for the target folder is added only when that folder is known.
        /// </summary>
        private static void CreateCopyUserActions(DocumentCopyRequest request, long sourceDocumentId, string sourceDocumentName, long? version, DocumentInfo doc, DocumentDirectoryDataModel otherDirectory, List<UserActionData> actions, long sourceParentId)
        {
            var someModel = new UserActionData
            {
                Date = DateTime.UtcNow,
                UserId = request.User.Id,
                EntityId = sourceDocumentId,
                EntityType = EntityTypes.Document,
                Type = UserActionType.CopyDocument,
                CustomerId = request.User.CustomerId,
                Obj = new DocumentUserActionJson
                {
                    Context = request.ApiContext,
                    Document = new DocumentInfo
                    {
                        Name = sourceDocumentName,
                        Id = sourceDocumentId
                    },
                    FileId = version,
                    Name = sourceDocumentName,
                    NewName = doc.Name,
                    NewDocumentId = doc.Id,
                    ToDirectoryId = request.DirectoryId,
                    ToDirectoryName = otherDirectory?.Name
                }
            };

            actions.Add(someModel);

            // Each clone keeps the date, user and payload of the main record and changes only the
            // entity it is attached to.
            var parentFolder = someModel.Clone();
            parentFolder.EntityId = sourceParentId;
            parentFolder.EntityType = EntityTypes.Folder;
            parentFolder.IsAdditional = true;
            actions.Add(parentFolder);

            var clone = someModel.Clone();
            clone.EntityId = doc.Id;
            clone.IsAdditional = true;
            actions.Add(clone);
            // When no target folder was requested, otherDirectory is the source folder, so both
            // folder records point to the same folder.
            if (otherDirectory != null)
            {
                var otherFolder = someModel.Clone();
                otherFolder.EntityId = otherDirectory.Id;
                otherFolder.EntityType = EntityTypes.Folder;
                otherFolder.IsAdditional = true;
                actions.Add(otherFolder);
            }

        }

        /// <summary>
        /// Rejects the four system folder types as copy targets. Every other type passes without a
        /// check.
        /// </summary>
        private static void CheckDirectory(DocumentDirectoryDataModel directory)
        {
            switch (directory.Type)
            {
                case DirectoryType.ProjectComments:
                case DirectoryType.Archive:
                case DirectoryType.Trash:
                case DirectoryType.Screenshots:
                    throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not copy to directory {directory.Id} with type {directory.Type}");
            }
        }

        //status 0 - удалить из избранного; status 1 - добавить в избранное
        public bool Favorite(long id, int status, Contracts.Models.User user)
        {
            // Reads the user's read entry for the document only to put its name into the action
            // log. A missing entry leaves the name empty.
            var oldval = _documentRepository.GetUserReads(user.Id, id);
            _actionService.LogUserActions(user.Id, UserActionType.AddFavoriteDocument, new { Id = id }, $"Документ добавили в избранное '{oldval?.Name}'");
            // Some access to the document is required. Without it the call throws before the
            // favourite list changes.
            CheckAccessToFile(id, user, null, AccessType.None);
            // Only the values 1 and 0 change anything. Any other status leaves favourites as they
            // were and still returns true.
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

        public AccessRightResponse GetShares(Contracts.Models.User user)
        {
            return _documentService.GetShares(user);
        }

        public long Convert(long id, string type, Contracts.Models.User user, string uid)
        {
            // An empty or null target format is rejected before any link or rights lookup.
            if (string.IsNullOrEmpty(type))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Incorrect type parameter");
            }

            // The uid may be null. The link then comes back as whatever GetLink returns for it,
            // and access relies on the user's own rights.
            var link = _linkService.GetLink(uid, AccessType.None);
            // Download rights are required, and shortcut chains are resolved to their target, so
            // the conversion runs on the real document.
            var doc = CheckAccessToFile(id, user, link, AccessType.Download);

            return _documentService.Convert(doc, type, user);
        }

        /// <summary>
        /// Инкапсулирует бизнес-логику скачивания документа по ссылке.
        /// </summary>
        /// <param name="link">Ссылка доступа.</param>
        /// <param name="cancellationToken">Токен отмены.</param>
        /// <param name="user">Пользователь, выполняющий скачивание (может быть <c>null</c>).</param>
        /// <param name="download">Флаг, указывающий на скачивание (<c>true</c>) или просмотр.</param>
        /// <param name="apiContext">Контекст API-запроса (UserAgent, IP-адрес, Platform и т.д.).</param>
        /// <returns>Результат выполнения — поток файла и его метаданные.</returns>
        public FileStreamResultLocal DownloadByLink(
            LinkItem link,
            CancellationToken cancellationToken,
            Contracts.Models.User user = null,
            bool download = false,
            ApiContext apiContext = null)
        {
            // Without a link there is nothing to grant access, so the request is rejected before
            // any lookup.
            if (link == null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "You do not have access to file");
            }

            // The link points at a document id. A deleted document ends in NotFound, with the
            // link's uid in the message.
            var document = _documentRepository.GetShort(new List<long> { link.EntityId }).FirstOrDefault();
            if (document == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Document not found " + link.Uid);
            }

            // Follows shortcut chains to a downloadable document and applies the trash check to
            // every hop.
            document = GetDownloadDocument(document, user);

            // A link bound to a non-latest version, or a shortcut that resolved to another
            // document, does not by itself grant download. The user must also hold Download on the
            // final document.
            if (link.LifeTime == LinkLifeTimeType.NotLastVersionOfDocument || document.Id != link.EntityId)
            {
                var hasRights = _documentService.HasRightsToDocuments(user, AccessType.Download, new List<long> { document.Id }).Contains(document.Id);
                if (!hasRights)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "Нет прав на скачивание целевого документа.");
                }
            }

            // Chooses the file: a checked history version for PreviousVersionFile links with a
            // positive Version, otherwise the newest version unless the link says NotLastVersion,
            // otherwise the document's current file. For example, a link with Version 17 serves
            // file 17 only if it is in the editor history.
            var fileId = document.FileId;

            if (link.LifeTime == LinkLifeTimeType.PreviousVersionFile && link.Version > 0)
            {
                if (!_documentRepository.IsEditorHistoryFile(document.Id, link.Version))
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Version file not found for document {document.Id}");
                }

                fileId = link.Version;
            }
            else if (!link.NotLastVersion)
            {
                // GetVersions is taken to list the newest version first, because FirstOrDefault is
                // used as the latest.
                var lastVersion = _documentService.GetVersions(document.Id).FirstOrDefault();
                if (lastVersion != null)
                {
                    fileId = lastVersion.FileId;
                }
            }

            // Offline links override every choice above and require a generated offline file.
            if (link.EntityType == EntityTypes.OfflineDocument)
            {
                if (!document.OfflineFileId.HasValue)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Offline document is not generated for this doc  {document.Id}");
                }
                fileId = document.OfflineFileId.Value;
            }

            // Runs on the file that will actually be streamed, after the version and offline
            // choices.
            EnsureDlpAllowed(
                fileId,
                document.DirectoryId,
                document.Id,
                user);

            // Blocks on the async call, so the calling thread waits for storage.
            var fileResult = _fileService.GetAsync(new FileRequest { Id = fileId, CancellationToken = cancellationToken }).Result;

            if (fileResult?.Stream == null || fileResult?.File == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {document.Id}");
            }

            // Only stored files of zero length are swapped for a sample template, and only when
            // sample.docx existed at startup.
            if (_isSampleExists && fileResult.Stream.Length == 0)
            {
                fileResult.Stream = GetTemplateStream(fileResult.File.MimeType);
            }

            if (user != null)
            {
                // Rights were already settled above, so the read mark skips its own check.
                Read(document.Id, user, true);
            }

            var fileInfo = fileResult.File;

            // Here the third constructor argument is the download flag, and range processing is
            // always on. The private Download passes enableRangeProcessing in the same position.
            var fileResultLocal = new FileStreamResultLocal(
                fileResult.Stream,
                fileInfo!.MimeType!,
                download)
            {
                FileDownloadName = fileInfo.Name,
                EnableRangeProcessing = true
            };

            // When viewing, non-HTML files lose their download name. HTML-like types keep it,
            // because IsHtmlMimeType matches them.
            if (!download && !IsHtmlMimeType(fileInfo.MimeType))
            {
                fileResultLocal.FileDownloadName = null;
            }

            _actionService.Save(new List<UserActionData>
            {
                new()
                {
                    // Anonymous downloads are recorded under the link's user id.
                    UserId = user?.Id ?? link.UserId,
                    Type = UserActionType.DownloadDocumentByLink,
                    EntityType = EntityTypes.Document,
                    EntityId = document.Id,
                    Date = DateTime.UtcNow,
                    CustomerId = user?.CustomerId,
                    Obj = new DownloadDocumentByLinkUserActionJson
                    {
                        Link = link,
                        Version = fileId,
                        Document = document,
                        Context = apiContext
                    },
                    Description = $"Скачивание документа по ссылке {document.Id}"
                }
            });

            // The link's last-access date changes only after the action has been saved and the
            // stream is ready.
            _linkService.UpdateLastAccessDate(link.Id);

            return fileResultLocal;
        }

        /// <summary>
        /// Strips MIME parameters and compares case-insensitively; for example "Text/HTML;
        /// charset=utf-8" becomes "Text/HTML" and matches. A null type becomes empty and does not
        /// match.
        /// </summary>
        private static bool IsHtmlMimeType(string mimeType)
        {
            var mime = (mimeType ?? string.Empty).Split(';')[0].Trim();
            return string.Equals(mime, "text/html", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mime, "text/x-html-insertion", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mime, "application/xhtml+xml", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(mime, "text/webviewhtml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Non-Disk users pass at once. A null decision (no DLP service or no file) also passes.
        /// Only an explicit denial throws, using the decision's message or a fixed fallback text.
        /// </summary>
        private void EnsureDlpAllowed(long fileId, long directoryId, long? documentId, Contracts.Models.User user)
        {
            if (!IsDiskModule(user))
            {
                return;
            }

            var decision = GetDlpDecision(fileId, directoryId, DlpScanActions.Download, documentId);
            if (decision == null || decision.IsAllowed)
            {
                return;
            }

            throw new ApiException(
                ApiStatusCode.NotAcceptable,
                51006,
                decision.Message ?? "Статус проверки файла не позволяет выполнить операцию.");
        }

        /// <summary>
        /// Runs the same link and Download checks as Download without opening the file. It returns
        /// true or throws.
        /// </summary>
        public bool CheckDownload(long id, Contracts.Models.User user, long? fileId = null, string uid = null)
        {
            var link = _linkService.GetLink(uid, AccessType.None);
            var doc = CheckAccessToFile(id, user, link, AccessType.Download);

            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"You do not have access to file {id}");
            }

            if (doc.Type.IsLabel())
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "You cannot download a shortcut");
            }

            return true;
        }

        /// <summary>
        /// Resolves the link, checks Download rights and resolves shortcuts, picks the preview, a
        /// requested version or the current file, and hands off to the private Download.
        /// </summary>
        public IActionResult Download(Services.Entities.DocumentDownloadRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // A null or unknown uid leaves link null, and access then rests on the user's own
            // rights.
            var link = _linkService.GetLink(request.Uid, AccessType.None);
            var doc = CheckAccessToFile(request.Id, request.User, link, AccessType.Download);

            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"You do not have access to file {request.Id}");
            }

            if (doc.Type.IsLabel())
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "You cannot download a shortcut");
            }
            var fileId = doc.FileId;

            // A preview request returns null when no preview exists and queues its creation
            // instead, so callers must handle a null result.
            if (request.Preview)
            {
                if (doc.PreviewFileId == null)
                {
                    _documentService.PublishFilePreviewCreateMessage([doc.Id], request.User?.Id);
                    return null;
                }

                fileId = doc.PreviewFileId.Value;
                // Previews are always shown inline, whatever download flag the caller sent.
                request.Download = false;
            }

            // A requested file id is used only when it is one of the document's versions.
            // Otherwise the current or preview file is served without an error.
            if (request.FileId != null && _documentRepository.GetVersions(doc.Id).Any(x => x.FileId == (request.FileId ?? 0)))
            {
                fileId = request.FileId.Value;
            }

            if (link != null)
            {
                // Link-based access refreshes the link's last-access date before streaming starts.
                _linkService.UpdateLastAccessDate(link.Id);
            }

            return Download(doc, request.User, request.EnableRangeProcessing, request.Download, fileId, link, request.Context);
        }

        /// <summary>
        /// Returns base64 previews either for the listed documents the user can read or, when none
        /// are listed, for a page of the given folder. Missing previews come back with a status and
        /// no data.
        /// </summary>
        public async Task<List<FilePreviewResponse>> GetFilePreviews(DocumentsPreviewRequest request, Contracts.Models.User user)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Request is null");
            }

            var docs = _documentRepository.GetShort(request.DocumentIds);

            // At least one of the two inputs is required. This also means request.DirectoryId is
            // non-null whenever the folder listing below runs.
            if (request.DirectoryId == null && !docs.FastAny())
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} haven't got a directory");
            }

            if (request.DirectoryId != null)
            {
                var dirId = request.DirectoryId.Value;
                // Any access to the folder, or upload-only access, is enough to ask for previews
                // from it.
                var accessTypes = _directoryService.GetDirectoryHasRights(dirId, user, AccessType.None)
                                  ?? _directoryService.GetDirectoryHasRights(dirId, user, AccessType.OnlyUpload);
                if (accessTypes == null)
                {
                    throw new ApiException(
                        ApiStatusCode.NotAcceptable,
                        $"User {user.Id} does not have access rights to directory {dirId}");
                }
            }

            if (docs.FastAny())
            {
                // Documents in the requested folder are covered by the folder check above. Only
                // documents elsewhere are checked one by one. For example, with folder 10, docs in
                // 10 are kept and a doc in 11 is kept only if readable.
                var shortDocs = docs
                    .Where(x => x != null && x.DirectoryId != request.DirectoryId)
                    .ToList();
                var readableIds = shortDocs.Count == 0
                    ? new HashSet<long>()
                    : _documentService.HasRightsToDocuments(user, AccessType.None, shortDocs)
                        .Select(x => x.Id)
                        .ToHashSet();
                docs = docs
                    .Where(x => x != null && (x.DirectoryId == request.DirectoryId || readableIds.Contains(x.Id)))
                    .ToList();

                // When every listed document is filtered out, an empty list is returned rather
                // than falling back to a folder listing.
                if (docs.Count == 0)
                {
                    return new List<FilePreviewResponse>(0);
                }
            }

            // Reached only when no listed document was found at all, so the request is answered
            // from the folder.
            if (!docs.FastAny())
            {
                docs = _documentRepository.GetDocuments(new GetDocument
                {
                    DirectoryId = request.DirectoryId.Value,
                    Offset = request.Offset,
                    Size = request.Size.HasValue && request.Size <= 15 ? request.Size : 15
                }).Result.ToList();
            }


            var list = new List<FilePreviewResponse>(docs?.Count ?? 0);

            foreach (var doc in docs)
            {
                // Shortcuts have no preview of their own and are left out of the response.
                if (doc == null || doc.Type.IsLabel())
                {
                    continue;
                }

                string base64 = null;
                var status = FilePreviewStatus.NotAvailable;

                if (doc.PreviewFileId == null)
                {
                    // Without a preview file, the service reports the preview state (for example,
                    // in progress), and Base64 stays null.
                    status = _documentService.GetPreviewStatus(doc, user?.Id);
                }
                else
                {
                    // Preview bytes are awaited one document at a time, in list order.
                    var bytes = await _documentService.GetFilePreview(doc.PreviewFileId.Value, user).ConfigureAwait(false);
                    base64 = System.Convert.ToBase64String(bytes);
                    status = FilePreviewStatus.Success;
                }

                list.Add(new FilePreviewResponse()
                {
                    DocumentId = doc.Id,
                    Base64 = base64,
                    Status = status,
                });
            }


            return list;

        }

        /// <summary>
        /// Shared tail of the id-based download paths. It runs the DLP check, opens the file with
        /// the user's context, rejects stored files that lost their content, sets the name,
        /// Last-Modified and ETag, and records the download.
        /// </summary>
        private IActionResult Download(DocumentInfo doc,
            Contracts.Models.User user,
            bool enableRangeProcessing,
            bool download,
            long docFileId,
            LinkItem link = null,
            Contracts.Models.ApiContext context = null)
        {
            var docId = doc.Id;

            EnsureDlpAllowed(
                docFileId,
                doc.DirectoryId,
                doc.Id,
                user);

            // Unlike DownloadByLink, this passes the user into the file request.
            var f = _fileService.GetByRequest(new FileRequest { Id = docFileId, User = user });
            if (f?.Stream == null || f?.File == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Document not found {docId}");
            }

            // Link downloads skip the read mark; direct downloads check rights again inside Read.
            if (user != null && link == null)
            {
                Read(doc.Id, user);
            }

            var fileDescription = f.File;
            var fileStream = f.Stream;
            // A non-zero recorded size with an empty stream means the content is gone from
            // storage, so Gone is returned. The template swap below therefore only ever applies to
            // files recorded with size 0.
            if (fileDescription.Size > 0 && fileStream.Length == 0)
            {
                throw new ApiException(ApiStatusCode.Gone, $"Document {doc.Id} not found  in file storage with Size:{fileDescription.Size}");
            }

            var fileDownloadName = doc.Name;
            // Names without a dot get the extension derived from the file's MIME type. For
            // example, "Report" with a PDF type gets the PDF extension appended.
            if (!fileDownloadName.Contains("."))
            {
                var ext = fileDescription.MimeType?.GetExtensionSafe();
                if (!string.IsNullOrWhiteSpace(ext))
                {
                    fileDownloadName += ext;
                }
            }

            if (_isSampleExists && fileStream.Length == 0)
            {
                f.Stream = GetTemplateStream(fileDescription.MimeType);
                fileStream = f.Stream;
            }

            // The storage stream is wrapped in ProxyMemoryStream before it is handed to the
            // result.
            var fileResultLocal = new FileStreamResultLocal(new ProxyMemoryStream(fileStream), fileDescription.MimeType, enableRangeProcessing)
            {
                FileDownloadName = fileDownloadName,
                EnableRangeProcessing = enableRangeProcessing
            };

            // Precedence is the document timestamp, then the document date, then the file
            // timestamp. The same value feeds both Last-Modified and the ETag, so they change
            // together.
            var lastModified = doc.Timestamp ?? doc.Date ?? fileDescription.Timestamp;
            if (lastModified.HasValue)
            {
                fileResultLocal.LastModified = new DateTimeOffset(WebDavServiceUtils.NormalizeTimestamp(lastModified.Value));
            }

            // No ETag header is set when GetEntityTag yields an empty or whitespace tag, for
            // example when no timestamp is available.
            var entityTag = WebDavServiceUtils.GetEntityTag(lastModified);
            if (!string.IsNullOrWhiteSpace(entityTag))
            {
                fileResultLocal.EntityTag = new EntityTagHeaderValue(entityTag);
            }

            // For inline views, HTML-like types keep their download name, and every other type has
            // it cleared. Unlike IsHtmlMimeType, this compares the document's MIME type exactly,
            // so parameters and letter case matter.
            if (!download)
            {
                var mime = doc.MimeType ?? string.Empty;
                if (mime == "text/html" || mime == "text/x-html-insertion" || mime == "application/xhtml+xml" || mime == "text/webviewhtml")
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Межсайтовый скриптинг хранимый (Stored XSS");
                    }
                }
                else
                {
                    fileResultLocal.FileDownloadName = null;
                }
            }

            // The download is recorded before the result is returned, and so before the body is
            // streamed.
            SaveUserActionDownload(doc, user, docFileId, link, context);
            return fileResultLocal;
        }

        /// <summary>
        /// Sets DlpScanRequired and UploadDlpStatus on each document. A null list and non-Disk
        /// users leave the documents untouched.
        /// </summary>
        public void ApplyDlpFlags(
            IEnumerable<DocumentDataModel> documents,
            DlpScanActions action,
            Contracts.Models.User user = null)
        {
            if (documents == null)
            {
                return;
            }

            if (!IsDiskModule(user))
            {
                return;
            }

            // One cache per call, so documents in the same folder cost one directory lookup.
            // Folders whose lookup failed are cached as null.
            var customerCache = new Dictionary<long, long?>();
            foreach (var document in documents)
            {
                ApplyDlpFlag(document, action, customerCache);
            }
        }

        /// <summary>
        /// Does not check the module itself. ApplyDlpFlags filters by user, while UploadVersion
        /// calls this directly with no user.
        /// </summary>
        private void ApplyDlpFlag(
            DocumentDataModel document,
            DlpScanActions action,
            IDictionary<long, long?> customerCache = null)
        {
            // Documents without a positive file id keep whatever DLP fields they already have.
            if (document == null ||
                _fileDlpProcessingService == null ||
                document.FileId <= 0)
            {
                return;
            }

            var customerId = document.DirectoryId > 0
                ? ResolveCustomerId(document.DirectoryId, customerCache)
                : null;
            var decision = _fileDlpProcessingService.GetAccessDecision(
                document.FileId,
                customerId,
                action,
                document.Id);
            // DlpScanRequired reflects whether a scan is currently active for the file, not
            // whether one was ever needed.
            document.DlpScanRequired = decision?.HasActiveScan ?? false;
            document.UploadDlpStatus = _fileDlpProcessingService.GetUploadStatus(
                document.FileId,
                customerId,
                document.Id);
        }

        /// <summary>
        /// Used by Copy, which checks the source file under the Upload action. Whatever
        /// EnsureAllowed does on a denied file decides the outcome, and this method adds no throw
        /// of its own.
        /// </summary>
        private void EnsureFileOperationAllowed(DocumentInfo document, Contracts.Models.User user = null)
        {
            if (!IsDiskModule(user))
            {
                return;
            }

            if (document == null || document.FileId <= 0)
            {
                return;
            }

            var customerId = document.DirectoryId > 0
                ? ResolveCustomerId(document.DirectoryId)
                : null;
            _fileDlpProcessingService.EnsureAllowed(
                document.FileId,
                customerId,
                DlpScanActions.Upload,
                document.Id);
        }

        /// <summary>
        /// Returns null when the DLP service is absent or the file id is not positive.
        /// EnsureDlpAllowed treats null as allowed.
        /// </summary>
        private FileDlpAccessDecision GetDlpDecision(
            long fileId,
            long directoryId,
            DlpScanActions action,
            long? documentId = null)
        {
            if (_fileDlpProcessingService == null || fileId <= 0)
            {
                return null;
            }

            var customerId = ResolveCustomerId(directoryId);
            return _fileDlpProcessingService.GetAccessDecision(
                fileId,
                customerId,
                action,
                documentId);
        }

        /// <summary>
        /// Finds the customer of a directory for DLP calls. Ids of zero or below give null. A
        /// failed lookup is logged as a warning and treated as no customer.
        /// </summary>
        private long? ResolveCustomerId(long directoryId, IDictionary<long, long?> cache = null)
        {
            if (directoryId <= 0)
            {
                return null;
            }

            // A cached null is returned as is, so a folder whose lookup failed is not retried
            // within the same call.
            if (cache != null && cache.TryGetValue(directoryId, out var cachedCustomerId))
            {
                return cachedCustomerId;
            }

            long? customerId = null;

            try
            {
                var foundCustomerId = _directoryService.GetDirectory(directoryId)?.CustomerId;
                customerId = foundCustomerId == null ? null : (long?)foundCustomerId;
            }
            catch (Exception ex)
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                {
                    _logger.LogWarning("Не удалось определить клиента для директории {DirectoryId}: {ExMessage}", directoryId, ex.Message);
                }
            }

            // Add cannot hit a duplicate key here, because a cached key would have returned above.
            cache?.Add(directoryId, customerId);

            return customerId;
        }

        /// <summary>
        /// Publishes a scan-start message for a file that was already queued. No bus or a
        /// non-positive file id makes this a no-op.
        /// </summary>
        private void RequestDlpScan(long fileId, long? directoryId, DlpScanActions action, long? documentId = null, long? customerId = null)
        {
            if (_singleRmqBus == null || fileId <= 0)
            {
                return;
            }

            try
            {
                var request = new Contracts.Messages.FileDlpProcessingStartMessage
                {
                    FileId = fileId,
                    DocumentId = documentId,
                    DirectoryId = directoryId > 0 ? directoryId : null,
                    CustomerId = customerId,
                    Action = action,
                    SkipEnqueue = true
                };

                _singleRmqBus.Publish(request);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Не удалось инициировать DLP-проверку файла {FileId}.", fileId);
            }
        }

        private void SaveUserActionDownload(DocumentInfo doc, Contracts.Models.User user, long docFileId, LinkItem link, Contracts.Models.ApiContext context)
        {
            _actionService.Save(new List<UserActionData>
            {
                new UserActionData
                {
                    // Anonymous downloads are recorded with user id -1.
                    UserId = user?.Id ?? -1,
                    Type = UserActionType.DownloadDocument,
                    EntityType = EntityTypes.Document,
                    Date = DateTime.UtcNow,
                    EntityId = doc.Id,
                    CustomerId = user?.CustomerId,
                    Obj = new DownloadDocumentUserActionJson
                    {
                        Link = link, Version = docFileId, Document = doc, Context = context
                    },
                    Description = $"Скачивание документа пользователем {doc.Id}"
                }
            });
        }

        /// <summary>
        /// Serves the offline rendition of a document after the same link and Download checks as
        /// Download. PDF documents are served from their own file.
        /// </summary>
        public IActionResult DownloadOffline(long id, Contracts.Models.User user, bool enableRangeProcessing = false, bool download = false, string uid = null, Contracts.Models.ApiContext context = null)
        {
            var link = _linkService.GetLink(uid, AccessType.None);
            var doc = CheckAccessToFile(id, user, link, AccessType.Download);

            if (doc == null)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"You do not have access to file {id}");
            }

            if (doc.Type.IsLabel())
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "You cannot download a shortcut");
            }

            var fileId = doc.FileId;
            if (doc.MimeType != _pdfMimeType)
            {
                // A non-PDF document without a generated offline file gets Conflict, telling the
                // caller to generate one first.
                if (doc.OfflineFileId == null)
                {
                    throw new ApiException(ApiStatusCode.Conflict, $"Please generate offline file for document id {id}");
                }

                fileId = doc.OfflineFileId.Value;
            }

            if (link != null)
            {
                _linkService.UpdateLastAccessDate(link.Id);
            }

            return Download(doc, user, enableRangeProcessing, download, fileId, link, context);
        }

        /// <summary>
        /// Replaces a document's content with bytes fetched from a URL. GetBytes runs only inside
        /// UploadVersion, after name validation and the write-access check.
        /// </summary>
        public List<DocumentDataModel> Upload(string url, long id, Contracts.Models.User user, Device device, bool generateNewVersion = true, bool keepVersion = false, bool skipFileGroupValidation = false, LinkItem accessLink = null, long? expectedCurrentFileId = null, Contracts.Models.ApiContext context = null)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Url can not be empty");
            }

            return UploadVersion(() => GetBytes(url), url, id, user, device, generateNewVersion, keepVersion, skipFileGroupValidation, accessLink, expectedCurrentFileId, context);
        }

        /// <summary>
        /// Same as the URL form, but reads the given stream. "request content" labels the source in
        /// the not-found message.
        /// </summary>
        public List<DocumentDataModel> UploadContent(Stream content, long id, Contracts.Models.User user, Device device, bool generateNewVersion = true, bool keepVersion = false, bool skipFileGroupValidation = false, LinkItem accessLink = null, long? expectedCurrentFileId = null, Contracts.Models.ApiContext context = null)
        {
            ArgumentNullException.ThrowIfNull(content, nameof(content));
            return UploadVersion(() => ReadAllBytes(content), "request content", id, user, device, generateNewVersion, keepVersion, skipFileGroupValidation, accessLink, expectedCurrentFileId, context);
        }

        /// <summary>
        /// MemoryStream.ToArray returns the whole buffer regardless of Position. Other streams are
        /// copied from their current position to the end.
        /// </summary>
        private static byte[] ReadAllBytes(Stream content)
        {
            if (content is MemoryStream memoryStream)
            {
                return memoryStream.ToArray();
            }

            using var result = new MemoryStream();
            content.CopyTo(result);
            return result.ToArray();
        }

        /// <summary>
        /// Writes new content into an existing document. It normalises and validates the name,
        /// confirms write access, loads the content, compares the current file id with the expected
        /// one, then saves through SaveExists or SaveExistsIfCurrent. Every failure is logged with
        /// the document, user and link ids and rethrown.
        /// </summary>
        private List<DocumentDataModel> UploadVersion(Func<byte[]> loadContent, string source, long id, Contracts.Models.User user, Device device, bool generateNewVersion, bool keepVersion, bool skipFileGroupValidation, LinkItem accessLink, long? expectedCurrentFileId, Contracts.Models.ApiContext context)
        {
            try
            {
                var documents = new List<DocumentDataModel>(1);
                var doc = _documentRepository.GetShort(new List<long> { id }).FirstOrDefault();
                if (doc == null) throw new ApiException(ApiStatusCode.NotFound);

                string safeName;
                // Skipping validation only normalises the name. The full path also checks
                // file-group rules, and an upload-only link limits the quota check to the target
                // folder.
                if (skipFileGroupValidation)
                {
                    safeName = NormalizeFileNameSafe(doc.Name);
                }
                else
                {
                    safeName = FileGroupNameHelper.NormalizeFileName(doc.Name);
                    safeName = ValidateFileNameEarly(new ValidateFileNameRequest
                    {
                        User = user,
                        DirectoryId = doc.DirectoryId,
                        FileName = safeName,
                        Checks = FileUploadChecksExtensions.WithTargetDirectoryQuotaOnly(
                            FileUploadChecks.All,
                            accessLink != null && accessLink.AccessType == AccessType.OnlyUpload),
                        ApiContext = context
                    });
                }

                // The validated name is written back onto the document, so the saved file and the
                // document record carry the same name.
                doc.Name = safeName;
                // Access is confirmed before the content is fetched, so a caller without write
                // access does not trigger a download.
                EnsureCurrentWriteAccess(doc, user, accessLink);
                var content = loadContent();
                // Null or empty content ends in NotFound, with the URL or "request content" in the
                // message.
                if (!content.FastAny()) throw new ApiException(ApiStatusCode.NotFound, "Not found: " + source);

                if (user != null)
                {
                    _readRepository.Add(id, user.Id, EntityTypes.Document);
                }

                // Read again after the content has been loaded, so the conflict check below
                // compares with the version current at save time.
                var currentDocument = _documentRepository.GetShort([id]).FirstOrDefault();
                if (currentDocument == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Document not found {id}");
                }

                var currentFileId = currentDocument.FileId;
                // Optimistic concurrency: expected 41 while the current file is 42 gives Conflict,
                // and nothing is saved.
                if (expectedCurrentFileId != null && currentFileId != expectedCurrentFileId.Value)
                {
                    throw new ApiException(ApiStatusCode.Conflict, $"Document {id} current version has changed");
                }

                using (var fileStream = new MemoryStream(content))
                {
                    fileStream.Position = 0;
                    var modifier = FileAccessModifier.Private;
                    var file = new FileResult
                    {
                        File = new FileDataModel
                        {
                            OwnerId = user?.Id ?? -1,
                            MimeType = doc.MimeType,
                            Size = fileStream.Length,
                            Name = doc.Name,
                            Description = doc.Name,
                            AccessModifier = modifier
                        },
                        Stream = fileStream
                    };

                    // Without a new version the existing file id is reused, so the content is
                    // written over the current file record.
                    if (generateNewVersion == false)
                    {
                        file.File.Id = currentFileId;
                    }

                    // Checked again just before saving, after the content has been fetched.
                    EnsureCurrentWriteAccess(doc, user, accessLink);

                    // Keeping the version records the old file id as the revision.
                    if (keepVersion)
                        doc.RevisionId = currentFileId;

                    // The conditional save is used only when an expected file id was given and the
                    // version is not kept. Otherwise SaveExists runs with no checks, all checks,
                    // or target-folder quota only for upload-only links.
                    if (keepVersion || expectedCurrentFileId == null)
                    {
                        var uploadChecks = skipFileGroupValidation
                            ? FileUploadChecks.None
                            : FileUploadChecks.All;

                        if (accessLink != null && accessLink.AccessType == AccessType.OnlyUpload)
                        {
                            uploadChecks = FileUploadChecks.TargetDirectoryQuotaOnly;
                        }

                        _documentService.SaveExists(file, user, device, doc, uploadChecks, context);
                    }
                    else
                    {
                        _documentService.SaveExistsIfCurrent(
                            file,
                            user,
                            device,
                            doc,
                            expectedCurrentFileId.Value,
                            !skipFileGroupValidation,
                            accessLink != null && accessLink.AccessType == AccessType.OnlyUpload,
                            context);
                    }

                    // With keepVersion the returned document reports the previous file id again.
                    if (keepVersion)
                    {
                        file.File.Id = currentFileId;
                        doc.FileId = currentFileId;
                    }

                    var resultDoc = doc.Map();
                    // Runs without a user, so ApplyDlpFlag does not apply the Disk-module filter
                    // here.
                    ApplyDlpFlag(resultDoc, DlpScanActions.Upload);
                    documents.Add(resultDoc);
                }

                return documents;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка сохранения новой версии документа. DocumentId={DocumentId}; UserId={UserId}; LinkId={LinkId}",
                    id, user?.Id, accessLink?.Id);
                throw;
            }
        }

        /// <summary>
        /// Stores a zip of editor changes for an existing editor version and links it to that
        /// version. A blank URL or a missing user returns quietly without doing anything.
        /// </summary>
        public void SaveVersionChanges(string url, long documentId, long versionFileId, Contracts.Models.User user)
        {
            if (string.IsNullOrWhiteSpace(url) || user == null)
            {
                return;
            }

            var version = _documentRepository.GetEditorVersion(documentId, versionFileId);
            var doc = _documentRepository.GetShort(new List<long> { documentId }).FirstOrDefault();
            if (version == null || doc == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Версия для пакета изменений не найдена");
            }

            var content = GetBytes(url);
            if (!content.FastAny())
            {
                throw new ApiException(ApiStatusCode.NotFound, "Пакет изменений пуст");
            }

            using var stream = new MemoryStream(content);
            // The changes file is stored in the document's folder and named after it, for example
            // "Plan.docx.changes.zip".
            var changesFile = _fileService.Save(new SaveFileServiceRequest
            {
                Item = new FileEntity
                {
                    Name = doc.Name + ".changes.zip",
                    MimeType = "application/zip",
                    Description = $"Пакет изменений версии {versionFileId}",
                    OwnerId = user.Id,
                    AccessModifier = (int)FileAccessModifier.Private,
                    Status = FileStatus.Stored,
                    DirectoryId = doc.DirectoryId
                },
                Stream = stream,
                User = user
            });

            // When linking throws or reports false, the stored zip is deleted, so no unlinked
            // changes file remains unless that delete fails too.
            bool isLinked;
            try
            {
                isLinked = _documentRepository.LinkChangesFile(documentId, versionFileId, changesFile.Id);
            }
            catch
            {
                TryDeleteChangesCandidate(changesFile.Id, documentId, versionFileId);
                throw;
            }

            if (!isLinked)
            {
                TryDeleteChangesCandidate(changesFile.Id, documentId, versionFileId);
            }
        }

        /// <summary>
        /// Removal failures are logged with all three ids and not rethrown, so the caller's
        /// original exception or normal return is kept.
        /// </summary>
        private void TryDeleteChangesCandidate(long changesFileId, long documentId, long versionFileId)
        {
            try
            {
                _fileService.Delete(new List<long> { changesFileId }, true);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Не удалось удалить несвязанный пакет изменений. DocumentId={DocumentId}; VersionFileId={VersionFileId}; ChangesFileId={ChangesFileId}",
                    documentId, versionFileId, changesFileId);
            }
        }

        /// <summary>
        /// A null user depends on the link alone. A user without Write falls back to the link when
        /// one is given and otherwise gets AccessDenied. A user with Write who also sent a link
        /// needs that link to be valid too.
        /// </summary>
        private void EnsureCurrentWriteAccess(DocumentInfo document, Contracts.Models.User user, LinkItem accessLink)
        {
            if (user == null)
            {
                EnsureAnonymousWriteAccess(document, accessLink);
                return;
            }

            var hasCurrentRights = _documentService
                .HasRightsToDocuments(user, AccessType.Write, new List<long> { document.Id })
                .Contains(document.Id);
            if (!hasCurrentRights)
            {
                if (accessLink != null)
                {
                    EnsureAnonymousWriteAccess(document, accessLink);
                    return;
                }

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

        /// <summary>
        /// The link is loaded again by uid and must both carry Write and cover this document. A
        /// null link or a failed check is logged and ends in AccessDeniedException.
        /// </summary>
        private void EnsureAnonymousWriteAccess(DocumentInfo document, LinkItem accessLink)
        {
            var currentLink = GetCurrentWriteLink(accessLink);
            if (currentLink != null &&
                currentLink.AccessType.HasRights(AccessType.Write) &&
                _documentService.HasRightDocument(currentLink, document, AccessType.Write))
            {
                return;
            }

            _logger.LogWarning(
                "Сохранение документа по URL запрещено: действующая анонимная ссылка на запись отсутствует. DocumentId={DocumentId}; LinkId={LinkId}",
                document.Id, accessLink?.Id);
            throw new AccessDeniedException($"anonymous write access is not confirmed for document {document.Id}");
        }

        /// <summary>
        /// Returns null for a null link. Otherwise it loads the link's current state by uid with
        /// AccessType.Write.
        /// </summary>
        private LinkItem GetCurrentWriteLink(LinkItem accessLink)
        {
            if (accessLink == null)
            {
                return null;
            }

            _linkService.GetLink(accessLink.Uid, AccessType.Write);
            return _linkService.GetLink(accessLink.Uid, AccessType.Write);
        }

        public byte[] GetBytes(string url)
        {
            // Only the configured document server is read from: the callers pass the addresses it serves its files at.
            DocumentServerUrlGuard.EnsureAllowed(url, _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, MessageKeys.DocumentServerUrlDefault));
            // Automatic redirects are off so the loop below can check each Location before
            // following it.
            var messageHandler = new HttpClientHandler
            {
                SslProtocols = SslHelpers.GetSslProtocols(),
                AllowAutoRedirect = false,
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            // Disposing the client also disposes the handler passed to its constructor.
            using (HttpClient client = new HttpClient(messageHandler))
            {
                var target = new Uri(url);
                // Allows up to four requests, that is three redirects. If the fourth response is
                // still a redirect, the loop ends in "Too many redirects".
                for (var hops = 0; hops <= 3; hops++)
                {
                    using (HttpResponseMessage response = client.GetAsync(target).Result)
                    {
                        var status = (int)response.StatusCode;
                        // A 3xx without a Location header is not followed. It fails as a
                        // non-success status instead.
                        if (status >= 300 && status < 400 && response.Headers.Location != null)
                        {
                            var location = response.Headers.Location;
                            var resolved = location.IsAbsoluteUri ? location : new Uri(target, location);
                            // Every hop must stay on the host of the URL checked by the guard,
                            // compared case-insensitively on the IDN host.
                            if (!string.Equals(resolved.IdnHost, target.IdnHost, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new ApiException(ApiStatusCode.BadRequest, "Redirect to another host is not allowed");
                            }

                            target = resolved;
                            continue;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new ApiException(ApiStatusCode.BadRequest, $"File download failed with status {status}");
                        }

                        // Blocks until the whole body has been read into memory.
                        return response.Content.ReadAsByteArrayAsync().Result;
                    }
                }

                throw new ApiException(ApiStatusCode.BadRequest, "Too many redirects");
            }
        }

        /// <summary>
        /// Creates an empty document in a folder for a user or an access link. It validates the
        /// name and folder type, rejects duplicate names, stores a zero-byte file, and records
        /// AddDocument actions for the document and the folder.
        /// </summary>
        public List<DocumentDataModel> Create(CreateDocumentRequest request, Contracts.Models.User user, Contracts.Models.ApiContext context = null)
        {
            // A request without a user must carry a link uid, which stands in for the user below.
            if (user == null && string.IsNullOrWhiteSpace(request.Uid))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "User context null or empty");
            }

            if (!string.IsNullOrWhiteSpace(request.Uid))
            {
                request.AccessByLink = _linkService.GetLink(request.Uid);
            }

            if (request.DirectoryId == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "DirectoryId can not be empty");
            }

            var fileName = request.Name;

            if (string.IsNullOrEmpty(fileName))
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Name can not be empty");
            }

            // Separators are replaced before the forbidden-character check, as in Copy.
            fileName = FileNameHelper.ReplacePathSeparators(fileName);
            FileNameHelper.EnsureNoForbiddenChars(fileName);

            var splitter = fileName.Split(".");
            if (fileName.Contains(".") && splitter.Length <= 1)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Name can not be empty");
            }

            var directoryId = request.DirectoryId.Value;
            // The directory may be null. It is still passed to the name validation, and the type
            // check below is then skipped.
            var directory = _directoryRepository.GetByIds([directoryId]).FirstOrDefault();
            fileName = ValidateFileNameEarly(new ValidateFileNameRequest
            {
                User = user,
                DirectoryId = directoryId,
                Directory = directory,
                FileName = fileName,
                Checks = FileUploadChecksExtensions.WithTargetDirectoryQuotaOnly(
                    FileUploadChecks.All,
                    request.AccessByLink != null && request.AccessByLink.AccessType == AccessType.OnlyUpload),
                ApiContext = context
            });

            // New documents cannot be created in the four system folder types.
            if (directory != null)
            {
                switch (directory.Type)
                {
                    case DirectoryType.Screenshots:
                    case DirectoryType.Trash:
                    case DirectoryType.Archive:
                    case DirectoryType.ProjectComments:
                        throw new ApiException(ApiStatusCode.BadRequest, $"Can not create file into directory type {directory.Type}");
                }
            }

            // Names must be unique within the folder, so an existing document with the same name
            // gives Conflict instead of a renamed copy.
            var id = _documentRepository.GetIdByName(directoryId, fileName);

            if (id != null)
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Document with name {fileName} already exists in directory {request.DirectoryId}");
            }


            if (string.IsNullOrEmpty(request.MimeType))
            {
                // The MIME type is derived from the validated name only when the request did not
                // give one.
                request.MimeType = FileMimeType.GetMimeType(fileName);
            }

            // Owner precedence is the user, then the link's user, then -1.
            var ownerId = user == null ? request.AccessByLink?.UserId ?? -1 : user.Id;
            var modifier = FileAccessModifier.Private;

            // GetEmptyDocs always returns an empty stream, so new documents start with zero bytes.
            // Later downloads may swap in a sample template.
            using (var fileStream = GetEmptyDocs(fileName)) // MemoryStream
            {
                fileStream.Position = 0;
                var file = new FileResult
                {
                    File = new FileDataModel
                    {
                        OwnerId = ownerId,
                        MimeType = request.MimeType,
                        Size = fileStream.Length,
                        Name = fileName,
                        Description = fileName,
                        AccessModifier = modifier
                    },
                    Stream = fileStream
                };

                var result = new List<DocumentDataModel>();
                var headerInfo = new DocumentUploadInfo { Directories = new[] { directoryId } };
                // SkipSaveAction stops the upload service from logging, because this method
                // records its own AddDocument actions below. Office and draw types skip the upload
                // checks.
                _documentService.Upload(new UploadDocumentRequest
                {
                    File = file,
                    User = user,
                    DirectoryId = directoryId,
                    Result = result,
                    Rules = CopyRules.Copy,
                    RoleIds = headerInfo?.RoleIds,
                    UserIds = headerInfo?.UserIds,
                    SkipSaveAction = true,
                    AccessByLink = request.AccessByLink,
                    ApiContext = context,
                    Checks = IsInternalCreatableFile(fileName)
                        ? FileUploadChecks.None
                        : FileUploadChecks.All
                });

                var document = result.FirstOrDefault();
                // Actions are written only when the upload returned a document.
                if (document != null)
                {
                    _actionService.Save([
                        new UserActionData
                        {
                            UserId = ownerId,
                            Type = UserActionType.AddDocument,
                            Date = DateTime.UtcNow,
                            EntityType = EntityTypes.Document,
                            EntityId = document.Id,
                            CustomerId = user?.CustomerId,
                            Obj = new AddDocumentUserActionJson
                            {
                                Name = request.Name,
                                DirectoryId = request.DirectoryId,
                                MimeType = request.MimeType, 
                                DirectoryName = directory?.Name,
                                Context = context
                            }
                        },
                        new UserActionData
                        {
                            UserId = ownerId,
                            Type = UserActionType.AddDocument,
                            Date = DateTime.UtcNow,
                            EntityType = EntityTypes.Folder,
                            EntityId = request.DirectoryId,
                            CustomerId = user?.CustomerId,
                            Obj = new AddDocumentUserActionJson
                            {
                                Name = request.Name,
                                DirectoryId = request.DirectoryId,
                                MimeType = request.MimeType, 
                                DirectoryName = directory?.Name,
                                Context = context
                            },
                            IsAdditional = true
                        }
                    ]);
                }

                return result;
            }
        }

        /// <summary>
        /// A null name becomes empty and never matches. "Plan.draw" matches; "notes.txt" and
        /// "README" do not.
        /// </summary>
        private static bool IsInternalCreatableFile(string fileName)
        {
            var extension = Path.GetExtension(fileName ?? string.Empty).TrimStart('.');
            return InternalCreatableExtensions.Contains(extension);
        }

        #region API method

        /// <summary>
        /// Ignores the name and always returns an empty stream.
        /// </summary>
        private MemoryStream GetEmptyDocs(string name)
        {
            return new MemoryStream(Array.Empty<byte>());
        }

        /// <summary>
        /// Returns the sample file for a MIME type's extension, cached by extension. A null
        /// extension gives an empty stream and is not cached.
        /// </summary>
        private MemoryStream GetTemplateStream(string mimetype)
        {
            var ext = mimetype.GetExtensionSafe()?.Trim('.');
            string key = string.Empty;
            if (ext != null)
            {
                // A cached entry is served as a new stream over the same bytes.
                var cache = _cache[ext];
                if (cache != null)
                {
                    return new MemoryStream(cache);
                }

                // Old and new Office extensions share one sample. Any other extension leaves key
                // empty.
                switch (ext)
                {
                    case "doc":
                    case "docx":
                        key = Path.Combine(_directory, "sample.docx");
                        break;
                    case "ppt":
                    case "pptx":
                        key = Path.Combine(_directory, "sample.pptx");
                        break;
                    case "xls":
                    case "xlsx":
                        key = Path.Combine(_directory, "sample.xlsx");
                        break;
                    case "draw":
                    case ".draw":
                        key = Path.Combine(_directory, "sample.draw");
                        break;
                }
            }

            var bytes = Array.Empty<byte>();
            // File.Exists on an empty key is false, so unknown types and missing samples give
            // empty bytes.
            if (File.Exists(key))
            {
                bytes = File.ReadAllBytes(key);
            }

            if (ext != null)
            {
                // Empty results are cached too, so a sample added later is picked up only after
                // the cache entry expires.
                _cache.SetValue(ext, bytes, 600000);
            }

            return new MemoryStream(bytes);
        }
        #endregion API method

        /// <summary>
        /// Wraps the form file as a private FileResult and uploads it through the FileResult
        /// overload.
        /// </summary>
        public List<DocumentDataModel> Upload(IFormFile file, Contracts.Models.User user, DocumentUploadInfo docHeaderInfo)
        {
            ArgumentNullException.ThrowIfNull(file, nameof(file));

            var mod = FileAccessModifier.Private;

            var fileResult = GetFileResult(file, mod, user);
            return Upload(fileResult, user, docHeaderInfo);
        }
        /// <summary>
        /// Replaces the target folders with the user's folder of the requested type when that type
        /// is set and the folder exists. It does nothing for anonymous callers.
        /// </summary>
        private void FillDirectoryByType(Contracts.Models.User user, DocumentUploadInfo docHeaderInfo)
        {
            if (user == null)
            {
                return;
            }

            if (docHeaderInfo.DirectoryType != null)
            {
                var dir = _directoryService.GetDirectory(docHeaderInfo.DirectoryType.Value, user);
                if (dir != null)
                {
                    docHeaderInfo.Directories = dir.Id.ToItemArray();
                }
            }
        }

        /// <summary>
        /// Fills in the request context and name, validates the target folder, name and quota
        /// through ValidateUpload, then hands the file to the document service with a conflict rule
        /// suited to the caller's rights, and sets the DLP flags.
        /// </summary>
        public List<DocumentDataModel> Upload(FileResult file, Contracts.Models.User user, DocumentUploadInfo docHeaderInfo, Contracts.Models.ApiContext context = null)
        {
            ArgumentNullException.ThrowIfNull(file, nameof(file));
            ArgumentNullException.ThrowIfNull(docHeaderInfo, nameof(docHeaderInfo));

            // An explicit context wins over the user's own context, but only when the header does
            // not already carry one.
            if (docHeaderInfo.ApiContext == null)
            {
                docHeaderInfo.ApiContext = context ?? user?.ApiContext;
            }

            var result = new List<DocumentDataModel>();

			// Если имя не указано, берем из file.File.Name
			if (string.IsNullOrWhiteSpace(docHeaderInfo.Name))
			{
				// The stored file name is used only when it is not blank.
				if (!string.IsNullOrWhiteSpace(file.File?.Name))
				{
					docHeaderInfo.Name = file.File.Name;
				}
			}

            // ValidateUpload may rewrite docHeaderInfo.Name, so the name is copied onto the file
            // only after it returns.
            var dirId = ValidateUpload(user, docHeaderInfo, file.Stream?.Length ?? 0);

            // Если имя из запроса отличается от имени в файле, обновляем имя в file.File.Name
            if (!string.IsNullOrWhiteSpace(docHeaderInfo.Name))
            {
                // The validated name wins over the original file name.
                if (file.File != null)
                {
                    file.File.Name = docHeaderInfo.Name;
                }
            }

            _documentService.Upload(new UploadDocumentRequest
            {
                File = file,
                User = user,
                DirectoryId = dirId,
                Result = result,
                DocumentId = docHeaderInfo.DocumentId,
                // A document named by the caller (a new version, a WebDAV PUT over a file) takes the new content.
                Rules = ResolveUploadConflictRule(dirId, user, docHeaderInfo.AccessByLink, docHeaderInfo.DocumentId != null ? CopyRules.ContinueWithoutChange : CopyRules.Copy),
                RoleIds = docHeaderInfo?.RoleIds,
                UserIds = docHeaderInfo?.UserIds,
                AccessByLink = docHeaderInfo.AccessByLink,
                Device = docHeaderInfo.Device,
                ApiContext = docHeaderInfo.ApiContext,
                Checks = FileUploadChecks.All
            });

            // Flags are applied only for Disk users, through ApplyDlpFlags.
            ApplyDlpFlags(result, DlpScanActions.Upload, user);

            return result;
        }

        /// <summary>
        /// Callers limited to uploading can only add new files. An upload-only link, or a user with
        /// OnlyUpload but not Write on the folder, always gets Rename. Every other caller keeps the
        /// requested rule.
        /// </summary>
        public CopyRules ResolveUploadConflictRule(long directoryId, Contracts.Models.User user, LinkItem accessByLink, CopyRules requestedRule)
        {
            if (accessByLink != null)
            {
                return accessByLink.AccessType == AccessType.OnlyUpload
                    ? CopyRules.Rename
                    : requestedRule;
            }

            if (user != null &&
                !_directoryService.HasRightsToDirectory(directoryId, user, AccessType.Write) &&
                _directoryService.HasRightsToDirectory(directoryId, user, AccessType.OnlyUpload))
            {
                return CopyRules.Rename;
            }

            return requestedRule;
        }

        /// <summary>
        /// Works out the target folder and checks that the caller may upload there, then validates
        /// the name and directory quotas. It returns the folder id, and docHeaderInfo.Name may be
        /// rewritten along the way.
        /// </summary>
        public long ValidateUpload(Contracts.Models.User user, DocumentUploadInfo docHeaderInfo, long size)
        {
            ArgumentNullException.ThrowIfNull(docHeaderInfo, nameof(docHeaderInfo));

            // A signed-in user without a link only has the folder filled from its type. The
            // link-based checks run for anonymous callers and for any request that carries a link.
            if (user != null && docHeaderInfo.AccessByLink == null)
            {
                FillDirectoryByType(user, docHeaderInfo);
                if (docHeaderInfo.AccessByLink != null && docHeaderInfo.Directories == null && docHeaderInfo.AccessByLink.EntityType == EntityTypes.Folder)
                {
                    docHeaderInfo.Directories = docHeaderInfo.AccessByLink.EntityId.ToItemArray();
                }
            }
            else
            {
                if (docHeaderInfo.AccessByLink == null)
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, "Does not have access");
                }

                // A folder link with no explicit target uploads into the linked folder.
                if (docHeaderInfo.Directories == null && docHeaderInfo.AccessByLink.EntityType == EntityTypes.Folder)
                {
                    docHeaderInfo.Directories = docHeaderInfo.AccessByLink.EntityId.ToItemArray();
                }

                if (docHeaderInfo.Directories == null && docHeaderInfo.AccessByLink.EntityType == EntityTypes.Document)
                {
                    // A document link with no explicit target uploads into the document's folder,
                    // after CanUpload checks the link against that document.
                    var doc = _documentService.GetDocuments([docHeaderInfo.AccessByLink.EntityId]).FirstOrDefault();
                    if (doc == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, $"Document not found by id {docHeaderInfo.AccessByLink.EntityId}");
                    }
                    docHeaderInfo.Directories = new[] { doc.DirectoryId };
                    var haveRight = CanUpload(docHeaderInfo, doc);
                    if (!haveRight)
                    {
                        throw new ApiException(ApiStatusCode.NotAcceptable, "Can not access by link " + docHeaderInfo.AccessByLink.Uid);
                    }
                }
                else
                {
                    // An explicit target, or a folder target filled above, is checked against the
                    // link with the folder form of CanUpload.
                    var directoryId = docHeaderInfo.Directories?.FirstOrDefault();
                    if (directoryId == null)
                    {
                        throw new ApiException(ApiStatusCode.NotFound, "Directory not found " + docHeaderInfo.AccessByLink.Uid);
                    }

                    var haveRight = CanUpload(docHeaderInfo, directoryId.Value);
                    if (!haveRight)
                    {
                        throw new ApiException(ApiStatusCode.NotAcceptable, "Can not access by link " + docHeaderInfo.AccessByLink.Uid);
                    }
                }
            }

            // Validate on the header picks the final folder id. That folder must exist, or
            // BadRequest is returned.
            var dirId = docHeaderInfo.Validate();
            var dir = _directoryRepository.GetByIds([dirId]).FirstOrDefault();
            if (dir == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, $"Directory not found {dirId}");
            }

            docHeaderInfo.Name = ValidateFileNameEarly(new ValidateFileNameRequest
            {
                User = user,
                DirectoryId = dirId,
                Directory = dir,
                FileName = docHeaderInfo.Name,
                Checks = FileUploadChecksExtensions.WithTargetDirectoryQuotaOnly(
                    FileUploadChecks.All,
                    docHeaderInfo.AccessByLink != null && docHeaderInfo.AccessByLink.AccessType == AccessType.OnlyUpload),
                ApiContext = docHeaderInfo.ApiContext
            });

            // Upload-only links count the size against the target folder's quota only.
            var check = _quotaValidateService.CheckDirectoryQuotas(new CheckDirectoryQuotaRequest
            {
                User = user,
                Directory = dir,
                Size = size,
                UseOnlyTargetDirectoryQuota = docHeaderInfo.AccessByLink != null && docHeaderInfo.AccessByLink.AccessType == AccessType.OnlyUpload
            });

            if (!check.Success)
            {
                // The error payload names the limit that failed, with its entity type in lower
                // case, and the name of the limited entity.
                throw new ApiException(ApiStatusCode.ErrorUserLimit, check.Message, new
                {
                    Error = check.EntityType?.ToString().ToLowerInvariantLocal(),
                    Name = check.Name
                });
            }

            return dirId;
        }

        /// <summary>
        /// Returns the name the file-group guard allows, which callers must use in place of their
        /// input.
        /// </summary>
        public string ValidateFileNameEarly(ValidateFileNameRequest request)
        {
            return FileGroupValidationGuard.EnsureFileNameAllowed(_fileGroupValidationService, request);
        }

        /// <summary>
        /// Without a file-group validation service every extension is allowed, so an empty list is
        /// returned.
        /// </summary>
        public List<string> GetForbiddenUploadExtensions(Contracts.Models.User user, long directoryId, IEnumerable<string> fileNames)
        {
            return _fileGroupValidationService?.GetForbiddenExtensions(new ValidateFileNameRequest
            {
                User = user,
                DirectoryId = directoryId
            }, fileNames) ?? [];
        }

        /// <summary>
        /// Null or blank names are returned unchanged instead of being passed to the normaliser.
        /// </summary>
        private static string NormalizeFileNameSafe(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }

            return FileGroupNameHelper.NormalizeFileName(fileName);
        }

        /// <summary>
        /// Decides whether an access link lets the caller upload into dirId.
        /// </summary>
        private bool CanUpload(DocumentUploadInfo docHeaderInfo, long dirId)
        {
            if (docHeaderInfo.AccessByLink == null)
            {
                return false;
            }

            // The link's own access holds only in the folder it was given for (for a document link, the document's
            // folder) and, for a folder link, in the folders below it.
            var link = docHeaderInfo.AccessByLink;
            // Directory and DocVault links scope to their own id, and document links scope to the
            // document's folder. Other link types have no scope, so only the directory-service
            // checks at the end can allow them.
            var linkDirectoryId = link.EntityType switch
            {
                EntityTypes.Directory or EntityTypes.DocVault => link.EntityId,
                EntityTypes.Document => _documentService.GetDocuments([link.EntityId]).FirstOrDefault()?.DirectoryId,
                _ => null
            };
            // Only Directory links extend to subfolders; for example a link on folder 10 covers
            // folder 12 when 12 is below 10.
            var inLinkScope = linkDirectoryId == dirId || (link.EntityType == EntityTypes.Directory && _directoryService.IsChild(link.EntityId, dirId));

            if (docHeaderInfo.AccessByLink.AccessType == AccessType.OnlyUpload && inLinkScope)
            {
                return true;
            }

            if (docHeaderInfo.AccessByLink.AccessType >= AccessType.Write && inLinkScope)
            {
                return true;
            }

            // Outside the scope, or with a weaker access type, the directory service checks the
            // link's rights on the folder, first for Write and then for OnlyUpload.
            if (_directoryService.HasRightToDirectory(docHeaderInfo.AccessByLink, dirId, AccessType.Write))
            {
                return true;
            }

            if (_directoryService.HasRightToDirectory(docHeaderInfo.AccessByLink, dirId, AccessType.OnlyUpload))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The document form of the check. An upload-only link or one with Write or higher passes
        /// at once, without the scope test used for folders. Other links need Write or OnlyUpload
        /// on the document.
        /// </summary>
        private bool CanUpload(DocumentUploadInfo docHeaderInfo, DocumentInfo document)
        {
            if (docHeaderInfo.AccessByLink == null)
            {
                return false;
            }

            if (docHeaderInfo.AccessByLink.AccessType == AccessType.OnlyUpload)
            {
                return true;
            }

            if (docHeaderInfo.AccessByLink.AccessType >= AccessType.Write)
            {
                return true;
            }

            if (_documentService.HasRightDocument(docHeaderInfo.AccessByLink, document, AccessType.Write))
            {
                return true;
            }

            if (_documentService.HasRightDocument(docHeaderInfo.AccessByLink, document, AccessType.OnlyUpload))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the target folder for the whole batch and checks Write once. Each file is then
        /// uploaded separately, so one failure stops the rest of the batch.
        /// </summary>
        public List<DocumentDataModel> Upload(IFormFileCollection files, Contracts.Models.User user, DocumentUploadInfo docHeaderInfo)
        {
            var result = new List<DocumentDataModel>();
            var directoryId = files.Validate(docHeaderInfo);
            CheckAccessToDirectory(directoryId, AccessType.Write, user);

            foreach (var file in files)
            {
                result.AddRange(Upload(file, user, docHeaderInfo));
            }

            ApplyDlpFlags(result, DlpScanActions.Upload, user);

            return result;
        }

        /// <summary>
        /// Throws when the trash check reports the document as unavailable to this user.
        /// </summary>
        private void EnsureGlobalTrashDownloadAllowed(DocumentInfo doc, Contracts.Models.User user)
        {
            var unavailableTargetIds = _documentService.GetGlobalTrashDocumentIdsUnavailableToUser(user, [doc]);
            if (unavailableTargetIds.Count > 0)
            {
                throw new ApiException(
                    ApiStatusCode.NotAcceptable,
                    51006,
                    "Нет прав на скачивание документа.");
            }
        }

        /// <summary>
        /// Follows shortcut chains to the real document. A shortcut's FileId holds its target
        /// document id, and each hop is checked against the trash rules.
        /// </summary>
        private DocumentInfo GetDownloadDocument(DocumentInfo doc, Contracts.Models.User user)
        {
            var visitedIds = new HashSet<long>();

            while (true)
            {
                // A missing target or a repeated id ends the walk. For example, A pointing to B
                // pointing back to A fails on the second visit of A.
                if (doc == null || !visitedIds.Add(doc.Id))
                {
                    throw new ApiException(
                        ApiStatusCode.NotAcceptable,
                        51006,
                        "Не удалось проверить целевой документ ярлыка.");
                }

                EnsureGlobalTrashDownloadAllowed(doc, user);

                // App and page shortcuts point at nothing downloadable, so they are rejected
                // rather than followed.
                if (doc.Type is DocumentType.App or DocumentType.PageLabel)
                {
                    throw new ApiException(
                        ApiStatusCode.NotAcceptable,
                        51006,
                        "Этот ярлык не содержит скачиваемого документа.");
                }

                if (doc.Type != DocumentType.Label)
                {
                    return doc;
                }

                doc = _documentRepository.GetShort([doc.FileId]).FirstOrDefault();
            }
        }

        /// <summary>
        /// Loads the document and returns it only when the link or the user grants the requested
        /// access. It never returns null.
        /// </summary>
        private DocumentInfo CheckAccessToFile(long id, Contracts.Models.User user, LinkItem link, AccessType type)
        {
            var document = _documentRepository.GetShort(new List<long>(1) { id }).FirstOrDefault();
            if (document == null)
            {
                throw new ApiException(ApiStatusCode.NotFound, "Document not found");
            }

            // For downloads, the checks below run against the resolved target, not the shortcut
            // itself.
            if (type == AccessType.Download)
            {
                document = GetDownloadDocument(document, user);
            }
            else if (document.Type.IsLabel())
            {
                return document;
            }

            // A link counts only when it grants the access type and is not bound to a non-latest
            // version. Such version-bound links must pass through the user's rights.
            if (link != null && _documentService.HasRightDocument(link, document, type) &&
                link.LifeTime != LinkLifeTimeType.NotLastVersionOfDocument)
            {
                return document;
            }

            // Without a valid link, the user's own rights decide. A null user always ends in
            // NotAcceptable.
            if (user != null)
            {
                var ids = _documentService.HasRightsToDocuments(user, type, new List<long>(1) { document.Id });
                if (ids.Contains(document.Id))
                {
                    return document;
                }
            }

            throw new ApiException(ApiStatusCode.NotAcceptable, "Please check your access rights for directory");
        }

        private void CheckAccessToDirectory(long directoryId, AccessType type, Contracts.Models.User user)
        {
            if (!_directoryService.HasRightsToDirectory(directoryId, user, type))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, "Please check your access rights for directory");
            }
        }

        /// <summary>
        /// Builds a private, stored file from a form file. Its name is HTML-decoded, and anonymous
        /// uploads are owned by -1.
        /// </summary>
        private static FileResult GetFileResult(IFormFile file, FileAccessModifier modifier, Contracts.Models.User user)
        {
            var fileName = WebUtility.HtmlDecode(file.FileName);
            return new FileResult
            {
                File = new FileDataModel
                {
                    Name = fileName,
                    MimeType = file.ContentType,
                    OwnerId = user?.Id ?? -1,
                    Size = file.Length,
                    Description = fileName,
                    AccessModifier = modifier,
                    Status = FileStatus.Stored
                },
                Stream = file.OpenReadStream()
            };
        }

    }
}

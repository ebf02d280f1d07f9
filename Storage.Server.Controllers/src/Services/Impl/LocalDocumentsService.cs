/*
 * Serves the document endpoints of the storage API from a service class instead of a controller,
 * building MVC action results through private helpers. Each public method takes the caller from
 * the passed User or from the LocalClaimsPrincipal in the current HttpContext. It checks input,
 * rights or shared-link access, then hands the work to the document, link, upload, monitoring and
 * editor-save services and wraps their result. Shared state is small: a short-lived delete-marker
 * cache that suppresses repeated deletes, a directory-listing cache that write operations clear,
 * and a ModelStateDictionary passed to multipart parsing. For password-protected shared links,
 * ValidateAccess writes a validated cookie that EditRights later reads. EditRights and
 * GetEditRightsById issue editor links to the Document Server, and UploadCallback verifies its
 * callback token before saving versions or closing editing sessions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using FileStorage.Contracts.Rest.Impl;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using FileResult = Storage.Server.Services.Files.Entities.FileResult;
using Storage.Server.Services.FileGroups.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Dlp;

namespace Storage.Server.Controllers.Services.Impl
{
    /// <summary>
    /// Reaches the current request only through IHttpContextAccessor, so every member that touches
    /// Request, Response or the principal must run while an HTTP request is in progress. Apart from
    /// the injected services, the only per-instance state is the ModelState dictionary.
    /// </summary>
    public class LocalDocumentsService : ILocalDocumentsService
    {
        /// <summary>
        /// Names shared by the upload endpoints. UidName is the query key used as the last fallback
        /// source of a shared-link uid. FileSizeName and FileOffsetName are request header names
        /// read by UploadPartial.
        /// </summary>
        private const string UidName = "uid";
        private const string FileSizeName = "FileSize";
        private const string FileOffsetName = "FileOffset";
        private readonly ILocalDocumentService _localDocumentService;
        private readonly ILinkService _linkService;
        private readonly Storage.Server.Dal.Auth.IUserRepository _userRepository;
        private readonly IDocumentService _documentService;
        private readonly Storage.Server.Common.IMessageSettingsService _messageSettingsService;
        private readonly Storage.Server.Dal.Files.ILinkItemRepository _linkItemRepository;
        private readonly ILogger _logger;
        /// <summary>
        /// Short-lived markers keyed "doc_{id}" that Delete uses to skip ids it has already
        /// scheduled for deletion a moment earlier.
        /// </summary>
        private readonly ICache<string, string> _cacheDelete;
        private readonly Storage.Server.Services.UserActions.IUserActionService _actionService;
        private readonly Storage.Server.Contracts.V2.IDeviceManager _deviceManager;
        /// <summary>
        /// Stores uploaded chunks under a pair of keys: the device uid from GetOrAddDevice and the
        /// client's FileSession value. GetPartialSize and UploadPartial must therefore resolve the
        /// same device uid for one session.
        /// </summary>
        private readonly DocumentPartialUploadService _documentPartialUploadService;
        /// <summary>
        /// Directory listing cache. ClearCache empties all of it after Delete, DeleteVersions,
        /// Restore, Create, Move and both label methods, so later listings are rebuilt from
        /// storage.
        /// </summary>
        private readonly ICache<string, List<DocumentDirectoryDataModel>> _cache;
        private readonly IConvertFileService _convertFileService;
        private readonly ISharedLinkAccessService _sharedLinkAccessService;
        private readonly IJwtManager _jwtManager;
        private readonly Storage.Server.Services.Documents.IDocumentMonitoringService _documentMonitoring;
        private readonly Storage.Server.Services.Documents.IDirectoryService _directoryService;
        private readonly IDocumentEditorSaveService _documentEditorSaveService;
        private readonly IHttpContextAccessor _httpContextAccessor;

        /// <summary>
        /// Passed to Request.Multipart and Request.MultipartSecond as the model-state sink; nothing
        /// in this class reads it back afterwards.
        /// </summary>
        private ModelStateDictionary ModelState { get; } = new ModelStateDictionary();

        public LocalDocumentsService(ILocalDocumentService localDocumentService,
            ILinkService linkService,
            Storage.Server.Dal.Auth.IUserRepository userRepository,
            IDocumentService documentService,
            Storage.Server.Common.IMessageSettingsService messageSettingsService,
            Storage.Server.Dal.Files.ILinkItemRepository linkItemRepository,
            ILogger<LocalDocumentsService> logger,
            ICache<string, string> cacheDelete,
            Storage.Server.Services.UserActions.IUserActionService actionService,
            Storage.Server.Contracts.V2.IDeviceManager deviceManager,
            DocumentPartialUploadService documentPartialUploadService,
            ICache<string, List<DocumentDirectoryDataModel>> cache,
            IConvertFileService convertFileService,
            ISharedLinkAccessService sharedLinkAccessService,
            IJwtManager jwtManager,
            Storage.Server.Services.Documents.IDocumentMonitoringService documentMonitoring,
            Storage.Server.Services.Documents.IDirectoryService directoryService,
            IDocumentEditorSaveService documentEditorSaveService,
            IHttpContextAccessor httpContextAccessor)
        {
            _localDocumentService = localDocumentService;
            _linkService = linkService;
            _userRepository = userRepository;
            _documentService = documentService;
            _messageSettingsService = messageSettingsService;
            _linkItemRepository = linkItemRepository;
            _logger = logger;
            _cacheDelete = cacheDelete;
            _actionService = actionService;
            _deviceManager = deviceManager;
            _documentPartialUploadService = documentPartialUploadService;
            _cache = cache;
            _convertFileService = convertFileService;
            _sharedLinkAccessService = sharedLinkAccessService;
            _jwtManager = jwtManager;
            _documentMonitoring = documentMonitoring;
            _directoryService = directoryService;
            _documentEditorSaveService = documentEditorSaveService;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Each property reads the accessor again on every access, so the values always reflect the
        /// request that is running when they are evaluated.
        /// </summary>
        private HttpContext Http => _httpContextAccessor.HttpContext;
        private HttpRequest Request => Http.Request;
        private HttpResponse Response => Http.Response;

        /// <summary>
        /// CurrentIdentity, CurrentUser and UserId return null when the principal is not a
        /// LocalClaimsPrincipal or carries no UserIdentity. Methods that write CurrentIdentity.User
        /// directly depend on an authenticated principal being present.
        /// </summary>
        private LocalClaimsPrincipal LocalClaimsPrincipal => Http.User as LocalClaimsPrincipal;

        private UserIdentity CurrentIdentity => LocalClaimsPrincipal?.CurrentIdentity as UserIdentity;

        private User CurrentUser => CurrentIdentity?.User;

        private long? UserId => CurrentIdentity?.User?.Id;
        
        /// <summary>
        /// Takes the ApiContext of the explicit user if one is given, otherwise that of the
        /// request's user, and falls back to the context built from the request when neither has
        /// one. For example, an anonymous shared-link call gets Request.GetApiContext().
        /// </summary>
        private ApiContext GetApiContext(User currentUser = null)
        {
            return (currentUser ?? CurrentUser)?.ApiContext ?? Request.GetApiContext();
        }

        /// <summary>
        /// Returns the device-uid cookie if the request already carries one. Otherwise it makes a
        /// new GUID and adds it as a cookie for the given domain, so the next request from the same
        /// client presents the same id.
        /// </summary>
        private string AddDeviceUid(string domain)
        {
            var deviceUid = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
            if (string.IsNullOrEmpty(deviceUid))
            {
                deviceUid = Guid.NewGuid().ToString();
                Response.AddDeviceCookie(Request, domain, deviceUid, true);
            }

            return deviceUid;
        }

        /// <summary>
        /// Looks for the device id in the cookie first, then in a request header with the same name
        /// (for clients that do not keep cookies), and only then creates a new one. The value keys
        /// the partial-upload storage, so it must be stable across chunks.
        /// </summary>
        private string GetOrAddDevice()
        {
            string deviceUid;
            if (Request.Cookies.ContainsKey(TokenResponseExtension.NameDeviceUidCookie))
            {
                deviceUid = Request.Cookies[TokenResponseExtension.NameDeviceUidCookie];
            }
            else
            {
                deviceUid = Request.Headers[TokenResponseExtension.NameDeviceUidCookie];
                if (string.IsNullOrWhiteSpace(deviceUid))
                {
                    deviceUid = Guid.NewGuid().ToString();
                    // AddDeviceUid looks at the cookie again, finds none, and issues a new
                    // identifier scoped to the request's host name.
                    deviceUid = AddDeviceUid(Request.Host.Host);
                }
            }
            return deviceUid;
        }

        /// <summary>
        /// Adds the shared Content-Security-Policy value to the response. Both Download branches
        /// call it once, after the file result has been built.
        /// </summary>
        private void AddSecurePolicy()
        {
            Response.Headers.Add("Content-Security-Policy", BaseController.SecurePolicyValue);
        }

        /// <summary>
        /// These mirror the ControllerBase helpers so the endpoint bodies read like controller
        /// actions while returning plain result objects.
        /// </summary>
        private IActionResult Ok()
        {
            return new OkResult();
        }
        private IActionResult Ok(object value)
        {
            return new OkObjectResult(value);
        }
        private IActionResult BadRequest()
        {
            return new BadRequestResult();
        }
        private IActionResult BadRequest(object value)
        {
            return new BadRequestObjectResult(value);
        }
        private IActionResult NotFound()
        {
            return new NotFoundResult();
        }
        private IActionResult NotFound(object value)
        {
            return new NotFoundObjectResult(value);
        }
        private IActionResult StatusCode(int statusCode)
        {
            return new StatusCodeResult(statusCode);
        }
        private IActionResult StatusCode(int statusCode, object value)
        {
            return new ObjectResult(value)
            {
                StatusCode = statusCode
            };
        }

        /// <summary>
        /// Looks up through the local document service on behalf of the identity's user from the
        /// request context.
        /// </summary>
        public IActionResult Get([FromBody] DocumentRequestModel request, User currentUser = null)
        {
            return Ok(_localDocumentService.Get(request, CurrentIdentity.User));
            
        }

        public IActionResult GetPath(long id, User currentUser = null)
        {
            var result = _localDocumentService.GetPath(id, CurrentIdentity.User);
            return Ok(result);
        }

        /// <summary>
        /// The service overload takes the file id first and the directory id second, so the
        /// arguments appear in the opposite order to this method's parameters.
        /// </summary>
        public IActionResult GetDocPath(long dirId, long fileId, User currentUser = null)
        {
            var result = _localDocumentService.GetPath(fileId, dirId, CurrentIdentity.User);
            return Ok(result);
        }

        public IActionResult Get(long id, User currentUser = null)
        {
            var item = _localDocumentService.Get(id, CurrentIdentity.User);
            return Ok(item);
        }

        /// <summary>
        /// Turns a legacy id into the current document id. It answers with an HTML page that
        /// redirects to doc.html on the configured site URL, instead of an HTTP redirect status.
        /// </summary>
        public IActionResult OldLink(long id, User currentUser = null)
        {
            var documentId = _localDocumentService.GetOldLink(id, CurrentIdentity.User);
            // When no SiteUrl setting exists, the host of the incoming request, as a URI
            // component, is used as the base.
            var mainUrl = _messageSettingsService.GetDefault(Storage.Server.Common.MessageKeys.SiteUrl, Request.Host.ToUriComponent());
            return new ContentResult
            {
                Content = RedirectHelper.BuildRedirectHtml(mainUrl + $"/doc.html?id={documentId}"), 
                ContentType = "text/html",
                StatusCode = 200
            };
        }

        /// <summary>
        /// Any access level counts here: asking with AccessType.None returns the ids the user can
        /// see, and an empty result means no rights at all. Offset and count go straight to
        /// GetMainVersions.
        /// </summary>
        public IActionResult GetVersions(long id, long? fileId = null, int? offset = 0, int? count = 0)
        {
            var currentUser = CurrentIdentity.User;
            var listAccess = _documentService.HasRightsToDocuments(currentUser, AccessType.None, new List<long> { id });
            // FastAny only tests that the list is non-empty; since only this one id was asked
            // about, a non-empty list means access to it.
            if (!listAccess.FastAny())
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, (int)Storage.Server.Common.Consts.MessagesCode.NoRights, "NoRights");

            var result = _documentService.GetMainVersions(id, fileId, offset, count);
            return Ok(result);
        }

        public IActionResult GetEditorHistory(long id, int offset = 0, int count = 100)
        {
            var result = _documentService.GetEditorHistory(id, CurrentIdentity.User, offset, count);
            return Ok(result);
        }

        /// <summary>
        /// Builds the payload the editor needs to show one history version. It includes a fresh
        /// link URL for the version, and for the previous version and the changes file when they
        /// exist, then signs the whole dictionary as a JWT.
        /// </summary>
        public IActionResult GetEditorHistoryData(long id, long versionId)
        {
            var currentUser = CurrentIdentity.User;
            var version = _documentService.GetEditorHistoryVersion(id, versionId, currentUser);
            var result = new Dictionary<string, object>
            {
                { "fileType", version.FileType },
                { "key", version.Key },
                { "url", CreateEditorVersionUrl(id, version.VersionId, currentUser) },
                { "version", version.Version },
                { "versionId", version.VersionId }
            };
            // The previous-version block and changesUrl are added only when a previous version
            // exists, so a changes file with no previous version is not exposed.
            if (version.Previous != null)
            {
                result["previous"] = new Dictionary<string, object>
                {
                    { "fileType", version.Previous.FileType },
                    { "key", version.Previous.Key },
                    { "url", CreateEditorVersionUrl(id, version.Previous.VersionId, currentUser) }
                };
                if (version.ChangesFileId.HasValue)
                {
                    result["changesUrl"] = CreateEditorVersionUrl(id, version.ChangesFileId.Value, currentUser);
                }
            }

            // Encode runs after every other key has been added, so the token covers fileType, key,
            // url, version, versionId and any previous or changesUrl entries, but not itself.
            result["token"] = _jwtManager.Encode(result);
            return Ok(result);
        }

        /// <summary>
        /// Needs a positive directory id, a non-null name list of at most 10000 entries, and Write
        /// rights on the directory before asking which of the names have extensions that may not be
        /// uploaded there.
        /// </summary>
        public IActionResult ForbiddenExtensions([FromBody] ForbiddenUploadExtensionsRequest request, User currentUser = null)
        {
            // For example, DirectoryId 0 or a list of 10001 names is rejected with BadRequest
            // before any rights lookup.
            if (request?.FileNames == null || request.DirectoryId <= 0 || request.FileNames.Count > 10000)
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, "Invalid request");
            }

            if (!_directoryService.HasRightsToDirectory(request.DirectoryId, currentUser, AccessType.Write))
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, (int)Storage.Server.Common.Consts.MessagesCode.NoRights, "NoRights");
            }

            var forbidden = _localDocumentService.GetForbiddenUploadExtensions(currentUser, request.DirectoryId, request.FileNames);
            return Ok(new { result = forbidden });
        }

        /// <summary>
        /// All three ids must be positive. ExpectedCurrentFileId is passed unchanged to
        /// RestoreVersion together with the document and version ids.
        /// </summary>
        public IActionResult RestoreVersion([FromBody] RestoreDocumentVersionRequest request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            if (request.DocumentId <= 0 || request.VersionId <= 0 || request.ExpectedCurrentFileId <= 0)
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, "Некорректные параметры восстановления версии");

            var result = _documentService.RestoreVersion(request.DocumentId, request.VersionId, request.ExpectedCurrentFileId, CurrentIdentity.User);
            return Ok(result);
        }

        /// <summary>
        /// Creates a stored link to one file version of the document, with an expiry four hours
        /// after creation. It returns the link's internal URL, which the editor uses to fetch that
        /// version's content.
        /// </summary>
        private string CreateEditorVersionUrl(long documentId, long fileId, User user)
        {
            var link = _linkService.Save(new LinkItem
            {
                EntityId = documentId,
                EntityType = Storage.Server.Contracts.EntityTypes.Document,
                AccessType = AccessType.None,
                LifeTime = LinkLifeTimeType.GetKeyFive,
                UserId = user.Id,
                Version = fileId,
                Uid = Guid.NewGuid().ToString(),
                ExpirationDate = DateTime.UtcNow.AddHours(4)
            }, user);

            // GetMapLink turns the saved link into its URL forms; only InternalUrl is used here.
            return _linkService.GetMapLink(link).InternalUrl;
        }

        public IActionResult Search(string text, long? directoryId = default, SearchField field = SearchField.All, User currentUser = null)
        {
            var results = _localDocumentService.Search(text, CurrentIdentity.User, directoryId, field);
            return Ok(results);
        }

        public IActionResult Read(long id, User currentUser = null)
        {
            var result = _localDocumentService.Read(id, CurrentIdentity.User);
            return Ok(result);
        }

        /// <summary>
        /// Items are handled one by one. If an item fails validation or sharing, the exception ends
        /// the loop, and items handled before it stay shared.
        /// </summary>
        public IActionResult ShareBulk([FromBody] MassOperationRequest[] request, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest();
            }

            foreach (var modelRequest in request)
            {
                ShareMethod(modelRequest);
            }

            return Ok(true);
        }

        /// <summary>
        /// The user argument is written into the request object before it goes to SaveAction, so
        /// any user sent by the client is overwritten.
        /// </summary>
        public IActionResult SaveAction([FromBody] DocumentServerActionRequest request, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest();
            }
            request.User = currentUser;

            var result = _documentService.SaveAction(request);
            return Ok(result);
        }

        public IActionResult Share([FromBody] MassOperationRequest request, User currentUser = null)
        {
            ShareMethod(request);
            return Ok(true);
        }

        /// <summary>
        /// Download checks use a separate status lookup. For the other actions, the customer id is
        /// sent only for DocumentCopy, and the source module comes from the user's ApiContext.
        /// </summary>
        public IActionResult CheckFileNeedScan([FromBody] FileDlpScanRequest request, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest();
            }

            int? customerId;
            if (request.Action == DlpScanActions.Download)
            {
                var downloadResult = _documentService.GetFileDownloadScanStatus(request, currentUser);
                return Ok(downloadResult);
            }

            // For example, an action other than Download or DocumentCopy sends a null customer id,
            // so the scan decision ignores the user's customer.
            customerId = request.Action == DlpScanActions.DocumentCopy ? currentUser?.CustomerId : null;
            var sourceModule = currentUser?.ApiContext?.Module;
            var result = _documentService.CheckFileNeedScan(
                request.DocumentId,
                request.FileId,
                request.DirectoryId,
                customerId,
                request.Action,
                sourceModule);
            return Ok(result);
        }

        /// <summary>
        /// Needs an action other than None and at least one non-empty id list before the batch
        /// decision is handed on.
        /// </summary>
        public IActionResult CheckBatchNeedScan([FromBody] BatchDlpScanRequest request, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest("Запрос не может быть пустым");
            }

            if (request.Action == DlpScanActions.None)
            {
                return BadRequest("Не задано действие для DLP-проверки.");
            }

            // For example, DocumentIds empty, FileIds null and DirectoryIds containing one id
            // passes, because one list has an element; all three null or empty is rejected.
            if (!(request.DocumentIds?.Count > 0) && !(request.FileIds?.Count > 0) && !(request.DirectoryIds?.Count > 0))
            {
                return BadRequest("Не заданы элементы для DLP-проверки.");
            }

            var result = _documentService.CheckBatchNeedScan(request, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Validation always runs before the request is mapped, so BuildShareEntityRequest can read
        /// Ids and AccessType.Value without null checks.
        /// </summary>
        private void ShareMethod(MassOperationRequest request)
        {
            ValidateShare(request);
            MapAndSaveShare(request);
        }

        /// <summary>
        /// Shared by share and unshare. It throws ApiException with BadRequest instead of returning
        /// a result, which also aborts a bulk loop.
        /// </summary>
        private static void ValidateShare(MassOperationRequest request)
        {
            if (request == null)
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, "Request can not be empty");
            }

            if (request.Ids == null)
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, "Ids can not be empty");
            }

            // Either target list alone is enough; only both being null is rejected.
            if (request.ToUserIds == null && request.ToRoleIds == null)
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, "ToUserIds or ToRoleIds can not be empty");
            }

            if (!request.AccessType.HasValue)
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, "AccessType can not be empty");
            }
        }

        private void MapAndSaveShare(MassOperationRequest request)
        {
            var req = BuildShareEntityRequest(request);
            _documentService.ShareEntityWithDlp(req);
        }

        /// <summary>
        /// Notify is forced on whenever the access type's numeric value is greater than that of
        /// AccessType.None, so granting any real access notifies the recipients even when the
        /// client sent Notify false. A null Recursive becomes false.
        /// </summary>
        private ShareEntityRequest BuildShareEntityRequest(MassOperationRequest request)
        {
            return new ShareEntityRequest
            {
                User = CurrentUser,
                Ids = request.Ids.ToList(),
                UserIds = request.ToUserIds,
                EntityType = Storage.Server.Contracts.EntityTypes.Document,
                Type = request.AccessType.Value,
                RoleIds = request.ToRoleIds,
                Notify = request.Notify || (int)request.AccessType.Value > (int)AccessType.None,
                ApiContext = GetApiContext(),
                Recursive = request.Recursive.GetValueOrDefault()
            };
        }

        /// <summary>
        /// Same per-item pattern as ShareBulk: an exception on one item stops the remaining items,
        /// and earlier items stay unshared.
        /// </summary>
        public IActionResult UnShareBulk([FromBody] MassOperationRequest[] request, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest();
            }
            foreach (var modelRequest in request)
            {
                UnShareMethod(modelRequest);
            }
            return Ok();
        }

        public IActionResult UnShare([FromBody] MassOperationRequest request, User currentUser = null)
        {
            UnShareMethod(request);
            return Ok();
        }

        /// <summary>
        /// Unlike sharing, the request sent on has no access type or recursive flag, and Notify is
        /// passed exactly as the client sent it.
        /// </summary>
        private void UnShareMethod(MassOperationRequest request)
        {
            ValidateShare(request);
            var req = new ShareEntityRequest
            {
                User = CurrentUser,
                Ids = request.Ids.ToList(),
                UserIds = request.ToUserIds,
                Notify = request.Notify,
                RoleIds = request.ToRoleIds,
                EntityType = Storage.Server.Contracts.EntityTypes.Document,
                ApiContext = GetApiContext()
            };
            _documentService.UnShareEntity(req);
        }

        public IActionResult GetShares(User currentUser = null)
        {
            var result = _localDocumentService.GetShares(currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Wraps a single id into the bulk form, so it follows the same delete-marker rules.
        /// </summary>
        public IActionResult Delete(long id, User currentUser = null)
        {
            return Delete(new MassOperationRequest {Ids = new[] {id}}, currentUser);
        }

        /// <summary>
        /// Removes ids that already have a live delete marker, unless IgnoreCache is set, and marks
        /// the rest. Repeated or concurrent delete calls for the same document within the marker
        /// lifetime are therefore dropped before they reach DeleteDocument.
        /// </summary>
        public IActionResult Delete([FromBody] MassOperationRequest request, User currentUser = null)
        {
            if (request?.Ids == null)
            {
                return BadRequest();
            }

            var ids = new List<long>();
            foreach (var id in request.Ids)
            {
                // For example, Ids [7, 7] without IgnoreCache: the first 7 is added and marked
                // "doc_7", and the second sees the marker and is skipped. With IgnoreCache both
                // are kept.
                var key = $"doc_{id}";
                if (request.IgnoreCache || !_cacheDelete.IsExists(key))
                {
                    ids.Add(id);
                    // The value 5 is the lifetime argument of ICache.SetValue; its unit is defined
                    // by that cache.
                    _cacheDelete.SetValue(key, id.ToString(CultureInfo.InvariantCulture), 5);
                }
            }
            // When every id was filtered out, DeleteDocument receives an empty array.
            var result = _documentService.DeleteDocument(ids.ToArray(), currentUser);
            ClearCache();
            return Ok(result);
        }

        /// <summary>
        /// Deletes either the given file ids, or, when none are given, all but the newest
        /// KeepLastVersionCount versions. The document's current file is never allowed to be in the
        /// deletion set.
        /// </summary>
        public IActionResult DeleteVersions([FromBody] DocumentDeleteVersionModel request)
        {
            if (request == null)
                throw new ArgumentNullException(nameof(request));

            var documentId = request.DocumentId;
            var fileIds = request.FileIds;
            if (documentId == null) return BadRequest();
            if (fileIds == null)
            {
                if (request.KeepLastVersionCount == null)
                    return BadRequest(); 

                // Versions are ranked by descending FileId, taking a larger id as newer. For
                // example, file ids 10, 11, 12, 13 with KeepLastVersionCount 2 become 13, 12, 11,
                // 10, and skipping two leaves [11, 10] to delete.
                fileIds = _documentService
                    .GetVersions((long)documentId)
                    .OrderByDescending(x => x.FileId)
                    .Skip(request.KeepLastVersionCount.Value)
                    .Select(x => x.FileId)
                    .ToArray();
                // When the keep count covers every version, nothing is deleted and false is
                // returned without touching the caches.
                if (!fileIds.FastAny())
                    return Ok(false);
            }

            
            // GetDocuments returns the document with its current FileId, which is used to protect
            // the latest version.
            var lastVersion = _documentService.GetDocuments(new List<long> { (long)documentId}).FirstOrDefault();
            if (lastVersion == null)
                return BadRequest("document not found");
            // This applies to client-supplied ids as well; the whole request is rejected rather
            // than the current file being dropped from the set.
            if (fileIds.Contains(lastVersion.FileId))
                return BadRequest("the latest version is marked for deletion");

            var result = _documentService.DeleteVersionDocument(documentId, CurrentIdentity.User, fileIds);
            ClearCache();
            return Ok(result);
        }

        /// <summary>
        /// Clears the whole listing cache instead of single entries, because a write here can
        /// change the listings of several directories.
        /// </summary>
        private void ClearCache()
        {
            _cache.Clear();
        }

        public IActionResult GetShared(long id, User currentUser = null)
        {
            var result = _localDocumentService.GetSharedUsers(currentUser, id);
            return Ok(result);
        }

        /// <summary>
        /// A null ToDirectoryId is passed on unchanged; RestoreDocument decides where restored
        /// documents go in that case.
        /// </summary>
        public IActionResult Restore([FromBody] MassOperationRequest request, User currentUser = null)
        {
            if (request?.Ids == null)
            {
                return BadRequest("IDs is empty");
            }

            var result = _documentService.RestoreDocument(request.Ids, CurrentIdentity.User, request.ToDirectoryId);
            ClearCache();
            return Ok(result);
        }

        /// <summary>
        /// Only a null DirectoryId is rejected here; other checks are left to the local document
        /// service.
        /// </summary>
        public IActionResult Create([FromBody] Services.CreateDocumentRequest request, User currentUser = null)
        {
            if (request?.DirectoryId == null)
            {
                return BadRequest("DirectoryId is empty");
            }

            var result = _localDocumentService.Create(request, currentUser, GetApiContext());
            ClearCache();
            return Ok(result);
        }
        
        /// <summary>
        /// Both the ids and the target directory are required. The called service variant signals
        /// problems by throwing rather than through its result.
        /// </summary>
        public IActionResult Move([FromBody] MassOperationRequest request, User currentUser = null)
        {
            if (request?.Ids == null)
            {
                return BadRequest("Ids is empty");
            }

            // The null-conditional here is redundant after the check above, but harmless.
            if (request?.ToDirectoryId == null)
            {
                return BadRequest("ToDirectoryId is null");
            }

            var result = _documentService.MoveDocumentExceptionThrow(request.Ids, CurrentIdentity.User, request.ToDirectoryId);
            ClearCache();
            return Ok(result);
        }
        
        /// <summary>
        /// Runs the same checks as Move but only reports name conflicts in the target directory;
        /// nothing is moved and the cache stays as it is.
        /// </summary>
        public IActionResult Conflict([FromBody] MassOperationRequest request, User currentUser = null)
        {
            if (request?.Ids == null)
            {
                return BadRequest("Ids is empty");
            }

            if (request?.ToDirectoryId == null)
            {
                return BadRequest("ToDirectoryId is null");
            }

            var result = _documentService.CheckConflictDocument(request.Ids, CurrentIdentity.User, request.ToDirectoryId);
            return Ok(result);
        }

        /// <summary>
        /// Directory id 0 is rejected, but negative ids go on to the lookup.
        /// </summary>
        public IActionResult IsExists(string name, long directoryId, User currentUser = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                return BadRequest("name is empty");
            }
            if (directoryId==0)
            {
                return BadRequest("directoryId can not be zero");
            }
            var result = _documentService.IsExistsInDirectory(directoryId, name, CurrentIdentity.User);
            return Ok(result);
        }

        /// <summary>
        /// Wraps the id in an object with a single result field.
        /// </summary>
        public IActionResult GetIdByName(string name, long directoryId, User currentUser = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                return BadRequest("name is empty");
            }
            if (directoryId==0)
            {
                return BadRequest("directoryId can not be zero");
            }
            var documentId = _documentService.GetIdByName(directoryId, name, CurrentIdentity.User);
            return Ok(new {result = documentId});
        }

        /// <summary>
        /// Same zero check style: 0 is rejected and negative ids reach GetSizeByDocumentId.
        /// </summary>
        public IActionResult GetSizeByDocumentId(long documentId, User currentUser = null)
        {
            if (documentId == 0)
            {
                return BadRequest("documentId can not be zero");
            }

            var value = _documentService.GetSizeByDocumentId(documentId, currentUser);
            return Ok(new { result = value });
        }

        /// <summary>
        /// Ids of zero or below and null or empty names are rejected; name rules beyond that are
        /// left to RenameDocument.
        /// </summary>
        public IActionResult Rename(long id, string name, User currentUser = null)
        {
            if (id <= 0)
            {
                return BadRequest("Id can not be less than 0");
            }
            if (string.IsNullOrEmpty(name))
            {
                return BadRequest("Name can not be empty " + name);
            }

            var result = _documentService.RenameDocument(id, name, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Single-document copy through the bulk copy service; only the first copy is returned, or
        /// null if the service produced none.
        /// </summary>
        public IActionResult Copy(long id, long? directoryId = null, string name = null, long? fileId = null, User currentUser = null)
        {
            if (id <= 0)
            {
                return BadRequest("Id can not be 0");
            }
            var copy = _localDocumentService.Copy(new DocumentCopyRequest
            {
                DirectoryId = directoryId,
                Ids = new List<long> { id },
                FileId = fileId,
                Name = name,
                User = currentUser,
                ApiContext = GetApiContext()
            });
            return Ok(copy.FirstOrDefault());
        }

        /// <summary>
        /// Decides how far to trust a Document Server callback based on the
        /// files.docservice.callbackTokenMode setting, which defaults to "optional". "disabled"
        /// accepts the body as is. "required" rejects a missing or unverifiable token. Other modes
        /// log and accept when no token or no secret is present. With a verified payload, the
        /// callback request is rebuilt from the token instead of the body.
        /// </summary>
        private FileUploadCallbackRequest VerifyCallbackToken(FileUploadCallbackRequest request)
        {
            var rawMode = _messageSettingsService.GetDefault("files.docservice.callbackTokenMode", "optional");
            // The raw setting is normalized first, so only the normalized values "disabled" and
            // "required" are compared below.
            var mode = DocumentServerCallbackToken.NormalizeMode(rawMode);
            if (mode == "disabled")
            {
                return request;
            }

            var required = mode == "required";
            // A token in the body takes precedence; otherwise the bearer value of the
            // Authorization header is used.
            var jwtToken = string.IsNullOrWhiteSpace(request.Token)
                ? DocumentServerCallbackToken.GetBearerToken(Request.Headers["Authorization"].ToString())
                : request.Token;

            if (string.IsNullOrWhiteSpace(jwtToken))
            {
                if (required)
                {
                    throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.Forbidden, "Document server token is required");
                }

                _logger.LogWarning("UploadCallback without document server token, key {Key}", request.Key);
                return request;
            }

            string verifiedPayload;
            try
            {
                // Any decode failure, such as a bad signature or malformed token, becomes
                // Forbidden in every mode, because a token that was supplied must verify.
                verifiedPayload = _jwtManager.Decode(jwtToken);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "UploadCallback with invalid document server token, key {Key}", request.Key);
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.Forbidden, "Invalid document server token");
            }

            // Пустой секрет означает, что проверка подписи на данном контуре не сконфигурирована.
            if (string.IsNullOrEmpty(verifiedPayload))
            {
                if (required)
                {
                    throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.Forbidden, "Document server secret is not configured");
                }

                _logger.LogWarning("UploadCallback token is not verified: files.docservice.secret is empty, key {Key}", request.Key);
                return request;
            }

            // The verified payload replaces the whole request, so fields sent only in the unsigned
            // body are dropped. JSON that does not map to a callback request, or maps to null, is
            // rejected as Forbidden.
            try
            {
                return DocumentServerCallbackToken.ReadPayload<FileUploadCallbackRequest>(verifiedPayload)
                       ?? throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.Forbidden, "Invalid document server token payload");
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                _logger.LogWarning(e, "UploadCallback token payload is not a callback request, key {Key}", request.Key);
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.Forbidden, "Invalid document server token payload");
            }
        }

        private string GetDocumentServerUrl()
        {
            return _messageSettingsService.GetDefault(Storage.Server.Common.MessageKeys.DocumentServerUrl, Storage.Server.Common.MessageKeys.DocumentServerUrlDefault);
        }

        /// <summary>
        /// Fetches the content at a URL and stores it as a new version or file in the document's
        /// directory. It needs read access to the document and Write access to its directory, and
        /// the URL must pass the Document Server URL guard before anything is fetched.
        /// </summary>
        public IActionResult SaveAsUrl(string url, long id, long? directoryId = default, string name = null, long? fileId = default, User currentUser = null)
        {
            if (string.IsNullOrEmpty(url))
            {
                return BadRequest("Url can not be " + url);
            }

            var user = currentUser;
            // Unlike GetVersions, this checks that the returned list contains this exact id.
            var listAccess = _documentService.HasRightsToDocuments(user, AccessType.None, new List<long> { id });
            if (!listAccess.Contains(id))
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, (int)Storage.Server.Common.Consts.MessagesCode.NoRights, "NoRights");

            // The guard is checked against the configured Document Server URL and throws if the
            // address is not allowed, so GetBytes never sees other hosts.
            DocumentServerUrlGuard.EnsureAllowed(url, GetDocumentServerUrl());

            var document = _documentService.GetDocuments(new List<long> { id }).FirstOrDefault();
            if (document == null)
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotFound, $"Document not  found {id}");
            if (!_directoryService.HasRightsToDirectory(document.DirectoryId, user, AccessType.Write))
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, (int)Storage.Server.Common.Consts.MessagesCode.NoRights, "NoRights");

            // The whole content is read into memory, and its byte length becomes the stored file
            // size.
            var fileBytes = _localDocumentService.GetBytes(url);
            var memoryStream = new MemoryStream(fileBytes);
            memoryStream.Position = 0;

            // Path separators are always replaced. The forbidden-character check runs only for a
            // name the caller supplied, since an existing document name is taken as it stands.
            var resultName = Storage.Server.Common.Helpers.FileNameHelper.ReplacePathSeparators(name ?? document.Name);
            if (name != null)
            {
                Storage.Server.Common.Helpers.FileNameHelper.EnsureNoForbiddenChars(resultName);
            }
            // ValidateFileNameEarly may return a different name, for example adjusted to the
            // directory's rules, and that returned name is the one saved.
            resultName = _localDocumentService.ValidateFileNameEarly(new ValidateFileNameRequest
            {
                User = currentUser,
                DirectoryId = document.DirectoryId,
                FileName = resultName
            });
            // The owner falls back to the current user when the document has none. The final true
            // argument is passed to SaveFileEntityExt unchanged.
            var file = _localDocumentService.SaveFileEntityExt(memoryStream, new Storage.Server.Dal.Files.Entities.FileEntity
            {
                Description = document.Description,
                DirectoryId = document.DirectoryId,
                MimeType = document.MimeType,
                OwnerId = document.OwnerId ?? currentUser.Id,
                Size = fileBytes.Length,
                Name = resultName
            }, currentUser, true);

            return Ok(file);
        }

        /// <summary>
        /// Rejects a missing request or an empty or null id list; the rest goes to the bulk copy,
        /// and all created copies are returned.
        /// </summary>
        public IActionResult Copy([FromBody] DocumentCopyRequestModel request, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest("Request can not be empty");
            }

            if (!request.Ids.FastAny())
            {
                return BadRequest("Ids can not be empty");
            }

            var copy = _localDocumentService.Copy(new DocumentCopyRequest
            {
                User = currentUser,
                DirectoryId = request.ToDirectoryId, 
                Ids = request.Ids, 
                FileId = request.FileId, 
                Name=request.Name,
                ApiContext = GetApiContext()
            });
            return Ok(copy);
        }

        public IActionResult Favorite(long id, int status, User currentUser = null)
        {
            var result = _localDocumentService.Favorite(id, status, CurrentIdentity.User);
            return Ok(result);
        }

        /// <summary>
        /// Creates a shareable link of the given entity type, lifetime and access level for the
        /// caller, with the request's ApiContext attached.
        /// </summary>
        public IActionResult GenerateLink(long id, EntityTypes type = EntityTypes.Document, LinkLifeTimeType lifeTime = LinkLifeTimeType.Unlimited, AccessType accessType = AccessType.None, User currentUser = null)
        {
            var result = _linkService.CreateLink(new LinkItem
            {
                EntityId = id,
                LifeTime = lifeTime,
                AccessType = accessType,
                EntityType = type
            }, currentUser, context: GetApiContext());
            return Ok(result);
        }

        /// <summary>
        /// Both label methods put the caller on the request, save, then clear the listing cache,
        /// since labels show up in listings.
        /// </summary>
        public IActionResult GenerateLabel([FromBody] GenerateDocumentLabelRequest request, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest("Request is empty");
            }
            request.User = currentUser;
            var entities = _documentService.SaveDocumentLabel(request);
            ClearCache();
            return Ok(entities);
        }

        public IActionResult GenerateWebLabel([FromBody] GenerateWebLabelRequest request, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest("Request is empty");
            }

            request.User = currentUser;
            var entities = _documentService.SaveWebLabel(request);
            ClearCache();
            return Ok(entities);
        }

        /// <summary>
        /// Only negative ids are rejected; 0 is passed on to GetWebLabel.
        /// </summary>
        public IActionResult GetWebFromLabel(long id, User currentUser = null)
        {
            if (id < 0)
            {
                return BadRequest("Request is empty");
            }

            var entities = _documentService.GetWebLabel(id);
            return Ok(entities);
        }

        public IActionResult Unarchive(long id, long destDirId, User currentUser = null)
        {
            var result = _documentService.UnarchiveDocument(id, currentUser, destDirId);
            
            return Ok(new { result });
        }

        /// <summary>
        /// Checks shared-link access for uid requests, then only reports whether the download would
        /// be allowed, without streaming content.
        /// </summary>
        public IActionResult HeadDownload(long id, bool download = true, bool offline = false, long? fileId = default, string uid = null, User currentUser = null)
        {
            EnsurePublicLinkOwnerPermission(uid, id);
            return Ok(_localDocumentService.CheckDownload(id, currentUser, fileId, uid));
        }

        /// <summary>
        /// Streams the document or one of its file versions. Shared-link requests must first pass
        /// the link guard, and the offline branch bypasses the range-enabled request object
        /// entirely.
        /// </summary>
        public IActionResult Download(long id, bool download = true, bool offline = false, long? fileId = default, string uid = null, bool preview = false, User currentUser = null)
        {
            EnsurePublicLinkOwnerPermission(uid, id);
            var context = GetApiContext();
            // The offline path returns the service's result directly, with the second argument
            // fixed to true, and still adds the security policy header.
            if (offline)
            {
                var res = _localDocumentService.DownloadOffline(id, currentUser, true, download, uid, context);
                AddSecurePolicy();
                return res;
            }
            var request = new Storage.Server.Controllers.Services.Entities.DocumentDownloadRequest
            {
                Id = id,
                User = currentUser,
                CancellationToken = Request.HttpContext.RequestAborted,
                EnableRangeProcessing = true,
                Download =download, 
                FileId = fileId,
                Uid = uid, 
                Context = context,
                Preview = preview
            };
            
            // Range processing is turned off for user agents containing "Firefox", so those
            // clients receive the whole file in one response.
            if (context.UserAgent?.Contains("Firefox") == true)
            {
                request.EnableRangeProcessing = false;
            }
            var result = _localDocumentService.Download(request);
            AddSecurePolicy();
            return result;
        }

        /// <summary>
        /// The only asynchronous endpoint here; ConfigureAwait(false) means the continuation does
        /// not need the original context.
        /// </summary>
        public async Task<IActionResult> GetFilePreviews([FromBody] DocumentsPreviewRequest request, User currentUser = null)
        {
            var result = await _localDocumentService.GetFilePreviews(request, currentUser).ConfigureAwait(false);
            return Ok(result);
        }

        public IActionResult ChangeType(long id, DocumentType type, User currentUser = null)
        {
            var result = _documentService.ChangeType(id, type, currentUser);
            return Ok(result);
        }

        public IActionResult ChangeVersion(long id, long fileId, User currentUser = null)
        {
            var result = _documentService.ChangeVersion(id, fileId, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Starts an asynchronous conversion and returns only the task id; the type defaults to
        /// "pdf".
        /// </summary>
        public IActionResult Convert(long id, string type = "pdf", string uid = null, User currentUser = null)
        {
            EnsurePublicLinkOwnerPermission(uid, id);
            var task = _localDocumentService.Convert(id, type, currentUser, uid);
            return Ok(new TaskIdResponse
            {
                TaskId = task
            });
        }

        /// <summary>
        /// Does nothing for requests without a uid, so signed-in callers are not affected. Any
        /// non-blank uid must pass the shared-link guard against the current HttpContext.
        /// </summary>
        private void EnsurePublicLinkOwnerPermission(string uid, long documentId)
        {
            if (!string.IsNullOrWhiteSpace(uid))
            {
                SharedLinkPasswordGuard.EnsureSharedLinkAccess(Http, uid);
            }
        }

        public IActionResult GetConversionFormats(User currentUser = null)
        {
            var result = _convertFileService.GetConversionFormats();
            return Ok(result);
        }

        /// <summary>
        /// Reports how many bytes of a chunked upload session are already stored, so a client can
        /// resume. An anonymous caller must supply a uid, from the bound parameter or the query.
        /// </summary>
        public IActionResult GetPartialSize([FromQuery] string fileSession, [FromQuery] string uid = null, User currentUser = null)
        {
            if (string.IsNullOrWhiteSpace(uid) && Request.Query.ContainsKey(UidName))
            {
                uid = Request.Query[UidName].ToString();
            }

            if (currentUser == null && string.IsNullOrWhiteSpace(uid))
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable);
            }

            // The multipart body is parsed before the device is resolved. The size is then looked
            // up under the same device-uid and session keys that UploadPartial writes to.
            Request.Multipart(ModelState);
            var cookieDomain = GetOrAddDevice();
            var size = _documentPartialUploadService.GetSize(cookieDomain, fileSession);
            return Ok(new { session = fileSession, size });
        }

        /// <summary>
        /// Accepts one chunk of a resumable upload. Headers carry the total FileSize, the
        /// FileSession id, an optional FileOffset, and optional Name and MimeType. Chunks are
        /// appended through the partial-upload service, and the file is handed to Upload only in
        /// the completion callback, whose result becomes the response.
        /// </summary>
        public IActionResult UploadPartial([FromForm] IFormFile data, [FromForm] string uid = null, User currentUser = null)
        {
            // The uid is taken from the form first, then from the DirectoryUid header, then from
            // the uid query value.
            if (string.IsNullOrWhiteSpace(uid))
            {
                uid = Request.Headers["DirectoryUid"].ToString();
            }

            if (string.IsNullOrWhiteSpace(uid) && Request.Query.ContainsKey(UidName))
            {
                uid = Request.Query[UidName].ToString();
            }

            if (currentUser == null && string.IsNullOrWhiteSpace(uid))
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, "User or uid is null");
            }

            SharedLinkPasswordGuard.EnsureSharedLinkAccess(Http, uid);

            // FileSize and FileSession are required; MimeType, Name and FileOffset may be absent.
            if (!Request.Headers.ContainsKey(FileSizeName))
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest,
                    "Header FileSize can not be null");
            }

            if (!Request.Headers.ContainsKey("FileSession"))
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest,
                    "Header FileSession can not be null");
            }

            _logger.LogInformation("Start UploadPartial");

            // long.Parse throws on a non-numeric or overflowing FileSize, so a malformed header
            // fails the request before any data is read.
            var size = long.Parse(Request.Headers[FileSizeName]);
            // For example, FileOffset "1048576" gives 1048576, while a missing or non-numeric
            // header gives null and leaves the placement to WriteBatch.
            long? offset = long.TryParse(Request.Headers[FileOffsetName].ToString(), out var o) ? o : null;

            var session = Request.Headers["FileSession"].ToString();
            var mimeType = Request.Headers["MimeType"].ToString();
            List<DocumentDataModel> result = null;

            // The callback runs for the file section of the multipart body; result is captured
            // from inside the nested callbacks.
            var multipartResult = Request.MultipartSecond(ModelState, (stream, file) =>
            {
                var name = Request.Headers["Name"].ToString();
                // A name is URL-decoded only if it contains '%'. For example, "a%20b.txt" becomes
                // "a b.txt", while a plain name is left as it is, so a literal '+' survives.
                if (!string.IsNullOrEmpty(name) && name.Contains('%'))
                    name = WebUtility.UrlDecode(name);

                var cookieDomain = GetOrAddDevice();

                var tempStreamLength = stream.Length;
                if (_logger.IsEnabled(LogLevel.Information))
                    _logger.LogInformation("Start UploadPartial session:{Session};size:{TempStreamLength};totalsize:{Size};{Name}", session, tempStreamLength,
                        size, name);
                
                var documentUploadInfo = DocumentUploadHelpers.ParseHeader(Request);
                documentUploadInfo.Name = name;
                // For link uploads, a missing or expired link is rejected on every chunk, and the
                // link and the caller's device are attached to the upload info.
                if (!string.IsNullOrWhiteSpace(uid))
                {
                    documentUploadInfo.AccessByLink = currentUser == null
                        ? _linkService.GetLink(uid)
                        : _linkService.GetLink(uid, currentUser);
                    if (IsExpired(documentUploadInfo.AccessByLink))
                    {
                        throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, "Can not upload file " + uid);
                    }
                    documentUploadInfo.Device = _deviceManager.GetOrAddDevice(cookieDomain);
                }

                // Quota and name checks run only when the session does not exist yet, so they
                // happen once for the first chunk and not again for later ones.
                if (!_documentPartialUploadService.IsExists(cookieDomain, session))
                {
                    _localDocumentService.ValidateUpload(currentUser, documentUploadInfo, size);
                }
                
                // The inner callback receives the assembled stream. It sets the file's size from
                // that stream, prefers the header MimeType and Name when they are non-empty, and
                // runs the real upload.
                _documentPartialUploadService.WriteBatch(cookieDomain, session, stream, size, offset, fileStream =>
                {
                    file.Stream = fileStream;
                    file.File.Size = fileStream.Length;
                    file.File.MimeType = string.IsNullOrEmpty(mimeType)?file.File.MimeType:mimeType;
                    file.File.Name = string.IsNullOrEmpty(name) ? file.File.Name : name;

                    result = _localDocumentService.Upload(file, currentUser, documentUploadInfo, GetApiContext());
                    if (_logger.IsEnabled(LogLevel.Information))
                        _logger.LogInformation("End UploadPartial session:{Session};size:{Size};{Name}", session,
                            size, name);
                });
            });
            
            // A null parse result means no file section was found in the body.
            if (multipartResult == null) throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, "Stream can not be null " + session);
            // When the completion callback did not run, result stays null and an empty 200 is
            // returned; otherwise the uploaded documents are returned.
            if (result != null) return Ok(result);
            return Ok();
        }

        /// <summary>
        /// A missing link counts as expired. An explicit ExpirationDate in the past wins first.
        /// After that, the lifetime kind adds a fixed span to Timestamp, and lifetimes not listed
        /// never expire here.
        /// </summary>
        private static bool IsExpired(LinkItem link)
        {
            if (link == null)
            {
                return true;
            }

            if (link.ExpirationDate.HasValue && link.ExpirationDate.Value < DateTime.UtcNow)
            {
                return true;
            }

            // Minute means five minutes. For example, an Hour link stamped 90 minutes ago has
            // Timestamp plus one hour already in the past, so it is expired; a Minute link stamped
            // three minutes ago is not.
            return link.LifeTime switch
            {
                LinkLifeTimeType.Minute => link.Timestamp.AddMinutes(5) < DateTime.UtcNow,
                LinkLifeTimeType.Hour => link.Timestamp.AddHours(1) < DateTime.UtcNow,
                LinkLifeTimeType.Day => link.Timestamp.AddDays(1) < DateTime.UtcNow,
                LinkLifeTimeType.Week => link.Timestamp.AddDays(7) < DateTime.UtcNow,
                LinkLifeTimeType.Month => link.Timestamp.AddMonths(1) < DateTime.UtcNow,
                LinkLifeTimeType.Year => link.Timestamp.AddYears(1) < DateTime.UtcNow,
                _ => false
            };
        }

        /// <summary>
        /// Single-request upload. Header-parsed info is refined by the form's directory type,
        /// document id and directory. An anonymous caller needs a resolvable shared link, and the
        /// content comes either from the bound file or from the raw multipart body.
        /// </summary>
        public IActionResult Upload([FromForm] FileUploadRequest request, [FromForm] string uid = null, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest("Request is null");
            }

            var documentUploadInfo = DocumentUploadHelpers.ParseHeader(Request);
            if (request.DirectoryType != null)
            {
                documentUploadInfo.DirectoryType = request.DirectoryType;
            }

            if (request.DocumentId != null)
            {
                documentUploadInfo.DocumentId = request.DocumentId;
            }

            // Uid sources in order: the form uid, then the request's DirectoryUid, then the uid
            // query value.
            if (string.IsNullOrWhiteSpace(uid))
            {
                uid = request.DirectoryUid;
            }

            if (string.IsNullOrWhiteSpace(uid) && Request.Query.ContainsKey(UidName))
            {
                uid = Request.Query[UidName];
            }

            // Link uploads pass the password guard first. The device cookie is set for the
            // configured domain, not the request host as GetOrAddDevice does.
            if (!string.IsNullOrWhiteSpace(uid))
            {
                SharedLinkPasswordGuard.EnsureSharedLinkAccess(Http, uid);
                documentUploadInfo.AccessByLink = _linkService.GetLink(uid, currentUser);
                var domainName = _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
                var cookieDomain = AddDeviceUid(domainName);
                documentUploadInfo.Device = _deviceManager.GetOrAddDevice(cookieDomain);
            }

            // A signed-in user may upload without a link, but an anonymous one needs the link
            // lookup to have found something.
            if (currentUser == null && documentUploadInfo.AccessByLink == null)
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, "Can not upload file " + uid);
            }

            // When model binding produced no file, the body is parsed by hand. The stream is
            // disposed in finally even if Upload throws.
            if (request.File == null)
            {
                FileResult file = null;
                
                try
                {
                    file = Request.Multipart(ModelState);
                    var result = _localDocumentService.Upload(file, currentUser, documentUploadInfo, GetApiContext());
                    return Ok(result);
                }
                finally
                {
                    file?.Stream?.Dispose();
                }
            }
            // The explicit directory replaces any directory list parsed from the headers; this
            // applies only to the bound-file path.
            if (request.DirectoryId != null)
            {
                documentUploadInfo.Directories = new[] { request.DirectoryId.Value };
            }

            var s = _localDocumentService.Upload(request.File, currentUser, documentUploadInfo);
            return Ok(s);
        }

        /// <summary>
        /// Imports content from an allowed Document Server URL, either into a document the caller
        /// names by id or into the entity of a shared link that grants Write access. Any other case
        /// returns 404.
        /// </summary>
        public IActionResult UploadByUrl(string url, long? id = null, [FromQuery(Name = "uid")] string linkUid = null, User currentUser = null)
        {
            DocumentServerUrlGuard.EnsureAllowed(url, GetDocumentServerUrl());

            if (id != null)
            {
                var result = _localDocumentService.Upload(url, id.Value, currentUser, null);
                return Ok(result);
            }

            if (!string.IsNullOrEmpty(linkUid))
            {
                SharedLinkPasswordGuard.EnsureSharedLinkAccess(Http, linkUid);
                // The repository is asked for a Write link, and the access type is checked again
                // before the link is used as the upload target.
                var link = _linkItemRepository.GetLink(linkUid, AccessType.Write);
                if (link != null && link.AccessType == AccessType.Write)
                {
                    var result = _localDocumentService.Upload(url, link.EntityId, currentUser, null, true, false, false,
                        link);
                    return Ok(result);
                }
            }

            // Reached when neither an id nor a usable Write link was given.
            return StatusCode(404);
        }

        /// <summary>
        /// Issues the editor launch payload. Without a uid it goes through the user's own rights.
        /// With a uid the shared link is resolved, password-validated and scope-checked. A folder
        /// link combined with a document id is turned into a document link, and only one-time-open
        /// document links produce a payload; other link kinds end in 404.
        /// </summary>
        public IActionResult EditRights(long? id = null, string uid = null, long? fileId = null, EditorType editorType = EditorType.Desktop, User currentUser = null)
        {
            LinkItem originalLink = null;
            LinkItem link = null;
            SharedLinkAccessScope sharedLinkScope = null;
            // A missing link gives 404. The uid is normalized before use, and the target is the
            // given document or else the link's own entity.
            if (!string.IsNullOrWhiteSpace(uid))
            {
                sharedLinkScope = _sharedLinkAccessService.ResolveAccessScope(uid);
                if (sharedLinkScope == null)
                {
                    return NotFound("uid not found");
                }

                uid = sharedLinkScope.NormalizedUid;
                Request.Cookies.TryGetValue(TokenResponseExtension.UtmHash, out var utmHash);
                var entityType = id.HasValue ? EntityTypes.Document : sharedLinkScope.Link.EntityType;
                var entityId = id ?? sharedLinkScope.Link.EntityId;
                var validationResult = _sharedLinkAccessService.ResolveValidatedScope(new SharedLinkAccessValidationRequest
                {
                    AccessScope = sharedLinkScope,
                    CookieValue = utmHash,
                    EntityType = entityType,
                    EntityId = entityId
                });
                // 406 with needPassword tells the client to call ValidateAccess and retry with the
                // resulting cookie.
                if (!validationResult.IsValidated)
                {
                    return StatusCode(406, new { needPassword = true });
                }

                var validatedScope = validationResult.ValidatedScope;
                sharedLinkScope = validatedScope;
                link = validatedScope.Link;
                if (!_sharedLinkAccessService.IsEntityInsideScope(validatedScope, entityType, entityId))
                    throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, $"Entity {entityId} is outside shared link scope {validatedScope.Link.Id}");
            }

            // A document id without user or uid is Unauthorized. With a user and no uid, the flow
            // switches to the rights-based path.
            if (id.HasValue)
            {
                if (currentUser == null && string.IsNullOrEmpty(uid))
                {
                    throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.Unauthorized, $"Can not access to document without auth token {id}");
                }

                if (string.IsNullOrEmpty(uid))
                {
                    return GetEditRightsById(id.Value, currentUser, editorType, fileId);
                }

                if (!_sharedLinkAccessService.IsEntityInsideScope(sharedLinkScope, EntityTypes.Document, id.Value))
                {
                    throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, $"Document {id.Value} is outside shared link scope {link.Id}");
                }

                if (link.AccessType == AccessType.Read)
                {
                    throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, $"Can not edit document with rights {link.AccessType};LinkId={link.Id}");
                }

                // For a folder link, a new document link inherits the folder link's access, owner,
                // password and expiry, with one day from now when the folder link has none. The
                // uid then points at that new link.
                if (link.EntityType == EntityTypes.Folder)
                {
                    //uid ведет в ФОЛДЕР
                    var newLink = new LinkItem
                    {
                        EntityId = id.Value,
                        LifeTime = LinkLifeTimeType.GetKeyFour,
                        AccessType = link.AccessType,
                        EntityType = EntityTypes.Document,
                        UserId = link.UserId,
                        ExpirationDate = link.ExpirationDate ?? DateTime.UtcNow.AddDays(1),
                        Password = link.Password
                    };
                    originalLink = newLink;
                    uid = _linkService.CreateLink(newLink, currentUser, link, GetApiContext()).Uid;
                }
            }

            // From here the flow works with the validated scope's link for the access and lifetime
            // checks.
            if (!string.IsNullOrEmpty(uid))
            {
                link ??= sharedLinkScope?.Link;

                if (link != null)
                {
                    if (link.AccessType == AccessType.Read)
                    {
                        throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, $"Can not edit document with rights {link.AccessType};LinkId={link.Id}");
                    }

                    // Only this lifetime leads to an editor payload. The uid is looked up again so
                    // a document link created above is used, and folder targets are refused.
                    if (link.LifeTime == LinkLifeTimeType.OneTimeOpenFile)
                    {
                        //uid ведет в ДОКУМЕНТ
                        var key = _linkService.GetLink(uid);

                        if (key.EntityType == EntityTypes.Folder)
                            throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, $"Can not edit directory {key.EntityId} Please set Id or user external link to document");

                        var doc = _documentService.GetDocuments(new List<long> { key.EntityId }).FirstOrDefault();
                        if (doc == null)
                            throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotFound, $"Document not found {id}");

                        if (originalLink != null)
                        {
                            key.AccessType = originalLink.AccessType;
                        }

                        // The link is pinned to the document's current file, so the editor opens
                        // the latest version.
                        key.Version = doc.FileId;
                        // A one-time key gets a fresh uid from GetKey, and a GetKeyFour document
                        // link is derived from it for the editor session.
                        if (key.LifeTime == LinkLifeTimeType.OneTimeOpenFile)
                        {
                            key.Uid = key.GetKey();
                            _linkService.CreateLink(new LinkItem
                            {
                                EntityId = key.EntityId,
                                LifeTime = LinkLifeTimeType.GetKeyFour,
                                AccessType = key.AccessType,
                                EntityType = EntityTypes.Document,
                            }, currentUser, key, GetApiContext());
                        }
                        // The key is tied to the caller when one is signed in, otherwise marked
                        // anonymous for the payload and monitoring.
                        if (currentUser != null)
                        {
                            key.UserId = currentUser.Id;
                        }
                        else
                        {
                            key.IsAnonymous = true;
                        }

                        var parameter = _linkService.GetMapLink(key);
                        var getPayloadRequest = new GetPayloadRequest
                        {
                            Id = id,
                            Link = key,
                            User = currentUser,
                            DataModel = parameter,
                            EditorType = editorType,
                            ClientIp = GetApiContext()?.Ip
                        };
                        var editDocumentResponse = _linkService.GetEditResponse(getPayloadRequest);
                        // The payload is built first, but it is returned only if the key's
                        // document lies inside the validated scope.
                        if (!_sharedLinkAccessService.IsEntityInsideScope(
                            sharedLinkScope, EntityTypes.Document, key.EntityId))
                        {
                            throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable,
                                $"Document {key.EntityId} is outside shared link scope {sharedLinkScope.Link.Id}");
                        }
                        // The open is recorded as external. The callback key is the response
                        // link's uid, or the key's version uid when the response has no link.
                        _documentMonitoring.SaveOpen(new DocumentOpenMonitoringRequest
                        {
                            User = currentUser,
                            Document = getPayloadRequest.Document,
                            Link = key,
                            IsExternal = true,
                            CallbackKey = editDocumentResponse.Link?.Uid ?? key.VersionUid,
                            EditorUserId = editDocumentResponse.Info?.UserId,
                            Context = GetApiContext(),
                            Request = getPayloadRequest,
                            Response = editDocumentResponse
                        });
                        return Ok(editDocumentResponse);
                    }
                }

                // A uid whose link is missing or not one-time-open ends here.
                return NotFound("uid not found");
            }

            // Reached only when neither id nor uid was supplied.
            return BadRequest("Id or Uid can not be empty");
        }

        /// <summary>
        /// Checks a shared link's password. On success it replaces the validation cookie with a
        /// value that also covers this link, built from any existing cookie value, so one cookie
        /// can carry several validated links.
        /// </summary>
        public IActionResult ValidateAccess([FromBody] ValidateLinkRequest request, User currentUser = null)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            ArgumentNullException.ThrowIfNull(request.Uid);
            ArgumentNullException.ThrowIfNull(request.Password);

            var link = _sharedLinkAccessService.ResolveAccessScope(request.Uid);
            if (link == null)
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotFound, "Link not found");
            }

            if (!_sharedLinkAccessService.ValidatePassword(link, request.Password))
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, $"incorrect password by LinkId={link.Link.Id}");
            }

            Request.Cookies.TryGetValue(TokenResponseExtension.UtmHash, out var utmHash);
            var newCookieValue = _sharedLinkAccessService.CreateValidatedCookieValue(link, utmHash);

            // The cookie is HTTP-only, secure and SameSite Lax on the site domain for all paths,
            // so scripts cannot read it and it is sent on top-level navigation.
            var options = new CookieOptions
            {
                Domain = GetDomain(),
                HttpOnly = true,
                Secure = true,
                SameSite = SameSiteMode.Lax,
                Path = "/"
            };
            // Delete uses the same options as Append so it targets the same domain and path before
            // the new value is written.
            Response.Cookies.Delete(TokenResponseExtension.UtmHash, options);
            Response.Cookies.Append(TokenResponseExtension.UtmHash, newCookieValue, options);

            return Ok();
        }

        /// <summary>
        /// A per-host domain setting wins; otherwise the general domain setting is used, or its
        /// built-in default.
        /// </summary>
        private string GetDomain()
        {
            var host = (string)Request.Headers.Host;
            return _messageSettingsService.GetByHost(TokenResponseExtension.KeyDomain, host) ?? 
                   _messageSettingsService.GetDefault(TokenResponseExtension.KeyDomain, TokenResponseExtension.DefaultDomain);
        }

        /// <summary>
        /// Opens the editor from the user's own rights. The highest access level becomes the link's
        /// access, and a missing or None level is refused.
        /// </summary>
        private IActionResult GetEditRightsById(long id, User currentUser, EditorType editorType, long? fileId = null)
        {
            var accessType = _documentService.GetMaxRightsDocuments(currentUser, id, EntityTypes.Document);
            if (!accessType.HasValue || accessType.Value == AccessType.None)
            {
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, $"User {currentUser.Id} does not have access to doc {id}");
            }

            var linkItem = new LinkItem
            {
                EntityId = id,
                LifeTime = LinkLifeTimeType.GetKeyOne,
                AccessType = accessType.Value,
                EntityType = EntityTypes.Document,
            };
            // Asking for a specific file version pins the link to it and drops access to None, so
            // older versions open without edit rights.
            if (fileId != null)
            {
                linkItem.Version = fileId.Value;
                linkItem.AccessType = AccessType.None;
            }

            var linkDateModel = _linkService.CreateLink(linkItem, currentUser, context: GetApiContext());
            var getPayloadRequest = new GetPayloadRequest
            {
                Id = id,
                Link = linkItem,
                User = currentUser,
                DataModel = linkDateModel,
                EditorType = editorType,
                ClientIp = GetApiContext()?.Ip
            };
            var editDocumentResponse = _linkService.GetEditResponse(getPayloadRequest);
            LogGetEditRights(id, currentUser, linkItem, getPayloadRequest, editDocumentResponse);
            // The document is also marked as read for the user after the payload is built.
            _localDocumentService.Read(id, currentUser);
            return Ok(editDocumentResponse);
        }

        /// <summary>
        /// When the payload request carries no document, a placeholder with the id and an empty
        /// name is recorded so the open is still logged.
        /// </summary>
        private void LogGetEditRights(long id, User currentUser, LinkItem linkItem, GetPayloadRequest getPayloadRequest, EditDocumentResponse editDocumentResponse)
        {
            _documentMonitoring.SaveOpen(new DocumentOpenMonitoringRequest
            {
                User = currentUser,
                Document = getPayloadRequest.Document ?? new Storage.Server.Contracts.Entities.DocumentInfo
                {
                    Id = id,
                    Name = string.Empty
                },
                Link = linkItem,
                IsExternal = false,
                CallbackKey = editDocumentResponse.Link?.Uid ?? linkItem.VersionUid,
                EditorUserId = editDocumentResponse.Info?.UserId,
                Context = GetApiContext(),
                Request = getPayloadRequest,
                Response = editDocumentResponse
            });
        }

        /// <summary>
        /// Resolves a document reference for the editor from a link URL containing id or uid. It
        /// returns the file type, a Write link key and URLs, the document name, and a
        /// latest-version link. With neither parameter, or with a uid that does not resolve, it
        /// returns an empty object.
        /// </summary>
        public IActionResult Reference([FromBody] Storage.Server.Controllers.Controllers.Entities.FileReferenceRequest request, User currentUser = null)
        {
            _ = request.DirectUrl;
            // The whole link is lower-cased before parsing, so the query values for id and uid are
            // read in lower case.
            var uri = new Uri(request.Link.ToLowerInvariantLocal());
            var query = HttpUtility.ParseQueryString(uri.Query);
            var uid = query["uid"];
            var idString = query["id"];

            if (idString != null)
            {
                // long.Parse throws on a non-numeric id; Write rights are required before the
                // document is loaded.
                var id = long.Parse(idString);
                if (!_documentService.HasRightsToDocuments(currentUser, AccessType.Write, new List<long> { id }).FastAny())
                    throw new Storage.Server.Common.Exceptions.AccessDeniedException($"user {currentUser.Id} does not have access right to document");

                var document = _documentService.GetDocuments(new List<long> { id }).FirstOrDefault();
                if (document == null)
                    throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotFound,
                        $"Document not found {id}");

                var linkItem = new LinkItem
                {
                    EntityId = id,
                    LifeTime = LinkLifeTimeType.Unlimited,
                    AccessType = AccessType.Write,
                    EntityType = EntityTypes.Document,
                };

                var linkDataModel = _linkService.CreateLink(linkItem, currentUser, context: GetApiContext());
                var res = new Dictionary<string, object>();

                // The extension from the MIME type is preferred, falling back to the name's
                // extension, then lower-cased with dots trimmed. For example, a name "Report.DOCX"
                // with no mapped MIME type gives ".DOCX", then "docx".
                res.Add("fileType", (Storage.Server.Common.Extensions.FileMimeType.GetExtensionSafe(document.MimeType)?.Length > 0 ? 
                    Storage.Server.Common.Extensions.FileMimeType.GetExtensionSafe(document.MimeType) : 
                    Path.GetExtension(document.Name) ?? "").ToLowerInvariantLocal().Trim('.'));
                    
                res.Add("key", linkDataModel.Uid);
                res.Add("url", linkDataModel.SourceUrl);
                res.Add("directUrl", linkDataModel.SourceUrl);
                res.Add("referenceData", new Dictionary<string, string>{ { "instanceId", linkDataModel.DocServerUrl } });
                res.Add("path", document.Name);
                // The lastVersion flag is appended to the internal URL so the link opens the
                // newest version.
                res.Add("link", linkDataModel.InternalUrl + "&lastVersion=true");
                return Ok(res);
            }

            if (!string.IsNullOrEmpty(uid))
            {
                var link = _linkService.GetLink(uid, AccessType.Write);
                if (link != null)
                {
                    var document = _documentService.GetDocuments(new List<long> { link.EntityId })
                        .FirstOrDefault();
                    if (document == null || link.EntityType != EntityTypes.Document)
                        throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotFound,
                            $"Document not found {link.EntityId}");

                    // Here an existing Write link is passed to CreateLink, instead of a new
                    // unlimited one as in the id branch.
                    var linkDataModel = _linkService.CreateLink(link, currentUser, context: GetApiContext());
                    var res = new Dictionary<string, object>();

                    res.Add("fileType", (Storage.Server.Common.Extensions.FileMimeType.GetExtensionSafe(document.MimeType)?.Length > 0 ?
                        Storage.Server.Common.Extensions.FileMimeType.GetExtensionSafe(document.MimeType) :
                        Path.GetExtension(document.Name) ?? "").ToLowerInvariantLocal().Trim('.'));
                    res.Add("key", linkDataModel.Uid);
                    res.Add("url", linkDataModel.SourceUrl);
                    res.Add("directUrl", linkDataModel.SourceUrl);
                    res.Add("referenceData", new Dictionary<string, string> { { "instanceId", linkDataModel.DocServerUrl } });
                    res.Add("path", document.Name);
                    res.Add("link", linkDataModel.InternalUrl + "&lastVersion=true");
                    return Ok(res);
                }
            }
            return Ok(new { });
        }

        /// <summary>
        /// Handles Document Server status callbacks. The token is checked first, then the save or
        /// close work runs by status, and disconnected participants are always closed. Errors
        /// inside the try become error 1 replies; 422 stays a real 422 status, the rest are sent
        /// with 200.
        /// </summary>
        public IActionResult UploadCallback([FromBody] FileUploadCallbackRequest request, User currentUser = null)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // Token failures are thrown before the try, so they leave as ApiException instead of
            // error 1 bodies.
            request = VerifyCallbackToken(request);

            try
            {
                switch (request.Status)
                {
                    case (int)DocumentEditStatus.ShouldSave:
                    case (int)DocumentEditStatus.CorruptShouldSave:
                        // Authors are resolved from the history change user ids together with the
                        // callback's user list.
                        var editorAuthors = _documentEditorSaveService.ResolveAuthors(
                            request.History?.Changes?.Select(change => change?.User?.Id),
                            request.Users);

                        if (_logger.IsEnabled(LogLevel.Information))
                            _logger.LogInformation(
                                "Получен Document Server callback. Status={Status}; CallbackKey={CallbackKey}; UserIds={UserIds}",
                                request.Status,
                                request.Key,
                                string.Join(",", editorAuthors.Users.Select(x => x.Id)));

                        // A version is saved only when both key and content URL are present.
                        // SessionClosed is true only for ShouldSave, not for the corrupt-save
                        // status.
                        if (!string.IsNullOrEmpty(request.Key) && !string.IsNullOrEmpty(request.Url))
                        {
                            _documentEditorSaveService.SaveVersion(new DocumentEditorSaveRequest
                            {
                                Key = request.Key,
                                ContentUrl = request.Url,
                                Authors = editorAuthors,
                                SessionClosed = request.Status == (int)DocumentEditStatus.ShouldSave,
                                ChangesUrl = request.ChangesUrl,
                                Source = request,
                                Context = GetApiContext()
                            });
                        }

                        break;
                    // NoChange closes the whole monitoring session for the key; other statuses do
                    // no save or close work here.
                    case (int)DocumentEditStatus.NoChange:
                        if (!string.IsNullOrEmpty(request.Key))
                        {
                            _documentMonitoring.CloseSession(request.Key, GetApiContext());
                        }

                        break;
                }

                // Runs for every status that reaches this point, including ones the switch
                // ignores.
                CloseDisconnectedParticipants(request);

                return Ok(new { error = 0 });
            }
            catch (Storage.Server.Common.Exceptions.ApiException e) when (e.Code == Storage.Server.Common.Consts.ApiStatusCode.UnprocessableEntity)
            {
                // Save failures reported as UnprocessableEntity keep the 422 status and carry the
                // error codes back to the Document Server.
                _logger.LogError(e, "Document Server callback не сохранён. CallbackKey={CallbackKey}; ErrorCode={ErrorCode}", request?.Key, e.ErrorCodes);
                return StatusCode((int)Storage.Server.Common.Consts.ApiStatusCode.UnprocessableEntity, new
                {
                    error = 1,
                    errorCode = e.ErrorCodes,
                    errors = e.Message
                });
            }
            catch (Storage.Server.Common.Exceptions.AccessDeniedException e)
            {
                // A missing current Write right is logged as a warning and answered with 200 and
                // error 1.
                _logger.LogWarning(e, "Document Server callback отклонён из-за отсутствия актуального права на запись. CallbackKey={CallbackKey}", request?.Key);
                return Ok(new
                {
                    error = 1,
                    error_message = e.Message
                });
            }
            catch (Exception e)
            {
                // Any other failure is logged as an error and also answered with 200 and error 1,
                // with the exception message.
                _logger.LogError(e, "Ошибка обработки Document Server callback. CallbackKey={CallbackKey}", request?.Key);
                return Ok(new
                {
                    error = 1,
                    error_message = e.Message
                });
            }
        }

        /// <summary>
        /// Closes monitoring only for the participants the Document Server reports as disconnected,
        /// leaving the rest of the session open.
        /// </summary>
        private void CloseDisconnectedParticipants(FileUploadCallbackRequest request)
        {
            if (string.IsNullOrEmpty(request?.Key) || request.Actions == null)
            {
                return;
            }

            // For example, actions Disconnect "a", Disconnect "a" and a non-Disconnect "b" give
            // ["a"]; blank ids and null actions are skipped.
            var disconnectedUserIds = request.Actions
                .Where(x => x != null && x.Type == DocumentCallbackActionType.Disconnect && !string.IsNullOrWhiteSpace(x.UserId))
                .Select(x => x.UserId)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (disconnectedUserIds.Count == 0)
            {
                return;
            }

            // User ids are mapped to monitoring participant keys; blank keys are dropped, and
            // nothing is closed when none remain.
            var participants = _documentEditorSaveService
                .ResolveAuthors(null, disconnectedUserIds)
                .MonitoringAuthors
                .Select(x => x.ParticipantKey)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (participants.Count == 0)
            {
                return;
            }

            _documentMonitoring.CloseSession(request.Key, GetApiContext(), participants);
        }

        /// <summary>
        /// The existence check runs before the rights check, so a missing document gives
        /// NotFoundAll and not NoRights.
        /// </summary>
        public IActionResult History(long id, int count, int offset, User currentUser = null)
        {
            if (_documentService.GetDocuments(new List<long> { id }).FirstOrDefault() == null)
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, (int)Storage.Server.Common.Consts.MessagesCode.NotFoundAll, "NotFoundAll");

            var listAccess = _documentService.HasRightsToDocuments(currentUser, AccessType.None, new List<long> { id });
            if (!listAccess.Contains(id))
                throw new Storage.Server.Common.Exceptions.ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable, (int)Storage.Server.Common.Consts.MessagesCode.NoRights, "NoRights");

            var result = _actionService.HistoryViewList(id, currentUser, Storage.Server.Contracts.EntityTypes.Document, count, offset);
            return Ok(result);
        }

        /// <summary>
        /// Only negative ids are rejected; 0 is passed on to GetDocumentPath.
        /// </summary>
        public IActionResult GetDocumentPath(long id, User currentUser = null)
        {
            if (id < 0)
            {
                return BadRequest("Parameters are incorrect");
            }

            var result = _documentService.GetDocumentPath(id, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// A null request is rejected; the document, target directory and type go on unchanged to
        /// RecognitionDocument.
        /// </summary>
        public IActionResult Recognition([FromBody] RecognitionDocumentRequest request, User currentUser = null)
        {
            if (request == null)
            {
                return BadRequest("Request cannot be null");
            }

            var result = _documentService.RecognitionDocument(request.DocumentId, request.ToDirectoryId, request.Type, currentUser);
            return Ok(new { result });
        }

    }
}

/*
 * Exposes the directory endpoints under api/v1/DocumentDirectory. Each endpoint checks its
 * parameters, takes the current user (and, where a uid is given, a shared link) and hands the real
 * work to the directory, document, link, access-rights and user-action services. Long operations
 * such as copy, move, delete, archive, clear and restore return only the task id from the service,
 * wrapped in UserTaskResponseModel, not the finished result. Endpoints that change the directory
 * structure call ClearCache after their service call, and DeletePost also uses a second
 * short-lived cache to skip repeated delete requests for the same directory. Several endpoints
 * write user-action audit entries, some before the operation and some after it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.PermissionResolvers;
using Storage.Server.Controllers.Services;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Common;
using Storage.Server.Services.Contacts;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Directory controller
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("api/v1/[controller]")]
    [Authorize]
    [ApiController]
    public class DocumentDirectoryController : BaseController
    {
        #region Fields

        /// <summary>
        /// Document-side backend used here for search, shares, clear, restore, delete, move and
        /// conflict checks.
        /// </summary>
        private readonly IDocumentService _documentService;

        /// <summary>
        /// Used only by HasWritable, for both the directory check and the application check.
        /// </summary>
        private readonly IAccessRightsService _accessRightsService;

        /// <summary>
        /// Shared cache of directory lists. This controller never reads it; it only empties it
        /// through ClearCache after endpoints that change directories.
        /// </summary>
        private readonly ICache<string, List<DocumentDirectoryDataModel>> _cache;

        /// <summary>
        /// Marker cache for DeletePost. A key of the form dir_{id} is set for each directory
        /// accepted for deletion, and while that key exists a further delete request for the same
        /// id is skipped unless IgnoreCache is set.
        /// </summary>
        private readonly ICache<string, string> _cacheDelete;

        /// <summary>
        /// Audit sink, used in two ways: Save takes prepared UserActionData lists, and
        /// LogUserActions takes a user id, a message and an entity.
        /// </summary>
        private readonly IUserActionService _actionService;

        /// <summary>
        /// Resolves uid strings to LinkItem records (Get, Archive access check, AddSubDirectory)
        /// and creates new links in GenerateLink.
        /// </summary>
        private readonly ILinkService _linkService;

        /// <summary>
        /// Main backend for directory reads, trees, rights checks and most tree-changing
        /// operations.
        /// </summary>
        private readonly IDirectoryService _directoryService;
        /// <summary>
        /// Maps a device uid to a device record; used by Get when opened by uid and by both Archive
        /// endpoints.
        /// </summary>
        private readonly IDeviceManager _deviceManager;

        /// <summary>
        /// Supplies the domain code setting, with a default, that Get uses to build a device uid
        /// for link visitors.
        /// </summary>
        private readonly IMessageSettingsService _messageSettingsService;
        /// <summary>
        /// Used only by HasWritable to look up an application record by key.
        /// </summary>
        private readonly Dal.Core.IApplicationRepository _applicationRepository;
        /// <summary>
        /// Applies DLP viewing flags to the documents that Get returns.
        /// </summary>
        private readonly ILocalDocumentService _localDocumentService;

        #endregion

        #region .ctor

        /// <summary>
        /// Receives every collaborator by dependency injection and stores it in a readonly field;
        /// nothing is validated here.
        /// </summary>
        public DocumentDirectoryController(
            IDocumentService documentService,
            IAccessRightsService accessRightsService,
            ICache<string, List<DocumentDirectoryDataModel>> cache,
            ICache<string, string> cacheDelete,
            IUserActionService actionService,
            ILinkService linkService,
            IDirectoryService directoryService,
            IDeviceManager deviceManager,
            IMessageSettingsService messageSettingsService,
            Dal.Core.IApplicationRepository applicationRepository,
            ILocalDocumentService localDocumentService)
        {
            _cacheDelete = cacheDelete;
            _documentService = documentService;
            _accessRightsService = accessRightsService;
            _cache = cache;
            _actionService = actionService;
            _linkService = linkService;
            _directoryService = directoryService;
            _deviceManager = deviceManager;
            _messageSettingsService = messageSettingsService;
            _applicationRepository = applicationRepository;
            _localDocumentService = localDocumentService;
        }

        #endregion

        #region CopyPattern

        /// <summary>
        /// Asks the directory service to copy the pattern for the current identity's user and
        /// answers true whenever no exception is thrown, so failures can only reach the client as
        /// exceptions from the service.
        /// </summary>
        [HttpGet]
        [Route("CopyPattern")]
        public IActionResult CopyPattern()
        {
            var user = CurrentIdentity.User;
            _directoryService.CopyPattern(user);
            return Ok(true);
        }
        #endregion
        #region Search

        /// <summary>
        /// Runs two independent searches for the same text, one over documents through the document
        /// service and one over directories through the directory service, and returns both in one
        /// anonymous object.
        /// </summary>
        [HttpGet]
        [Route("Search")]
        public IActionResult Search(
            string text,
            long? id = null,
            int? size = null,
            int? offset = null,
            SearchField field = default,
            int? sortOrder = null,
            string sortField = null,
            bool? includeHidden = false)
        {
            // A missing or negative offset becomes 0; for example offset -10 gives 0.
            var off = Math.Max(0, offset ?? 0);
            // Size defaults to 100 and is clamped to 0..1000: null gives 100, 5000 gives 1000, -3
            // gives 0.
            var sz = Math.Min(1000, Math.Max(0, size ?? 100));

            var directoryRequest = new DocumentDirectoryRequest
            {
                Like = text,
                Offset = off,
                Size = sz,
                SortOrder = sortOrder,
                SortField = sortField,
                IncludeHidden = includeHidden ?? false,
            };

            // The directory search is narrowed to one directory only when an id is given; the
            // document request below passes the nullable id straight through as DirectoryId.
            if (id != null)
            {
                directoryRequest.Id = id.Value;
            }

            // The user is read once so both requests carry the same user.
            var user = CurrentUser;
            directoryRequest.User = user;
            // Documents are requested with previews, the field selector and the same paging and
            // hidden flag as the directories; sortOrder and sortField go only to the directory
            // request.
            var result = _documentService
                .SearchDocumentsPage(new DocumentRequest
                {
                    Like = text,
                    Size = sz,
                    Offset = off,
                    DirectoryId = id,
                    User = user,
                    Field = field,
                    NeedPreview = true,
                    IncludeHidden = includeHidden ?? false
                });

            var directories = _directoryService.SearchDirectory(directoryRequest);

            // Directory Count is the number of items actually returned, capped by sz, whereas the
            // document part carries the service's TotalCount across all pages.
            return Ok(new
            {
                Directory = new
                {
                    Items = directories,
                    Count = directories.Count
                },
                Documents = new
                {
                    result.Items,
                    result.TotalCount
                }
            });
        }
        #endregion

        #region Get

        /// <summary>
        /// Get directory by id
        /// </summary>
        /// <param name="id">id of directory</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet]
        [Route("Get")]
        [FilterMyDocumentsRoot]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver),
            AllowEmpty = true, ApplyToAnonymous = true)]
        public List<DocumentDirectoryDataModel>? Get(
            long? id,
            string? uid = null,
            DirectoryType? type = null,
            bool recursive = false,
            string? like = null,
            int? size = 1000,
            int? offset = null,
            int? sortOrder = null,
            string? sortField = null,
            string mimeType = null,
            string extension = null,
            bool? includeHidden = false)
        {
            // Builds one directory request from the query string and resolves it to a tree. The
            // steps run in a fixed order: the link is resolved and the user removed from the
            // request before the access check, a section type can then override the id, and the
            // link availability check runs only after the tree has been loaded.
            var user = CurrentUser;
            var request = new DocumentDirectoryRequest
            {
                User = user,
                Like = like,
                Size = size,
                SortField = sortField,
                SortOrder = sortOrder,
                Offset = offset,
                Recursive = recursive,
                MimeType = mimeType,
                Extension = extension,
                ApiContext = GetApiContext(),
                IncludeHidden = includeHidden ?? false
            };

            // With a uid, access goes through the link: the link is resolved with the caller's
            // user and request.User is then cleared, so the tree is built for the link alone. The
            // local user variable still holds the caller and is used later for DLP flags and the
            // audit entry.
            if (!string.IsNullOrEmpty(uid))
            {
                request.AccessByLink = _linkService.GetLink(uid, user, true);

                request.User = null;

                if (!string.IsNullOrWhiteSpace(uid))
                {
                    // The configured domain code, or the default domain when none is set, is
                    // passed to AddDeviceUid, and the resulting uid is resolved to a device record
                    // attached to the request.
                    var domainCode = _messageSettingsService.GetDefault(
                        TokenResponseExtension.KeyDomain,
                        TokenResponseExtension.DefaultDomain);
                    var uidNew = AddDeviceUid(domainCode);
                    request.Device = _deviceManager.GetOrAddDevice(uidNew);
                }
            }

            // Refuses callers who are neither signed in nor holding a link that resolved.
            if (user == null && request.AccessByLink == null)
            {
                if (request.User == null)
                    throw new ApiException(ApiStatusCode.Unauthorized, "You does not have access right to Directory");
                else
                    throw new ApiException(ApiStatusCode.NotAcceptable, "You does not have access right to Directory");
            }

            if (id != null)
                request.Id = id.Value;

            // For signed-in users a listed system section type overrides the id with the user's
            // own directory of that type. Other types, anonymous callers, or no directory found
            // leave the id as given.
            if (type != null && user != null)
                if (type == DirectoryType.MyDoc
                    || type == DirectoryType.QF
                    || type == DirectoryType.Inbox
                    || type == DirectoryType.Sent
                    || type == DirectoryType.FineReaderMap
                    || type == DirectoryType.QFMap
                    || type == DirectoryType.PatternCopyFinished
                    || type == DirectoryType.PatternCopyTemporary)
                {
                    var dir = _directoryService.GetDirectory(type.Value, user);
                    if (dir != null)
                        request.Id = dir.Id;
                }

            var tree = _directoryService.GetDirectoryTree(request);

            // For link access, an id that is present must also be returned by
            // GetAvailableDirectoryIds, otherwise NoRights (51006) is thrown. Because the tree is
            // already loaded, the error replaces the result rather than preventing the lookup.
            if (request.AccessByLink != null)
            {
                if (request.Id != null && !_directoryService.GetAvailableDirectoryIds(new[] { request.Id.Value })
                    .Contains(request.Id.Value))
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
                }
            }

            // Gathers the documents of every tree node that has any; when tree is null, documents
            // is null as well.
            var documents = tree?.Where(x => x.Documents.FastAny(null)).SelectMany(x => x.Documents).ToList();
            // The list holds the same document objects as the tree nodes, so any flags set on them
            // appear in the returned tree. The user is null for anonymous callers.
            if (documents.FastAny())
                _localDocumentService.ApplyDlpFlags(documents, DlpScanActions.Viewing, user);

            // Opening by uid is always audited, with the full request, the link and the API
            // context. Anonymous callers are recorded as user -1 with no customer.
            if (!string.IsNullOrEmpty(uid))
            {
                _actionService.Save(new List<UserActionData>()
                {
                    new()
                    {
                        UserId = user?.Id ?? -1,
                        Type = UserActionType.OpenDirectoryByUid,
                        Date = DateTime.UtcNow,
                        EntityId = request.AccessByLink?.EntityId,
                        CustomerId = user?.CustomerId,
                        Obj = new DirectoryOpenUidUserActionJson()
                        {
                            Request = request,
                            Link = request.AccessByLink,
                            Context = GetApiContext()
                        }
                    }
                });
            }

            return tree;
        }

        #endregion

        #region Copy

        /// <summary>
        /// Copy
        /// </summary>
        /// <param name="id">Id of directory</param>
        /// <param name="toDirectoryId">to directory id</param>
        /// <param name="rule">Copy rule</param>
        /// <returns></returns>
        [HttpGet]
        [Route("Copy")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Copy(long id, long toDirectoryId, CopyRules rule)
        {
            // Ids of zero or less return 400 before any work. The single id is wrapped in a list
            // so the same service call as the POST Copy is used; this variant takes the rule as
            // given and does not clear the cache.
            if (toDirectoryId <= 0)
                return BadRequest("toDirectoryId can not be 0");
            if (id <= 0)
                return BadRequest("Id can not be 0");

            var taskId = _directoryService.CopyDirectory(new List<long> { id }, toDirectoryId, CurrentUser, rule);
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }
        #endregion


        #region Duplicate

        /// <summary>
        /// Asks the directory service to duplicate one directory and returns the task id it gives;
        /// ids of zero or less are refused with 400.
        /// </summary>
        [HttpPost]
        [Route("Duplicate")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Duplicate(long id)
        {
            if (id <= 0)
                return BadRequest("Id of directory cannot be less then 0");
            var taskId = _directoryService.DuplicateDirectory(id, CurrentUser);
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }

        #endregion

        #region Archive

        /// <summary>
        /// Archive
        /// </summary>
        /// <param name="id">Id of directory</param>
        /// <param name="uid"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("Archive")]
        [AllowAnonymous]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver),
            AllowEmpty = true, ApplyToAnonymous = true)]
        public IActionResult Archive(long id, string uid)
        {
            // The access check must come first: it throws for anonymous callers without a usable
            // link, and for any caller whose link directory is not available.
            EnsureArchiveMyDocumentsAccess(id, uid);

            // A device is resolved for every archive request, signed in or not, and passed to the
            // service together with the uid.
            var deviceUid = GetOrAddDevice();
            var device = _deviceManager.GetOrAddDevice(deviceUid);
            var taskId = _directoryService.ArchiveDirectory(new ArchiveDirectoryRequest
            {
                Uid = uid,
                Id = id,
                User = CurrentUser,
                Device = device
            });
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }

        /// <summary>
        /// Archive
        /// </summary>
        /// <param name="request">Create archive request</param>
        /// <returns></returns>
        [HttpPost]
        [AllowAnonymous]
        [Route("Archive")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver),
            AllowEmpty = true, ApplyToAnonymous = true)]
        public IActionResult Archive([FromBody] ArchiveDirectoryRequestModel request)
        {
            // The body variant can limit the archive to chosen documents and subdirectories and
            // set a destination; it runs the same access check as the GET variant.
            if (request == null)
                return BadRequest();
            EnsureArchiveMyDocumentsAccess(request.Id, request.Uid);
            var deviceUid = GetOrAddDevice();
            var device = _deviceManager.GetOrAddDevice(deviceUid);
            var taskId = _directoryService.ArchiveDirectory(new ArchiveDirectoryRequest
            {
                DocumentIds = request.DocumentIds,
                Id = request.Id,
                SubDirectoryIds = request.SubDirectoryIds,
                Uid = request.Uid,
                User = CurrentUser,
                Device = device,
                DestId = request.DestId
            });
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }

        /// <summary>
        /// Gates archive requests by caller kind and link, throwing ApiException on refusal and
        /// returning normally when access is allowed.
        /// </summary>
        private void EnsureArchiveMyDocumentsAccess(long directoryId, string? uid)
        {
            var isAnonymous = CurrentUser == null;
            // No uid: a signed-in caller passes at once and an anonymous caller gets Unauthorized.
            if (string.IsNullOrWhiteSpace(uid))
            {
                if (isAnonymous)
                    throw new ApiException(ApiStatusCode.Unauthorized, "You does not have access right to Directory");
                return;
            }

            // A uid whose link is missing or has no right to directoryId stops anonymous callers
            // with NoRights, while signed-in callers return and go on without the link.
            var link = _linkService.GetLink(uid);
            if (link == null || !_directoryService.HasRightToDirectory(link, directoryId))
            {
                if (isAnonymous)
                    throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
                return;
            }

            // A valid link still needs directoryId in the available set; this final check applies
            // to signed-in and anonymous callers alike.
            var available = _directoryService.GetAvailableDirectoryIds(new[] { directoryId }).Contains(directoryId);
            if (!available)
                throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
        }

        #endregion

        #region Copy

        /// <summary>
        /// Copy
        /// </summary>
        /// <param name="request">request</param>
        /// <returns></returns>
        [HttpPost]
        [Route("Copy")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Copy(MoveDirectoryRequest request)
        {
            // Checks the body in order: body present, target id present and positive, Ids not
            // empty; each failure returns 400 before any service call.
            if (request == null)
                return BadRequest("request can not be null");
            if (request.ToDirectoryId == null)
                return BadRequest("toDirectoryId can not be null");
            if (request.ToDirectoryId <= 0)
                return BadRequest("toDirectoryId can not be 0");
            if (!request.Ids.FastAny())
                return BadRequest("Id can not be 0");

            // A missing rule becomes CheckConflict. The cache is cleared as soon as the service
            // returns the task id.
            var taskId = _directoryService.CopyDirectory(request.Ids, request.ToDirectoryId.Value, CurrentUser, request.Rule ?? CopyRules.CheckConflict);
            ClearCache();
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }

        #endregion

        #region ClearCache

        /// <summary>
        /// ClearCache
        /// </summary>
        /// <returns></returns>
        void ClearCache()
        {
            // Empties the whole directory-list cache rather than only the affected entries.
            _cache.Clear();
        }
        #endregion

        #region GetShares

        /// <summary>
        /// GetShares
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [Route("GetShares")]
        public IActionResult GetShares()
        {
            // Returns whatever the document service reports as directory shares for the current
            // user.
            var result = _documentService.GetDirectoryShares(CurrentUser);
            return Ok(result);
        }
        #endregion

        #region ShareBulk

        /// <summary>
        /// ShareBulk
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("ShareBulk")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult ShareBulk([FromBody] MassOperationRequest[] request)
        {
            // Elements are validated and queued one by one. An invalid element throws
            // ApiException, so earlier elements are already queued and later ones are never
            // reached; for example, with three elements where the second has no AccessType, only
            // the first is queued.
            if (request == null)
                return BadRequest();

            foreach (MassOperationRequest massOperationRequest in request)
            {
                ShareMethod(massOperationRequest);
            }

            return Ok(true);
        }

        /// <summary>
        /// Share
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("Share")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Share([FromBody] MassOperationRequest request)
        {
            // A null body is not turned into a 400 here; ValidateShare throws a Bad ApiException
            // for it.
            ShareMethod(request);
            return Ok(true);
        }

        /// <summary>
        /// Validation must come first because MapAndSaveShare dereferences Ids and AccessType.Value
        /// without checks.
        /// </summary>
        private void ShareMethod(MassOperationRequest? request)
        {
            ValidateShare(request);

            MapAndSaveShare(request);
        }

        /// <summary>
        /// Only null values are refused: empty Ids or empty user and role lists pass. At least one
        /// of ToUserIds and ToRoleIds must be non-null, and AccessType must be set.
        /// </summary>
        private static void ValidateShare(MassOperationRequest? request)
        {
            if (request == null)
                throw new ApiException(ApiStatusCode.Bad, "Request can not be empty");
            if (request.Ids == null)
                throw new ApiException(ApiStatusCode.Bad, "Ids can not be empty");
            if (request.ToUserIds == null && request.ToRoleIds == null)
                throw new ApiException(ApiStatusCode.Bad, "ToUserIds or ToRoleIds can not be empty");
            if (request.AccessType == null)
                throw new ApiException(ApiStatusCode.Bad, "AccessType can not be empty");
        }

        /// <summary>
        /// Notify is forced on for any access type above ViewAndRights in enum order; for example,
        /// Notify false with ViewAndRights stays false, but with a higher access type it becomes
        /// true. Recursive defaults to true, and the share goes through ShareEntityQueue.
        /// </summary>
        private void MapAndSaveShare(MassOperationRequest request)
        {
            var requestInternal = new ShareEntityRequest
            {
                User = CurrentUser,
                Ids = request.Ids.ToList(),
                UserIds = request.ToUserIds,
                EntityType = EntityTypes.Directory,
                Type = request.AccessType.Value,
                RoleIds = request.ToRoleIds,
                Notify = request.Notify || request.AccessType.Value > AccessType.ViewAndRights,
                Recursive = request.Recursive ?? true,
                ApiContext = GetApiContext()
            };
            _documentService.ShareEntityQueue(requestInternal);
        }
        #endregion

        #region UnShareBulk

        /// <summary>
        /// UnShareBulk
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("UnShareBulk")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult UnShareBulk([FromBody] MassOperationRequest[] request)
        {
            // Same step-by-step behaviour as ShareBulk: a failing element throws after earlier
            // ones are already unshared. Success returns an empty 200.
            if (request == null)
                return BadRequest();
            foreach (MassOperationRequest massOperationRequest in request)
            {
                UnShareMethod(massOperationRequest);
            }

            return Ok();
        }

        /// <summary>
        /// UnShare
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("UnShare")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult UnShare([FromBody] MassOperationRequest request)
        {
            UnShareMethod(request);

            return Ok();
        }

        /// <summary>
        /// Reuses ValidateShare, so AccessType must be present even though it is not copied into
        /// the request. Notify is taken as sent, Recursive defaults to true, and the call goes to
        /// UnShareEntity rather than the queue used for sharing.
        /// </summary>
        private void UnShareMethod(MassOperationRequest? request)
        {
            ValidateShare(request);
            var requestInternal = new ShareEntityRequest
            {
                User = CurrentUser,
                Ids = request.Ids.ToList(),
                UserIds = request.ToUserIds,
                Notify = request.Notify,
                RoleIds = request.ToRoleIds,
                EntityType = EntityTypes.Directory,
                Recursive = request.Recursive ?? true,
                ApiContext = GetApiContext()
            };
            _documentService.UnShareEntity(requestInternal);
        }
        #endregion

        #region GetDocuments

        /// <summary>
        /// Get directory by id
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("GetDocuments")]
        public PagingResult<DocumentDataModel> GetDocuments([FromBody] DocumentDirectoryRequest request)
        {
            // A null body throws ArgumentNullException. The caller's user and API context always
            // overwrite whatever the body carried.
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            var user = CurrentIdentity.User;
            request.User = user;
            // Without an explicit Id the first of Ids is used; for example, Ids [7, 9] with no Id
            // gives Id 7.
            if (request.Id == null)
                request.Id = request.Ids?.FirstOrDefault();
            request.ApiContext = GetApiContext();
            var documents = _directoryService.GetDocuments(request);

            return documents;
        }

        #endregion

        #region MarkAsRead

        /// <summary>
        /// MarkAsRead
        /// </summary>
        /// <param name="id">id of directory</param>
        /// <returns></returns>
        [HttpGet]
        [Route("MarkAsRead")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult MarkAsRead(long id)
        {
            // The action is logged before the directory is marked. The directory is fetched only
            // for its name, and a missing one logs an empty name instead of failing.
            var directory = _directoryService.GetDirectory(id);
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.DocumentMarkAsRead, new { id },
                $"Директория '{directory?.Name}' помечена как прочитанная", EntityTypes.Directory, id);

            // The read mark is stamped with the current UTC time.
            _directoryService.MarkDirectoryAsRead(id, CurrentIdentity.User, DateTime.UtcNow);
            return Ok(true);
        }

        #endregion

        #region Clear

        /// <summary>
        /// Clear
        /// </summary>
        /// <param name="id">id of directory</param>
        /// <returns></returns>
        [HttpGet]
        [Route("Clear")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Clear(long? id)
        {
            // A null id returns 400; otherwise the single id is wrapped in an array and the task
            // id from the document service is returned.
            if (id == null)
                return BadRequest("id can not be null");
            var taskId = _documentService.ClearDirectory(new[] { id.Value }, CurrentUser);
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }

        #endregion

        #region Rename

        /// <summary>
        /// Rename
        /// </summary>
        /// <param name="id">id of directory</param>
        /// <param name="name">new name of directory</param>
        /// <returns></returns>
        [HttpGet]
        [Route("Rename")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Rename(long id, string name)
        {
            // A non-positive id returns 400, but a blank name throws ApiException 53001; both
            // checks run before the service call.
            if (id <= 0)
                return BadRequest("Id can not be less than 0");
            
            if (string.IsNullOrWhiteSpace(name))
                throw new ApiException(ApiStatusCode.Bad, 53001, "Name cannot be empty or whitespace");
            
            // The renamed directory from the service is returned after the cache is emptied.
            var directory = _directoryService.RenameDirectory(id, name, CurrentUser);
            ClearCache();
            return Ok(directory);
        }

        #endregion

        #region Restore

        [HttpPost]
        [Route("Restore")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Restore([FromBody] MoveDirectoryRequest request)
        {
            // Only a null body or null Ids are refused, so an empty Ids list still reaches the
            // service. ToDirectoryId may be null and is passed on, and the rule defaults to
            // CheckConflict.
            if (request?.Ids == null)
                return BadRequest("Ids is empty");
            var rule = request.Rule.GetValueOrDefault(CopyRules.CheckConflict);
            var taskId = _documentService.RestoreDirectory(request.Ids.ToArray(), CurrentUser, request.ToDirectoryId, rule);
            ClearCache();
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }
        #endregion

        #region Update

        /// <summary>
        /// Update
        /// </summary>
        /// <param name="request">UpdateDocumentDirectoryRequest</param>
        /// <returns></returns>
        [HttpPut]
        [Route("Update")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Update([FromBody] UpdateDocumentDirectoryRequest request)
        {
            // A null name means keep the stored one, but a name that is present and blank is
            // refused with 53001.
            if (request?.Name != null && string.IsNullOrWhiteSpace(request.Name))
                throw new ApiException(ApiStatusCode.Bad, 53001, "Name cannot be empty or whitespace");
            
            // The stored directory is loaded both for the rights check and as the source of
            // fallback values.
            var dir = _directoryService.GetDirectory(request.Id);
            if (dir == null)
                return NotFound($"Directory not found {request.Id}");
            var user = CurrentUser;
            // Requires the Download access level on the directory, the same level that HasWritable
            // tests; otherwise 406.
            if (!_directoryService.HasRightsToDirectory(dir.Id, user, AccessType.Download))
                return StatusCode(StatusCodes.Status406NotAcceptable);
            // A directory with no parent is sent with ParentId 0.
            var parentId = dir.ParentId ?? 0;
            // Name, description and icon fall back to stored values when omitted, while Color,
            // RoleIds, UserIds and SendNotification are taken from the request as they are, so an
            // omitted value is sent as null. Order and AuthorId always come from the stored
            // directory, and CustomerId from the caller.
            var directory = _directoryService.UpdateDirectory(new DocumentDirectoryDto()
            {
                Id = request.Id,
                CustomerId = user.CustomerId,
                Name = request.Name ?? dir.Name,
                Description = request.Description ?? dir.Description,
                IconId = request.IconId ?? dir.IconId,
                Color = request.Color,
                Order = dir.Order,
                RoleIds = request.RoleIds,
                UserIds = request.UserIds,
                AuthorId = dir.AuthorId,
                ParentId = parentId,
                SendNotification = request.SendNotification
            });

            ClearCache();
            return Ok(directory);
        }
        #endregion

        #region CreateArchive

        /// <summary>
        /// CreateArchive
        /// </summary>
        /// <param name="id">id of directory</param>
        /// <param name="destId">id directory for archive file</param>
        /// <returns></returns>
        [HttpGet]
        [Route("CreateArchive")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult CreateArchive(long id, long destId)
        {
            // A destId of zero or less means archive into the source directory itself: id 12 with
            // destId 0 gives destId 12.
            if (destId <= 0)
                destId = id;

            var taskId = _directoryService.CreateArchiveDirectory(id, CurrentUser, destId);
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }

        /// <summary>
        /// CreateArchive
        /// </summary>
        /// <param name="request">Create archive request</param>
        /// <returns></returns>
        [HttpPost]
        [Route("CreateArchive")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult CreateArchive([FromBody] ArchiveDirectoryRequestModel request)
        {
            if (request == null)
                return BadRequest();
            // Same default as the GET variant, written back into the request model; the chosen
            // document and subdirectory ids are then passed on.
            if (request.DestId <= 0)
                request.DestId = request.Id;

            var taskId = _directoryService.CreateArchiveDirectory(request.Id, CurrentUser, request.DestId, request.DocumentIds, request.SubDirectoryIds);
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }
        #endregion

        #region AddSubDirectory

        /// <summary>
        /// AddSubDirectory
        /// </summary>
        /// <param name="request">Request for add sub directory</param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpPost]
        [Route("AddSubDirectory")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver),
            AllowEmpty = true, ApplyToAnonymous = true)]
        public IActionResult AddSubDirectory([FromBody] AddDocumentDirectoryRequest request)
        {
            // Order of checks: body present, name not blank (53001), then type. Only after these
            // is a parent looked up.
            if (request == null)
                return BadRequest("Request can not be null");
            if (string.IsNullOrWhiteSpace(request.Name))
                throw new ApiException(ApiStatusCode.Bad, 53001, "Name cannot be empty or whitespace");
            
            // Only Project and MyDoc directories may be created here; any other type returns 400.
            if (request.Type != DirectoryType.Project && request.Type != DirectoryType.MyDoc)
                return BadRequest($"Directory can not be type {request.Type}");
            // Anonymous callers are recorded as user -1, both here and as author and owner below.
            var userId = CurrentUser?.Id ?? -1;
            // When the body has no uid, the DirectoryUid request header is used instead.
            if (string.IsNullOrWhiteSpace(request.Uid))
                request.Uid = Request.Headers["DirectoryUid"].ToString();

            var parent = request.ParentId == null ? null : _directoryService.GetDirectory(request.ParentId.Value);
            LinkItem link = null;
            // A link to a directory overrides ParentId, and the linked directory becomes the
            // parent. A link to another entity type leaves the parent unchanged but is still
            // passed to the upload rights check.
            if (!string.IsNullOrWhiteSpace(request.Uid))
            {
                link = _linkService.GetLink(request.Uid);
                if (link?.EntityType == EntityTypes.Directory)
                {
                    parent = _directoryService.GetDirectory(link.EntityId);
                }
            }
            // Without a ParentId or a directory link there is no parent, and the request returns
            // 400.
            if (parent == null)
                return BadRequest("Parent id can no be null");
            // Upload rights are checked on the final parent, with the link if any, so the check
            // can take the link into account for anonymous callers.
            if (!_documentService.CheckUploadRights(parent.Id, CurrentUser, link))
                return StatusCode(StatusCodes.Status406NotAcceptable, $"Does not have access rights to {parent.Id}");
          
            // The new directory takes the parent's CustomerId, not the caller's.
            var addSubDirectory = _directoryService.AddDirectory(new DocumentDirectoryDto()
            {
                CustomerId = parent.CustomerId,
                Name = request.Name,
                Color = request.Color,
                Description = request.Description,
                IconId = request.IconId,
                Order = request.Order,
                ParentId = parent.Id,
                RoleIds = request.RoleIds,
                UserIds = request.UserIds,
                AuthorId = userId,
                OwnerId = userId,
                SendNotification = request.SendNotification,
                Type = request.Type
            });
            // Audit entries are written before the cache is cleared and the new directory is
            // returned.
            SaveUserActions(addSubDirectory, parent);
            ClearCache();
            return Ok(addSubDirectory);
        }

        /// <summary>
        /// Writes two audit entries in one save: one against the new directory and a copy flagged
        /// IsAdditional against the parent, so the event is recorded against both entities.
        /// Anonymous callers fall back to user -1 and to the new directory's customer.
        /// </summary>
        private void SaveUserActions(DocumentDirectory addSubDirectory, DocumentDirectoryDataModel parent)
        {
            var ua = new UserActionData
            {
                UserId = CurrentUser?.Id ?? -1,
                Type = UserActionType.DirectorySubAdd,
                Date = DateTime.UtcNow,
                EntityType = EntityTypes.Directory,
                EntityId = addSubDirectory.Id,
                CustomerId = CurrentUser?.CustomerId ?? addSubDirectory.CustomerId,
                Obj = new DirectoryUserActionJson
                {
                    Name = addSubDirectory.Name,
                    DirectoryId = addSubDirectory.Id,
                    ParentId = parent.Id,
                    ParentName = parent.Name,
                    Context = GetApiContext()
                }
            };
            // The clone is taken after all shared fields are set, so the two entries differ only
            // in EntityId and IsAdditional.
            var cloneData = ua.Clone();

            cloneData.EntityId = parent.Id;
            cloneData.IsAdditional = true;
            _actionService.Save(new List<UserActionData> { ua, cloneData });
        }

        #endregion

        #region GenerateLink

        /// <summary>
        /// GenerateLink
        /// </summary>
        /// <param name="id">id of directory</param>
        /// <param name="lifeTime">lifeTime link</param>
        /// <param name="accessType">type of access</param>
        /// <returns></returns>
        [HttpGet]
        [Route("GenerateLink")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GenerateLink(long id, LinkLifeTimeType lifeTime = default,
            AccessType accessType = AccessType.None)
        {
            // Omitted arguments give the default lifetime value and AccessType.None; the link
            // always targets a directory entity and carries the API context.
            var result = _linkService.CreateLink(new LinkItem()
            {
                EntityId = id,
                LifeTime = lifeTime,
                AccessType = accessType,
                EntityType = EntityTypes.Directory
            }, CurrentUser, context: GetApiContext());

            return Ok(result);
        }

        #endregion

        #region GetSubDirectory

        /// <summary>
        /// GetSubDirectory
        /// </summary>
        /// <param name="id">id of directory</param>
        /// <returns></returns>
        [HttpGet]
        [Route("GetSubDirectory")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public List<DocumentDirectoryDataModel>? GetSubDirectory(long id)
        {
            // The lookup only supplies a name for the log entry, which uses EntityTypes.None and
            // no entity id; a missing directory logs an empty name.
            var directory = _directoryService.GetDirectory(id);
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.GetSubDirectory, new { id },
                $"Получение поддиректорий для '{directory?.Name}'", EntityTypes.None);
            return _documentService.GetSubDirectory(new DocumentDirectoryRequest
            {
                Id = id,
                User = CurrentIdentity.User
            });
        }

        /// <summary>
        /// Folder tree, independent from <see cref="GetSubDirectory"/>.
        /// </summary>
        [HttpGet]
        [Route("Tree")]
        public ActionResult<List<DocumentFolderTreeNodeDataModel>> GetTree(
            DirectoryType sectionType = DirectoryType.MyDoc,
            string? id = null,
            string? parentId = null,
            int? depth = null,
            string? expandToId = null,
            string? sortField = null,
            int? sortOrder = null)
        {
            // Ids arrive as strings so that each malformed value gets its own 400 message; blank
            // values mean not given.
            if (!TryParseTreeId(id, out var idValue))
                return BadRequest("Invalid id");
            if (!TryParseTreeId(parentId, out var parentIdValue))
                return BadRequest("Invalid parentId");
            if (!TryParseTreeId(expandToId, out var expandToIdValue))
                return BadRequest("Invalid expandToId");

            // Parsed ids, depth, sort options and the current identity's user go to the directory
            // service, whose node list is returned as is.
            return _directoryService.GetFolderTreeNodes(new DocumentFolderTreeRequest
            {
                SectionType = sectionType,
                Id = idValue,
                ParentId = parentIdValue,
                Depth = depth,
                ExpandToId = expandToIdValue,
                User = CurrentIdentity.User,
                SortField = sortField,
                SortOrder = sortOrder
            });
        }

        /// <summary>
        /// Blank input gives true with null; "42" gives true with 42; "abc" or a value outside the
        /// long range gives false with null.
        /// </summary>
        private static bool TryParseTreeId(string? value, out long? id)
        {
            id = null;
            if (string.IsNullOrWhiteSpace(value))
                return true;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                id = parsed;
                return true;
            }

            return false;
        }
        #endregion

        #region Delete

        /// <summary>
        /// Delete
        /// </summary>
        /// <param name="id">id of directory</param>
        /// <returns></returns>
        [HttpDelete]
        [Route("Delete")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Delete(long id)
        {
            // Wraps the id in a mass request with IgnoreCache left at its default, so a repeated
            // call is subject to the same throttling as DeletePost.
            return DeletePost(new MassOperationRequest { Ids = new[] { id } });
        }

        /// <summary>
        /// Delete
        /// </summary>
        /// <param name="request"> mass operation request</param>
        /// <returns></returns>
        [HttpPost]
        [Route("Delete")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult DeletePost([FromBody] MassOperationRequest request)
        {
            // A null body or null Ids returns 400 before anything is cached.
            if (request?.Ids == null)
                return BadRequest();
            var idsForDelete = new List<long>();
            foreach (long directoryId in request.Ids)
            {
                var cantDel = $"dir_{directoryId}";
                // For example, deleting directory 5 twice in quick succession: the first call sets
                // dir_5 and deletes it, and the second finds dir_5, skips it and, with nothing
                // left, starts no task.
                if (!request.IgnoreCache && _cacheDelete.IsExists(cantDel))
                    continue;

                idsForDelete.Add(directoryId);

                // The key is set for every accepted id, with 5 passed as the cache lifetime
                // argument.
                _cacheDelete.SetValue(cantDel, directoryId.ToString(CultureInfo.InvariantCulture), 5);
            }

            // A taskId of 0 means no deletion was started.
            long taskId = 0;
            if (idsForDelete.FastAny())
            {
                taskId = _documentService.DeleteDirectory(idsForDelete.ToArray(), CurrentUser);
                ClearCache();
            }
            else
            {
                // When every id was skipped the reply is still 200, carrying Error 0 and a message
                // that lists all requested ids instead of a task id.
                return Ok(new
                {
                    Error = taskId,
                    Message = "To many times try to delete folder " + string.Join(",", request?.Ids) + " "
                });
            }

            var taskModel = new UserTaskResponseModel
            {
                TaskId = taskId
            };
            return Ok(taskModel);
        }
        #endregion

        #region Move

        /// <summary>
        /// Move
        /// </summary>
        /// <param name="id">id of directory</param>
        /// <param name="toDirectoryId">to directory id</param>
        /// <param name="rule"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("Move")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Move(long id, long toDirectoryId, CopyRules rule = CopyRules.CheckConflict)
        {
            // This variant does no id validation; the rule defaults to CheckConflict and the cache
            // is cleared after the move is started.
            var taskId = _documentService.MoveDirectory(new List<long> { id }, toDirectoryId, CurrentUser, rule);
            ClearCache();
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }

        /// <summary>
        /// Move
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("Move")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Move([FromBody] MoveDirectoryRequest request)
        {
            // Requires a body, non-empty Ids and a target id; each failure returns 400 before the
            // service is called.
            if (request == null)
                return BadRequest("request is null");
            if (!request.Ids.FastAny())
                return BadRequest("Ids can not be empty");
            if (request.ToDirectoryId == null)
                return BadRequest("To directory can not be null");

            // A missing rule becomes CheckConflict.
            var taskId = _documentService.MoveDirectory(request.Ids, request.ToDirectoryId.Value, CurrentUser, request.Rule.GetValueOrDefault(CopyRules.CheckConflict));
            ClearCache();
            return Ok(new UserTaskResponseModel
            {
                TaskId = taskId
            });
        }
        #endregion

        #region Conflict

        /// <summary>
        /// Check Directory conflicts
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Route("Conflict")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Conflict([FromBody] MoveDirectoryRequest request)
        {
            // Same checks as the POST Move, but it only asks the service about conflicts and
            // returns the answer, starting nothing and leaving the cache alone.
            if (request == null)
                return BadRequest("request is null");
            if (!request.Ids.FastAny())
                return BadRequest("Ids can not be empty");
            if (request.ToDirectoryId == null)
                return BadRequest("To directory can not be null");

            var resultConflict = _documentService.CheckDirectoryConflict(request.Ids, request.ToDirectoryId.Value, CurrentUser);
            return Ok(new
            {
                Conflict = resultConflict
            });
        }

        #endregion

        #region HasWritable

        /// <summary>
        /// HasWritable to directory
        /// </summary>
        /// <param name="id">directory id</param>
        /// <returns></returns>
        [HttpGet]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult HasWritable(long id)
        {
            // Logs the check first, then needs two rights to answer true: Download on the
            // directory and None-level access to an application record. The first check that fails
            // ends the call with false.
            var directory = _directoryService.GetDirectory(id);
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.TestAccessRightForDirectory, new { id },
                $"Проверка прав доступа на запись в директорию '{directory?.Name}'", EntityTypes.Directory, id);
            var result = _accessRightsService.HasRights(id, CurrentIdentity.User, EntityTypes.Directory,
                AccessType.Download);
            if (!result)
            {
                return Ok(false);
            }
            // Тв проверила прав на сдачу квит с помощью нового АПИ, поэтому провем проверка что приложение  арм разрешили добавление докомента
            var app = _applicationRepository.Find("arm");
            // Reuses result, so the final answer is the application check alone, which is reached
            // only after the directory check passed.
            result = _accessRightsService.HasRights(app.Id, CurrentIdentity.User, EntityTypes.Application, AccessType.None);
            return Ok(result);
        }
        #endregion

        #region History

        /// <summary>
        /// Get directory history
        /// </summary>
        /// <param name="id">directory id</param>
        /// <param name="offset"></param>
        /// <param name="count">Count of version</param>
        /// <returns></returns>
        [HttpGet]
        [Route("History")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult History(long id, int count, int offset)
        {
            // A missing directory throws Bad with 51019 before any rights check.
            var directory = _directoryService.GetDirectory(id);
            if (directory == null)
                throw new ApiException(ApiStatusCode.Bad, 51019, "NotFoundAll");
            // Any access level on the directory is enough to read its history; otherwise NoRights
            // (51006).
            if (!_directoryService.HasRightsToDirectory(id, CurrentIdentity.User, AccessType.None))
                throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
            // count and offset are passed to the history service unchanged, with no clamping.
            var items = _actionService.HistoryViewList(id, CurrentUser, EntityTypes.Directory, count, offset);
            return Ok(items);
        }
        #endregion
    }
}

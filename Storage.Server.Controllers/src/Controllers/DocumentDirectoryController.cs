/*
 * Serves the HTTP API for browsing, searching, sharing and changing directories. Each action
 * checks its input and builds a request object from query or body values plus the caller from the
 * base controller. It then hands the work to the directory, document, link and access-rights
 * services. Long operations such as copy, move, delete, restore, clear and archive return only a
 * task id. Several mutating actions empty a shared directory-list cache, and deletes pass through
 * a second cache that drops repeated requests for the same id. Anonymous callers reach a few
 * actions through a shared-link uid, which SharedLinkPasswordGuard checks before the link is
 * resolved.
 */
using System.Globalization;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Controllers.Helpers;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Documents;
using Storage.Server.Controllers.PermissionResolvers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.V2;
using Storage.Server.Dal.Core;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services;
using Storage.Server.Services.AccessRights;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Helpers;
using DocumentRequest = Storage.Server.Services.Documents.Entities.DocumentRequest;
using Storage.Server.Contracts.Dlp;
using LinkService = Storage.Server.Services.AccessRights.ILinkService;
using CacheService = Storage.Server.Services.ICache<string, System.Collections.Generic.List<Storage.Server.Services.Documents.Entities.DocumentDirectoryDataModel>>;
using CacheDeleteService = Storage.Server.Services.ICache<string, string>;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Каталоги
    /// </summary>
    [ApiController]
    [Route("api/v1/[controller]")]
    [Authorize]
    public class DocumentDirectoryController : BaseController
    {
        private readonly IDocumentService _documentService;
        private readonly IAccessRightsService _accessRightsService;
        /// <summary>
        /// Holds lists of directory data models under string keys. The controller never reads it
        /// and only empties it as a whole through ClearCache after copy, rename, restore, update,
        /// add, delete and move.
        /// </summary>
        private readonly CacheService _cache;
        /// <summary>
        /// Holds "dir_{id}" markers written by DeletePost so that a repeated delete of the same
        /// directory is skipped while the marker exists.
        /// </summary>
        private readonly CacheDeleteService _cacheDelete;
        private readonly IUserActionService _actionService;
        private readonly LinkService _linkService;
        private readonly IDirectoryService _directoryService;
        private readonly Contracts.V2.IDeviceManager _deviceManager;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IApplicationRepository _applicationRepository;
        private readonly Services.ILocalDocumentService _localDocumentService;

        /// <summary>
        /// All collaborators come from dependency injection and are kept for the life of the
        /// request; the controller keeps no other state.
        /// </summary>
        public DocumentDirectoryController(IDocumentService documentService,
            IAccessRightsService accessRightsService,
            CacheService cache,
            CacheDeleteService cacheDelete,
            IUserActionService actionService,
            LinkService linkService,
            IDirectoryService directoryService,
            Contracts.V2.IDeviceManager deviceManager,
            IMessageSettingsService messageSettingsService,
            IApplicationRepository applicationRepository,
            Services.ILocalDocumentService localDocumentService)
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

        [HttpGet]
        [Route("CopyPattern")]
        public IActionResult CopyPattern()
        {
            // Copies the directory pattern for the signed-in identity and always answers true; the
            // service call gives no result to pass back.
            var user = CurrentIdentity.User;
            _directoryService.CopyPattern(user);
            return Ok(true);
        }

        [HttpGet]
        [Route("Search")]
        public IActionResult Search([FromQuery]DocumentSearchRequestModel search)
        {
            // A null model is rejected with ArgumentNullException before any paging or filter
            // value is read.
            ArgumentNullException.ThrowIfNull(search);

            // Paging is clamped before either search runs: a negative or missing Offset becomes 0,
            // and Size defaults to 100 and is held to 0..1000, so Size 5000 gives 1000 and Size -3
            // gives 0.
            var offset = Math.Max(0, search.Offset ?? 0);
            var size = Math.Min(1000, Math.Max(0, search.Size ?? 100));
            // CustomScopes is split into single directory types; null means no custom scope
            // filter.
            var directoryTypes = ExpandDirectoryTypes(search.CustomScopes);
            var mask = DocumentNameMask.Parse(search.Name);
            // The creation-date range is built only to learn whether a lower bound exists; its
            // From decides below whether sorting is passed to the document search.
            var creationDateRange = new SearchDateRange(search.CreationDate, search.CreationDateFrom, search.CreationDateTo);
            var hasCreationDateFilter = creationDateRange.From != null;
            // An invalid name mask stops the request with 400 and the parser's error text, before
            // either service is called.
            if (mask.Status == DocumentNameMaskStatus.Invalid)
                throw new ApiException(ApiStatusCode.BadRequest, mask.Error);

            // The directory search gets the same filters as the document search and always
            // receives the sort settings. It also gets Id only when one was sent, so a missing Id
            // leaves the request unscoped.
            var directoryRequest = new DocumentDirectoryRequest
                                       {
                                           Like = search.Text,
                                           Offset = offset,
                                           Size = size,
                                           SortOrder = search.SortOrder,
                                           SortField = search.SortField,
                                           IncludeHidden = search.IncludeHidden ?? false,
                                           SearchScope = search.Scope,
                                           CustomScopesDirectory = directoryTypes,
                                           FileTypes = search.FileTypes,
                                           Name = search.Name,
                                           Contents = search.Contents,
                                           CreationDate = search.CreationDate,
                                           CreationDateFrom = search.CreationDateFrom,
                                           CreationDateTo = search.CreationDateTo,
                                           ModificationDate = search.ModificationDate,
                                           ModificationDateFrom = search.ModificationDateFrom,
                                           ModificationDateTo = search.ModificationDateTo,
                                           Owner = search.Owner,
                                           OwnerIds = search.OwnerIds?.ToList(),
                                           AccessGivenToUserIds = search.AccessGivenToUserIds?.ToList(),
                                           AccessGrantedByUserIds = search.AccessGrantedByUserIds?.ToList(),
                                           CategoryIds = search.CategoryIds?.ToList()
                                       };
            if (search.Id != null)
            {
                directoryRequest.Id = search.Id.Value;
            }
            var user = CurrentUser;
            directoryRequest.User = user;
            // Documents are searched with previews and with the optional Field and ExactMatch.
            // SortField and SortOrder are forwarded only when the creation-date range has a From
            // value; otherwise they are null and the service orders by its own default.
            var resultDocuments = _documentService.SearchDocumentsPage(new DocumentRequest
                                                                           {
                                                                               Like = search.Text,
                                                                               DirectoryId = search.Id,
                                                                               Size = size,
                                                                               Offset = offset,
                                                                               Field = search.Field,
                                                                               SortField = hasCreationDateFilter ? search.SortField : null,
                                                                               SortOrder = hasCreationDateFilter ? search.SortOrder : null,
                                                                               User = user,
                                                                               NeedPreview = true,
                                                                               IncludeHidden = search.IncludeHidden ?? false,
                                                                               SearchScope = search.Scope,
                                                                               CustomScopesDirectory = directoryTypes,
                                                                               FileTypes = search.FileTypes,
                                                                               Name = search.Name,
                                                                               CreationDate = search.CreationDate,
                                                                               CreationDateFrom = search.CreationDateFrom,
                                                                               CreationDateTo = search.CreationDateTo,
                                                                               ModificationDate = search.ModificationDate,
                                                                               ModificationDateFrom = search.ModificationDateFrom,
                                                                               ModificationDateTo = search.ModificationDateTo,
                                                                               Contents = search.Contents,
                                                                               ExactMatch = search.ExactMatch,
                                                                               Owner = search.Owner,
                                                                               OwnerIds = search.OwnerIds?.ToList(),
                                                                               AccessGivenToUserIds = search.AccessGivenToUserIds?.ToList(),
                                                                               AccessGrantedByUserIds = search.AccessGrantedByUserIds?.ToList(),
                                                                               CategoryIds = search.CategoryIds?.ToList()
                                                                           });
            // Directories are searched after documents, and both results go into one response.
            var resultDirectories =  _directoryService.SearchDirectory(directoryRequest);
            // totalCountDirectories is the number of directories in the returned list, while
            // documents report the service's TotalCount next to the current page.
            return Ok(new
                      {
                          Directories = new
                                            {
                                                resultDirectories,
                                                totalCountDirectories = resultDirectories.Count
                                            },
                          Documents = new
                                          {
                                              items = resultDocuments.Items,
                                              totalCount = resultDocuments.TotalCount
                                          }
                      });
        }

        /// <summary>
        /// Lets clients send the same search model in a body, for filters too long for a query
        /// string; it runs the GET logic unchanged.
        /// </summary>
        [Route("Search")]
        [HttpPost]
        public IActionResult SearchPost([FromBody] DocumentSearchRequestModel search)
        {
            return Search(search);
        }

        /// <summary>
        /// Turns each requested type into the named DirectoryType values whose bits it contains,
        /// leaving out None and Unknown and skipping repeats. An entry equal to MyDocument | Trash
        /// yields MyDocument and Trash, plus any other named value whose bits are all set in it.
        /// Null, an empty array or a result with no entries gives null, which callers treat as no
        /// filter.
        /// </summary>
        private static List<DirectoryType> ExpandDirectoryTypes(DirectoryType[] types)
        {
            if (types == null || types.Length == 0)
                return null;

            var list = new List<DirectoryType>(types.Length);
            foreach (var type in types)
            {
                // Every named value is tested against each requested entry, so the cost is entries
                // times enum members; list.Contains keeps a type listed once even when several
                // entries include it.
                foreach (DirectoryType documentType in Enum.GetValues<DirectoryType>())
                {
                    if (documentType != DirectoryType.None &&
                        documentType != DirectoryType.Unknown &&
                        type.HasFlag(documentType) &&
                        !list.Contains(documentType))
                    {
                        list.Add(documentType);
                    }
                }
            }

            return list.FastAny() ? list : null;
        }

        /// <summary>
        /// Получить каталоги
        /// </summary>
        [HttpGet]
        [AllowAnonymous]
        [Route("Get")]
        [FilterMyDocumentsRoot]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true, ApplyToAnonymous = true)]
        public ICollection<DocumentDirectoryDataModel> GetInfo(long? id, string uid = null, DirectoryType? type = null,
            bool recursive = false, string like = null, int? size = 1000, int? offset = null,
            int? sortOrder = null, string sortField = null, string mimeType = null, string extension = null,
            bool? includeHidden = false)
        {
            // Anonymous access is allowed, so user may be null; the request starts with the caller
            // as owner and is changed below when a shared-link uid is given.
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
            List<DocumentDirectoryDataModel> result;

            // With a uid the tree is read through the link. The password guard runs first, the
            // link is resolved for the current user, and User is cleared so the service judges
            // access by the link alone.
            if (!string.IsNullOrEmpty(uid))
            {
                SharedLinkPasswordGuard.EnsureSharedLinkAccess(this, uid);
                request.AccessByLink = _linkService.GetLink(uid, user, true);
                request.User = null;

                if (!string.IsNullOrWhiteSpace(uid))
                {
                    // The caller's device is registered under a uid made from the configured
                    // domain, falling back to the default domain, so link access is tied to a
                    // device record.
                    var domain = _messageSettingsService.GetDefault(
                        TokenResponseExtension.KeyDomain,
                        TokenResponseExtension.DefaultDomain);
                    var deviceUid = AddDeviceUid(domain);
                    request.Device = _deviceManager.GetOrAddDevice(deviceUid);
                }
            }
            // With no signed-in user and no resolved link, the request is refused before any
            // directory data is read.
            if (user == null && request.AccessByLink == null)
            {
                if (request.User == null)
                {
                    throw new ApiException(ApiStatusCode.Unauthorized,
                        "You does not have access right to Directory");
                }
                throw new ApiException(ApiStatusCode.NotAcceptable,
                    "You does not have access right to Directory");
            }

            // An explicit id is applied first; a special type given by a signed-in user may
            // replace it below.
            if (id != null)
            {
                request.Id = id.Value;
            }

            // Only the eight listed system directory types are looked up for the signed-in user,
            // and the found directory's id overrides any id sent. Other types, an unknown
            // directory or an anonymous caller leave the id as it was.
            if (type != null && user != null)
            {
                if (type ==  DirectoryType.MyDocument || type == DirectoryType.Trash || type == DirectoryType.Templates || type == DirectoryType.Incoming || type == DirectoryType.Outgoing || type == DirectoryType.Shared || type == DirectoryType.Shortcut || type == DirectoryType.Favorite)
                {
                    var dir = _directoryService.GetDirectory(type.Value, user);
                    if (dir != null)
                    {
                        request.Id = dir.Id;
                    }
                }
            }
            result = _directoryService.GetDirectoryTree(request);
            // For link access to a specific id, the tree is already loaded, but the response is
            // still refused with NoRights unless the directory service lists that id as available.
            if (request.AccessByLink != null && request.Id.HasValue)
            {
                if (!_directoryService.GetAvailableDirectoryIds(new[] { request.Id.Value })
                        .Contains(request.Id.Value))
                {
                    throw new ApiException(ApiStatusCode.NotAcceptable, (int)MessagesCode.NoRights, "NoRights");
                }
            }

            // All documents from every returned directory are gathered so DLP flags for the
            // Download action can be set on them in one call; a null result or one with no
            // documents skips the call.
            var docs = result?.Where(x => x.Documents.FastAny()).SelectMany(x => x.Documents).ToList();
            if (docs.FastAny())
            {
                _localDocumentService.ApplyDlpFlags(docs, DlpScanActions.Download, user);
            }

            // Opening through a uid is logged as DirectoryOpenUid with the whole request, the link
            // and the API context; an anonymous caller is recorded with UserId -1 and no customer.
            if (!string.IsNullOrEmpty(uid))
            {
                _actionService.Save(new List<UserActionData>
                    {
                    new UserActionData
                    {
                        UserId = user?.Id ?? -1,
                        Type = UserActionType.DirectoryOpenUid,
                        Date = DateTime.UtcNow,
                        EntityId = request.AccessByLink?.EntityId,
                        CustomerId = user?.CustomerId,
                        Obj = new DirectoryOpenUidUserActionJson
                        {
                            Request = request,
                            Link = request.AccessByLink,
                            Context = GetApiContext()
                        }
                    }
                });
            }
            return result;
        }

        /// <summary>
        /// Копировать каталог
        /// </summary>
        [HttpGet]
        [Route("Copy")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Copy(long id, long toDirectoryId, CopyRules rule)
        {
            // Both ids must be positive; the single id is wrapped in a list and CopyDirectory
            // returns the id of the started task. Unlike the POST overload, this action does not
            // empty the directory cache.
            if (toDirectoryId <= 0)
                return BadRequest("toDirectoryId can not be 0");
            if (id <= 0)
                return BadRequest("Id can not be 0");
            var taskId = _directoryService.CopyDirectory(new List<long> { id }, toDirectoryId, CurrentUser, rule);
            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        /// <summary>
        /// Дублировать каталог
        /// </summary>
        [HttpPost]
        [Route("Duplicate")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Duplicate(long id)
        {
            // Only a positive id is accepted; the duplicate is made by a background task whose id
            // is returned.
            if (id <= 0)
                return BadRequest("Id of directory cannot be less then 0");
            var taskId = _directoryService.DuplicateDirectory(id, CurrentUser);

            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        /// <summary>
        /// Builds an archive of a whole directory. Anonymous callers are let through by the
        /// attribute only to reach the shared-link check in EnsureArchiveMyDocumentsAccess.
        /// </summary>
        [HttpGet]
        [Route("Archive")]
        [AllowAnonymous]
        [RequiresResolvedPermission(
            typeof(MyDocumentsDirectoryIdPermissionResolver),
            AllowEmpty = true,
            ApplyToAnonymous = true)]
        public IActionResult Archive(long id, string uid)
        {
            EnsureArchiveMyDocumentsAccess(id, uid);

            // A device record is fetched or created for every archive request, signed in or not,
            // and passed with the request to the directory service.
            var deviceUid = GetOrAddDevice();
            var device = _deviceManager.GetOrAddDevice(deviceUid);

            var request = new ArchiveDirectoryRequest
            {
                Uid = uid,
                Id = id,
                User = CurrentUser,
                Device = device
            };
            var taskId = _directoryService.ArchiveDirectory(request);

            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        /// <summary>
        /// Body version of Archive that can limit the archive to chosen documents and
        /// subdirectories and name a destination through DestId.
        /// </summary>
        [Route("Archive")]
        [HttpPost]
        [AllowAnonymous]
        [RequiresResolvedPermission(
            typeof(MyDocumentsDirectoryRequestPermissionResolver),
            AllowEmpty = true,
            ApplyToAnonymous = true)]
        public IActionResult Archive([FromBody] ArchiveDirectoryRequestModel request)
        {
            // A missing body is a 400 here, while the GET version always has an id and uid from
            // the query.
            if (request == null)
                return BadRequest();

            EnsureArchiveMyDocumentsAccess(request.Id, request.Uid);

            var deviceUid = GetOrAddDevice();
            var device = _deviceManager.GetOrAddDevice(deviceUid);

            var archiveRequest = new ArchiveDirectoryRequest
            {
                DocumentIds = request.DocumentIds,
                Id = request.Id,
                SubDirectoryIds = request.SubDirectoryIds,
                Uid = request.Uid,
                User = CurrentUser,
                Device = device,
                DestId = request.DestId
            };
            var taskId = _directoryService.ArchiveDirectory(archiveRequest);

            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        /// <summary>
        /// Applies only to shared-link access. The link must exist and grant AccessType.All on the
        /// directory, and the directory must be among the available ids, else 406 NoRights. The
        /// password guard runs before the link is resolved.
        /// </summary>
        private void EnsureArchiveMyDocumentsAccess(long directoryId, string uid)
        {
            // Без uid — право уже проверено фильтром RequiresResolvedPermission.
            if (string.IsNullOrWhiteSpace(uid))
                return;

            SharedLinkPasswordGuard.EnsureSharedLinkAccess(this, uid);
            var link = _linkService.GetLink(uid);
            if (link == null || !_directoryService.HasRightToDirectory(link, directoryId, AccessType.All))
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)MessagesCode.NoRights, "NoRights");

            var available = _directoryService
                .GetAvailableDirectoryIds(new[] { directoryId })
                .Contains(directoryId);
            if (!available)
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)MessagesCode.NoRights, "NoRights");
        }

        /// <summary>
        /// Копировать папку и ее содержимое
        /// </summary>
        [HttpPost]
        [Route("Copy")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Copy(MoveDirectoryRequest request)
        {
            // ToDirectoryId must be present and positive and Ids must hold at least one entry; the
            // conflict rule defaults to Copy. The cache is emptied once the copy task is started.
            if (request == null)
                return BadRequest("request can not be null");
            if (request.ToDirectoryId == null)
                return BadRequest("toDirectoryId can not be null");
            if (request.ToDirectoryId <= 0)
                return BadRequest("toDirectoryId can not be 0");
            if (!request.Ids.FastAny())
                return BadRequest("Id can not be 0");
            var taskId = _directoryService.CopyDirectory(request.Ids, request.ToDirectoryId.Value, CurrentUser, request.Rule ?? CopyRules.Copy);
            ClearCache();
            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        /// <summary>
        /// Clears every entry, not only those of the touched directories, so any cached directory
        /// list is rebuilt on next use.
        /// </summary>
        private void ClearCache()
        {
            _cache.Clear();
        }

        /// <summary>
        /// Получить возможные виды прав доступа к документам
        /// </summary>
        [HttpGet]
        [Route("GetShares")]
        public IActionResult GetShares()
        {
            // Returns the access kinds the document service offers to the current user for
            // directories.
            var rights = _documentService.GetDirectoryShares(CurrentUser);
            return Ok(rights);
        }

        [HttpPost]
        [Route("ShareBulk")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult ShareBulk([FromBody]MassOperationRequest[] request)
        {
            // Requests are validated and queued one at a time; an invalid entry throws, and
            // entries before it stay queued.
            if (request == null)
            {
                return BadRequest();
            }
            foreach (var req in request)
            {
                ShareMethod(req);
            }

            return Ok(true);
        }

        [Route("Share")]
        [HttpPost]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Share([FromBody]MassOperationRequest request)
        {
            // A null body reaches ValidateShare and becomes a 400 ApiException.
            ShareMethod(request);

            return Ok(true);
        }

        private void ShareMethod(MassOperationRequest request)
        {
            ValidateShare(request);
            MapAndSaveShare(request);
        }

        /// <summary>
        /// Only null is rejected: empty Ids or recipient arrays pass. At least one of ToUserIds and
        /// ToRoleIds must be non-null, and AccessType is required even for UnShare, which does not
        /// send it.
        /// </summary>
        private static void ValidateShare(MassOperationRequest request)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Request can not be empty");
            }

            if (request.Ids == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "Ids can not be empty");
            }

            if (request.ToUserIds == null && request.ToRoleIds == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "ToUserIds or ToRoleIds can not be empty");
            }
            if (request.AccessType == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, "AccessType can not be empty");
            }
        }

        /// <summary>
        /// Notify is forced on whenever the access type's numeric value is above None, so a request
        /// with Notify false and a read or write right still notifies. Recursive defaults to true,
        /// so sharing reaches subdirectories unless the client sends false.
        /// </summary>
        private void MapAndSaveShare(MassOperationRequest request)
        {
            var shareRequest = new ShareEntityRequest
            {
                User = CurrentUser,
                Ids = request.Ids.ToList(),
                UserIds = request.ToUserIds,
                EntityType = EntityTypes.Directory,
                Type = request.AccessType.Value,
                RoleIds = request.ToRoleIds,
                Notify = request.Notify || (int)request.AccessType.Value > (int)AccessType.None,
                Recursive = request.Recursive ?? true,
                ApiContext = GetApiContext()
            };
            // The share goes through ShareEntityQueue, and the action answers true without waiting
            // for its result.
            _documentService.ShareEntityQueue(shareRequest);
        }

        [Route("UnShareBulk")]
        [HttpPost]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult UnShareBulk([FromBody]MassOperationRequest[] request)
        {
            // Same pattern as ShareBulk: each entry is validated and removed in order, and the
            // first invalid one ends the loop with an exception.
            if (request == null)
            {
                return BadRequest();
            }
            foreach (var req in request)
            {
                UnShareMethod(req);
            }

            return Ok();
        }

        [Route("UnShare")]
        [HttpPost]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult UnShare([FromBody]MassOperationRequest request)
        {
            // Null is caught here with ArgumentNullException, while Share lets ValidateShare
            // answer 400 for the same case.
            ArgumentNullException.ThrowIfNull(request);
            UnShareMethod(request);

            return Ok();
        }

        private void UnShareMethod(MassOperationRequest request)
        {
            ValidateShare(request);

            // Notify is taken as sent and no access type is set, so the request removes access for
            // the given users and roles; Recursive again defaults to true.
            var shareRequest = new ShareEntityRequest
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
            _documentService.UnShareEntity(shareRequest);
        }

        [HttpPost]
        [Route("GetDocuments")]
        public async Task<PagingResult<DocumentDataModel>> GetDocuments([FromBody] DocumentDirectoryRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // The caller always comes from the identity, overwriting any User in the body. When Id
            // is absent the first of Ids is used, and Id stays null when both are missing.
            request.User = CurrentIdentity.User;
            if (!request.Id.HasValue)
            {
                request.Id = request.Ids?.FirstOrDefault();
            }

            request.ApiContext = GetApiContext();
            var result = await _directoryService.GetDocumentsAsync(request).ConfigureAwait(false);
            return result;
        }

        /// <summary>
        /// Помечает директорию как полностью прочитанную
        /// </summary>
        [HttpGet]
        [Route("MarkAsRead")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult MarkAsRead(long id)
        {
            // The directory is read only to put its name in the log text; when it is not found the
            // name part is empty. The action is logged before marking, and every document is
            // marked as read as of the current UTC time.
            var directory = _directoryService.GetDirectory(id);
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.MarkAsReadDirectory, new { id }, "Директория '" + directory?.Name + "' помечена как прочитанная", EntityTypes.Directory, id);
            _directoryService.MarkDirectoryAsRead(id, CurrentIdentity.User, DateTime.UtcNow);
            return Ok(true);
        }

        /// <summary>
        /// Очистить каталог
        /// </summary>
        [HttpGet]
        [Route("Clear")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Clear(long? id)
        {
            // A null id is a 400; otherwise clearing runs as a task over a one-element array and
            // its id is returned.
            if (id == null)
                return BadRequest("id can not be null");
            var taskId = _documentService.ClearDirectory(new[] { id.Value }, CurrentUser);
            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        /// <summary>
        /// Переименовать каталог
        /// </summary>
        [HttpGet]
        [Route("Rename")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Rename(long id, string name)
        {
            // The id must be positive and the name non-blank, the latter failing with code 53001.
            // The renamed directory is returned after the cache is emptied.
            if (id <= 0)
                return BadRequest("Id can not be less than 0");
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 53001, "Name cannot be empty or whitespace");
            }
            var directory = _directoryService.RenameDirectory(id, name, CurrentUser);
            ClearCache();
            return Ok(directory);
        }

        [HttpPost]
        [Route("Restore")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Restore([FromBody] MoveDirectoryRequest request)
        {
            // Ids is required, but ToDirectoryId may be null and is passed on as is. The name
            // conflict rule defaults to Copy.
            if (request?.Ids == null)
                return BadRequest("Ids is empty");

            var conflictRule = request.Rule ?? CopyRules.Copy;
            var taskId = _documentService.RestoreDirectory(request.Ids.ToArray(), CurrentUser, request.ToDirectoryId, conflictRule);
            ClearCache();
            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        [HttpPut]
        [Route("Update")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Update([FromBody] UpdateDocumentDirectoryRequest request)
        {
            // Name may be omitted to keep the current one, but a sent name that is empty or
            // whitespace fails with code 53001.
            ArgumentNullException.ThrowIfNull(request);
            if (request?.Name != null && string.IsNullOrWhiteSpace(request.Name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 53001, "Name cannot be empty or whitespace");
            }

            // Path separators in the name are replaced first, and the result must then hold no
            // forbidden characters.
            request.Name = FileNameHelper.ReplacePathSeparators(request.Name);
            FileNameHelper.EnsureNoForbiddenChars(request.Name);

            var directory = _directoryService.GetDirectory(request.Id);
            if (directory == null)
                return StatusCode(404, $"Directory not found {request.Id}");
            var user = CurrentUser;
            // The directory must exist (404 otherwise) and the caller must hold Write on it (406
            // otherwise) before anything is changed.
            var accessRight = _directoryService.HasRightsToDirectory(directory.Id, user, AccessType.Write);
            if (!accessRight)
            {
                return StatusCode(406);
            }
            // The parent is carried over unchanged so Update never moves a directory; a root
            // directory has no parent and is passed as 0.
            var parentId = directory.ParentId ?? 0;

            // Name, Description and IconId fall back to the stored values when not sent. Color,
            // RoleIds and UserIds are taken from the request with no fallback. Order and AuthorId
            // are kept from the stored directory.
            var dir = _directoryService.UpdateDirectory(new DocumentDirectoryDto
                                                      {
                                                          Id = request.Id,
                                                          CustomerId = user.CustomerId,
                                                          Name = request.Name ?? directory.Name,
                                                          Description = request.Description ?? directory.Description,
                                                          IconId = request.IconId != null ? request.IconId : directory.IconId,
                                                          Color = request.Color,
                                                          Order = directory.Order,
                                                          RoleIds = request.RoleIds,
                                                          UserIds = request.UserIds,
                                                          AuthorId = directory.AuthorId,
                                                          ParentId = parentId,
                                                          SendNotification = request.SendNotification
                                                      });
            ClearCache();
            return Ok(dir);
        }

        [HttpGet]
        [Route("CreateArchive")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult CreateArchive(long id, long destId)
        {
            // A destId of zero or less means the archive is placed in the archived directory
            // itself: id 42 with destId 0 becomes destId 42.
            if (destId <= 0)
            {
                destId = id;
            }
            var taskId = _directoryService.CreateArchiveDirectory(id, CurrentUser, destId, null, null);
            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        [HttpPost]
        [Route("CreateArchive")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult CreateArchive([FromBody] ArchiveDirectoryRequestModel request)
        {
            if (request == null)
                return BadRequest();
            // Same destination rule as the GET version; the body can also restrict the archive to
            // listed documents and subdirectories.
            if (request.DestId <= 0)
                request.DestId = request.Id;

            var taskId = _directoryService.CreateArchiveDirectory(
                request.Id,
                CurrentUser,
                request.DestId,
                request.DocumentIds,
                request.SubDirectoryIds);

            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        /// <summary>
        /// Creates a child directory for a signed-in user or for an anonymous caller holding a
        /// shared link. The uid comes from the body or, failing that, from the DirectoryUid header.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("AddSubDirectory")]
        [RequiresResolvedPermission(
            typeof(MyDocumentsDirectoryRequestPermissionResolver),
            AllowEmpty = true,
            ApplyToAnonymous = true)]
        public IActionResult AddSubDirectory([FromBody] AddDocumentDirectoryRequest request)
        {
            if (request == null)
                return BadRequest("Request can not be null");
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 53001, "Name cannot be empty or whitespace");
            }

            request.Name = FileNameHelper.ReplacePathSeparators(request.Name);
            FileNameHelper.EnsureNoForbiddenChars(request.Name);

            // Only plain (None) and Secure directories can be created here, and only the Copy and
            // Rename conflict rules or no rule are accepted.
            if (request.Type != DirectoryType.None && request.Type != DirectoryType.Secure)
                return BadRequest($"Directory can not be type {request.Type}");

            if (request.Rule is not null and not CopyRules.Copy and not CopyRules.Rename)
                return BadRequest($"Conflict rule {request.Rule} is not supported for directory creation");

            var user = CurrentUser;
            // An anonymous caller is recorded as author and owner -1.
            var userId = user?.Id ?? -1;

            if (string.IsNullOrWhiteSpace(request.Uid))
            {
                request.Uid = Request.Headers["DirectoryUid"].ToString();
            }

            // An explicit ParentId is looked up first and wins over the link target.
            var dirParent = request.ParentId.HasValue ? _directoryService.GetDirectory(request.ParentId.Value) : null;
            LinkItem linkItem = null;
            if (!string.IsNullOrWhiteSpace(request.Uid))
            {
                SharedLinkPasswordGuard.EnsureSharedLinkAccess(this, request.Uid);
                linkItem = _linkService.GetLink(request.Uid);
                // With no explicit parent, a directory link makes its target the parent. A uid
                // that resolves to no link leaves the parent unset.
                if (dirParent == null && linkItem?.EntityType == EntityTypes.Directory)
                {
                    dirParent = _directoryService.GetDirectory(linkItem.EntityId);
                }
            }

            // With no parent from ParentId or a directory link, the request is a 400. Upload
            // rights on the parent are then checked for the user together with any link, else 406.
            if (dirParent == null)
                return BadRequest("Parent id can no be null");
            if (!_documentService.CheckUploadRights(dirParent.Id, CurrentUser, linkItem))
            {
                return StatusCode(406, $"Does not have access rights to {dirParent.Id}");
            }

            // The new directory takes the parent's customer, not the caller's, so a directory
            // created through a link belongs to the parent's customer.
            var newDirectoryDto = new DocumentDirectoryDto
                                      {
                                          CustomerId = dirParent.CustomerId,
                                          Name = request.Name,
                                          Color = request.Color,
                                          Description = request.Description,
                                          IconId = request.IconId,
                                          Order = request.Order,
                                          ParentId = dirParent.Id,
                                          RoleIds = request.RoleIds,
                                          UserIds = request.UserIds,
                                          AuthorId = userId,
                                          OwnerId = userId,
                                          SendNotification = request.SendNotification,
                                          Type = request.Type
                                      };
            // A conflict rule is resolved against the parent only when the client sent one;
            // otherwise null goes to AddDirectory.
            var conflictRule = request.Rule is { } rule
                ? _localDocumentService.ResolveUploadConflictRule(dirParent.Id, user, linkItem, rule)
                : (CopyRules?)null;
            // isNew is false when AddDirectory hands back an existing directory instead of
            // creating one.
            var newDirectory = _directoryService.AddDirectory(newDirectoryDto, conflictRule, out var isNew);
            if (!isNew)
            {
                _documentService.CheckUploadRights(newDirectory.Id, user, linkItem);
            }

            // Only a newly created directory is logged; the cache is emptied in both cases.
            if (isNew)
            {
                SaveUserActions(newDirectory, dirParent);
            }

            ClearCache();
            return Ok(newDirectory);
        }

        private void SaveUserActions(DocumentDirectory addSubDirectory, DocumentDirectoryDataModel parent)
        {
            // Two records are saved: one tied to the new directory and a copy tied to the parent
            // and flagged IsAdditional, so the event appears in both histories. CustomerId falls
            // back to the new directory's customer for anonymous callers.
            var userAction = new UserActionData
            {
                UserId = CurrentUser?.Id ?? -1,
                Type = UserActionType.AddDirectory,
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
            var additionalAction = userAction.Clone();
            additionalAction.EntityId = parent.Id;
            additionalAction.IsAdditional = true;
            _actionService.Save(new List<UserActionData>{userAction, additionalAction});
        }

        [HttpGet, Route("GenerateLink")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GenerateLink(long id,
            LinkLifeTimeType lifeTime = LinkLifeTimeType.SingleCall,
            AccessType accessType = AccessType.None)
        {
            // By default the link is single-call with AccessType.None; lifetime and access can be
            // overridden from the query.
            var link = _linkService.CreateLink(new LinkItem { EntityId = id, LifeTime = lifeTime, AccessType = accessType, EntityType = EntityTypes.Directory }, CurrentUser, null, GetApiContext());
            return Ok(link);
        }

        [HttpGet]
        [Route("GetSubDirectory")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public List<DocumentDirectoryDataModel> GetSubDirectory(long id)
        {
            // The directory is read only for its name in the log text. Listing the children then
            // uses the identity's user, so this action needs a signed-in caller.
            var directory = _directoryService.GetDirectory(id);
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.GetSubDirectories, new { id }, "Получение поддиректорий для '" + directory?.Name + "'");
            return _documentService.GetSubDirectory(new DocumentDirectoryRequest
                                                        {
                                                            Id = id,
                                                            User = CurrentIdentity.User
                                                        });
        }

        /// <summary>
        /// Ленивое дерево папок.
        /// </summary>
        [HttpGet]
        [Route("Tree")]
        public ActionResult<List<DocumentFolderTreeNodeDataModel>> GetTree(
            DirectoryType sectionType = DirectoryType.Documents,
            string id = null,
            string parentId = null,
            int? depth = null,
            string expandToId = null,
            string sortField = null,
            int? sortOrder = null)
        {
            // Each id arrives as a string: blank means not given, while non-numeric text ends the
            // request with 400 naming the bad parameter. For example id "abc" gives "Invalid id"
            // and parentId " " gives null.
            if (!TryParseTreeId(id, out var parsedId))
                return BadRequest("Invalid id");
            if (!TryParseTreeId(parentId, out var parsedParentId))
                return BadRequest("Invalid parentId");
            if (!TryParseTreeId(expandToId, out var parsedExpandToId))
                return BadRequest("Invalid expandToId");

            // Depth, sort values and section type are passed on unchecked to the folder-tree
            // service, which builds the nodes.
            var request = new DocumentFolderTreeRequest
            {
                SectionType = sectionType,
                Id = parsedId,
                ParentId = parsedParentId,
                Depth = depth,
                ExpandToId = parsedExpandToId,
                User = CurrentIdentity.User,
                SortField = sortField,
                SortOrder = sortOrder
            };

            return _directoryService.GetFolderTreeNodes(request);
        }

        /// <summary>
        /// Returns true with null for a blank value and true with the number for an integer in
        /// invariant culture, so "12" gives 12. Text such as "1.5" or "abc" returns false.
        /// </summary>
        private static bool TryParseTreeId(string value, out long? id)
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

        [HttpDelete]
        [Route("Delete")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Delete(long id)
        {
            // A single id is wrapped in a mass request and sent through DeletePost, so the
            // repeat-delete check applies here too.
            var req = new MassOperationRequest();
            req.Ids = new long[] { id };
            return DeletePost(req);
        }

        [HttpPost]
        [Route("Delete")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult DeletePost([FromBody] MassOperationRequest request)
        {
            // A null body or null Ids is a 400.
            if (request?.Ids == null)
                return BadRequest();

            var ids = new List<long>();
            foreach (var id in request.Ids)
            {
                // An id whose "dir_{id}" marker is still in the delete cache is skipped unless
                // IgnoreCache is set. Each id that goes ahead gets a new marker with lifetime 5 on
                // the cache's own scale.
                var key = $"dir_{id}";
                if (!request.IgnoreCache && _cacheDelete.IsExists(key))
                    continue;
                ids.Add(id);
                _cacheDelete.SetValue(key, id.ToString(CultureInfo.InvariantCulture), 5);
            }
            var taskId = 0L;
            // The delete task starts only when at least one id survives. If all were skipped, the
            // answer is Ok with taskId 0 and a message instead of a UserTaskResponseModel.
            if (ids.FastAny())
            {
                taskId = _documentService.DeleteDirectory(ids.ToArray(), CurrentUser);
                ClearCache();
            }
            else
            {
                return Ok(new{taskId = taskId, message = $"To many times try to delete folder {string.Join(",", request.Ids)} "});
            }
            var usrTask = new UserTaskResponseModel() { TaskId = taskId };
            return Ok(usrTask);
        }

        [HttpGet]
        [Route("Move")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult Move(long id, long toDirectoryId, CopyRules rule = CopyRules.Copy)
        {
            // The GET move does no checks on its ids and defaults the conflict rule to Copy, then
            // empties the cache.
            var taskId = _documentService.MoveDirectory(new List<long> { id }, toDirectoryId, CurrentUser, rule);
            ClearCache();
            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        [HttpPost]
        [Route("Move")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Move([FromBody] MoveDirectoryRequest request)
        {
            // Ids must hold at least one entry and ToDirectoryId must be present; the rule
            // defaults to Copy.
            if (request == null)
                return BadRequest("request is null");
            if (!request.Ids.FastAny())
                return BadRequest("Ids can not be empty");
            if (request.ToDirectoryId == null)
                return BadRequest("To directory can not be null");
            var taskId = _documentService.MoveDirectory(request.Ids, request.ToDirectoryId.Value, CurrentUser, request.Rule ?? CopyRules.Copy);
            ClearCache();
            return Ok(new UserTaskResponseModel { TaskId = taskId });
        }

        [HttpPost]
        [Route("Conflict")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryRequestPermissionResolver), AllowEmpty = true)]
        public IActionResult Conflict([FromBody] MoveDirectoryRequest request)
        {
            // Runs the same checks as Move but only asks whether the directories would clash by
            // name in the target, with no task and no cache change.
            if (request == null)
                return BadRequest("request is null");
            if (!request.Ids.FastAny())
                return BadRequest("Ids can not be empty");
            if (request.ToDirectoryId == null)
                return BadRequest("To directory can not be null");
            var hasConflict = _documentService.CheckDirectoryConflict(request.Ids, request.ToDirectoryId.Value, CurrentUser);
            return Ok(new {hasConflicts = hasConflict});
        }


        /// <summary>
        /// Проверить отсутствие запрета на загрузку нового файла в каталог
        /// </summary>
        [HttpGet]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult HasWritable(long id)
        {
            // The check is logged first. Writing requires both Write on the directory and a right
            // to the "arm" application, so losing either gives false.
            var directory = _directoryService.GetDirectory(id);
            _actionService.LogUserActions(CurrentIdentity.User.Id, UserActionType.CheckDirectoryRights, new { id }, "Проверка прав доступа на запись в директорию '" + directory?.Name + "'", EntityTypes.Directory, id);
            if(!_accessRightsService.HasRights(id, CurrentIdentity.User, EntityTypes.Directory, AccessType.Write))
            {
                return Ok(false);
            }
            var app = _applicationRepository.Find("arm");
            var appRight = _accessRightsService.HasRights(app.Id, CurrentIdentity.User, EntityTypes.Application, AccessType.None);
            return Ok(appRight);
        }

        /// <summary>
        /// Получить историю каталога
        /// </summary>
        [HttpGet, Route("History")]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult History(long id, int count, int offset)
        {
            // A missing directory gives a 400 with NotFoundAll, and any right at all
            // (AccessType.None) is enough to read the history. count and offset page the list.
            var directory = _directoryService.GetDirectory(id);
            if (directory == null)
                throw new ApiException(ApiStatusCode.BadRequest, (int)MessagesCode.NotFoundAll, "NotFoundAll");
            if (!_directoryService.HasRightsToDirectory(id, CurrentIdentity.User, AccessType.None))
                throw new ApiException(ApiStatusCode.NotAcceptable, (int)MessagesCode.NoRights, "NoRights");

            var result = _actionService.HistoryViewList(id, CurrentUser, EntityTypes.Directory, count, offset);
            return Ok(result);
        }

        /// <summary>
        /// Получить путь до папки
        /// </summary>
        [Route("Path")]
        [HttpGet]
        [RequiresResolvedPermission(typeof(MyDocumentsDirectoryIdPermissionResolver), AllowEmpty = true)]
        public IActionResult GetDirectoryPath(long id)
        {
            // Negative ids are rejected, while 0 is passed to the service as is.
            if (id < 0)
                return BadRequest("Parameters are incorrect");
            var res = _directoryService.GetDirectoryPath(id, CurrentUser);
            return Ok(res);
        }
    }
}

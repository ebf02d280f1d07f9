/*
 * Lists documents as paged data models and registers directory hierarchy links, as one part of a
 * partial directory service. GetDocumentsAsync turns the incoming request into a repository query
 * and loads document records. MapDocumentDataModels then attaches access types, paths, avatars and
 * hidden flags to them. The results are sorted in memory, and a total count comes from a second
 * repository call. A document's access level comes from its ownership, from directories the user
 * owns and from rights looked up per document and per directory, with the greater value winning.
 * RecursiveRestore walks a directory tree depth first, registering each descendant under its chain
 * of ancestor ids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Dal.UserAccessExcludes;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserHiddenEntities;
using Storage.Server.Services.Users;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.Categories;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.UserQuotas;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DirectoryService : IDirectoryService, IDisposable
{
    private readonly IAccessRightsService _accessRightsService;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
    private readonly IUserFavoriteRepository _userFavoriteRepository;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly ILinkItemRepository _linkItemRepository;
    private readonly ICache<string, DocumentDirectoryDataModel> _cacheDirectory;
    private readonly ICache<string, List<DocumentDirectory>> _cacheRoot;
    private readonly ICache<string, List<Counters>> _cacheCounters;
    private readonly IDocumentRepository _documentRepository;
    private readonly IUserActionService _userActionService;
    private readonly IUserService _userService;
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly IRoleService _roleService;
    private readonly ITaskRepository _taskRepository;
    private readonly IFileRepository _fileRepository;
    private readonly ICustomersService _customersService;
    private readonly IDirectoryAccessRightService _directoryAccessRightService;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IUserQuotaService _userQuotaService;
    private readonly IAvatarManager _avatarManager;
    private readonly IUserAccessExcludesRepository _userAccessExcludesRepository;
    private readonly IUserHiddenEntitiesService _userHiddenEntitiesService;
    private readonly IUserPermissionService _userPermissionService;
    private readonly ICategoryService _categoryService;
    private readonly IProhibitingPolicyCheckAccessService _prohibitingPolicyCheckAccessService;

    /// <summary>
    /// These three dictionaries are not assigned in the constructor and hold null until other code
    /// in the class sets them.
    /// </summary>
    private Dictionary<long, List<DocumentDirectory>> _roots;
    
    private Dictionary<long, DocumentDirectory> _commonRoots;
    private Dictionary<long, DocumentDirectory> _globalTrash;
    private readonly ILogger _logger;
    private const int MaxFolderTreeDepth = 5;
    private readonly Cache<HashSet<long>> _cachePermissions = new(30);
    private readonly object _syncRoot = new();

    public DirectoryService(
        IAccessRightsService accessRightsService,
        IDirectoryHierarchyRepository directoryHierarchyRepository, 
        IUserFavoriteRepository userFavoriteRepository,
        IDocumentDirectoryRepository documentDirectoryRepository,
        ILinkItemRepository linkItemRepository,
        ICache<string, DocumentDirectoryDataModel> cacheDirectory,
        ICache<string, List<DocumentDirectory>> cacheRoot,
        ICache<string, List<Counters>> cacheCounters,
        IDocumentRepository documentRepository, 
        IUserActionService userActionService,
        IUserService userService,
        ISingleRmqBus singleRmqBus,
        ILoggerFactory loggerFactory,
        IRoleService roleService,
        ITaskRepository taskRepository,
        IFileRepository fileRepository,
        ICustomersService customersService,
        ICustomerSettingsService customerSettingsService,
        IMessageSettingsService messageSettingsService,
        IUserQuotaService userQuotaService,
        IAvatarManager avatarManager,
        IUserAccessExcludesRepository userAccessExcludesRepository,
        IUserHiddenEntitiesService userHiddenEntitiesService,
        IUserPermissionService userPermissionService,
        ICategoryService categoryService,
        IProhibitingPolicyCheckAccessService prohibitingPolicyCheckAccessService,
        IDirectoryAccessRightService directoryAccessRightService)
    {
        // Only the logger factory and the avatar manager are null-checked; every other dependency
        // is stored exactly as passed in.
        ArgumentNullException.ThrowIfNull(loggerFactory);
        ArgumentNullException.ThrowIfNull(avatarManager);
        // The logger category is the runtime type name, which is always DirectoryService because
        // the class is sealed.
        _logger = loggerFactory.CreateLogger(GetType().Name);
        _accessRightsService = accessRightsService;
        _directoryHierarchyRepository = directoryHierarchyRepository;
        _userFavoriteRepository = userFavoriteRepository;
        _documentDirectoryRepository = documentDirectoryRepository;
        _linkItemRepository = linkItemRepository;
        _cacheDirectory = cacheDirectory;
        _cacheRoot = cacheRoot;
        _cacheCounters = cacheCounters;
        _documentRepository = documentRepository;
        _userActionService = userActionService;
        _userService = userService;
        _singleRmqBus = singleRmqBus;
        _roleService = roleService;
        _taskRepository = taskRepository;

        // InitRoots runs on a separate task that is not awaited, so the constructor returns
        // without waiting for it, and the assignments below run after that task has been queued;
        // ConfigureAwait on an unawaited task waits for nothing.
        Task.Factory.StartNew(InitRoots).ConfigureAwait(false);
        _fileRepository = fileRepository;
        _customersService = customersService;
        _customerSettingsService = customerSettingsService;
        _messageSettingsService = messageSettingsService;
        _userQuotaService = userQuotaService;
        _avatarManager = avatarManager;
        _userAccessExcludesRepository = userAccessExcludesRepository;
        _userHiddenEntitiesService = userHiddenEntitiesService;
        _userPermissionService = userPermissionService;
        _categoryService = categoryService;
        _prohibitingPolicyCheckAccessService = prohibitingPolicyCheckAccessService;
        _directoryAccessRightService = directoryAccessRightService;
    }
    
    /// <summary>
    /// Works depth first. Each direct child of root is added to the hierarchy under every id in
    /// parentIds, and the method then recurses with that list plus the child's id. Example: root 1
    /// has child 2, which has child 3, and the call passes [1]; 2 is added under [1] and 3 under
    /// [1, 2]. Root itself is never added by this method, and a directory with no children ends the
    /// recursion.
    /// </summary>
    public void RecursiveRestore(DocumentDirectory root, List<long> parentIds)
    {
        ArgumentNullException.ThrowIfNull(parentIds);
        ArgumentNullException.ThrowIfNull(root);
        
        // Only one level is requested per call, so each deeper level is fetched by the recursive
        // call for its parent.
        var getRoot = new GetDocumentDirectory {Ids = new[] {root.Id}, OnlyChildren = true};
        if (_logger.IsEnabled(LogLevel.Information))
            _logger.LogInformation("Start restore {RootId}, parentIds:{Join}", root.Id, string.Join(",", parentIds));
        var childs = _documentDirectoryRepository.GetDirectories(getRoot);
        foreach (var child in childs)
        {
            if (_logger.IsEnabled(LogLevel.Information)) 
                _logger.LogInformation("restore {ChildId}, parentId:{RootId}", child.Id, root.Id);
            _directoryHierarchyRepository.Add(child.Id, parentIds);
            // Each child gets a fresh list. If one list were shared, a sibling's id would leak
            // into the next sibling's ancestor chain.
            var list = new List<long>();
            list.AddRange(parentIds);
            list.Add(child.Id);
            RecursiveRestore(child, list);
        }
    }

    /// <summary>
    /// Returns the raw repository records with no mapping, sorting or count, and blocks on the
    /// repository task via Result.
    /// </summary>
    public List<DocumentInfo> GetDocumentsOnly(DocumentDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var getDocumentRequest = GetDocumentRequest(request);
        return _documentRepository.GetDocuments(getDocumentRequest).Result.ToList();
    }
    
    /// <summary>
    /// Synchronous wrapper that blocks on the async version until the page and count are both
    /// loaded.
    /// </summary>
    public PagingResult<DocumentDataModel> GetDocuments(DocumentDirectoryRequest request) => GetDocumentsAsync(request).Result;

    public async Task<PagingResult<DocumentDataModel>> GetDocumentsAsync(DocumentDirectoryRequest request)
    {
        // Unlike GetDocumentsOnly, this method passes request to GetDocumentRequest without its
        // own null check.
        var getDocumentRequest = GetDocumentRequest(request);
        var documentInfos = await _documentRepository.GetDocuments(getDocumentRequest);
        // Type Default keeps path computation on, because only the Directories type skips paths
        // during mapping.
        var documents = MapDocumentDataModels(new MapDocumentRequest
            {
                User = getDocumentRequest.User,
                DocumentRequest = getDocumentRequest,
                DocumentInfos = documentInfos.ToList(),
                Type = MapDocumentRequestType.Default
            });
        // Sorting is applied in memory to the records fetched for this call only, after mapping.
        var sortedDocuments = SortingDocuments(documents, getDocumentRequest.SortField, getDocumentRequest.SortOrder);

        // TotalCount comes from a separate Count call on the same request object, and Offset
        // echoes the request's offset cast to int?.
        return new PagingResult<DocumentDataModel>
        {
            Items = sortedDocuments.ToList(), TotalCount = await _documentRepository.Count(getDocumentRequest),
            Offset = (int?)getDocumentRequest.Offset,
        };
    }

    /// <summary>
    /// An unparsable or null sortField falls back to Id, which takes the default branch and keeps
    /// the repository order. Only an explicit sortOrder of 0 means ascending. Null or any other
    /// value, such as 1, means descending.
    /// </summary>
    private IEnumerable<DocumentDataModel> SortingDocuments(List<DocumentDataModel> items,
        string? sortField, int? sortOrder)
    {
        IEnumerable<DocumentDataModel> sortedDocuments;
        var documentSortField = DocumentSortField.Id;
        // Enum.TryParse with no ignoreCase flag is case-sensitive, so "Name" sorts by name but
        // "name" falls back to Id. Numeric strings also parse.
        if (Enum.TryParse<DocumentSortField>(sortField, out var docSortField))
            documentSortField = docSortField;

        var sortOrderDesc = true;
        if (sortOrder.HasValue && sortOrder.Value == 0)
            sortOrderDesc = false;

        switch (documentSortField)
        {
            case DocumentSortField.Author:
                // Selectors look up the document's author, or id 0 when it has none. A document
                // whose user is not in the loaded dictionary keeps whatever OrderedBy it already
                // had.
                var authorIds = items.Where(x => x.AuthorId.HasValue).Select(x => x.AuthorId!.Value).Distinct().ToList();
                Func<DocumentDataModel, Dictionary<long, User>, User?> userSelector =
                    (documentDataModel, users) =>
                    {
                        users.TryGetValue(documentDataModel.AuthorId.HasValue ? documentDataModel.AuthorId.Value : 0,
                            out var user);
                        return user;
                    };
                sortedDocuments = SortDocumentsByFunc(authorIds, sortOrderDesc, items, userSelector);

                break;
            case DocumentSortField.Owner:
                var ownerIds = items.Where(x => x.OwnerId.HasValue).Select(x => x.OwnerId!.Value).Distinct().ToList();
                Func<DocumentDataModel, Dictionary<long, User>, User?> userSelector2 =
                    (documentDataModel, users) =>
                    {
                        users.TryGetValue(documentDataModel.OwnerId.HasValue ? documentDataModel.OwnerId.Value : 0,
                            out var user);
                        return user;
                    };
                sortedDocuments = SortDocumentsByFunc(ownerIds, sortOrderDesc, items, userSelector2);

                break;
            // Name sorting uses the alphanumeric ordering extensions in the direction chosen
            // above.
            case DocumentSortField.Name:
                sortedDocuments = sortOrderDesc
                    ? items.OrderByDescendingAlphaNumeric(x => x.Name)
                    : items.OrderByAlphaNumeric(x => x.Name);
                break;
            default:
                sortedDocuments = items;
                break;
        }

        return sortedDocuments;
    }

    /// <summary>
    /// With more than one distinct user id, users are loaded and each item's OrderedBy is set to
    /// the user's full name, or empty when the user has no contact. Items are then ordered by that
    /// text. With zero or one distinct id, no users are loaded and items are ordered by OwnerId,
    /// for the author case as well as the owner case.
    /// </summary>
    private IEnumerable<DocumentDataModel> SortDocumentsByFunc(List<long> userIds,
        bool sortOrderDesc, List<DocumentDataModel> items,
        Func<DocumentDataModel, Dictionary<long, User>, User?> func)
    {
        IEnumerable<DocumentDataModel> sortedDocuments;
        if (userIds.Count > 1)
        {
            // ToDictionary throws if the user service returns the same id twice.
            var users = _userService.GetByIds(userIds)
                .ToDictionary(x => x.Id);
            foreach (var item in items)
            {
                // Setting OrderedBy changes the models themselves, so the value stays visible on
                // the items returned to the caller.
                var user = func(item, users);
                if (user != null)
                    item.OrderedBy = user.Contact == null ? string.Empty : user.Contact.GetFullName();
            }

            sortedDocuments = sortOrderDesc
                ? items.OrderByDescendingAlphaNumeric(x => x.OrderedBy)
                : items.OrderByAlphaNumeric(x => x.OrderedBy);
        }
        else
        {
            sortedDocuments = sortOrderDesc
                ? items.OrderByDescending(x => x.OwnerId)
                : items.OrderBy(x => x.OwnerId);
        }

        return sortedDocuments;
    }
    
    /// <summary>
    /// A null Size becomes 500 and a null Offset becomes 0. User is taken with a null-forgiving
    /// operator, so a null user passes through unchecked.
    /// </summary>
    private static GetFileListOptions MapListOptions(GetDocument getDocumentRequest)
    {
        return new GetFileListOptions
        {
            Count = getDocumentRequest.Size.GetValueOrDefault(500), Offset = getDocumentRequest.Offset.GetValueOrDefault(),
            User = getDocumentRequest.User!, Query = getDocumentRequest.Like,
            SortField = getDocumentRequest.SortField,SortOrder = getDocumentRequest.SortOrder
        };
    }

    /// <summary>
    /// Returns null when DocumentInfos is null. Without a user, no directories, rights, paths or
    /// hidden ids are loaded, and access comes only from the document mapping itself. The output
    /// keeps input order and drops repeated document ids after the first. Work runs in phases:
    /// collect directories, fetch rights in two batches, compute paths and avatars, then resolve
    /// each document.
    /// </summary>
    public List<DocumentDataModel>? MapDocumentDataModels(MapDocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        
        var user = request.User;
        var documentRequest = request.DocumentRequest;
        var documentInfos = request.DocumentInfos;
        
        if (documentInfos == null)
            return null;

        // These start as empty dictionaries so that the lookups in the per-document loop still
        // work when user is null.
        var rootDocAccessTypes = new Dictionary<long, AccessRight>(0);
        var accessTypeByDirectories = new Dictionary<long, AccessRight>(0);
        var parents = new Dictionary<long, long>();
        var directories = new Dictionary<long, DocumentDirectoryDataModel>(0);

        var supportDirectories = new Dictionary<DirectoryType, DocumentDirectory>(0);
        if (user != null)
        {
            var docIds = new List<long>();
            var mayBeHiddenIds = new List<long>();
            var directoryIdsByOwn = new List<long>();
            var currentAndDocumentDirs = documentInfos
                .Select(x => x.DirectoryId)
                .Distinct()
                .ToList();

            var currentDir = documentRequest?.Current;
            // Shortcut: when every document sits in the request's current directory, that
            // directory is mapped directly instead of loaded. Example: all documents are in
            // directory 7 and Current.Id is 7, giving a single entry.
            if (currentDir != null && currentAndDocumentDirs.Count == 1 && currentAndDocumentDirs[0] == currentDir.Id)
            {
                directories = new Dictionary<long, DocumentDirectoryDataModel>() { { currentDir.Id, currentDir.Map(user) } };
            }
            else
            {
                directories = GetDirectories(currentAndDocumentDirs);
            }

            // The user's root directories are added with TryAdd, so directories already loaded are
            // not overwritten.
            supportDirectories = GetRootDirectories(user);
            foreach (var dir in supportDirectories.Values)
            {
                directories.TryAdd(dir.Id, dir.Map(user));
            }

            var parentId = currentDir?.ParentId;
            var directoriesContainParent = parentId.HasValue && directories.ContainsKey(parentId.Value);
            // Ancestors are loaded when the current directory's parent is not yet present, or when
            // documents span several directories. Example: documents in directories 3 and 5 with
            // no current directory give a null parentId and a count of 2, so the parents of 3 and
            // 5 are loaded.
            if (!directoriesContainParent && (parentId.HasValue || currentAndDocumentDirs.Count > 1))
            {
                var parentIds = _directoryHierarchyRepository.GetParents(currentAndDocumentDirs);
                var parentDirectories = GetDirectories(parentIds);
                
                foreach (var parent in parentDirectories)
                {
                    directories.TryAdd(parent.Key, parent.Value);
                }
            }

            foreach (var documentInfo in documentInfos)
            {
                docIds.Add(documentInfo.Id);
                // A directory still missing is loaded on its own, one call per document, until
                // TryAdd caches it for later documents.
                var directory = directories.TryGetValue(documentInfo.DirectoryId, out var dir)
                    ? dir
                    : GetDirectory(documentInfo.DirectoryId);
                if (directory != null)
                    directories.TryAdd(directory.Id, directory);

                // A directory the user does not own, or one that could not be loaded (null OwnerId
                // never equals user.Id), is queued for a directory rights lookup.
                if (directory?.OwnerId != user.Id)
                {
                    if (!mayBeHiddenIds.Contains(documentInfo.DirectoryId))
                        mayBeHiddenIds.Add(documentInfo.DirectoryId);
                }

                // For a document the user does not own, there are two outcomes. If the user owns
                // its directory, the directory goes into parents, which later grants Owner to
                // every document in it. Otherwise the document id is queued for a per-document
                // rights lookup.
                if (!documentInfo.OwnerId.HasValue || documentInfo.OwnerId.Value != user.Id)
                {
                    if (!parents.ContainsKey(documentInfo.DirectoryId))
                    {
                        if (directory?.OwnerId != null && directory.OwnerId.Value == user.Id)
                            parents[directory.Id] = directory.Id;
                        else
                            directoryIdsByOwn.Add(documentInfo.Id);
                    }
                }
            }

            // All other collected directories, including roots and ancestors, are queued as well
            // unless the user owns them or they have a shared type.
            foreach (var directory in directories.Values)
            {
                if (directory.OwnerId != user.Id && !mayBeHiddenIds.Contains(directory.Id) &&
                    directory.Type is not (DirectoryType.SharedAccess or DirectoryType.SharedByMe
                        or DirectoryType.SharedAccess))
                    mayBeHiddenIds.Add(directory.Id);
            }

            // Both rights batches block on Result. The first is keyed by document id and the
            // second by directory id.
            if (directoryIdsByOwn.FastAny())
            {
                rootDocAccessTypes =
                    _accessRightsService.GetRightsAsync(directoryIdsByOwn, user, EntityTypes.Document).Result;
            }

            if (mayBeHiddenIds.FastAny())
            {
                accessTypeByDirectories =
                    _accessRightsService.GetRightsAsync(mayBeHiddenIds, user, EntityTypes.Directory).Result;
            }
        }

        var paths = new Dictionary<long, DirectoryShortParent>(0);
        // Paths are built only for a known user and when the request type is not Directories.
        if (user != null && request.Type != MapDocumentRequestType.Directories)
        {
            var dirIds = documentInfos
                .Select(x => x.DirectoryId)
                .Distinct()
                .ToList();
            paths = GetDocumentPaths(dirIds, directories, supportDirectories, user, accessTypeByDirectories);
        }

        var avatars = GetAvatarUrls(documentInfos, user);

        var result = new Dictionary<long, DocumentDataModel>(documentInfos.Count);
        var list = new List<DocumentDataModel>(documentInfos.Count);

        var documentIds = documentInfos.Select(x => x.Id).ToList();

        // A null answer from the hidden-entities service is treated as an empty list.
        var hiddenIds = user != null && documentIds.FastAny()
            ? _userHiddenEntitiesService.GetByIds(documentIds, EntityTypes.Document, user) ?? new List<long>(0)
            : new List<long>(0);

        foreach (var documentInfo in documentInfos)
        {
            var docId = documentInfo.Id;
            // A repeated document id is skipped, so only its first record is mapped.
            if (!result.ContainsKey(docId))
            {
                var dirId = documentInfo.DirectoryId;
                var document = documentInfo.Map();
                document.OwnerAvatar = GetAvatarUrl(document.OwnerId, avatars);
                document.AuthorAvatar = GetAvatarUrl(document.AuthorId, avatars);
                // Access is resolved in order. Owning the document gives Owner; otherwise the
                // per-document right applies. An owned directory then upgrades to Owner. Finally
                // the directory right replaces the current value only when it compares greater as
                // an enum value.
                if (user != null && document.OwnerId.HasValue && document.OwnerId.Value == user.Id)
                {
                    document.AccessType = AccessType.Owner;
                }
                else if (rootDocAccessTypes.TryGetValue(docId, out var accessType))
                {
                    document.AccessType = accessType.Type;
                }

                if (document.AccessType != AccessType.Owner && parents.ContainsKey(dirId))
                {
                    document.AccessType = AccessType.Owner;
                }

                if (document.AccessType != AccessType.Owner && accessTypeByDirectories.TryGetValue(dirId, out var accessRight))
                {
                    var accessTypeByDir = accessRight.Type;
                    if (accessTypeByDir > document.AccessType)
                        document.AccessType = accessTypeByDir;
                }
                if (request.Type != MapDocumentRequestType.Directories && paths.TryGetValue(dirId, out var path))
                {
                    document.Path = path;
                }

                // An Unknown document type forces None before the final mapping below.
                if (document.Type == DocumentType.Unknown)
                {
                    document.AccessType = AccessType.None;
                }

                var accessTypes = new List<AccessType>();
                // MapAccessRightType returns the final access type and fills accessTypes. If that
                // list contains Deny, the document type becomes Unknown after the mapping, so the
                // mapped access type is kept.
                document.AccessType = document.AccessType.MapAccessRightType(accessTypes);

                if (accessTypes.Contains(AccessType.Deny))
                {
                    document.Type = DocumentType.Unknown;
                }

                document.AccessTypes = accessTypes;

                if (documentRequest != null)
                {
                    // Every document in a request for a MyDocument directory is marked shared,
                    // whatever its rights; a null DirectoryType gives the enum's default value.
                    if (documentRequest.DirectoryType.GetValueOrDefault() == DirectoryType.MyDocument)
                    {
                        document.IsShared = true;
                    }
                }

                if (user != null && documentRequest != null)
                {
                    // The hidden flag is set only for MyProfile requests that have a user;
                    // otherwise it keeps its default value.
                    if (documentRequest.DirectoryType.GetValueOrDefault() == DirectoryType.MyProfile)
                    {
                        document.IsHiddenByUser = hiddenIds.Contains(document.Id);
                    }
                }

                // The compound OR keeps an earlier true and also sets the flag when the record has
                // rights or a shared mark.
                document.IsShared |= documentInfo is {HasRights: true} or {HasShared: true};

                result.Add(docId, document);
                list.Add(document);
            }
        }

        // The list is returned in input order; the result dictionary serves only to detect
        // repeated ids.
        return list;
    }
}

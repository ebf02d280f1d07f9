/*
 * Lists the documents of a directory one page at a time, rebuilds directory hierarchy records for
 * a subtree, and sets up the service's dependencies. GetDocuments first resolves and checks the
 * directory and records a user action, unless the call is a processing action or has no Id. It
 * then builds a document query with GetDocumentRequest. For Files directories it pages through the
 * file repository. For other directories it counts and fetches documents, maps them, sorts the
 * page in memory through SortingDocuments, and applies external link settings. RecursiveRestore
 * walks a directory tree depth first and writes one hierarchy record for each descendant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using Bsa.Msa.RabbitMq.Core.Interfaces;

using Storage.Server.Services.Avatars;
using Storage.Server.Services.AccessRights;
using Storage.Server.Dal.Auth;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Enums;
using Storage.Server.Dal.Files;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.Users;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.Impl.Permissions;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.Settings;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Common.Consts;
using Storage.Server.Dal.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Contracts;
using Storage.Server.Services.Artifacts;
using Storage.Server.Common;
using Storage.Server.Dal.Entities.Types;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Contracts.Permissions;
using Storage.Server.Services.UserHiddenEntities;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Dal.Entities.TypedEntity;
using Storage.Server.Dal.UserAccessExcludes;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DirectoryService : IDirectoryService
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
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IUserQuotaService _userQuotaService;
        private readonly IAvatarManager _avatarManager;
        private readonly IUserAccessExcludesRepository _userAccessExcludesRepository;
        private readonly IUserHiddenEntitiesService _userHiddenEntitiesService;
        private readonly IUserPermissionService _userPermissionService;
        private readonly object _syncRoot = new();
        /// <summary>
        /// Declared non-null with null!, but the field is null until some code assigns it, so
        /// readers must not run before that assignment.
        /// </summary>
        private Dictionary<long, List<DocumentDirectory>> _roots = null!;
        private Dictionary<long, DocumentDirectory> _commonRoots = null!;
        private readonly ILogger _logger;


        #region Const

        private const int MaxFolderTreeDepth = 5;

        #endregion

        /// <summary>
        /// Only loggerFactory and avatarManager are checked for null; every other dependency is
        /// stored exactly as passed.
        /// </summary>
        public DirectoryService(IAccessRightsService accessRightsService,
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
            IUserPermissionService userPermissionService
        )
        {
            if (loggerFactory == null) throw new ArgumentNullException(nameof(loggerFactory));
            if (avatarManager == null) throw new ArgumentNullException(nameof(avatarManager));
            _logger = loggerFactory.CreateLogger(nameof(DirectoryService));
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
            // InitRoots runs on the thread pool and the constructor does not wait for it. It can
            // start before the assignments that follow, so it may rely only on fields set above
            // this line. Any exception it throws stays in the returned task, which is not kept.
            System.Threading.Tasks.Task.Factory.StartNew(InitRoots);

            _fileRepository = fileRepository;
            _customersService = customersService;
            _customerSettingsService = customerSettingsService;
            _messageSettingsService = messageSettingsService;
            _userQuotaService = userQuotaService;
            _avatarManager = avatarManager;
            _userAccessExcludesRepository = userAccessExcludesRepository;
            _userHiddenEntitiesService = userHiddenEntitiesService;
            _userPermissionService = userPermissionService;
        }

        /// <summary>
        /// Fetches the direct children of root and, for each child, stores a hierarchy record that
        /// links the child to parentIds, then recurses into that child. For example,
        /// RecursiveRestore(A, [A]) with child B and grandchild C adds (B, [A]) and then (C, [A,
        /// B]). Whether the root itself is in parentIds is up to the caller. There is no depth
        /// limit, so recursion is as deep as the tree.
        /// </summary>
        public void RecursiveRestore(DocumentDirectory root, List<long> parentIds)
        {
            if (parentIds == null) throw new ArgumentNullException(nameof(parentIds));
            if (root == null) throw new ArgumentNullException(nameof(root));
            // OnlyChildren with the single root Id asks for the immediate children only, which is
            // why the method has to recurse.
            var request = new GetDocumentDirectory
            {
                Ids = new [] { root.Id },
                OnlyChildren = true
            };

            if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("Start restore {RootId}, parentIds:{Join}", root.Id, string.Join(",", parentIds));
            foreach (var subDirect in _documentDirectoryRepository.Get(request))
            {
                if (_logger.IsEnabled(LogLevel.Information)) _logger.LogInformation("restore {ChildId}, parentId:{RootId}", subDirect.Id, root.Id);
                _directoryHierarchyRepository.Add(subDirect.Id, parentIds);
                // Each child gets a fresh copy of the ancestor list, so sibling branches never see
                // each other's Ids and the caller's list is not changed.
                var list = new List<long>();
                list.AddRange(parentIds);
                list.Add(subDirect.Id);
                RecursiveRestore(subDirect, list);
            }
        }

        #region Link Items

        /// <summary>
        /// Returns the raw repository result for the mapped request, with no directory check, user
        /// action, count, sorting or preview generation.
        /// </summary>
        public List<DocumentInfo> GetDocumentsOnly(DocumentDirectoryRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            var getDocumentRequest = GetDocumentRequest(request);
            return _documentRepository.Get(getDocumentRequest);
        }

        public PagingResult<DocumentDataModel> GetDocuments(DocumentDirectoryRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            // The same object is returned on every path. Offset echoes the request, defaulting to
            // 0, and TotalCount stays 0 unless a count is taken below.
            var paginator = new PagingResult<DocumentDataModel>
            {
                TotalCount = 0,
                Items = new List<DocumentDataModel>(),
                Offset = request.Offset ?? default
            };

            // Directory resolution and user-action logging happen only for non-processing calls
            // that name a directory.
            if (!request.IsProcessingAction && request.Id is { })
            {
                DocumentDirectoryDataModel? dir = null;

                // A directory already supplied in request.Current is mapped for the user, so
                // GetDirectory is not called for it.
                if (request.Current is not null) dir = request.Current.Map(request.User);

                // Document-link directories return an empty page before any lookup or logging. The
                // check is repeated after the fallback lookup for directories that were not
                // supplied.
                if (request.Current is {Type: DirectoryType.DocumentLink}) return paginator;

                dir ??= GetDirectory(request.Id.Value);

                if (dir is null)
                    throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {request.Id.Value}");

                if (dir.Type == DirectoryType.DocumentLink) return paginator;
                
                _userActionService.Save(new List<UserActionData>
                {
                    new()
                    {
                        // Anonymous requests are logged under user Id -1.
                        UserId = request.User?.Id ?? -1,
                        Type = UserActionType.GetDocumentsPaging,
                        EntityType = EntityTypes.Directory,
                        Date = DateTime.UtcNow,
                        Obj = new GetDocumentsUserActionJson
                        {
                            Context = request?.ApiContext,
                            Directory = dir
                        },
                        Description = "Получение массива документов постранично"
                    }
                });
            }
            
            var result = paginator;
            var getDocumentRequest = GetDocumentRequest(request);

            // Inbox only copies IncludeHidden and then falls through to the general document query
            // below. Files is answered entirely from the file repository. Every other type goes
            // straight to the document query.
            switch (getDocumentRequest.DirectoryType)
            {
                case DirectoryType.Inbox:
                    getDocumentRequest.IncludeHidden = request.IncludeHidden;

                    break;

                case DirectoryType.Files:
                    var options = MapListOptions(getDocumentRequest);

                    result.TotalCount = _fileRepository.Count(options);
                    // When nothing matches, the file query is skipped and the page comes back with
                    // TotalCount 0 and no items.
                    if (result.TotalCount == 0) return result;

                    var files = _fileRepository.Get(options);
                    var rootFilesDirectory = GetFolderByType(request.User, DirectoryType.Files);
                    // If the user has no Files root folder, TotalCount is still set but Items
                    // stays empty.
                    if (rootFilesDirectory == null) return result;

                    // File results are ordered by the repository from SortField and SortOrder.
                    // They are not passed through SortingDocuments and no previews are generated
                    // for them.
                    result.Items = MapDocumentDataModels(rootFilesDirectory, files);
                    
                    ApplyExternalLinksSettings(result.Items, request.User);
                    return result;
            }

            // The count and the page come from two separate repository calls on the same request.
            // A zero count skips the fetch.
            var cnt = _documentRepository.Count(getDocumentRequest);
            result.TotalCount = cnt;
            if (cnt == 0) return result;

            var directorysAndDocs = _documentRepository.Get(getDocumentRequest);

            var docs = MapDocumentDataModels(request.User, directorysAndDocs, getDocumentRequest);
            // Sorting here reorders only the page the repository returned. It does not re-sort
            // across pages.
            result.Items = SortingDocuments(docs, getDocumentRequest.SortField, getDocumentRequest.SortOrder).ToArray();
            ApplyExternalLinksSettings(result.Items, request.User);
            
            // Preview generation is requested only for the Ids on the returned page.
            GenerateFilePreview(result.Items?.Select(x => x.Id).ToList(), request.User);

            return result;
        }

        /// <summary>
        /// Chooses an in-memory ordering from the sort field name. A null, unparseable or unlisted
        /// name leaves the items in repository order. Enum.TryParse is case-sensitive and also
        /// accepts numeric strings. Only sortOrder 0 clears ascending; null or any other value
        /// keeps it true.
        /// </summary>
        private IEnumerable<DocumentDataModel> SortingDocuments(List<DocumentDataModel> items,
            string sortField,
            int? sortOrder)
        {
            IEnumerable<DocumentDataModel> orderedDocs = items;

            var sortFieldType = DocumentSortField.None;

            if (Enum.TryParse(sortField, out DocumentSortField parsedSortField))
            {
                sortFieldType = parsedSortField;
            }

            var ascending = true;
            if (sortOrder.HasValue && sortOrder.Value == 0)
            {
                ascending = false;
            }

            switch (sortFieldType)
            {
                case DocumentSortField.Author:
                    // Only distinct, non-null author Ids are collected. The count of these Ids
                    // decides in SortDocumentsByFunc whether users are looked up at all.
                    var createdIds = items.Where(x => x.AuthorId != null).Select(x => x.AuthorId!.Value)
                        .Distinct().ToList();

                    User? currentAuthorSelector(DocumentDataModel documentDataModel,
                        Dictionary<long, User> users)
                    {
                        User? author;
                        // A document without AuthorId is looked up under key 0. If no user has
                        // that Id, the selector returns null and the document gets no OrderedBy
                        // value.
                        users.TryGetValue(documentDataModel.AuthorId.HasValue
                            ? documentDataModel.AuthorId.Value
                            : 0, out author);
                        return author;
                    }

                    orderedDocs = SortDocumentsByFunc(createdIds, ascending, items, currentAuthorSelector);
                    break;
                case DocumentSortField.DocOwner:
                    var ownerIds = items.Where(x => x.OwnerId != null).Select(x => x.OwnerId!.Value)
                        .Distinct().ToList();

                    User? currentOwnerSelector(DocumentDataModel documentDataModel,
                        Dictionary<long, User> users)
                    {
                        User? owner;
                        // Same rule as the author selector: a missing OwnerId looks up key 0.
                        users.TryGetValue(documentDataModel.OwnerId.HasValue ? documentDataModel.OwnerId.Value : 0,
                            out owner);
                        return owner;
                    }

                    orderedDocs = SortDocumentsByFunc(ownerIds, ascending, items, currentOwnerSelector);
                    break;
                case DocumentSortField.Name:
                    orderedDocs = ascending
                        ? items.OrderByDescendingAlphaNumeric(x => x.Name)
                        : items.OrderByAlphaNumeric(x => x.Name);
                    break;
            }

            return orderedDocs;
        }

        /// <summary>
        /// Fills OrderedBy on each item with the full name of the user chosen by func, then orders
        /// the items alphanumerically by that text. The items are changed in place, so the names
        /// stay on the models after sorting.
        /// </summary>
        private IEnumerable<DocumentDataModel> SortDocumentsByFunc(List<long> userIds,
            bool sortOrderDesc,
            List<DocumentDataModel> items,
            Func<DocumentDataModel, Dictionary<long, User>, User?> func)
        {
            IEnumerable<DocumentDataModel> orderedDocs;
            // With zero or one distinct user Id, no user lookup is made and items are ordered by
            // OwnerId instead, even for author sorting. For example, a page where every document
            // has the same author ends up ordered by OwnerId.
            if (userIds.Count > 1)
            {
                // ToDictionary throws if the service returns two users with the same Id.
                var users = _userService.GetByIds(userIds, false).ToDictionary(x => x.Id);

                foreach (var documentDataModel in items)
                {
                    var user = func(documentDataModel, users);

                    // Only documents with a resolved user are given a value. A user without a
                    // Contact gets an empty string, and unresolved documents keep whatever
                    // OrderedBy they already held.
                    if (user != null)
                        documentDataModel.OrderedBy = user.Contact == null ? "" : user.Contact.GetFullName();
                }

                orderedDocs = sortOrderDesc
                    ? items.OrderByDescendingAlphaNumeric(x => x.OrderedBy)
                    : items.OrderByAlphaNumeric(x => x.OrderedBy);
            }
            else
            {
                orderedDocs = sortOrderDesc
                    ? items.OrderByDescending(x => x.OwnerId)
                    : items.OrderBy(x => x.OwnerId);
            }

            return orderedDocs;
        }
        /// <summary>
        /// Copies paging, search and sort settings into file list options. A missing Size becomes
        /// 500 and a missing Offset becomes 0.
        /// </summary>
        private static GetFileListOptions MapListOptions(GetDocument getDocumentRequest)
        {
            var req = new GetFileListOptions
            {
                Count = getDocumentRequest.Size.GetValueOrDefault(500),
                Offset = getDocumentRequest.Offset.GetValueOrDefault(),
                User = getDocumentRequest.User,
                Query = getDocumentRequest.Like,
                SortField = getDocumentRequest.SortField,
                SortOrder = getDocumentRequest.SortOrder
            };

            return req;
        }
        #endregion
    }
}

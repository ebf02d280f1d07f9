/*
 * Searches and browses document directories for a user. SearchDirectory clamps paging and can
 * first confirm that a requested directory is available. For a text search it builds a candidate
 * id set from the matched directories' type flags, shared lists, favorites and hierarchy children,
 * then runs one paged repository search and decorates the mapped results with favorite rights,
 * hidden flags and parents. GetDirectoryTree loads a subtree through FillDirectory while a
 * background task fetches documents, then attaches cached counters and child groups, applies
 * link-based access checks, and returns either the root nodes or the single requested node. Each
 * method's normal final return passes its models through CheckExternalLinksSettings.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DirectoryService : IDirectoryService
{
    /// <summary>
    /// Returns a paged, flat list of directories keyed internally by id, so a directory found twice
    /// by the search appears once, with the last mapping kept.
    /// </summary>
    public List<DocumentDirectoryDataModel> SearchDirectory(DocumentDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.User);

        // A negative or missing offset becomes 0, and Size is clamped to 0..1000 with a default of
        // 20; for example, Size 5000 gives 1000, Size -3 gives 0, and null gives 20.
        var offset = Math.Max(0, request.Offset ?? 0);
        var size = Math.Min(1000, Math.Max(0, request.Size ?? 20));
        var currentUser = request.User;
        var availableDirectoryIds = new Dictionary<long, bool>();

        // A requested directory that GetAvailableDirectoryIds does not report back ends the search
        // early with an empty list, before any repository search runs.
        if (request.Id.HasValue)
        {
            var result = GetAvailableDirectoryIds([request.Id.Value], availableDirectoryIds);
            if (!result.Contains(request.Id.Value))
            {
                return new List<DocumentDirectoryDataModel>(0);
            }
        }

        // Paging starts unset so that the optional single-directory lookup and the final search
        // can each set their own window. Hidden directories are included for every type except
        // SharedToMe, which honours the request's IncludeHidden flag instead.
        var dirRepositoryRequest = new GetDocumentDirectory
        {
            Ids = request.Id != null ? [request.Id.Value] : null,
            OnlyIds = request.Id != null && !string.IsNullOrEmpty(request.Like),
            Type = request.Type,
            User = currentUser,
            Offset = null,
            Size = null,
            IncludeHidden = request.Type != DirectoryType.SharedToMe || request.IncludeHidden,
            ExcludedDirectoryTypes = request.ExcludedDirectoryTypes,
            ExcludedDirectoryRootIds = request.ExcludedDirectoryRootIds
        };

        var directories = new List<DocumentDirectory>();
        var docDirIds = new List<long>();
        var rights = new Dictionary<long, AccessRight>(0);

        // Without Like, the request keeps only the requested id or type filter; with Like, the
        // search is rewritten to run over an explicit id set of candidates and their children.
        if (!string.IsNullOrEmpty(request.Like))
        {
            // Only the requested directory is fetched (offset 0, size 1), and paging is reset
            // afterwards because the same request object is reused for the final search.
            if (request.Id != null)
            {
                dirRepositoryRequest.Offset = 0;
                dirRepositoryRequest.Size = 1;
                directories = _documentDirectoryRepository.Get(dirRepositoryRequest);

                dirRepositoryRequest.Offset = null;
                dirRepositoryRequest.Size = null;
            }
            else
            {
                // When no directory is given, the search starts from the user's root directories
                // whose IsAccessAvailable is set.
                directories = GetRootDirectories(currentUser, false).Values.Where(x => x.IsAccessAvailable).ToList();
            }

            // Все подошедшие по фильтру папки.
            var directories2 = FilterUnavailableDirectories(directories);
            var allCandidateDirIds = directories2.Select(x => x.Id).ToList();
            // Favorites are added only for a root-level MailMessage search.
            if (request.Id == null && request.Type == DirectoryType.MailMessage)
            {
                allCandidateDirIds.AddRange(
                    _userFavoriteRepository.Get(currentUser.Id, EntityTypes.DocumentDirectory).Select(x => x.EntityId));
            }

            // Each candidate widens the search type by OR-ing in its own flags. SharedToMe ids are
            // also kept in docDirIds so that rights can be fetched for them later.
            foreach (var dir in directories2)
            {
                if (dir.Type.HasFlag(DirectoryType.MailMessage))
                {
                    dirRepositoryRequest.Type |= DirectoryType.MailMessage;
                }

                if (dir.Type.HasFlag(DirectoryType.SharedToMe))
                {
                    var sharedToMe = _documentDirectoryRepository.GetSharedToMe(currentUser);
                    docDirIds.AddRange(sharedToMe);
                    allCandidateDirIds.AddRange(sharedToMe);
                }

                if (dir.Type.HasFlag(DirectoryType.SharedByMe))
                {
                    allCandidateDirIds.AddRange(_documentDirectoryRepository.GetSharedByMe(currentUser));
                }

                if (dir.Type.HasFlag(DirectoryType.SharedByMe))
                {
                    dirRepositoryRequest.Type |= DirectoryType.SharedByMe;
                }

                if (dir.Type.HasFlag(DirectoryType.MyDocuments))
                {
                    dirRepositoryRequest.Type |= DirectoryType.MyDocuments;
                }

                if (dir.Type.HasFlag(DirectoryType.CommonDirectories))
                {
                    dirRepositoryRequest.Type |= DirectoryType.CommonDirectories;
                }

                // HasFlag with a combined mask is true only when all three flags are set on the
                // directory, and then all three are added together.
                if (dir.Type.HasFlag(
                        DirectoryType.CommonFavorite | DirectoryType.Favorite | DirectoryType.CommonAdministrative))
                {
                    dirRepositoryRequest.Type |=
                        DirectoryType.CommonFavorite | DirectoryType.Favorite | DirectoryType.CommonAdministrative;
                }
            }

            // With no candidates, the hierarchy and the search are never queried.
            if (!allCandidateDirIds.FastAny())
            {
                return new List<DocumentDirectoryDataModel>(0);
            }

            // Children of every candidate are added so that the text match also covers nested
            // directories. Distinct removes ids reached by several routes, such as a favorite that
            // is also shared.
            allCandidateDirIds.AddRange(_directoryHierarchyRepository.GetChildren(allCandidateDirIds));
            dirRepositoryRequest.Ids = [.. allCandidateDirIds.Distinct()];
            if (dirRepositoryRequest.Ids.Length == 0)
            {
                return new List<DocumentDirectoryDataModel>(0);
            }

            dirRepositoryRequest.Like = request.Like;
        }

        // The caller's clamped paging is applied only here, to the final search.
        dirRepositoryRequest.Offset = offset;
        dirRepositoryRequest.Size = size;
        directories = _documentDirectoryRepository.Search(dirRepositoryRequest);

        // Rights are fetched only for shared-to-me ids that are in this page of results, and the
        // call blocks on the async result.
        if (docDirIds.FastAny() && directories.FastAny())
        {
            var doirIds = directories.Select(x => x.Id).ToHashSet();
            var rightDirectoryIds = docDirIds.Where(doirIds.Contains).Distinct().ToList();
            if (rightDirectoryIds.FastAny())
            {
                rights = _accessRightsService.GetRightsAsync(rightDirectoryIds, currentUser, EntityTypes.DocumentDirectory, null)
                    .Result;
            }
        }

        var result2 = new Dictionary<long, DocumentDirectoryDataModel>(directories.Count);
        foreach (var directory in directories)
        {
            var documentDirectoryModel = directory.Map(currentUser);
            // Only a Favorite right overrides the mapped AccessType; any other right leaves the
            // mapping unchanged.
            if (rights.TryGetValue(documentDirectoryModel.Id, out var right) && right.Type == AccessType.Favorite)
            {
                documentDirectoryModel.AccessType = right.Type;
            }

            documentDirectoryModel.IsHiddenByUser =
                _userHiddenEntitiesService.IsEntityHidden(directory.Id, EntityTypes.DocumentDirectory, currentUser);

            result2[directory.Id] = documentDirectoryModel;
        }

        // Parents are filled only when there are results, using the SharedToMe root as a virtual
        // parent; the indexer assumes GetRootDirectories always returns that key.
        if (result2.FastAny())
        {
            var rootDirectories = GetRootDirectories(currentUser, includeDisable: false);
            var sharedToMeDirectory = rootDirectories[DirectoryType.SharedToMe];
            FillVirtualParent(result2, sharedToMeDirectory, currentUser);
            FillParents(result2, rootDirectories, currentUser, null, null);
        }

        var lst = result2.Values.ToList();
        CheckExternalLinksSettings(lst, currentUser);
        return lst;
    }

    /// <summary>
    /// Настройки внешних ссылок для директорий
    /// </summary>
    public Dictionary<long, bool> GetExternalLinksSettings(List<long> directoryIds, User currentUser)
    {
        // A null or empty id list returns an empty map without touching the repository.
        if (!directoryIds.FastAny())
        {
            return new Dictionary<long, bool>(0);
        }

        // Ids are de-duplicated before loading. Ids that no longer resolve to a directory simply
        // do not appear in the returned map.
        var directories = _documentDirectoryRepository.Get(directoryIds.Distinct().ToList())
            .Select(x => x.Map(currentUser)).ToList();
        if (!directories.FastAny())
        {
            return new Dictionary<long, bool>(0);
        }

        CheckExternalLinksSettings(directories, currentUser);

        return directories.ToDictionary(x => x.Id, x => x.IsEnabledExternalLinks);
    }

    /// <summary>
    /// Builds a directory tree. With no Id it returns the top-level nodes; with an Id it returns
    /// that one node with its direct children and documents, and it rejects callers who have
    /// neither a user nor a valid access link.
    /// </summary>
    public List<DocumentDirectoryDataModel> GetDirectoryTree(DocumentDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var result = new Dictionary<long, DocumentDirectoryDataModel>();
        Task? task = null;
        IEnumerable<DocumentDataModel>? docs = null;
        var user = request.User;
        var directoryId = request.Id;
        var type = AccessType.Unknown;
        DocumentDirectory? directory = null;
        // The rights check also sets request.Current, which the code below reads. Documents are
        // loaded in parallel with FillDirectory unless the directory is of type DocumentFiles or
        // access is None.
        if (directoryId != null)
        {
            directory = GetLocalDir(directoryId.Value);
            type = CheckDirectoryRights(request, directory, type);
            request.Current = directory;
            if (directory.Type != DirectoryType.DocumentFiles && type != AccessType.None)
            {
                task = Task.Factory.StartNew(() =>
                {
                    var request2 = new DocumentDirectoryRequest
                    {
                        Id = directoryId, User = user, AccessByLink = request.AccessByLink,
                        Offset = request.Offset, Size = request.Size, SortField = request.SortField,
                        SortOrder = request.SortOrder, Extension = request.Extension, MimeType = request.MimeType,
                        Like = request.Like, Current = directory, ApiContext = request.ApiContext,
                        IncludeHidden = request.IncludeHidden
                    };

                    docs = GetDocuments(request2).Items;
                });
            }
        }

        // FillDirectory fills the flat id-to-model map that all later steps read and link
        // together.
        FillDirectory(request, result);

        if (directoryId != null)
        {
            // The requested directory must come back from FillDirectory or the call fails with
            // AccessDenied. The task is awaited only on success, before its documents are
            // attached.
            if (result.TryGetValue(directoryId.Value, out var directoryTree))
            {
                if (task != null)
                {
                    task.Wait();
                }

                directoryTree.Documents = docs;
            }
            else
            {
                throw new ApiException(ApiStatusCode.AccessDenied,
                    $"User does not have access rights to directory: {directoryId}. Does not contains");
            }
        }

        // Counters are skipped when no directory id is given and for DocumentFiles directories.
        if (result.FastAny() && directory != null && directory.Type != DirectoryType.DocumentFiles)
        {
            // The cache key joins the result ids in map order, so a set of ids such as 3, 7, 9
            // gives the key "3_7_9". The computed counts are cached under that key for 30 units of
            // the cache's own timing.
            var key = string.Join("_", result.Keys);
            var countersRequest = new GetDocument { DirectoryIds = [.. result.Keys] };

            var counters = _cacheCounters[key];
            if (counters == null)
            {
                counters = _documentRepository.GetCountGroup(countersRequest);
                _cacheCounters.SetValue(key, counters, 30);
            }

            foreach (var counter in counters)
            {
                if (result.TryGetValue(counter.Id, out var directory2))
                {
                    directory2.Counters = counter;
                }
            }
        }

        // Each group of nodes sharing a ParentId becomes its parent's Children, but only when the
        // parent is itself in the map. Children are sorted only when a sort field is given.
        foreach (var group in result.Values.GroupBy(x => x.ParentId).ToList())
        {
            if (group.Key != null && result.ContainsKey(group.Key.Value) &&
                result.TryGetValue(group.Key.Value, out var documentDirectoryDataModel))
            {
                documentDirectoryDataModel.Children = group;
                var sortField = request.SortField; // Сортировка директорий в дереве
                if (!string.IsNullOrEmpty(sortField))
                {
                    documentDirectoryDataModel.Children = SortingFolders(group, sortField, request.SortOrder);
                }
            }
        }

        var linkItem = request.AccessByLink; // Доступ по ссылке

        // A caller with no user must hold an access link; without one, or without a target
        // directory, the call is rejected.
        if (user == null && linkItem == null)
        {
            throw new ApiException(ApiStatusCode.AccessDenied, "User does not have access right to directory");
        }

        if (user == null && linkItem != null)
        {
            if (directoryId == null)
            {
                throw new ApiException(ApiStatusCode.AccessDenied, "User does not have access right to directory");
            }

            var directory2 = directoryId.Value;
            if (!HasRightToDirectory(linkItem, directory2, type))
            {
                throw new ApiException(ApiStatusCode.AccessDenied,
                    $"User does not have access right to directory {directory2}");
            }
        }

        // Link-derived access types are applied when the link targets the requested directory or
        // when IsDescendantOrSelf holds for the link's entity and the directory.
        if (linkItem != null && directoryId != null &&
            (linkItem.EntityId == directoryId.Value || IsDescendantOrSelf(linkItem.EntityId, directoryId.Value)))
        {
            // тут приходим если пользователь зашел по ссылке
            var item = result[directoryId.Value];
            // The indexer above cannot miss here, because a missing requested id already threw
            // AccessDenied.
            if (item != null)
            {
                SetCurrentAccessType(linkItem, item, null);
                if (item.Children.FastAny())
                {
                    foreach (var children in item.Children)
                    {
                        SetCurrentAccessType(linkItem, children, null);
                    }
                }

                if (item.Documents.FastAny())
                {
                    foreach (var document in item.Documents)
                    {
                        SetCurrentAccessType(linkItem, null, document);
                    }
                }
            }
        }

        if (directoryId == null)
        {
            // Without a requested directory, only nodes with no parent are returned, and their
            // Children links carry the rest of the tree.
            var lst = result.Values.Where(x => x.ParentId == null).ToList();
            CheckExternalLinksSettings(lst, user);
            return lst;
        }

        var id = directoryId.Value;
        var response = new List<DocumentDirectoryDataModel>(10);
        // Only the requested node goes into the response. Its direct children have their own
        // Children cleared, so the tree stops one level below the requested node.
        foreach (var value in result.Values)
        {
            if (value.Id == id)
            {
                // Проверка для текущей директории
                if (user != null)
                {
                    // The exclusion flag is set only for the requested node and only when a user
                    // is known.
                    value.IsExcludedByUser = _userAccessExcludesRepository.Get(user.Id, EntityTypes.DocumentDirectory, [id])
                        .FastAny();
                }

                response.Add(value);
            }
            else if (value.ParentId == id)
            {
                value.Children = new List<DocumentDirectoryDataModel>(0);
            }

            // The directory is non-null here because a requested id always loads it through
            // GetLocalDir.
            if (directory!.Type == DirectoryType.SharedToMe && user != null)
            {
                value.IsHiddenByUser = _userHiddenEntitiesService.IsEntityHidden(value.Id, EntityTypes.DocumentDirectory, user);
            }
        }

        // With AccessType None, the node is still returned, but its documents, children and
        // counters are stripped.
        if (type == AccessType.None)
        {
            response.ForEach(x =>
            {
                x.AccessType = AccessType.None;
                x.Documents = [];
                x.Children = [];
                x.Counters = null;
            });
        }

        CheckExternalLinksSettings(response, user);
        return response;
    }
}

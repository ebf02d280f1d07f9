/*
 * Builds a dictionary of directory view models, keyed by id, for one browse request: either the
 * user's root directories or the entries under one requested directory. For a non-root request it
 * first finds the root the directory falls under, either because the id is itself a root or by
 * walking its stored parent chain, and rebuilds that chain with StartRestoreTree when it looks
 * incomplete. The type of that root selects how children are loaded, filtered and re-parented.
 * Parents are then added, and a final pass sets favorite, shared and access-right flags on every
 * collected entry. Helpers cover virtual placement of directories shared to the user, a cached
 * shared-to-me lookup, trash lookup, and copying the default directory pattern when a standard
 * root is missing.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Extensions;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserAccessExcludes;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Favorites;
using Storage.Server.Services.Impl.Mappings;

namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DirectoryService : IDirectoryService
    {
        /// <summary>
        /// Entries are written with the indexer, so a later write for the same id replaces an
        /// earlier one. The order of the steps below therefore decides which model ends up in
        /// result.
        /// </summary>
        private void FillDirectory(DocumentDirectoryRequest request,
            Dictionary<long, DocumentDirectoryDataModel> result)
        {
            // Разрешили участникам общего доступа просматривать содержимое папки, к которой есть доступ
            // (ранее нужен был доступ на чтение и к родительской папке)
            var currentUser = request.User;
            // Roots are keyed by DirectoryType, so there is at most one root of each type for the
            // user.
            var roots = GetRootDirectories(currentUser);

            //Если запрошена корневая папка
            if (request.Id == null)
            {
                foreach (var root in roots.Values)
                {
                    // Administration roots are listed only when IsAdmin accepts the user for that
                    // root's customer; every other root type is always listed.
                    if (root.Type != DirectoryType.Administration || IsAdmin(currentUser, root.CustomerId))
                        result[root.Id] = root.Map(currentUser);
                }

                // Returning here skips FillParents and the favorite and rights pass at the end, so
                // root entries get only what Map gives them.
                return;
            }

            // The query carries the request's id, recursion and hidden flags; its User is cleared
            // below before any repository call uses it, so every Get(ef) here runs without a user
            // filter.
            var ef = new GetDocumentDirectory
            {
                Ids = new[] {request.Id!.Value},
                User = request.User,
                IsRecursive = request.Recursive,
                IncludeHidden = request.IncludeHidden
            };

            // Получаем папки, к которым есть нужный тип доступа
            var current = roots.Values.FirstOrDefault(x => x.Id == request.Id);

            //Проверяем есть ли права на текущую папку или если ее нет то на родительские
            ef.User = null;
            // Stays null when the requested id is itself a root.
            List<long>? parentsTree = null;
            if (current == null)
            {
                //Получаем список родителей для текущей папки
                parentsTree = _directoryHierarchyRepository.GetParents(ef.Ids.First());

                // When the hierarchy store has no parents or only one for the directory, and a
                // user is present, the chain is rebuilt and stored. Example: directory 42 stored
                // with parents [7] is re-read through StartRestoreTree.
                if (request.User != null &&
                    (!parentsTree.FastAny() || parentsTree.Count == 1))
                {
                    parentsTree = StartRestoreTree((long) request.Id, parentsTree);
                }

                var currentDicts = roots.Values.ToDictionary(x => x.Id);
                var foundShared = false;
                // foundShared becomes true when any parent is one of the user's roots, whatever
                // its type; current is taken only when that root is of type Shared.
                foreach (var parentId in parentsTree)
                {
                    if (!currentDicts.TryGetValue(parentId, out var currentItem))
                        continue;
                    if (currentItem.Type == DirectoryType.Shared)
                        current = currentItem;
                    foundShared = true;
                }

                // Если мы ушли выше корневой папки пользователя относительно запрошенной папки, 
                // то нужно закинуть дерево вручную (у пользователя был доступ к папке другого пользователя, 
                // но затем доступ был отозван)
                if (!foundShared && request.Current?.OwnerId == request.User?.Id)
                {
                    // Also runs when both the owner id and the user id are null; the rebuilt chain
                    // is not matched against the roots again in this call.
                    parentsTree = StartRestoreTree((long) request.Id, parentsTree);
                }

                // Попытка получить "Мой архив" через рутовые папки пользователя
                if (!foundShared && roots.TryGetValue(DirectoryType.User, out var virtualRoot1))
                {
                    // A directory under none of the roots is handled as if it were under the User
                    // root. If that root is also absent, current stays null and the plain listing
                    // at the end is used.
                    current = virtualRoot1;
                }
            }

            var directories = new List<DocumentDirectory>(0);
            if (current != null)
            {
                // The root is written first so its own children, if returned with the same id,
                // overwrite it.
                result[current.Id] = current.Map(currentUser);

                switch (current.Type)
                {
                    // Для общего перечня папок
                    case DirectoryType.Favorites:
                        ef.Type = DirectoryType.Favorites;
                        // With no directory favorites the branch ends with only the Favorites root
                        // in result.
                        var favoriteList = _userFavoriteRepository.Get(currentUser.Id, EntityTypes.Directory);
                        if (!favoriteList.FastAny())
                            break;

                        {
                            // Favorites are loaded by entity id, then any id in the user's
                            // exclusion list for directories is dropped.
                            directories = _documentDirectoryRepository.Get(favoriteList.Select(x => x.EntityId).ToList());
                            var excludes = _userAccessExcludesRepository.Get(currentUser.Id,
                                EntityTypes.Directory, directories.Select(x => x.Id).ToList());
                            directories = directories.Where(x => !excludes.Contains(x.Id)).ToList();
                        }
                        foreach (var directory in directories)
                        {
                            // Each favorite is shown as a child of the Favorites root, whatever
                            // its real parent; the loaded entity's ParentId is changed before
                            // mapping. The root itself is skipped so it never points at itself.
                            if (directory.Id != current.Id)
                                directory.ParentId = current.Id;
                            result[directory.Id] = directory.Map(currentUser);
                        }

                        break;

                    //Фильтрация доступных для просмотра папок
                    case DirectoryType.User:
                    {
                        var parentId = request.Id;
                        // True only when the requested directory lies below the User root, i.e. it
                        // was reached through the fallback above.
                        if (parentId != null && parentId != current.Id)
                        {
                            if (request.Current != null)
                            {
                                // The caller-supplied model of the requested directory is mapped
                                // as given.
                                result[request.Current.Id] = request.Current.Map(currentUser);
                            }

                            if (parentsTree != null)
                            {
                                // Ids are its children plus its parent chain, kept only if they
                                // are also shared to the user. Example: children {10, 11}, parents
                                // {7, 3}, shared {11, 7, 99} gives {11, 7}; with no Current model
                                // 42 is then added, giving {11, 7, 42}.
                                var availableIds = _documentDirectoryRepository.Get(ef)
                                    .Select(x => x.Id)
                                    .ToList();
                                availableIds.AddRange(parentsTree);

                                availableIds = _documentDirectoryRepository.GetSharedToMe(currentUser)
                                    .Intersect(availableIds)
                                    .ToList();
                                if (request.Current == null)
                                    availableIds.Add((long) request.Id!);

                                // Intersect already yields distinct ids; this also covers the id
                                // appended just above.
                                availableIds = availableIds.Distinct().ToList();

                                var directoriesDicts = _documentDirectoryRepository.Get(availableIds).ToDictionary(x => x.Id);

                                foreach (var record in directoriesDicts.Values)
                                {
                                    var document = record.Map(currentUser);
                                    // Every surviving directory is flagged shared, including a
                                    // re-mapped copy of the Current entry if its id survived.
                                    document.IsShared = true;

                                    result[record.Id] = document;
                                }
                            }
                        }
                        else
                        {
                            // At the User root itself, directories shared to the user are listed
                            // as virtual children.
                            var shared = GetSharedToMe(currentUser, request.IncludeHidden);

                            FillVirtual(result, shared, roots, currentUser);
                        }

                        // Entries owned by others whose parent is not in result are hung under the
                        // current root.
                        FillVirtualParent(result, current, currentUser);

                        break;
                    }

                    // Для клонированных папок
                    case DirectoryType.Clone:
                        directories = _documentDirectoryRepository.Get(ef);

                        // Clone children are kept only when HasRightsToDirectory passes them for
                        // Write access.
                        foreach (var directory in HasRightsToDirectory(directories, currentUser, AccessType.Write))
                        {
                            result[directory.Id] = directory.Map(currentUser);
                        }

                        break;

                    // Только для виртуальных папок
                    case DirectoryType.Shared:
                        // Children of a Shared root are listed with no further rights filter.
                        directories = _documentDirectoryRepository.Get(ef);

                        foreach (var directory in directories)
                        {
                            result[directory.Id] = directory.Map(currentUser);
                        }

                        break;
                    case DirectoryType.SharedToMe:
                    {
                        // Виртуальная и реальная же существует параллельно
                        var parentId = request.Id;
                        // The requested directory's model is added only when it lies below the
                        // SharedToMe root and the caller supplied it.
                        if (parentId != null && parentId != current.Id && request.Current != null)
                        {
                            result[request.Current.Id] = request.Current.Map(currentUser);
                        }

                        // Получаем только папки, где владелец папки не текущий пользователь
                        var items = _documentDirectoryRepository.Get(new GetDocumentDirectory
                        {
                            User = currentUser,
                            SharedByMe = true
                        });
                        // With nothing returned, result keeps only the root and possibly the
                        // Current entry.
                        if (!items.FastAny())
                            break;

                        var dicts = items.Distinct().ToDictionary(x => x.Id);

                        DocumentDirectory? rotDirectory = null;
                        // The user's Shared root, if any, is used below to recognise directories
                        // that already sit under it.
                        if (roots.TryGetValue(DirectoryType.Shared, out var rotDir)) rotDirectory = rotDir;

                        foreach (var value in dicts.Values)
                        {
                            // Clone and Virtual directories are never listed here.
                            if (value.Type is DirectoryType.Clone or DirectoryType.Virtual) continue;

                            // Если папка не распознана в основном списке папок, то данную папку полностью пропускаем
                            if (value.ParentId is { } && (dicts.ContainsKey(value.ParentId.Value) ||
                                                          value.ParentId == rotDirectory?.Id))
                                continue;

                            var item = value.Map(currentUser);
                            item.IsShared = true;
                            // Each kept directory is re-parented under the SharedToMe root in the
                            // model only.
                            item.ParentId = current.Id;
                            result[item.Id] = item;
                        }

                        break;
                    }
                    default:
                        // Other root types list children with no rights filter.
                        directories = _documentDirectoryRepository.Get(ef);
                        foreach (var directory in directories)
                        {
                            result[directory.Id] = directory.Map(currentUser);
                        }

                        break;
                }
            }
            else
            {
                // No root was resolved, so children are listed straight from the query.
                directories = _documentDirectoryRepository.Get(ef);
                foreach (var directory in directories)
                {
                    result[directory.Id] = directory.Map(currentUser);
                }
            }

            //Если запрошена не корневая папка
            if (request.Id != null)
                FillParents(result, roots, currentUser, directoryIds: new[] {(long) request.Id});

            //Обработка прав доступа

            if (currentUser != null)
            {
                // Favorites only mark entries already in result; nothing is added here.
                foreach (var fav in _userFavoriteRepository.Get(currentUser.Id, EntityTypes.Directory))
                {
                    if (result.TryGetValue(fav.EntityId, out var directory))
                    {
                        directory.IsFavorite = true;
                    }
                }

                // Only directories owned by someone else have their rights queried; the user's own
                // entries keep what Map set.
                var otherDirectories = result.Values
                    .Where(x => x.OwnerId != currentUser.Id)
                    .Select(x => x.Id).ToList();

                // The async rights lookup is awaited synchronously through Result.
                var dictRights = _accessRightsService
                    .GetRightsAsync(otherDirectories, currentUser, EntityTypes.Directory)
                    .Result;

                // Список элементов, к которым необходимо проверить, не предоставлен ли к ним общий согласованный доступ
                // Документы в общий доступ не предоставляются, исключаем их из проверки
                var directoriesWithoutAccessCheck = result.Values
                    .Where(d => d.ParentId != null && !d.IsShared)
                    .Select(d => d.Id)
                    .ToList();

                // Если есть папки, которые находятся в закреплённом режиме или присутствуют в списке избранного
                // и если существует доступ хотя бы у одного из сотрудников бессрочно и без условий,
                // то такие папки подсвечиваем иконкой "Общий доступ", однако сам доступ им не предоставляем
                if (directoriesWithoutAccessCheck.FastAny())
                {
                    // GetSharedEntities returns those of the given ids that have shared links;
                    // only ones present in result are flagged.
                    foreach (var directoryId in _linkItemRepository.GetSharedEntities(directoriesWithoutAccessCheck,
                                 EntityTypes.Directory))
                    {
                        if (result.TryGetValue(directoryId, out var directory))
                        {
                            directory.IsShared = true;
                        }
                    }
                }

                // Rights are applied last, so they replace any AccessType set earlier; each entry
                // gets a new AccessTypes list that MapAccessRightType receives.
                foreach (var right in dictRights.Values)
                {
                    if (result.TryGetValue(right.Id, out var directory))
                    {
                        var accessTypes = new List<AccessType>();
                        directory.AccessType =
                            right.Type.MapAccessRightType(accessTypes);

                        directory.AccessTypes = accessTypes;
                    }
                }
            }
        }

        /// <summary>
        /// A null link leaves both targets untouched; the directory model and the document are
        /// optional and are updated independently. A non-empty existing AccessTypes list is kept
        /// and passed to MapAccessRightType; only a null or empty one is replaced with a new list.
        /// </summary>
        private static void SetCurrentAccessType(
            LinkItem? link,
            DocumentDirectoryDataModel? model = null,
            DocumentDataModel? document = null)
        {
            if (link == null)
                return;

            if (model != null)
            {
                model.IsShared = true;

                if (!model.AccessTypes.FastAny())
                    model.AccessTypes = new List<AccessType>();

                model.AccessType = link.AccessType.MapAccessRightType(model.AccessTypes);
            }

            if (document != null)
            {
                document.IsShared = true;

                if (!document.AccessTypes.FastAny())
                    document.AccessTypes = new List<AccessType>();

                document.AccessType = link.AccessType.MapAccessRightType(document.AccessTypes);
            }
        }

        /// <summary>
        /// Rebuilds only when the directory exists and has a parent: its full ancestor list is read
        /// from the directory repository, stored in the hierarchy repository, and then read back.
        /// Otherwise the given chain is returned unchanged, which may be null or empty.
        /// </summary>
        private List<long>? StartRestoreTree(long directoryId, List<long>? parentsTree)
        {
            var dir = _documentDirectoryRepository.Get(new List<long> {directoryId})
                .FirstOrDefault();

            if (dir != null && dir.ParentId != null)
            {
                var parents = _documentDirectoryRepository.GetAllParents(directoryId).ToList();
                _directoryHierarchyRepository.Add(directoryId, parents);
                parentsTree = _directoryHierarchyRepository.GetParents(directoryId);
            }

            return parentsTree;
        }

        /// <summary>
        /// Does nothing when the shared set is empty; entries are written with IsShared set and
        /// keep their real parent.
        /// </summary>
        private static void FillVirtual(Dictionary<long, DocumentDirectoryDataModel> result,
            Dictionary<long, DocumentDirectory> sharedToMe,
            Dictionary<DirectoryType, DocumentDirectory> roots,
            User currentUser)
        {
            if (sharedToMe.FastAny())
            {
                DocumentDirectory? virtualDirectory = null;
                if (roots.TryGetValue(DirectoryType.Shared, out var rotDir))
                    virtualDirectory = rotDir;

                foreach (var record in sharedToMe.Values)
                {
                    // Виртуализируем только в корне папки
                    if (record.Type is DirectoryType.Clone or DirectoryType.Virtual)
                        continue;

                    // A top-level directory is kept only when the user owns it; a top-level
                    // directory owned by someone else is skipped.
                    if (record.ParentId == null && record.OwnerId != currentUser.Id)
                    {
                        continue;
                    }

                    // Если папка не распознана в основном списке папок, то данную папку полностью пропускаем
                    if (record.ParentId is { } && (sharedToMe.ContainsKey(record.ParentId.Value) ||
                                                   record.ParentId == virtualDirectory?.Id))
                        continue;

                    var document = record.Map(currentUser);
                    document.IsShared = true;

                    result[record.Id] = document;
                }
            }
        }

        private Dictionary<long, DocumentDirectory> GetSharedToMe(User currentUser, bool includeHidden = true)
        {
            // The key combines user id and hidden flag, so the two flag values are cached
            // separately.
            var key = $"Shared_{currentUser.Id}_{includeHidden}";
            // The cache holds the unfiltered repository list; availability filtering is applied
            // again on every call, on a hit and on a miss alike.
            var sharedToMe = _cacheRoot[key];
            if (sharedToMe != null)
                return FilterUnavailableDirectories(sharedToMe)
                    .Distinct()
                    .ToDictionary(x => x.Id);

            sharedToMe = _documentDirectoryRepository.Get(new GetDocumentDirectory
            {
                SharedToMe = true,
                User = currentUser,
                IncludeHidden = includeHidden
            });

            // Stored with a lifetime argument of 20.
            _cacheRoot.SetValue(key, sharedToMe, 20);

            return FilterUnavailableDirectories(sharedToMe)
                .Distinct()
                .ToDictionary(x => x.Id);
        }

        /// <summary>
        /// Фильтрует список директорий, оставляя только реально доступные (с учетом черного списка пользователя)
        /// </summary>
        private List<DocumentDirectory> FilterUnavailableDirectories(IEnumerable<DocumentDirectory>? directories)
        {
            // A null sequence becomes an empty list, and null elements are dropped before ids are
            // checked.
            var list = directories?.Where(x => x != null).ToList() ?? new List<DocumentDirectory>(0);
            var accessibleIds = GetAvailableDirectoryIds(list.Select(x => x.Id));
            return list.Where(x => accessibleIds.Contains(x.Id)).ToList();
        }

        /// <summary>
        /// Does nothing without a user. An entry is moved under the given directory only if it has
        /// a parent, is owned by someone else, its parent is not in the dictionary, and it is not a
        /// Root. Only model properties change, not the dictionary, so enumerating Values while
        /// doing so is allowed.
        /// </summary>
        private static void FillVirtualParent(Dictionary<long, DocumentDirectoryDataModel> dict, DocumentDirectory? virtualDirectory, User? currentUser)
        {
            foreach (var data in dict.Values)
            {
                if (data.ParentId is not { } parentId || currentUser == null) continue;

                if (data.OwnerId != currentUser.Id && !dict.ContainsKey(parentId) && virtualDirectory != null &&
                    data.Type != DirectoryType.Root)
                {
                    data.ParentId = virtualDirectory.Id;
                }
            }
        }

        #region IDirectoryService

        /// <summary>
        /// Uses the user's Trash root when present, otherwise GetFolderByType.
        /// </summary>
        public DocumentDirectory? GetTrashDocumentDirectory(User user)
        {
            var type = DirectoryType.Trash;
            var rootDirectories = GetRootDirectories(user);
            return rootDirectories.TryGetValue(type, out var trashDirectory)
                ? trashDirectory
                : GetFolderByType(user, type);
        }

        public void CopyPattern(User user)
        {
            var roots = GetRootDirectories(user);

            // The repository copy runs whenever any required root is missing, including when only
            // one is missing.
            if (NeedCopyPattern(roots))
                _documentDirectoryRepository.Copy(user.Id, user.CustomerId);
        }

        /// <summary>
        /// Seven root types are required: Customer, Trash, User, Templates, PersonalArchive,
        /// SharedToMe and Shared. Favorites, Administration and Clone are not checked.
        /// </summary>
        private static bool NeedCopyPattern(Dictionary<DirectoryType, DocumentDirectory> roots)
        {
            return !roots.ContainsKey(DirectoryType.Customer) ||
                   !roots.ContainsKey(DirectoryType.Trash) ||
                   !roots.ContainsKey(DirectoryType.User) ||
                   !roots.ContainsKey(DirectoryType.Templates) ||
                   !roots.ContainsKey(DirectoryType.PersonalArchive) ||
                   !roots.ContainsKey(DirectoryType.SharedToMe) ||
                   !roots.ContainsKey(DirectoryType.Shared);
        }

        #endregion
    }
}

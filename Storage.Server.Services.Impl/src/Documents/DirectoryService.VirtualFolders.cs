/*
 * Builds the directory data models shown under each virtual root folder, such as common, internal
 * basic, favorite, shared-to-me, shared-by-me, recent and default, and adds helpers for search
 * scoping, trash lookup and default-tree copying. FillDirectoryRootFound picks a branch by the
 * root's type, loads directories from the repositories and writes each mapped model into the
 * caller's dictionary keyed by id, so a later write for the same id replaces an earlier one.
 * Shared views then pass through FillVirtual and FillVirtualParent, which hang entries whose real
 * parent is not listed under the virtual root. GetSharedToMe caches raw results per user and
 * filters them through GetAvailableDirectoryIds on every call.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using System.Linq;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Dal.Favorites;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.UserAccessExcludes;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Provides read models and hierarchy helpers for document directories.
/// </summary>
public sealed partial class DirectoryService : IDirectoryService, IDisposable
{
    /// <summary>
    /// Loads children and shared links for a root directory into the result dictionary.
    /// </summary>
    private void FillDirectoryRootFound(DocumentDirectoryRequest request, Dictionary<long, DocumentDirectoryDataModel> result,
        DocumentDirectory? root, User? currentUser, GetDocumentDirectory getDocumentDirectory, List<long>? parentsTree,
        Dictionary<DirectoryType, DocumentDirectory>? roots)
    {
        // The root is written first so it is always in the result; a later branch can overwrite it
        // under the same id. The caller must pass a non-null root, since it is dereferenced
        // unconditionally.
        result[root!.Id] = root.Map(currentUser!);
        switch (root.Type)
        {
            case DirectoryType.Common:
                var customerDirs = _documentDirectoryRepository.GetDirectories(getDocumentDirectory);
                // A user who is admin of their own customer sees only that customer's directories;
                // other users keep the full list. Both lists then go through the
                // HasRightsToDirectory filter.
                if (currentUser is not null && _customersService.IsAdmin(currentUser.Roles, currentUser.CustomerId))
                {
                    customerDirs = customerDirs.Where(x => x.CustomerId == currentUser.CustomerId).ToList();
                }

                foreach (var dir in HasRightsToDirectory(customerDirs, currentUser, AccessType.None))
                {
                    result[dir.Id] = dir.Map(currentUser!);
                }

                break;
            case DirectoryType.InternalBasic:
                var basicDirs = _documentDirectoryRepository.GetDirectories(getDocumentDirectory);
                foreach (var dir in basicDirs)
                {
                    result[dir.Id] = dir.Map(currentUser!);
                }

                break;

            case DirectoryType.Favorite:
                // This sets the type on the caller's request object, so the caller sees the change
                // after return.
                getDocumentDirectory.Type = DirectoryType.Favorite;
                var favorites = _userFavoriteRepository.Get(currentUser!.Id, EntityTypes.Directory);
                // With no favorites the result holds only the root.
                if (!favorites.FastAny())
                {
                    break;
                }

                var favoritesDirectories = _documentDirectoryRepository.GetByIds(favorites.Select(x => x.EntityId).ToList());
                var excludes = _userAccessExcludesRepository.Get(currentUser.Id, EntityTypes.Directory, favoritesDirectories.Select(x => x.Id).ToList());
                // Directories the user has excluded from access are dropped, even if they are
                // marked as favorites.
                favoritesDirectories = favoritesDirectories.Where(x => !excludes.Contains(x.Id)).ToList();
                foreach (var directory in favoritesDirectories)
                {
                    // Every favorite except the root itself is re-parented to the favorite root on
                    // the entity before mapping, so it shows as a direct child of that folder. The
                    // root is never made its own parent.
                    if (directory.Id != root.Id)
                    {
                        directory.ParentId = root.Id;
                    }
                    var model = directory.Map(currentUser);
                    model.IsFavorite = true;
                    result[directory.Id] = model;
                }

                break;
            case DirectoryType.SharedAccess:
                // This branch handles a request for a folder below the shared-access root; a
                // request for the root itself falls through to the full shared list at the end of
                // the case.
                if (request.Id is not null && request.Id != root.Id)
                {
                    if (request.Current is not null)
                    {
                        result[request.Current.Id] = request.Current.Map(currentUser!);
                    }
                    // Without an ancestor chain, only the current folder is added and then hooked
                    // under the virtual root.
                    if (parentsTree is null)
                    {
                        FillVirtualParent(result, root, currentUser!);
                        break;
                    }
                    //по сути дирректории текущего пользователя нельзя шарить.
                    //и можно было бы даже и не запрашивать. но пусть будет
                    var myDirectories = _documentDirectoryRepository.GetDirectories(getDocumentDirectory)
                        .Select(x => x.Id)
                        .ToList();
                    myDirectories.AddRange(parentsTree);
                    // The candidates are the user's own directory ids plus the ancestor chain,
                    // intersected with the ids shared to the user. Only ancestors the user
                    // actually received through sharing remain.
                    myDirectories = _documentDirectoryRepository.GetSharedToMe(currentUser!).Intersect(myDirectories).ToList();
                    if (request.Current is null)
                    {
                        //нужно обязательно ставить этот id, тк пользователь может запрашивать иерархию до корня
                        //как только у него пропадут права на корень попадут все остальные шаренные корни, которые не относятся к нему
                        myDirectories.Add(request.Id!.Value);
                    }
                    // Direct children of the requested folder are added without the shared-to-me
                    // intersection.
                    var childDir = _documentDirectoryRepository.GetDirectories(getDocumentDirectory)
                            .Where(x => x.ParentId == request.Id)
                            .Select(x => x.Id)
                            .ToList();
                    myDirectories.AddRange(childDir);
                    // Ids are deduplicated before GetByIds, because the chain, the requested id
                    // and the children can repeat the same id.
                    myDirectories = myDirectories.Distinct().ToList();
                    var dictDirs = _documentDirectoryRepository.GetByIds(myDirectories).ToDictionary(x => x.Id);
                    foreach (var kvp in dictDirs.Values)
                    {
                        var model = kvp.Map(currentUser!);
                        model.IsShared = true;
                        result[kvp.Id] = model;
                    }
                    // Entries whose parent is not in the result are then attached to the
                    // shared-access root.
                    FillVirtualParent(result, root, currentUser!);
                    break;
                }
                // At the root level, every top-level shared directory is listed.
                var sharedToMe = GetSharedToMe(currentUser!, request.IncludeHidden);
                FillVirtual(result, sharedToMe, roots!, currentUser!);
                FillVirtualParent(result, root, currentUser!);
                break;
            case DirectoryType.SharedByMe:
                // When the request targets a folder other than the root, that folder is added as
                // well as the root.
                if (request.Id is not null && request.Id != root.Id && request.Current is not null)
                {
                    result[request.Current.Id] = request.Current.Map(currentUser!);
                }
                var downloaded = BuildSharedByMeRequest(currentUser!);
                var total = _documentDirectoryRepository.GetDirectories(downloaded);
                if (!total.FastAny())
                {
                    break;
                }

                // Keying by id lets the loop below check in constant time whether a directory's
                // parent is also shared.
                var dict = total.Distinct().ToDictionary(x => x.Id);
                DocumentDirectory? sharedRoot = null;
                if (roots!.TryGetValue(DirectoryType.InternalBasic, out var found))
                {
                    sharedRoot = found;
                }
                // Only the top-most shared directories are kept. For example, if A (no parent) and
                // B (parent A) are both shared, only A is added, because B is reachable through A.
                // Directories directly under the internal basic root are also skipped.
                foreach (var value in dict.Values)
                {
                    if (value.Type == DirectoryType.Common || value.Type == DirectoryType.CustomerBasic)
                    {
                        continue;
                    }

                    if (value.ParentId is not null && dict.ContainsKey(value.ParentId.Value))
                    {
                        continue;
                    }

                    if (value.ParentId is not null && value.ParentId == sharedRoot?.Id)
                    {
                        continue;
                    }

                    var model = value.Map(currentUser!);
                    model.IsShared = true;
                    // Only the model is re-parented to the shared-by-me root; the entity keeps its
                    // real parent.
                    model.ParentId = root.Id;
                    result[model.Id] = model;
                }
                break;
            case DirectoryType.Recent:
                // The recent view adds nothing beyond the root.
                break;
            default:
                var folders = _documentDirectoryRepository.GetDirectories(getDocumentDirectory);
                foreach (var dirs in folders)
                {
                    result[dirs.Id] = dirs.Map(currentUser!);
                }

                break;
        }
    }

    /// <summary>
    /// Sets shared-folder access metadata on a directory or document model.
    /// </summary>
    private static void SetCurrentAccessType(LinkItem? link, DocumentDirectoryDataModel? model = null, DocumentDataModel? document = null)
    {
        // Without a link the models are left unchanged.
        if (link is null)
        {
            return;
        }

        if (model is not null)
        {
            model.IsShared = true;
            // When FastAny reports no items, a new list is assigned before MapAccessRightType
            // receives it. Both a directory and a document can be updated in one call.
            if (!model.AccessTypes.FastAny())
            {
                model.AccessTypes = new List<AccessType>();
            }

            model.AccessType = link.AccessType.MapAccessRightType(model.AccessTypes);
        }

        if (document is not null)
        {
            document.IsShared = true;
            if (!document.AccessTypes.FastAny())
            {
                document.AccessTypes = new List<AccessType>();
            }

            document.AccessType = link.AccessType.MapAccessRightType(document.AccessTypes);
        }
    }

    /// <summary>
    /// Loads the ancestor chain for a directory id.
    /// </summary>
    private List<long>? StartRestoreTree(long directoryId, List<long>? parentsTree)
    {
        // The stored parents tree is rebuilt only for a directory that exists and has a parent.
        // Otherwise the given parentsTree is returned as it was.
        var dirSh = _documentDirectoryRepository.GetByIds([directoryId]).FirstOrDefault();
        if (dirSh is null)
        {
            return parentsTree;
        }

        if (!dirSh.ParentId.HasValue)
        {
            return parentsTree;
        }

        var directories = _documentDirectoryRepository.GetAllParents(directoryId).ToList();
        // The full ancestor chain is stored in the hierarchy repository and then read back. The
        // returned list therefore comes from that repository, not from the argument.
        _directoryHierarchyRepository.Add(directoryId, directories);
        parentsTree = _directoryHierarchyRepository.GetParents(directoryId);
        return parentsTree;
    }

    /// <summary>
    /// Adds top-level shared-folder entries to the result dictionary.
    /// </summary>
    private static void FillVirtual(Dictionary<long, DocumentDirectoryDataModel> result, Dictionary<long, DocumentDirectory> sharedToMe,
        Dictionary<DirectoryType, DocumentDirectory> roots, User currentUser)
    {
        // With nothing shared, the result is left untouched.
        if (!sharedToMe.FastAny())
        { 
            return;
        }
        
        DocumentDirectory? sharedRoot = null;
        if (roots.TryGetValue(DirectoryType.InternalBasic, out var found))
        {
            sharedRoot = found;
        }

        foreach (var value in sharedToMe.Values)
        {
            if (value.Type == DirectoryType.CustomerBasic || value.Type == DirectoryType.Common)
            {
                continue;
            }

            // A shared top-level directory is skipped unless the current user owns it.
            if (value.ParentId is null && value.OwnerId != currentUser.Id)
            {
                continue;
            }

            // A directory whose parent is also shared is skipped, so only the top of each shared
            // subtree is listed. ParentId is left as it is here; FillVirtualParent re-parents
            // later.
            if (value.ParentId is not null && sharedToMe.ContainsKey(value.ParentId.Value))
            {
                continue;
            }

            if (value.ParentId is not null && sharedRoot != null && value.ParentId == sharedRoot.Id)
            {
                continue;
            }

            var model = value.Map(currentUser);
            model.IsShared = true;
            result[value.Id] = model;
        }
    }

    /// <summary>
    /// Builds the repository request used to enumerate directories shared by the user.
    /// </summary>
    public static GetDocumentDirectory BuildSharedByMeRequest(User user)
    {
        // The trash and global trash types are excluded, so deleted folders never show as shared
        // by the user.
        return new GetDocumentDirectory
        {
            User = user,
            SharedByMe = true,
            ExcludedDirectoryTypes =
            [
                DirectoryType.Trash,
                DirectoryType.GlobalTrash
            ]
        };
    }

    /// <summary>
    /// Builds root folder ids that must be hidden from scoped content search results.
    /// </summary>
    public long[]? GetSearchExcludedRootIds(User user, long[]? excludedRootIds)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Super admins get the caller's list back unchanged, so global trash stays searchable for
        // them.
        if (user.IsSuperAdmin())
        {
            return excludedRootIds;
        }

        var basicTrash = GetDirectoriesByType(DirectoryType.GlobalTrash, user)
            ?.FirstOrDefault();
        if (basicTrash is null)
        {
            return excludedRootIds;
        }

        // The global trash id is prepended to all its descendant ids, which hides the whole trash
        // tree. A null descendant list counts as empty.
        var basicTrashTreeIds = (_documentDirectoryRepository.GetAllDescendants(basicTrash.Id) ?? new List<DirectoryParentLink>(0))
            .Select(x => x.Id)
            .Prepend(basicTrash.Id);

        return BuildSearchExcludedRootIds(user, basicTrashTreeIds, excludedRootIds);
    }

    /// <summary>
    /// Builds explicit customer ids for admin-scoped search when the caller is not a SuperAdmin.
    /// </summary>
    public AdminSearchScope? GetAdminSearchScope(User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (user.IsSuperAdmin())
        {
            return new AdminSearchScope
            {
                AllCustomers = true
            };
        }

        var roles = user.Roles ?? new List<Role>(0);
        // The candidate customers are those from SuccessCustomers plus every customer named on a
        // role. Duplicates are removed, and a candidate is kept only if IsAdmin confirms it for
        // that customer.
        var adminCustomerIds = _customersService
            .SuccessCustomers(roles)
            .Concat(
                roles
                    .Where(x => x.CustomerId.HasValue)
                    .Select(x => x.CustomerId!.Value))
            .Distinct()
            .Where(id => _customersService.IsAdmin(roles, id))
            .ToArray();

        // A null return means no admin scope, which differs from a scope with an empty customer
        // list.
        if (adminCustomerIds.Length == 0)
        {
            return null;
        }

        return new AdminSearchScope
        {
            CustomerIds = adminCustomerIds
        };
    }

    /// <summary>
    /// Builds the final excluded-root id array used by content search queries.
    /// </summary>
    public static long[]? BuildSearchExcludedRootIds(User user, IEnumerable<long>? globalTrashIds, long[]? excludedRootIds)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (globalTrashIds is null || user.IsSuperAdmin())
        {
            return excludedRootIds;
        }

        // For example, excluded [5, 7] and trash ids [7, 9] merge to [5, 7, 9]. A null excluded
        // list counts as empty.
        var merged = (excludedRootIds ?? [])
            .Concat(globalTrashIds)
            .Distinct()
            .ToArray();

        // When both inputs are empty, the original argument is returned, which may be null, rather
        // than a new empty array.
        return merged.Length == 0 ? excludedRootIds : merged;
    }

    /// <summary>
    /// Loads a directory tree shared to the current user, optionally including hidden items.
    /// </summary>
    private Dictionary<long, DocumentDirectory> GetSharedToMe(User currentUser, bool includeHidden = true)
    {
        // The key includes both the user id and the hidden flag, so the two variants are cached
        // separately.
        var key = $@"Shared_{currentUser.Id}_{includeHidden}";
        var directories = _cacheRoot[key];
        if (directories is not null)
        {
            // On a cache hit the cached list is still filtered again, so lost access takes effect
            // before the entry expires.
            return FilterUnavailableDirectories(directories).Distinct().ToDictionary(x => x.Id);
        }
        
        var request = new GetDocumentDirectory { SharedToMe = true, User = currentUser, IncludeHidden = includeHidden };
        var result = _documentDirectoryRepository.GetDirectories(request);
        // The unfiltered repository result is cached, with 20 passed as the lifetime argument.
        _cacheRoot.SetValue(key, result, 20);
        return FilterUnavailableDirectories(result).Distinct().ToDictionary(x => x.Id);
    }

    /// <summary>
    /// Filters out directories the user can no longer access.
    /// </summary>
    private List<DocumentDirectory> FilterUnavailableDirectories(IEnumerable<DocumentDirectory>? directories)
    {
        // Null input gives an empty list, and null elements are dropped before their ids are
        // checked.
        var source = (directories?.Where(x => x is not null).ToList()) ?? [];
        var accessibleIds = GetAvailableDirectoryIds(source.Select(x => x.Id));

        return source
            .Where(x => accessibleIds.Contains(x.Id))
            .ToList();
    }

    /// <summary>
    /// Rewrites virtual parent ids for shared-folder views.
    /// </summary>
    private static void FillVirtualParent(
        Dictionary<long, DocumentDirectoryDataModel> dict,
        DocumentDirectory? virtualDirectory,
        User currentUser)
    {
        // An entry is re-parented only if all of these hold: it has a parent, it is not owned by
        // the user, its parent is absent from the dictionary, and its type is not Default. For
        // example, entry 10 with parent 3, owned by someone else, with 3 not listed, gets the
        // virtual root's id as its parent.
        foreach (var dirDm in dict.Values)
        {
            if (dirDm.ParentId is null || currentUser is null)
            {
                continue;
            }

            if (dirDm.OwnerId == currentUser.Id ||
                dict.ContainsKey((long)dirDm.ParentId) ||
                virtualDirectory is null ||
                dirDm.Type == DirectoryType.Default)
            {
                continue;
            }

            dirDm.ParentId = virtualDirectory.Id;
        }
    }

    /// <summary>
    /// Returns the trash directory for the user, if one exists.
    /// </summary>
    public DocumentDirectory? GetTrashDocumentDirectory(User user)
    {
        const DirectoryType type = DirectoryType.Trash;
        // The cached root set is checked first; otherwise the lookup falls back to a type-based
        // search.
        if (GetRootDirectories(user, false).TryGetValue(type, out var trash))
        {
            return trash;
        }
        var basicTrashInternal = GetFolderByType(user, type);
        return basicTrashInternal;
    }

    /// <summary>
    /// Ensures the user has a default tree copied from a pattern source.
    /// </summary>
    public void CopyPattern(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var roots = GetRootDirectories(user, false);
        // The repository copy runs only when at least one required root type is missing.
        if (NeedCopyPattern(roots))
        {
            _documentDirectoryRepository.Copy(user.Id, user.CustomerId);
        }
    }

    /// <summary>
    /// Checks whether any of the required root directories is missing.
    /// </summary>
    private static bool NeedCopyPattern(Dictionary<DirectoryType, DocumentDirectory> roots)
    {
        const DirectoryType currentAttachType = DirectoryType.Mail;
        const DirectoryType basicTrashType = DirectoryType.Trash;
        const DirectoryType currentAttachTrashType = DirectoryType.CurrentAttachTrash;
        const DirectoryType recentType = DirectoryType.Recent;
        const DirectoryType sharedToMeType = DirectoryType.SharedAccess;
        const DirectoryType internalBasicType = DirectoryType.InternalBasic;
        const DirectoryType sharedType = DirectoryType.SharedByMe;

        // Seven root types are required, including Recent.
        return !roots.ContainsKey(currentAttachType) || !roots.ContainsKey(basicTrashType) || !roots.ContainsKey(sharedToMeType) ||
               !roots.ContainsKey(recentType) || !roots.ContainsKey(currentAttachTrashType) || !roots.ContainsKey(sharedType) ||
               !roots.ContainsKey(internalBasicType);
    }
    
    /// <summary>
    /// This overload checks six types, without Recent, by counting the roots whose type is in the
    /// set. The count is not per type, so two Trash roots and no Mail root still reach six and
    /// return false. Types outside the set are ignored.
    /// </summary>
    private static bool NeedCopyPattern(List<DocumentDirectory> roots)
    {
        HashSet<DirectoryType> dirTypes =
        [
            DirectoryType.Mail, DirectoryType.Trash, DirectoryType.SharedAccess,
            DirectoryType.CurrentAttachTrash, DirectoryType.SharedByMe, DirectoryType.InternalBasic
        ];
        
        int count = 0;

        foreach (var r in roots)
        {
            if (dirTypes.Contains(r.Type))
            {
                count++;
            }
        }

        return dirTypes.Count != count;
    }
    
    /// <summary>
    /// Resolves a directory of the requested type for the user.
    /// </summary>
    public DocumentDirectory? GetFolderByType(User? user, DirectoryType directoryType)
    {
        // A null user gives null without touching any repository.
        if (user is null)
        {
            return null;
        }

        var directory = GetDirectoriesByType(directoryType, user).FirstOrDefault();

        if (directory == null)
        {
            // When the type-based lookup finds nothing, the repository is queried directly by type
            // for this user.
            var request = new GetDocumentDirectory { Type = directoryType, User = user };
            directory = _documentDirectoryRepository.GetDirectories(request).FirstOrDefault();
        }

        return directory;
    }
}

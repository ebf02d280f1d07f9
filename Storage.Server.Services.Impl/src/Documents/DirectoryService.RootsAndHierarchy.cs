/*
 * Manages directory records for the storage service: updating, restoring, saving and re-parenting
 * directories, resolving each user's root directories, and keeping the ancestor table in
 * _directoryHierarchyRepository in step with parent changes. Root lookups go through two layers.
 * The first is a 600-second per-user entry in _cacheRoot. The second is the _roots dictionary,
 * which InitRoots fills once from every root in the repository under _syncRoot. Single directories
 * are mapped to data models and kept for 6 seconds in _cacheDirectory. Save validates and persists
 * a directory and records ancestry for new ones. ChangeParent saves first and then rewrites the
 * ancestry of the whole moved subtree.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Helpers;
using Storage.Server.Services.Impl.Mappings;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>The service provides a centralized entry for all Directory system operations.</summary>

public sealed partial class DirectoryService:IDirectoryService, IDisposable
{
    public DocumentDirectory UpdateDirectory(DocumentDirectoryDto directoryDto)
    {
        ArgumentNullException.ThrowIfNull(directoryDto);

        // The DTO is mapped before any lookup, so a null DTO fails at the guard above rather than
        // inside the mapping.
        var mappedDir = MapDirectory(directoryDto, hasRights: false);

        var source = GetLocalDir(directoryDto.Id);

        // Name uniqueness under the parent is checked only among the same owner's directories when
        // the stored directory is a Profile directory; any other type passes a null owner. A
        // missing stored directory also gives null.
        var result = GetExists(directoryDto.ParentId, directoryDto.Name,
            source is { Type: DirectoryType.Profile }
                ? source.OwnerId
                : null);

        // Finding the directory itself is not a conflict. Renaming directory 5 to "Docs" under
        // parent 1 fails if directory 7 already has that name there, but passes if the match is
        // directory 5.
        if (result != null && result.Id != directoryDto.Id)
        {
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.Conflict,
                $"Directory already exists {directoryDto.Name}; ParentId:{directoryDto.ParentId}");
        }

        _documentDirectoryRepository.Update([mappedDir]);
        return mappedDir;
    }

    public DocumentDirectory? UnDeleteDirectory(User user, long directoryId)
    {
        // Returns null when GetLocalDir finds nothing or write rights are missing. A directory
        // that is not deleted is returned as it is, without a rights check.
        var directory = GetLocalDir(directoryId);
        if (directory is { IsDeleted: true })
        {
            if (!HasRightsToDirectory(directory, user, AccessType.Write))
                return null;

            directory.IsDeleted = false;
            Save(directory);
            // Ancestors are restored one level at a time through recursion. The walk stops at the
            // first ancestor that is not deleted, or at one the user cannot write to, because the
            // recursive call's null result is ignored.
            if (directory.ParentId != null)
            {
                UnDeleteDirectory(user, directory.ParentId.Value);
            }
        }

        return directory;
    }

    /// <summary>Get root directories for users</summary>
    /// <param name="user">Current user</param>
    public Dictionary<DirectoryType, DocumentDirectory> GetRootDirectories(User? user, bool isRecursive = false)
    {
        // The shared per-customer roots must be loaded before either cache is consulted; a null
        // user still triggers that load.
        InitRoots();
        if (user == null)
        {
            return new Dictionary<DirectoryType, DocumentDirectory>(capacity: 0);
        }

        // The recursion flag is part of the key, so user 42 gets the separate entries
        // "root_42_False" and "root_42_True".
        var cacheKey = $"root_{user.Id}_{isRecursive}";
        var userRoots = _cacheRoot[cacheKey];
        // A cached list is keyed as below: the first root of a type wins (two roots may share a type).
        if(userRoots!=null) 
            return userRoots.GroupBy(x=>x.Type).ToDictionary(x=>x.Key, x=>x.First());
        
        lock (_syncRoot)
        {
            // An entry may hold null after ResetRootDirectoriesCache; that falls through to a
            // repository load below.
            if (_roots!.TryGetValue(user.Id, out var rootsFromCache))
            {
                userRoots = rootsFromCache;
            }
        }

        // A list is reloaded when none is known or NeedCopyPattern reports it. If the reloaded
        // list still needs it, Copy runs for the user's id and customer id and the list is read
        // again. If that read is empty, an empty dictionary is returned and nothing is cached.
        if (userRoots == null || NeedCopyPattern(userRoots))
        {
            userRoots = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory(){ User=user, IsRecursive =isRecursive});
            if (NeedCopyPattern(userRoots))
            {
                _documentDirectoryRepository.Copy(user.Id, user.CustomerId);

                userRoots = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory(){ User=user, IsRecursive =isRecursive});

                if (!userRoots.FastAny())
                {
                    return new Dictionary<DirectoryType, DocumentDirectory>(capacity:0);
                }
            }

            // Only flat lists with more than two roots are kept in _roots, which ignores the
            // recursion flag. Other lists are loaded again on the next miss of the 600-second cache.
            if (!isRecursive && userRoots.Count > 2)
            {
                lock (_syncRoot)
                {
                    _roots[user.Id] = userRoots;
                }
            }
        }

        // Runs on every cache miss before caching, so the cached root objects already carry the
        // user's customer id. The same objects can also sit in _roots, where they are changed in
        // place.
        FixWrongCustomerId(user, userRoots);
        _cacheRoot.SetValue(cacheKey, userRoots, seconds: 600);
        var result = new Dictionary<DirectoryType, DocumentDirectory>(userRoots.Count);
        // Two roots of one type are not both returned: the first in list order is kept and each
        // later one is logged as an error.
        foreach (var root in userRoots)
        {
                  if (result.TryGetValue(root.Type, out var duplicatedRoot))
                  {
                      _logger.LogError("Exists duplicate root directory for type {DocumentDirectoryType};duplicateId:{DocumentDirectoryId};DirId:{DirectoryId}", root.Type, root.Id, duplicatedRoot.Id);    
                      continue;
                  }
                  
                  result[root.Type] = root;
              
        }
        return result;
    }
    
    /// <summary>Reset cached global custom rooots for the users(only global storage)</summary>
    public void ResetRootDirectoriesCache(List<long> userIds)
    {
        // A null list leaves both caches untouched.
        if (userIds == null)
        {
            return;
        }
        
        lock (_syncRoot)
        {    
            // The whole _cacheRoot is cleared for every user, not only the listed ones. Only the
            // listed users lose their _roots entry, so their next lookup reloads from the
            // repository.
            _cacheRoot.Clear();
            if (_roots != null)
            {
                foreach (var userId in userIds)
                {
                    _roots[userId] = null;
                }
                return;
            }
        }
    }

    /// <summary>
    /// For the listed personal root types, the root's CustomerId is overwritten with the user's.
    /// The changed roots are then persisted in one Save call, and no call is made when nothing
    /// changed. Other types keep their customer id.
    /// </summary>
    private void FixWrongCustomerId(User user, List<DocumentDirectory> roots)
    {
        var wrongRoots = new List<DocumentDirectory>();
        foreach (var docDir in roots)
        {
            switch (docDir.Type)
            {
                case DirectoryType.Trash:
                case DirectoryType.SharedByMe:
                case DirectoryType.Archive:
                case DirectoryType.Templates:
                case DirectoryType.GlobalTrash:
                case DirectoryType.MyDocument:

                    if (docDir.CustomerId != user.CustomerId)
                    {
                        _logger.LogWarning("Fixed wrong customer {RootCustomerId}!={UserCustomerId}", docDir.CustomerId, user.CustomerId);
                        docDir.CustomerId = user.CustomerId;
                        wrongRoots.Add(docDir);
                    }

                    break;
                default:
                    break;
            }
        }
        if (wrongRoots.FastAny())
        {
            // fix
            _documentDirectoryRepository.Save(wrongRoots);
        }
    }
    private void InitRoots()
    {
        // Double-checked locking: the unlocked test avoids taking the lock once loading is done,
        // and the locked test stops two threads from loading at once.
        if (_roots == null)
        {
            lock (_syncRoot)
            {
                if (_roots == null)
                {  // get root for all users 
                    var allUsersRoot = _documentDirectoryRepository.GetAllRoots();

                    // Groups are formed for every OwnerId that has a value, negative ones
                    // included, so shared roots also get an owner group of their own.
                    var allUserDict = allUsersRoot.Where(x => x.OwnerId.HasValue).GroupBy(x => x.OwnerId.Value);
                    // The groups are materialised into an array so their count can size the
                    // dictionary and Parallel.ForEach walks a fixed set.
                    var dictOfAllUsers = allUserDict is IGrouping<long, DocumentDirectory>[]
                        ? (IGrouping<long, DocumentDirectory>[])allUserDict
                        : allUserDict.ToArray();

                    var commonRootDir = new Dictionary<int, List<DocumentDirectory>>(capacity: 10);
                    var commonDirs = new Dictionary<long, DocumentDirectory>(10);
                    var archiveDirs = new Dictionary<long, DocumentDirectory>(10);
                    // Roots with a negative OwnerId are treated as shared by customer. They are
                    // ordered by ascending OwnerId, so when one customer has several, the lowest
                    // OwnerId comes first.
                    foreach (var documentDirectory in allUsersRoot
                                 .Where(x => x.OwnerId is < 0)
                                 .OrderBy(x => x.OwnerId)
                                 .ToList())
                    {
                        InternName(documentDirectory);
                        var tmp = new List<DocumentDirectory>(capacity: 2);
                        if (commonRootDir.TryGetValue(documentDirectory.CustomerId, out var commonDir))
                        {
                            tmp = commonDir;
                        }

                        tmp.Add(documentDirectory);
                        commonRootDir[documentDirectory.CustomerId] = tmp;

                        if (documentDirectory.Type == DirectoryType.GlobalProfile)
                        {
                            // TryAdd keeps the first GlobalProfile root per customer; later ones
                            // are still in commonRootDir but are not returned by
                            // GetDirectoriesByType.
                            commonDirs.TryAdd(documentDirectory.CustomerId, documentDirectory);
                        }
                        else if (documentDirectory.Type == DirectoryType.SharedCustomerTrash)
                        {
                            archiveDirs.TryAdd(documentDirectory.CustomerId, documentDirectory);
                        }
                    }

                    var dict = new Dictionary<long, List<DocumentDirectory>>(dictOfAllUsers.Length);
                    var sync = new object();
                    // Each owner's list gets its customer's shared roots appended, chosen by the
                    // CustomerId of the first directory in the group. commonRootDir is only read
                    // here; writes to the shared dict are serialised by the local sync lock.
                    Parallel.ForEach(dictOfAllUsers, g =>
                    {
                        var pair = g.ToList();
                        if (pair.FastAny())
                        {
                            var firstFolder = pair.FirstOrDefault();
                            if (firstFolder != null)
                            {
                                if (commonRootDir.Count > 0)
                                {
                                    if (commonRootDir.TryGetValue(firstFolder.CustomerId, out var commonUserDir))
                                    {
                                        pair.AddRange(commonUserDir);
                                    }
                                }
                            }

                            lock (sync)
                            {
                                dict[g.Key] = pair;
                            }
                        }
                    });
                    _commonRoots = commonDirs;
                    _globalTrash = archiveDirs;
                    // _roots is assigned last because it is the field the unlocked check tests;
                    // _commonRoots and _globalTrash are set before any caller skips loading.
                    _roots = dict;

                }
            }
        }
    }

    /// <summary>
    /// Makes roots with repeated names share one string instance, which matters because InitRoots
    /// keeps every root in memory. string.IsInterned returns null for an unpooled string, which
    /// triggers string.Intern. A null Description is stored as an empty string.
    /// </summary>
    private static void InternName(DocumentDirectory documentDirectory)
    {
        var internedName = string.IsInterned(documentDirectory.Name);
        if (string.IsNullOrEmpty(internedName))
        {
            internedName = string.Intern(documentDirectory.Name);
        }
        
        documentDirectory.Name = internedName;

        var internedDescription = string.IsInterned(documentDirectory.Description ?? string.Empty);
        if (string.IsNullOrEmpty(internedDescription))
        {
            internedDescription = string.Intern(documentDirectory.Description ?? string.Empty);
        }

        documentDirectory.Description = internedDescription;
    }

    /// <summary>Saving a directory</summary>
    public DocumentDirectory Save(DocumentDirectory directory)
    {
        // Names must have 1 to 256 characters; a 257-character name is rejected with BadRequest.
        if (string.IsNullOrEmpty(directory.Name))
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, "Name can not be null");

        if (directory.Name.Length > 256)
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, $"Name to long {directory.Name.Length}");

        var isNew = directory.Id == 0L;
        // New GlobalProfile directories are refused; InitRoots reads at most one per customer from
        // the roots already stored.
        if (isNew && directory.Type == DirectoryType.GlobalProfile)
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, $"Can not save directory {directory.Type};{directory.AuthorId}");

        // The duplicate-name check runs only for new directories that have a parent. Updates of
        // existing directories and new root directories skip it. Profile directories are compared
        // only against the same owner's directories.
        if (isNew && directory.ParentId != null)
        {
            var exists = GetExists(directory.ParentId.Value, directory.Name,
                directory.Type switch
                {
                    DirectoryType.Profile => directory.OwnerId,
                    _ => null
                });
            if (exists != null)
            {
                throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.Conflict,
                    $"Folder already exists ParentId:{directory.ParentId}, Name:{directory.Name}, id:{exists.Id}");
            }
        }

        _logger.LogInformation("Try to Save directory id:{DirectoryId};{DirectoryType}", directory?.Id, directory?.Type);
        var list = new List<DocumentDirectory>(1)
        {
            directory!
        };
        var result = _documentDirectoryRepository.Save(list)
            .FirstOrDefault();

        // A saved result with Id 0 is taken as a conflict reported by the repository; a null
        // result skips this check and is returned.
        if (result?.Id == 0L)
        {
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.Conflict,
                $"Folder already exists ParentId:{directory.ParentId}, Name:{directory.Name}");
        }

        _logger.LogInformation("Save directory id:{ResultId};{DirectoryType}", result?.Id, result?.Type);


        // New directories get their ancestor row here; existing ones keep theirs, and ChangeParent
        // rewrites them after its own Save.
        if (isNew)
            AddHierarchy(directory.ParentId, directory.Id);

        return result;
    }

    /// <summary>Change directory parent</summary>
    /// <remarks>When change parent, but directories have identical names, we need to check owner</remarks>
    public DocumentDirectory? ChangeParent(DocumentDirectory directory, long parentId)
    {
        ArgumentNullException.ThrowIfNull(directory);
        
        var newParent = GetDirectory(parentId);
        // Uniqueness is checked within the new parent's owner. On a clash the directory is
        // returned unchanged with only a warning and no exception, so callers cannot tell a
        // skipped move from a done one.
        if (GetExists(parentId, directory.Name, newParent.OwnerId) != null)
        {
            _logger.LogWarning("Already exists {DirectoryName};{DirectoryId} in directory:{ParentId}", directory.Name, directory.Id, parentId);
            return directory;
        }

        directory.ParentId = parentId;
        directory.SourceParentId = parentId;

        // The moved directory takes the new parent's owner only when that owner is positive, so
        // moving under a shared root with a negative owner keeps the current owner.
        if (newParent.OwnerId is > 0)
        {
                directory.OwnerId = newParent.OwnerId;
        }

        if (directory.AuthorId == null && newParent.AuthorId is > 0)
        {
            directory.AuthorId = newParent.AuthorId;
        }
        
        // Hash is cleared before saving, so the stored value does not survive the move.
        directory.Hash = null;

        // The old ancestor row is removed before saving. The directory already has an Id, so Save
        // neither checks duplicates nor adds hierarchy, and the new row is written by the two
        // calls below.
        _directoryHierarchyRepository.Remove(directory.Id);

        directory = Save(directory);

        AddHierarchy(parentId, directory.Id);
        RebuildSubtreeHierarchy(directory.Id);
        return directory;
    }

    /// <summary>Build hierarchy for all subtree (for directory id and all children)</summary>
    public void RebuildSubtreeHierarchy(long directoryId)
    {
        // The directory's own ancestors are read from the directory repository, not from the
        // hierarchy table, so a stale row cannot feed the rebuild. An empty result removes the
        // row.
        var rootParents = _documentDirectoryRepository.GetAllParents(directoryId).Distinct().ToList();
        if (rootParents.Count > 0)
        {
            _directoryHierarchyRepository.Add(directoryId, rootParents);
        }
        else
        {
            _directoryHierarchyRepository.Remove(directoryId);
        }

        var parentsByDirectoryId = new Dictionary<long, List<long>>
        {
            [directoryId] = rootParents
        };

        var descendants = _documentDirectoryRepository.GetAllDescendants(directoryId);
        // Each descendant's ancestor list is its parent's list plus the parent id. If directory 10
        // has [1, 4], child 11 gets [1, 4, 10] and grandchild 12 gets [1, 4, 10, 11]. A link whose
        // parent has not been seen yet in the sequence is skipped, so a child listed before its
        // parent gets no row.
        foreach (var link in descendants)
        {
            if (!parentsByDirectoryId.TryGetValue(link.ParentId, out var parentPath))
                continue;

            var descendantParents = new List<long>(parentPath.Count + 1);
            descendantParents.AddRange(parentPath);
            descendantParents.Add(link.ParentId);

            parentsByDirectoryId[link.Id] = descendantParents;
            _directoryHierarchyRepository.Add(link.Id, descendantParents);
        }

        // The level check avoids boxing the three values when Information logging is off.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation(
                "Rebuild hierarchy {DirectoryId}: parents {ParentsCount}, descendants {DescendantsCount}",
                directoryId,
                rootParents.Count,
                descendants.Count);
        }
    }

    /// <summary>
    /// The new row is the parent's ancestors plus the parent itself: a parent 4 with ancestors [1]
    /// gives child 9 the row [1, 4]. A null parent marks a root, and no row is written.
    /// </summary>
    public void AddHierarchy(long? parentId, long directoryId)
    {
        if (parentId != null)
        {
            var parents = _directoryHierarchyRepository.GetParents(parentId.Value);
            parents.Add(parentId.Value);
            _directoryHierarchyRepository.Add(directoryId, parents);
        }
    }

    private DocumentDirectory GetRootParent(long directoryId)
    {
        // Loads the directory together with all its recorded ancestors and picks the one without a
        // parent; FirstOrDefault yields null when none of them has a null ParentId.
        var parents = _directoryHierarchyRepository.GetParents(directoryId);
        parents.Add(directoryId);
        var root = _documentDirectoryRepository.GetByIds(parents)
            .FirstOrDefault(x => x.ParentId == null);
        return root;
    }
    public List<DocumentDirectory> GetHierarchy(long directoryId)
    {
        // Ids come from the hierarchy table and are then loaded as entities, so the result depends
        // on that table being current.
        var lines = _directoryHierarchyRepository.GetChildren(directoryId);
        var result = _documentDirectoryRepository.GetByIds(lines);
        return result;
    }

    public bool IsChild(long directoryId, long childId)
    {
        // True only for ids that the hierarchy table returns as children of directoryId.
        return _directoryHierarchyRepository.GetChildren(directoryId)
            .Contains(childId);
    }
  
    /// <summary>Set directory as read by user</summary>
    public void MarkDirectoryAsRead(long id, User user, DateTime readDate)
    {
        _documentDirectoryRepository.MarkAsRead(id, user, readDate);
    }

    public DocumentDirectoryDataModel? GetDirectory(long id)
    {
        // The id is formatted with the invariant culture so cache keys match those written by
        // GetDirectories.
        var cacheId = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var result = _cacheDirectory[cacheId];
        if (result != null) return result;
        var localDir = GetLocalDir(id);
        result = localDir?.Map(null);
        // Ids that are not found are not cached, so every lookup of a missing id reaches the
        // repository.
        if (result != null)
        {
            _cacheDirectory.SetValue(cacheId, result, seconds: 6);
        }

        return result;
    }
    
    /// <summary>Get directories with cache</summary>
    private Dictionary<long, DocumentDirectoryDataModel> GetDirectories(List<long> ids)

    {
        ArgumentNullException.ThrowIfNull(ids);
        var result = new Dictionary<long, DocumentDirectoryDataModel>(ids.Count);
        
        var missedIds = new List<long>(ids.Count);
        // Duplicate ids are removed so each is looked up once. Ids found neither in the cache nor
        // in the repository are absent from the result, not mapped to null.
        ids = ids.Distinct().ToList();
        foreach (var id in ids)
        {
            var cacheId = id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var cachedDir = _cacheDirectory[cacheId];
            if (cachedDir != null)
            { 
                result[cachedDir.Id] = cachedDir;
                continue;
            }

            missedIds.Add(id);
        }

        if (missedIds.FastAny())
        {
            // All cache misses are loaded in one repository call, and each mapped result is cached
            // for 6 seconds.
            var localDir = _documentDirectoryRepository.GetByIds(missedIds);
            foreach (var documentDirectory in localDir)
            {
                var cacheId = documentDirectory.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var mapped = documentDirectory?.Map(null);                
                if (mapped != null)
                {
                    result[mapped.Id] = mapped;
                    _cacheDirectory.SetValue(cacheId, mapped, seconds: 6);
                }
            }
        }

        return result;
    }
    public DocumentDirectoryDataModel? GetDirectory(DirectoryType type, User user)
    {
        // Only the first directory found is mapped with the user and returned; null when none
        // exist.
        return GetDirectoriesByType(type, user).Select(x => x.Map(user)).FirstOrDefault();
    }

    private List<DocumentDirectory> GetDirectoriesByType(DirectoryType type, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // Personal root types are answered from the flat root set of GetRootDirectories.
        // GlobalProfile and SharedCustomerTrash are answered from the per-customer maps built by
        // InitRoots. Any other type, and any cache miss, falls back to a repository query by type.
        switch (type)
        {
            case DirectoryType.Favorites:
            case DirectoryType.SharedByMe:
            case DirectoryType.Trash:
            case DirectoryType.Archive:
            case DirectoryType.MyDocument:
            case DirectoryType.GlobalTrash:
                if (GetRootDirectories(user, false)
                    .TryGetValue(type, out var rootProfile))
                {
                    return [rootProfile];
                }

                break;
            case DirectoryType.GlobalProfile:
                InitRoots();
                if (_commonRoots.TryGetValue(user.CustomerId, out var commonRoot))
                {
                    return [commonRoot];
                }

                break;
            case DirectoryType.SharedCustomerTrash:
                InitRoots();

                if (_globalTrash.TryGetValue(user.CustomerId, out var archive))
                {
                    return [archive];
                }

                break;
            default:
                break;
        }

        return _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory() { User = user, Type = type, IsRecursive = false });
    }

    /// <summary>Check rights to directory and throw exception if does not have rights</summary>
    /// <param name="parentDirectory">Root directory</param>
    public void CheckRightsToDirectory(DocumentDirectory directory, User user, AccessType accessType,
        DocumentDirectory? parentDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(directory);
        // Delegates to HasRightsToDirectory and converts a false result into an ApiException with
        // NotAcceptable status instead of returning a flag.
        if (HasRightsToDirectory(directory, user, accessType,
            parentDirectory))
        {
            return;
        }

        throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.NotAcceptable,
            $"User {user.Id} does not have access rights to directory {directory.Id}");
    }
    
    public bool HasRightsToDirectory(long directoryId, User user, AccessType type)
    {
        // A null user is denied without loading the directory.
        if (user == null)
        {
            return false;
        }

        var directory = GetLocalDir(directoryId);
        return HasRightsToDirectory(directory, user, type);
    }
}

/*
 * Creates, updates, restores and moves document directories and serves each user's root
 * directories. AddDirectory reuses or revives a same-named folder, checks the parent, writes
 * through Save and then grants role and user rights, either the explicit ones from the request or
 * those copied from the parent. Save checks the name and rejects duplicates, and for new folders
 * it records ancestor rows through AddHierarchy; ChangeParent also rebuilds these rows after
 * removing the old ones. Root directories come from a lazily built per-user map guarded by
 * _syncRoot plus a keyed cache, and ResetRootDirectoriesCache clears both so the next
 * GetRootDirectories call reloads.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DirectoryService : IDirectoryService
{
    /// <summary>
    /// Returns a same-named folder already under the parent after clearing its deleted flag, or
    /// throws Conflict if it is live. On that path no rights are granted and the request's role and
    /// user lists are ignored.
    /// </summary>
    public DocumentDirectory AddDirectory(DocumentDirectoryDto directoryDto)
    {
        ArgumentNullException.ThrowIfNull(directoryDto);
        var existsDir = GetExists(directoryDto.ParentId, directoryDto.Name);
        if (existsDir != null)
        {
            if (existsDir.IsDeleted)
            {
                existsDir.IsDeleted = false;
                Save(existsDir);
            }
            else
            {
                throw new ApiException(ApiStatusCode.Conflict,
                    $"Directory already exists {directoryDto.Name}; ParentId:{directoryDto.ParentId}");
            }
            
            return existsDir;
        }

        var roleIds = directoryDto.RoleIds;
        var userIds = directoryDto.UserIds;
        var rights = new List<AccessRight>(0);
        // Parent rights are inherited only when the request names neither roles nor users. Any
        // explicit principal replaces inheritance, so one role id and no users leaves rights
        // empty.
        if (!roleIds.FastAny() && !userIds.FastAny())
        {
            rights = _accessRightsService.GetRights(directoryDto.ParentId, EntityTypes.Folder);
        }

        var dirParent = GetLocalDir(directoryDto.ParentId);

        if (dirParent != null)
        {
            // Notepad and InvoiceRecognition parents accept no subfolders.
            if (dirParent.Type == DirectoryType.Notepad || dirParent.Type == DirectoryType.InvoiceRecognition)
            {
                throw new ApiException(ApiStatusCode.IncorrectInput,
                    $"Can not create sub directory into {DirectoryType.Notepad} or {DirectoryType.InvoiceRecognition}");
            }
        }

        // A missing parent ends the call before anything is saved.
        if (dirParent == null)
        {
            throw new ApiException(ApiStatusCode.EntityNotFound, "Dir Parent not found");
        }
        // Under a Calendar parent the new folder is forced to Event type, and inherited grants to
        // the customer's All role are dropped. If no All role exists, allRole is null, the
        // comparison with a null id is false, and every right is kept.
        if (dirParent.Type == DirectoryType.Calendar)
        {
            directoryDto.Type = DirectoryType.Event;
            if (rights.FastAny())
            {
                var allRole = _roleService.GetByCustomerId(directoryDto.CustomerId, RoleType.All)
                    .FirstOrDefault();
                rights = rights.Where(x =>
                    (x.Kind == AccessRightKind.Role && x.PrincipalId == allRole?.Id) == false).ToList();
            }
        }
        
        // Computed before the Common-parent grant below is appended, so HasRights reflects only
        // explicit or inherited rights.
        var addRightsToList = userIds.FastAny() || roleIds.FastAny() || rights.FastAny();
        // A positive owner on the parent overrides the request's owner. A zero or negative parent
        // owner leaves the request value as given.
        if (dirParent?.OwnerId is {} ownerId && ownerId > 0)
        {
            directoryDto.OwnerId = ownerId;
        }

        var documentDirectory = MapDirectory(directoryDto, addRightsToList);
            
        var newDir = Save(documentDirectory);
        var id = newDir.Id;
        // Save has already added the hierarchy rows for the new folder.

        if (dirParent.Type == DirectoryType.Common)
        {
            // Folders created directly under a Common root also get an entry for the customer's
            // All role with access type None, added after HasRights was decided.
            var r = _roleService.GetByCustomerId(directoryDto.CustomerId, RoleType.All)
                .FirstOrDefault();
            if (r != null)
            {
                rights.Add(new AccessRight
                {
                    EntityType = EntityTypes.Folder, HasAccess = true, Kind = AccessRightKind.Role,
                    Type = AccessType.None, PrincipalId = r.Id
                });
            }
        }
        
        var ids = new List<long>{id};
        if (roleIds.FastAny())
        {
            // Explicit roles and users get Full access, recorded with the resolved owner.
            _accessRightsService.AddRoles(ids, roleIds: roleIds, EntityTypes.Folder, AccessType.Full, directoryDto.OwnerId);
        }

        if (userIds.FastAny())
        {
            _accessRightsService.AddUsers(ids, usersIds: userIds, EntityTypes.Folder, AccessType.Full, directoryDto.OwnerId);
        }

        if (rights.FastAny())
        {
            foreach (var right in rights)
            {
                // Each copied right is granted to one principal at a time with its own entity type
                // and access type. Kinds other than Role and User are skipped.
                switch (right.Kind)
                {
                    case AccessRightKind.Role:
                        _accessRightsService.AddRoles(ids, roleIds: new List<long>{right.PrincipalId}, right.EntityType, right.Type, directoryDto.OwnerId);
                        break;
                    case AccessRightKind.User:
                        _accessRightsService.AddUsers(ids, usersIds: new List<long>{right.PrincipalId}, right.EntityType, right.Type, directoryDto.OwnerId);
                        break;
                }
            }
        }

        return newDir;
    }

    public string GetCopyName(long parentId, string name)
    {
        return _documentDirectoryRepository.GetCopyName(parentId, name);
    }

    /// <summary>
    /// SourceParentId starts equal to ParentId, HasRights comes from the caller, and fields not
    /// listed keep the entity's defaults.
    /// </summary>
    static DocumentDirectory MapDirectory(DocumentDirectoryDto directoryDto, bool hasRights)
    {
        return new DocumentDirectory
        {
            Id = directoryDto.Id,
            Color = directoryDto.Color,
            ParentId = directoryDto.ParentId,
            SourceParentId = directoryDto.ParentId,
            CustomerId = directoryDto.CustomerId,
            Name = directoryDto.Name,
            Description = directoryDto.Description,
            Order = directoryDto.Order,
            Type = directoryDto.Type,
            AuthorId = directoryDto.AuthorId,
            IconId = directoryDto.IconId,
            OwnerId = directoryDto.OwnerId,
            PatternId = directoryDto.PatternId,
            SendNotification = directoryDto.SendNotification,
            HasRights = hasRights
        };
    }
    
    /// <summary>
    /// Maps the request with HasRights forced to true. A same-named folder under the target parent
    /// is a conflict only when it is a different directory, so keeping a folder's own name passes.
    /// Rights and hierarchy rows are not touched here.
    /// </summary>
    public DocumentDirectory UpdateDirectory(DocumentDirectoryDto directoryDto)
    {
        ArgumentNullException.ThrowIfNull(directoryDto);
        
        var documentDirectory = MapDirectory(directoryDto, true);
        var existsDir = GetExists(directoryDto.ParentId, directoryDto.Name);
        if (existsDir != null)
        {
            if (existsDir.Id != directoryDto.Id)
            {
                throw new ApiException(ApiStatusCode.Conflict,
                    $"Directory already exists {directoryDto.Name}; ParentId:{directoryDto.ParentId}");
            }
        }
        
        _documentDirectoryRepository.Update(new List<DocumentDirectory>(1) {documentDirectory});
        return documentDirectory;
    }

    /// <summary>
    /// Restores a soft-deleted folder, then recurses to its parent, restoring each deleted ancestor
    /// in turn. The walk stops at the first ancestor that is not deleted, is missing, or on which
    /// the user lacks Full rights. A deleted folder without Full rights returns null, a folder that
    /// is not deleted is returned unchanged, and the parent's result is not used.
    /// </summary>
    public DocumentDirectory UnDeleteDirectory(User user, long directoryId)
    {
        var documentDirectory = GetLocalDir(directoryId);
        if (documentDirectory is {IsDeleted: true})
        {
            if (!HasRightsToDirectory(documentDirectory, user, AccessType.Full))
            {
                return null;
            }
            
            documentDirectory.IsDeleted = false;
            Save(documentDirectory);
            
            if (documentDirectory.ParentId.HasValue)
            { 
                UnDeleteDirectory(user, documentDirectory.ParentId.Value);
            }
        }

        return documentDirectory;
    }

    /// <summary>
    /// Lookups go first to the keyed cache for user and recursion flag, then to the per-user map
    /// built by InitRoots, then to the repository.
    /// </summary>
    public Dictionary<DirectoryType, DocumentDirectory> GetRootDirectories(User user, bool isRecursive)
    {
        InitRoots();
        if (user == null)
        {
            return new Dictionary<DirectoryType, DocumentDirectory>(0);
        }

        // Example: user 42 with isRecursive false gives key root_42_False.
        var key = $"root_{user.Id}_{isRecursive}";
        var roots = _cacheRoot[key];
        if (roots != null)
        {
            // Cache hits keep the first root of each type and skip the duplicate logging done
            // below.
            return roots.GroupBy(x => x.Type).ToDictionary(g => g.Key, g => g.First());
        }

        lock (_syncRoot)
        {
            if (_roots.TryGetValue(user.Id, out var r))
            {
                roots = r;
            }
        }
        
        // Roots are reloaded when absent or when NeedCopyPattern returns true for them. If the
        // fresh load still needs it, the pattern is copied for the user and customer and read
        // again; an empty result then returns an empty dictionary without caching.
        if (roots == null || NeedCopyPattern(roots))
        {
            roots = _documentDirectoryRepository.Get(new GetDocumentDirectory { User = user, IsRecursive = isRecursive });
            if (NeedCopyPattern(roots))
            {
                _documentDirectoryRepository.Copy(user.Id, user.CustomerId);
                roots = _documentDirectoryRepository.Get(new GetDocumentDirectory{User = user, IsRecursive = isRecursive});
                
                if (!roots.FastAny())
                {
                    return new Dictionary<DirectoryType, DocumentDirectory>(0);
                }
            }
            // Only flat lists with more than two roots go into the preloaded per-user map, which
            // ignores the recursion flag. Other lists are cached under the key only and are read
            // from the repository again once that entry expires.
            if (!isRecursive && roots.Count > 2)
            {
                lock (_syncRoot)
                {
                    _roots[user.Id] = roots;
                }
            }
        }

        // Runs on every miss of the keyed cache, including lists taken from the per-user map, and
        // may write corrected rows before caching.
        FixWrongCustomerId(user, roots);
        
        // Entry lifetime value 600 is passed to the cache as given.
        _cacheRoot.SetValue(key, roots, 600);
     
        var result = new Dictionary<DirectoryType, DocumentDirectory>(roots.Count);
        foreach (var root in roots)
        {
            // For duplicate types the first root in list order is kept and each extra one is
            // logged.
            if (result.TryGetValue(root.Type, out var existsDir))
            {
                _logger.LogError(
                    "Exists duplicate root directory for type {DocumentDirectoryType};duplicateId:{DocumentDirectoryId};DirId:{DirectoryId}",
                    root.Type, root.Id, existsDir.Id);
            }
            else
            {
                result[root.Type] = root;
            }
        }

        return result;
    }

    /// <summary>
    /// Clears the keyed cache for all users, not only the listed ones, but nulls only the listed
    /// users' entries in the per-user map. A null entry makes GetRootDirectories reload from the
    /// repository. A null list does nothing, not even clearing the cache.
    /// </summary>
    public void ResetRootDirectoriesCache(List<long> userIds)
    {
        if (userIds == null)
        {
            return;
        }

        lock (_syncRoot)
        {
            _cacheRoot.Clear();
            if (_roots != null)
            {
                foreach (var id in userIds)
                {
                    _roots[id] = null;
                }
            }
        }
    }

    /// <summary>
    /// For the six listed root types the root's customer must match the user's. Mismatches are
    /// overwritten in memory and written in one repository call, and other types are left alone.
    /// </summary>
    private void FixWrongCustomerId(User user, List<DocumentDirectory> roots)
    {
        var toSave = new List<DocumentDirectory>();
        foreach (var rootDirectory in roots)
        {
            switch (rootDirectory.Type)
            {
                case DirectoryType.Notepad:
                case DirectoryType.Archive:
                case DirectoryType.Local:
                case DirectoryType.InvoiceRecognition:
                case DirectoryType.TrueConfRecord:
                case DirectoryType.Message:
                    if (rootDirectory.CustomerId != user.CustomerId)
                    {
                        _logger.LogWarning("Fixed wrong customer {RootCustomerId}!={UserCustomerId}",
                            rootDirectory.CustomerId, user.CustomerId);
                        rootDirectory.CustomerId = user.CustomerId;
                        toSave.Add(rootDirectory);
                    }

                    break;
            }
        }

        if (toSave.FastAny())
        {
            _documentDirectoryRepository.Save(toSave);
        }
    }

    /// <summary>
    /// Builds the per-user root map once, checking for null, locking and checking again, so
    /// concurrent first callers call GetAllRoots only once. Roots with a negative owner are shared
    /// per customer and appended to each owner's list. Example: owner 7 of customer 3 with two
    /// roots, where customer 3 holds shared roots owned by -1 and -2, ends with four entries.
    /// _roots is assigned only after dict is filled.
    /// </summary>
    private void InitRoots()
    {
        if (_roots == null)
        {
            lock (_syncRoot)
            {
                if (_roots == null)
                {
                    var allRoots = _documentDirectoryRepository.GetAllRoots();
                    var groups = allRoots.Where(x => x.OwnerId.HasValue)
                        .GroupBy(x => x.OwnerId.Value).ToArray();
                    var common = new Dictionary<int, List<DocumentDirectory>>(10);
                    var commonRoots = new Dictionary<long, DocumentDirectory>(10);
                    // Ordered by owner id, so each customer's shared list follows that order and
                    // the first Common root per customer wins in commonRoots.
                    foreach (var documentDirectory in allRoots.Where(x => x.OwnerId.HasValue && x.OwnerId.Value < 0).OrderBy(x => x.OwnerId).ToList())
                    {
                        InternName(documentDirectory);
                        var roots = new List<DocumentDirectory>(2);

                        if (common.TryGetValue(documentDirectory.CustomerId, out var r))
                        {
                            roots = r;
                        }

                        roots.Add(documentDirectory);
                        common[documentDirectory.CustomerId] = roots;
                        
                        if (documentDirectory.Type == DirectoryType.Common)
                        {
                            commonRoots.TryAdd(documentDirectory.CustomerId, documentDirectory);
                        }
                    }

                    var dict = new Dictionary<long, List<DocumentDirectory>>(groups.Length);
                    var sync = new object();
                    // Groups are processed in parallel, and only the write to the shared dict
                    // needs the lock. The appended shared roots are the same objects in every
                    // owner's list of that customer, so a change to one shows in all of them.
                    Parallel.ForEach(groups, g =>
                    {
                        var ls = g.ToList();
                        if (ls.FastAny())
                        {
                            // The customer id is taken from the group's first root only.
                            var doc = ls.FirstOrDefault();
                            if (doc != null && common.Count > 0 &&
                                common.TryGetValue(doc.CustomerId, out var c))
                            {
                                ls.AddRange(c);
                            }

                            lock (sync)
                            {
                                dict[g.Key] = ls;
                            }
                        }
                    });
                    _commonRoots = commonRoots;
                    _roots = dict;
                }
            }
        }
    }

    /// <summary>
    /// Replaces name and description with interned string instances, so repeated names across many
    /// cached roots share one instance. IsInterned returns null for strings not yet in the pool,
    /// which leads to Intern, and a null description stays null.
    /// </summary>
    private static void InternName(DocumentDirectory documentDirectory)
    {
        var name = string.IsInterned(documentDirectory.Name);
        if (string.IsNullOrEmpty(name))
        {
            name = string.Intern(documentDirectory.Name);
        }
        documentDirectory.Name = name;
                            
        var description = documentDirectory.Description == null ? null : string.IsInterned(documentDirectory.Description);
        if (string.IsNullOrEmpty(description) && documentDirectory.Description != null)
        {
            description = string.Intern(documentDirectory.Description);
        }

        documentDirectory.Description = description;
    }

    /// <summary>
    /// Before writing, the name must be present and at most 256 characters long. A new folder
    /// cannot be Common and may not share its name with an existing folder under the same parent.
    /// Id 0 marks a new folder.
    /// </summary>
    public DocumentDirectory Save(DocumentDirectory directory)
    {
        if (string.IsNullOrEmpty(directory.Name))
        {
            throw new ApiException(ApiStatusCode.IncorrectInput, "Name can not be null");
        }

        if (directory.Name.Length > 256)
        {
            throw new ApiException(ApiStatusCode.IncorrectInput, $"Name to long {directory.Name.Length}");
        }

        var isNew = directory.Id == 0;
        if (isNew && directory.Type == DirectoryType.Common)
        {
            throw new ApiException(ApiStatusCode.IncorrectInput, $"Can not save directory {directory.Type};{directory.AuthorId}");
        }
        
        if (isNew)
        {
            if (directory.ParentId.HasValue)
            {
                var existsDir = GetExists(directory.ParentId.Value, directory.Name);
                if (existsDir != null)
                {
                    throw new ApiException(ApiStatusCode.Conflict,
                        $"Folder already exists ParentId:{directory.ParentId}, Name:{directory.Name}, id:{existsDir.Id}");
                }
            }
        }

        _logger.LogInformation("Try to Save directory id:{DirectoryId};{DirectoryType}", directory?.Id, directory?.Type);
        var documentDirectories = new List<DocumentDirectory>(1) {directory};
        var documentDirectory = _documentDirectoryRepository.Save(documentDirectories).FirstOrDefault();
        // A returned id of 0 is read as a name clash reported by the repository.
        if (documentDirectory?.Id == 0)
        {
            throw new ApiException(ApiStatusCode.Conflict, $"Folder already exists ParentId:{directory.ParentId}, Name:{directory.Name}");
        }
        _logger.LogInformation("Save directory id:{ResultId};{DirectoryType}", documentDirectory?.Id, documentDirectory?.Type);

        // Only new folders get hierarchy rows here. ChangeParent rebuilds rows itself for a moved
        // folder.
        if (isNew && documentDirectory != null)
        {
            AddHierarchy(directory.ParentId, documentDirectory.Id);
        }
        return documentDirectory;
    }
    
    /// <summary>
    /// If the target parent already holds a same-named folder, checked with the parent's owner,
    /// logs and returns the directory unchanged without throwing. Otherwise the folder takes a
    /// positive owner from the parent, and the parent's author only when it has none.
    /// </summary>
    public DocumentDirectory ChangeParent(DocumentDirectory directory, long parentId)
    {
        ArgumentNullException.ThrowIfNull(directory);
        var parentDirectory = GetDirectory(parentId);
        var isExistsDirOnNewParent = GetExists(parentId, directory.Name, parentDirectory.OwnerId) != null;
        if (isExistsDirOnNewParent)
        {
            _logger.LogWarning("Already exists {DirectoryName};{DirectoryId} in directory:{ParentId}",
                directory.Name, directory.Id, parentId);
            return directory;
        }
        
        directory.ParentId = parentId;
        directory.SourceParentId = parentId;
        if (parentDirectory.OwnerId > 0)
        {
            directory.OwnerId = parentDirectory.OwnerId;
        }

        if (directory.AuthorId is not {} && parentDirectory.AuthorId > 0)
        {
            directory.AuthorId = parentDirectory.AuthorId;
        }

        directory.Hash = null;
        // The old ancestor rows are removed first. Because the directory already has an id, Save
        // adds no rows, so AddHierarchy below writes the new chain.
        _directoryHierarchyRepository.Remove(directory.Id);
        directory = Save(directory);
        AddHierarchy(parentId, directory.Id);
        return directory;
    }
    
    /// <summary>
    /// Stores the parent's ancestors plus the parent itself. Example: parent 5 with ancestors 1 and
    /// 2 links the folder to 1, 2 and 5. A null parent writes nothing.
    /// </summary>
    public void AddHierarchy(long? parentId, long directoryId)
    {
        if (parentId.HasValue)
        {
            var parents = _directoryHierarchyRepository.GetParents(parentId.Value);
            parents.Add(parentId.Value);
            _directoryHierarchyRepository.Add(directoryId, parents);
        }
    }
    
    /// <summary>
    /// Loads the directory and its ancestors and returns the one with no parent, so a root passed
    /// in returns itself.
    /// </summary>
    public DocumentDirectory GetRootParent(long directoryId)
    {
        var parents = _directoryHierarchyRepository.GetParents(directoryId);
        parents.Add(directoryId);
        return _documentDirectoryRepository.Get(parents).FirstOrDefault(x=>!x.ParentId.HasValue);
    }

    public List<DocumentDirectory> GetHierarchy(long directoryId)
    {
        var dirChildren = _directoryHierarchyRepository.GetChildren(directoryId);
        return _documentDirectoryRepository.Get(dirChildren);
    }

    /// <summary>
    /// Checked against the same set from GetChildren that GetHierarchy loads.
    /// </summary>
    public bool IsChild(long directoryId, long childId)
    {
        var dirChildren = _directoryHierarchyRepository.GetChildren(directoryId);
        return dirChildren.Contains(childId);
    }

    public void MarkDirectoryAsRead(long id, User user, DateTime readDate)
    {
        _documentDirectoryRepository.MarkAsRead(id, user, readDate);
    }

    /// <summary>
    /// Mapped models are cached under the invariant-culture id with lifetime value 6. A missing
    /// directory is not cached, so each repeated lookup of it calls GetLocalDir again.
    /// </summary>
    public DocumentDirectoryDataModel GetDirectory(long id)
    {
        var key = id.ToString(CultureInfo.InvariantCulture);
        var directory = _cacheDirectory[key];
        if (directory != null)
        {
            return directory;
        }

        var localDir = GetLocalDir(id);
        directory = localDir?.Map();
        if (directory != null)
        {
            _cacheDirectory.SetValue(key, directory, 6);
        }

        return directory;
    }
}

/*
 * Resolves folder trees by name, checks link-based access to folders, links returned folder models
 * to their parent chains, and renames and creates folders. Folder records come from the document
 * directory repository, and ancestor id lists come from the hierarchy repository. Both are read
 * and written here, and they can disagree. FillParents builds one map of short parent nodes keyed
 * by id and wires each node to its parent. Where the map finds a two-node loop or a missing
 * parent, FillParents saves a new ParentId, rewrites hierarchy rows, or publishes a
 * RestoreFolderHierarchyMessage. AddDirectory saves the new folder first so that its id exists
 * before any access rights are granted on it.
 */
using Storage.Server.Dal;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Contracts.Entities;
using System.Data;
using Storage.Server.Contracts.Helpers;
using System.Linq;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Documents;

using System;
using System.Collections.Generic;

using Contracts.Models;
using Dal;
using Dal.Files.Entities;
using Contracts;
using Autofac;
using Services.AccessRights;
using Services.Files;
using Services.Settings;
using global::Service.Registry;
using Bsa.Search.Core;
using Storage.Server.Common;
using Helpers;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.Files;
using Documents;
using Dal.UserActions.Entities;
using Mappings;
using Services.Messages;
using Services.UserActions;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Services.UserActions.Entities;
using Microsoft.Extensions.Logging;
using Bsa.Msa.RabbitMq.Core.Interfaces;

public sealed partial class DirectoryService : IDirectoryService, IDisposable
{
    /// <summary>
    /// With exactly one candidate, its tree is returned without checking RequestedPath. With
    /// several candidates, each one gets a path made from its ancestors' names (sorted by directory
    /// id) plus the Like text. The first candidate whose path equals the joined RequestedPath wins.
    /// For example, ancestors 3 "Root" and 7 "Docs" with Like "Reports" give "Root/Docs/Reports",
    /// which matches RequestedPath ["Root","Docs","Reports"]. If no candidate matches, an empty
    /// list is returned.
    /// </summary>
    public List<DocumentDirectoryDataModel> GetDirectoryTreeByName(DocumentDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var user = request.User;
        string like = request.Like;
        if (user == null)
            throw new ApiException(ApiStatusCode.NotAcceptable, "User can not be null");

        // Candidates are looked up by the Like text, scoped to the requesting user's id.
        var directories = _documentDirectoryRepository.Get(like, user.Id);
        var result = new List<DocumentDirectoryDataModel>();
        if (directories.FastAny())
        {
            if (directories.Count == 1)
            {
                result = GetDirectoryTree(new DocumentDirectoryRequest { Id = directories[0].Id, User = user });
            }
            else
            {
                var matchedDirectories = new Dictionary<string, DocumentDirectory>();
                foreach (var directory in directories)
                {
                    var parents = _directoryHierarchyRepository.GetParents(directory.Id);
                    var pathList = _documentDirectoryRepository.GetByIds(parents).OrderBy(documentDirectory => documentDirectory.Id).Select(p => p.Name).ToList();
                    pathList.Add(like);
                    var path = string.Join('/', pathList);
                    // TryAdd keeps the first folder for a path, so a later candidate with the same
                    // path is ignored.
                    matchedDirectories.TryAdd(path, directory);
                    // The lookup runs after every add, so the loop stops at the first candidate
                    // whose path matches instead of resolving all of them.
                    if (matchedDirectories.TryGetValue(string.Join('/', request.RequestedPath), out var d))
                    {
                        result = GetDirectoryTree(new DocumentDirectoryRequest { Id = d.Id, User = user });
                        break;
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Link-based access check. The link must carry a right to read at least (Functions of another
    /// version; as Full only a full-rights link opened a folder, never one for readers); Full is refused
    /// when the link allows LockCopy. Otherwise the link must carry the asked right, a vault link
    /// matches only its own id, and a directory link matches itself and any of its descendants.
    /// </summary>
    public bool HasRightToDirectory(LinkItem contextLink, long id, AccessType accessType)
    {
        if (contextLink == null)
            return false;

        if (!contextLink.AccessType.HasRights(AccessType.Read))
            return false;

        if (accessType == AccessType.Full && contextLink.AccessTypes.Contains(AccessType.LockCopy))
            return false;

        if (!contextLink.AccessType.HasRights(accessType))
            return false;

        // Any entity type other than a vault or a directory falls through to false.
        switch (contextLink.EntityType)
        {
            case EntityTypes.DocVault:
                return contextLink.EntityId == id;
            case EntityTypes.Directory:
                var rootId = contextLink.EntityId;
                return IsDescendantOrSelf(rootId, id);
        }

        return false;
    }

    /// <summary>
    /// Returns true when the target is the root itself or the root appears among the target's
    /// ancestor ids. For example, target 42 with ancestors [1, 5, 9] and root 5 gives true. A
    /// target with no stored ancestors gives false unless it is the root.
    /// </summary>
    private bool IsDescendantOrSelf(long rootId, long targetId)
    {
        if (rootId == targetId)
            return true;
        var parents = _directoryHierarchyRepository.GetParents(targetId);
        if (parents == null || !parents.FastAny())
            return false;

        return parents.Contains(rootId);
    }

    /// <summary>
    /// Sets Parent on each result model so that models carry their chain up to a root. The shared
    /// map starts with the results and the root folders, and missing ancestors are loaded into it.
    /// A two-node loop (A's parent is B and B's parent is A) is broken by moving the parent to
    /// another owner. A folder owned by the current user whose parent record is gone is reattached
    /// to the Personal root. Other unresolved parents are queued for hierarchy restoration over the
    /// bus.
    /// </summary>
    private void FillParents(Dictionary<long, DocumentDirectoryDataModel> result, Dictionary<DirectoryType, DocumentDirectory> roots, User currentUser, DocumentDirectory @virtual = null, long[] ids = null)
    {
        var parents = new Dictionary<long, DirectoryShortParent>();
        if (!result.FastAny())
            return;

        var directories = result.Values.ToList();
        // Root folders are added to the map so that chains ending at a root resolve without a
        // repository call.
        directories.AddRange(roots.Values.Select(x => DocumentsExtensions.Map(x, null)));
        foreach (var d in directories)
        {
            var parent = MapShortParent(d);
            parents[d.Id] = parent;
        }

        var toFetch = new List<long>();
        foreach (var r in result.Values)
        {
            // The child's own id is queued, not its parent id, because the hierarchy repository is
            // asked for the ancestors of these folders.
            if (r.ParentId != null && !parents.ContainsKey(r.ParentId.Value) && !toFetch.Contains(r.Id))
                toFetch.Add(r.Id);
        }

        var all = _directoryHierarchyRepository.GetParents(toFetch);
        var resultValues = GetFillParentDict(all, parents);


        if (resultValues.FastAny())
        {
            foreach (var r in resultValues)
            {
                if (r.ParentId == null)
                    continue;

                var currParentId = r.ParentId.Value;
                var currentParent = parents[r.Id];
                if (currentParent.Parent != null || !parents.TryGetValue(currParentId, out var parent))
                    continue;

                // This is the loop case. Example: folder 10 has ParentId 20 and folder 20 has
                // ParentId 10. Folder 20 is moved under its first other ancestor or, if it has
                // none, under the user's InProject folder. Its stored record, short node and model
                // are updated, and folder 10's hierarchy rows are rewritten under the new owner.
                if (currentParent.Id == parent.ParentId)
                {
                    var parentsOfParent = _directoryHierarchyRepository.GetParents(parent.Id).Except([currentParent.Id, parent.Id]).ToList();
                    var doc = GetLocalDir(parent.Id);
                    if (doc != null)
                    {
                        var ownerId = GetDirectory(DirectoryType.InProject, currentUser).Id;
                        if (parentsOfParent.FastAny())
                            ownerId = parentsOfParent.FirstOrDefault();

                        doc.ParentId = ownerId;
                        doc.SourceParentId = ownerId;
                        Save(doc);
                        // The short node and a returned model follow the stored record, so the
                        // parent is not linked back under its child below.
                        parent.ParentId = ownerId;
                        if (result.TryGetValue(parent.Id, out var moved))
                            moved.ParentId = ownerId;
                        _directoryHierarchyRepository.UpdateParents([r.Id], ownerId);
                    }
                }

                currentParent.Parent = parent;
            }
        }
        // The Personal root is the fallback parent for the user's own folders whose parent record
        // no longer exists.
        roots.TryGetValue(DirectoryType.Personal, out var rootPersonal);

        // The loop iterates over a snapshot because GetFillParentDict adds entries to the map
        // inside it, which would break enumeration of the live dictionary. Nodes added during the
        // loop are not visited by it.
        foreach (var r in parents.Values.ToList())
        {
            if (r.ParentId == null)
                continue;
            var currParentId = r.ParentId.Value;
            if (parents.TryGetValue(currParentId, out var parent))
            {
                r.Parent = parent;
                continue;
            }
            var parentsOfParent = new List<long>();
            if (r.OwnerId == currentUser?.Id)
            {
                var item = _documentDirectoryRepository.GetByIds([r.ParentId.Value]).FirstOrDefault();
                var d = _documentDirectoryRepository.GetByIds([r.Id]).FirstOrDefault();
                // Reattachment happens only when the parent record is missing, a Personal root
                // exists, and the folder is one of the returned models. Otherwise the folder is
                // queued for restoration instead.
                if (item == null && rootPersonal != null && result.TryGetValue(r.Id, out var el))
                {
                    el.ParentId = rootPersonal.Id;
                    r.ParentId = rootPersonal.Id;
                    if (d != null)
                    {
                        d.ParentId = rootPersonal.Id;
                        Save(d);
                    }
                    // After the move, the hierarchy rows for this folder are rebuilt from its new
                    // parent upward.
                    FixHierarchy(r);
                }
                else
                {
                    parentsOfParent.Add(r.Id);
                    if (ids != null)
                        parentsOfParent.AddRange(ids);
                }
            }
            else
            {
                parentsOfParent.Add(r.Id);
                if (ids != null)
                    parentsOfParent.AddRange(ids);
            }
            if (parentsOfParent.FastAny())
                _singleRmqBus.Publish<RestoreFolderHierarchyMessage>(new RestoreFolderHierarchyMessage
                {
                    DirectoryIds = parentsOfParent
                });
            // currParentId still holds the parent id read before any reattachment above.
            var name = GetFillParentDict([currParentId], parents);
            r.Parent = name.FirstOrDefault();

            resultValues.AddRange(name);
        }

        // A final pass points each result model at its parent node, now that the map holds every
        // ancestor that could be loaded.
        foreach (var it in result.Values)
        {
            if (it.ParentId == null)
                continue;

            var myId = it.ParentId.Value;
            if (parents.TryGetValue(myId, out var parent))
            {
                it.Parent = parent;
            }
        }
    }

    /// <summary>
    /// Walks up one level at a time from the parent and gathers every id returned, until a level
    /// comes back empty. The distinct list is then stored as the folder's ancestor rows. For
    /// example, for a folder whose parent 7 sits under 1, where 1 has no parent, the gathered ids
    /// are [7, 1].
    /// </summary>
    private void FixHierarchy(DirectoryShortParent model)
    {
        if (!model.ParentId.HasValue)
            return;
        var parentsOfParent = _documentDirectoryRepository.GetParents([model.ParentId.Value]);
        var res = parentsOfParent.Select(x => x.Id).ToList();
        while (parentsOfParent.FastAny())
        {
            parentsOfParent = _documentDirectoryRepository.GetParents(parentsOfParent.Where(s => s.ParentId != null).Select(x => x.ParentId.Value).ToList());
            res.AddRange(parentsOfParent.Select(x => x.Id));
        }
        _directoryHierarchyRepository.Add(model.Id, res.Distinct().ToList());
    }

    /// <summary>
    /// An empty input returns an empty list without a repository call. Only ids missing from the
    /// map are fetched. TryAdd keeps any node already present, and each fetched node is linked to
    /// its parent when that parent is in the map. The return value holds only the newly fetched
    /// nodes.
    /// </summary>
    private List<DirectoryShortParent> GetFillParentDict(List<long> directoryIds, Dictionary<long, DirectoryShortParent> parents)
    {
        if (!directoryIds.FastAny())
            return new List<DirectoryShortParent>(0);

        var fetchIds = directoryIds.Where(x => !parents.ContainsKey(x)).ToList();
        var fetched = _documentDirectoryRepository.GetParents(fetchIds);
        foreach (var p in fetched)
        {
            parents.TryAdd(p.Id, p);
        }

        foreach (var childItem in fetched)
        {
            if (childItem.ParentId != null && parents.TryGetValue(childItem.ParentId.Value, out var parentItem))
            {
                childItem.Parent = parentItem;
            }
        }

        return fetched;
    }

    /// <summary>
    /// Both overloads copy the same five fields so that stored records and returned models can
    /// share one parent map.
    /// </summary>
    private static DirectoryShortParent MapShortParent(DocumentDirectory d)
    {
        return new DirectoryShortParent
        {
            Id = d.Id,
            Name = d.Name,
            ParentId = d.ParentId,
            OwnerId = d.OwnerId,
            Type = d.Type,
        };
    }

    private static DirectoryShortParent MapShortParent(DocumentDirectoryDataModel d)
    {
        return new DirectoryShortParent
        {
            Id = d.Id,
            Name = d.Name,
            ParentId = d.ParentId,
            OwnerId = d.OwnerId,
            Type = d.Type,
        };
    }

    /// <summary>
    /// Only Default-type folders can be renamed, and renaming needs Write rights. The new name must
    /// not already be taken under the same parent, or a Conflict is thrown. The folder is saved
    /// before the user actions are stored, and the mapped model is returned.
    /// </summary>
    public DocumentDirectoryDataModel RenameDirectory(long id, string name, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // The name is normalized before validation, so both the forbidden-character check and the
        // uniqueness lookup see the form that will be stored.
        name = FileNameHelper.ReplacePathSeparators(name);
        FileNameHelper.EnsureNoForbiddenChars(name);

        var doc = GetLocalDir(id);
        if (doc == null)
            throw new ApiException(ApiStatusCode.NotFound);

        if (doc.Type != DirectoryType.Default)
            throw new ApiException(ApiStatusCode.NotAcceptable, "Can not rename because folder type is not default");

        if (!HasRightsToDirectory(doc, user, AccessType.Write, null))
            throw new ApiException(ApiStatusCode.NotAcceptable);

        var exist = GetExists(doc.ParentId, name);
        if (exist != null)
            throw new ApiException(ApiStatusCode.Conflict, "Name already exists " + name);

        const int capacity = 2;
        var userActions = new List<UserActionData>(capacity);

        // The action is built before doc.Name is overwritten, so that it records the old name
        // alongside the new one.
        var action = new UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.Directory,
            EntityId = id,
            Type = UserActionType.RenameDirectory,
            UserId = user.Id,
            CustomerId = user.CustomerId,
            Obj = new DirectoryUserActionJson
            {
                Context = user?.ApiContext,
                DirectoryId = id,
                Name = doc.Name,
                NewName = name
            }
        };

        userActions.Add(action);

        // The parent folder gets its own copy of the action, marked additional, so the rename also
        // appears in the parent's history. That makes at most two actions, hence the capacity.
        if (doc.ParentId != null)
        {
            var actionParentFolder = action.Clone();
            actionParentFolder.EntityId = doc.ParentId.Value;
            actionParentFolder.IsAdditional = true;
            userActions.Add(actionParentFolder);
        }

        doc.Name = name;
        doc.Hash = null;

        Save(doc);

        _userActionService.Save(userActions);

        return doc.Map(user);
    }

    public DocumentDirectory GetExists(long? parentId, string name, long? ownerId = default)
    {
        return _documentDirectoryRepository.GetExists(parentId, name, ownerId);
    }

    /// <summary>
    /// A null or empty name returns null without any lookup. An exact match counts only if it is
    /// not deleted and sits directly under parentId. Otherwise the repository's own child-by-name
    /// lookup decides.
    /// </summary>
    public DocumentDirectory GetChildByName(long parentId, string name)
    {
        if (string.IsNullOrEmpty(name))
            return null;

        var exists = _documentDirectoryRepository.GetExists(parentId, name);
        if (exists != null && !exists.IsDeleted && exists.ParentId == parentId)
            return exists;

        var directory = _documentDirectoryRepository.GetChildByName(parentId, name);
        return directory;
    }

    /// <summary>
    /// With no conflict rule, a live folder with the same name makes the call throw Conflict.
    /// </summary>
    public DocumentDirectory AddDirectory(DocumentDirectoryDto directoryDto)
    {
        return AddDirectory(directoryDto, null, out _);
    }

    /// <summary>
    /// Only Skip and Rename are accepted as conflict rules; anything else is rejected before any
    /// lookup. A deleted folder with the same name is undeleted and returned as it is, with
    /// isCreated left true and neither the DTO fields nor the rights applied. On a clash, Skip
    /// returns the existing folder with isCreated false, and Rename swaps in a copy name before
    /// creation. Without a rule a clash throws Conflict.
    /// </summary>
    public DocumentDirectory AddDirectory(DocumentDirectoryDto directoryDto, CopyRules? conflictRule, out bool isCreated)
    {
        ArgumentNullException.ThrowIfNull(directoryDto);

        if (conflictRule is not null and not CopyRules.Skip and not CopyRules.Rename)
            throw new ApiException(ApiStatusCode.BadRequest, $"Conflict rule {conflictRule} is not supported for directory creation");

        isCreated = true;

        var parentDocument = GetLocalDir(directoryDto.ParentId);
        // The owner id narrows the existence check only under a StoragesFolder parent, so there
        // the same name can exist once per owner.
        var existDir = GetExists(directoryDto.ParentId, directoryDto.Name, parentDocument is { Type: DirectoryType.StoragesFolder } ? directoryDto.OwnerId : default);
        if (existDir != null)
        {
            if (existDir.IsDeleted)
            {
                existDir.IsDeleted = false;
                Save(existDir);
                return existDir;
            }

            if (conflictRule != null)
            {
                switch (conflictRule)
                {
                    case CopyRules.Skip:
                        isCreated = false;
                        return existDir;
                    case CopyRules.Rename:
                        directoryDto.Name = GetCopyName(directoryDto.ParentId, directoryDto.Name);
                        break;
                    default:
                        throw new ApiException(ApiStatusCode.Conflict, $"Directory already exists {directoryDto.Name}; ParentId:{directoryDto.ParentId}");
                }
            }
            else
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Directory already exists {directoryDto.Name}; ParentId:{directoryDto.ParentId}");
            }
        }

        var roleIds = directoryDto.RoleIds;
        var userIds = directoryDto.UserIds;
        var rules = new List<AccessRight>(0);
        // The parent's rights are inherited only when the DTO names no roles and no users.
        // Explicit principals replace inheritance entirely.
        if (!roleIds.FastAny() && !userIds.FastAny())
        {
            rules = _accessRightsService.GetRights(directoryDto.ParentId, EntityTypes.Directory);
        }

        if (parentDocument != null)
        {
            if (parentDocument.Type == DirectoryType.Storage || parentDocument.Type == DirectoryType.SkdFolder)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not create sub directory into {DirectoryType.Storage} or {DirectoryType.SkdFolder}");
            }
        }
        else
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Dir Parent not found");
        }

        // Children of a StoragesFolder become RoleStorage folders and inherit none of the parent's
        // rights.
        if (parentDocument.Type == DirectoryType.StoragesFolder)
        {
            directoryDto.Type = DirectoryType.RoleStorage;
            rules.Clear();
        }

        // The flag is computed here, before the StoragesDirectory role rule is added below, so
        // that added rule does not affect it.
        var hasRights = userIds.FastAny() || roleIds.FastAny() || rules.FastAny();
        
        // A positive parent owner overrides the owner given in the DTO.
        if (parentDocument is { OwnerId: > 0 })
            directoryDto.OwnerId = parentDocument.OwnerId.Value;
        var directory = MapDirectory(directoryDto, hasRights);
        var dir = Save(directory);
        var id = dir.Id;
        // Save has already added the hierarchy rows for the new folder.

        if (parentDocument.Type == DirectoryType.StoragesDirectory)
        {
            // Under a StoragesDirectory, the first All-type role of the customer, if there is one,
            // is granted Read.
            var role = _roleService.GetByCustomerId(directoryDto.CustomerId, RoleType.All).FirstOrDefault();
            if (role != null)
                rules.Add(new AccessRight { EntityType = EntityTypes.Directory, HasAccess = true, Kind = AccessRightKind.Role, Type = AccessType.Read, PrincipalId = role.Id });
        }

        // Explicit roles and users get Write. Inherited rules keep their own entity type and
        // access type. For example, parent rules [Role 3 Read, User 8 Write] give the new folder
        // Role 3 Read and User 8 Write.
        var entityIds = new List<long> { id };
        if (roleIds.FastAny())
        {
            _accessRightsService.AddRoles(entityIds, roleIds, EntityTypes.Directory, AccessType.Write, directoryDto.OwnerId);
        }

        if (userIds.FastAny())
        {
            _accessRightsService.AddUsers(entityIds, userIds, EntityTypes.Directory, AccessType.Write, directoryDto.OwnerId);
        }

        if (rules.FastAny())
        {
            foreach (var right in rules)
            {
                switch (right.Kind)
                {
                    case AccessRightKind.Role:
                        _accessRightsService.AddRoles(entityIds, [right.PrincipalId], right.EntityType, right.Type, directoryDto.OwnerId);
                        break;
                    case AccessRightKind.User:
                        _accessRightsService.AddUsers(entityIds, [right.PrincipalId], right.EntityType, right.Type, directoryDto.OwnerId);
                        break;
                }
            }
        }
        return dir;
    }

    public string GetCopyName(long parentId, string name)
    {
        return _documentDirectoryRepository.GetCopyName(parentId, name);
    }

    /// <summary>
    /// SourceParentId starts out equal to ParentId, and the HasRights flag comes from the caller's
    /// rights calculation.
    /// </summary>
    private static DocumentDirectory MapDirectory(
        DocumentDirectoryDto directoryDto,
        bool hasRights)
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
}

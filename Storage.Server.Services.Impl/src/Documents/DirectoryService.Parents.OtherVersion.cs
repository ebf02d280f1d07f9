/*
 * Resolves users' folders and repairs parent links between them. It looks up root folders by type,
 * finds a folder from a name and a requested path and builds its tree, checks link-based access to
 * a directory, and renames folders while logging user actions. FillParents keeps a short-view
 * cache keyed by id, made from the given results and roots, and loads missing ancestors through
 * GetFillParentDict. It breaks two-node parent loops and moves owned folders whose stored parent
 * is gone under the OfficeDocuments root, rebuilding their hierarchy with FixHierarchy. Otherwise
 * it publishes RestoreFolderHierarchyMessage. FillParents writes to both the directory and
 * hierarchy repositories while it reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DirectoryService : IDirectoryService
{
    /// <summary>
    /// Проверка необходимости копирования паттернов
    /// </summary>
    /// <param name="roots">Получаем список даных</param>
    private static bool NeedCopyPattern(List<DocumentDirectory> roots) =>
         !(roots.Exists(x => x.Type == DirectoryType.Root)
         && roots.Exists(x => x.Type == DirectoryType.OfficeDocuments)
         && roots.Exists(x => x.Type == DirectoryType.Sharebox)
         && roots.Exists(x => x.Type == DirectoryType.Main)
         && roots.Exists(x => x.Type == DirectoryType.Site))
         || !roots.Exists(x => x.Type == DirectoryType.MigrationStub);

    /// <summary>
    /// Получение корневой папки заданного типа
    /// </summary>
    /// <param name="user">Пользователь для которой будет получена папка</param>
    /// <param name="directoryType">Тип директории</param>
    /// <returns>Найденная папка</returns>
    public DocumentDirectory GetFolderByType(User user, DirectoryType directoryType)
    {
        // A null user yields null rather than an exception, so callers must handle a null result.
        if (user == null) return null;

        // Takes the first match of the query, or null if the user has no folder of that type.
        var dir = _documentDirectoryRepository.Get(new GetDocumentDirectory
        {
            Type = directoryType,
            User = user
        }).FirstOrDefault();
        return dir;
    }

    public List<DocumentDirectoryDataModel> GetDirectoryTreeByName(DocumentDirectoryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var user = request.User;

        // Like holds the folder name to search for; it is also appended as the last path segment
        // when candidate paths are built below.
        var parent = request.Like;

        // The user is checked only after the request, so a null request throws
        // ArgumentNullException and a missing user throws NotAcceptable.
        if (user == null) throw new ApiException(ApiStatusCode.NotAcceptable, "User can not be null");

        var roots = _documentDirectoryRepository.Get(parent, user.Id);

        var tree = new List<DocumentDirectoryDataModel>();
        // When nothing matches, the empty list is returned.
        if (roots.FastAny())
        {
            // A single match is taken as the answer without checking RequestedPath.
            if (roots.Count == 1)
            {
                tree = GetDirectoryTree(new DocumentDirectoryRequest { Id = roots[0].Id, User = user });
            }
            else
            {
                // Maps each candidate's full path to its folder; TryAdd keeps the first folder
                // when two candidates give the same path.
                var paths = new Dictionary<string, DocumentDirectory>();
                foreach (var root in roots)
                {
                    // Ancestor ids come from the hierarchy store; their names are ordered by Id
                    // before being joined.
                    var parents = _directoryHierarchyRepository.GetParents(root.Id);
                    var elements = _documentDirectoryRepository.Get(parents)
                        .OrderBy(documentDirectory => documentDirectory.Id)
                        .Select(p => p.Name)
                        .ToList();
                    elements.Add(parent);

                    // Example: ancestors Root (id 1) and Docs (id 5) with Like "Reports" give
                    // "Root/Docs/Reports", which matches RequestedPath ["Root","Docs","Reports"].
                    var validPath = string.Join('/', elements);

                    paths.TryAdd(validPath, root);

                    // The requested path is checked against every path gathered so far; on the
                    // first hit the loop stops. If no candidate matches, the empty tree is
                    // returned.
                    if (!paths.TryGetValue(string.Join('/', request.RequestedPath), out var resultDir)) continue;

                    tree = GetDirectoryTree(new DocumentDirectoryRequest { Id = resultDir.Id, User = user });
                    break;
                }
            }
        }

        return tree;
    }

    public bool HasRightToDirectory(LinkItem contextLink, long id, AccessType accessType)
    {
        // No link means no access.
        if (contextLink == null)
        {
            return false;
        }

        // A System request requires the link to carry WebAccessess.All rights.
        if (accessType == WebAccessess.System && !contextLink.AccessType.HasRights(WebAccessess.All))
        {
            return false;
        }

        // System access is granted only by an explicit System entry in AccessTypes, without the
        // usual rights check; the directory must still be within the link's scope below.
        if (accessType == WebAccessess.System && !contextLink.AccessTypes.Contains(AccessType.System))
        {
            return false;
        }

        // Every access type other than System needs the link's rights to cover it.
        if (accessType != WebAccessess.System && !contextLink.AccessType.HasRights(accessType))
        {
            return false;
        }

        // After the rights checks, the target must also fall inside the entity the link points to.
        switch (contextLink.EntityType)
        {
            case EntityTypes.DirectoryHierarchy:
                {
                    // A hierarchy link grants access only to that exact directory id.
                    return contextLink.EntityId == id;
                }
            case EntityTypes.Directory:
                {
                    var rootId = contextLink.EntityId;
                    // A directory link covers that directory and every folder below it.
                    return IsDescendantOrSelf(rootId, id);
                }
            default:
                return false;
        }
    }

    private bool IsDescendantOrSelf(long rootId, long targetId)
    {
        if (rootId == targetId) return true;

        // The hierarchy store returns the target's ancestor ids; the target counts as a descendant
        // if the root is among them.
        var path = _directoryHierarchyRepository.GetParents(targetId);
        if (path == null || !path.FastAny())
            return false;

        return path.Contains(rootId);
    }

    /// <summary>
    /// Fills Parent on each model in result and on the cached short views. Along the way it saves
    /// repaired parent ids and hierarchy rows, and it queues restore messages for folders whose
    /// parent cannot be found. ids, when given, adds a restore message for its first element.
    /// </summary>
    private void FillParents(Dictionary<long, DocumentDirectoryDataModel> result, Dictionary<DirectoryType, DocumentDirectory> roots, User currentUser,
        DocumentDirectory @virtual, long[] ids = null)
    {
        var resultViewDictionary = new Dictionary<long, DirectoryShortParent>();

        // An empty result returns before anything is loaded or written.
        if (!result.FastAny()) return;

        var items = result.Values.ToList();

        // Roots go into the cache after the results, so a root with the same id as a result
        // replaces that result's short view.
        items.AddRange(roots.Values.Select(x => x.Map(null)));

        foreach (var r in items)
        {
            var resultDir = MapShortParent(r);

            resultViewDictionary[r.Id] = resultDir;
        }

        //заполняем всех родителей что бы смотреть, вдруг мы получили копии и родители ещё не скопировались.
        var parentIdsForParentsData = new List<long>();
        // Collects ids of result folders whose parent is not cached yet; their ancestor ids are
        // then fetched and loaded into the cache.
        foreach (var dir in result.Values)
        {
            var p = dir.ParentId;
            if (p != null && !resultViewDictionary.ContainsKey(p.Value) && !parentIdsForParentsData.Contains(dir.Id))
            {
                parentIdsForParentsData.Add(dir.Id);
            }
        }

        var recursiveParents = _directoryHierarchyRepository.GetParents(parentIdsForParentsData);
        var allParents = GetFillParentDict(recursiveParents, resultViewDictionary);

        if (allParents.FastAny())
        {
            foreach (var p in allParents)
            {
                var parentId = p.ParentId;
                if (parentId == null) continue;

                var parentIdInner = parentId.Value;
                // The indexer cannot miss here, because GetFillParentDict has added every entry it
                // returns to the cache.
                var val = resultViewDictionary[p.Id];
                if (val.Parent == null && resultViewDictionary.TryGetValue(parentIdInner, out var parentUsr))
                {
                    // A parent whose own ParentId points back to this folder is a two-node loop.
                    // Example: A (10) has ParentId 20 and B (20) has ParentId 10.
                    if (val.Id == parentUsr.ParentId)
                    {
                        // B's other ancestors, without A and B themselves, are candidates for B's
                        // new parent.
                        var usrParents = _directoryHierarchyRepository.GetParents(parentUsr.Id).Except(new List<long> { val.Id, parentUsr.Id }).ToList();
                        var dir = GetLocalDir(parentUsr.Id);
                        if (dir != null)
                        {
                            // Defaults to the user's Root folder and uses the first remaining
                            // ancestor when there is one.
                            var parent = GetDirectory(DirectoryType.Root, currentUser).Id;
                            if (usrParents.FastAny())
                            {
                                parent = usrParents.FirstOrDefault();
                            }

                            dir.ParentId = parent;
                            dir.SourceParentId = parent;

                            Save(dir);
                            // The short view and a returned model follow the stored record, so the
                            // parent is not linked back under its child below.
                            parentUsr.ParentId = parent;
                            if (result.TryGetValue(parentUsr.Id, out var moved))
                            {
                                moved.ParentId = parent;
                            }
                            // The hierarchy repository is given p's id and the new parent id.
                            _directoryHierarchyRepository.UpdateParents(new List<long> { p.Id }, parent);
                        }
                    }
                    val.Parent = parentUsr;
                }
            }
        }

        //получаем корень офиса
        roots.TryGetValue(DirectoryType.OfficeDocuments, out var officeRoot);

        // Iterates a copy because GetFillParentDict adds entries to the cache inside the loop, and
        // changing a dictionary while enumerating it throws.
        foreach (var val in resultViewDictionary.Values.ToList())
        {
            var parentId = val.ParentId;

            if (parentId == null)
            {
                continue;
            }

            var parentIdInner = parentId.Value;

            //получаем родителя для каждого эл.массива
            if (resultViewDictionary.TryGetValue(parentIdInner, out var item))
            {
                // The parent is already cached, so linking needs no lookups.
                val.Parent = item;
                continue;
            }

            // Only the current user's own folders are repaired in place; other folders get a
            // restore message.
            if (val.OwnerId == currentUser?.Id)
            {
                var root = _documentDirectoryRepository.Get(new List<long> { parentId.Value }).FirstOrDefault();
                var dbDir = _documentDirectoryRepository.Get(new List<long> { val.Id }).FirstOrDefault();

                // The folder is re-homed only when its stored parent no longer exists, an
                // OfficeDocuments root was given, and the folder is one of the results. The model,
                // the short view and the stored record then all point to the office root.
                if (root == null && officeRoot != null && result.TryGetValue(val.Id, out var resVal))
                {
                    resVal.ParentId = officeRoot.Id;
                    val.ParentId = officeRoot.Id;
                    if (dbDir != null)
                    {
                        dbDir.ParentId = officeRoot.Id;
                        Save(dbDir);
                    }
                    // Rebuilds the hierarchy rows for the moved folder from its new parent chain.
                    FixHierarchy(val);
                }
                else
                {
                    // Otherwise hierarchy repair is handed to a message consumer through the bus.
                    _singleRmqBus.Publish(new RestoreFolderHierarchyMessage
                    {
                        DirectoryId = val.Id
                    });

                    if (ids != null)
                    {
                        // FirstOrDefault on an empty ids array publishes DirectoryId 0.
                        _singleRmqBus.Publish(new RestoreFolderHierarchyMessage
                        {
                            DirectoryId = ids.FirstOrDefault()
                        });
                    }
                }
            }
            else
            {
                _singleRmqBus.Publish(new RestoreFolderHierarchyMessage
                {
                    DirectoryId = val.Id
                });

                if (ids != null)
                {
                    _singleRmqBus.Publish(new RestoreFolderHierarchyMessage
                    {
                        DirectoryId = ids.FirstOrDefault()
                    });
                }
            }

            //если ожидаепм получение родительской папки, то берем ещё глубже в иерархии
            var dirParents = GetFillParentDict(new List<long> { parentId.Value }, resultViewDictionary);
            val.Parent = dirParents.FirstOrDefault();
            allParents.AddRange(dirParents);
        }

        // The final pass links each result model to its parent's short view when that parent is
        // cached.
        foreach (var val in result.Values)
        {
            var refToParentId = val.ParentId;

            if (refToParentId == null)
            {
                continue;
            }

            var refToParentIdInner = refToParentId.Value;
            //получаем родителя для каждого эл.массива

            if (resultViewDictionary.TryGetValue(refToParentIdInner, out var item))
            {
                val.Parent = item;
            }
        }
    }

     /// <summary>
     /// Фиксим иерархию директорий
     /// </summary>
     /// <param name="model"></param>
     private void FixHierarchy(DirectoryShortParent model)
    {
        // A folder without a parent gets no hierarchy rows.
        if (!model.ParentId.HasValue)
            return;
        var parents = _documentDirectoryRepository.GetParents(new List<long> { model.ParentId.Value });
        var ids = parents.Select(x => x.Id).ToList();
        while (parents.FastAny())
        {
            // Each round passes the ParentId values of the previous round's entries and collects
            // their ids, so ids ends up holding the chain from the parent upward. The loop ends
            // when a round returns nothing.
            parents = _documentDirectoryRepository.GetParents(parents.Where(s => s.ParentId is not null).Select(x => x.ParentId.Value).ToList());
            ids.AddRange(parents.Select(x => x.Id));
        }
        // Distinct removes repeated ids before the rows are stored for the folder.
        _directoryHierarchyRepository.Add(model.Id, ids.Distinct().ToList());
    }

    private List<DirectoryShortParent> GetFillParentDict(List<long> directoryIds, Dictionary<long, DirectoryShortParent> parents)
    {
        // Returns an empty list, without touching the repository, when no ids are given.
        if (!directoryIds.FastAny())
        {
            return new List<DirectoryShortParent>(0);
        }

        // Only uncached ids are sent to the repository, and TryAdd below never replaces an
        // existing cache entry.
        var notFilled = directoryIds.Where(x => !parents.ContainsKey(x)).ToList();

        var parentsFromDb = _documentDirectoryRepository.GetParents(notFilled);

        foreach (var pEnt in parentsFromDb)
        {
            parents.TryAdd(pEnt.Id, pEnt);
        }

        // Loaded entries are linked in a second pass, once all of them are in the cache, so each
        // can find a parent loaded in the same batch.
        foreach (var p in parentsFromDb)
        {
            if (p.ParentId.HasValue)
            {
                var parentId = p.ParentId.Value;

                if (parents.TryGetValue(parentId, out var parent))
                {
                    p.Parent = parent;
                }
            }
        }

        // Only newly loaded entries are returned, not the cached ones.
        return parentsFromDb;
    }

    /// <summary>
    /// Преобразовать в короткий вид
    /// </summary>
    /// <param name="d">Документ</param>
    private static DirectoryShortParent MapShortParent(DocumentDirectory d)
    {
        // Copies the identity fields only; Parent is left unset for FillParents to link.
        return new DirectoryShortParent
        {
            Id = d.Id,
            Name = d.Name,
            ParentId = d.ParentId,
            OwnerId = d.OwnerId,
            Type = d.Type
        };
    }

    /// <summary>
    /// Преобразовать в короткий вид
    /// </summary>
    /// <param name="d">Документ</param>
    private static DirectoryShortParent MapShortParent(DocumentDirectoryDataModel d)
    {
        // Same projection for a data model, so results and roots share one cache type.
        return new DirectoryShortParent
        {
            Id = d.Id,
            Name = d.Name,
            ParentId = d.ParentId,
            OwnerId = d.OwnerId,
            Type = d.Type
        };
    }

    public DocumentDirectoryDataModel RenameDirectory(long id, string name, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // GetLocalDir returning null becomes NotFound.
        var directory = GetLocalDir(id) ?? throw new ApiException(ApiStatusCode.NotFound);
        // Only folders of Default type can be renamed.
        if (directory.Type != DirectoryType.Default)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "Can not rename because folder type is not default");
        }

        if (!HasRightsToDirectory(directory, user, WebAccessess.ReadWrite, null))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable);
        }

        // Renaming fails if a folder with the new name already exists under the same parent; no
        // owner filter is passed.
        if (GetExists(directory.ParentId, name) != null)
        {
            throw new ApiException(ApiStatusCode.AlreadyExists, "Name already exists " + name);
        }

        // One action for the folder, plus a copy for its parent when it has one.
        var actions = new List<UserActionData>(2);
        var mainAction = new UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.Directory,
            EntityId = id,
            Type = UserActionType.RenameFolder,
            UserId = user.Id,
            CustomerId = user.CustomerId,
            Obj = new DirectoryUserActionJson
            {
                Context= user?.ApiContext,
                DirectoryId = id,
                Name = directory.Name,
                NewName = name
            }
        };
        actions.Add(mainAction);

        var parentId = directory.ParentId;
        if (parentId != null)
        {
            // The clone differs only in EntityId and IsAdditional, so the parent's history also
            // records the rename.
            var parActions = mainAction.Clone();
            parActions.EntityId = parentId.Value;
            parActions.IsAdditional = true;
            actions.Add(parActions);
        }

        directory.Name = name;
        // Hash is reset to null along with the name change.
        directory.Hash = null;

        // The folder is saved before the user actions are written.
        Save(directory);
        _userActionService.Save(actions);

        return directory.Map(user);
    }

    public DocumentDirectory GetExists(long? parentId, string name, long? ownerId = null)
    {
        // Passes through to the repository; ownerId narrows the lookup when it is given.
        return _documentDirectoryRepository.GetExists(parentId, name, ownerId);
    }
}

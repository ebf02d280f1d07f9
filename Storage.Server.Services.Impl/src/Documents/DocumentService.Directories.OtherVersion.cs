/*
 * Decides what rights a user holds on documents and folders, and turns requests to clear, delete,
 * restore and move folders into background tasks. Rights come first from the access-rights
 * service. Where that gives no grant, or a lower one, they are widened by document ownership or by
 * the rights on the containing folder. The bulk folder operations check every loaded folder before
 * anything is stored. They then save a UserTask, publish a message on the bus and return the task
 * id for tracking. Restore and the public move also record user actions, and both go through the
 * private MoveDirectory, which checks rights and cycles before queuing.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Documentation;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Classification.Entities;
using Storage.Server.Dal.Documentation.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Parallelize;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Directory;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Hosted;
using Storage.Server.Services.Keywords;
using Storage.Server.Services.Search;
using Storage.Server.Services.Storage;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Versions;
using System.Linq;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService : IDocumentService
{
    /// <summary>
    /// Returns the strongest access type the user holds on one document or folder, or null when no
    /// right is found. A larger AccessType value counts as the stronger right, both in the upgrade
    /// checks below and in the final OrderByDescending.
    /// </summary>
    public AccessType? GetMaxRightsDocuments(User user, long id, EntityTypes entityTypes)
    {
        ArgumentNullException.ThrowIfNull(user);
        var ids = new List<long> { id };

        // Blocks on the async lookup with .Result. The returned dictionary is keyed by entity id
        // and is widened in place below.
        var access = _accessRightsService.GetRightsAsync(ids, user, entityTypes).Result;
        var checkedByParentOnly = access
            .Where(x => x.Value.Type != AccessType.OWNER)
            .Select(x => x.Key)
            .ToList();
        var restIds = ids.Except(checkedByParentOnly).ToList();

        switch (entityTypes)
        {
            case EntityTypes.Document:
            {
                // For a document, ownership wins outright and replaces any service grant with
                // OWNER. Otherwise the folder's rights apply, but only when the user can at least
                // see that folder (INFO).
                var docs = _documentRepository.GetShort(ids);

                foreach (var doc in docs)
                {
                    if (doc.OwnerId == user.Id)
                    {
                        access[doc.Id] = new AccessRight
                        {
                            EntityType = entityTypes,
                            HasAccess = true,
                            Type = AccessType.OWNER,
                            Id = doc.Id
                        };

                        continue;
                    }

                    if (_directoryService.HasRightsToDirectory(doc.DirectoryId, user,
                            AccessType.INFO))
                    {
                        var accessType = _directoryService.GetRightsToDirectory(doc.DirectoryId, user);

                        var right = new AccessRight
                        {
                            EntityType = entityTypes,
                            HasAccess = true,
                            Type = accessType,
                            Id = doc.Id
                        };
                        // TryAdd inserts the folder right when the service had no entry. An
                        // existing grant is replaced only when the folder's right ranks higher, so
                        // a stronger service grant is kept.
                        if (!access.TryAdd(doc.Id, right) && access[doc.Id].Type < right.Type)
                        {
                            access[doc.Id] = right;
                        }
                    }
                }

                break;
            }
            case EntityTypes.Folder:
            {
                // For a folder, the directory service decides the type, and it is merged by the
                // same keep-the-stronger rule used for documents.
                var accessType = _directoryService.GetRightsToDirectory(id, user);

                var right = new AccessRight
                {
                    EntityType = entityTypes,
                    HasAccess = true,
                    Type = accessType,
                    Id = id
                };

                if (!access.TryAdd(id, right) && access[id].Type < right.Type)
                {
                    access[id] = right;
                }

                break;
            }
            // These types add nothing, so the result is whatever the rights service returned.
            case EntityTypes.UserSettings:
            case EntityTypes.Classification:
            default:
                break;
        }

        // With a single id this is that id's right. An empty dictionary yields null through
        // FirstOrDefault and the ?. operator.
        return access.Select(x => x.Value).OrderByDescending(x => x.Type).FirstOrDefault()?.Type;
    }

    /// <summary>
    /// Returns the subset of ids the user holds the given right on. Ids pass either by a direct
    /// check or, failing that, by ownership or by the same right on the containing folder. A null
    /// user gets an empty list, not an exception.
    /// </summary>
    public List<long> HasRightsToDocuments(User user, AccessType type, List<long> ids)
    {
        if (user == null)
        {
            return new List<long>(0);
        }

        var docs = _documentRepository.GetShort(ids);

        // For types that skip the cache, the user is reloaded so the check sees current data. If
        // the repository finds nothing, the passed-in user is kept.
        if (ShouldBypassRightsCache(type))
        {
            user = _userRepository.Get(user.Id) ?? user;
        }

        var checksIds = _accessRightsService.HasRights(new CheckRightsRequest
        {
            Ids = ids,
            User = user,
            EntityType = EntityTypes.Document,
            Type = type,
            DoNotUserCache = ShouldBypassRightsCache(type)
        });

        // Only ids the direct check rejected go through the fallback. Except also collapses
        // duplicate ids.
        var noRightsIds = ids.Except(checksIds).ToList();

        if (noRightsIds.FastAny())
        {
            var noRightsIdsHash = noRightsIds.ToHashSet();
            // Ids with no document returned by GetShort drop out here, so the fallback can never
            // grant them.
            var notChecked = docs.Where(x => noRightsIdsHash.Contains(x.Id)).ToList();

            // Each containing folder is loaded once (Distinct) with ids only, then all are checked
            // for the same access type in one batch call.
            var documentDirectories = _documentDirectoryRepository.Get(new GetDocumentDirectory
            {
                Ids = notChecked.Select(x => x.DirectoryId).Distinct().ToArray(),
                OnlyIds = true
            });

            var directoriesChecksIds = _directoryService.HasRightsToDirectory(documentDirectories, user, type).Select(x => x.Id).ToHashSet();

            foreach (var doc in notChecked)
            {
                if (doc.OwnerId == user.Id)
                {
                    checksIds.Add(doc.Id);
                    continue;
                }

                if (directoriesChecksIds.Contains(doc.DirectoryId))
                {
                    checksIds.Add(doc.Id);
                }
            }
        }

        // The list from HasRights is extended in place, so ids granted by the fallback follow the
        // directly granted ones.
        return checksIds;
    }

    /// <summary>
    /// True for every type except INFO, SHARED and SHARED_FOR_OTHER. Those three may use cached
    /// rights; all others force a fresh check.
    /// </summary>
    private static bool ShouldBypassRightsCache(AccessType accessType)
    {
        return accessType != AccessType.INFO
               && accessType != AccessType.SHARED
               && accessType != AccessType.SHARED_FOR_OTHER;
    }

    /// <summary>
    /// Validates the request and queues the clearing. The work runs from the published message, and
    /// the caller gets the task id to follow it.
    /// </summary>
    public long ClearDirectory(long[] directoryIds, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (!directoryIds.FastAny())
        {
            throw new ApiException(ApiStatusCode.Error);
        }

        var directories = _documentDirectoryRepository.Get(directoryIds.ToList());

        // NotFound is raised only when none of the ids resolve. The message carries the requested
        // array as passed, including any ids that did not resolve.
        if (!directories.FastAny())
        {
            throw new ApiException(ApiStatusCode.NotFound, "Directories not found " + string.Join(",", directoryIds));
        }

        foreach (var directory in directories)
        {
            // Any directory without DELETE rights aborts the whole request before anything is
            // saved or published.
            if (!_directoryService.HasRightsToDirectory(directory, user, AccessType.DELETE))
            {
                throw new ApiException(ApiStatusCode.ErrosAccessRights, $"Can not clear directory {directory.Id}, because user does not have access rigths");
            }
        }

        // The task is saved before publishing so the message carries the stored task.
        var task = _taskRepository.Save(new()
        {
            Status = UserTaskStatus.InProgress,
            Type = UserTaskType.DeleteDirectory,
            UserId = user.Id
        });

        _singleRmqBus.Publish(new ClearDirectoryMessage
        {
            DirectoryIds = directoryIds,
            Task = task,
            User = user
        });

        return task.Id;
    }

    /// <summary>
    /// Same flow as ClearDirectory, except that pattern folders are refused and each folder's
    /// parent is loaded and passed into the DELETE check. Here the id array is validated before the
    /// user.
    /// </summary>
    public long DeleteDirectory(long[] directoryIds, User user, bool isFullDelete)
    {
        if (!directoryIds.FastAny())
        {
            throw new ApiException(ApiStatusCode.Error);
        }

        ArgumentNullException.ThrowIfNull(user);

        var directories = _documentDirectoryRepository.Get(directoryIds.ToList());

        if (!directories.FastAny())
        {
            throw new ApiException(ApiStatusCode.NotFound, "Directories not found " + string.Join(",", directoryIds));
        }

        foreach (var directory in directories)
        {
            if (directory.PatternId != null)
            {
                throw new ApiException(ApiStatusCode.ErrosAccessRights, $"Can not delete directory {directory.Id}, because this is pattern directory");
            }

            DocumentDirectory parent = null;

            if (directory.ParentId != null)
            {
                parent = _documentDirectoryRepository.Get(new List<long> { directory.ParentId.Value }).FirstOrDefault();
            }

            if (!_directoryService.HasRightsToDirectory(directory, user, AccessType.DELETE, parent))
            {
                throw new ApiException(ApiStatusCode.ErrosAccessRights, $"Can not delete directory {directory.Id}, because user does not have access rights");
            }
        }

        var task = _taskRepository.Save(new()
        {
            Status = UserTaskStatus.InProgress,
            Type = UserTaskType.DeleteDirectory,
            UserId = user.Id
        });

        _singleRmqBus.Publish(new DeleteDirectoryMessage
        {
            DirectoryIds = directoryIds,
            Task = task,
            User = user,
            IsFullDelete = isFullDelete,
        });

        return task.Id;
    }

    public bool DeleteDirectory(long directoryId, User user, bool isFullDelete)
    {
        var dir = _documentDirectoryRepository.Get(new List<long> { directoryId }).FirstOrDefault();

        return DeleteDirectory(dir, user, isFullDelete);
    }

    /// <summary>
    /// Removes one folder synchronously, choosing between moving it to a holding folder and
    /// deleting it outright. A folder whose parent is an ordinary folder moves to trash, and one
    /// inside revised is deleted outright. One inside trash moves into revised when that folder
    /// exists and is otherwise deleted outright. isFullDelete forces an outright delete in every
    /// case.
    /// </summary>
    public bool DeleteDirectory(DocumentDirectory directory, User user, bool isFullDelete)
    {
        if (directory == null)
        {
            return false;
        }

        var trashDirectory = _directoryService.GetTrashDocumentDirectory(user);

        if (directory.PatternId != null)
        {
            throw new ApiException(ApiStatusCode.ErrosAccessRights, $"Can not delete directory {directory.Id}, because directory has pattern Id");
        }

        var moveToTrash = directory.ParentId != trashDirectory.Id;
        var dirRevised = _directoryService.GetFolderByType(user, DirectoryType.Revised);
        // This check runs before the trash check, so a folder directly inside revised is deleted,
        // not moved.
        if (dirRevised?.Id == directory.ParentId)
        {
            // Will delete revised directory
            moveToTrash = false;
        }
        // From here on, trashDirectory names the destination, which may be the revised folder
        // rather than trash.
        if (trashDirectory.Id == directory.ParentId && dirRevised != null)
        {
            //Will move from trash to revised
            trashDirectory = dirRevised;
            moveToTrash = true;
        }

        if (isFullDelete)
        {
            moveToTrash = false;
        }

        _logger.LogInformation("Delete directoryId: {DirectoryId}; moveToTrash:{MoveToTrash}", directory.Id, moveToTrash);

        // The four-argument overload does the work with the chosen destination and flag, and its
        // false result is passed on.
        if (!DeleteDirectory(directory, user, trashDirectory, moveToTrash))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Moves folders back, either each to its recorded source parent or all to toDirectoryId. It
    /// then records a restore action on each folder plus an additional one on its destination. With
    /// no target, each folder gets its own task, and only the last task id is returned and written
    /// into every action.
    /// </summary>
    public long RestoreDirectory(long[] ids, User user, long? toDirectoryId, CopyRules rules)
    {
        ArgumentNullException.ThrowIfNull(user);

        var resultTaskId = 0L;


        var directories = _documentDirectoryRepository.Get(ids.ToList());

        if (!directories.FastAny())
        {
            throw new ApiException(ApiStatusCode.NotFound, "Directories no found " + string.Join(",", ids));
        }

        if (toDirectoryId == null)
        {
            foreach (var documentDirectory in directories)
            {
                // SourceParentId must be set when no target is given, because .Value throws
                // InvalidOperationException otherwise. The private overload is called, so no Move
                // actions are written.
                resultTaskId = MoveDirectory(new List<DocumentDirectory> { documentDirectory }, documentDirectory.SourceParentId.Value, user, rules);
            }
        }
        else
        {
            resultTaskId = MoveDirectory(directories, toDirectoryId.Value, user, rules);
        }

        DocumentDirectory toDir = null;
        if (toDirectoryId != null)
        {
            toDir = _documentDirectoryRepository.Get(new List<long> { toDirectoryId.Value }).FirstOrDefault();
        }

        var userActions = new List<UserActionData>();
        foreach (var directory in directories)
        {
            // The destination is the requested target when one is given; otherwise it is the
            // folder's source parent, loaded one by one.
            var parent = toDir ?? _documentDirectoryRepository.Get(new List<long> { directory.SourceParentId.Value }).FirstOrDefault();

            var userAction = new UserActionData
            {
                Date = DateTime.UtcNow,
                Description = "Восстановление директории " + user.Login,
                EntityType = EntityTypes.Folder,
                EntityId = directory.Id,
                Type = UserActionType.RestoreDirectory,
                UserId = user.Id,
                CustomerId = user.CustomerId,
                Obj = new RestoreDirectoryUserActionJson
                    {
                        ToDirectory = parent,
                        Directory = directory,
                        TaskId = resultTaskId,
                        Context = user?.ApiContext
                    }
            };

            userActions.Add(userAction);

            // The clone points the same event at the destination folder and is flagged
            // IsAdditional, so the event shows on both folders.
            var toDirAction = userAction.Clone();

            toDirAction.EntityType = EntityTypes.Folder;
            toDirAction.EntityId = parent.Id;
            toDirAction.IsAdditional = true;

            userActions.Add(toDirAction);
        }

        _userActionService.Save(userActions);

        return resultTaskId;
    }

    /// <summary>
    /// Returns true at the first folder whose name already exists in the target, and false when
    /// none clash or nothing loads. MODIFY is checked on the target first, then on each loaded
    /// folder before its name is compared.
    /// </summary>
    public bool CheckDirectoryConflict(List<long> ids, long toDirectoryId, User user)
    {
        _directoryService.CheckRightsToDirectory(toDirectoryId, user, AccessType.MODIFY);

        foreach (var id in _documentDirectoryRepository.Get(ids))
        {
            // The loop variable holds a loaded folder, not an id. Null entries from the repository
            // are skipped.
            if (id == null)
            {
                continue;
            }

            _directoryService.CheckRightsToDirectory(id, user, AccessType.MODIFY);

            if (_directoryService.GetExists(toDirectoryId, id.Name) != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Loads the requested folders and the target in one query, splits the target out, then writes
    /// user actions around the queued move.
    /// </summary>
    public long MoveDirectory(List<long> ids, long toDirectoryId, User user, CopyRules rule)
    {
        var checkIds = new List<long>();

        checkIds.AddRange(ids);
        checkIds.Add(toDirectoryId);

        var directories = _documentDirectoryRepository.Get(checkIds);

        var toDirectory = directories.FirstOrDefault(x => x.Id == toDirectoryId);

        if (toDirectory == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Not found to move directory by Id {toDirectoryId}");
        }

        // Removing the target means a request to move a folder into itself just drops that id. If
        // it was the only id, NotFound follows.
        directories = directories.Where(x => x.Id != toDirectoryId).ToList();

        if (!directories.FastAny())
        {
            throw new ApiException(ApiStatusCode.NotFound, "Directories no found " + string.Join(",", ids));
        }

        _directoryService.CheckCanCopyOrMove(directories);
        var parentIds = directories.Where(x => x.ParentId != null).Select(x => x.ParentId.Value).ToList();
        var parents = _documentDirectoryRepository
            .Get(parentIds)
            .ToDictionary(x => x.Id);

        var userActions = new List<UserActionData>();

        foreach (var t in directories)
        {
            // The indexer throws KeyNotFoundException if a parent id did not load.
            var parent = t.ParentId != null ? parents[t.ParentId.Value] : null;

            // NewValue is the target folder's path, not the folder's own path after the move.
            var userAction = new UserActionData
            {
                Date = DateTime.UtcNow,
                EntityType = EntityTypes.Folder,
                EntityId = t.Id,
                Type = UserActionType.Move,
                UserId = user?.Id ?? -1,
                CustomerId = t.CustomerId,
                Obj = new DirectoryUserActionJson
                {
                    Name = t.Name,
                    DirectoryId = t.Id,
                    ParentId = parent?.Id,
                    ParentName = parent?.Name,
                    ToDirectoryId = toDirectory.Id,
                    ToDirectoryName = toDirectory.Name,
                    OldValue = _createPathService.GetPath(t.Id),
                    NewValue = _createPathService.GetPath(toDirectoryId),
                    Context = user?.ApiContext
                }
            };

            userActions.Add(userAction);

            // Each folder gets up to three actions: the main one, an additional one on the old
            // parent (skipped for roots) and an additional one on the new parent.
            if (t.ParentId != null)
            {
                var oldParentAction = userAction.Clone();

                oldParentAction.EntityId = t.ParentId.Value;
                oldParentAction.IsAdditional = true;

                userActions.Add(oldParentAction);
            }

            var newParentAction = userAction.Clone();

            newParentAction.EntityId = toDirectoryId;
            newParentAction.IsAdditional = true;

            userActions.Add(newParentAction);
        }

        // Actions are saved only after the move is queued, so a rejection in the private overload
        // leaves no actions behind.
        var resultTaskId = MoveDirectory(directories, toDirectoryId, user, rule);

        if (userActions.FastAny())
        {
            _userActionService.Save(userActions);
        }

        return resultTaskId;
    }

    /// <summary>
    /// Checks rights and cycles for every folder, then saves the task and publishes one message
    /// listing all folder ids. The target's MODIFY check is skipped for a folder whose parent is
    /// the revised folder or whose customer the user administers. Root folders always need MODIFY
    /// on the target.
    /// </summary>
    private long MoveDirectory(
        List<DocumentDirectory> directories,
        long toDirectoryId,
        User user,
        CopyRules rule)
    {
        var task = new UserTask
        {
            UserId = user.Id,
            Type = UserTaskType.MoveFolder
        };

        var parentIds = directories.Where(x => x.ParentId != null).Select(x => x.ParentId.Value).ToList();
        var parents = _documentDirectoryRepository
            .Get(parentIds)
            .ToDictionary(x => x.Id);

        foreach (var move in directories)
        {
            if (move.ParentId != null)
            {
                var parent = parents[move.ParentId.Value];
                if (parent.Type == DirectoryType.Revised ||
                     IsAdmin(user, move.CustomerId))
                {
                    continue;
                }
            }

            // This runs once for each folder that needs it, always against the same target, and
            // before ChangeRestoreDirectory can replace that target.
            _directoryService.CheckRightsToDirectory(toDirectoryId, user, AccessType.MODIFY);
        }

        // The target may be replaced here, and the cycle check and the message both use the
        // returned id.
        toDirectoryId = ChangeRestoreDirectory(toDirectoryId, user);

        var message = new MoveDirectoryMessage
        {
            Rule = rule,
            ToDirectoryId = toDirectoryId,
            User = user,
            Items = new List<long>(),
            Task = task
        };

        foreach (var move in directories)
        {
            if (move == null)
            {
                continue;
            }

            // A move into any of the folder's own descendants is refused with Conflict, since it
            // would place the folder below itself.
            var childrens = _directoryHierarchyRepository.GetChildren(move.Id);

            if (childrens.Contains(toDirectoryId))
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Directory {toDirectoryId} child for {move.Id}");
            }

            DocumentDirectory srcParent = null;

            if (move.ParentId != null)
            {
                srcParent = _documentDirectoryRepository.Get(new List<long> { move.ParentId.Value }).FirstOrDefault();
            }

            // Unlike the first loop, this check has no exemptions: every folder needs MODIFY on
            // itself, checked together with its source parent.
            _directoryService.CheckRightsToDirectory(move, user, AccessType.MODIFY, srcParent);

            message.Items.Add(move.Id);
        }

        // The task and message are stored only when there is something to move, but task.Id is
        // returned either way.
        if (message.Items.FastAny())
        {
            _taskRepository.Save(task);
            _singleRmqBus.Publish(message);
        }

        return task.Id;
    }

    private static bool IsAdmin(User user, int customerId)
    {
        return user.IsAdmin(customerId);
    }
}

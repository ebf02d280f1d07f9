/*
 * Checks and filters user access to documents and directories, and starts directory clear, delete,
 * restore and move operations. Document filtering combines direct rights from the access-rights
 * service with a fallback through the containing directory's rights or ownership, and drops
 * anything under a global trash directory unless the user is a super admin. Bulk clear and delete
 * check every directory first, then save a running user task and publish a bus message carrying
 * it, returning the task id for the caller to track. Restore and move pick the target and save
 * user-action records for the directory and for the directories it leaves and enters.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Bsa.Search.Core.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.EnititiesEventsSubscription;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using User = Storage.Server.Contracts.Models.User;
using DocumentInfo = Storage.Server.Contracts.Entities.DocumentInfo;

namespace Storage.Server.Services.Impl.Documents;

/// <summary>
/// Сервис документов
/// </summary>
public sealed partial class DocumentService : IDocumentService, IDisposable
{
    // The fields used here (_documentDirectoryRepository, _singleRmqBus, _taskRepository, _logger,
    // _userActionService, _createPathService, _directoryService, _userRepository,
    // _accessRightsService, _entityVisibilityLossDetector) are declared once, in DocumentService.cs.

    /// <summary>
    /// Очищает входной список документов — возвращает только те, к которым у пользователя есть указанные права
    /// </summary>
    public ICollection<DocumentInfo> HasRightsToDocuments(User user, AccessType type, ICollection<DocumentInfo> documents)
    {
        // A null user gets an empty list rather than an exception, so callers can pass an
        // unauthenticated user straight through.
        if (user == null)
        {
            return new List<DocumentInfo>(0);
        }

        // Any type other than Read skips the rights cache, and the user is then reloaded from the
        // repository so rights changed since the user object was built are seen; if the reload
        // finds nothing, the passed-in user is kept.
        var doNotUseCache = ShouldBypassRightsCache(type);
        if (doNotUseCache)
        {
            user = _userRepository.Get(user.Id) ?? user;
        }

        // Documents under a global trash are worked out first, so that they can be removed both
        // from the directly granted ids and from the directory fallback below.
        var trashDocumentIdsUnavailableToUser = GetGlobalTrashDocumentIdsUnavailableToUser(user, documents);
        var documentIds = documents.Select(x => x.Id).ToArray();
        // Direct rights are checked for all documents in one call; ids it returns but that sit in
        // a global trash are then removed by RemoveAll.
        var hasRightsToDocumentIds = _accessRightsService.HasRights(new CheckRightsRequest
        {
            Ids = documentIds,
            User = user,
            EntityType = EntityTypes.Document,
            Type = type,
            DoNotUserCache = doNotUseCache
        });
        hasRightsToDocumentIds.RemoveAll(trashDocumentIdsUnavailableToUser.Contains);
        //Оставляем только те, к которым ЕСТЬ права
        var permissionFoldersIds = documentIds.Except(hasRightsToDocumentIds).Except(trashDocumentIdsUnavailableToUser).ToList(); //остальные, те, к которым нет прав вытаскиваем дополнительно, в них могут быть документы к которым они не указаны явно, а каталог привязан через правила доступа к папкам
        var allowedDocumentIds = hasRightsToDocumentIds.ToHashSet();
        var res = documents.Where(x => allowedDocumentIds.Contains(x.Id)).ToList();
        if (permissionFoldersIds.FastAny())
        {
            var foldersNoRights = permissionFoldersIds.ToHashSet();
            var documentsFoldersNoRights = documents.Where(x => foldersNoRights.Contains(x.Id)).ToList();
            // Only the distinct directory ids of the fallback documents are loaded, with OnlyIds
            // set, and their rights are checked in one HasRightsToDirectory call.
            var foldersNoRightsByDirectory = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
            {
                Ids = documentsFoldersNoRights.Select(x => x.DirectoryId).Distinct().ToArray(),
                OnlyIds = true
            });
            var directoriesWithRights = _directoryService.HasRightsToDirectory(foldersNoRightsByDirectory, user, type).Select(x => x.Id).ToHashSet();
            foreach (var doc in documentsFoldersNoRights)
            {
                //если документ свой, то можно ему добавить права
                if (doc.OwnerId == user.Id)
                {
                    res.Add(doc);
                }
                else if (directoriesWithRights.Contains(doc.DirectoryId))
                {
                    res.Add(doc);
                }
            }
        }

        // Duplicate ids are collapsed, keeping the first entry, so a document listed twice in the
        // input comes back once.
        return res.GroupBy(x => x.Id).Select(x => x.First()).ToList();
    }

    /// <summary>
    /// Возвращает Id глобального корзины-документов, к которым у пользователя не должно быть прав,
    /// потому что сам документ или просматриваемый каталог находится внутри такой корзины.
    /// </summary>
    public HashSet<long> GetGlobalTrashDocumentIdsUnavailableToUser(User user, IEnumerable<DocumentInfo> documents)
    {
        // A null or empty input returns an empty set without touching the repository.
        var documentsList = documents?.ToList() ?? new List<DocumentInfo>();
        if (!documentsList.FastAny())
        {
            return new HashSet<long>();
        }

        // The loop loads directories level by level, starting from the documents' directories and
        // then their parents, until no unseen parent is left; queriedIds keeps each id from being
        // requested twice, which also stops a parent cycle from looping.
        var pendingIds = documentsList.Select(x => x.DirectoryId).Distinct().ToList(); //начинаем с директорий, где лежат доки
        var directoriesById = new Dictionary<long, DocumentDirectory>();
        var queriedIds = new HashSet<long>();
        while (pendingIds.Count > 0)
        {
            queriedIds.UnionWith(pendingIds);
            var directories = _documentDirectoryRepository.GetByIds(pendingIds);
            foreach (var directory in directories)
            {
                directoriesById.TryAdd(directory.Id, directory);
            }
            pendingIds = directories
                .Where(x => x.ParentId.HasValue && !queriedIds.Contains(x.ParentId.Value))
                .Select(x => x.ParentId.Value)
                .Distinct()
                .ToList();
        }//загружаем дерево от директорий с доками вверх до корня

        // Each walked directory caches its verdict, so documents in sibling directories stop as
        // soon as they reach an ancestor that was already resolved.
        var unavailableByDirectory = new Dictionary<long, bool>(); //кешируем, чтобы не обрабатывать одну и ту же папку много раз по ссылкам наверх
        foreach (var startDirectoryId in documentsList.Select(x => x.DirectoryId).Distinct())
        {
            var path = new HashSet<long>();
            var currentDirectoryId = startDirectoryId;
            bool isUnavailable;
            // When the cache lookup fails, the out value is reset to false, so a walk that reaches
            // the root without finding a global trash ends as available.
            while (!unavailableByDirectory.TryGetValue(currentDirectoryId, out isUnavailable)) //идем до ссылки вверх или до получения кеша т.е. для уже ранее посчитанных перемещений
            {
                // A directory seen twice on the same walk (a cycle) or absent from the loaded tree
                // makes the whole path unavailable.
                if (!path.Add(currentDirectoryId) || !directoriesById.TryGetValue(currentDirectoryId, out var directory))
                {
                    isUnavailable = true;
                    break;
                }

                if (directory.Type.HasFlag(DirectoryType.GlobalTrash))
                {
                    // Finding a global trash ancestor makes the path unavailable unless the user
                    // is a super admin; a null user counts as not a super admin.
                    isUnavailable = user?.IsSuperAdmin() != true;
                    break;
                }

                if (!directory.ParentId.HasValue)
                {
                    break;
                }

                currentDirectoryId = directory.ParentId.Value;
            }

            // Example: dir 5 with parent 3 (global trash) with parent 1; for a regular user the
            // walk from 5 stops at 3, and both 5 and 3 are cached as unavailable, while 1 is never
            // visited.
            foreach (var directoryId in path)
            {
                unavailableByDirectory[directoryId] = isUnavailable;
            }
        }
        // The indexer cannot miss: every start directory was either already cached or was added to
        // path on the first step of its walk.
        return documentsList
            .Where(document => unavailableByDirectory[document.DirectoryId])
            .Select(document => document.Id).ToHashSet();
    }

    /// <summary>
    /// Нужно ли обходить кэш прав. Для проверки уже имеющихся прав используем кэш,
    /// чтобы не создавать лишний стресс на БД при каждом запросе.
    /// </summary>
    private static bool ShouldBypassRightsCache(AccessType type)
    {
        // Returns true for every access type except Read, so only read checks may use the cache.
        return type != AccessType.Read
               && type != AccessType.Read
               && type != AccessType.Read;
    }

    /// <summary>
    /// Очистить директорию
    /// </summary>
    /// <param name="directoryIds">ид директорий</param>
    /// <param name="user">Пользователь</param>
    public long ClearDirectory(long[] directoryIds, User user)
    {
        // The user is checked before the ids here, while the bulk delete below checks the ids
        // first.
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        if (!directoryIds.FastAny())
        {
            throw new ApiException(ApiStatusCode.BadRequest);
        }

        // NotFound is raised only when none of the ids match; if some exist, work goes on with
        // those, but the published message still carries the full requested id array.
        var directories = _documentDirectoryRepository.GetByIds(directoryIds.ToList());
        if (!directories.FastAny())
            throw new ApiException(ApiStatusCode.NotFound, "Directories not found " + string.Join(",", directoryIds));

        // Every directory is checked before the task is saved. One refusal throws and no
        // clearing starts.
        foreach (var dir in directories)
        {
            if (!_directoryService.HasRightsToDirectory(dir, user, AccessType.Delete))
            {
                throw new ApiException(ApiStatusCode.NotUseRights, $"Can not clear directory {dir.Id}, because user does not have access rigths");
            }
        }

        // The task is saved as Running with type DeleteDirectory, the same type used by the bulk
        // delete, before the message is published, so the message can carry the stored task and
        // its id.
        var userTask = _taskRepository.Save(new UserTask()
        {
            Status = UserTaskStatus.Running,
            Type = UserTaskType.DeleteDirectory,
            UserId = user.Id,
        });

        _singleRmqBus.Publish(new ClearDirectoryMessage()
        {
            DirectoryIds = directoryIds,
            Task = userTask,
            User = user
        });

        return userTask.Id;
    }

    /// <summary>
    /// Удалить или переместить в корзину
    /// </summary>
    public long DeleteDirectory(long[] directoryIds, User user, bool isFullDelete)
    {
        if (!directoryIds.FastAny())
        {
            throw new ApiException(ApiStatusCode.BadRequest);
        }

        ArgumentNullException.ThrowIfNull(user, nameof(user));
        var directories = _documentDirectoryRepository.GetByIds(directoryIds.ToList());
        if (!directories.FastAny())
            throw new ApiException(ApiStatusCode.NotFound, "Directories not found " + string.Join(",", directoryIds));

        foreach (var dir in directories)
        {
            // Pattern directories are refused outright, before any rights check.
            if (dir.PatternId.HasValue)
            {
                throw new ApiException(ApiStatusCode.NotUseRights, $"Can not delete directory {dir.Id}, because this is pattern directory");
            }

            DocumentDirectory parenDirectory = null;
            if (dir.ParentId.HasValue)
            {
                // The parent is loaded one directory at a time and passed to the rights check
                // together with the directory itself.
                parenDirectory = _documentDirectoryRepository.GetByIds(new List<long> { dir.ParentId.Value }).FirstOrDefault();
            }

            if (!_directoryService.HasRightsToDirectory(dir, user, AccessType.Delete, parenDirectory))
            {
                throw new ApiException(ApiStatusCode.NotUseRights, $"Can not delete directory {dir.Id}, because user does not have access rights");
            }
        }

        var userTask = _taskRepository.Save(new UserTask()
        {
            Status = UserTaskStatus.Running,
            Type = UserTaskType.DeleteDirectory,
            UserId = user.Id,
        });

        _singleRmqBus.Publish(new DeleteDirectoryMessage()
        {
            DirectoryIds = directoryIds,
            Task = userTask,
            User = user,
            IsFullDelete = isFullDelete,
        });

        return userTask.Id;
    }

    public bool DeleteDirectory(long directoryId, User user,bool isFullDelete)
    {
        // A missing directory gives null here, which the overload below turns into false.
        var directory = _documentDirectoryRepository.GetByIds(new() { directoryId }).FirstOrDefault();
        return DeleteDirectory(directory, user, isFullDelete);
    }

    public bool DeleteDirectory(DocumentDirectory directory, User user,bool isFullDelete)
    {
        if (directory == null)
        {
            return false;
        }

        // The personal trash is looked up before the pattern check, so that lookup runs even for a
        // directory that is then refused.
        var trash = _directoryService.GetTrashDocumentDirectory(user);

        var useTrash = true;
        if (directory.PatternId != null)
        {
            throw new ApiException(ApiStatusCode.NotUseRights, $"Can not delete directory {directory.Id}, because directory has pattern Id");
        }

        // A directory whose parent is the personal trash or the global trash starts as a permanent
        // delete rather than a move to trash.
        if (directory.ParentId == trash.Id)
        {
            useTrash = false;
        }

        var globalTrash = _directoryService.GetFolderByType(user, DirectoryType.GlobalTrash);
        if (globalTrash?.Id == directory.ParentId)
        {
            useTrash = false;
        }

        //if currect folder in personal trush then move to Global trush
        if (trash.Id == directory.ParentId && globalTrash != null)
        {
            trash = globalTrash;
            useTrash = true;
            _entityVisibilityLossDetector.UnsubscribeNonSuperAdmins(EntityTypes.Directory, directory.Id);
        }

        // A full delete overrides every trash decision made above.
        if (isFullDelete)
        {
            useTrash = false;
        }

        _logger.LogInformation("Delete directoryId: {DirectoryId}; moveToTrash:{MoveToTrash}", directory.Id, useTrash);
        // The actual removal or move is done by the four-argument overload, and its result is
        // returned unchanged.
        if (!DeleteDirectory(directory, user, trash, useTrash))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Восстановить директорию из корзины
    /// </summary>
    /// <param name="ids">ид директорий</param>
    /// <param name="user">Пользователь</param>
    /// <param name="toDirectoryId">ид каталога, куда перемещаем</param>
    /// <returns>Ид задачи</returns>
    public long RestoreDirectory(long[] ids, User user, long? toDirectoryId, CopyRules rules)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));

        var taskId = 0L;
        var directories = _documentDirectoryRepository.GetByIds(ids.ToList());
        if (!directories.FastAny())
        {
            throw new ApiException(ApiStatusCode.NotFound, "Directories no found " + string.Join(",", ids));
        }

        // Without a target, each directory is moved on its own to its SourceParentId; reading
        // .Value throws InvalidOperationException when that is empty, and taskId ends up holding
        // the id from the last move.
        if (!toDirectoryId.HasValue)
        {
            foreach (var directory in directories)
            {
                //все документы уже хранят информацию куда их надо восстановить, если не заполнили информацию, то надо помочь и выдать ошибку пользователю
                taskId = MoveDirectory(new List<DocumentDirectory> { directory }, directory.SourceParentId.Value, user, rules);
            }
        }
        else
        {
            taskId = MoveDirectory(directories, toDirectoryId.Value, user, rules);
        }

        // The explicit target is loaded once here; otherwise each directory's source parent is
        // loaded inside the loop.
        DocumentDirectory toDirectory = null;
        if (toDirectoryId.HasValue)
        {
            toDirectory = _documentDirectoryRepository.GetByIds(new List<long> { toDirectoryId.Value }).FirstOrDefault();
        }
        var actionDatas = new List<UserActionData>();
        foreach (var directory in directories)
        {
            var toDirInner = toDirectory ?? _documentDirectoryRepository.GetByIds(new List<long> { directory.SourceParentId.Value }).FirstOrDefault();
            var actionData = new UserActionData()
            {
                Date = DateTime.UtcNow,
                Description = "Восстановление директории " + user.Login,
                EntityType = EntityTypes.Directory,
                EntityId = directory.Id,
                Type = UserActionType.RestoreDirectory,
                UserId = user.Id,
                CustomerId = user.CustomerId,
                Obj = new RestoreDirectoryUserActionJson
                {
                    ToDirectory = toDirInner,
                    Directory = directory,
                    TaskId = taskId,
                    Context = user?.ApiContext
                }
            };
            actionDatas.Add(actionData);
            // Each restored directory gets two records: the main one on the directory and an
            // additional copy on the directory it was restored into.
            var newActionData = actionData.Clone();
            newActionData.EntityType = EntityTypes.Directory;
            newActionData.EntityId = toDirInner.Id;
            newActionData.IsAdditional = true;
            actionDatas.Add(newActionData);
        }
        _userActionService.Save(actionDatas);
        return taskId;
    }

    public bool CheckDirectoryConflict(List<long> ids, long toDirectoryId, User user)
    {
        // Write access to the target is checked first, then write access to each source directory;
        // the method returns true at the first name clash, so checks for the remaining directories
        // are not run.
        _directoryService.CheckRightsToDirectory(toDirectoryId, user, AccessType.Write);

        var directories = _documentDirectoryRepository.GetByIds(ids);
        foreach (var directory in directories)
        {
            // Null entries from the repository are skipped, not treated as a conflict.
            if (directory != null)
            {
                _directoryService.CheckRightsToDirectory(directory, user, AccessType.Write, null);
                var same = _directoryService.GetExists(toDirectoryId, directory.Name);
                if (same != null)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Переместить в указанный каталог
    /// </summary>
    /// <param name="ids">ид каталогов</param>
    /// <param name="toDirectoryId">ид каталога, куда перемещаем</param>
    /// <param name="user">Текущий пользователь</param>
    /// <param name="rule">Правило для поведения при конфликте имен</param>
    public long MoveDirectory(List<long> ids, long toDirectoryId, User user, CopyRules rule)
    {
        // The target is fetched in the same repository call as the moved directories and then
        // separated out; if the target id is also in ids, it is dropped from the list to move.
        var submittecDirIdList = new List<long>();
        submittecDirIdList.AddRange(ids);
        submittecDirIdList.Add(toDirectoryId);
        var dirs = _documentDirectoryRepository.GetByIds(submittecDirIdList);
        var toDir = dirs.FirstOrDefault(x => x.Id == toDirectoryId);
        if (toDir == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Not found to move directory by Id {toDirectoryId}");
        dirs = dirs.Where(x => x.Id != toDirectoryId).ToList();
        if (!dirs.FastAny())
            throw new ApiException(ApiStatusCode.NotFound, "Directories no found " + string.Join(",", ids));

        // The copy/move check runs on the loaded directories before any history is built.
        _directoryService.CheckCanCopyOrMove(dirs);

        var parentDirIds = dirs.Where(x => x.ParentId != null).Select(x => x.ParentId.Value).ToList();
        var parentDirs = _documentDirectoryRepository.GetByIds(parentDirIds).ToDictionary(x => x.Id);

        var actionDatas = new List<UserActionData>();
        foreach (var directory in dirs)
        {
            // The parent lookup uses the dictionary indexer, so it relies on every parent id
            // having been returned by the repository call above.
            var parentDir = directory.ParentId.HasValue ? parentDirs[directory.ParentId.Value] : null;

            var userActionBase = new UserActionData
            {
                Date = DateTime.UtcNow,
                EntityType = EntityTypes.Directory,
                EntityId = directory.Id,
                Type = UserActionType.MoveDirectory,
                UserId = user?.Id ?? -1,
                CustomerId = directory.CustomerId,
            };
            var userActionData = new DirectoryUserActionJson
            {
                Context = user?.ApiContext,
                Name = directory.Name,
                DirectoryId = directory.Id,
                ParentId = parentDir?.Id,
                ParentName = parentDir?.Name,
                ToDirectoryId = toDir.Id,
                ToDirectoryName = toDir.Name,
                OldValue = _createPathService.GetPath(directory.Id),
                NewValue = _createPathService.GetPath(toDirectoryId),
            };
            userActionBase.Obj = userActionData;
            actionDatas.Add(userActionBase);

            // Besides the main record, additional copies go on the old parent (if any) and on the
            // target, so the move shows up in the history of all three directories.
            if (directory.ParentId != null)
            {
                var additionalAction = userActionBase.Clone();
                additionalAction.EntityId = directory.ParentId.Value;
                additionalAction.IsAdditional = true;
                actionDatas.Add(additionalAction);
            }

            var additionalAtionToDir = userActionBase.Clone();
            additionalAtionToDir.EntityId = toDirectoryId;
            additionalAtionToDir.IsAdditional = true;
            actionDatas.Add(additionalAtionToDir);
        }

        // History records are saved only after the move call returns, so nothing is saved if it
        // throws.
        var moveId = MoveDirectory(dirs, toDirectoryId, user, rule);
        if (actionDatas.FastAny())
        {
            _userActionService.Save(actionDatas);
        }

        return moveId;
    }
}

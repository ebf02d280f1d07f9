/*
 * Moves, clears and deletes document directories, and checks a user's rights to single documents,
 * as part of the document service. A move is checked up front and then queued: the checked
 * directory ids go into one MoveDirectoryMessage with a saved UserTask, and the task id is
 * returned. Deletion runs inline instead. It either re-parents the directory under a trash
 * directory, or removes every descendant and its documents, deepest-listed first. It then records
 * a user action and publishes size recalculation messages. ClearDirectory reuses DeleteDocument
 * and DeleteDirectory, so their rights checks and side effects apply to each item it clears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Favorites;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Reads;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.UserHiddenEntities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService : IDocumentService, IDisposable
{
    /// <summary>
    /// Returns the id of the task that tracks the queued move; when no directory passes the checks,
    /// the task is neither saved nor published.
    /// </summary>
    private long MoveDirectory(List<DocumentDirectory> directories, long toDirectoryId, User user, CopyRules rule)
    {
        var task = new UserTask
        {
            UserId = user.Id,
            Type = UserTaskType.MoveDirectory,
        };
        // Parents are fetched in one batch so the rights loop below can look each one up by id.
        var parents = directories
            .Where(x => x.ParentId.HasValue)
            .Select(x => x.ParentId!.Value)
            .ToList();
        var parentsDictionary = _documentDirectoryRepository
            .GetByIds(parents)
            .ToDictionary(x => x.Id);
        // The write right on the target is skipped when the source parent is of type MyDocument or
        // the user is an admin of the directory's customer; a root directory (no ParentId) always
        // triggers the check.
        foreach (var directory in directories)
        {
            if (directory.ParentId.HasValue)
            {
                if (parentsDictionary[directory.ParentId.Value].Type == DirectoryType.MyDocument ||
                    IsAdmin(user, directory.CustomerId))
                {
                    continue;
                }
            }

            _directoryService.CheckRightsToDirectory(toDirectoryId, user, AccessType.Write);
        }

        // Must run after the rights loop: the target may be swapped for the restore directory, and
        // the message carries the swapped id.
        toDirectoryId = ChangeRestoreDirectory(toDirectoryId, user);

        var message = new MoveDirectoryMessage
        {
            Rule = rule,
            ToDirectoryId = toDirectoryId,
            User = user,
            Items = [],
            Task = task,
        };
        foreach (var directory in directories)
        {
            if (directory == null)
            {
                continue;
            }
            // Rejects moving a directory into itself or its own subtree, using the hierarchy
            // table's children of the source directory.
            if (_directoryHierarchyRepository.GetChildren(directory.Id).Contains(toDirectoryId))
            {
                throw new ApiException(ApiStatusCode.Conflict, $"Directory {toDirectoryId} child for {directory.Id}");
            }

            DocumentDirectory? parent = null;
            if (directory.ParentId.HasValue)
            {
                parent = _documentDirectoryRepository
                    .GetByIds([directory.ParentId.Value])
                    .FirstOrDefault();
            }
            // Write right on the source itself, checked against its freshly loaded parent; any
            // failure throws and aborts the whole batch before anything is published.
            _directoryService.CheckRightsToDirectory(directory, user, AccessType.Write, parent);
            message.Items.Add(directory.Id);
        }

        // The task row is saved before publishing so a consumer handling the message can find it
        // by task.Id.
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

    /// <summary>
    /// Redirects the target to the user's restore directory in three cases: it is the trash
    /// directory, it lies inside the trash, or the user lacks write on it and is not an admin of
    /// the trash's customer. Otherwise the target is returned unchanged.
    /// </summary>
    private long ChangeRestoreDirectory(long toDirectoryId, User user)
    {
        var trashDirectory = _directoryService.GetTrashDocumentDirectory(user);
        if (trashDirectory.Id == toDirectoryId ||
            _directoryService.IsChild(trashDirectory.Id, toDirectoryId) ||
            (!_directoryService.HasRightsToDirectory(toDirectoryId, user, AccessType.Write) && !IsAdmin(user, trashDirectory.CustomerId)))
        {
            toDirectoryId = _directoryService.GetDirectory(DirectoryType.RestoreDirectory, user).Id;
        }

        return toDirectoryId;
    }

    /// <summary>
    /// A null id is a no-op. Documents are deleted in pages of 100, then child directories without
    /// a PatternId are deleted permanently (moveToTrash false); children with a PatternId are kept.
    /// </summary>
    public void ClearDirectory(long? id, User user)
    {
        if (!id.HasValue)
        {
            return;
        }

        var directories = _documentDirectoryRepository.GetByIds([id.Value]);
        foreach (var directory in directories)
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Clear directoryId: {DirectoryId}", directory.Id);
            }

            var docRequest = new GetDocument
            {
                DirectoryId = directory.Id,
                Size = 100,
            };
            var documents = _documentRepository.GetDocuments(docRequest).Result.ToList();
            // The same request is re-run each round because deleted documents drop out of the
            // result. A page smaller than Size means nothing is left: 100 returned queries again,
            // 37 returned ends the loop.
            while (documents.Count > 0)
            {
                var ids = documents.Select(x => x.Id).ToArray();
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Delete documents in directory {DirectoryId}; {Join}", directory.Id, string.Join(",", ids));
                }
                DeleteDocument(ids, user, false);
                if (docRequest.Size == documents.Count)
                {
                    documents = _documentRepository.GetDocuments(docRequest).Result.ToList();
                }
                else
                {
                    documents.Clear();
                }
            }

            var childrenDirectories = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory
            {
                OnlyChildren = true,
                User = user,
                Ids = [directory.Id],
            });
            foreach (var childrenDirectory in childrenDirectories)
            {
                if (childrenDirectory.PatternId == null)
                {
                    DeleteDirectory(childrenDirectory.Id, user, false);
                }
            }
        }
    }

    public List<DocumentInfo> GetDocuments(List<long> ids)
    {
        return _documentRepository.GetShort(ids);
    }

    /// <summary>
    /// Despite the name, the id is a document id. Access is granted by, in order: ownership, the
    /// right on the containing directory, or an explicit document-level right. Otherwise it throws
    /// NotFound or NotAcceptable.
    /// </summary>
    public DocumentInfo CheckRightsToDirectory(long documentId, User user, AccessType accessType)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        if (ShouldBypassRightsCache(accessType))
        {
            // When ShouldBypassRightsCache allows it, the user is reloaded from the repository so
            // current rights are used; if the reload yields null, the passed user is kept.
            user = _userRepository.Get(user.Id) ?? user;
        }

        List<long> ids = [documentId];
        var documents = GetDocuments(ids);
        var doc = documents.FirstOrDefault();
        if (doc == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Document {documentId} not found");
        }

        if (doc.OwnerId == user.Id)
        {
            return doc;
        }

        if (_directoryService.HasRightsToDirectory(doc.DirectoryId, user, accessType))
        {
            return doc;
        }

        var checkRightsDirectories = _accessRightsService.HasRights(new CheckRightsRequest
        {
            Ids = ids,
            User = user,
            EntityType = EntityTypes.Document,
            Type = accessType,
            DoNotUserCache = ShouldBypassRightsCache(accessType),
        });

        if (checkRightsDirectories.FastAny())
        {
            return doc;
        }

        throw new ApiException(ApiStatusCode.NotAcceptable, $"User does not has rights to document {documentId}, {accessType}");
    }

    /// <summary>
    /// Finds a document id by name inside a directory, trying an exact match first and a
    /// case-insensitive one only when ignoreCase is set.
    /// </summary>
    public long? GetIdByName(long directoryId, string name, User user, bool ignoreCase = false)
    {
        ArgumentNullException.ThrowIfNull(user, nameof(user));
        long? dirId = null;
        DocumentDirectory? directory = null;
        // Any exception here, including a failed rights check or a missing directory, is rethrown
        // as AccessDeniedException with the original as inner exception.
        try
        {
            directory = _directoryService.GetLocalDir(directoryId);
            switch (directory.Type)
            {
                case DirectoryType.Trash:
                case DirectoryType.RestoreDirectory:
                case DirectoryType.TrashDirectory:
                case DirectoryType.PatternsDirectory:
                    // For trash, restore, trash-directory and patterns directories, the lookup
                    // goes through the directory tree with a Like filter. It returns the first
                    // document found and skips both the write-right check and the repository name
                    // lookup below.
                    dirId = _directoryService.GetDirectoryTree(new DocumentDirectoryRequest
                    {
                        Id = directoryId,
                        User = user,
                        Like = name,
                    }).FirstOrDefault()?.Documents?.FirstOrDefault()?.Id;
                    return dirId;
                default:
                    _directoryService.CheckRightsToDirectory(directory, user, AccessType.Write);
                    break;
            }
        }
        catch (Exception ex)
        {
            throw new AccessDeniedException($"user {user.Id} does not have access right to directory {directoryId}", ex);
        }

        if (directory == null)
        {
            throw new AccessDeniedException($"user {user.Id} does not have access right to directory {directoryId}");
        }

        var result = _documentRepository.GetIdByName(directoryId, name);
        if (!result.HasValue && ignoreCase)
        {
            result = _documentRepository.GetIdByNameIgnoreCase(directoryId, name);
        }

        return result;
    }


    public List<DocumentInfo> GetUserReads(long userId, IEnumerable<long> ids)
    {
        return _documentRepository.GetUserReads(userId, ids);
    }

    /// <summary>
    /// Returns false without changing anything when the user lacks delete rights on the directory.
    /// The parent is loaded so the rights check can take it into account.
    /// </summary>
    private bool DeleteDirectory(DocumentDirectory directory, User user, DocumentDirectory directoryTrash, bool moveToTrash)
    {
        DocumentDirectory? parentDirectory = null;
        if (directory.ParentId.HasValue)
        {
            parentDirectory = _documentDirectoryRepository
                .GetByIds([directory.ParentId.Value])
                .FirstOrDefault();
        }

        if (!_directoryService.HasRightsToDirectory(directory, user, AccessType.Delete, parentDirectory))
        {
            _logger.LogError("User {UserId} doesn't have rights to directory {DirectoryId}", user.Id, directory.Id);
            return false;
        }

        // Captured before the trash branch overwrites ParentId, so the old parent still gets its
        // size recalculated.
        var originalParentId = directory.ParentId;

        if (moveToTrash)
        {
            // Links and share state are kept on a move to trash (deleteExternalLinks false);
            // access rights, favorites, reads, retention settings and hidden marks are still
            // removed.
            DeleteDirLinked(directory, user, deleteExternalLinks: false);
            _directoryService.AddHierarchy(directoryTrash.Id, directory.Id);
            directory.ParentId = directoryTrash.Id;
            // SourceOwnerId keeps the first owner across repeated moves; ownership then passes to
            // the deleting user.
            directory.SourceOwnerId ??= directory.OwnerId;
            directory.OwnerId = user.Id;
            // The hash gets a UtcNow tick prefix only once: "abc" becomes "<ticks>_abc", and any
            // hash already containing '_' stays as is.
            if (!directory.Hash.Contains('_'))
            {
                var originalHash = directory.Hash;
                directory.Hash = $"{DateTime.UtcNow.Ticks}_{originalHash}";
            }

            directory.HasRights = false;
            _directoryService.Save(directory);
            // The directory's own hierarchy rows were replaced via AddHierarchy and the new
            // ParentId, so the rows of its subtree are rebuilt to match.
            _directoryService.RebuildSubtreeHierarchy(directory.Id);
            TouchTrashDirectory(directoryTrash.Id);
        }
        else
        {
            // Descendants go first and the directory itself last. Its own id is skipped in the
            // loop in case the descendant list contains it.
            var descendants = GetDescendantsForDelete(directory);
            foreach (var descendant in descendants)
            {
                if (descendant.Id == directory.Id)
                {
                    continue;
                }

                DeleteDirWithDocs(descendant, user);
            }

            DeleteDirWithDocs(directory, user);
        }

        SaveDeleteDirectoryAction(directory, user, directoryTrash, moveToTrash, parentDirectory);

        var directoriesForRecalc = new HashSet<long>();
        if (originalParentId.HasValue)
        {
            directoriesForRecalc.Add(originalParentId.Value);
        }

        if (moveToTrash)
        {
            directoriesForRecalc.Add(directoryTrash.Id);
        }

        // Recalculation failures are only logged, so the delete already done is still reported as
        // successful.
        try
        {
            // When the trash directory is of type MyDocument, metrics are recalculated for every
            // owner of a document in the moved subtree.
            if (moveToTrash && directoryTrash.Type == DirectoryType.MyDocument)
            {
                var ownerIds = _documentRepository.GetOwnerIdsInSubtree(directory.Id);
                foreach (var ownerId in ownerIds)
                {
                    RecalcUserMetrics(ownerId);
                }
            }
            foreach (var dirId in directoriesForRecalc)
            {
                _singleRmqBus.Publish(new RecalcDirectorySizeMessage { DirectoryId = dirId });
            }
        }
        catch (Exception recalcEx)
        {
            _logger.LogError(recalcEx,
                "Ошибка публикации пересчета размера директорий при удалении папки. DirectoryId: {DirectoryId}; OriginalParentId: {OriginalParentId}; MoveToTrash: {MoveToTrash}",
                directory.Id, originalParentId, moveToTrash);
        }

        return true;
    }

    /// <summary>
    /// On a move to trash, directory.ParentId already holds the trash id here, so the recorded
    /// ParentId is the trash directory, while ParentName comes from the original parent passed in.
    /// </summary>
    private void SaveDeleteDirectoryAction(DocumentDirectory directory, User user, DocumentDirectory directoryTrash, bool moveToTrash, DocumentDirectory? parentDirectory)
    {
        var parentId = directory.ParentId;
        var type = UserActionType.DeleteDirectory;
        if (moveToTrash)
        {
            // A trash directory of type Trash logs a DeleteDirectory action; any other trash type
            // logs a MoveDirectory action.
            type = directoryTrash.Type == DirectoryType.Trash
                ? UserActionType.DeleteDirectory
                : UserActionType.MoveDirectory;
        }
        var action = new UserActionData
        {
            Date = DateTime.UtcNow,
            EntityType = EntityTypes.Directory,
            Type = type,
            EntityId = directory.Id,
            UserId = user.Id,
            CustomerId = user.CustomerId,
            Obj = new DirectoryUserActionJson
            {
                DirectoryId = directory.Id,
                Name = directory.Name,
                ParentId = directory.ParentId ?? 0,
                ParentName = parentDirectory?.Name ?? string.Empty,
                Context = user.ApiContext,
            },
        };

        var actions = new List<UserActionData>(2) { action };
        // For a MyDocument directory, a second action marked IsAdditional is stored against the
        // parent id as well.
        if (directory.Type == DirectoryType.MyDocument)
        {
            var additional = action.Clone();
            additional.EntityId = parentId;
            additional.IsAdditional = true;
            actions.Add(additional);
        }

        _userActionService.Save(actions);
    }

    /// <summary>
    /// Descendants come by ParentId, and the result is ordered so the last-listed ones are deleted
    /// first. Hierarchy-table children missing from that set are not deleted; their hierarchy is
    /// rebuilt instead.
    /// </summary>
    private List<DocumentDirectory> GetDescendantsForDelete(DocumentDirectory directory)
    {
        var descendants = _documentDirectoryRepository.GetAllDescendants(directory.Id);
        var descendantIds = descendants.Select(x => x.Id).ToHashSet();
        var stale = _directoryHierarchyRepository.GetChildren(directory.Id)
            .Where(id => id != directory.Id && !descendantIds.Contains(id))
            .Distinct()
            .ToList();
        if (stale.Count > 0)
        {
            _logger.LogWarning(
                "Delete directory {DirectoryId}: hierarchy lists directories {StaleIds} that are not nested by ParentId — they are kept, hierarchy is rebuilt",
                directory.Id, string.Join(",", stale));
            // Each rebuild failure is logged and the loop continues, so one broken subtree does
            // not stop the delete.
            foreach (var staleDirId in stale)
            {
                try
                {
                    _directoryService.RebuildSubtreeHierarchy(staleDirId);
                }
                catch (Exception rebuildEx)
                {
                    _logger.LogError(rebuildEx, "Rebuild hierarchy {DirectoryId} failed", staleDirId);
                }
            }
        }
        if (descendantIds.Count == 0)
        {
            return [];
        }

        // The depth rank is the position in the GetAllDescendants list. For [A, B, C] the ranks
        // are 0, 1 and 2, giving the order C, B, A; an id missing from the map gets int.MaxValue
        // and goes first.
        var depth = descendants
            .Select((x, index) => new { x.Id, Depth = index })
            .ToDictionary(x => x.Id, x => x.Depth);

        return _documentDirectoryRepository.GetByIds(descendantIds.ToList())
            .OrderByDescending(x => depth.TryGetValue(x.Id, out var value) ? value : int.MaxValue)
            .ToList();
    }

    /// <summary>
    /// Linked data and documents are removed first, then the directory row, its hierarchy rows and
    /// its subscription entries. Documents are deleted with the flag set to true, unlike the false
    /// used by ClearDirectory.
    /// </summary>
    private void DeleteDirWithDocs(DocumentDirectory directory, User user)
    {
        DeleteDirLinked(directory, user);
        var documentIds = _documentRepository.GetShort(directory.Id).Select(x => x.Id).ToArray();
        DeleteDocument(documentIds, user, true);
        _documentDirectoryRepository.Delete(directory.Id, user.Id);
        _directoryHierarchyRepository.Remove(directory.Id);
        _subscribedEntitiesRepository.DeleteEntitiesFromAllSubscriptions([directory.Id], EntityTypes.Directory);
    }

    private void DeleteDirLinked(DocumentDirectory directory, User user, bool deleteExternalLinks = true)
    {
        List<long> directoryIds = [directory.Id];
        _accessRightsService.DeleteEntityAccessRights(EntityTypes.Directory, directoryIds);
        _favoriteRepository.Remove(directoryIds, EntityTypes.Directory);
        if (deleteExternalLinks)
        {
            _linkItemRepository.DeleteLink(directoryIds.ToArray(), EntityTypes.Directory);
        }

        _userReadRepository.Remove(directory.Id, EntityTypes.Directory);
        _directoriesRetentionPeriodSettingsRepository.DeleteAllRetentionPeriodSettingsByDirectory(directory.Id);
        // The has-rights flag is cleared on the whole subtree plus the directory itself, since its
        // entity access rights were just deleted.
        var hashDirectories = _documentDirectoryRepository
            .GetAllDescendants(directory.Id)
            .Select(x => x.Id)
            .ToList();
        hashDirectories.Add(directory.Id);
        _documentDirectoryRepository.UnMarkAsHasRights(hashDirectories);

        if (deleteExternalLinks)
        {
            _directoryService.SetHasShare(directoryIds, false);
        }

        _userHiddenEntitiesRepository.Remove(EntityTypes.Directory, directory.Id, user.Id);
    }
}

/*
 * Revokes sharing of documents and directories, checks upload permissions and stores uploaded
 * files as new or existing documents. UnShareEntity revokes user and role grants and then calls
 * PublishDocumentAccessChanges. That method sends one bus message per user and document that has
 * lost Upload rights, so open editing sessions can react. Upload first picks the target directory
 * and decides whether the file replaces, copies or adds a document, and CheckUploadRights gates
 * those paths. Both public write paths record user actions in pairs: one for the entity and one
 * flagged IsAdditional for its parent directory.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common;
using Storage.Server.Common.Configurations;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Files.Inputs;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.BackgroundTasks;
using Storage.Server.Dal.EntityRemarks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.NotificationSettings;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.UserHiddenEntities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Files;
using Storage.Server.Services.Files.Entities;
using Storage.Server.Services.Impl.Mappings;
using Storage.Server.Services.StorageEvents;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Services.Impl.Documents;

public sealed partial class DocumentService : IDocumentService
{
    public void UnShareEntity(ShareEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        List<long> ids = request.Ids;
        List<long> userIds = request.UserIds;
        // Expands the requested roles into their member users, so the later notification also
        // reaches people who lost access only through a role.
        List<long> affectedUserIds = GetAffectedUserIds(request.UserIds, request.RoleIds);

        List<UserActionEntity>? rolesNames = null;
        List<UserActionEntity>? usersNames = null;


        // CheckRights runs before GetRecursive, and everything after this point, including
        // revocation, messages and action records, works on the list GetRecursive returns rather
        // than on request.Ids.
        CheckRights(request);
        ids = GetRecursive(request, ids);
        if (userIds.FastAny())
        {
            // Duplicates are removed only for the name lookup; the revoke calls below still
            // receive the raw userIds list.
            var usersDistinct = userIds.Distinct().ToList();
            usersNames = _userRepository.GetByIds(usersDistinct)
                .Select(x => new UserActionEntity(EntityTypes.User) { Id = x.Id, Name = x.Contact.GetFullName() })
                .ToList();


            foreach (var id in ids)
            {
                _accessRightsService.RevokeUserAccessToEntity(userIds, request.EntityType, id);
            }
        }

        if (request.RoleIds.FastAny())
        {
            rolesNames = _roleRepository.Get(request.RoleIds)
                .Select(x => new UserActionEntity(EntityTypes.Role) { Id = x.Id, Name = x.Name })
                .ToList();
            foreach (var id in ids)
            {
                _accessRightsService.RevokeRoleAccessToEntity(request.RoleIds, request.EntityType, id);
            }
        }

        // The correlation id comes from the current trace when there is one, so every message
        // published for this call can be matched to the same request.
        PublishDocumentAccessChanges(
            request.EntityType,
            ids,
            affectedUserIds,
            DocumentAccessChangeType.Revoked,
            CreateAccessChangeCorrelationId());

        List<UserActionData> actions = [];
        User? user = request.User;

        Dictionary<long, UserActionEntity>? entities = null;
        UserActionType actionType = UserActionType.None;
        Dictionary<long, long?> parentIds = new(0);
        // Only Document and Directory fill entities and parentIds. A document's parent is its
        // DirectoryId, and a directory's parent is its nullable ParentId.
        switch (request.EntityType)
        {
            case EntityTypes.Document:
                actionType = UserActionType.DocumentShared;
                List<DocumentInfo> docs = _documentRepository.GetShort(ids);
                entities = docs.Select(
                    x => new UserActionEntity(request.EntityType)
                    {
                        Id = x.Id, Name = x.Name
                    }).ToDictionary(x => x.Id);
                parentIds = docs.Select(x => new
                {
                    x.Id, ParentId = x.DirectoryId
                }).ToDictionary(x => x.Id, x => (long?)x.ParentId);
                break;
            case EntityTypes.Directory:
                actionType = UserActionType.DirectoryShared;
                List<DocumentDirectory> directories = _documentDirectoryRepository.Get(ids);
                entities = directories.Select(
                    x => new UserActionEntity(request.EntityType)
                    {
                        Id = x.Id, Name = x.Name
                    }).ToDictionary(x => x.Id);
                parentIds = directories.Select(x => new
                {
                    x.Id, x.ParentId
                }).ToDictionary(x => x.Id, x => x.ParentId);
                break;
        }


        // Every id must have been loaded into entities by the switch above, otherwise the indexer
        // throws before any action is saved.
        foreach (var id in ids)
        {
            UserActionData userActionData = new UserActionData
            {
                UserId = user.Id,
                Type = actionType,

                EntityType = request.EntityType,
                EntityId = id,

                Date = DateTime.UtcNow,
                CustomerId = user.CustomerId,
                Obj = new EntityShareUserActionJson
                {
                    Context = request.ApiContext,
                    Entities = [entities[id]],
                    Roles = rolesNames,
                    Users = usersNames,
                }
            };
            actions.Add(userActionData);

            // The parent directory also gets a copy of the record, flagged IsAdditional, so the
            // change shows up in that directory's history. Root directories with a null ParentId
            // get no copy.
            if (parentIds.TryGetValue(id, out var parentId) && parentId.HasValue)
            {
                var parentAction = userActionData.Clone();
                parentAction.EntityType = EntityTypes.Directory;
                parentAction.EntityId = parentId.Value;
                parentAction.IsAdditional = true;
                actions.Add(parentAction);
            }
        }

        _userActionService.Save(actions);

        // When the requesting user keeps no access of any type to these entities, the has-rights
        // flag is cleared and the user's hidden-entity entries for them are removed.
        if (!_accessRightsService.GetRights(ids, user, request.EntityType, AccessType.Any).FastAny())
        {
            switch (request.EntityType)
            {
                case EntityTypes.Document:
                    _documentRepository.MarkHasRights(ids, false);
                    break;
                case EntityTypes.Directory:
                    _documentDirectoryRepository.UnMarkAsHasRights(ids);
                    break;
            }

            foreach (var id in ids)
            {
                _userHiddenEntitiesRepository.Remove(request.EntityType, id, user.Id);
            }
        }
    }

    /// <summary>
    /// Null inputs count as empty. Ids of zero or below are dropped both before and after role
    /// expansion. Example: users [5, 0, 5] and role [2] with members [5, 7] give [5, 7].
    /// </summary>
    private List<long> GetAffectedUserIds(IEnumerable<long>? userIds, IEnumerable<long>? roleIds)
    {
        List<long> affectedUserIds = userIds?
            .Where(x => x > 0)
            .ToList() ?? [];

        List<long>? affectedRoleIds = roleIds?
            .Where(x => x > 0)
            .Distinct()
            .ToList();

        if (affectedRoleIds.FastAny())
        {
            affectedUserIds.AddRange(_roleRepository.GetUserIds(affectedRoleIds));
        }

        return affectedUserIds
            .Where(x => x > 0)
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Only documents are notified about. For a directory, the documents that GetShort returns for
    /// it are used. Nothing happens for other entity types, for empty inputs, or when the
    /// directories hold no documents.
    /// </summary>
    private void PublishDocumentAccessChanges(
        EntityTypes entityType,
        IReadOnlyCollection<long> entityIds,
        IReadOnlyCollection<long> userIds,
        DocumentAccessChangeType changeType,
        string correlationId)
    {
        if (
            entityType is not EntityTypes.Document and not EntityTypes.Directory
            || !entityIds.FastAny()
            || !userIds.FastAny())
        {
            return;
        }

        List<long> accessChangedDocumentIds = GetAccessChangedDocumentIds(entityType, entityIds);
        if (!accessChangedDocumentIds.FastAny())
        {
            return;
        }

        // Users that the repository cannot resolve are dropped, so unknown ids simply get no
        // message.
        List<User> users = _userRepository.GetByIds(userIds.ToList())
            .Where(x => x != null)
            .ToList();

        // Callers normally pass an id already; this fallback keeps the message from going out with
        // a blank correlation id.
        if (string.IsNullOrWhiteSpace(correlationId))
        {
            correlationId = CreateAccessChangeCorrelationId();
        }

        foreach (User user in users)
        {
            // A user who still holds Upload rights on a document, for example through another role
            // or a parent directory, gets no message for it, because their session is still
            // allowed.
            var documentIdsWithRights = HasRightsToDocuments(user, AccessType.Upload, accessChangedDocumentIds).ToHashSet();
            foreach (long documentId in accessChangedDocumentIds)
            {
                if (documentIdsWithRights.Contains(documentId))
                {
                    continue;
                }

                var message = new DocumentAccessChangedMessage
                {
                    DocumentId = documentId,
                    UserId = user.Id,
                    ChangeType = changeType,
                    CorrelationId = correlationId!,
                };

                // A failed publish is logged and swallowed. The loop then continues with the
                // remaining documents and users, and the calling operation is not rolled back.
                try
                {
                    _logger.LogInformation(
                        "Публикация события прерывания редакторской сессии. DocumentId={DocumentId}; UserId={UserId}; ChangeType={ChangeType}; CorrelationId={CorrelationId}",
                        documentId,
                        user.Id,
                        changeType,
                        correlationId);
                    _singleRmqBus.Publish(message);
                }
                catch (Exception ex)
                {
                    _logger.LogError(
                        ex,
                        "Ошибка публикации события прерывания редакторской сессии. DocumentId={DocumentId}; UserId={UserId}; ChangeType={ChangeType}; CorrelationId={CorrelationId}",
                        documentId,
                        user.Id,
                        changeType,
                        correlationId);
                }
            }
        }
    }

    /// <summary>
    /// Both sources give 32 lowercase hex digits: an Activity TraceId string, or a GUID in the "N"
    /// format, which has no hyphens or braces.
    /// </summary>
    private static string CreateAccessChangeCorrelationId()
    {
        string? traceId = System.Diagnostics.Activity.Current?.TraceId.ToString();
        if (!string.IsNullOrWhiteSpace(traceId))
        {
            return traceId;
        }

        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Returns positive distinct ids unchanged for documents. For directories it gathers the
    /// documents of each positive distinct directory id and removes duplicates across directories.
    /// </summary>
    private List<long> GetAccessChangedDocumentIds(EntityTypes entityType, IReadOnlyCollection<long> entityIds)
    {
        if (entityType == EntityTypes.Document)
        {
            return entityIds
                .Where(x => x > 0)
                .Distinct()
                .ToList();
        }

        List<long> documentIds = new();
        foreach (long directoryId in entityIds.Where(x => x > 0).Distinct())
        {
            documentIds.AddRange(_documentRepository.GetShort(directoryId).Select(x => x.Id));
        }

        return documentIds
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Both share queries delegate to the access rights service and differ only in the entity type
    /// they pass.
    /// </summary>
    public AccessRightResponse GetDirectoryShares(User user)
    {
        return _accessRightsService.GetShared(user, EntityTypes.Directory);
    }

    public AccessRightResponse GetShares(User user)
    {
        return _accessRightsService.GetShared(user, EntityTypes.Document);
    }


    /// <summary>
    /// Returns true or throws an ApiException and never returns false, so callers may use it as a
    /// guard. The directory must first be in the available set (status 51006). An anonymous caller
    /// with a link is judged only by the link. A user needs Upload or CreateOnlyText on the
    /// directory, and a link is used as a fallback.
    /// </summary>
    public bool CheckUploadRights(long directoryId, User? user, LinkItem? link)
    {
        if (!_directoryService.GetAvailableDirectoryIds([directoryId]).Contains(directoryId))
        {
            throw new ApiException(
                ApiStatusCode.NotAcceptable,
                fileStorageStatusCode: 51006,
                "NoRights");
        }

        if (user == null && link != null)
        {
            if (CheckRightsByLink(directoryId, link))
            {
                return true;
            }

            throw new ApiException(ApiStatusCode.NotAcceptable,
                $"Please check your access rights for directory {directoryId}; Uid:{link.Uid}");
        }

        if (_directoryService.HasRightsToDirectory(
                directoryId,
                user,
                AccessType.Upload)
            || _directoryService.HasRightsToDirectory(
                directoryId,
                user,
                AccessType.CreateOnlyText))
        {
            return true;
        }

        if (link != null && CheckRightsByLink(directoryId, link))
        {
            return true;
        }

        throw new ApiException(ApiStatusCode.NotAcceptable,
            $"Please check your access rights for directory {directoryId}");
    }

    /// <summary>
    /// Applies the same availability check as the first step of CheckUploadRights. Upload calls it
    /// after SaveFile, so a failure here leaves a stored file that the catch block in Upload
    /// deletes.
    /// </summary>
    private void EnsureMyDocumentsPermission(long directoryId)
    {
        if (!_directoryService.GetAvailableDirectoryIds([directoryId]).Contains(directoryId))
        {
            throw new ApiException(
                ApiStatusCode.NotAcceptable,
                fileStorageStatusCode: 51006,
                "NoRights");
        }
    }

    /// <summary>
    /// For a document link only the linked document's rights count, and directoryId must be that
    /// document's directory. Link types other than Document and Directory always yield false.
    /// </summary>
    private bool CheckRightsByLink(long directoryId, LinkItem link)
    {
        switch (link.EntityType)
        {
            case EntityTypes.Document:
                var doc = GetDocuments([link.EntityId]).FirstOrDefault();
                // If the linked document does not exist, doc is null and the lifted comparison
                // with directoryId is false, so the link grants nothing.
                if (doc?.DirectoryId == directoryId &&
                    (HasRightDocument(link, doc, AccessType.Upload) ||
                     HasRightDocument(link, doc, AccessType.CreateOnlyText)))
                {
                    return true;
                }

                break;
            case EntityTypes.Directory:
                if (_directoryService.HasRightToDirectory(
                        link,
                        directoryId,
                        AccessType.Upload)
                    || _directoryService.HasRightToDirectory(
                        link,
                        directoryId,
                        AccessType.CreateOnlyText))
                {
                    return true;
                }

                break;
        }

        return false;
    }

    public void Upload(UploadDocumentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        long directoryId = request.DirectoryId;
        User? user = request.User;
        long? documentId = request.DocumentId;

        // A document counts as shared as soon as any role or user id is supplied, otherwise it is
        // individual to the uploader.
        FileAccessModifier access = FileAccessModifier.Individual;
        long[] roleIds = request.RoleIds;
        long[] userIds = request.UserIds;
        if (roleIds.FastAny() || userIds.FastAny())
        {
            access = FileAccessModifier.Shared;
        }

        var directory = _directoryService.GetDirectory(directoryId);
        if (directory == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Directory not found {directoryId}");
        }

        // System directories such as baskets, mail folders, exchange and delayed notifications
        // never accept uploads.
        switch (directory.Type)
        {
            case DirectoryType.Exchange:
            case DirectoryType.RecycleBasket:
            case DirectoryType.ThrashBasket:
            case DirectoryType.Mail:
            case DirectoryType.MailExchange:
            case DirectoryType.MailRecieved:
            case DirectoryType.DelayedNotifications:
                throw new ApiException(
                    ApiStatusCode.BadRequest,
                    $"Can not upload document to directory type {directory.Type} id:{directoryId}");
        }

        FileEntity? file = null;
        DocumentInfo? addedDoc = null;
        DocumentInfo? exitstDoc = null;

        FileResult fileResult = request.File;
        // Without an explicit DocumentId, a document with the same file name in the target
        // directory is looked up. A match turns the upload into an update or copy of that document
        // instead of a new one.
        documentId ??= _documentRepository.GetIdByName(directoryId, fileResult.File.Name);
        try
        {
            DocumentDataModel? docModel = null;
            if (documentId != null)
            {
                var hasRight = false;
                if (user != null)
                {
                    // A direct Upload right on the document is tried first. Otherwise directory or
                    // link rights are checked on the existing document's directory, or on the
                    // requested one when the document is missing.
                    hasRight = HasRightsToDocuments(user, AccessType.Upload, [documentId.Value]).FastAny();
                }

                exitstDoc = _documentRepository.GetShort([documentId.Value]).FirstOrDefault();

                if (!hasRight && CheckUploadRights(exitstDoc?.DirectoryId ?? directoryId, user, request.AccessByLink))
                {
                    hasRight = true;
                }

                if (!hasRight)
                {
                    throw new ApiException(
                        ApiStatusCode.NotAcceptable,
                        $"Please check your access rights for directory {directoryId} or document {documentId}");
                }

                // Existence is checked only after the rights check, so a caller without rights
                // gets a rights error even for a missing document.
                if (exitstDoc == null)
                {
                    throw new ApiException(ApiStatusCode.NotFound, $"Document not found {documentId}");
                }

                // From here on the existing document's own directory is the target, even if the
                // request named another directory.
                directoryId = exitstDoc.DirectoryId;

                // Force overwrites the stored file of the existing document. CopyAndReplace stores
                // a new document under a copy name in the same directory. Other rules add nothing
                // to Result and leave docModel null.
                switch (request.Rules)
                {
                    case CopyRules.Force:
                        SaveExists(fileResult, user, request.Device, exitstDoc, request.ApplyFileGroupValidation);
                        docModel = exitstDoc.Map();
                        docModel.AccessType = AccessType.Upload;
                        request.Result.Add(docModel);
                        break;
                    case CopyRules.CopyAndReplace:
                        fileResult.File.Name = GetCopyName(fileResult.File.Name, directoryId);
                        file = SaveFile(
                            fileResult,
                            access,
                            user,
                            request.Device,
                            directoryId,
                            request.ApplyFileGroupValidation);
                        EnsureMyDocumentsPermission(directoryId);
                        var res1 = SaveDocument(
                            file,
                            directoryId,
                            user,
                            request.Device,
                            roleIds,
                            userIds,
                            request.ApiContext?.Module ?? user?.ApiContext?.Module);
                        docModel = res1.Map();
                        docModel.AccessType = AccessType.Upload;
                        request.Result.Add(docModel);
                        break;
                }
            }
            else
            {
                CheckUploadRights(directoryId, user, request.AccessByLink);
                file = SaveFile(fileResult, access, user, request.Device, directoryId,
                    request.ApplyFileGroupValidation);
                EnsureMyDocumentsPermission(directoryId);
                addedDoc = SaveDocument(file, directoryId, user, request.Device, roleIds, userIds,
                    request.ApiContext?.Module ?? user?.ApiContext?.Module);
                docModel = addedDoc.Map();
                docModel.AccessType = AccessType.Upload;
                request.Result.Add(docModel);
            }

            // Documents in a User directory get Any access for the customer's User-type role,
            // granted on behalf of the directory owner. With Force the existing document's id is
            // used.
            if (directory.Type == DirectoryType.User && docModel != null)
            {
                Role? myRole = _roleService.GetByCustomerId(directory.CustomerId, RoleType.User)
                    .FirstOrDefault();
                if (myRole != null)
                {
                    _accessRightsService.AddRoles([docModel.Id], [myRole.Id], EntityTypes.Document,
                        AccessType.Any, directory.OwnerId);
                }
            }

            // Anonymous link uploads are recorded under the negated link id, so they cannot
            // collide with real user ids. Example: link Id 42 gives UserId -42. Without user and
            // link the value is -1.
            long userId = user?.Id ?? -1;
            if (user == null && request.AccessByLink != null)
            {
                userId = -request.AccessByLink.Id;
            }

            if (!request.SkipSaveAction)
            {
                List<UserActionData> actions = new(2);
                // EntityId is the existing document's id whenever one was found, including in the
                // CopyAndReplace case, and the new document's id otherwise.
                var actionTemplate = new UserActionData
                {
                    UserId = userId,
                    Type = UserActionType.DocumentUploaded,

                    EntityType = EntityTypes.Document,
                    EntityId = documentId ?? addedDoc?.Id,

                    CustomerId = user?.CustomerId,
                    Date = DateTime.UtcNow,
                    Obj = new UploadDocumentUserActionJson
                    {
                        Request = new
                        {
                            request.AccessByLink,
                            User = user,
                            request.Result,
                            request.RoleIds,
                            request.DocumentId,
                            request.DirectoryId,
                            request.Rules,
                            request.UserIds
                        },
                        FileId = file?.Id,
                        ExitstFileId = documentId,
                        Document = addedDoc ?? exitstDoc,
                        DirectoryId = request.DirectoryId,
                        DirectoryName = directory.Name,
                        Context = request.ApiContext
                    }
                };

                actions.Add(actionTemplate);
                // The directory copy uses request.DirectoryId, which can differ from the existing
                // document's directory chosen above.
                var directoryActionSnapshot = actionTemplate.Clone();
                directoryActionSnapshot.EntityType = EntityTypes.Directory;
                directoryActionSnapshot.EntityId = request.DirectoryId;
                directoryActionSnapshot.IsAdditional = true;
                actions.Add(directoryActionSnapshot);

                _userActionService.Save(actions);
            }
        }
        catch (Exception e)
        {
            // Only a file stored by SaveFile in this call is deleted. Force writes through
            // SaveExists and leaves file null, so nothing is removed for it. The bare throw keeps
            // the original stack trace.
            if (file != null)
            {
                DeleteUnlinkedCandidateFile(file.Id, e);
            }
            throw;
        }
    }
}

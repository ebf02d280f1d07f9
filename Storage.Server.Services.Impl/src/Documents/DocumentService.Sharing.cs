/*
 * Grants and revokes access to documents and directories for users and roles. ShareEntity and
 * UnShareEntity both run CheckRights first, which requires ShareManage rights and a
 * prohibiting-policy pass. They then change rights through the access-rights service, publish
 * access-change events, save audit user actions and update the entities' has-rights marks.
 * UnShareEntity can also expand directories to their children. ShareEntity sends RabbitMQ
 * messages, and its access-change event and final ShareAccessRightsMessage share one correlation
 * id. Private helpers also validate share requests, choose an internal or guest DLP action, read
 * DLP scan decisions and store pending shares as JSON.
 */
using System.Collections.Generic;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Messages;
using Microsoft.Extensions.Configuration;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Documents;
using Storage.Server.Dal.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.AccessRights;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Dlp;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests.ModuleRequests;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Dlp.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.UserHiddenEntities;
using Newtonsoft.Json;

namespace Storage.Server.Services.Impl.Documents;

/// <inheritdoc cref="IDocumentService" />
// ReSharper disable once ClassNeverInstantiated.Global
public sealed partial class DocumentService : IDocumentService, IDisposable
{
    /// <inheritdoc cref="IDocumentService.ShareEntity" />
    public void ShareEntity(ShareEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        CheckRights(request);
        var ids = request.Ids;
        var usersIds = request.UserIds?.ToList();
        // The affected users are computed from the request as given, before the deduplication and
        // already-granted pruning below change the principal lists.
        var affectedUserIds = GetAffectedUserIds(request.UserIds, request.RoleIds);
        var accessType = request.Type;
        var user = request.User;
        var accessChangeCorrelationId = CreateAccessChangeCorrelationId();

        //проверяем нет ли уже выдан доступ
        var alreadyExists = new List<Storage.Server.Services.AccessRights.AccessRight>();
        // Existing rights on every target id are loaded before anything is added, so the checks
        // below compare against the state before this call.
        foreach (var id in request.Ids)
        {
            alreadyExists.AddRange(_accessRightsService.GetRights(id, request.EntityType));
        }

        var rightsChanged = false;

        List<User> users = null;
        if (usersIds != null && usersIds.FastAny())
        {
            rightsChanged = true;
            // Duplicates are removed and the list is then replaced by the ids the repository
            // actually returned, so unknown users drop out. For example, [4, 4, 9] with user 9
            // missing becomes [4].
            usersIds = usersIds.Distinct().ToList();
            users = _userRepository.GetByIds(usersIds);
            usersIds = users.Select(x => x.Id).ToList();

            foreach (var userId in usersIds)
            {
                foreach (var id in request.Ids)
                {
                    if (alreadyExists.Any(IsEqualRights(id, accessType, AccessRightKind.User, userId)))
                    {
                        // Only request.UserIds is pruned here. AddUsers below still gets every
                        // resolved user. The pruned list drives the notify message, the audit user
                        // filter and the check before the audit block, so those cover only newly
                        // granted users.
                        request.UserIds.Remove(userId);
                    }
                }
            }

            // Rights are added for every combination of target id and resolved user with the
            // single access type from the request.
            _accessRightsService.AddUsers(ids, usersIds, request.EntityType, accessType, user.Id);
        }

        List<Role> roles = null;
        if (request.RoleIds.FastAny())
        {
            rightsChanged = true;
            // Only roles the repository returns are kept in roleIds. Unknown role ids stay in
            // request.RoleIds unless they are pruned below.
            roles = _roleRepository.Get(request.RoleIds);
            var roleIds = roles.Select(x => x.Id).ToList();

            foreach (var roleId in roleIds)
            {
                foreach (var id in request.Ids)
                {
                    if (alreadyExists.Any(IsEqualRights(id, accessType, AccessRightKind.Role, roleId)))
                    {
                        // This mirrors the user case: an already granted role leaves
                        // request.RoleIds, which is later reported in audit and in
                        // ShareAccessRightsMessage, while AddRoles still receives all resolved
                        // roles.
                        request.RoleIds.Remove(roleId);
                    }
                }
            }
            _accessRightsService.AddRoles(ids, roleIds, request.EntityType, accessType, user.Id);
        }

        // Access changes are published for a grant unless it is Full, which leaves every grantee
        // able to write. Revokes always publish.
        if (!accessType.HasRights(AccessType.Full))
        {
            PublishDocumentAccessChanges(
                request.EntityType,
                ids,
                affectedUserIds,
                DocumentAccessChangeType.GrantOrUpdate,
                accessChangeCorrelationId);
        }

        UserActionType? actionType = null;
        Dictionary<long, UserActionEntity> actionEntities = null;
        // The empty dictionary lets the parent lookup in the audit loop fall through when rights
        // did not change or the entity type is neither document nor directory.
        var parentIds = new Dictionary<long, long?>(0);
        
        if (rightsChanged)
        {
            // currentIds is deduplicated for the lookups, while the mark calls receive the raw
            // ids.
            var currentIds = ids.Distinct().ToList();
            switch (request.EntityType)
            {
                case EntityTypes.Document:
                    _documentRepository.MarkHasRights(ids, true);
                    actionType = UserActionType.EntityShare;
                    var documents = _documentRepository.GetShort(currentIds);
                    actionEntities = documents
                    .Select(x => new UserActionEntity(EntityTypes.Document)
                    {
                        Id = x.Id, Name = x.Name
                    })
                    .ToDictionary(x => x.Id);
                    // A document's parent for audit purposes is its DirectoryId, cast to a
                    // nullable type so it fits the same dictionary as directory parents.
                    parentIds = documents.Select(x => new { x.Id, ParentId = (long?)x.DirectoryId }).ToDictionary(x => x.Id, x => x.ParentId);
                    break;

                case EntityTypes.Directory:
                    _documentDirectoryRepository.MarkAsHasRights(ids);
                    actionType = UserActionType.EntityShareDirectory;
                    var directories = _documentDirectoryRepository.GetByIds(currentIds);
                    actionEntities = directories
                    .Select(x => new UserActionEntity(EntityTypes.Directory)
                    {
                        Id = x.Id, Name = x.Name
                    })
                    .ToDictionary(x => x.Id);
                    parentIds = directories.Select(x => new { x.Id, x.ParentId }).ToDictionary(x => x.Id, x => x.ParentId);
                    break;
            }
        }

        // The audit and notification run only if some principal is left after pruning, so
        // re-sharing exactly what already exists records nothing.
        if (request.RoleIds.FastAny() || request.UserIds.FastAny())
        {
            if (request.Notify)
            {
                _singleRmqBus.Publish(new ShareEntityMessage { Request = request });
            }

            var actions = new List<UserActionData>();
            foreach (var id in request.Ids)
            {
                var action = new UserActionData
                {
                    UserId = user.Id,
                    Type = actionType ?? 0,
                    EntityType = request.EntityType,
                    EntityId = id,
                    Date = DateTime.UtcNow,
                    Obj = new EntityShareUserActionJson
                    {
                        Roles = roles?.Where(x => request.RoleIds?.Contains(x.Id) ?? false)
                            .Select(x => new UserActionEntity(EntityTypes.Role)
                            {
                                Id = x.Id, Name = x.Name
                            })
                            .ToList(),
                        Users = users?.Where(x => request.UserIds?.Contains(x.Id) ?? false)
                            .Select(x => new UserActionEntity(EntityTypes.User)
                            {
                                Id = x.Id, Name = x.Contact.FullName
                            })
                            .ToList(),
                        Entities = actionEntities != null && actionEntities.TryGetValue(id, out var entity) ? new List<UserActionEntity>(1) { entity } : null,
                        NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>
                        {
                            {
                                UserActionJsonValueKeys.AccessType, new List<string> { request.Type.ToString() }
                            }
                        },
                        Context = request.ApiContext,
                    },
                    Description = $"Пользователь {user.Login} предоставил доступ для сущности" +
                                  $"{request.EntityType} идентификаторы {string.Join(",", request.Ids)}",
                    CustomerId = user.CustomerId,
                };
                actions.Add(action);

                // When the entity has a parent directory, a copy of the action is also filed
                // against that directory and flagged IsAdditional, so the share appears in the
                // parent's history too.
                if (parentIds.TryGetValue(id, out var parentId) && parentId.HasValue)
                {
                    var actionCopy = action.Clone();
                    actionCopy.EntityType = EntityTypes.Directory;
                    actionCopy.EntityId = parentId.Value;
                    actionCopy.IsAdditional = true;
                    actions.Add(actionCopy);
                }
            }

            _userActionService.Save(actions);
        }

        // This message is published on every call, even when nothing new was granted. UserIds
        // carries the resolved users, not the pruned request list.
        _singleRmqBus.Publish(new ShareAccessRightsMessage
        {
            User = user,
            Ids = request.Ids.ToList(),
            UserIds = usersIds,
            EntityType = request.EntityType,
            Type = accessType,
            RoleIds = request.RoleIds,
            Notify = request.Notify,
            Recursive = request.Recursive,
            CorrelationId = accessChangeCorrelationId,
        });
    }

    /// <summary>
    /// The match requires the same entity id, principal kind, principal id and exactly the same
    /// access type. A grant with a different access type does not count as existing, so it stays in
    /// the request lists.
    /// </summary>
    private static Func<Storage.Server.Services.AccessRights.AccessRight, bool> IsEqualRights(long id, AccessType type, AccessRightKind kind, long principalId)
    {
        return x => x.Id == id
            && x.Kind == kind
            && x.Type == type
            && x.PrincipalId == principalId;
    }

    /// <summary>
    /// Rejects with BadRequest a null request, a null or empty Ids list, or a request whose user
    /// and role lists are both null or empty. One non-empty principal list is enough.
    /// </summary>
    private static void ValidateShareRequest(ShareEntityRequest request)
    {
        if (request is null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Request can not be empty");
        }
        if (request.Ids == null || !request.Ids.FastAny())
        {
            throw new ApiException(ApiStatusCode.BadRequest, "Ids can not be empty");
        }
        if ((request.UserIds == null || !request.UserIds.FastAny()) &&
			(request.RoleIds == null || !request.RoleIds.FastAny()))
        {
            throw new ApiException(ApiStatusCode.BadRequest, "UserIds or RoleIds can not be empty");
        }
    }

    private static ShareEntityRequest BuildPendingShareRequest(long documentId, ShareEntityRequest sourceRequest)
    {
        // The principal lists are copied with ToList, so later pruning of the source request does
        // not change the stored copy. Ids is narrowed to the single document.
        return new ShareEntityRequest
        {
            Ids = new List<long> { documentId },
            User = sourceRequest.User,
            UserIds = sourceRequest.UserIds?.ToList(),
            EntityType = sourceRequest.EntityType,
            Type = sourceRequest.Type,
            RoleIds = sourceRequest.RoleIds?.ToList(),
            Notify = sourceRequest.Notify,
            ApiContext = sourceRequest.ApiContext,
            Recursive = sourceRequest.Recursive,
        };
    }

    private FileDlpAccessDecision GetDlpScanStatus(
        long? documentId,
        long fileId,
        long? directoryId,
        DlpScanActions action,
        Modules? module = null)
    {
        // Customer id is passed as null, so the customer used for the decision comes from the scan
        // request that CheckFileNeedScan builds.
        var scanRequest = CheckFileNeedScan(
            documentId: documentId,
            fileId: fileId,
            directoryId: directoryId,
            customerId: null,
            action: action,
            module: module);

        // A null decision from the DLP service is treated as allowed, which gives the caller a
        // non-null result in every case.
        var scanStatus = _fileDlpProcessingService.GetAccessDecision(
            scanRequest.FileId,
            scanRequest.CustomerId,
            action,
            scanRequest.DocumentId) ?? new FileDlpAccessDecision
            {
                IsAllowed = true,
            };

        // An active scan without its own message gets a default in-progress text, so callers
        // always have something to show.
        if (scanStatus.HasActiveScan && string.IsNullOrWhiteSpace(scanStatus.Message))
        {
            scanStatus.Message = "Идёт DLP/AV-проверка файла";
        }

        return scanStatus;
    }

    private DlpScanActions ResolveShareAction(ShareEntityRequest request)
    {
        // Returns ShareGuest when any target user belongs to a different customer than the
        // initiator. For example, an initiator of customer 5 sharing with users of customers 5 and
        // 7 gives ShareGuest. An initiator without a customer id, no target users or no user
        // repository gives ShareInternal.
        if (request != null && request.UserIds?.Count > 0 && _userRepository != null)
        {
            var targetUsers = _userRepository.GetByIds(request.UserIds);
            var initiatorCustomer = request.User?.CustomerId;
            if (targetUsers != null && targetUsers.Any(u => initiatorCustomer.HasValue && u.CustomerId != initiatorCustomer.Value))
            {
                return DlpScanActions.ShareGuest;
            }
        }

        return DlpScanActions.ShareInternal;
    }

    private void SavePendingShare(
        long documentId,
        long fileId,
        long? customerId,
        ShareEntityRequest request,
        DlpScanActions action)
    {
        // Without a pending-share repository, the pending share is silently not stored.
        if (_fileSharePendingRepository == null)
        {
            return;
        }

        // The stored JSON is a single-document copy of the request, so it can be replayed per
        // document later.
        var requestJson = JsonConvert.SerializeObject(BuildPendingShareRequest(documentId, request));
        // One timestamp serves as both creation and update time, so a new record reads as never
        // updated.
        var utcNow = DateTime.UtcNow;
        var pending = new FileSharePendingEntity
        {
            DocumentId = documentId,
            FileId = fileId,
            CustomerId = customerId,
            Action = action,
            PendingAction = FilePendingActionType.Share,
            UserId = request.User?.Id,
            RequestJson = requestJson,
            Status = FileSharePendingStatus.Pending,
            CreatedAtUtc = utcNow,
            UpdatedAtUtc = utcNow,
        };
        _fileSharePendingRepository.Insert(pending);
    }

    private List<long> GetRecursive(ShareEntityRequest request, List<long> ids)
    {
        // Expansion happens only for recursive directory requests. Document requests and
        // non-recursive requests return the list unchanged.
        if (request.Recursive && request.EntityType == EntityTypes.Directory)
        {
            foreach (var id in _directoryHierarchyRepository.GetChildren(ids))
            {
                // A child is kept only where the user holds Sharing rights, as CheckRights asks of
                // the given ids.
                if (_directoryService.HasRightsToDirectory(id, request.User, AccessType.ShareManage))
                {
                    // Children are appended to the caller's list object itself, so in
                    // UnShareEntity request.Ids also gains them. Distinct then returns a new list.
                    ids.Add(id);
                }
            }
            ids = ids.Distinct().ToList();
        }

        return ids;
    }

    private void CheckRights(ShareEntityRequest request)
    {
        var ids = request.Ids;
        var user = request.User;

        switch (request.EntityType)
        {
            case EntityTypes.Document:
                // The number of documents with ShareManage rights must equal the number of ids.
                // For example, three ids with rights on only two gives a count of 2, which throws
                // AccessRightsDenied.
                if (HasRightsToDocuments(user, AccessType.ShareManage, ids).Count != ids.Count)
                {
                    throw new ApiException(ApiStatusCode.AccessRightsDenied, $"user {user.Id} does not have access right to share document");
                }
                break;

            case EntityTypes.Directory:
                foreach (var i in request.Ids)
                {
                    // Each directory is checked in turn, and the first failure raised by the
                    // directory service stops the request.
                    _directoryService.CheckRightsToDirectory(i, user, AccessType.ShareManage);
                }
                break;
        }

        // The prohibiting-policy check runs only after the rights checks pass, and it receives the
        // whole share request as its context.
        _prohibitingPolicyCheckAccessService.CheckAccessAction(new CheckAccessActionRequest
        {
            Action = Storage.Server.Contracts.ProhibitingPolicies.ProhibitionActionTypes.Disk.ShareAccessRule,
            DiskActionRequest = new DiskActionRequest { ShareEntityRequest = request },
            EntityType = request.EntityType,
            EntityIds = request.Ids,
            Module = Modules.Disk,
            User = request.User,
        });
    }

    #region UnShareEntity

    /// <inheritdoc cref="IDocumentService.UnShareEntity" />
    public void UnShareEntity(ShareEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var ids = request.Ids;
        var usersIds = request.UserIds;
        var affectedUserIds = GetAffectedUserIds(request.UserIds, request.RoleIds);
        List<UserActionEntity> roleEntities = null;
        List<UserActionEntity> shareEntities = null;
        CheckRights(request);
        // Recursion is applied after CheckRights, so children are filtered by HasRightsToDirectory
        // rather than checked by CheckRights.
        ids = GetRecursive(request, ids);

        if (usersIds.FastAny())
        {
            // The distinct list is used only to build audit entries. The revoke calls below
            // receive the user list as given.
            var distinctUserIds = usersIds.Distinct().ToList();
            shareEntities = _userRepository.GetByIds(distinctUserIds).Select(x => new UserActionEntity(EntityTypes.User)
            {
                Id = x.Id,
                Name = x.Contact.GetFullName(),
            })
            .ToList();
            foreach (var id in ids)
            {
                _accessRightsService.RevokeUserAccessToEntity(usersIds, request.EntityType, id);
            }
        }

        if (request.RoleIds.FastAny())
        {
            roleEntities = _roleRepository.Get(request.RoleIds).Select(x => new UserActionEntity(EntityTypes.Role)
            {
                Id = x.Id,
                Name = x.Name,
            })
            .ToList();
            foreach (var id in ids)
            {
                _accessRightsService.RevokeRoleAccessToEntity(request.RoleIds, request.EntityType, id);
            }
        }

        // Unlike grants, a revoke always publishes, and it gets a fresh correlation id because no
        // follow-up message shares it.
        PublishDocumentAccessChanges(
            request.EntityType,
            ids,
            affectedUserIds,
            DocumentAccessChangeType.Revoked,
            CreateAccessChangeCorrelationId());

        var user = request.User;
        // Audit entries are saved with the expanded id list, so recursively reached children are
        // recorded too.
        SaveUnShareUserActions(request, ids, user, roleEntities, shareEntities);

        // The has-rights marks are cleared only when the access-rights service reports no
        // remaining rights for these ids, queried with the acting user and AccessType.None.
        if (!_accessRightsService.GetRights(ids, user, request.EntityType, AccessType.None).Any())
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
                // The acting user's hidden-entity entries for these ids are removed, but only in
                // the same no-rights-left case.
                _userHiddenEntitiesRepository.Remove(request.EntityType, id, user.Id);
            }
        }
    }

    #endregion
}

/*
 * Grants users and roles access to documents or directories, and supports that flow with rights
 * checks, DLP scan decisions and pending-share records. ShareEntity first requires Admin rights
 * and a prohibiting-policy check. It then writes the rights, flags the entities as having rights,
 * publishes access-change and share messages on the bus, and saves user-action entries for each
 * entity and its parent directory. Principals that already hold the same right are removed from
 * the request's own lists, so later steps that read request.UserIds and request.RoleIds see only
 * newly granted ones. GetDlpScanStatus returns an access decision for a file action,
 * ResolveShareAction picks the share action kind, and SavePendingShare stores a single-document
 * copy built by BuildPendingShareRequest.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Dlp;
using Storage.Server.Contracts.Contracts.Dlp.Dtos.Request;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Models.Dynamic.DirectoryFilters;
using Storage.Server.Dal.Auth;
using Storage.Server.Common.Helpers;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests.ModuleRequests;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.Models.Files;
using Storage.Server.Dal.Models.FileLinks;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Documents;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Dlp.Constants;
using Storage.Server.Services.Impl.Documents;
using Storage.Server.Services;
using Storage.Server.Services.Dlp;
using System.Collections;
using Storage.Server.Contracts.Dlp.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models.DocumentRequest;
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Dlp;
using Storage.Server.Dal.Dlp.Constants;
using Storage.Server.Dal.Dlp.Dtos;
using Storage.Server.Dal.Dlp.Entities;


namespace Storage.Server.Services.Impl.Documents
{
    public sealed partial class DocumentService : IDocumentService
    {
        public void ShareEntity(ShareEntityRequest request)
        {
            ArgumentNullException.ThrowIfNull(request, nameof(request));

            // Runs against the request as given, before any principal is dropped from it; the
            // Document branch throws ApiException when Admin rights are missing, so nothing is
            // written in that case.
            CheckRights(request);

            var ids = request.Ids;
            // A separate copy, so the loops below can remove entries from request.UserIds while
            // this list keeps every requested user; it stays null when the request has no user
            // list.
            List<long> userIds = request.UserIds?.ToList();

            // Computed from the unfiltered user and role lists, so the access-change event also
            // covers principals whose rights already existed.
            var allAffectedUserIds = GetAffectedUserIds(request.UserIds, request.RoleIds);

            var type = request.Type;

            var currentUser = request.User;

            // The same id goes into the access-change event and into the ShareAccessRightsMessage
            // published at the end, tying the two together.
            var correlationId = CreateAccessChangeCorrelationId();

            // Existing rights on every target entity, used only to find principals that already
            // hold exactly the requested right.
            var rights = new List<AccessRight>();
            foreach (var item in request.Ids)
            {
                rights.AddRange(_accessRightsService.GetRights(item, request.EntityType));
            }

            bool isShareUsers = false;
            List<Contracts.Models.User> users = null;

            if (userIds.FastAny())
            {
                isShareUsers = true;
                // Duplicates are dropped and the list is narrowed to the ids of the users the
                // repository returns, so unknown ids are neither granted nor published. Example:
                // [5, 5, 9] with no user 9 becomes [5].
                userIds = userIds.Distinct().ToList();
                users = _userRepository.GetByIds(userIds);
                userIds = users.Select(x => x.Id).ToList();
                foreach (var userId in userIds)
                {
                    foreach (var id in request.Ids)
                    {
                        // A user who already holds this right on any one of the ids is removed
                        // from request.UserIds. Example: UserIds [5, 7] with user 5 already
                        // holding it on document 10 leaves [7], so only user 7 is logged and
                        // notified.
                        if (rights.Any(IsEqualRights(id, type, AccessRightKind.User, userId)))
                        {
                            request.UserIds.Remove(userId);
                        }
                    }
                }

                // Receives every found user, including those just removed from request.UserIds
                // because they already had the right.
                _accessRightsService.AddUsers(ids, userIds, request.EntityType, type, currentUser.Id);
            }

            List<Role> roles = null;
            if (request.RoleIds.FastAny())
            {
                isShareUsers = true;

                // Unlike users, role ids are not de-duplicated before the lookup.
                roles = _roleRepository.Get(request.RoleIds);
                var roleIds = roles.Select(x => x.Id).ToList();
                foreach (var roleId in roleIds)
                {
                    foreach (var id in request.Ids)
                    {
                        // Same rule as for users: a role that already holds this right on any id
                        // is removed from request.RoleIds but is still passed to AddRoles.
                        if (rights.Any(IsEqualRights(id, type, AccessRightKind.Role, roleId)))
                        {
                            request.RoleIds.Remove(roleId);
                        }
                    }
                }

                _accessRightsService.AddRoles(ids, roleIds, request.EntityType, type, currentUser.Id);
            }

            // Access-change events go out only when the granted type does not include Admin
            // rights, as judged by HasRights.
            if (!type.HasRights(AccessType.Admin))
            {
                PublishDocumentAccessChanges(
                    request.EntityType,
                    ids,
                    allAffectedUserIds,
                    DocumentAccessChangeType.AccessGranted,
                    correlationId);
            }

            UserActionType userActionType = default;
            Dictionary<long, UserActionEntity> userAction = default;
            // Starts empty, so the parent lookup further down finds nothing when neither users nor
            // roles were shared.
            Dictionary<long, long?> documentParentsById = new();

            if (isShareUsers)
            {
                // The lookups use distinct ids, while the has-rights marking receives the id list
                // as given.
                var idsDistinct = ids.Distinct().ToList();
                switch (request.EntityType)
                {
                    case EntityTypes.Document:
                        _documentRepository.MarkHasRights(ids, true);
                        userActionType = UserActionType.ShareDocument;

                        var documents = _documentRepository.GetShort(idsDistinct);
                        userAction = documents.Select(x => new UserActionEntity(EntityTypes.Document)
                        {
                            Id = x.Id,
                            Name = x.Name
                        }).ToDictionary(x => x.Id);
                        // Maps each document to its containing directory; DirectoryId is lifted to
                        // long? so both branches produce the same dictionary shape.
                        documentParentsById = documents.Select(x => (Id: x.Id, ParentId: (long?)x.DirectoryId))
                            .ToDictionary(x => x.Id, x => x.ParentId);
                        break;
                    case EntityTypes.Directory:

                        _documentDirectoryRepository.MarkAsHasRights(ids);
                        userActionType = UserActionType.ShareDirectory;

                        var directories = _documentDirectoryRepository.Get(idsDistinct);
                        userAction = directories.Select(x => new UserActionEntity(EntityTypes.Directory)
                        {
                            Id = x.Id,
                            Name = x.Name
                        }).ToDictionary(x => x.Id);
                        // A directory's ParentId may be null, and then no parent-directory entry
                        // is logged for it.
                        documentParentsById = directories.Select(x => (Id: x.Id, ParentId: x.ParentId))
                            .ToDictionary(x => x.Id, x => x.ParentId);
                        break;
                }
            }

            // Skipped when every requested principal already held the right, so a repeated share
            // records no user action and sends no notification.
            if (request.RoleIds.FastAny() || request.UserIds.FastAny())
            {
                if (request.Notify)
                {
                    // The message carries the request itself, whose user and role lists now hold
                    // only the newly granted principals.
                    _singleRmqBus.Publish(new ShareEntityMessage()
                    {
                        Request = request
                    });
                }

                var userActionDatas = new List<UserActionData>();
                foreach (var id in request.Ids)
                {
                    // Roles and Users list only principals still in the request lists, that is,
                    // the newly granted ones. Entities is null when no name was loaded for this
                    // id.
                    var userActionData = new UserActionData()
                    {
                        UserId = currentUser.Id,
                        Type = userActionType,
                        EntityType = request.EntityType,
                        EntityId = id,
                        Date = DateTime.UtcNow,
                        CustomerId = currentUser.CustomerId,
                        Obj = new EntityShareUserActionJson
                        {
                            Roles = roles?.Where(x => request.RoleIds?.Contains(x.Id) ?? false)
                                        .Select(x => new UserActionEntity(EntityTypes.Role) { Id = x.Id, Name = x.Name })
                                        .ToList(),
                            Users = users?.Where(x => request.UserIds?.Contains(x.Id) ?? false)
                                         .Select(x => new UserActionEntity(EntityTypes.User) { Id = x.Id, Name = x.Contact.FullName })
                                         .ToList(),
                            Entities = userAction != null && userAction.TryGetValue(id, out var entity) ? new List<UserActionEntity>(1) { entity } : null,
                            NewValues = new Dictionary<UserActionJsonValueKeys, List<string>>()
                            {
                                { UserActionJsonValueKeys.ShareType, new List<string>(){request.Type.ToString()} }
                            },
                            Context = request.ApiContext
                        },
                        Description = $"Пользователь {currentUser.Login} предоставил доступ для сущности" +
                                      $"{request.EntityType} идентификаторы {string.Join(",", request.Ids)}"
                    };
                    userActionDatas.Add(userActionData);

                    // An entity inside a directory gets a second entry, cloned and marked
                    // IsAdditional, recorded against the parent directory id.
                    if (documentParentsById.TryGetValue(id, out var parentId) && parentId.HasValue)
                    {
                        var parentDirUserActionData = userActionData.Clone();
                        parentDirUserActionData.EntityType = EntityTypes.Directory;
                        parentDirUserActionData.EntityId = parentId.Value;
                        parentDirUserActionData.IsAdditional = true;
                        userActionDatas.Add(parentDirUserActionData);
                    }
                }

                // Entries for all ids and their parents are saved in one call.
                _userActionService.Save(userActionDatas);
            }

            // Published on every call, even when nothing new was granted. UserIds holds all found
            // users, while RoleIds is the reduced request list.
            _singleRmqBus.Publish(new ShareAccessRightsMessage()
            {
                User = currentUser,
                Ids = request.Ids.ToList(),
                UserIds = userIds,
                EntityType = request.EntityType,
                Type = type,
                RoleIds = request.RoleIds,
                Notify = request.Notify,
                Recursive = request.Recursive,
                CorrelationId = correlationId
            });
        }

        /// <summary>
        /// Builds a predicate that matches a right only when entity id, principal kind, access type
        /// and principal id all agree, so a different access type counts as a new right.
        /// </summary>
        private static Func<AccessRight, bool> IsEqualRights(long id, AccessType type, AccessRightKind kind, long principalId)
        {
            return x => x.Id == id &&
                        x.Kind == kind &&
                        x.Type == type &&
                        x.PrincipalId == principalId;
        }

        /// <summary>
        /// Ids must be non-empty, and at least one of UserIds or RoleIds must be non-empty; each
        /// failure throws a 400 ApiException.
        /// </summary>
        private static void ValidateShareRequest(ShareEntityRequest request)
        {
            if (request == null)
            {
                throw new ApiException(ApiStatusCode.InvalidParameterW400, "Request can not be empty");
            }

            if (request.Ids == null || !request.Ids.FastAny())
            {
                throw new ApiException(ApiStatusCode.InvalidParameterW400, "Ids can not be empty");
            }

            if (request.UserIds == null || !request.UserIds.FastAny())
            {
                if (request.RoleIds == null || !request.RoleIds.FastAny())
                {
                    throw new ApiException(ApiStatusCode.InvalidParameterW400, "UserIds or RoleIds can not be empty");
                }
            }
        }

        /// <summary>
        /// Copies the request narrowed to one document. The user and role lists are copied with
        /// ToList, so later removals from the source request do not change the stored copy.
        /// </summary>
        private static ShareEntityRequest BuildPendingShareRequest(long documentId, ShareEntityRequest sourceRequest)
        {
            return new ShareEntityRequest
            {
                User = sourceRequest.User,
                Ids = new List<long> { documentId },
                UserIds = sourceRequest.UserIds?.ToList(),
                EntityType = sourceRequest.EntityType,
                Type = sourceRequest.Type,
                RoleIds = sourceRequest.RoleIds?.ToList(),
                Notify = sourceRequest.Notify,
                ApiContext = sourceRequest.ApiContext,
                Recursive = sourceRequest.Recursive
            };
        }

        /// <summary>
        /// CheckFileNeedScan resolves the file, customer and document ids that the DLP decision is
        /// asked for. The result is then normalised so callers always get a decision object.
        /// </summary>
        private FileDlpAccessDecision GetDlpScanStatus(
            long? documentId,
            long fileId,
            long? directoryId,
            DlpScanActions action,
            Modules? module = default)
        {
            var scanCheckResult = CheckFileNeedScan(
                documentId,
                fileId,
                directoryId,
                action: action,
                module: module);

            // A missing decision is treated as allowed.
            var decision = _fileDlpProcessingService.GetAccessDecision(
                scanCheckResult.FileId,
                scanCheckResult.CustomerId,
                action,
                scanCheckResult.DocumentId) ?? new FileDlpAccessDecision { IsAllowed = true };

            // A default in-progress message is filled in only while a scan is active and no
            // message was given.
            if (decision.HasActiveScan && string.IsNullOrWhiteSpace(decision.Message))
            {
                decision.Message = "Идёт DLP/AV-проверка файла";
            }

            return decision;
        }

        /// <summary>
        /// Определяет действие для проверки share: если есть целевой пользователь из другого customer —
        /// ShareExternalCustomer, иначе Share.
        /// </summary>
        private DlpScanActions ResolveShareAction(ShareEntityRequest request)
        {
            // Falls back to Share when there are no target users, the repository is absent, or the
            // initiator has no CustomerId. Example: initiator customer 3 with targets in customers
            // 3 and 4 yields ShareExternalCustomer.
            if (request?.UserIds?.Count > 0 && _userRepository != null)
            {
                var targetUsers = _userRepository.GetByIds(request.UserIds);
                var initiatorCustomer = request.User?.CustomerId;
                if (targetUsers != null && targetUsers.Any(u =>
                        initiatorCustomer.HasValue && u.CustomerId != initiatorCustomer.Value))
                {
                    return DlpScanActions.ShareExternalCustomer;
                }
            }
            return DlpScanActions.Share;
        }

        private void SavePendingShare(
            long documentId,
            long fileId,
            long? customerId,
            ShareEntityRequest request,
            DlpScanActions action)
        {
            // Without the repository, nothing is stored and the call does nothing.
            if (_fileSharePendingRepository == null)
            {
                return;
            }

            // The stored JSON holds the copied request whose Ids contain only this document.
            var normalizedRequestJson = JsonConvert.SerializeObject(BuildPendingShareRequest(documentId, request));

            // One timestamp is used so the created and updated times start equal.
            var now = DateTime.UtcNow;
            var entity = new FileSharePendingEntity
            {
                DocumentId = documentId,
                FileId = fileId,
                CustomerId = customerId,
                Action = action,
                PendingAction = FilePendingActionType.Share,
                UserId = request.User?.Id,
                RequestJson = normalizedRequestJson,
                Status = FileSharePendingStatus.Pending,
                CreatedAtUtc = now,
                UpdatedAtUtc = now
            };

            _fileSharePendingRepository.Insert(entity);
        }

        /// <summary>
        /// Expands directory ids with those child directories on which the user holds Admin rights.
        /// Documents, and requests that are not recursive, return the given list unchanged.
        /// </summary>
        private List<long> GetRecursive(ShareEntityRequest request, List<long> ids)
        {
            if (request.Recursive)
            {
                switch (request.EntityType)
                {
                    case EntityTypes.Document:
                        break;
                    case EntityTypes.Directory:

                        // Children are fetched for all given ids at once.
                        var idsRecursive = _directoryHierarchyRepository.GetChildren(ids);
                        foreach (var item in idsRecursive)
                        {
                            // A child is included only if the user holds Admin rights on it, as
                            // CheckRights asks of the given ids.
                            if (_directoryService.HasRightsToDirectory(item, request.User, AccessType.Admin))
                            {
                                // Adds to the caller's list in place before the de-duplicated copy
                                // replaces it.
                                ids.Add(item);
                            }
                        }

                        // Removes repeats, for example a child that was also passed in directly.
                        ids = ids.Distinct().ToList();

                        break;
                }
            }

            return ids;
        }

        /// <summary>
        /// Requires Admin rights on every target entity and then applies the prohibiting policy for
        /// the Share action in the shared-resources module. Entity types other than Document and
        /// Directory skip the rights switch and get only the policy check.
        /// </summary>
        private void CheckRights(ShareEntityRequest request)
        {
            var ids = request.Ids;
            var user = request.User;

            switch (request.EntityType)
            {
                case EntityTypes.Document:

                    ICollection<Document> rights = HasRightsToDocuments(user, AccessType.Admin, ids);
                    // Any document on which the user lacks Admin rights makes the counts differ
                    // and fails the whole request.
                    if (rights.Count != ids.Count)
                    {
                        throw new ApiException(ApiStatusCode.Forbidden,
                            $"user {user.Id} does not have access right to share document");
                    }

                    break;
                case EntityTypes.Directory:

                    foreach (var id in request.Ids)
                    {
                        // Each directory is checked in turn with Admin as the required access.
                        _directoryService.CheckRightsToDirectory(id, user, AccessType.Admin);
                    }

                    break;
            }

            // Runs after the rights checks for every entity type, passing along the full request.
            _prohibitingPolicyCheckAccessService.CheckAccessAction(new CheckAccessActionRequest()
            {
                Action = (int)DiskActions.Share,
                DiskActionRequest = new DiskActionRequest()
                {
                    ShareEntityRequest = request
                },
                EntityType = request.EntityType,
                Module = Modules.SharedResources,
                User = request.User
            });
        }
    }
}

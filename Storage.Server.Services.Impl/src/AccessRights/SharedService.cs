/*
 * Grants, reports and revokes shared access to entities such as documents, directories, projects,
 * calendars, events, groups, customers and flexible tables, and checks the rules for external
 * links. ShareEntity first verifies that the caller may share every id. It then writes user and
 * role rights through the access-rights service and extends project shares to child projects.
 * After that it publishes a bus message, records user actions and writes one audit entry per id.
 * GetAccess and CheckAccessRightResponse build AccessRightResponse models from the role and user
 * rights repositories, shared links and an external-link flag. UnShare and Delete remove rights
 * behind project and flexible-table guards, and HasRights falls back to per-type services when the
 * general rights check refuses.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Caching.Memory;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Categories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Entities.Calendar;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.McpAudit;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Categories;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.UserHiddenEntities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using Storage.Server.Services.Files;
using Storage.Server.Services.FlexibleTables;
using Storage.Server.Services.Groups;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.McpAudit;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users;
using DocumentInfo = Storage.Server.Contracts.Entities.DocumentInfo;


namespace Storage.Server.Services.Impl.AccessRights;

/// <summary>
/// Holds no state of its own beyond the injected services, so every call works only through them.
/// </summary>
public sealed class SharedService : ISharedService
{
    private readonly IAccessRightsService _accessRightsService;
    private readonly IDocumentService _documentService;
    private readonly IEmailService _emailService;
    private readonly ICustomersService _customersService;
    private readonly ICalendarService _calendarService;
    /// <summary>
    /// Publishes a ShareEntityMessage after each ShareEntity call that gets past its checks.
    /// </summary>
    private readonly ISingleRmqBus _singleRmqBus;
    /// <summary>
    /// Source of shared links, filtered by lifetime type in GetAccess and CheckAccessRightResponse.
    /// </summary>
    private readonly ILinkItemRepository _linkItemRepository;
    private readonly IProjectAccessRightService _projectAccessRightService;
    private readonly IDirectoryService _directoryService;
    private readonly IGroupService _groupService;
    private readonly IRoleService _roleService;
    private readonly IProjectService _projectService;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IRoleAccessRightsRepository _roleAccessRightsRepository;
    private readonly IUserAccessRightsRepository _userAccessRightsRepository;
    private readonly IEventService _eventService;
    private readonly IUserActionService _actionService;
    private readonly IUserService _userService;
    private readonly IFlexibleTableService _flexibleTableService;
    private readonly IUserHiddenEntitiesRepository _userHiddenEntitiesRepository;
    private readonly ICategoryEntityLinkRepository _categoryEntityLinkRepository;
    /// <summary>
    /// Decides the prohibiting-policy half of IsExternalLinksEnabled.
    /// </summary>
    private readonly IProhibitingPolicyCheckAccessService _prohibitingPolicyCheckAccessService;
    /// <summary>
    /// Receives one audit entry per shared id in ShareEntity and one entry per call in Delete.
    /// </summary>
    private readonly IMcpAuditService _mcpAuditService;

    /// <summary>
    /// Stores each dependency as passed; no argument is checked for null here, so a missing service
    /// surfaces only when a method uses it.
    /// </summary>
    public SharedService(IAccessRightsService accessRightsService
        , IDocumentService documentService
        , IEmailService emailService
        , ICustomersService customersService
        , ICalendarService calendarService
        , ISingleRmqBus singleRmqBus
        , ILinkItemRepository linkItemRepository
        , IProjectAccessRightService projectAccessRightService
        , IDirectoryService directoryService
        , IGroupService groupService
        , IRoleService roleService
        , IProjectService projectService
        , IRoleAccessRightsRepository roleAccessRightsRepository
        , IUserAccessRightsRepository userAccessRightsRepository
        , IEventService eventService
        , IUserActionService actionService
        , IUserService userService
        , ICustomerSettingsService customerSettingsService
        , IMessageSettingsService messageSettingsService
        , IFlexibleTableService flexibleTableService
        , IUserHiddenEntitiesRepository userHiddenEntitiesRepository
        , ICategoryEntityLinkRepository categoryEntityLinkRepository
        , IProhibitingPolicyCheckAccessService prohibitingPolicyCheckAccessService,
        IMcpAuditService mcpAuditService)
    {
        _mcpAuditService = mcpAuditService;
        _accessRightsService = accessRightsService;
        _documentService = documentService;
        _customersService = customersService;
        _calendarService = calendarService;
        _singleRmqBus = singleRmqBus;
        _linkItemRepository = linkItemRepository;
        _projectAccessRightService = projectAccessRightService;
        _directoryService = directoryService;
        _groupService = groupService;
        _roleService = roleService;
        _projectService = projectService;
        _roleAccessRightsRepository = roleAccessRightsRepository;
        _userAccessRightsRepository = userAccessRightsRepository;
        _eventService = eventService;
        _actionService = actionService;
        _userService = userService;
        _customerSettingsService = customerSettingsService;
        _messageSettingsService = messageSettingsService;
        _flexibleTableService = flexibleTableService;
        _userHiddenEntitiesRepository = userHiddenEntitiesRepository;
        _categoryEntityLinkRepository = categoryEntityLinkRepository;
        _prohibitingPolicyCheckAccessService = prohibitingPolicyCheckAccessService;
        _emailService = emailService;
    }

    /// <summary>
    /// Throws NotAcceptable on the first id the caller may not share. ShareEntity calls it before
    /// any write, so one failing id stops the whole request. An empty Ids list passes.
    /// </summary>
    private void CheckRights(ShareEntityRequest request)
    {
        var user = request.User;
        switch (request.EntityType)
        {
            // Events, like unlisted types in the default branch, need Delete rights through the
            // four-argument HasRights.
            case EntityTypes.Event:
                foreach (var id in request.Ids)
                    if (!HasRights(request.EntityType, id, user, AccessType.Delete))
                        throw new ApiException(ApiStatusCode.NotAcceptable,
                            $"user {user.Id} does not have access right to share {request.EntityType}");

                break;
            case EntityTypes.Calendar:
                foreach (var id in request.Ids)
                    if (!_calendarService.HasRightsCalendar(id, request.User, AccessType.ShareManage))
                        throw new ApiException(ApiStatusCode.NotAcceptable,
                            $"user {user.Id} does not have access right to share {request.EntityType}");

                break;
            // The project rights service signals no access by returning null.
            case EntityTypes.Project:
                foreach (var id in request.Ids)
                    if (_projectAccessRightService.HasRights(user, id, AccessType.Delete, false) == null)
                        throw new ApiException(ApiStatusCode.NotAcceptable,
                            $"user {user.Id} does not have access right to share {request.EntityType}");

                break;
            case EntityTypes.Groups:
                foreach (var id in request.Ids)
                    if (!_groupService.HasRights(id, user, AccessType.ShareManage))
                        throw new ApiException(ApiStatusCode.NotAcceptable,
                            $"user {user.Id} does not have access right to share {request.EntityType}");

                break;
            case EntityTypes.Customer:
                foreach (var id in request.Ids)
                {
                    // The customer service takes an int id, so a long outside the int range is
                    // rejected before the cast below rather than wrapping. For example, 2147483648
                    // would otherwise become -2147483648.
                    if (id is < int.MinValue or > int.MaxValue)
                        throw new ApiException(ApiStatusCode.NotAcceptable,
                            $"user {user.Id} does not have access right to share {request.EntityType}");

                    // Either being an admin of that customer or holding Delete rights on it is
                    // enough.
                    if (!_customersService.IsAdmin(user, (int)id) &&
                        !_accessRightsService.HasRights(id, user, EntityTypes.Customer, AccessType.Delete))
                        throw new ApiException(ApiStatusCode.NotAcceptable,
                            $"user {user.Id} does not have access right to share {request.EntityType}");
                }

                break;
            case EntityTypes.FlexibleTable:
                foreach (var id in request.Ids)
                {
                    // A null result means the caller has no ShareManage rights on the table.
                    var access = _flexibleTableService.HasRights(user, id, AccessType.ShareManage);
                    if (access is null)
                        throw new ApiException(ApiStatusCode.NotAcceptable,
                            $"user {user.Id} does not have access right to share {request.EntityType}");
                }

                break;
            default:
                foreach (var id in request.Ids)
                    if (!HasRights(request.EntityType, id, user, AccessType.Delete))
                        throw new ApiException(ApiStatusCode.NotAcceptable,
                            $"user {user.Id} does not have access right to share {request.EntityType}");

                break;
        }
    }

    /// <summary>
    /// Order matters: rights are checked before any write, then users and roles are stored on the
    /// listed ids and type-specific steps follow. Only after that are the bus message, user actions
    /// and audit entries sent. A throw from a check leaves nothing written for that call.
    /// </summary>
    public void ShareEntity(ShareEntityRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var ids = request.Ids;
        var userIds = request.UserIds;
        var type = request.Type;
        var user = request.User;
        CheckRights(request);

        // These stay null when no users or roles are given, and SaveUserAction stores them as they
        // are.
        List<UserActionEntity> roles = null;
        List<UserActionEntity> users = null;
        // Stays Unknown for types other than Event, Calendar and Project, so SaveUserAction
        // records nothing for those types.
        var actionType = UserActionType.Unknown;
        if (userIds.FastAny())
        {
            // For flexible tables shared at any level other than ShareManage, each target user is
            // checked against every listed table. The check throws if that user owns a project
            // linked to the table.
            if (request.EntityType == EntityTypes.FlexibleTable && type != AccessType.ShareManage)
            {
                foreach (var id in ids)
                foreach (var currentUserId in userIds)
                    IsFlexibleTableAvailableToUnshare(id, currentUserId, request.User);
            }

            // The caller and duplicates are removed, e.g. UserIds [5, 7, 5, 3] from caller 3
            // become [5, 7]. This filtered list is used for the writes, the project cache reset
            // and the audit text, while the published message still carries the unfiltered
            // request.
            userIds = userIds.Where(x => x != user.Id).Distinct().ToList();
            // Users that GetByIds does not return are left out of the action record but still
            // receive rights below.
            users = _userService.GetByIds(userIds).Select(x => new UserActionEntity(EntityTypes.User)
            {
                Id = x.Id,
                Name = x.Name
            }).ToList();
            _accessRightsService.AddUsers(ids, userIds, request.EntityType, type, user.Id);
        }

        if (request.RoleIds.FastAny())
        {
            // All requested role ids are stored, but the action record below keeps only the roles
            // that GetRole finds.
            _accessRightsService.AddRoles(ids, request.RoleIds, request.EntityType, type, user.Id);
            roles = request.RoleIds.Select(x => _roleService.GetRole(x)).Where(x => x != null).Select(x =>
                new UserActionEntity(EntityTypes.Role)
                {
                    Id = x.Id,
                    Name = x.Name
                }).ToList();
        }

        List<UserActionEntity> actionEntities = null;
        switch (request.EntityType)
        {
            case EntityTypes.Event:
                // Events for which Get returns nothing are dropped from the action record; no
                // extra rights are written for events here.
                actionEntities = request.Ids
                    .Select(x => _eventService.Get(new GetEventRequest { EventId = x }).FirstOrDefault()).Where(x => x is not null)
                    .Select(x => new UserActionEntity(request.EntityType) { Id = x.Id, Name = x.Name }).ToList();
                actionType = UserActionType.EntityShareEvent;
                break;
            case EntityTypes.Calendar:
                // The calendar service gets the whole request for its own sharing steps, on top of
                // the rights already added above.
                _calendarService.ShareEntity(request);
                actionEntities = _calendarService.GetByIds(request.Ids).Select(x => new UserActionEntity(request.EntityType)
                {
                    Id = x.Id,
                    Name = x.Name
                }).ToList();
                actionType = UserActionType.EntityShareCalendar;
                break;
            case EntityTypes.Project:
                // Child projects visible to the caller with ShareManage receive the same user and
                // role rights as the listed projects, so a parent share reaches as much of its
                // subtree as the caller may share.
                var childIds = _projectService.GetChildren(request.Ids, request.User, AccessType.ShareManage)
                    .Select(x => x.Id).ToList();

                if (userIds.FastAny())
                {
                    _accessRightsService.AddUsers(childIds, userIds, request.EntityType, type, user.Id);
                }

                if (request.RoleIds.FastAny())
                {
                    _accessRightsService.AddRoles(childIds, request.RoleIds, request.EntityType, type, user.Id);
                }

                actionEntities = _projectService.GetProjects(request.Ids).Select(x => new UserActionEntity(request.EntityType)
                {
                    Id = x.Id,
                    Name = x.Name
                }).ToList();
                actionType = UserActionType.EntityShareProjects;
                // Only the directly named, filtered users are passed here, not the members of any
                // shared role.
                _projectService.ClearCache(userIds);

                break;
        }

        // Published after all rights are written, with the original request, including any user
        // ids the filter above removed.
        _singleRmqBus.Publish(new ShareEntityMessage { Request = request });
        SaveUserAction(request, actionType, actionEntities, roles, users);
        foreach (var id in ids)
        {
            // One audit entry per entity id. The result text lists the filtered users, the
            // requested roles and the access level, and uses empty lists when none were given.
            _mcpAuditService.Log(new McpActionLog
            {
                UserId = user.Id,
                ToolName = "share",
                EntityType = request.EntityType,
                EntityId = id,
                OperationType = "Share",
                Result = $"Users: {string.Join(",", userIds ?? [])}; Roles: {string.Join(",", request.RoleIds ?? [])}; Access: {type}",
            });
        }
    }

    /// <summary>
    /// Writes one user action per built entity, each carrying all the roles and users of the
    /// request. Nothing is saved when the action type is Unknown or the entity list is null, while
    /// an empty list still calls Save with no items.
    /// </summary>
    private void SaveUserAction(ShareEntityRequest request, UserActionType actionType,
        List<UserActionEntity> actionEntities, List<UserActionEntity> roles, List<UserActionEntity> users)
    {
        if (actionType != UserActionType.Unknown && actionEntities != null)
        {
            var userActionEntities = new List<UserActionData>(actionEntities.Count);
            foreach (var entity in actionEntities)
            {
                userActionEntities.Add(new UserActionData
                {
                    UserId = request.User?.Id ?? -1,
                    Type = actionType,
                    Date = DateTime.UtcNow,
                    EntityType = request.EntityType,
                    EntityId = entity.Id,
                    CustomerId = request.User?.CustomerId,
                    Obj = new EntityShareUserActionJson
                    {
                        Entities = [entity],
                        Roles = roles,
                        Users = users,
                        Context = request.ApiContext
                    },
                    Description = $"Добавлен общий доступ на {request.EntityType}"
                });
            }

            _actionService.Save(userActionEntities);
        }
    }

    /// <summary>
    /// Получить данные о доступе объекта
    /// </summary>
    public AccessRightResponse GetAccess(EntityTypes entityType, long entityId, User currentUser)
    {
        // The caller must pass HasRights with AccessType.None, otherwise NotAcceptable is thrown.
        ArgumentNullException.ThrowIfNull(currentUser);
        if (!HasRights(entityType, entityId, currentUser))
            throw new ApiException(ApiStatusCode.NotAcceptable,
                $"User {currentUser.Id} does not have access to entity {entityId};{entityType}");

        var model = new AccessRightResponse();
        var ids = new List<long> { entityId };
        // Only the caller's own user rights and the rights of the caller's roles are read, not
        // those of every principal on the entity.
        var rolesInUser = currentUser.Roles.Select(x => x.Id).ToList();
        // .Result blocks until the repository task finishes, which keeps this method synchronous.
        model.RoleAccessRights =
            _roleAccessRightsRepository.GetAsync(rolesInUser, entityType, ids).Result.ToList();
        model.UserAccessRights =
            _userAccessRightsRepository.GetAsync(currentUser.Id, entityType, ids).Result.ToList();

        // For a document, a side with no direct rights takes its rights from the containing
        // directory instead. For example, role rights on the document but no user rights pull in
        // only the user's rights on the directory.
        if (entityType == EntityTypes.Document)
        {
            var document = _documentService.GetDocuments(ids).FirstOrDefault();
            if (document != null)
            {
                var idRights = new List<long> { document.DirectoryId };
                if (!model.RoleAccessRights.FastAny())
                {
                    var access = _roleAccessRightsRepository.GetAsync(rolesInUser, EntityTypes.Directory, (ICollection<long>)idRights).Result.ToList();
                    model.RoleAccessRights.AddRange(access);
                }

                if (!model.UserAccessRights.FastAny())
                {
                    var access = _userAccessRightsRepository.GetAsync(currentUser.Id, EntityTypes.Directory, idRights).Result.ToList();
                    model.UserAccessRights.AddRange(access);
                }
            }
        }

        // -1 marks a side with no rights, so any stored access type compares above it.
        var rightUsers = -1;
        var rightRoles = -1;
        if (model.UserAccessRights.FastAny())
            rightUsers = model.UserAccessRights.Max(x => (int)x.Type);

        if (model.RoleAccessRights.FastAny())
            rightRoles = model.RoleAccessRights.Max(x => (int)x.Type);

        // Only the side with the higher access type value is kept, and on a tie both stay. For
        // example, user rights peaking at 2 and role rights peaking at 5 clear the user list. If
        // both lists are empty, both values are -1 and nothing is cleared.
        if (rightRoles > rightUsers)
            model.UserAccessRights.Clear();
        else if (rightRoles < rightUsers)
            model.RoleAccessRights.Clear();

        // Unlimited and Protected links are returned here, while CheckAccessRightResponse returns
        // only Unlimited ones.
        model.SharedLinks = _linkItemRepository.GetLinks(ids, entityType, null, new List<LinkLifeTimeType> { LinkLifeTimeType.Unlimited, LinkLifeTimeType.Protected }).ToList();
        model.IsEnabledExternalLinks = IsExternalLinksEnabled(entityType, entityId, currentUser);
        return model;
    }

    /// <summary>
    /// Delegates to the four-argument overload with AccessType.None.
    /// </summary>
    public bool HasRights(EntityTypes entityType, long entityId, User currentUser)
    {
        var accessType = AccessType.None;
        var hasRights = HasRights(entityType, entityId, currentUser, accessType);
        return hasRights;
    }

    /// <summary>
    /// Removes the caller's own share of an entity, and does nothing unless the caller currently
    /// holds some rights on it. Type-specific guards run before any revocation, so a throw from
    /// them leaves the caller's rights as they were.
    /// </summary>
    public void UnShare(User user, EntityTypes entityType, long entityId)
    {
        ArgumentNullException.ThrowIfNull(user);
        var accessRights = _accessRightsService.GetRightsAsync(new List<long> { entityId }, user, entityType).Result;
        if (accessRights.FastAny())
        {
            var userIds = new long[] { user.Id };
            switch (entityType)
            {
                case EntityTypes.Project:
                    // Children are gathered with AccessType.None here, while Delete gathers them
                    // with ShareManage; ResetUser then covers the project and all those children.
                    var children = _projectService.GetChildren(new List<long> { entityId }, user, AccessType.None);
                    var projectIds = children.Select(x => x.Id).ToList();
                    projectIds.Add(entityId);
                    // Throws when the project's owner lacks ShareManage on a flexible table of
                    // this project that the caller owns.
                    CheckProjectToEntityLinks(entityId, user.Id, user);
                    _projectService.ResetUser(projectIds, user.Id, user);
                    foreach (var child in children)
                        _accessRightsService.RevokeUserAccessToEntity(userIds, entityType, child.Id);

                    break;
                case EntityTypes.FlexibleTable:
                    // Throws when the caller owns a project linked to this table.
                    IsFlexibleTableAvailableToUnshare(entityId, user.Id, user);
                    break;
            }

            // Only this user's personal categories are cleared from the entity; other users keep
            // theirs.
            _accessRightsService.RevokeUserAccessToEntity(userIds, entityType, entityId);
            // The entity also leaves the caller's hidden list.
            _userHiddenEntitiesRepository.Remove(entityType, entityId, user.Id);
            _categoryEntityLinkRepository.RemoveByEntity(entityId, entityType, CategoryType.User, user.Id);
        }
    }

    /// <summary>
    /// Removes one role's and/or one user's rights from an entity, and the caller needs Delete
    /// rights on it. With neither userId nor roleId, only the rights check and the audit entry
    /// happen. The role is revoked before the user checks run, so a throw from those checks comes
    /// after that revocation.
    /// </summary>
    public void Delete(User user, EntityTypes entityType, long entityId, long? userId = null, long? roleId = null)
    {
        if (!HasRights(entityType, entityId, user, AccessType.Delete))
            throw new ApiException(ApiStatusCode.NotAcceptable,
                $"User does not have rights to delete {entityId}; {entityType}");

        var roleIds = new List<long>();
        if (roleId != null)
        {
            roleIds.Add(roleId.Value);
            _accessRightsService.RevokeRoleAccessToEntity(roleIds, entityType, entityId);
        }

        var userIds = new List<long>();
        if (userId != null)
        {
            // Throws when the project's owner lacks ShareManage on a flexible table of the project
            // owned by the user being removed.
            if (entityType == EntityTypes.Project)
            {
                CheckProjectToEntityLinks(entityId, userId.Value, user);
            }

            if (entityType == EntityTypes.FlexibleTable)
            {
                // Throws when the user being removed owns a project linked to this table.
                IsFlexibleTableAvailableToUnshare(entityId, userId.Value, user);
            }

            userIds.Add(userId.Value);
            _accessRightsService.RevokeUserAccessToEntity(userIds, entityType, entityId);
            // The removed user's hidden-entity entry and personal categories on the entity go
            // together with the rights.
            _userHiddenEntitiesRepository.Remove(entityType, entityId, userId.Value);
            _categoryEntityLinkRepository.RemoveByEntity(entityId, entityType, CategoryType.User, userId.Value);
        }

        // For projects, the same removal is applied to every child project the caller can see with
        // ShareManage, and ResetUser or ResetRole run over the project and those children.
        if (entityType == EntityTypes.Project)
        {
            var children = _projectService.GetChildren(new List<long> { entityId }, user, AccessType.ShareManage);
            var projectIds = children.Select(x => x.Id).ToList();
            projectIds.Add(entityId);
            if (userId != null)
            {
                _projectService.ResetUser(projectIds, userId.Value, user);
            }

            if (roleId != null)
            {
                _projectService.ResetRole(projectIds, roleIds, user);
            }

            foreach (var child in children)
            {
                if (userId != null)
                {
                    _accessRightsService.RevokeUserAccessToEntity(userIds, entityType, child.Id);
                }

                if (roleId != null)
                {
                    _accessRightsService.RevokeRoleAccessToEntity(roleIds, entityType, child.Id);
                }
            }
        }

        // One audit entry per call, where a missing user or role id shows as empty text.
        _mcpAuditService.Log(new  McpActionLog
        {
            UserId = user.Id,
            ToolName = "share_remove",
            EntityType = entityType,
            EntityId = entityId,
            OperationType = "RemoveAccess",
            Result = $"User: {userId}; Role: {roleId}",
        });
    }

    /// <summary>
    /// Есть ли доступ на объект у пользователя <see cref="currentUser"/>
    /// </summary>
    public bool HasRights(EntityTypes entityType, long entityId, User currentUser, AccessType accessType)
    {
        // The general access-rights service decides first, and the per-type fallback below runs
        // only when it refuses. Types without a case end with false, as do the listed types whose
        // own service also refuses.
        var hasRights = true;
        if (!_accessRightsService.HasRights(entityId, currentUser, entityType, accessType))
        {
            hasRights = false;
            switch (entityType)
            {
                case EntityTypes.EmailAttachment:
                    // Any attachment visible to the user grants every access type, since
                    // accessType is not passed to this lookup.
                    var attachment = _emailService.GetMessageAttachment(entityId, currentUser);
                    if (attachment != null)
                        return true;

                    break;
                case EntityTypes.Directory:
                    hasRights = _directoryService.HasRightsToDirectory(entityId, currentUser, accessType);
                    break;
                case EntityTypes.Document:

                    var right = _documentService.HasRightsToDocuments(currentUser, accessType, new List<long> { entityId });
                    if (right.FastAny())
                        hasRights = true;

                    break;
                case EntityTypes.Event:
                    hasRights = _eventService.HasRights(entityId, currentUser, accessType);
                    break;
                case EntityTypes.Calendar:
                    // For calendars the access type is ignored; appearing among the user's
                    // available calendars is enough, and a null result counts as no access.
                    var calendarIds = _calendarService.GetAvailableCalendars(currentUser);
                    hasRights = calendarIds?.Values.Any(c => c.Id == entityId) == true;
                    break;
                case EntityTypes.Project:
                    hasRights = _projectAccessRightService.HasRights(currentUser, entityId, accessType, false) != null;
                    break;
                case EntityTypes.EmailMessage:
                    if (_emailService.HasRightsToMessage(currentUser, entityId, accessType))
                        return true;
                    else
                        return false;
                case EntityTypes.UserEmail:
                    if (_emailService.HasRights(entityId, currentUser, accessType))
                        return true;

                    break;
                case EntityTypes.Groups:
                    if (_groupService.HasRights(entityId, currentUser, accessType))
                        return true;

                    break;
                case EntityTypes.FlexibleTable:
                    return _flexibleTableService.HasRights(currentUser, entityId, accessType) is not null;
            }
        }

        return hasRights;
    }

    /// <summary>
    /// Reports every stored user and role right on the entity, not only the current user's, and
    /// accepts a null currentUser. It never throws for a caller without access; the caller's rights
    /// only decide whether shared links and parent rights are filled. Per-type steps then add the
    /// owner, links, parent rights or synthetic rights.
    /// </summary>
    public AccessRightResponse CheckAccessRightResponse(EntityTypes entityType, long entityId, User currentUser)
    {
        // Shared links start empty and are filled only for the types and callers handled below.
        var model = new AccessRightResponse
        {
            SharedLinks = new List<LinkItem>(0),
            Parent = new() // Доступы родительского объекта
        };

        var ids = new List<long> { entityId };
        model.RoleAccessRights =
            _roleAccessRightsRepository.GetByEntityId(entityType, entityId).ToList();
        model.UserAccessRights =
            _userAccessRightsRepository.Get(entityType, entityId).ToList();

        var parent = model.Parent;
        switch (entityType)
        {
            case EntityTypes.EmailAttachment:
                // Если есть доступ к сообщению, то возвращаем для подсоединения (копии) файла у пользователя currentUser
                if (currentUser != null)
                {
                    var attachment = _emailService.GetMessageAttachment(entityId, currentUser);
                    if (attachment != null)
                    {
                        // The stored rights are replaced by a single right of type None for the
                        // current user, with PrincipalId -1, when that user can see the
                        // attachment.
                        model.UserAccessRights = new List<UserAccessRight>
                        {
                            new()
                            {
                                EntityId = entityId,
                                EntityType = (int)entityType,
                                OwnerId = currentUser.Id,
                                Type = AccessType.None,
                                PrincipalId = -1
                            }
                        };
                    }
                }

                break;
            case EntityTypes.Document:

                // doc may be null here; it is still passed to the rights check below inside a
                // one-item list.
                var doc = _documentService.GetDocuments(ids).FirstOrDefault();

                if (currentUser != null)
                {
                    // Links are listed only when the caller has ShareManage on the document.
                    var right = _documentService.HasRightsToDocuments(currentUser, AccessType.ShareManage, new List<DocumentInfo>(1) { doc });
                    if (right.FastAny())
                        model.SharedLinks = _linkItemRepository.GetLinks(ids, entityType, null, new List<LinkLifeTimeType> { LinkLifeTimeType.Unlimited }).ToList();
                }

                if (doc != null)
                {
                    model.OwnerId = doc.OwnerId;
                    // The containing directory's rights go to Parent, while the document's own
                    // rights stay in the main lists.
                    parent.RoleAccessRights =
                        _roleAccessRightsRepository.GetByEntityId(EntityTypes.Directory, doc.DirectoryId).ToList();
                    parent.UserAccessRights =
                        _userAccessRightsRepository.Get(EntityTypes.Directory, doc.DirectoryId).ToList();

                    if (model.SharedLinks != null)
                    {
                        // Each link is stamped with the document's current file id as its version.
                        model.SharedLinks.ForEach(x =>
                        {
                            x.Version = doc.FileId;
                        });
                    }
                }

                break;
            case EntityTypes.Directory:

                // Directory links need ShareManage on the directory.
                if (currentUser != null && _directoryService.HasRightsToDirectory(entityId, currentUser, AccessType.ShareManage))
                    model.SharedLinks = _linkItemRepository.GetLinks(ids, entityType, null, new List<LinkLifeTimeType> { LinkLifeTimeType.Unlimited }).ToList();

                var folder = _directoryService.GetDirectory(entityId);
                if (folder != null)
                {
                    model.OwnerId = folder.OwnerId;
                    // The rights are read again by the folder's own id, replacing the lists loaded
                    // above.
                    model.RoleAccessRights =
                        _roleAccessRightsRepository.GetByEntityId(EntityTypes.Directory, folder.Id).ToList();
                    model.UserAccessRights =
                        _userAccessRightsRepository.Get(EntityTypes.Directory, folder.Id).ToList();
                }

                break;
            case EntityTypes.Project:
                if (currentUser != null)
                {
                    // Links need ShareManage on the project. Parent is filled from the project's
                    // own rights when the caller has AccessType.None access, with Parent's user
                    // rights set only when the project has no stored user rights.
                    if (_projectAccessRightService.HasRights(currentUser, entityId, AccessType.ShareManage, false) != null)
                    {
                        model.SharedLinks =
                            _linkItemRepository.GetLinks(ids, entityType, null, new List<LinkLifeTimeType> { LinkLifeTimeType.Unlimited }).ToList();
                    }

                    if (_projectAccessRightService.HasRights(currentUser, entityId, AccessType.None, false) != null)
                    {
                        parent.RoleAccessRights =
                            _roleAccessRightsRepository.GetByEntityId(EntityTypes.Project, entityId).ToList();

                        if (!model.UserAccessRights.FastAny())
                        {
                            parent.UserAccessRights =
                                _userAccessRightsRepository.Get(EntityTypes.Project, entityId).ToList();
                        }
                    }
                }

                break;
            case EntityTypes.Groups:
                // Each group returned for the caller and this id adds a ShareManage right whose
                // owner and principal are both the group owner.
                _groupService
                    .GetByOwner(currentUser, new List<long> { entityId })
                    .ToList()
                    .ForEach(item => model.UserAccessRights
                                        .Add(new UserAccessRight
                                        {
                                            Type = AccessType.ShareManage,
                                            EntityId = entityId,
                                            EntityType = (int)EntityTypes.Groups,
                                            OwnerId = item.OwnerId,
                                            PrincipalId = item.OwnerId,
                                        }));
                break;
            case EntityTypes.Calendar:
                // With no current user, as in the checks above, only stored rights are reported.
                var calendarIds = currentUser == null ? null : _calendarService
                    .GetAvailableCalendars(currentUser)
                    .Values
                    .Where(c => c.Id == entityId)
                    .ToList();

                // Each calendar with this id among the caller's available calendars adds a
                // ShareManage right whose owner and principal are both the calendar owner.
                if (calendarIds.FastAny())
                {
                    foreach (var cal in calendarIds)
                        model.UserAccessRights
                                        .Add(new UserAccessRight
                                        {
                                            Type = AccessType.ShareManage,
                                            EntityId = entityId,
                                            EntityType = (int)EntityTypes.Calendar,
                                            OwnerId = cal.OwnerId,
                                            PrincipalId = cal.OwnerId,
                                        });
                }

                break;
            case EntityTypes.FlexibleTable:
                // For flexible tables only the owner is added; currentUser is passed on even when
                // it is null.
                var flexibleTable = _flexibleTableService.GetById(entityId, currentUser);
                if (flexibleTable != null)
                {
                    model.OwnerId = flexibleTable.OwnerId;
                }

                break;
        }

        // External links are reported as enabled only when both the customer settings and the
        // prohibiting policy allow them.
        model.IsEnabledExternalLinks = IsExternalLinksEnabled(entityType, entityId, currentUser);
        return model;
    }

    /// <summary>
    /// Validates a requested external link against the customer's link rules and throws
    /// ExternalLinkRules when the link fails every rule. Throws ExternalLinksIsDisabled when the
    /// settings check returns false. When rules are not enabled or none apply, it returns without
    /// checking the password, expiry or access type.
    /// </summary>
    public void CheckExternalLinkRules(EntityTypes entityType, long entityId, User currentUser, string password, DateTime? expirationDate, AccessType accessType)
    {
        if (!CheckExternalLinksSettings(entityType, entityId, currentUser, out var rules, out var isEnabledRules))
        {
            throw new ApiException(ApiStatusCode.BadRequest, (int)ServerError.ExternalLinksIsDisabled, nameof(ServerError.ExternalLinksIsDisabled));
        }

        if(isEnabledRules && rules.FastAny())
        {
            // Rules are numbered from 1, and each collects the localization keys of the checks it
            // fails; a rule whose list stays empty is satisfied.
            var i = 1;
            var dictionary = new Dictionary<int, List<string>>();
            foreach (var rule in rules)
            {
                dictionary.Add(i, new List<string>());

                var isPasswordSet = rule.Password is not null;
                var isExpirationSet = rule.MaxActivePeriod.HasValue;
                if (isPasswordSet)
                {
                    // A whitespace-only password counts as empty, and the length and character
                    // checks run only for a non-empty one.
                    if (string.IsNullOrWhiteSpace(password))
                    {
                        dictionary[i].Add(nameof(ExternalLinksLocalizationKeys.EmptyPassword));
                    }
                    else
                    {
                        // For example, MinLength 8 and the password "abc12" of length 5 add
                        // PasswordLength, and the character checks still run and may add further
                        // keys.
                        if (rule.Password.MinLength > password.Length)
                        {
                            dictionary[i].Add(nameof(ExternalLinksLocalizationKeys.PasswordLength));
                        }

                        var errors = ValidatePasswordHelper.ValidatePassword(password, rule.Password.IsHigh, rule.Password.IsDigit, rule.Password.IsLow);
                        if (errors.IsLowError)
                        {
                            dictionary[i].Add(nameof(ExternalLinksLocalizationKeys.ShouldHaveSmall));
                        }
                        if (errors.IsCapitalError)
                        {
                            dictionary[i].Add(nameof(ExternalLinksLocalizationKeys.ShouldHaveCapital));
                        }
                        if (errors.IsDigitalError)
                        {
                            dictionary[i].Add(nameof(ExternalLinksLocalizationKeys.ShouldHaveNumber));
                        }
                    }
                }

                // A rule with a maximum period requires an expiration date.
                if (isExpirationSet && expirationDate is null)
                {
                    dictionary[i].Add(nameof(ExternalLinksLocalizationKeys.EmptyExpiration));
                }

                if (rule.MaxActivePeriod.HasValue && expirationDate.HasValue)
                {
                    // MaxActivePeriod is in hours. With 24, an expiration date more than 24 hours
                    // after the current UTC time adds ExceedExpiration.
                    var period = TimeSpan.FromHours(rule.MaxActivePeriod.Value);
                    if (expirationDate.Value > DateTime.UtcNow.Add(period))
                    {
                        dictionary[i].Add(nameof(ExternalLinksLocalizationKeys.ExceedExpiration));
                    }
                }

                // An access type passes when the rule lists no types, lists it exactly, or lists
                // any flag that it contains.
                if (rule.AccessTypes.FastAny() && !rule.AccessTypes.Contains(accessType))
                {
                    var any = rule.AccessTypes.Any(a => accessType.HasFlag(a));
                    if (!any)
                    {
                        dictionary[i].Add(nameof(ExternalLinksLocalizationKeys.InvalidAccesType));
                    }
                }

                i++;
            }

            // One satisfied rule is enough; the rules act as alternatives.
            if (dictionary.Any(x => x.Value.Count == 0))
            {
                return;
            }

            // Only the keys of the first failing rule, in dictionary enumeration order, are sent
            // back.
            var messageList = dictionary.First(x => x.Value.Count > 0).Value;
            throw new ApiException(ApiStatusCode.BadRequest, (int)ServerError.ExternalLinkRules, nameof(ServerError.ExternalLinkRules), new { keys = messageList });
        }
    }

    /// <summary>
    /// Links are enabled only when CheckExternalLinksSettings returns true and the
    /// prohibiting-policy service allows the fixed Disk action for this entity and user.
    /// </summary>
    private bool IsExternalLinksEnabled(EntityTypes entityType, long entityId, User currentUser)
    {
        if (!CheckExternalLinksSettings(entityType ,entityId, currentUser, out _, out _))
        {
            return false;
        }

        var request = new CheckAccessActionRequest()
        {
            Module = Modules.Disk,
            Action = 100002,
            EntityType = entityType,
            EntityIds = new List<long>()
            {
                entityId,
            },
            User = currentUser,
        };
        return _prohibitingPolicyCheckAccessService.IsAccessActionAllowed(request);
    }

    /// <summary>
    /// Returns whether external links are usable for the entity, and outputs the rules that apply
    /// to the user. Only directories and documents with a current user are considered, and every
    /// other case returns false with no rules.
    /// </summary>
    private bool CheckExternalLinksSettings(EntityTypes entityType, long entityId, User currentUser, out List<ExternalLinkRulesModel> rules, out bool isEnabledRules)
    {
        rules = new List<ExternalLinkRulesModel>();
        isEnabledRules = false;
        if (currentUser is not null && (entityType == EntityTypes.Directory || entityType == EntityTypes.Document))
        {
            var settings = _customerSettingsService.Get(currentUser.CustomerId)?.ExternalLinksSettings;
            var hasRules = settings?.Rules.FastAny() == true;
            var messageData = _messageSettingsService.GetDefault(MessageKeys.LockExternalLink);
            // With settings present, an IsDisabled flag of false makes this true; without
            // settings, a missing default LockExternalLink message makes it true. Either way the
            // method returns true at once with no rules, so no rule checks follow.
            var isDisabled = settings is not null ? !settings.IsDisabled : messageData is null;
            if (isDisabled)
            {
                return true;
            }

            // Past this point, true is returned only when the settings enable rules and at least
            // one rule applies to the user.
            if (settings is not null && settings.IsEnabledRules && hasRules)
            {
                isEnabledRules = true;
                long? directoryId;
                switch (entityType)
                {
                    case EntityTypes.Document:
                        // A missing document yields a null directory id, and the method then
                        // returns false.
                        directoryId = _documentService.GetDocuments(new List<long> { entityId })?.FirstOrDefault()?.DirectoryId;
                        break;
                    case EntityTypes.Directory:
                        directoryId = entityId;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(entityType), entityType, null);
                }

                if (directoryId is null)
                {
                    return false;
                }

                // The directory kind comes from the root directory's type, or from the directory's
                // own type when no root is found. With neither, UnhandledError is thrown.
                var rootDir = _directoryService.GetRoot(directoryId.Value);
                DirectoryType? type = rootDir?.Type ?? _directoryService.GetDirectory(directoryId.Value)?.Type;
                if (type is null)
                {
                    throw new ApiException(ApiStatusCode.UnhandledError, $"Not found directory {directoryId.Value}");
                }

                var roleIds = currentUser.Roles?.Select(x => x.Id).ToList() ?? new List<long>(0);
                foreach (var rule in settings.Rules)
                {
                    var ruleRoleIdes = rule.Roles?.Select(x => x.Id).ToList() ?? new List<long>(0);
                    // A rule applies when it shares at least one role with the user, so a rule
                    // without roles matches no one.
                    var existsInRoles = roleIds.Join(ruleRoleIdes, x => x, y => y, (x, _) => x).Any();
                    if (existsInRoles)
                    {
                        var ruledDirectories = rule.ExternalLinkRuleDirectory ?? new List<ExternalLinkRuleDirectory>(0);
                        // A rule with no directory list covers every kind; otherwise the mapped
                        // kind must be listed.
                        if (!ruledDirectories.FastAny() || ruledDirectories.Contains(MapDirectoryType(type.Value)))
                        {
                            rules.Add(rule);
                        }
                    }
                }

                // isEnabledRules is already true here, even when no rule matched and false is
                // returned.
                return rules.FastAny();
            }
        }

        return false;
    }

    /// <summary>
    /// Throws NotAcceptable when userId owns one of the projects that the flexible table service
    /// reports as linked to the table; the ids it returns are looked up as projects.
    /// </summary>
    private void IsFlexibleTableAvailableToUnshare(long entityId, long userId, User user)
    {
        var flexibleTableIds = _flexibleTableService.HasLinksToFlexibleTable(entityId, user);
        var flexibleTableOwners = _projectService.GetProjects(flexibleTableIds.ToList()).Select(x => x.OwnerId).ToList();
        if (flexibleTableOwners.Contains(userId))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, "The user is an owner of a project with links to flexible tables");
        }
    }

    /// <summary>
    /// Collects the project's flexible tables owned by userId and throws when the project's owner
    /// lacks ShareManage on any of them. Does nothing when the project, its owner or the table list
    /// is not found.
    /// </summary>
    private void CheckProjectToEntityLinks(long projectId, long userId, User user)
    {
        var project = _projectService.GetProjects(new List<long>{projectId}).FirstOrDefault();

        if (project is not null)
        {
            var projectOwner = _userService.Get(project.OwnerId);
            var flexibleTables = _flexibleTableService.GetTableIdsByProjectId(projectId, user)
                ?.Where(x => x.OwnerId == userId)
                .Select(x => x.Id).ToList();

            if (projectOwner is not null && flexibleTables is not null)
            {
                foreach (var flexibleTable in flexibleTables)
                {
                    if (_flexibleTableService.HasRights(projectOwner, flexibleTable, AccessType.ShareManage) is null)
                    {
                        throw new ApiException(ApiStatusCode.NotAcceptable, $"The project {projectId} has links to flexible tables but the project owner does not have rights to a flexible table {flexibleTable}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Room and Rooms both map to Rooms, and any other type maps to None, which matches only rules
    /// that list None or no directories.
    /// </summary>
    private static ExternalLinkRuleDirectory MapDirectoryType(DirectoryType type)
    {
        return type switch
        {
            DirectoryType.MyDocument          => ExternalLinkRuleDirectory.MyDocuments,
            DirectoryType.Rooms               => ExternalLinkRuleDirectory.Rooms,
            DirectoryType.Room                => ExternalLinkRuleDirectory.Rooms,
            DirectoryType.Common              => ExternalLinkRuleDirectory.Common,
            _                                 => ExternalLinkRuleDirectory.None
        };
    }
}

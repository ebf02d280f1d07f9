/*
 * Shares stored entities with users and roles, revokes that access, reports who holds access, and
 * applies the customer's external-link settings and rules. Public operations first check the
 * caller's rights, mostly through HasRights, which asks the general access-rights service and then
 * falls back to the service that owns the entity type. ShareEntity writes rights, extends project
 * rights to child projects, publishes a ShareEntityMessage on the bus and logs user actions.
 * UnShare and Delete revoke rights, guarded by checks that tie projects to flexible tables.
 * GetAccess and CheckAccessRightResponse build AccessRightResponse objects from the rights
 * repositories and link items, and CheckExternalLinkRules validates a new link against the rules
 * CheckExternalLinksSettings selects.
 */
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Extensions;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ServerSettings;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.FlexibleTables.Entites;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.UserHiddenEntities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Events;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Impl.Projects.Comparers;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users;
using Storage.Server.Services.FlexibleTables;
using Storage.Server.Services.Groups;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.Groups;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Files;
using Storage.Server.Dal.UserActions;
using Storage.Server.Services.Directories.Entities;
using Storage.Server.Services.Events.Entities;

namespace Storage.Server.Services.Impl.AccessRights
{
    /// <inheritdoc />
    public sealed class SharedService : ISharedService
    {
        /// <summary>
        /// Injected dependencies; these fields are the only state the class holds, and they are set
        /// once in the constructor.
        /// </summary>
        private readonly IAccessRightsService _accessRightsService;
        private readonly IDocumentService _documentService;
        private readonly IEmailService _emailService;
        private readonly ICustomersService _customersService;
        private readonly ICalendarService _calendarService;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ILinkItemRepository _linkItemRepository;
        private readonly IProjectAccessRightService _projectAccessRightService;
        private readonly IDirectoryService _directoryService;
        private readonly IGroupService _groupService;
        private readonly IRoleService _roleService;
        private readonly IProjectService _projectService;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IRoleAccessRightsRepository _roleAccessRightsRepository;
        /// <summary>
        /// Reads stored per-user rights; GetAccess and CheckAccessRightResponse use it for the
        /// entity itself and, for documents, for its parent directory.
        /// </summary>
        private readonly IUserAccessRightsRepository _userAccessRightsRepository;

        private readonly IEventService _eventService;
        private readonly IUserActionService _actionService;
        private readonly IUserService _userService;
        private readonly IFlexibleTableService _flexibleTableService;
        /// <summary>
        /// Stores which entities a user has hidden; UnShare and Delete clear the record for a user
        /// whose access is revoked, so a stale hidden flag does not remain.
        /// </summary>
        private readonly IUserHiddenEntitiesRepository _userHiddenEntitiesRepository;

        /// <inheritdoc />
        public SharedService(IAccessRightsService accessRightsService, IDocumentService documentService, IEmailService emailService, 
            ICustomersService customersService, 
            ICalendarService calendarService, ISingleRmqBus singleRmqBus, ILinkItemRepository linkItemRepository, 
            IProjectAccessRightService projectAccessRightService, IDirectoryService directoryService, IGroupService groupService, 
            IRoleService roleService, IProjectService projectService,
            IRoleAccessRightsRepository roleAccessRightsRepository, IUserAccessRightsRepository userAccessRightsRepository,
            IEventService eventService,
            IUserActionService actionService,
            IUserService userService,
            ICustomerSettingsService customerSettingsService,
            IMessageSettingsService messageSettingsService,
            IFlexibleTableService flexibleTableService,
            IUserHiddenEntitiesRepository userHiddenEntitiesRepository)
        {
            // Each dependency is stored exactly as passed in; the constructor does no checks of
            // its own.
            _accessRightsService = accessRightsService;
            _documentService = documentService;
            _emailService = emailService;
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
        }

        /// <summary>
        /// Throws AccessDeniedToShare on the first id the caller may not share, so one forbidden id
        /// rejects the whole request before ShareEntity writes anything. An empty Ids list passes
        /// every branch except the Customer branch, whose loop is likewise skipped. The required
        /// level differs by type: Event, Project and unlisted types need Admin, while Calendar,
        /// Group and FlexibleTable need ShareWrite through their own services.
        /// </summary>
        private void CheckRights(ShareEntityRequest request)
        {
            var user = request.User;
            switch (request.EntityType)
            {
                // Events go through this class's HasRights, so the generic rights store is asked
                // first and the event service only when that denies.
                case EntityTypes.Event:
                    foreach (var eventId in request.Ids)
                    {
                        if (!HasRights(request.EntityType, eventId, user, AccessType.Admin))
                        {
                            throw new ApiException(ApiStatusCode.AccessDeniedToShare, $"user {user.Id} does not have access right to share {request.EntityType}");
                        }
                    }
                    break;
                case EntityTypes.Calendar:
                    foreach (var calendarId in request.Ids)
                    {
                        if (!_calendarService.HasRightsCalendar(calendarId, request.User, AccessType.ShareWrite))
                        {
                            throw new ApiException(ApiStatusCode.AccessDeniedToShare, $"user {user.Id} does not have access right to share {request.EntityType}");
                        }
                    }
                    break;
                // The project access service returns an object rather than a bool; null means the
                // caller lacks Admin on that project.
                case EntityTypes.Project:
                    foreach (var projectId in request.Ids)
                    {
                        var rights = _projectAccessRightService.HasRights(user, projectId, AccessType.Admin, false);

                        if (rights == null)
                        {
                            throw new ApiException(ApiStatusCode.AccessDeniedToShare, $"user {user.Id} does not have access right to share {request.EntityType}");
                        }
                    }
                    break;
                case EntityTypes.Group:
                    foreach (var groupId in request.Ids)
                    {
                        if (!_groupService.HasRights(groupId, user, AccessType.ShareWrite))
                        {
                            throw new ApiException(ApiStatusCode.AccessDeniedToShare, $"user {user.Id} does not have access right to share {request.EntityType}");
                        }
                    }
                    break;
                // A customer administrator may share any customer id, so the per-id Admin check
                // runs only for users that are not customer admins.
                case EntityTypes.Customer:
                    if (!_customersService.IsAdmin(user, out _))
                    {
                        foreach (var customerId in request.Ids)
                        {
                            if (!_accessRightsService.HasRights(customerId, user, EntityTypes.Customer, AccessType.Admin))
                            {
                                throw new ApiException(ApiStatusCode.AccessDeniedToShare, $"user {user.Id} does not have access right to share {request.EntityType}");
                            }
                        }
                    }
                    break;
                // The flexible table service also returns null for no rights; any non-null result
                // counts as permission to share.
                case EntityTypes.FlexibleTable:
                    foreach (var flexibleTableId in request.Ids)
                    {
                        var rights = _flexibleTableService.HasRights(user, flexibleTableId, AccessType.ShareWrite);

                        if (rights == null)
                        {
                            throw new ApiException(ApiStatusCode.AccessDeniedToShare, $"user {user.Id} does not have access right to share {request.EntityType}");
                        }
                    }
                    break;
                // Any entity type not listed above needs Admin through HasRights, which includes
                // that method's per-type fallbacks.
                default:
                    {
                        foreach (var id in request.Ids)
                        {
                            if (!HasRights(request.EntityType, id, user, AccessType.Admin))
                            {
                                throw new ApiException(ApiStatusCode.AccessDeniedToShare,
                                    $"user {user.Id} does not have access right to share {request.EntityType}");
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Share entity
        /// </summary>
        /// <param name="request">Share entity data</param>
        public void ShareEntity(ShareEntityRequest request)
        {
            // The request must not be null; CheckRights runs next and throws before any right is
            // written, message published or action saved.
            ArgumentNullException.ThrowIfNull(request, nameof(request));
            
            var ids = request.Ids;
            var userIds = request.UserIds;
            var type = request.Type;
            var user = request.User;

            CheckRights(request);

            // The role and user lists are collected only for the user-action log; they stay null
            // when the request names no roles or users.
            List<UserActionEntity> roles = null;
            List<UserActionEntity> users = null;
            // Stays Undefined for entity types other than Event, Calendar and Project, and
            // SaveUserAction then writes nothing.
            var actionType = UserActionType.Undefined;
            if (userIds.FastAny())
            {
                // When the granted type is anything but ShareWrite, each requested user is checked
                // against each table, and the first user who owns a project linking to the table
                // aborts the share. This check uses the request's user list before the sharer is
                // filtered out.
                if (request.EntityType == EntityTypes.FlexibleTable && type != AccessType.ShareWrite)
                {
                    foreach (var flexibleTableId in ids)
                    {
                        foreach (var userId in userIds)
                        {
                            IsFlexibleTableAvailableToUnshare(flexibleTableId, userId, user);
                        }
                    }
                }
                
                // The sharer is removed and duplicates dropped before rights are written. Example:
                // UserIds [5, 7, 5] shared by user 7 becomes [5], so only user 5 is granted access
                // and logged.
                userIds = userIds.Where(x => x != user.Id).Distinct().ToList();
                // Users the user service does not return are simply missing from the log list, but
                // AddUsers below still receives every filtered id.
                users = _userService.GetByIds(
                    userIds).Select(x => new UserActionEntity(EntityTypes.User) {
                        Id = x.Id,
                        Name = x.Name
                    }).ToList();

                // Rights are written for every requested id here; the Project branch below then
                // adds the same grant to child projects.
                _accessRightsService.AddUsers(ids, userIds, request.EntityType, type, user.Id);
            }
            
            if (request.RoleIds.FastAny())
            {
                _accessRightsService.AddRoles(ids, request.RoleIds, request.EntityType, type, user.Id);

                // Role ids the role service cannot resolve are left out of the log but were
                // already granted by AddRoles above.
                roles = request.RoleIds.Select(x => _roleService.GetRole(x)).Where(x => x != null).Select(x => new UserActionEntity(EntityTypes.Role) {
                    Id = x.Id,
                    Name = x.Name
                }).ToList();
            }

            List<UserActionEntity> entities = null;
            switch (request.EntityType)
            {
                case EntityTypes.Event:
                    // Each event is loaded on its own; ids whose lookup returns nothing are
                    // dropped from the logged entities.
                    entities = request.Ids.Select(x => _eventService.Get(new GetEventRequest
                    {
                        EventId = x
                    }).FirstOrDefault()).Where(x => x != null).Select(x => new UserActionEntity(request.EntityType)
                    {
                        Id = x.Id,
                        Name = x.Name
                    }).ToList();
                    
                    actionType = UserActionType.SharedEvent;
                    break;
                case EntityTypes.Calendar:
                    // The calendar service receives the whole request after the generic rights
                    // have already been written above.
                    _calendarService.ShareEntity(request);
                    
                    entities = _calendarService.GetByIds(request.Ids).Select(x => new UserActionEntity(request.EntityType) {
                        Id = x.Id,
                        Name = x.Name
                    }).ToList();
                    
                    actionType = UserActionType.SharedCalendar;
                    break;
                case EntityTypes.Project:
                    // Child projects the sharer can reach with ShareWrite receive the same user
                    // and role grants as the requested projects, so sharing a project also shares
                    // its subtree. The root projects were already handled by the AddUsers and
                    // AddRoles calls above.
                    var projectIds = _projectService.GetChildren(request.Ids, request.User, AccessType.ShareWrite).Select(x => x.Id).ToList();
                    
                    if (userIds.FastAny())
                    {
                        _accessRightsService.AddUsers(projectIds, userIds, request.EntityType, type, user.Id);
                    }

                    if (request.RoleIds.FastAny())
                    {
                        _accessRightsService.AddRoles(projectIds, request.RoleIds, request.EntityType, type, user.Id);
                    }

                    entities = _projectService.GetProjects(request.Ids).Select(x => new UserActionEntity(request.EntityType) {
                        Id = x.Id,
                        Name = x.Name
                    }).ToList();
                    
                    actionType = UserActionType.SharedProject;
                    // Cached project data is cleared for the users who were just granted access.
                    _projectService.ClearCache(userIds);
                    break;
            }
            
            // Published for every entity type once rights are stored, carrying the original
            // request, so the filtered user list is not what consumers see.
            _singleRmqBus.Publish(new ShareEntityMessage {
                Request = request
            });

            // Logging comes last, so a failure earlier in the method leaves no action record.
            SaveUserAction(request, actionType, entities, roles, users);
        }

        /// <summary>
        /// Writes one action record per logged entity, all sharing the same role and user lists and
        /// the request context. Nothing is saved when the action type is Undefined or no entity
        /// list was built. Example: sharing two projects with one role saves two SharedProject
        /// records, each naming one project and that role. A missing request user is stored as user
        /// id -1 with no customer id.
        /// </summary>
        private void SaveUserAction(ShareEntityRequest request, UserActionType actionType, List<UserActionEntity> actionEntities, List<UserActionEntity> roles, List<UserActionEntity> users)
        {
            if (actionType != UserActionType.Undefined && actionEntities != null)
            {
                var actions = new List<UserActionData>(actionEntities.Count);
                foreach (var entity in actionEntities)
                {
                    actions.Add(new UserActionData {
                        UserId = request.User?.Id ?? -1,
                        Type = actionType,
                        Date = DateTime.UtcNow,
                        EntityType = request.EntityType,
                        EntityId = entity.Id,
                        CustomerId = request.User?.CustomerId,
                        Obj = new EntityShareUserActionJson {
                            Entities = new List<UserActionEntity> { entity },
                            Roles = roles,
                            Users = users,
                            Context = request.ApiContext
                        },
                        Description = $"Добавлен общий доступ на {request.EntityType}"
                    });
                }
                // The whole batch is saved in a single call after the loop.
                _actionService.Save(actions);
            }
        }

        /// <summary>
        /// Gets the Access for the specified entity  
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="entityId">Entity id</param>
        /// <param name="currentUser">Current user</param>
        /// <returns><see cref="AccessRightResponse"/></returns>
        public AccessRightResponse GetAccess(EntityTypes entityType, long entityId, User currentUser)
        {
            // Rejects a null user; a user who fails the basic HasRights check (AccessType.None)
            // gets AccessDeniedToRead before any rights are read.
            ArgumentNullException.ThrowIfNull(currentUser, nameof(currentUser));

            if (!HasRights(entityType, entityId, currentUser))
            {
                throw new ApiException(ApiStatusCode.AccessDeniedToRead, $"User {currentUser.Id} does not have access to entity {entityId};{entityType}");
            }
            
            var response = new AccessRightResponse();
            var entityIds = new List<long>{entityId};
            // The caller's own rights are loaded: role rights for each of the user's roles and
            // user rights for the user alone, not the entity's full access list.
            var roleIds = currentUser.Roles.Select(x => x.Id).ToList();

            // The asynchronous repository calls are waited on synchronously with Result.
            response.RoleAccessRights = _roleAccessRightsRepository.GetAsync(roleIds, entityType, entityIds).Result.ToList();
            response.UserAccessRights = _userAccessRightsRepository.GetAsync(currentUser.Id, entityType, entityIds).Result.ToList();
            
            // A document with no direct role or user rights shows its directory's rights instead,
            // and each list falls back on its own. Example: a document with a user right but no
            // role right keeps the user right and takes role rights from its directory.
            if (entityType == EntityTypes.Document)
            {
                var document = _documentService.GetDocuments(entityIds).FirstOrDefault();
                
                if (document != null)
                {
                    var directoryIds = new List<long> {document.DirectoryId};
                    
                    if (!response.RoleAccessRights.FastAny())
                    {
                        var roleDirectoryRight = _roleAccessRightsRepository.GetAsync(roleIds, EntityTypes.Directory, directoryIds).Result.ToList();
                        response.RoleAccessRights.AddRange(roleDirectoryRight);
                    }
                    
                    if (!response.UserAccessRights.FastAny())
                    {
                        var userDirectoryRight = _userAccessRightsRepository.GetAsync(currentUser.Id, EntityTypes.Directory, directoryIds).Result.ToList();
                        response.UserAccessRights.AddRange(userDirectoryRight);
                    }
                }
            }
            
            // -1 stands for an empty list, so any stored right outranks an absent one when the two
            // sides are compared.
            var userMaxType = -1;
            var roleMaxType = -1;
            
            if (response.UserAccessRights.FastAny())
            {
                userMaxType = response.UserAccessRights.Max(x => (int)x.Type);
            }
            
            if (response.RoleAccessRights.FastAny())
            {
                roleMaxType = response.RoleAccessRights.Max(x => (int)x.Type);
            }

            // Only the side with the higher numeric access type is kept. Example: user maximum 2
            // and role maximum 4 clears the user list; equal maxima keep both lists.
            if (roleMaxType > userMaxType)
            {
                response.UserAccessRights.Clear();
            }
            else if (roleMaxType < userMaxType)
            {
                response.RoleAccessRights.Clear();
            }

            // Link items of both listed lifetime types are returned, not only public links as in
            // CheckAccessRightResponse.
            response.SharedLinks = _linkItemRepository.GetLinks(entityIds, entityType, null, new List<LinkLifeTimeType> {
                LinkLifeTimeType.PublicLink,
                LinkLifeTimeType.EmailTime
            }).ToList();

            // The rules and their enabled flag are discarded; only whether external links are
            // allowed for this entity is reported.
            response.IsEnabledExternalLinks = CheckExternalLinksSettings(entityType, entityId, currentUser, out _, out _);
            
            return response;
        }

        /// <summary>
        /// Checks access right for current user
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="entityId">Entity id</param>
        /// <param name="currentUser">Current user</param>
        /// <returns>true if user has rights, otherwise false</returns>
        public bool HasRights(EntityTypes entityType, long entityId, User currentUser)
        {
            // AccessType.None asks only whether the user has any access at all to the entity.
            const AccessType accessType = AccessType.None;

            return HasRights(entityType, entityId, currentUser, accessType);
        }

        /// <summary>
        /// Lets a user remove their own access to an entity. Nothing happens unless the generic
        /// rights service returns at least one right of that user on the entity. No exception is
        /// raised for a user without rights.
        /// </summary>
        public void UnShare(User user, EntityTypes entityType, long entityId)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));
            
            if (_accessRightsService.GetRightsAsync(new List<long> { entityId }, user, entityType).Result.FastAny())
            {
                var userIds = new[] { user.Id };
                
                switch (entityType)
                {
                    case EntityTypes.Project:
                        // Children are fetched with AccessType.None, so every child project the
                        // user can see is included, not only those they may share.
                        var projectChildren = _projectService.GetChildren(new List<long> { entityId }, user, AccessType.None);
                        var projectIds = projectChildren.Select(x => x.Id).ToList();
                        
                        // The root project is added so ResetUser covers the whole subtree, while
                        // the revoke loop below touches only the children; the root is revoked
                        // after the switch.
                        projectIds.Add(entityId);

                        // Throws before anything is revoked if the project links flexible tables
                        // that the user owns and the project owner cannot share.
                        CheckProjectToEntityLinks(entityId, user.Id, user);
                        _projectService.ResetUser(projectIds, user.Id, user);
                        
                        foreach (var child in projectChildren)
                        {
                            _accessRightsService.RevokeUserAccessToEntity(userIds, entityType, child.Id);
                        }

                        break;
                    case EntityTypes.FlexibleTable:
                        // Throws if the user owns a project that links this table, so such an
                        // owner cannot drop their own access.
                        IsFlexibleTableAvailableToUnshare(flexibleTableId: entityId, userId: user.Id, user);
                        break;
                }
                
                // The entity itself is revoked for every type, after the type-specific checks
                // above have passed.
                _accessRightsService.RevokeUserAccessToEntity(userIds, entityType, entityId);
                _userHiddenEntitiesRepository.Remove(entityType, entityId, user.Id);
            }
        }
        
        /// <summary>
        /// Removes a single user's and/or a single role's access to an entity for a caller holding
        /// Admin on it. With neither userId nor roleId the method only runs the Admin check and,
        /// for projects, fetches the children. Role revocation happens before the user checks, so a
        /// user check that throws still leaves the role revoked.
        /// </summary>
        public void Delete(User user, EntityTypes entityType, long entityId, long? userId = null, long? roleId = null)
        {
            // disable user for share
            if (!HasRights(entityType, entityId, user, AccessType.Admin))
            {
                throw new ApiException(ApiStatusCode.AccessDeniedToRead, $"User does not have rights to delete {entityId}; {entityType}");
            }

            // Left empty when no roleId is given; the project branch below then skips ResetRole
            // and the child role revocations.
            List<long> roleIds = new();
            if (roleId.HasValue)
            {
                roleIds.Add(roleId.Value);
                _accessRightsService.RevokeRoleAccessToEntity(roleIds, entityType, entityId);
            }

            List<long> userIds = new();
            if (userId.HasValue)
            {
                // For projects the link check runs against the user being removed, not the caller,
                // and throws before that user's rights are touched.
                if (entityType == EntityTypes.Project)
                {
                    CheckProjectToEntityLinks(entityId, userId.Value, user);
                }
                
                if (entityType == EntityTypes.FlexibleTable)
                {
                    IsFlexibleTableAvailableToUnshare(flexibleTableId: entityId, userId: userId.Value, user);
                }
                userIds.Add(userId.Value);
                _accessRightsService.RevokeUserAccessToEntity(userIds, entityType, entityId);
                // The removed user's hidden-entity record is cleared together with the revoked
                // right.
                _userHiddenEntitiesRepository.Remove(entityType, entityId, userId.Value);
            }

            if (entityType == EntityTypes.Project)
            {
                // Unlike UnShare, children here are limited to those the caller can reach with
                // ShareWrite, so children outside that set keep the revoked principal's rights.
                var projectChildren = _projectService.GetChildren(new List<long> { entityId }, user, AccessType.ShareWrite);
                var projectIds = projectChildren.Select(x => x.Id).ToList();
                
                // The root joins the reset list only; its own rights were revoked above, and the
                // loop below revokes the children.
                projectIds.Add(entityId);
                
                if (userId.HasValue)
                {
                    _projectService.ResetUser(projectIds, (long)userId, user);
                }

                if (roleId.HasValue)
                {
                    _projectService.ResetRole(projectIds, roleIds, user);
                }

                foreach (var child in projectChildren)
                {
                    if (userId.HasValue)
                    {
                        _accessRightsService.RevokeUserAccessToEntity(userIds, entityType, child.Id);
                    }

                    if (roleId.HasValue)
                    {
                        _accessRightsService.RevokeRoleAccessToEntity(roleIds, entityType, child.Id);
                    }
                }
            }
        }
        
        /// <summary>
        /// Checks access right for current user with access type
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="entityId">Entity id</param>
        /// <param name="currentUser">Current user</param>
        /// <param name="accessType"></param>
        /// <returns>true if user has rights, otherwise false</returns>
        public bool HasRights(EntityTypes entityType, long entityId, User currentUser, AccessType accessType)
        {
            // The generic access-rights store is asked first and grants regardless of entity type.
            // Only when it denies does the switch ask the service that owns the type. Any type not
            // listed stays false. Example: a directory with no stored right but granted by the
            // directory service returns true.
            var hasRights = true;

            if (!_accessRightsService.HasRights(entityId, currentUser, entityType, accessType))
            {
                hasRights = false;
                switch (entityType)
                {
                    case EntityTypes.EmailTemplateAttachment:
                        // Email template attachments count as accessible when the email service
                        // returns the attachment for this user; the access type is not passed
                        // along.
                        return _emailService.GetMessageAttachment(entityId, currentUser, false) != null;
                    case EntityTypes.Directory:
                        hasRights = _directoryService.HasRightsToDirectory(entityId, currentUser, accessType);
                        break;
                    case EntityTypes.Document:
                        // The document service returns the documents the user may reach at this
                        // level; any match for this single id grants access.
                        if (_documentService.HasRightsToDocuments(currentUser, accessType, new List<long> { entityId }).FastAny())
                        {
                            hasRights = true;
                        }
                        break;
                    case EntityTypes.Event:
                        hasRights = _eventService.HasRights(entityId, currentUser, accessType);
                        break;
                    case EntityTypes.Calendar:
                        // Calendars are checked by membership: access is granted only if the
                        // requested id is among the user's available calendars, whatever
                        // accessType was requested.
                        var calendarDictionary = _calendarService.GetAvailableCalendars(currentUser);
                        hasRights = calendarDictionary != null && calendarDictionary.Values.Any(c => c.Id == entityId);
                        break;
                    case EntityTypes.Project:
                        // The project access service signals a grant by returning a non-null
                        // object.
                        hasRights = _projectAccessRightService.HasRights(currentUser, entityId, accessType, false) != null;
                        break;
                    case EntityTypes.EmailLabel:
                        return _emailService.HasRightsToMessage(currentUser, entityId, accessType);
                    case EntityTypes.Mail:
                        // Mail and Group return true on a grant; a denial falls through to the
                        // false result set above.
                        if (_emailService.HasRights(entityId, currentUser, accessType))
                        {
                            return true;
                        }
                        break;
                    case EntityTypes.Group:
                        if (_groupService.HasRights(entityId, currentUser, accessType))
                        {
                            return true;
                        }
                        break;
                    case EntityTypes.FlexibleTable:
                        var flexibleTableRights = _flexibleTableService.HasRights(currentUser, entityId, accessType);
                        // Flexible tables return directly: any non-null rights object means
                        // access.
                        return flexibleTableRights != null;
                }
            }

            return hasRights;
        }

        /// <summary>
        /// Checks access right for current user and convert to AccessRightResponse model
        /// </summary>
        /// <param name="entityType">Entity type</param>
        /// <param name="entityId">Entity id</param>
        /// <param name="currentUser">Current user</param>
        /// <returns>true if user has rights, otherwise false</returns>
        public AccessRightResponse CheckAccessRightResponse(EntityTypes entityType, long entityId, User currentUser)
        {
            // Reports every stored role and user right on the entity, plus parent rights and links
            // where the type allows, with no access check of its own. currentUser may be null; the
            // user-dependent parts are then skipped. SharedLinks starts as an empty list so later
            // steps can read it without a null check.
            var resp = new AccessRightResponse { SharedLinks = new List<LinkItem>(0) };
            
            resp.RoleAccessRights = _roleAccessRightsRepository.GetByEntityId(entityType, entityId)
                .ToList();
            resp.UserAccessRights = _userAccessRightsRepository.Get(entityType, entityId)
                .ToList();
            var ids = new List<long> { entityId };
            resp.Parent = new AccessRightCommonResponse();
            // The parent object is filled only for documents (their directory's rights) and
            // projects; for other types it stays empty.
            var end = resp.Parent;
            
            // Public links are shown only to a user who can share the entity with ShareWrite, and
            // only for documents, directories and projects.
            if (currentUser != null)
            {
                switch (entityType)
                {
                    case EntityTypes.Document:
                        if (_documentService.HasRightsToDocuments(currentUser, AccessType.ShareWrite, ids).FastAny())
                        {
                            resp.SharedLinks = _linkItemRepository.GetLinks(ids, entityType, null, new List<LinkLifeTimeType>() { LinkLifeTimeType.PublicLink }).ToList();
                        }
                        break;
                    case EntityTypes.Directory:
                        if (_directoryService.HasRightsToDirectory(entityId, currentUser, AccessType.ShareWrite))
                        {
                            resp.SharedLinks = _linkItemRepository.GetLinks(ids, entityType, null, new List<LinkLifeTimeType>() { LinkLifeTimeType.PublicLink }).ToList();
                        }
                        break;
                    case EntityTypes.Project:
                        if (_projectAccessRightService.HasRights(currentUser, entityId, AccessType.ShareWrite, false) != null)
                        {
                            resp.SharedLinks = _linkItemRepository.GetLinks(ids, entityType, null, new List<LinkLifeTimeType>() { LinkLifeTimeType.PublicLink }).ToList();
                        }
                        break;
                }
            }

            switch (entityType)
            {
                case EntityTypes.EmailTemplateAttachment:
                    if (currentUser != null && _emailService.GetMessageAttachment(entityId, currentUser, false) != null)
                    {
                        // The stored rights are replaced by one synthetic right marking the
                        // current user as owner, with principal -1 and type None.
                        resp.UserAccessRights = new List<UserAccessRight> {
                            new ()
                            {
                                EntityId = entityId,
                                EntityType = (int)entityType,
                                OwnerId = currentUser.Id,
                                Type = AccessType.None,
                                PrincipalId = -1
                            }
                        };
                    }
                    break;
                case EntityTypes.Document:
                    var doc = _documentService.GetDocuments(ids).FirstOrDefault();
                    if (doc != null)
                    {
                        resp.OwnerId = doc.OwnerId;
                        
                        // A document's parent rights are its directory's stored role and user
                        // rights.
                        end.RoleAccessRights = _roleAccessRightsRepository.GetByEntityId(EntityTypes.Directory, doc.DirectoryId).ToList();
                        end.UserAccessRights = _userAccessRightsRepository.Get(EntityTypes.Directory, doc.DirectoryId).ToList();

                        if (resp.SharedLinks.FastAny())
                        {
                            resp.SharedLinks.ForEach(x => {
                                // Each public link is tagged with the document's current file id
                                // as its version.
                                x.Version = doc.FileId;
                            });
                        }
                    }
                    break;
                case EntityTypes.Directory:
                    var d = _directoryService.GetDirectory(entityId);
                    if (d != null)
                    {
                        resp.OwnerId = d.OwnerId;
                        // The directory's rights are reloaded by the id the directory service
                        // returned, replacing the lists read at the top.
                        resp.RoleAccessRights = _roleAccessRightsRepository.GetByEntityId(EntityTypes.Directory, d.Id).ToList();
                        resp.UserAccessRights = _userAccessRightsRepository.Get(EntityTypes.Directory, d.Id).ToList();
                    }
                    break;
                case EntityTypes.Project:
                    if (currentUser != null)
                    {
                        // Parent rights are shown only when the user has at least basic access to
                        // the project.
                        var project = _projectAccessRightService.HasRights(currentUser, entityId, AccessType.None, false);
                        if (project != null)
                        {
                            end.RoleAccessRights = _roleAccessRightsRepository.GetByEntityId(EntityTypes.Project, entityId).ToList();
                            // The project's user rights are copied into the parent only when the
                            // entity's own user list is empty.
                            if (!resp.UserAccessRights.FastAny())
                            {
                                end.UserAccessRights = _userAccessRightsRepository.Get(EntityTypes.Project, entityId).ToList();
                            }
                        }
                    }
                    break;
                case EntityTypes.Group:
                    // For each group returned by GetByOwner, a synthetic ShareWrite right for the
                    // group's owner is added alongside the stored rights.
                    var groups = _groupService.GetByOwner(currentUser, new List<long>() { entityId });
                    foreach (var group in groups)
                    {
                        var ocm = new Dal.Entities.UserAccessRight
                        {
                            Type = AccessType.ShareWrite,
                            EntityId = entityId,
                            EntityType = (int)EntityTypes.Group,
                            OwnerId = group.OwnerId,
                            PrincipalId = group.OwnerId
                        };
                        resp.UserAccessRights.Add(ocm);
                    }
                    break;
                
                case EntityTypes.Calendar:
                    // With no current user, or no calendars returned, only stored rights are
                    // reported.
                    var calendars = currentUser == null ? null : _calendarService.GetAvailableCalendars(currentUser)?.Values.Where(c => c.Id == entityId).ToList();
                    if (calendars != null && calendars.FastAny())
                    {
                        foreach (var calendar in calendars)
                        {
                            var ocm = new Dal.Entities.UserAccessRight
                            {
                                Type = AccessType.ShareWrite,
                                EntityId = entityId,
                                EntityType = (int)EntityTypes.Calendar,
                                OwnerId = calendar.OwnerId,
                                PrincipalId = calendar.OwnerId
                            };
                            resp.UserAccessRights.Add(ocm);
                        }
                    }
                    break;
                case EntityTypes.FlexibleTable:
                    // When the table is found, its owner is reported and the stored rights are
                    // reread by the returned table id.
                    var flexibleTable = _flexibleTableService.GetById(entityId, currentUser);
                    if (flexibleTable != null)
                    {
                        resp.OwnerId = flexibleTable.OwnerId;
                        resp.RoleAccessRights = _roleAccessRightsRepository.GetByEntityId(EntityTypes.FlexibleTable, flexibleTable.Id).ToList();
                        resp.UserAccessRights = _userAccessRightsRepository.Get(EntityTypes.FlexibleTable, flexibleTable.Id).ToList();
                    }
                    break;
            }
            
            // Computed last and for every type; it can be true only for documents and directories
            // with a non-null user.
            resp.IsEnabledExternalLinks = CheckExternalLinksSettings(entityType, entityId, currentUser, out _, out _);
            return resp;
        }

        /// <summary>
        /// Validates a new external link against the customer's rules. It throws error 55015 when
        /// external links are not allowed for this entity. Rule checks run only when
        /// CheckExternalLinksSettings selected rules; while links are simply enabled, no rules are
        /// selected and the method returns without further checks. Otherwise the link passes when
        /// at least one rule accepts it.
        /// </summary>
        public void CheckExternalLinkRules(EntityTypes entityType, long entityId, User currentUser, string password, DateTime? expirationDate, AccessType accessType)
        {
            if (!CheckExternalLinksSettings(entityType, entityId, currentUser, out var rules, out var isEnabledRules))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 
                    55015, "ExternalLinksIsDisabled");
            }

            if (isEnabledRules && rules.FastAny())
            {
                // валидация на совпадение хотя бы одного правила
                var ruleId = 1;
                // Errors are grouped per rule, keyed by the rule's 1-based position, so each rule
                // is judged on its own.
                var ruleErrors = new Dictionary<int, List<string>>();
                foreach (var rule in rules)
                {
                    ruleErrors.Add(ruleId, new List<string>());
                    // A rule demands a password when it has password settings, and an expiration
                    // date when it has a maximum active period.
                    var needPassword = rule.Password != null;
                    var needExpDate = rule.MaxActivePeriod.HasValue;
                    
                    if (needPassword)
                    {
                        if (string.IsNullOrWhiteSpace(password))
                        {
                            ruleErrors[ruleId].Add("EmptyPassword");
                        }
                        else
                        {
                            // Length and character-class checks run only for a non-blank password,
                            // so a blank one reports just EmptyPassword.
                            if (rule.Password.MinLength > password.Length)
                            {
                                ruleErrors[ruleId].Add("PasswordLength");
                            }

                            var passwordResult = ValidatePasswordHelper.ValidatePassword(password, rule.Password.IsHigh,
                                rule.Password.IsDigit, rule.Password.IsLow);
                            
                            if (passwordResult.IsLowError)
                            {
                                ruleErrors[ruleId].Add("ShouldHaveSmall");
                            }

                            if (passwordResult.IsCapitalError)
                            {
                                ruleErrors[ruleId].Add("ShouldHaveCapital");
                            }

                            if (passwordResult.IsDigitalError)
                            {
                                ruleErrors[ruleId].Add("ShouldHaveNumber");
                            }
                        }
                    }

                    if (needExpDate && !expirationDate.HasValue)
                    {
                        ruleErrors[ruleId].Add("EmptyExpiration");
                    }

                    if (rule.MaxActivePeriod.HasValue && expirationDate.HasValue)
                    {
                        // The period is in hours. Example: MaxActivePeriod 72 accepts an
                        // expiration up to 72 hours from now, UTC, and rejects anything later with
                        // ExceedExpiration.
                        var validPeriod = TimeSpan.FromHours(rule.MaxActivePeriod.Value);
                        if (expirationDate.Value > DateTime.UtcNow.Add(validPeriod))
                        {
                            ruleErrors[ruleId].Add("ExceedExpiration");
                        }
                    }

                    // An empty AccessTypes list allows any type. Otherwise the requested type must
                    // be listed or contain at least one listed type as a flag, which
                    // AccessType.HasFlag tests.
                    if (rule.AccessTypes.FastAny() && !rule.AccessTypes.Contains(accessType))
                    {
                        if (!rule.AccessTypes.Any(a => accessType.HasFlag(a)))
                        {
                            ruleErrors[ruleId].Add("InvalidAccesType");
                        }
                    }

                    ruleId++;
                }

                // One rule without errors is enough; the other rules' errors are ignored.
                if (ruleErrors.Any(x => x.Value.Count == 0))
                {
                    return;
                }
                
                // When every rule fails, only the first rule's error codes are returned in the
                // 55016 error payload.
                var validRule = ruleErrors.First(x => x.Value.Count > 0).Value;
                throw new ApiException(ApiStatusCode.BadRequest, 55016, 
                    "ExternalLinkRules", new { Errors = validRule });
            }
        }
        
        /// <summary>
        /// Decides whether external links are allowed and fills rules with those that apply. It
        /// returns false for a null user and for types other than Document and Directory. With
        /// customer settings, links are allowed when IsDisabled is false; without settings, when no
        /// default LockExternalLink message exists. In both cases rules stay empty and
        /// isEnabledRules stays false. When links are disabled, rules can still allow them, and the
        /// method returns true only if at least one rule matches.
        /// </summary>
        private bool CheckExternalLinksSettings(EntityTypes entityType, long entityId, User currentUser, 
            out List<ExternalLinkRulesModel> rules, out bool isEnabledRules)
        {
            rules = new();
            isEnabledRules = false;
            
            if (currentUser != null && (entityType is EntityTypes.Document or EntityTypes.Directory))
            {
                var settings = _customerSettingsService.Get(currentUser.CustomerId)?.ExternalLinksSettings;
                // Also false when settings exist but Rules is null, so no rule path is taken.
                var hasRule = settings?.Rules.FastAny() ?? false;
                
                if ((settings != null ? !settings.IsDisabled : _messageSettingsService.GetDefault(MessageKeys.LockExternalLink) == null))
                {
                    return true;
                }

                if ((settings?.IsEnabledRules ?? false) && hasRule)
                {
                    isEnabledRules = true;
                    
                    // A document is judged by its containing directory; any other type cannot
                    // reach this point.
                    long? directoryId = entityType switch
                    {
                        EntityTypes.Document => _documentService.GetDocuments(new List<long> { entityId })?.FirstOrDefault()?.DirectoryId,
                        EntityTypes.Directory => entityId,
                        _ => throw new SwitchExpressionException(entityType)
                    };
                    
                    if (!directoryId.HasValue)
                    {
                        // A document that cannot be found disallows links, but isEnabledRules has
                        // already been set to true.
                        return false;
                    }
                    
                    // The root directory's type is preferred; the directory's own type is used
                    // when no root is returned, and an InternalServerError is thrown when neither
                    // gives a type.
                    var rootDir = _directoryService.GetRoot(directoryId.Value);
                    var dirType = rootDir != null ? rootDir.Type : _directoryService.GetDirectory(directoryId.Value)?.Type;
                    
                    if (!dirType.HasValue)
                    {
                        throw new ApiException(ApiStatusCode.InternalServerError, 500, $"Not found directory {directoryId.Value}");
                    }
                    
                    var roles = currentUser.Roles?.Select(x => x.Id).ToList() ?? new List<long>(0);

                    foreach (var rule in settings.Rules)
                    {
                        // A rule with no roles never matches, because the join with the user's
                        // role ids is then empty.
                        var ruleRoles = rule.Roles?.Select(x => x.Id).ToList() ?? new List<long>(0);
                        var ruleDirs = rule.ExternalLinkRuleDirectory ?? new List<ExternalLinkRuleDirectory>(0);
                        
                        // валидация на совпадение правила текущей дире(файлу) и ролью пользователя
                        if (roles.Join(ruleRoles,x=>x, y=>y,(x,_)=>x).FastAny())
                        {
                            // валидация на соблюдение типа директории
                            if (!ruleDirs.FastAny() || ruleDirs.Contains(MapDirectoryType(dirType.Value)))
                            {
                                rules.Add(rule);
                            }
                        }
                    }
                    
                    return rules.FastAny();
                }
            }

            return false;
        }
        
        /// <summary>
        /// Throws AccessDeniedToRead when userId owns any project linking to the flexible table,
        /// and returns normally otherwise. The link ids are looked up as project ids, so only links
        /// that resolve to projects are checked.
        /// </summary>
        private void IsFlexibleTableAvailableToUnshare(long flexibleTableId, long userId,
            User user)
        {
            var entityIds = _flexibleTableService.HasLinksToFlexibleTable(flexibleTableId, user);
            var ownerIds = 
                _projectService.GetProjects(entityIds.ToList()).Select(x => x.OwnerId).ToList();

            if (ownerIds.Contains(userId))
            {
                throw new ApiException(ApiStatusCode.AccessDeniedToRead, "The user is an owner of a project with links to flexible tables");
            }
        }
        
        /// <summary>
        /// Before a user loses access to a project, every flexible table linked to it that the user
        /// owns must also be shareable by the project owner with ShareWrite; the first table that
        /// is not throws AccessDeniedToShare. A missing project, missing owner or null table list
        /// skips the check.
        /// </summary>
        private void CheckProjectToEntityLinks(long projectId, long userId, User user)
        {
            var project = _projectService.GetProjects(new List<long> { projectId }).FirstOrDefault();
            if (project != null)
            {
                var projectLinks = _flexibleTableService.GetTableIdsByProjectId(projectId, user)?.Where(x => x.OwnerId == userId).Select(x => x.Id)
                    .ToList();
                var flexibleTableIdsWithUserAccess = projectLinks;
                var projectOwner = _userService.Get(project.OwnerId);

                if (projectOwner != null && flexibleTableIdsWithUserAccess != null)
                {
                    foreach (var flexibleTableId in flexibleTableIdsWithUserAccess)
                    {
                        var rights = _flexibleTableService.HasRights(projectOwner, flexibleTableId, AccessType.ShareWrite);

                        if (rights == null)
                        {
                            throw new ApiException(ApiStatusCode.AccessDeniedToShare, $"The project {projectId} has links to flexible tables but the project owner does not have rights to a flexible table {flexibleTableId}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts a directory type to the kind used in external-link rules; any type not listed
        /// maps to Default.
        /// </summary>
        private static ExternalLinkRuleDirectory MapDirectoryType(DirectoryType type)
        {
            return type switch
            {
                DirectoryType.TeamFile => ExternalLinkRuleDirectory.TeamFiles,
                DirectoryType.UserFile => ExternalLinkRuleDirectory.PersonalFiles,
                DirectoryType.ServiceFile => ExternalLinkRuleDirectory.ServiceFiles,
                _ => ExternalLinkRuleDirectory.Default
            };
        }
    }
}

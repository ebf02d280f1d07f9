/*
 * Lists the users who take part in an entity, each with their access type. It gathers candidate
 * user ids from the project owner, when the entity is a project, and from the entity's access
 * rights. It then queries users limited to those ids with the request's search text, paging and
 * sorting. Each user is reported with the Owner type or the type granted in the access rights.
 * Users with no type are skipped, and an avatar URL is added for users whose avatar info is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Projects;
using Storage.Server.Services.Users;
using Storage.Server.Contracts.Chat.V2.Users;
using Storage.Server.Contracts.V2.Users;
using Storage.Server.Common.Helpers;

namespace Storage.Server.Controllers.Services.Impl;

public sealed class EntityParticipantsSearchService : IEntityParticipantsSearchService
{
    private readonly ISharedService _sharedService;
    private readonly IUserService _userService;
    private readonly IProjectService _projectService;
    private readonly IAvatarManager _avatarManager;

    public EntityParticipantsSearchService(
        IProjectService projectService,
        ISharedService sharedService,
        IUserService userService,
        IAvatarManager avatarManager)
    {
        _projectService = projectService;
        _sharedService = sharedService;
        _userService = userService;
        _avatarManager = avatarManager;
    }

    public IEnumerable<object> SearchEntityParticipants(EntityParticipantsSearchRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.User);

        var allIds = new List<long>();
        if (request.EntityType == EntityTypes.Project)
        {
            var project = _projectService.GetProject(request.User, request.EntityId);
            allIds.Add(project.OwnerId);
            // The request is modified here: OwnerId is overwritten with the project owner, and the
            // loop below relies on it. For other entity types, OwnerId is whatever the caller
            // supplied.
            request.OwnerId = project.OwnerId;
        }

        var rights = _sharedService.CheckAccessRightResponse(request.EntityType, request.EntityId, request.User);
        if (rights != null)
        {
            foreach (var principalId in rights?.UserAccessRights ?? new List<UserAccessRight>())
            {
                allIds.Add(principalId.PrincipalId);
            }
        }

        var conditions = new UserListConditions
        {
            Query = request.Query,
            Count = request.Size,
            Offset = request.Offset,
            SortOrderField = request.SortOrderField,
            SortOrder = request.SortOrder,
            Ids = allIds,
            CanLikeSearch = true
        };

        // Paging is applied by the user query before the filter below, so a page can hold fewer
        // than Size entries.
        var users = _userService.Get(conditions).ToList();
        var result = new List<object>(users.Count);
        foreach (var user in users)
        {
            // The owner always gets AccessType.Owner, whatever the access rights say. Anyone else
            // takes the type of their first matching access right entry.
            var right = user.Id == request.OwnerId
                ? AccessType.Owner
                : rights?.UserAccessRights?.FirstOrDefault(x => x.PrincipalId == user.Id)?.Type;
            if (!allIds.Contains(user.Id) || right == null)
            {
                continue;
            }

            // Avatar info is looked up one user at a time, and only for users flagged HasAvatar.
            // The URL is built from the user's context token only when info comes back.
            var avatarInfo = user.HasAvatar
                ? _avatarManager.GetAvatarsInfo(new[] { user.Id }, AvatarType.User).FirstOrDefault()
                : null;
            var avatarUrl = avatarInfo != null
                ? UrlsHelper.GetAvatarUrlToken(user.Id, user.ApiContext?.Token)
                : null;

            // Results are anonymous objects with EntityType cast to int. Name fields come from the
            // user's Contact and are null when there is no Contact.
            result.Add(new
            {
                EntityId = request.EntityId,
                EntityType = (int)request.EntityType,
                user.Id,
                Type = right,
                user.Name,
                user.Email,
                user.Status,
                Avatar = avatarUrl,
                user.Contact?.FirstName,
                user.Contact?.Surname
            });
        }

        return result;
    }
}

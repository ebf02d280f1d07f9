using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Groups;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Groups;

namespace Storage.Server.Services.Impl.Groups;

/// <summary>
/// Groups of entities (contacts and others) with access checks: a user reaches the groups he owns
/// and the groups shared with him (user or role rights on <see cref="EntityTypes.Groups"/>).
/// </summary>
public sealed class GroupService : IGroupService
{
    private readonly IGroupRepository _groupRepository;
    private readonly IAccessRightsService _accessRightsService;

    public GroupService(IGroupRepository groupRepository, IAccessRightsService accessRightsService)
    {
        _groupRepository = groupRepository;
        _accessRightsService = accessRightsService;
    }

    /// <summary>
    /// Without ids, the groups the user owns; with ids, those of them the user owns or may read.
    /// </summary>
    public List<GroupEntity> GetByOwner(User user, List<long> ids)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (!ids.FastAny())
        {
            return _groupRepository.GetByOwnerId(user.Id);
        }

        return _groupRepository.GetByIds(GetAllowedIds(ids, user));
    }

    /// <summary>
    /// Memberships of the given entities in the groups of this entity type that the user reaches.
    /// </summary>
    public List<GroupRelation> GetRelations(User user, List<long> entityIds, EntityTypes entityTypes)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (!entityIds.FastAny())
        {
            return new List<GroupRelation>(0);
        }

        var groupIds = Get(new GroupRequest
        {
            User = user,
            EntityIds = entityIds,
            EntityTypes = entityTypes
        }).Select(x => x.Id).Distinct().ToList();

        return _groupRepository.GetRelations(groupIds, entityIds);
    }

    /// <summary>
    /// The user's own groups and, unless DoNotConcat is set, the requested ids he may read and the
    /// groups shared with him.
    /// </summary>
    public List<GroupEntity> Get(GroupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.User);

        return _groupRepository.Get(WithReachableIds(request));
    }

    /// <summary>
    /// Member counts of the groups that <see cref="Get"/> returns for the same request; groups
    /// with no member are left out.
    /// </summary>
    public List<Counters> GetCount(GroupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.User);

        // The repository counts only the listed groups, so without ids the reachable groups are
        // looked up first.
        var ids = _groupRepository.Get(WithReachableIds(request)).Select(x => x.Id).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new List<Counters>(0);
        }

        return _groupRepository.GetCount(new GroupRequest
        {
            Ids = ids,
            User = request.User,
            EntityTypes = request.EntityTypes,
            Like = request.Like,
            DoNotConcat = false
        });
    }

    public bool HasRights(long groupId, User user, AccessType accessType = AccessType.None)
    {
        if (user == null)
        {
            return false;
        }

        var group = _groupRepository.GetByIds(new List<long> { groupId }).FirstOrDefault();
        if (group == null)
        {
            return false;
        }

        return group.OwnerId == user.Id
               || _accessRightsService.HasRights(groupId, user, EntityTypes.Groups, accessType);
    }

    /// <summary>
    /// True only when the user has the right on every one of the groups.
    /// </summary>
    public bool HasRights(List<long> groupIds, User user, AccessType accessType = AccessType.None)
    {
        if (user == null || groupIds == null)
        {
            return false;
        }

        var distinct = groupIds.Distinct().ToList();
        return GetAllowedIds(distinct, user, accessType).Count == distinct.Count;
    }

    /// <summary>
    /// The ids (in the given order, each once) of existing groups that the user owns or holds the
    /// right on.
    /// </summary>
    public List<long> GetAllowedIds(List<long> groupIds, User user, AccessType accessType = AccessType.None)
    {
        if (user == null || !groupIds.FastAny())
        {
            return new List<long>(0);
        }

        var groups = _groupRepository.GetByIds(groupIds.Distinct().ToList());
        var allowed = new HashSet<long>(groups.Where(x => x.OwnerId == user.Id).Select(x => x.Id));

        var others = groups.Where(x => x.OwnerId != user.Id).Select(x => x.Id).ToList();
        if (others.Count > 0)
        {
            foreach (var id in _accessRightsService.HasRights(others, user, EntityTypes.Groups, accessType))
            {
                allowed.Add(id);
            }
        }

        return groupIds.Distinct().Where(allowed.Contains).ToList();
    }

    /// <summary>
    /// A copy of the request whose ids (joined to the owner's groups by the repository) are the
    /// requested ids the user may read, or, when none were asked for, the groups shared with him.
    /// </summary>
    private GroupRequest WithReachableIds(GroupRequest request)
    {
        var result = new GroupRequest
        {
            Ids = request.Ids,
            EntityIds = request.EntityIds,
            User = request.User,
            Like = request.Like,
            EntityTypes = request.EntityTypes,
            DoNotConcat = request.DoNotConcat
        };

        if (request.DoNotConcat)
        {
            return result;
        }

        result.Ids = request.Ids.FastAny()
            ? GetAllowedIds(request.Ids, request.User, AccessType.Read)
            : _accessRightsService.GetRightIds(request.User, EntityTypes.Groups, AccessType.Read);

        return result;
    }
}

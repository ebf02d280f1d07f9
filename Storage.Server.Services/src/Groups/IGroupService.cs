/*
 * Contract for reading groups, their relations to entities and their counters, and for checking a
 * user's rights on one or many groups.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Groups;

namespace Storage.Server.Services.Groups;

public interface IGroupService
{
    List<GroupEntity> GetByOwner(User user, List<long> ids);
    List<GroupRelation> GetRelations(User user, List<long> entityIds, EntityTypes entityTypes);
    List<GroupEntity> Get(GroupRequest request);
    List<Counters> GetCount(GroupRequest request);
    /// <summary>
    /// When accessType is omitted, it defaults to AccessType.None, here and in the two members
    /// below.
    /// </summary>
    bool HasRights(long groupId, User user, AccessType accessType = AccessType.None);
    bool HasRights(List<long> groupIds, User user, AccessType accessType = AccessType.None);
    /// <summary>
    /// Returns a list of ids for the given groups, where the list form of HasRights returns a
    /// single bool.
    /// </summary>
    List<long> GetAllowedIds(List<long> groupIds, User user, AccessType accessType = AccessType.None);
}

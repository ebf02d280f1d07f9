using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Entities;

namespace Storage.Server.Dal.Groups;

/// <summary>
/// Groups and the entities they hold.
/// </summary>
public interface IGroupRepository
{
    void RemoveRelation(long groupId, long entityId);

    void AddRelation(long groupId, long entityId);

    void Delete(long id);

    List<long> GetRelations(long groupId);

    List<GroupRelation> GetRelations(ICollection<long> groupIds, ICollection<long> entityIds = null);

    GroupEntity Save(GroupEntity item);

    List<GroupEntity> Get(GroupRequest request);

    /// <summary>
    /// The groups of a customer, whoever owns them.
    /// </summary>
    List<GroupEntity> Get(long customerId);

    List<GroupEntity> GetByOwnerId(long userId);

    List<Counters> GetCount(GroupRequest request);

    List<GroupEntity> GetByIds(ICollection<long> ids);
}

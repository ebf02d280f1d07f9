/*
 * Declares storage for per-user hidden entity records, addressed either by record id or by entity
 * type, entity id and user id together.
 */
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.UserHiddenEntity;

namespace Storage.Server.Dal.UserHiddenEntities;

public interface IUserHiddenEntitiesRepository
{
    long Save(UserHiddenEntitiy item);

    UserHiddenEntitiy Get(long id);

    List<UserHiddenEntitiy> GetByEntity(EntityTypes type, long entityId, long userId);

    List<long> GetIdsByEntityIds(List<long> entityIds, EntityTypes type, long userId);

    void Remove(long id);

    void Remove(EntityTypes type, long entityId, long userId);
}

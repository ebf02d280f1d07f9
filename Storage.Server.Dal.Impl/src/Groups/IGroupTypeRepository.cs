/*
 * Contract for saving a group type and listing one customer's group types.
 */
using Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace Storage.Server.Dal.Impl.Groups
{
    public interface IGroupTypeRepository
    {
        GroupTypeEntity Save(GroupTypeEntity item);
        List<GroupTypeEntity> Get(int customerId);
    }
}

/*
 * Contract for saving group types and listing them for one customer.
 */
using System.Collections.Generic;

namespace Storage.Dal.Postgre.Impl.Groups;

public interface IGroupTypeRepository
{
    GroupTypeEntity Save(GroupTypeEntity item);
    List<GroupTypeEntity> Get(int customerId);
}

/*
 * Saves one FlexibleFieldValue and returns it, and reads values for a list of entity ids or by a
 * FlexibleFieldValueRequest.
 */
using System.Collections.Generic;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Dal.FlexibleTables;

public interface IFlexibleFieldValueRepository
{
    FlexibleFieldValue Save(FlexibleFieldValue item);
    List<FlexibleFieldValue> GetByIds(List<long> entityIds);
    List<FlexibleFieldValue> Get(FlexibleFieldValueRequest request);
}

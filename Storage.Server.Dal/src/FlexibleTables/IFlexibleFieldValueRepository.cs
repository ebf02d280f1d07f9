/*
 * Saves single flexible field values and reads them by entity ids or by a
 * FlexibleFieldValueRequest.
 */
using Storage.Server.Dal.FlexibleTables.Entites;
using System.Collections.Generic;

namespace Storage.Server.Dal.FlexibleTables;

public interface IFlexibleFieldValueRepository
{
    FlexibleFieldValue Save(FlexibleFieldValue item);

    List<FlexibleFieldValue> GetByIds(List<long> entityIds);

    List<FlexibleFieldValue> Get(FlexibleFieldValueRequest request);
}

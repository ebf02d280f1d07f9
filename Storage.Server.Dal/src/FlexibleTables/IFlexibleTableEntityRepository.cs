using System.Collections.Generic;
using Dapper;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Dal.FlexibleTables;

/// <summary>
/// Rows (entities) of flexible tables and their field values.
/// </summary>
public interface IFlexibleTableEntityRepository
{
    List<FlexibleTableEntity> Save(List<FlexibleTableEntity> items);

    List<FlexibleTableEntity> Get(List<long> ids);

    List<FlexibleFieldValue> Get(FlexibleTableEntityItemRequest request);

    /// <summary>
    /// Runs a prepared statement that writes field values.
    /// </summary>
    void Save(string query, DynamicParameters parameters);

    long CountByTable(long tableId);

    long LastOrderByTable(long tableId);

    void UpdateOrder(long id, long tableId, long order);

    void Delete(List<long> ids);

    void DeleteByTableId(long tableId);
}

using System.Collections.Generic;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Dal.FlexibleTables;

/// <summary>
/// Fields (columns) of flexible tables.
/// </summary>
public interface IFlexibleTableFieldRepository
{
    List<FlexibleTableField> GetByTable(long tableId);

    /// <summary>
    /// Number of rows of the tables that match the given conditions and joins.
    /// </summary>
    long GetTotalCount(List<long> entityIds, List<string> conditions, List<long> tableIds, List<string> joins, object param);

    List<FlexibleTableField> GetIds(List<long> ids);

    /// <summary>
    /// The value table that stores fields of the given type.
    /// </summary>
    TableByType GetTableByType(FlexibleTableFieldType type);

    List<FlexibleTableField> Save(List<FlexibleTableField> items);

    void UpdateTableFieldOrder(long id, long tableId, long order);

    List<FlexibleTableField> Update(List<FlexibleTableField> items);

    void DeleteByIds(List<long> ids);
}

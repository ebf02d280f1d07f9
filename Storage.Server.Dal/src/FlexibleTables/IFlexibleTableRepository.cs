using System.Collections.Generic;
using Storage.Server.Contracts.FlexibleTable;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Dal.FlexibleTables;

/// <summary>
/// Flexible tables themselves.
/// </summary>
public interface IFlexibleTableRepository
{
    List<FlexibleTable> Get(List<long> ids);

    /// <summary>
    /// The tables the user owns or may reach; with includeAccessType each carries the user's access.
    /// </summary>
    List<FlexibleTable> GetWithAccess(List<long> ids, long userId, bool includeAccessType = false);

    List<FlexibleTable> Get(FlexibleTableRequest request);

    List<FlexibleTable> GetByProjectId(long projectId);

    FlexibleTable Save(FlexibleTable item);

    FlexibleTable UpdateTable(FlexibleTable item);

    FlexibleTable ChangeStatus(long tableId, int newStatus, long? userId);

    FlexibleTable ChangeState(List<long> ids, FlexibleTableState newState, long? userId);

    void Delete(long id);
}

/*
 * Declares the service contract for flexible tables, their fields and entities, covering reads,
 * saves, ordering, status and state changes, deletion and trash clearing. Every member takes a
 * User argument, so each call runs for a specific caller. Most members are synchronous; GetAsync
 * and ClearTrash return a Task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts.FlexibleTable;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.FlexibleTables.Entites;
using Storage.Server.Services.FlexibleTables.Entities;

namespace Storage.Server.Services.FlexibleTables;

public interface IFlexibleTableService
{
    void DeleteByEntityIds(List<long> ids, User user);

    FlexibleTable GetById(long id, User user);

    Task<List<FlexibleTableModel>> GetAsync(FlexibleTableRequest request, User user);

    /// <summary>
    /// Save is overloaded by argument type: one table, a list of entities or a list of fields, each
    /// returning the same type it receives.
    /// </summary>
    FlexibleTable Save(FlexibleTable item, User user);

    /// <summary>
    /// Returns the saved objects as string-keyed dictionaries rather than typed entities.
    /// </summary>
    List<IDictionary<string, object>> SaveObjects(SaveEntityRequest request, User user);
    List<FlexibleTableEntity> Save(List<FlexibleTableEntity> items, User user);
    List<FlexibleTableField> Save(List<FlexibleTableField> items, User user);

    List<FlexibleTableField> GetByTable(long tableId, User user);

    /// <summary>
    /// Returns one page of items as string-keyed dictionaries, wrapped in a PagingResult.
    /// </summary>
    PagingResult<IDictionary<string, object>> GetItems(FlexibleTableItemsRequest request, User user);

    /// <summary>
    /// Returns full FlexibleTable objects rather than bare ids.
    /// </summary>
    List<FlexibleTable> GetTableIdsByProjectId(long projectId, User user);

    void ChangeOrderField(ChangeFlexibleTableItemOrderRequest request, User user);

    void ChangeOrderEntity(ChangeFlexibleTableItemOrderRequest request, User user);

    FlexibleTable UpdateTable(FlexibleTable item, User user);

    List<FlexibleTableField> UpdateTableField(List<FlexibleTableField> items, User user);

    void DeleteTableFieldByIds(FlexibleTableFieldDeleteRequest request, User user);

    void DeleteTableById(long id, User user);

    /// <summary>
    /// AccessType is written fully qualified because Storage.Server.Contracts itself is not
    /// imported in this file; the result is a nullable long, not a bool.
    /// </summary>
    long? HasRights(User user, long tableId, Storage.Server.Contracts.AccessType accessType);

    /// <summary>
    /// ChangeStatus takes one id and a raw int, whereas ChangeState takes a list of ids and a
    /// FlexibleTableState.
    /// </summary>
    void ChangeStatus(long id, int status, User user);

    void ChangeState(List<long> ids, FlexibleTableState state, User user);

    Task ClearTrash(User user);
    IEnumerable<long> HasLinksToFlexibleTable(long tableId, User user);
}

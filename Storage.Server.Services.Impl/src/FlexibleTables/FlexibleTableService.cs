using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.FlexibleTable;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using Storage.Server.Dal.Projects;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.FlexibleTables;
using Storage.Server.Services.FlexibleTables.Entities;

namespace Storage.Server.Services.Impl.FlexibleTables;

/// <summary>
/// Flexible (user-defined) tables: the table, its fields (columns) and its entities (rows), whose
/// cell values are kept in one value table per field type. The owner has every right; other users
/// act through their user or role rights on <see cref="EntityTypes.FlexibleTable"/>.
/// </summary>
public sealed class FlexibleTableService : IFlexibleTableService
{
    /// <summary> Row keys of <see cref="GetItems"/> and <see cref="SaveObjects"/> beside the field names. </summary>
    private const string IdKey = "Id";
    private const string OrderKey = "Order";

    private const string EntityOrder = "ORDER BY fte.\"Order\", fte.\"Id\"";

    private readonly IFlexibleTableRepository _flexibleTableRepository;
    private readonly IFlexibleTableFieldRepository _flexibleTableFieldRepository;
    private readonly IFlexibleTableEntityRepository _flexibleTableEntityRepository;
    private readonly IProjectFlexibleTableLinkRepository _projectFlexibleTableLinkRepository;
    private readonly IAccessRightsService _accessRightsService;

    public FlexibleTableService(IFlexibleTableRepository flexibleTableRepository,
        IFlexibleTableFieldRepository flexibleTableFieldRepository,
        IFlexibleTableEntityRepository flexibleTableEntityRepository,
        IProjectFlexibleTableLinkRepository projectFlexibleTableLinkRepository,
        IAccessRightsService accessRightsService)
    {
        _flexibleTableRepository = flexibleTableRepository;
        _flexibleTableFieldRepository = flexibleTableFieldRepository;
        _flexibleTableEntityRepository = flexibleTableEntityRepository;
        _projectFlexibleTableLinkRepository = projectFlexibleTableLinkRepository;
        _accessRightsService = accessRightsService;
    }

    #region Tables

    /// <summary>
    /// The table with the user's access on it, or null when no table has this id.
    /// </summary>
    public FlexibleTable GetById(long id, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var table = _flexibleTableRepository.Get(new List<long> { id }).FirstOrDefault();
        if (table == null)
        {
            return null;
        }

        if (table.OwnerId == user.Id)
        {
            table.AccessType = AccessType.Owner;
            return table;
        }

        var rights = _accessRightsService.GetRights(new List<long> { id }, user, EntityTypes.FlexibleTable, AccessType.Read);
        if (!rights.TryGetValue(id, out var right) || !right.HasAccess)
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have rights to table {id}");
        }

        table.AccessType = right.Type;
        return table;
    }

    /// <summary>
    /// The tables the user owns or reaches (as the request's access kind says), each with the
    /// projects it is linked to and its order there.
    /// </summary>
    public Task<List<FlexibleTableModel>> GetAsync(FlexibleTableRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        request ??= new FlexibleTableRequest();
        // The repository computes owner and access for OwnerId, so it is always the caller.
        request.OwnerId = user.Id;

        var tables = _flexibleTableRepository.Get(request);
        var models = tables.Select(x => x.ToModel()).ToList();
        if (models.Count == 0)
        {
            return Task.FromResult(models);
        }

        var links = _projectFlexibleTableLinkRepository.GetByProjectIds(new ProjectFlexibleTableLinkRequest
        {
            TableIds = models.Select(x => x.Id).Distinct().ToList()
        });
        var linksByTable = links.GroupBy(x => x.TableId).ToDictionary(x => x.Key, x => x.ToList());
        foreach (var model in models)
        {
            model.ProjectIdsWithOrder = linksByTable.TryGetValue(model.Id, out var tableLinks)
                ? tableLinks.Select(x => new OrderInProjectItem { ProjectId = x.ProjectId, Order = x.Order }).ToList()
                : new List<OrderInProjectItem>(0);
        }

        return Task.FromResult(models);
    }

    /// <summary>
    /// A new table (Id 0) belongs to the user and his customer and starts active; an existing one
    /// needs the Write right and keeps its owner and customer.
    /// </summary>
    public FlexibleTable Save(FlexibleTable item, User user)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(user);

        if (item.Id == 0)
        {
            item.OwnerId = user.Id;
            item.CustomerId = user.CustomerId;
            var created = _flexibleTableRepository.Save(item);
            // The insert leaves State unset, and table lists skip rows without a state.
            var active = _flexibleTableRepository.ChangeState(new List<long> { created.Id }, FlexibleTableState.Active, null) ?? created;
            active.AccessType = AccessType.Owner;
            return active;
        }

        var stored = CheckRights(item.Id, user, AccessType.Write);
        item.OwnerId = stored.OwnerId;
        item.CustomerId = stored.CustomerId;
        return _flexibleTableRepository.Save(item);
    }

    public FlexibleTable UpdateTable(FlexibleTable item, User user)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(user);

        CheckRights(item.Id, user, AccessType.Write);
        return _flexibleTableRepository.UpdateTable(item);
    }

    public void ChangeStatus(long id, int status, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        CheckRights(id, user, AccessType.Write);
        _flexibleTableRepository.ChangeStatus(id, status, user.Id);
    }

    /// <summary>
    /// Moving tables to the Delete state needs the Delete right on each, any other state Write.
    /// </summary>
    public void ChangeState(List<long> ids, FlexibleTableState state, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (!ids.FastAny())
        {
            return;
        }

        var accessType = state == FlexibleTableState.Delete ? AccessType.Delete : AccessType.Write;
        var distinct = ids.Distinct().ToList();
        foreach (var id in distinct)
        {
            CheckRights(id, user, accessType);
        }

        _flexibleTableRepository.ChangeState(distinct, state, user.Id);
    }

    /// <summary>
    /// Removes the table with its fields, rows, values, rights and project links.
    /// </summary>
    public void DeleteTableById(long id, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        CheckRights(id, user, AccessType.Delete);
        _flexibleTableRepository.Delete(id);
    }

    /// <summary>
    /// Removes for good the user's own tables that are in the Delete state.
    /// </summary>
    public Task ClearTrash(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var deleted = _flexibleTableRepository.Get(new FlexibleTableRequest
        {
            OwnerId = user.Id,
            State = FlexibleTableState.Delete,
            FlexibleTableRequestIncludeAcccessType = FlexibleTableRequestIncludeAcccessType.OnlyOwner
        });
        foreach (var table in deleted.Where(x => x.OwnerId == user.Id))
        {
            _flexibleTableRepository.Delete(table.Id);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The table's id when the user owns it or holds the right, otherwise (or when no such table
    /// exists) null.
    /// </summary>
    public long? HasRights(User user, long tableId, AccessType accessType)
    {
        if (user == null)
        {
            return null;
        }

        var table = _flexibleTableRepository.Get(new List<long> { tableId }).FirstOrDefault();
        if (table == null)
        {
            return null;
        }

        if (table.OwnerId == user.Id
            || _accessRightsService.HasRights(tableId, user, EntityTypes.FlexibleTable, accessType))
        {
            return table.Id;
        }

        return null;
    }

    /// <summary>
    /// The tables linked to the project.
    /// </summary>
    public List<FlexibleTable> GetTableIdsByProjectId(long projectId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        return _flexibleTableRepository.GetByProjectId(projectId);
    }

    /// <summary>
    /// Ids of the projects linked to the table.
    /// </summary>
    public IEnumerable<long> HasLinksToFlexibleTable(long tableId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        return (_projectFlexibleTableLinkRepository.GetByTableId(tableId) ?? Enumerable.Empty<ProjectFlexibleTableLink>())
            .Select(x => x.ProjectId)
            .Distinct()
            .ToList();
    }

    #endregion

    #region Fields

    public List<FlexibleTableField> GetByTable(long tableId, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        CheckRights(tableId, user, AccessType.Read);
        return _flexibleTableFieldRepository.GetByTable(tableId)
            .OrderBy(x => x.Order)
            .ThenBy(x => x.Id)
            .ToList();
    }

    /// <summary>
    /// New fields (Id 0) are added to their table, existing ones rewritten; a field name already
    /// used in the table fails the whole batch.
    /// </summary>
    public List<FlexibleTableField> Save(List<FlexibleTableField> items, User user)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(user);

        if (items.Count == 0)
        {
            return items;
        }

        foreach (var tableId in items.Select(x => x.TableId).Distinct())
        {
            CheckRights(tableId, user, AccessType.Write);
        }

        CheckFieldsOfTables(items.Where(x => x.Id != 0).ToList());
        return _flexibleTableFieldRepository.Save(items);
    }

    /// <summary>
    /// Rewrites name, pattern, format, view and order of existing fields; their table and type stay.
    /// </summary>
    public List<FlexibleTableField> UpdateTableField(List<FlexibleTableField> items, User user)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(user);

        if (items.Count == 0)
        {
            return items;
        }

        var stored = _flexibleTableFieldRepository.GetIds(items.Select(x => x.Id).Distinct().ToList());
        var missing = items.Select(x => x.Id).Except(stored.Select(x => x.Id)).ToList();
        if (missing.Count > 0)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Flexible table fields not found {string.Join(",", missing)}");
        }

        foreach (var tableId in stored.Select(x => x.TableId).Distinct())
        {
            CheckRights(tableId, user, AccessType.Write);
        }

        return _flexibleTableFieldRepository.Update(items);
    }

    /// <summary>
    /// Deletes those of the fields that belong to the table, with their values.
    /// </summary>
    public void DeleteTableFieldByIds(FlexibleTableFieldDeleteRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        CheckRights(request.TableId, user, AccessType.Write);
        if (!request.Ids.FastAny())
        {
            return;
        }

        var ids = _flexibleTableFieldRepository.GetIds(request.Ids.Distinct().ToList())
            .Where(x => x.TableId == request.TableId)
            .Select(x => x.Id)
            .ToList();
        _flexibleTableFieldRepository.DeleteByIds(ids);
    }

    public void ChangeOrderField(ChangeFlexibleTableItemOrderRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        CheckRights(request.TableId, user, AccessType.Write);
        var field = _flexibleTableFieldRepository.GetIds(new List<long> { request.Id }).FirstOrDefault();
        if (field == null || field.TableId != request.TableId)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Field {request.Id} not found in table {request.TableId}");
        }

        _flexibleTableFieldRepository.UpdateTableFieldOrder(request.Id, request.TableId, request.Order);
    }

    #endregion

    #region Entities (rows)

    /// <summary>
    /// One page of the table's rows, in row order; each row maps the field names to the typed
    /// values, beside "Id" and "Order". TotalCount counts every row that matches.
    /// </summary>
    public PagingResult<IDictionary<string, object>> GetItems(FlexibleTableItemsRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        CheckRights(request.TableId, user, AccessType.Read);
        var fields = _flexibleTableFieldRepository.GetByTable(request.TableId).ToDictionary(x => x.Id);

        var parameters = new DynamicParameters();
        var conditions = new List<string>();
        if (request.Conditions.FastAny())
        {
            for (var i = 0; i < request.Conditions.Count; i++)
            {
                var condition = request.Conditions[i];
                var field = GetField(fields, condition.FieldId, request.TableId);
                var table = GetValueTable(field);
                conditions.Add($"SELECT {table.EntityIdField} FROM {table.Name} {table.Alias} " +
                               $"WHERE {table.FieldId} = {table.ParamPrefix}conditionField{i} AND {table.FieldValue} = {table.ParamPrefix}conditionValue{i}");
                parameters.Add($"conditionField{i}", field.Id);
                parameters.Add($"conditionValue{i}", ToStoredValue(field, Convert.ToString(condition.Value, CultureInfo.InvariantCulture)));
            }
        }

        var tableIds = new List<long> { request.TableId };
        var totalCount = _flexibleTableFieldRepository.GetTotalCount(request.EntityIds, conditions, tableIds, null, parameters);

        var values = _flexibleTableEntityRepository.Get(new FlexibleTableEntityItemRequest
        {
            TableIds = tableIds,
            EntityIds = request.EntityIds,
            Conditions = conditions,
            Order = EntityOrder,
            Offset = Math.Max(request.Offset, 0),
            Size = request.Size > 0 ? request.Size : int.MaxValue,
            Param = parameters
        });

        return new PagingResult<IDictionary<string, object>>
        {
            Items = ToRows(values, fields),
            Offset = (int)Math.Min(Math.Max(request.Offset, 0), int.MaxValue),
            TotalCount = totalCount
        };
    }

    /// <summary>
    /// Saves the rows of one table (a new row for Id 0) with their cell values; an empty or null
    /// value clears the cell. Returns the saved rows as <see cref="GetItems"/> gives them.
    /// </summary>
    public List<IDictionary<string, object>> SaveObjects(SaveEntityRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        CheckRights(request.TableId, user, AccessType.Write);
        if (!request.Items.FastAny())
        {
            return new List<IDictionary<string, object>>(0);
        }

        var entities = request.Items.Select(x => new FlexibleTableEntity
        {
            Id = x.Id,
            TableId = request.TableId,
            Order = x.Order,
            Items = x.Values?.Select(v => new FlexibleTableEntityItem { FieldId = v.ColumnId, Value = v.Value }).ToList()
        }).ToList();

        var saved = SaveEntities(request.TableId, entities);
        var ids = saved.Select(x => x.Id).ToList();
        var rows = ToRows(_flexibleTableEntityRepository.Get(new FlexibleTableEntityItemRequest
        {
            TableIds = new List<long> { request.TableId },
            EntityIds = ids,
            Order = EntityOrder,
            Size = ids.Count
        }), _flexibleTableFieldRepository.GetByTable(request.TableId).ToDictionary(x => x.Id));

        // The rows come back in the order of the request's items.
        var rowsById = rows.ToDictionary(x => (long)x[IdKey]);
        return ids.Distinct().Where(rowsById.ContainsKey).Select(x => rowsById[x]).ToList();
    }

    /// <summary>
    /// Saves rows (a new row for Id 0) with the cell values they carry in Items.
    /// </summary>
    public List<FlexibleTableEntity> Save(List<FlexibleTableEntity> items, User user)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(user);

        if (items.Count == 0)
        {
            return items;
        }

        var result = new List<FlexibleTableEntity>(items.Count);
        foreach (var group in items.GroupBy(x => x.TableId))
        {
            CheckRights(group.Key, user, AccessType.Write);
            result.AddRange(SaveEntities(group.Key, group.ToList()));
        }

        return result;
    }

    /// <summary>
    /// Deletes the rows with their values; the Write right is needed on each row's table.
    /// </summary>
    public void DeleteByEntityIds(List<long> ids, User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        if (!ids.FastAny())
        {
            return;
        }

        var entities = _flexibleTableEntityRepository.Get(ids.Distinct().ToList());
        foreach (var tableId in entities.Select(x => x.TableId).Distinct())
        {
            CheckRights(tableId, user, AccessType.Write);
        }

        _flexibleTableEntityRepository.Delete(entities.Select(x => x.Id).ToList());
    }

    public void ChangeOrderEntity(ChangeFlexibleTableItemOrderRequest request, User user)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(user);

        CheckRights(request.TableId, user, AccessType.Write);
        var entity = _flexibleTableEntityRepository.Get(new List<long> { request.Id }).FirstOrDefault();
        if (entity == null || entity.TableId != request.TableId)
        {
            throw new ApiException(ApiStatusCode.NotFound, $"Row {request.Id} not found in table {request.TableId}");
        }

        _flexibleTableEntityRepository.UpdateOrder(request.Id, request.TableId, request.Order);
    }

    #endregion

    #region Helpers

    /// <summary>
    /// The table, when the user owns it or holds the right; throws NotFound or NotAcceptable.
    /// </summary>
    private FlexibleTable CheckRights(long tableId, User user, AccessType accessType)
    {
        var table = _flexibleTableRepository.Get(new List<long> { tableId }).FirstOrDefault()
                    ?? throw new ApiException(ApiStatusCode.NotFound, $"Flexible table not found {tableId}");

        if (table.OwnerId != user.Id
            && !_accessRightsService.HasRights(tableId, user, EntityTypes.FlexibleTable, accessType))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, $"User {user.Id} does not have rights {accessType} to table {tableId}");
        }

        return table;
    }

    /// <summary>
    /// Existing fields must stay in the table they belong to.
    /// </summary>
    private void CheckFieldsOfTables(List<FlexibleTableField> existing)
    {
        if (existing.Count == 0)
        {
            return;
        }

        var stored = _flexibleTableFieldRepository.GetIds(existing.Select(x => x.Id).Distinct().ToList()).ToDictionary(x => x.Id);
        foreach (var item in existing)
        {
            if (!stored.TryGetValue(item.Id, out var field) || field.TableId != item.TableId)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Field {item.Id} not found in table {item.TableId}");
            }
        }
    }

    /// <summary>
    /// Writes the rows of one table and then, row by row, their cell values: each given cell is
    /// cleared and, when it has a value, written again in the value table of its field's type.
    /// </summary>
    private List<FlexibleTableEntity> SaveEntities(long tableId, List<FlexibleTableEntity> entities)
    {
        var existingIds = entities.Where(x => x.Id != 0).Select(x => x.Id).Distinct().ToList();
        if (existingIds.Count > 0)
        {
            var stored = _flexibleTableEntityRepository.Get(existingIds).ToDictionary(x => x.Id);
            var foreign = existingIds.Where(x => !stored.TryGetValue(x, out var entity) || entity.TableId != tableId).ToList();
            if (foreign.Count > 0)
            {
                throw new ApiException(ApiStatusCode.NotFound, $"Rows {string.Join(",", foreign)} not found in table {tableId}");
            }
        }

        var fields = _flexibleTableFieldRepository.GetByTable(tableId).ToDictionary(x => x.Id);
        // Every value is checked before anything is written.
        var cells = entities.Select(entity => (entity.Items ?? new List<FlexibleTableEntityItem>(0))
            .Select(item =>
            {
                var field = GetField(fields, item.FieldId, tableId);
                return (Field: field, Table: GetValueTable(field), Value: ToStoredValue(field, item.Value));
            }).ToList()).ToList();

        foreach (var entity in entities)
        {
            entity.TableId = tableId;
        }

        var saved = _flexibleTableEntityRepository.Save(entities);
        for (var i = 0; i < saved.Count; i++)
        {
            if (cells[i].Count == 0)
            {
                continue;
            }

            var parameters = new DynamicParameters();
            parameters.Add("tableId", tableId);
            parameters.Add("entityId", saved[i].Id);
            var sql = new System.Text.StringBuilder();
            for (var j = 0; j < cells[i].Count; j++)
            {
                var (field, table, value) = cells[i][j];
                var p = table.ParamPrefix;
                parameters.Add($"field{j}", field.Id);
                sql.Append($"DELETE FROM {table.Name} {table.Alias} WHERE {table.EntityIdField} = {p}entityId AND {table.FieldId} = {p}field{j}; ");
                if (value != null)
                {
                    parameters.Add($"value{j}", value);
                    sql.Append($"INSERT INTO {table.Name} ({table.EntityInsertFields}) VALUES ({p}tableId, {p}field{j}, {p}entityId, {p}value{j}); ");
                }
            }

            _flexibleTableEntityRepository.Save(sql.ToString(), parameters);
        }

        return saved;
    }

    private static FlexibleTableField GetField(Dictionary<long, FlexibleTableField> fields, long fieldId, long tableId)
    {
        if (!fields.TryGetValue(fieldId, out var field))
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"Field {fieldId} not found in table {tableId}");
        }

        return field;
    }

    private TableByType GetValueTable(FlexibleTableField field)
    {
        var table = _flexibleTableFieldRepository.GetTableByType(field.Type);
        if (string.IsNullOrEmpty(table?.Name))
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"Field {field.Id} has no value type ({field.Type})");
        }

        return table;
    }

    /// <summary>
    /// The text of a cell as the value its field's type stores (invariant culture); null for an
    /// empty cell, except that a string field keeps an empty string. A text that does not fit the
    /// type is a bad request.
    /// </summary>
    private static object ToStoredValue(FlexibleTableField field, string text)
    {
        if (field.Type is FlexibleTableFieldType.String or FlexibleTableFieldType.NStr)
        {
            return text;
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var value = ParseValue(field.Type, text.Trim());
        if (value == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, $"Value \"{text}\" does not fit field {field.Name} of type {field.Type}");
        }

        return value;
    }

    /// <summary>
    /// Parses a stored or sent text by field type; null when it does not fit.
    /// </summary>
    private static object ParseValue(FlexibleTableFieldType type, string text)
    {
        var culture = CultureInfo.InvariantCulture;
        switch (type)
        {
            case FlexibleTableFieldType.Int:
                return int.TryParse(text, NumberStyles.Integer, culture, out var i) ? i : null;
            case FlexibleTableFieldType.BigInt:
                return long.TryParse(text, NumberStyles.Integer, culture, out var l) ? l : null;
            case FlexibleTableFieldType.Double:
                return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out var d) ? d : null;
            case FlexibleTableFieldType.Boolean:
                if (bool.TryParse(text, out var b))
                {
                    return b;
                }

                return text switch
                {
                    "1" or "t" => true,
                    "0" or "f" => false,
                    _ => null
                };
            case FlexibleTableFieldType.Data:
                // The value column is a timestamp without time zone, so the UTC time goes without a kind.
                return DateTime.TryParse(text, culture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
                    ? DateTime.SpecifyKind(date, DateTimeKind.Unspecified)
                    : null;
            case FlexibleTableFieldType.String:
            case FlexibleTableFieldType.NStr:
                return text;
            default:
                return null;
        }
    }

    /// <summary>
    /// Groups the stored cells into rows (in row order), each holding "Id", "Order" and one entry
    /// per field name with the value typed by the field (the text when it does not parse).
    /// </summary>
    private static List<IDictionary<string, object>> ToRows(List<FlexibleFieldValue> values, Dictionary<long, FlexibleTableField> fields)
    {
        var rows = new List<IDictionary<string, object>>();
        foreach (var entity in values
                     .GroupBy(x => x.EntityId)
                     .OrderBy(x => x.First().EntityOrder)
                     .ThenBy(x => x.Key))
        {
            var row = new Dictionary<string, object>
            {
                [IdKey] = entity.Key,
                [OrderKey] = entity.First().EntityOrder
            };
            foreach (var cell in entity)
            {
                if (!fields.TryGetValue(cell.FieldId, out var field) || field.Name is null or IdKey or OrderKey)
                {
                    continue;
                }

                var text = cell.Value as string ?? Convert.ToString(cell.Value, CultureInfo.InvariantCulture);
                row[field.Name] = text == null ? null : ParseValue(field.Type, text) ?? text;
            }

            rows.Add(row);
        }

        return rows;
    }

    #endregion
}

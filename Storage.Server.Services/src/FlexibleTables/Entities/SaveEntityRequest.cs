/*
 * Batch save input for a table: a table id and a list of items, each with its own id, order and
 * list of row field values.
 */
using System.Collections.Generic;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Services.FlexibleTables.Entities;

public sealed class SaveEntityRequest
{
    public long TableId { get; set; }

    public List<EntityItemRequest> Items { get; set; }
}
    
public sealed class EntityItemRequest
{
    public long Id { get; set; }

    public long Order { get; set; }

    public List<FlexibleTableRowFieldsValue> Values { get; set; }
}

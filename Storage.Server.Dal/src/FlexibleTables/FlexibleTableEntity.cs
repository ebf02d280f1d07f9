/*
 * Models flexible table rows and the requests that select them. Each row has a table id, a
 * timestamp and a list of items pairing a field id with an object value. Requests select rows by
 * entity ids, or tables by ids and owner.
 */
using Storage.Server.Contracts;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Storage.Server.Dal.FlexibleTables;

public sealed class FlexibleTableEntity
{
    public long Id { get; set; }

    public long TableId { get; set; }

    public System.DateTime Timestamp { get; set; }

    public List<FlexibleTableEntityItem> Items { get; set; }
}

public sealed class FlexibleTableEntityItem
{
    public long FieldId { get; set; }

    public object Value { get; set; }
}

/// <summary>
/// Conditions, Join and Order are raw strings and Param is an object, with paging by Offset and
/// Size.
/// </summary>
public sealed class FlexibleTableEntityItemRequest
{
    public List<long> EntityIds { get; set; }
    public List<string> Conditions { get; set; }
    public List<string> Join { get; set; }
    public string Order { get; set; }
    public long Offset { get; set; }
    public int Size { get; set; }
    public object Param { get; set; }
}


public sealed class FlexibleTableRequest
{
    public List<long> Ids { get; set; }

    public long OwnerId { get; set; }
}

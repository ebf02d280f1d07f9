using System.Collections.Generic;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Services.FlexibleTables.Entities;

/// <summary>
/// Paged request for the rows of a table, optionally limited to some rows and filtered by field
/// values.
/// </summary>
public sealed class FlexibleTableItemsRequest
{
    public long TableId { get; set; }

    /// <summary>
    /// Limits the rows to these ids when set.
    /// </summary>
    public List<long> EntityIds { get; set; }

    /// <summary>
    /// Field value filters; null or empty filters nothing.
    /// </summary>
    public List<FlexibleFieldValueCondition> Conditions { get; set; }

    public long Offset { get; set; }

    public int Size { get; set; }
}

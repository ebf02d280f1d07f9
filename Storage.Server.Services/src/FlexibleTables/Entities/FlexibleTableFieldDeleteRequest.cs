using System.Collections.Generic;

namespace Storage.Server.Services.FlexibleTables.Entities;

/// <summary>
/// Request to delete the fields Ids of the table TableId.
/// </summary>
public sealed class FlexibleTableFieldDeleteRequest
{
    public long TableId { get; set; }

    public List<long> Ids { get; set; }
}

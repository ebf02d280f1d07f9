using System.Collections.Generic;

namespace Storage.Server.Services.Common;

/// <summary>
/// Paged list request: page window (Offset, Count), search text and filter conditions.
/// </summary>
public class BasePagedRequest
{
    /// <summary>
    /// How many items to skip.
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Page size.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// Search text.
    /// </summary>
    public string Query { get; set; }

    /// <summary>
    /// Filters; each one is read by its <see cref="FilterCondition.Type"/>.
    /// </summary>
    public List<FilterCondition> FilterConditions { get; set; }
}

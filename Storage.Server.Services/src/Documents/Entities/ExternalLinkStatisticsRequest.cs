using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.ExternalLinks.Enums;
using Storage.Server.Services.Common;

namespace Storage.Server.Services.Documents.Entities;

/// <summary>
/// Request for a page of the external links list: search text, paging, sort and the filters chosen.
/// </summary>
public sealed class ExternalLinkStatisticsRequest
{
    public string Query { get; set; }

    /// <summary>
    /// Page size; 20 unless the caller sets it.
    /// </summary>
    public int Count { get; set; } = 20;

    public int Offset { get; set; }

    public ExternalLinkStatisticsSort SortField { get; set; }

    public SortMode SortOrder { get; set; }

    /// <summary>
    /// Filters chosen in the list; null or empty applies none.
    /// </summary>
    public List<FilterCondition> FilterConditions { get; set; }
}

/*
 * Paged request and response for per-user space statistics. The request adds a sort field and an
 * integer sort order. The response page of items, each with name, space, document count and file
 * count, also carries a separate Total item.
 */
using Storage.Server.Dal.Core.Entities;
using Storage.Server.Services.Common;

namespace Storage.Server.Controllers.Models.Statistics;

public sealed class UserSpaceStatisticsRequest : BasePagedRequest
{
    public UserMetricsSort SortField { get; set; }

    public int SortOrder { get; set; }
}

public class UserSpaceStatisticsResponse : BasePagedResponse<UserSpaceStatisticsItem>
{
    public UserSpaceStatisticsItem? Total { get; set; }
}

public class UserSpaceStatisticsItem
{
    public string? Name { get; set; }

    public long Space { get; set; }

    public long DocsCount { get; set; }

    public long FilesCount { get; set; }
}

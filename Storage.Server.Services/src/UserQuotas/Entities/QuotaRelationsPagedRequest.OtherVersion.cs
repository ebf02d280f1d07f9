/*
 * Paged request for one customer's quota relations, adding sort field and sort direction as
 * strings to the base paging.
 */
using Storage.Server.Services.Common;

namespace Storage.Server.Services.UserQuotas.Entities;

public sealed class QuotaRelationsPagedRequest : BasePagedRequest
{
    public int CustomerId { get; set; }

    public string SortBy { get; set; }

    public string SortDirection { get; set; }
}

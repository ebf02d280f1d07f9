/*
 * Paged request for listing user quotas, with a usage-count switch, a sort field and a sort
 * direction.
 */
using Storage.Server.Services.Common;

namespace Storage.Server.Controllers.Models.V2.UserQuotas;

public class GetUserQuotasRequestModel : BasePagedRequest
{
    public bool LoadUseCount { get; set; }
    public string? SortBy { get; set; }
    public string? SortDirection { get; set; }
}

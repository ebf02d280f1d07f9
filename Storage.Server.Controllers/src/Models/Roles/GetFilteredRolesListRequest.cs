/*
 * Paged role query that adds optional filters, a sort field and a nullable integer sort order to
 * what BasePagedRequest carries.
 */
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Services.Common;

namespace Storage.Server.Controllers.Models.Roles;

public sealed class GetFilteredRolesListRequest : BasePagedRequest
{
    public RoleFilters? Filters { get; set; }
    public RoleSortField SortField { get; set; }
    public int? SortOrder { get; set; }
}

namespace Storage.Server.Services.Common;

/// <summary>
/// Paged search of roles: page window, search text, filters (customer, role type) and roles to
/// leave out.
/// </summary>
public sealed class GetRolesPagedRequest : BasePagedRequest
{
    /// <summary>
    /// Ids of roles left out of the result.
    /// </summary>
    public IEnumerable<long> SkipIds { get; set; }
}

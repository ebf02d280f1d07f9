using System.Collections.Generic;

namespace Storage.Server.Services.Customers.Entities;

/// <summary>
/// Request for the roles a user may pick, filtered by name and customers, paged by Offset and Count.
/// </summary>
public sealed class GetAvailableRolesRequest
{
    /// <summary>
    /// Text the role name contains.
    /// </summary>
    public string Like { get; set; }

    /// <summary>
    /// How many roles to skip.
    /// </summary>
    public int Offset { get; set; }

    /// <summary>
    /// Page size; null or not positive means no limit.
    /// </summary>
    public int? Count { get; set; }

    /// <summary>
    /// Roles are filtered by the user's access instead of the roles.read right.
    /// </summary>
    public bool ByAccess { get; set; }

    /// <summary>
    /// Customers whose roles are wanted; null means all customers available to the user.
    /// </summary>
    public IEnumerable<int> CustomerIds { get; set; }

    /// <summary>
    /// Role put first in the page when it is on it.
    /// </summary>
    public long? SelectedRoleId { get; set; }
}

using System.Collections.Generic;
using Storage.Server.Contracts;

namespace Storage.Server.Services.MenuTails.Dtos;

/// <summary>
/// Grants roles and users access to a menu tile.
/// </summary>
public sealed class GrantMenuTailAccessRequest
{
    /// <summary>
    /// Users to grant access to.
    /// </summary>
    public List<long> UserIds { get; set; }

    /// <summary>
    /// Roles to grant access to.
    /// </summary>
    public List<long> RoleIds { get; set; }

    /// <summary>
    /// Level of access granted.
    /// </summary>
    public AccessType AccessType { get; set; }
}

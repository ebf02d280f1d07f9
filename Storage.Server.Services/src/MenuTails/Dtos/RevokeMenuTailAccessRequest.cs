using System.Collections.Generic;

namespace Storage.Server.Services.MenuTails.Dtos;

/// <summary>
/// Takes access to a menu tile away from roles and users.
/// </summary>
public sealed class RevokeMenuTailAccessRequest
{
    /// <summary>
    /// Users whose access is taken away.
    /// </summary>
    public List<long> UserIds { get; set; }

    /// <summary>
    /// Roles whose access is taken away.
    /// </summary>
    public List<long> RoleIds { get; set; }
}

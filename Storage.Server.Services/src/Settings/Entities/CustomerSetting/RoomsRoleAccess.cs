using System.Collections.Generic;

namespace Storage.Server.Services.Settings.Entities.CustomerSetting;

/// <summary>
/// Roles allowed to create rooms; when IsDisabled is true the role list does not restrict room
/// access.
/// </summary>
public sealed class RoomsRoleAccess
{
    public bool IsDisabled { get; set; }
    public List<long> RoleIds { get; set; }

    public RoomsRoleAccess Clone() => new RoomsRoleAccess
    {
        IsDisabled = IsDisabled,
        RoleIds = RoleIds != null ? new List<long>(RoleIds) : null
    };
}

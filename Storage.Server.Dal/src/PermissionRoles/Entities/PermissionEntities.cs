/*
 * Mirrors three permission tables: permissions by code, permission roles by name and type, and the
 * link rows joining them.
 */
using Storage.Server.Contracts.PermissionRoles;

namespace Storage.Server.Dal.PermissionRoles.Entities;

public sealed class PermissionEntity
{
    public long Id { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class PermissionRoleEntity
{
    public long Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public PermissionRoleType Type { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// One row per role and permission pair; it carries the permission code next to its id, so a role's
/// codes are available from link rows alone.
/// </summary>
public sealed class PermissionRolePermissionLinkEntity
{
    public long PermissionRoleId { get; set; }
    public long PermissionId { get; set; }
    public string PermissionCode { get; set; }
}

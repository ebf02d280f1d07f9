using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Models.Roles;

/// <summary>
/// Full role description; members marked obsolete are kept only for existing clients.
/// </summary>
public class RoleModel
{
    public long Id { get; set; }

    [Obsolete("Delete")]
    public int? CustomerId { get; set; }
    public CatalogValue? Customer { get; set; }

    public RoleType Type { get; set; }

    public string? Name { get; set; }

    public CatalogValue? Parent { get; set; }

    public List<CatalogValue>? AllowedRoles { get; set; }

    public CatalogValue? Owner { get; set; }

    [Obsolete("Delete")]
    public long? ParentId { get; set; }

    [Obsolete("Delete")]
    public string? ParentName { get; set; }

    [Obsolete("Delete")]
    public string? ExternalId { get; set; }

    public DateTime CreateOfDate { get; set; }

    [Obsolete("Delete")]
    public DateTime? ChangeDate { get; set; }

    /// <summary>
    /// Number of items counted for this role.
    /// </summary>
    public long? Counter { get; set; }

    public List<CatalogValue>? Children { get; set; }

    public CatalogValue? Quota { get; set; }

    /// <summary>
    /// Access to view a self-edited (Origin differs from SelfEdit) and
    /// at the same time the role was not created by others (no AllowedRoles)
    /// </summary>
    public bool HasSelfViewAccess { get; set; }

    /// <summary>
    /// Returns role origin, used to determine if it was automatically created (e.g. AD import)
    /// </summary>
    public ItemOrigin Origin { get; set; }

    public CatalogValue? PermissionRole { get; set; }
}

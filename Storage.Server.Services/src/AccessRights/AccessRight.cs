using Storage.Server.Contracts;

namespace Storage.Server.Services.AccessRights;

/// <summary>
/// Access of one principal (role or user) to one entity, as the access rights service returns it.
/// </summary>
public sealed class AccessRight
{
    /// <summary>
    /// Id of the entity the right is on.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Type of the entity.
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Level of access.
    /// </summary>
    public AccessType Type { get; set; }

    /// <summary>
    /// The principal has this access.
    /// </summary>
    public bool HasAccess { get; set; }

    /// <summary>
    /// Whether the principal is a role or a user.
    /// </summary>
    public AccessRightKind Kind { get; set; }

    /// <summary>
    /// Id of the role or user.
    /// </summary>
    public long PrincipalId { get; set; }
}

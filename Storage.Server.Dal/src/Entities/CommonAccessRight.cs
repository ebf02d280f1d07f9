/*
 * Flat access-right record with the same fields as AccessRightBase, except that Kind is a settable
 * value instead of being fixed by a subclass.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Entities;

public sealed class CommonAccessRight
{
    public long EntityId { get; set; }

    public int EntityType { get; set; }

    public AccessType Type { get; set; }

    public long PrincipalId { get; set; }

    public AccessRightKind Kind { get; set; }

    public long? OwnerId { get; set; }
}

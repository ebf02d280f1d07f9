/*
 * Access right whose Kind is always Role, with an optional Name added to the base fields.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Entities;

public sealed class RoleAccessRight : AccessRightBase
{
    public override AccessRightKind Kind => AccessRightKind.Role;
        
    public string? Name { get; set; }
}

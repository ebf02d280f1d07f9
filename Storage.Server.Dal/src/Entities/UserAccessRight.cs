/*
 * Access right whose Kind is always User; it adds no fields to the base.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Entities;

public sealed class UserAccessRight : AccessRightBase
{
    public override AccessRightKind Kind => AccessRightKind.User;
}

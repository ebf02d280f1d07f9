/*
 * Tells whether an access right belongs to a role or to a user.
 */
namespace Storage.Server.Contracts;

public enum AccessRightKind
{
    Role = 0,
    
    User = 1,
}

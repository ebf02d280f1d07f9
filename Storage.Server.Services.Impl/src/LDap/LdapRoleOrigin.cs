using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;

namespace Storage.Server.Services.Impl.LDap;

/// <summary>
/// Marks a role found by a directory group as coming from the directory.
/// </summary>
public static class LdapRoleOrigin
{
    /// <summary>
    /// Sets the role's origin to the directory and saves it, unless it is already marked.
    /// </summary>
    public static void EnsureMarked(IRoleRepository roleRepository, Role role, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(roleRepository);
        if (role == null || role.Origin == ItemOrigin.Ldap)
        {
            return;
        }

        role.Origin = ItemOrigin.Ldap;
        roleRepository.Save(role);
        if (logger != null && logger.IsEnabled(LogLevel.Information))
        {
            logger.LogInformation("Role {RoleId} marked as coming from the directory, ExternalId:{ExternalId}", role.Id,
                role.ExternalId);
        }
    }
}

/*
 * Decides whether a role can be removed, based on the roles user holds and on whether the change
 * is made to oneself.
 */
using System;
using System.Linq;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Controllers.Common
{
    public static class RoleRemovableHelper
    {
        public static bool IsRemovable(this User user, Role role, bool isSelf)
        {
            _ = role ?? throw new ArgumentNullException(nameof(role));
            _ = user ?? throw new ArgumentNullException(nameof(user));

            if (role.Type == RoleType.Default)
                return false;

            var isSuperAdmin = user.Roles.Any(x => x.Type == RoleType.Superuser);
            var isAdmin = user.Roles.Any(x => x.Type == RoleType.Admin);
            // Admin rights win over Superuser ones: an admin may remove any non-Default role
            // except an Admin role when isSelf is true. A superuser alone may remove neither
            // Default nor Admin roles, nor Superuser when isSelf is true.
            if (isAdmin && role.Type == RoleType.Admin)
                return !isSelf;

            if (isAdmin)
                return true;

            if (isSuperAdmin && role.Type == RoleType.Superuser)
                return !isSelf;


            if (isSuperAdmin && role.Type != RoleType.Admin)
                return true;

            return false;
        }
    }
}

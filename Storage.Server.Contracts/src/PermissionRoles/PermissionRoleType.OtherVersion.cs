/*
 * Flags enum; All is its own bit, 8, not the union 1|2|4 = 7.
 */
using System;

namespace Storage.Server.Contracts.PermissionRoles
{
    [Flags]
    public enum PermissionRoleType
    {
        None =       0,
        System =     1,
        Admin =      2,
        SuperAdmin = 4,
        All = 8
    }
}

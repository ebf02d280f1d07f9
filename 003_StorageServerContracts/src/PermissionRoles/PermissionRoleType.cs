using System;

namespace Storage.Server.Contracts.PermissionRoles
{
    /// <summary>
    /// Flags: roles can be combined with bitwise OR, for example Admin | SuperAdmin == 6; None is
    /// 0.
    /// </summary>
    [Flags]
    public enum PermissionRoleType
    {
        None = 0,
        System = 1,
        Admin = 2,
        SuperAdmin = 4,
        All = 8
    }

}

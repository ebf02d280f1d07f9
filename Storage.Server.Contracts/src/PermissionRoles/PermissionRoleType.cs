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
        All = 8,

        /// <summary>An ordinary permission role of no special type (PermissionRoleBindingGuard of another version).</summary>
        Default = None,

        /// <summary>No type could be derived (RoleService maps role types without a permission type to it).</summary>
        Unknown = None,
        /// <summary>A role made by hand through PermissionRoleService: an ordinary role of no special type.</summary>
        Manual = None,
        /// <summary>A customer's role (System | Customer is the permission role of a customer's all-users role in RoleService); a new flag.</summary>
        Customer = 16,
        /// <summary>Full access to the global customer zone (CustomerScopeAccessService); a new flag.</summary>
        GlobalCustomerZoneFullAccess = 32,
        /// <summary>Custom view of the global customer zone (CustomerScopeAccessService); a new flag.</summary>
        GlobalCustomerZoneCustomView = 64
    }

}

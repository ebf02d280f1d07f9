using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Dal.PermissionRoles.Entities;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Users;

namespace Storage.Server.Services.Impl.Users;

/// <summary>
/// User admin checker.
/// </summary>
public sealed class AdminService : IAdminService, IDisposable
{
    private readonly ICustomerTreeService _customerTreeService;
    private readonly IPermissionRoleRepository _permissionRoleRepository;
    /// <summary>
    /// Keyed by the permission role id as an invariant-culture string, so every reader and writer
    /// must format the id the same way.
    /// </summary>
    private readonly Cache<string, PermissionRoleEntity> _cachePermission;

    /// <summary>
    /// Initializes a new instance of the <see cref="AdminService"/> class.
    /// </summary>
    /// <param name="customerTreeService">Customer tree service.</param>
    /// <param name="permissionRoleRepository">Permission role repository.</param>
    public AdminService(ICustomerTreeService customerTreeService, IPermissionRoleRepository permissionRoleRepository)
    {
        _customerTreeService = customerTreeService;
        _permissionRoleRepository = permissionRoleRepository;
        _cachePermission = new Cache<PermissionRoleEntity>(10);
    }

    /// <summary>
    /// Checks whether user is an admin for specified customer by roles.
    /// </summary>
    /// <param name="roles">User roles.</param>
    /// <param name="customerId">Customer id.</param>
    /// <returns>Is user customer admin.</returns>
    public bool IsAdmin(IEnumerable<Role> roles, int customerId)
    {
        // A null sequence is treated as no roles, and an array is reused without copying, so a
        // lazy sequence is enumerated only once.
        var roleList = roles as Role[] ?? roles?.ToArray() ?? Array.Empty<Role>();
        if (!roleList.FastAny())
        {
            return false;
        }

        // All permission role types are resolved up front with at most one repository call,
        // instead of one lookup per role inside the loop.
        var permissionRoleTypes = GetPermissionRoleTypes(roleList);
        foreach (var role in roleList)
        {
            // if it's a global system admin
            if (role.Type == RoleType.GlobalSystemAdmin)
            {
                return true;
            }

            // Apart from a global system admin, roles with no customer never grant admin rights.
            if (!role.CustomerId.HasValue)
            {
                continue;
            }

            if (role.PermissionRoleId.HasValue)
            {
                // if user is a system admin of the current customer
                if (role.CustomerId.Value == customerId && IsSystemAdminPermissionRole(role.PermissionRoleId.Value, permissionRoleTypes))
                {
                    return true;
                }
            }
            else if (role.Type == RoleType.CustomerAdmin && _customerTreeService.ContainsTree(role.CustomerId.Value, customerId))
            {
                // customer admin of a subtree that contains the specified customer
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks whether user is an admin for specified customer.
    /// </summary>
    /// <param name="user">User.</param>
    /// <param name="customerId">Customer id.</param>
    /// <returns>Is user customer admin.</returns>
    public bool IsAdmin(User user, int customerId)
    {
        ArgumentNullException.ThrowIfNull(user);

        return IsAdmin(user.Roles, customerId);
    }

    private Dictionary<long, PermissionRoleType> GetPermissionRoleTypes(IEnumerable<Role> roles)
    {
        var permissionRoleTypes = new Dictionary<long, PermissionRoleType>();
        var notInCacheRoleIds = new List<long>();
        foreach (var role in roles)
        {
            if (!role.PermissionRoleId.HasValue)
            {
                continue;
            }

            var roleId = role.PermissionRoleId.Value;
            var permission = _cachePermission[roleId.ToString(CultureInfo.InvariantCulture)];
            if (permission != null)
            {
                permissionRoleTypes[roleId] = permission.Type;
            }
            else
            {
                notInCacheRoleIds.Add(roleId);
            }
        }

        if (!notInCacheRoleIds.FastAny())
        {
            return permissionRoleTypes;
        }

        // Ids missing from the repository are left out of the result, so such roles never count as
        // system admin.
        var fromDbPermissions = _permissionRoleRepository.GetByIds(notInCacheRoleIds.Distinct().ToList());
        foreach (var permission in fromDbPermissions)
        {
            _cachePermission[permission.Id.ToString(CultureInfo.InvariantCulture)] = permission;
            permissionRoleTypes[permission.Id] = permission.Type;
        }

        return permissionRoleTypes;
    }

    private static bool IsSystemAdminPermissionRole(long permissionRoleId, Dictionary<long, PermissionRoleType> permissionRoleTypes)
    {
        // Both flags must be set; a type with only Admin or only System does not count. System | Admin is the permission
        // role RoleService gives a customer's Admin role (System | Customer is the customer's all-users role).
        const PermissionRoleType systemAdmin = PermissionRoleType.Admin | PermissionRoleType.System;
        return permissionRoleTypes.TryGetValue(permissionRoleId, out var permissionRoleType) && (permissionRoleType & systemAdmin) == systemAdmin;
    }

    public void Dispose()
    {
        _cachePermission?.Dispose();
    }
}

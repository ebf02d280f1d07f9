/*
 * Checks AdminService.IsAdmin against a real customer tree and real permission roles. The tree has
 * a parent customer with one child and an unrelated customer, and the three permission roles
 * differ only in their type flags. Each check passes a list of roles and a target customer id.
 * Admin rights come either from the role type (a global system admin, or a customer admin over its
 * subtree) or from a permission role flagged both System and Admin on the target customer itself.
 * The permission roles are deleted at the end.
 */
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl.Auth;
using Storage.Dal.Postgre.Impl.PermissionRoles;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;
using Storage.Server.Dal.PermissionRoles.Entities;
using Storage.Server.Services.Impl.Customers;
using Storage.Server.Services.Impl.Users;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Users;

public class AdminServiceTests
{
    [Fact]
    public void AdminRightsFollowRoleTypesCustomerTreeAndSystemAdminPermissionRoles()
    {
        var customers = new CustomerRepository(Database.Provider);
        var parent = customers.Add(new Customer { Title = "parent-" + Guid.NewGuid().ToString("N"), Company = "test" });
        var child = customers.Add(new Customer { Title = "child-" + Guid.NewGuid().ToString("N"), Company = "test", ParentId = parent.Id });
        var other = customers.Add(new Customer { Title = "other-" + Guid.NewGuid().ToString("N"), Company = "test" });

        var permissionRoles = new PermissionRoleRepository(Database.Provider);
        // One timestamp serves as both CreatedAt and UpdatedAt for all three roles.
        var now = DateTime.UtcNow;
        var systemAdmin = permissionRoles.Add(new PermissionRoleEntity
        {
            Name = "sys-" + Guid.NewGuid().ToString("N"), Description = "", CreatedAt = now, UpdatedAt = now,
            Type = PermissionRoleType.System | PermissionRoleType.Admin
        });
        var systemOnly = permissionRoles.Add(new PermissionRoleEntity
        {
            Name = "sys-only-" + Guid.NewGuid().ToString("N"), Description = "", CreatedAt = now, UpdatedAt = now,
            Type = PermissionRoleType.System
        });
        var systemCustomer = permissionRoles.Add(new PermissionRoleEntity
        {
            Name = "sys-customer-" + Guid.NewGuid().ToString("N"), Description = "", CreatedAt = now, UpdatedAt = now,
            Type = PermissionRoleType.System | PermissionRoleType.Customer
        });

        // The tree service reads customers through the repository. Its cache is dropped before the
        // first check so that the three customers just added are part of the tree.
        var tree = new CustomerTreeService(NullLoggerFactory.Instance, customers, new SystemClock());
        tree.InvalidateCache(true);
        using var service = new AdminService(tree, permissionRoles);

        // A global system administrator is an admin everywhere; plain users and roles without a customer are not.
        Assert.True(service.IsAdmin(new[] { new Role { Id = 1, Type = RoleType.GlobalSystemAdmin } }, other.Id));
        // A plain User role on the very customer being checked still gives no admin right.
        Assert.False(service.IsAdmin(new[] { new Role { Id = 2, Type = RoleType.User, CustomerId = other.Id } }, other.Id));
        Assert.False(service.IsAdmin(new[] { new Role { Id = 3, Type = RoleType.CustomerAdmin } }, other.Id));

        // A customer administrator manages its own subtree only.
        var parentAdmin = new[] { new Role { Id = 4, Type = RoleType.CustomerAdmin, CustomerId = parent.Id } };
        // child was added with ParentId set to parent.Id, so it lies inside the subtree of the
        // parent's administrator.
        Assert.True(service.IsAdmin(parentAdmin, child.Id));
        Assert.False(service.IsAdmin(parentAdmin, other.Id));

        // A permission role needs both the System and the Admin flag, and counts for its own customer only; the
        // all-users role's System | Customer makes no administrator.
        Assert.True(service.IsAdmin(new[] { new Role { Id = 5, CustomerId = child.Id, PermissionRoleId = systemAdmin.Id } }, child.Id));
        // The same System | Admin permission role held on the parent does not reach the child,
        // unlike the CustomerAdmin role type above.
        Assert.False(service.IsAdmin(new[] { new Role { Id = 6, CustomerId = parent.Id, PermissionRoleId = systemAdmin.Id } }, child.Id));
        Assert.False(service.IsAdmin(new[] { new Role { Id = 7, CustomerId = child.Id, PermissionRoleId = systemOnly.Id } }, child.Id));
        Assert.False(service.IsAdmin(new[] { new Role { Id = 8, CustomerId = child.Id, PermissionRoleId = systemCustomer.Id } }, child.Id));

        permissionRoles.Delete(systemAdmin.Id);
        permissionRoles.Delete(systemOnly.Id);
        permissionRoles.Delete(systemCustomer.Id);
    }
}

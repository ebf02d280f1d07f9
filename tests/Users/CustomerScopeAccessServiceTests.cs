/*
 * Stores three permission roles in the shared test database, then asks the customer scope access
 * service whether a user holding just one of them has global access. The service is built over a
 * customer tree service and the same permission role repository, so it resolves each role id
 * against the rows just written. The test removes the roles at the end.
 */
using Microsoft.Extensions.Internal;
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl.Auth;
using Storage.Dal.Postgre.Impl.PermissionRoles;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;
using Storage.Server.Dal.PermissionRoles.Entities;
using Storage.Server.Services.Impl.Customers;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Users;

public class CustomerScopeAccessServiceTests
{
    /// <summary>
    /// Job 11: a role with either global customer zone flag (full access, or a custom view) gives global access; a
    /// system administrator's permission role does not.
    /// </summary>
    [Fact]
    public void EitherGlobalCustomerZoneFlagGivesGlobalAccess()
    {
        var permissionRoles = new PermissionRoleRepository(Database.Provider);
        var now = DateTime.UtcNow;
        // Each name gets a fresh GUID suffix so this run's rows differ from others. The entity
        // returned by Add supplies the Id that the checks below use.
        PermissionRoleEntity Add(PermissionRoleType type) => permissionRoles.Add(new PermissionRoleEntity
        {
            Name = type + "-" + Guid.NewGuid().ToString("N"), Description = "", CreatedAt = now, UpdatedAt = now, Type = type
        });
        var fullAccess = Add(PermissionRoleType.GlobalCustomerZoneFullAccess);
        var customView = Add(PermissionRoleType.GlobalCustomerZoneCustomView);
        var systemAdmin = Add(PermissionRoleType.System | PermissionRoleType.Admin);

        var tree = new CustomerTreeService(NullLoggerFactory.Instance, new CustomerRepository(Database.Provider), new SystemClock());
        var service = new CustomerScopeAccessService(tree, permissionRoles);
        // The user and its single role both use id 1, and only PermissionRoleId varies between
        // calls, so each result depends on the permission role alone.
        bool HasGlobalAccess(PermissionRoleEntity role) =>
            service.HasGlobalAccess(new User { Id = 1, CustomerId = 1, Roles = new List<Role> { new Role { Id = 1, CustomerId = 1, PermissionRoleId = role.Id } } });

        Assert.True(HasGlobalAccess(fullAccess));
        Assert.True(HasGlobalAccess(customView));
        Assert.False(HasGlobalAccess(systemAdmin));

        // Removes by id the rows this test added.
        permissionRoles.Delete(fullAccess.Id);
        permissionRoles.Delete(customView.Id);
        permissionRoles.Delete(systemAdmin.Id);
    }
}

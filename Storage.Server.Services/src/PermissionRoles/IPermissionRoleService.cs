/*
 * Contract for creating, reading, updating and deleting permission roles, for listing all
 * permissions, and for reading or updating the permission codes of one role.
 */
using System.Collections.Generic;
using Storage.Server.Services.PermissionRoles.Entities;

namespace Storage.Server.Services.PermissionRoles;

public interface IPermissionRoleService
{
    /// <summary>
    /// query defaults to null when omitted.
    /// </summary>
    List<PermissionRoleDetails> GetList(string query = null);

    PermissionRoleDetails Get(long id);

    PermissionRoleDetails Create(PermissionRoleDetails role);

    PermissionRoleDetails Update(PermissionRoleDetails role);

    void Delete(long id);

    List<PermissionDetails> GetPermissions();

    List<string> GetPermissionCodes(long permissionRoleId);

    void UpdatePermissionCodes(long permissionRoleId, List<string> permissionCodes);
}

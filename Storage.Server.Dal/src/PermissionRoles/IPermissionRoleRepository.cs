using System.Collections.Generic;
using Storage.Server.Dal.PermissionRoles.Entities;

namespace Storage.Server.Dal.PermissionRoles;

/// <summary>
/// Permission roles, the permissions they grant and their links.
/// </summary>
public interface IPermissionRoleRepository
{
    List<PermissionRoleEntity> GetList(string? query = null);

    PermissionRoleEntity? Get(long id);

    List<PermissionRoleEntity> GetByIds(List<long> ids);

    PermissionRoleEntity Add(PermissionRoleEntity role);

    void Update(PermissionRoleEntity role);

    void Delete(long id);

    /// <summary>
    /// Whether a legacy role still points at the permission role.
    /// </summary>
    bool IsUsedByLegacyRoles(long id);

    List<PermissionEntity> GetPermissions();

    List<PermissionEntity> GetPermissionsByCodes(List<string> codes);

    List<PermissionRolePermissionLinkEntity> GetPermissionRolePermissionLinks(List<long> permissionRoleIds);

    /// <summary>
    /// Those of the given users who hold the permission through any of their roles.
    /// </summary>
    HashSet<long> GetUserIdsWithPermission(ICollection<long> userIds, string permissionCode);

    void SyncPermissionRolePermissions(long permissionRoleId, List<long> permissionIdsToAdd, List<long> permissionIdsToDelete);
}

using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.PermissionRoles;

/// <summary>
/// Checks a user's permission codes across all assigned roles.
/// </summary>
public interface IUserPermissionService
{
    List<string> GetPermissionCodes(User user);

    bool HasPermission(User user, string permissionCode);

    /// <summary>
    /// Возвращает среди <paramref name="userIds"/> тех, у кого есть право
    /// <paramref name="permissionCode"/> (через любую PermissionRoleLink, AccessType
    /// не учитывается). Полезно для batch-проверок «кому разрешено видеть
    /// часть данных поверх обычных правил области видимости».
    /// </summary>
    HashSet<long> GetUserIdsWithPermission(IEnumerable<long> userIds, string permissionCode);

    /// <summary>
    /// Checks several codes in one call.
    /// </summary>
    bool HasPermissions(User user, IEnumerable<string> permissionCodes);

    /// <summary>
    /// Fails when the user lacks any of the given codes, so callers can guard an action with one
    /// call.
    /// </summary>
    void EnsurePermissions(User user, IEnumerable<string> permissionCodes);
}

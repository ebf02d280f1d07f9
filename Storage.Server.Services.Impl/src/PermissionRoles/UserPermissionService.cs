/*
 * Decides whether a user holds permission codes by combining the codes from the permission roles
 * attached to the user's roles with a legacy shortcut. Super admins pass every check, and admins
 * pass any check whose codes all end in ".read". Other users need every required code among the
 * codes loaded through the repository. EnsurePermissions turns a failed HasPermissions into a 406
 * NoRights exception, while GetUserIdsWithPermission cleans the id list and delegates the bulk
 * lookup to the repository.
 */
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Services.PermissionRoles;

namespace Storage.Server.Services.Impl.PermissionRoles;

public sealed class UserPermissionService : IUserPermissionService
{
    private const string ReadPermissionSuffix = ".read";

    private readonly IPermissionRoleRepository _permissionRoleRepository;

    public UserPermissionService(IPermissionRoleRepository permissionRoleRepository)
    {
        _permissionRoleRepository = permissionRoleRepository;
    }

    public List<string> GetPermissionCodes(User? user)
    {
        if (user == null)
            return new List<string>(0);

        var codes = new List<string>();
        // Only roles carrying a PermissionRoleId count, and duplicate ids are removed so each
        // permission role is queried once.
        var permissionRoleIds = (user.Roles?
            .Where(x => x.PermissionRoleId.HasValue)
            .Select(x => x.PermissionRoleId!.Value)
            .Distinct()
            .ToList() ?? new List<long>(0));

        // Skips the repository call when no role links to a permission role.
        if (permissionRoleIds.FastAny())
        {
            codes.AddRange(_permissionRoleRepository
                .GetPermissionRolePermissionLinks(permissionRoleIds)
                .Select(x => x.PermissionCode));
        }

        // Codes coming from several roles are merged case-insensitively and sorted.
        return codes
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x)
            .ToList();
    }

    public bool HasPermission(User? user, string permissionCode)
    {
        return HasPermissions(user, new List<string>(capacity: 1) { permissionCode });
    }

    public HashSet<long> GetUserIdsWithPermission(IEnumerable<long>? userIds, string permissionCode)
    {
        // Non-positive and duplicate ids are dropped; an empty id list or a blank code
        // short-circuits to an empty set without a query.
        var normalizedUserIds = userIds?
            .Where(x => x > 0)
            .Distinct()
            .ToList()
            ?? new List<long>(0);

        if (normalizedUserIds.Count == 0 || string.IsNullOrWhiteSpace(permissionCode))
            return new HashSet<long>();

        return _permissionRoleRepository.GetUserIdsWithPermission(normalizedUserIds, permissionCode.Trim());
    }

    public bool HasPermissions(User? user, IEnumerable<string>? permissionCodes)
    {
        var requiredPermissionCodes = NormalizePermissionCodes(permissionCodes);
        // An empty or all-blank requirement grants access, even to a null user.
        if (requiredPermissionCodes.Count == 0)
            return true;

        if (user == null)
            return false;

        // The legacy check runs before loading codes, so qualifying admins skip the repository
        // query.
        if (HasLegacyFallbackAccess(user, requiredPermissionCodes))
            return true;

        var userPermissionCodes = GetPermissionCodes(user);
        // Matching ignores case, so a requirement of "Files.Read" is met by "files.read".
        return requiredPermissionCodes.All(code => userPermissionCodes.Contains(code, StringComparer.OrdinalIgnoreCase));
    }

    public void EnsurePermissions(User? user, IEnumerable<string>? permissionCodes)
    {
        if (!HasPermissions(user, permissionCodes))
            throw new ApiException(ApiStatusCode._406_NotAcceptable, ApiReasonCode.NoRights, "NoRights");
    }

    private static bool HasLegacyFallbackAccess(User user, List<string> permissionCodes)
    {
        if (user.IsSuperAdmin())
            return true;

        // For an admin, ["docs.read","docs.write"] is not read-only, so the result is false and
        // HasPermissions falls through to the code check.
        if (user.IsAdmin())
            return IsReadOnlyRequest(permissionCodes);

        return false;
    }

    /// <summary>
    /// Unlike the role service's version, this does not sort, because order does not affect All.
    /// </summary>
    private static List<string> NormalizePermissionCodes(IEnumerable<string>? permissionCodes)
    {
        return permissionCodes?
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()
            ?? new List<string>(0);
    }

    private static bool IsReadOnlyRequest(List<string> permissionCodes)
    {
        return permissionCodes.All(IsReadPermission);
    }

    private static bool IsReadPermission(string permissionCode)
    {
        // The suffix check is ordinal and ignores case, so "x.READ" counts as a read permission.
        return permissionCode.EndsWith(ReadPermissionSuffix, StringComparison.OrdinalIgnoreCase);
    }
}

/*
 * Decides which customers a user may reach. A permission role carrying a global customer-zone flag
 * grants every customer; otherwise the user reaches their own customer and whatever the customer
 * tree service reports for it. Role types are looked up by permission role id through a
 * per-instance concurrent cache whose entries expire after 30 seconds, and all misses are fetched
 * in one repository call. HasAccess and GetAccessibleCustomerIds both check global access first.
 */
using System.Collections.Concurrent;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Services.Customers;

namespace Storage.Server.Services.Impl.Customers;

/// <summary>
/// Сервис проверки доступа к области клиентов.
/// </summary>
public sealed class CustomerScopeAccessService : ICustomerScopeAccessService
{
    /// <summary>
    /// TTL кэша типов ролей.
    /// </summary>
    private static readonly TimeSpan RoleTypeTtl = TimeSpan.FromSeconds(30);

    private readonly ICustomerTreeService _customerTreeService;
    private readonly IPermissionRoleRepository _permissionRoleRepository;

    /// <summary>
    /// Keyed by permission role id. Ids the repository did not return are stored with a null Type,
    /// so unknown roles are not queried again until their entry expires.
    /// </summary>
    private readonly ConcurrentDictionary<long, RoleTypeEntry> _roleTypes =
        new ConcurrentDictionary<long, RoleTypeEntry>();

    public CustomerScopeAccessService(
        ICustomerTreeService customerTreeService,
        IPermissionRoleRepository permissionRoleRepository)
    {
        _customerTreeService = customerTreeService;
        _permissionRoleRepository = permissionRoleRepository;
    }

    /// <summary>
    /// Проверяет наличие глобальных прав на клиентов.
    /// </summary>
    public bool HasGlobalAccess(User? user)
    {
        if (user == null)
            return false;

        // A null Roles collection, or roles without a PermissionRoleId, leave the list empty and
        // the method returns false without touching the cache.
        var roleIds = user.Roles?
            .Where(x => x.PermissionRoleId.HasValue)
            .Select(x => x.PermissionRoleId!.Value)
            .Distinct()
            .ToList()
            ?? new List<long>(0);

        if (roleIds.Count == 0)
            return false;

        var globalScopeType =
            PermissionRoleType.GlobalCustomerZoneFullAccess |
            PermissionRoleType.GlobalCustomerZoneCustomView;

        // A role counts if it carries either global flag: full access to the global customer zone
        // or a custom view of it.
        return GetRoleTypes(roleIds).Any(x => (x & globalScopeType) != 0);
    }

    private List<PermissionRoleType> GetRoleTypes(List<long> ids)
    {
        var now = DateTime.UtcNow;
        var result = new List<PermissionRoleType>(ids.Count);
        var missingIds = new List<long>();

        foreach (var id in ids)
        {
            // An entry counts as missing once ExpiresAt is reached, so it is refreshed at exactly
            // its expiry time.
            if (!_roleTypes.TryGetValue(id, out var cached) || cached.ExpiresAt <= now)
            {
                missingIds.Add(id);
                continue;
            }

            // A cached null Type marks a role the repository did not find; it adds nothing to the
            // result.
            if (cached.Type.HasValue)
                result.Add(cached.Type.Value);
        }

        if (missingIds.Count == 0)
            return result;

        var roles = _permissionRoleRepository.GetByIds(missingIds)
            .ToDictionary(x => x.Id, x => x.Type);

        // Every entry from this batch shares one expiry taken from the time before the query; for
        // example, now 10:00:00 gives 10:00:30.
        var expiresAt = now + RoleTypeTtl;
        foreach (var id in missingIds)
        {
            var type = roles.TryGetValue(id, out var roleType) ? (PermissionRoleType?)roleType : null;
            _roleTypes[id] = new RoleTypeEntry(type, expiresAt);
            if (type.HasValue)
                result.Add(type.Value);
        }

        return result;
    }

    /// <summary>
    /// Проверяет доступ к указанному клиенту.
    /// </summary>
    public bool HasAccess(User? user, int customerId)
    {
        if (user == null)
            return false;

        if (HasGlobalAccess(user))
            return true;

        // The user's own customer is accepted without asking the tree service.
        if (user.CustomerId == customerId)
            return true;

        return _customerTreeService.ContainsTree(user.CustomerId, customerId);
    }

    /// <summary>
    /// Получает идентификаторы клиентов, доступных пользователю.
    /// </summary>
    public List<int> GetAccessibleCustomerIds(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        // An empty list here means unrestricted access, not no access, so callers must treat it as
        // "all customers".
        if (HasGlobalAccess(user))
            return new List<int>(0);

        return GetCustomerTreeIds(user.CustomerId);
    }

    /// <summary>
    /// Возвращает список идентификаторов из дерева клиента, если дерево найдено. Иначе будет только один идентификатор клиента.
    /// </summary>
    private List<int> GetCustomerTreeIds(int customerId)
    {
        // If the tree service has no tree for the customer, the user is limited to that one
        // customer.
        if (!_customerTreeService.TryGetTreeValue(customerId, out var list))
            return new List<int> { customerId };

        // The customer's own id is appended and duplicates removed; for example, a tree of [5, 7]
        // for customer 5 gives [5, 7, 5] and then [5, 7].
        return list.Append(customerId).Distinct().ToList();
    }

    private sealed record RoleTypeEntry(
        PermissionRoleType? Type,
        DateTime ExpiresAt
    );
}

/*
 * Builds catalog entries for the role filter lists: customers with a role count for each, and the
 * fixed set of role types with their counts. Each method gets entities from one service and counts
 * from the role service, then matches them in memory, using 0 where no counter exists.
 */
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Customers;

namespace Storage.Server.Controllers.Services.Impl;

public sealed class RoleFiltersService : IRoleFiltersService
{
    private readonly ICustomersService _customersService;
    private readonly IRoleService _roleService;

    public RoleFiltersService(ICustomersService customersService, IRoleService roleService)
    {
        _customersService = customersService;
        _roleService = roleService;
    }

    /// <summary>
    /// One count query covers the whole page of customers. An empty page returns an empty list
    /// without querying counts. The result is a deferred Select, so the counter lookups run when
    /// the caller enumerates it.
    /// </summary>
    public IEnumerable<CatalogValue> GetCustomerFilter(ICollection<int> customerIds, int count, int offset, string like)
    {
        var collection = _customersService.GetByFilters(customerIds, count, offset, like);

        if (!collection.FastAny())
        {
            return new List<CatalogValue>();
        }

        var counters = _roleService.GetCountByCustomers(collection.Select(x => x.Id).ToArray());

        return collection.Select(x =>
        {
            return new CatalogValue
            {
                Id = x.Id,
                Name = x.Title,
                Count = counters.FirstOrDefault(z => z.Entity == x.Id)?.Count ?? 0
            };
        });
    }

    public int GetCustomerFilterCount(ICollection<int> customerIds, string like) => _customersService.GetCount(customerIds, like);

    public IEnumerable<CatalogValue> GetRoleTypeFilter(ICollection<int> customerIds, bool isUserCount)
    {
        // isUserCount picks which role-service query supplies the counts. Either way the list is
        // materialized once, before the five lookups.
        var counters = isUserCount ? _roleService.GetRoleTypes(customerIds).ToList() : _roleService.GetCountByRoleType(customerIds).ToList();

        // Entries always come in this order with these labels, even when a role type has no
        // counter.
        return new List<CatalogValue>(4)
        {
            new CatalogValue{Name = "Супер-админ", Id = (long)RoleType.SuperUser, Count = counters.FirstOrDefault(x => x.Entity == RoleType.SuperUser)?.Count ?? 0},
            new CatalogValue{Name = "Пользователь", Id = (long)RoleType.User, Count = counters.FirstOrDefault(x => x.Entity == RoleType.User)?.Count ?? 0},
            new CatalogValue{Name = "Админ", Id = (long)RoleType.Admin, Count = counters.FirstOrDefault(x => x.Entity == RoleType.Admin)?.Count ?? 0},
            new CatalogValue{Name = "Гость", Id = (long)RoleType.Guest, Count = counters.FirstOrDefault(x => x.Entity == RoleType.Guest)?.Count ?? 0},
            new CatalogValue{Name = "Все", Id = (long)RoleType.All, Count = counters.FirstOrDefault(x => x.Entity == RoleType.All)?.Count ?? 0}
        };
    }

    /// <summary>
    /// Matches the five fixed entries of GetRoleTypeFilter, so the two must change together.
    /// </summary>
    public int GetRoleTypeFilterCount() => 5;
}

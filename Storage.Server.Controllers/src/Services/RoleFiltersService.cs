/*
 * Builds the filter options for a role list, each paired with a count. GetCustomerFilter pages and
 * searches customers through the customers service, then fetches role counters for that page in
 * one call. GetRoleTypeFilter returns fixed role-type entries whose counts come from one of two
 * role-service counter sources. The Count methods return the totals that go with these lists: one
 * for the customer search, and a constant for the role types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Customers;

namespace Storage.Server.Controllers.Services
{
    public class RoleFiltersService : IRoleFiltersService
    {
        private readonly ICustomersService _customersService;
        private readonly IRoleService _roleService;

        public RoleFiltersService(
            ICustomersService customersService,
            IRoleService roleService)
        {
            _customersService = customersService;
            _roleService = roleService;
        }

        /// <summary>
        /// A customer with no role counter gets Count 0.
        /// </summary>
        public IEnumerable<CatalogValue> GetCustomerFilter(IEnumerable<int> customerIds, int count, int offset, string like)
        {
            // count and offset page the result and like narrows it; GetCustomerFilterCount takes
            // the same ids and like text without paging, so its total matches the whole filtered
            // set.
            var customers = _customersService.List(customerIds, count, offset, like);
            
            // An empty page returns early, so the role counter query is not run with no ids.
            if (!customers.FastAny())
            {
                return new List<CatalogValue>();
            }

            // Counters are fetched once for all ids on the page rather than per customer.
            var counters = _roleService.GetCountByCustomers(customers.Select(x => x.Id));

            // The projection is deferred and runs when the caller enumerates it. Each customer is
            // matched to a counter by comparing Entity with its Id, so if two counters share an
            // Entity the first one wins. For example, counters [(7, 3)] with customers 7 and 9
            // give counts 3 and 0.
            return customers.Select(x => new CatalogValue
            {
                Id = x.Id,
                Name = x.Title,
                Count = counters.FirstOrDefault(z => z.Entity == x.Id)?.Count ?? 0
            });
        }
        
        public int GetCustomerFilterCount(IEnumerable<int> customerIds, string like)
        {
            // No count or offset is passed, so this is the full filtered total a client needs for
            // paging.
            return _customersService.Count(customerIds, like);
        }

        public IEnumerable<CatalogValue> GetRoleTypeFilter(IEnumerable<int> customerIds, bool isUserCount)
        {
            // isUserCount selects the per-role-type counter source: GetRoleTypes when true,
            // GetCountByRoleType when false.
            var counters = isUserCount
                ? _roleService.GetRoleTypes(customerIds).ToList()
                : _roleService.GetCountByRoleType(customerIds).ToList();


            // The list always has five fixed entries, whatever counters return. A missing counter
            // gives 0.
            return new List<CatalogValue>(4)
            {
                new CatalogValue
                {
                    // Each Id is the RoleType value cast to int, and counters are matched on the
                    // same enum value.
                    Name = "Супер-админ",
                    Id = (int) RoleType.SuperAdministrator,
                    Count = counters.FirstOrDefault(x => x.Entity == RoleType.SuperAdministrator)?.Count ?? 0
                },
                new CatalogValue
                {
                    Name = "Пользователь",
                    Id = (int) RoleType.User,
                    Count = counters.FirstOrDefault(x => x.Entity == RoleType.User)?.Count ?? 0
                },
                new CatalogValue
                {
                    Name = "Админ",
                    Id = (int) RoleType.Administrator,
                    Count = counters.FirstOrDefault(x => x.Entity == RoleType.Administrator)?.Count ?? 0
                },
                new CatalogValue
                {
                    Name = "Гость",
                    Id = (int) RoleType.Guest,
                    Count = counters.FirstOrDefault(x => x.Entity == RoleType.Guest)?.Count ?? 0
                },
                new CatalogValue
                {
                    Name = "Все",
                    Id = (int) RoleType.All,
                    Count = counters.FirstOrDefault(x => x.Entity == RoleType.All)?.Count ?? 0
                },
            };
        }

        /// <summary>
        /// Must equal the number of entries built in GetRoleTypeFilter, which is currently five.
        /// </summary>
        public int GetRoleTypeFilterCount()
        {
            return 5;
        }
    }
}

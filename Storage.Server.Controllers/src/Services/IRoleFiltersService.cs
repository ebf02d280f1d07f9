/*
 * Declares the lookups behind role-list filters: catalog values for role types and customers, plus
 * a count for each, mostly scoped by customer ids.
 */
using Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services;

public interface IRoleFiltersService
{
	IEnumerable<CatalogValue> GetRoleTypeFilter(ICollection<int> customerIds, bool isUserCount);

	IEnumerable<CatalogValue> GetCustomerFilter(ICollection<int> customerIds, int count, int offset, string like);

	/// <summary>
	/// Takes no customer ids or search text, unlike the customer count below.
	/// </summary>
	int GetRoleTypeFilterCount();

	int GetCustomerFilterCount(ICollection<int> customerIds, string like);
}

/*
 * Declares the data sources for user-list filters, scoped to a set of customer ids, most of them
 * returning catalog values. Paged filters take a count, an offset and a search string and come
 * paired with a count method for the same criteria, so a caller can page through values and also
 * show a total. The status, type, gender, email-status and attribute filters take a culture name
 * and no paging, while the quota filter takes both.
 */
using Storage.Server.Controllers.Services.Entities;
using Storage.Server.Contracts.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Storage.Server.Controllers.Services;

public interface IUserFiltersService
{
	IEnumerable<CatalogValue> GetRolesFilter(
		ICollection<int> customerIds,
		int count,
		int offset,
		string query);

	int GetRolesFilterCount(ICollection<int> customerIds, string query);

	IEnumerable<CatalogValue> GetUserStatusFilter(
		ICollection<int> customerIds,
		string culture);

	IEnumerable<CatalogValue> GetCustomerFilter(
		ICollection<int> customerIds,
		int count,
		int offset,
		string like);

	int GetCustomerFilterCount(ICollection<int> customerIds, string like);

	IEnumerable<CatalogValue> GetPositionFilter(
		ICollection<int> customerIds,
		int count,
		int offset,
		string like);

	int GetPositionFilterCount(ICollection<int> customerIds, string like);

	/// <summary>
	/// Asynchronous, while its count partner below stays synchronous.
	/// </summary>
	Task<IEnumerable<CatalogValue>> GetSupervisorFilter(
		ICollection<int> customerIds,
		int count,
		int offset,
		string like);

	int GetSupervisorFilterCount(ICollection<int> customerIds, string like);

	Task<IEnumerable<CatalogValue>> GetUserTypeFilter(ICollection<int> customerIds, string culture);

	Task<IEnumerable<CatalogValue>> GetGenderFilter(ICollection<int> customerIds, string culture);

	Task<IEnumerable<CatalogValue>> GetEmailStatusFilterAsync(ICollection<int> customerIds, string culture);

	Task<UserAttributeFilters> GetUserAttributeFiltersAsync(ICollection<int> customerIds, string culture);

	IEnumerable<CatalogValue> GetAddressFilter(ICollection<int> customerIds);

	Task<IEnumerable<CatalogValue>> GetQuotaFilterAsync(
		ICollection<int> customerIds,
		int count,
		int offset,
		string query,
		string culture);

	/// <summary>
	/// Parameter order differs from the other counts: the query comes first and the customer ids
	/// second.
	/// </summary>
	Task<int> GetQuotaFilterCountAsync(
		string query,
		ICollection<int> customers);
}

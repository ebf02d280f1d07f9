/*
 * Declares the filters for user history: users within given customers and user actions by culture,
 * each paged by count and offset and paired with a count method.
 */
using Storage.Server.Contracts.Entities;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Services;

public interface IUserHistoryFiltersService
{
	IEnumerable<CatalogValue> GetUsersFilter(
		IEnumerable<int> customerIds,
		int count,
		int offset,
		string query);

	int GetUsersFilterCount(IEnumerable<int> customerIds, string query);

	IEnumerable<CatalogValue> GetUserActionsFilter(
		int count,
		int offset,
		string query,
		string culture);

	int GetUserActionsFilterCount(string query, string culture);
}

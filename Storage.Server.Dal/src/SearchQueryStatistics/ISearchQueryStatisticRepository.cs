/*
 * Declares per-user search query statistics: most popular and last queries, save, exact and Like
 * lookups by text, a counter increment through Increement, and linking a statistic to a user.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Dal.SearchQueryStatistics;

public interface ISearchQueryStatisticRepository
{
	List<SearchQueryStatistic> GetMostPopular(User user);
	
	List<SearchQueryStatistic> GetLastUser(User user);
	
	SearchQueryStatistic Save(string query, User user);
	
	SearchQueryStatistic Get(string query, User user);
	
	void Increement(SearchQueryStatistic queryStatistic);
	
	List<SearchQueryStatistic> Like(string query, User user);
	
	void Link(SearchQueryStatistic queryStatistic, User user);
}

using Storage.Server.Dal.Core;
using Storage.Server.Dal.Core.Entities;

namespace Storage.Server.Dal.Impl.Core;

public sealed partial class StatisticRepository
{
	/// <summary>
	/// One page of <see cref="GetUsersSpace"/> together with the totals over every matching user
	/// (<see cref="GetUsersSpaceTotal"/>).
	/// </summary>
	public UserSpaceStatisticsPage GetUsersSpacePage(ICollection<int> customers, int count, int offset, UserMetricsSort sortField, int sortOrder)
	{
		return new UserSpaceStatisticsPage
		{
			Total = GetUsersSpaceTotal(customers) ?? new UserSpaceStatistics(),
			Items = GetUsersSpace(customers, count, offset, sortField, sortOrder).ToList()
		};
	}
}

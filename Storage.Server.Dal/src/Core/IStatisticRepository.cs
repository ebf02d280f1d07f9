/*
 * Declares usage statistics reads: totals and per-user figures over optional date ranges, paged
 * space metrics and activity for a set of customers with sort choices, activity totals, and
 * per-day customer activity rows that can be updated.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Dal.Core.Entities;

namespace Storage.Server.Dal.Core
{
    public interface IStatisticRepository
    {
        StatisticResponse Get(DateTime? startDate, DateTime? endDate);
        List<UserStatistics> GetUser(DateTime? startDate, DateTime? endDate, long? userId);
        UserSpaceStatisticsPage GetUsersSpacePage(ICollection<int> customers, int count, int offset, UserMetricsSort sortField, int sortOrder);
        IEnumerable<UserActivity> GetUserActivity(ICollection<int> customers, int count, int offset, DateTime? from, DateTime? to, int sortOrder, UserActivitySort sortField);
        UserActivity GetUserActivityTotal(ICollection<int> customers, DateTime? from, DateTime? to);
        UserActivity GetUserActivity(DateTime date, int customerId);
        void UpdateUserActivity(UserActivity activity);
    }
}

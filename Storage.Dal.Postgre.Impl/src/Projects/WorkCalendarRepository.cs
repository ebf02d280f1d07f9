/*
 * Reads and rewrites a customer's working-calendar days in CustomerWorkCalendarDays. A whole year
 * is replaced inside one transaction, so readers see either the old days or the new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Dal.Postgre.Impl.Projects
{
    public sealed class WorkCalendarRepository : RepositoryBase, IWorkCalendarRepository
    {
        public WorkCalendarRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

        public List<WorkCalendarDayEntity> Get(int customerId, DateTime from, DateTime to)
        {
            using var dbConnection = GetConnection();
            // Both ends of the range are inclusive, with times dropped, and the days come back
            // ordered by date.
            return dbConnection.Query<WorkCalendarDayEntity>(
                    @"SELECT ""CustomerId"",""Date"",""DayType"",""Hours"",""Comment"" FROM public.""CustomerWorkCalendarDays"" WHERE ""CustomerId"" = :customerId AND ""Date"" BETWEEN CAST(:from AS date) AND CAST(:to AS date) ORDER BY ""Date""",
                    new { customerId, from = from.Date, to = to.Date })
                .ToList();
        }

        /// <summary>
        /// Deletes every stored day of the customer from 1 January to 31 December of the year, then
        /// inserts the given days. The days are not checked to fall within that year. An exception
        /// before Commit leaves the transaction uncommitted, so disposing it discards the delete.
        /// </summary>
        public void ReplaceYear(int customerId, int year, ICollection<WorkCalendarDayEntity> days)
        {
            using var dbConnection = GetConnection();
            using var transaction = dbConnection.BeginTransaction();
            dbConnection.Execute(
                @"DELETE FROM public.""CustomerWorkCalendarDays"" WHERE ""CustomerId"" = :customerId AND ""Date"" BETWEEN CAST(:from AS date) AND CAST(:to AS date)",
                new { customerId, from = new DateTime(year, 1, 1), to = new DateTime(year, 12, 31) },
                transaction);

            if (days.Count > 0)
            {
                // Given a collection, Dapper runs this INSERT once per element, all inside the
                // transaction.
                dbConnection.Execute(
                    @"INSERT INTO public.""CustomerWorkCalendarDays"" (""CustomerId"",""Date"",""DayType"",""Hours"",""Comment"") VALUES (:CustomerId,CAST(:Date AS date),:DayType,:Hours,:Comment)",
                    days,
                    transaction);
            }

            // Without this commit, disposing the transaction rolls back both the delete and the
            // inserts.
            transaction.Commit();
        }
    }
}

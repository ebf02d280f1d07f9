/*
 * Stores per-customer user absence periods in the UserAbsences table through Dapper, each call on
 * its own connection. Reads are scoped to a customer and compare calendar dates only, and Insert
 * and Update cast the bound start and end values to the SQL date type.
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
    public sealed class UserAbsenceRepository : RepositoryBase, IUserAbsenceRepository
    {
        /// <summary>
        /// The trailing space lets the WHERE clauses below be appended directly.
        /// </summary>
        private const string Select = @"SELECT ""Id"",""CustomerId"",""UserId"",""Type"",""StartDate"",""EndDate"",""HoursPerDay"",""Comment"",""AuthorId"" FROM public.""UserAbsences"" ";

        public UserAbsenceRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

        /// <summary>
        /// Returns null when the Id exists but belongs to another customer.
        /// </summary>
        public UserAbsenceEntity Get(long id, int customerId)
        {
            using var dbConnection = GetConnection();
            return dbConnection.QueryFirstOrDefault<UserAbsenceEntity>(
                Select + @"WHERE ""Id"" = :id AND ""CustomerId"" = :customerId",
                new { id, customerId });
        }

        public List<UserAbsenceEntity> Get(int customerId, ICollection<long> userIds, DateTime from, DateTime to)
        {
            // An absence is returned when it starts on or before `to` and ends on or after `from`,
            // so overlaps at either edge count. Example: for the 10th to the 12th, an absence from
            // the 12th to the 15th is included.
            var sql =
                Select +
                @"WHERE ""CustomerId"" = :customerId AND ""StartDate"" <= CAST(:to AS date) AND ""EndDate"" >= CAST(:from AS date)" +
                (userIds != null ? @" AND ""UserId"" = ANY(:userIds)" : string.Empty) +
                @" ORDER BY ""StartDate"", ""UserId""";

            using var dbConnection = GetConnection();
            return dbConnection.Query<UserAbsenceEntity>(
                    sql,
                    new { customerId, userIds = userIds?.ToArray() ?? Array.Empty<long>(), from = from.Date, to = to.Date })
                .ToList();
        }

        /// <summary>
        /// Returns the generated Id. The entity's own Id property is not set.
        /// </summary>
        public long Insert(UserAbsenceEntity item)
        {
            using var dbConnection = GetConnection();
            return dbConnection.ExecuteScalar<long>(
                @"INSERT INTO public.""UserAbsences"" (""CustomerId"",""UserId"",""Type"",""StartDate"",""EndDate"",""HoursPerDay"",""Comment"",""AuthorId"") VALUES (:CustomerId,:UserId,:Type,CAST(:StartDate AS date),CAST(:EndDate AS date),:HoursPerDay,:Comment,:AuthorId) RETURNING ""Id""",
                item);
        }

        public void Update(UserAbsenceEntity item)
        {
            using var dbConnection = GetConnection();
            // CustomerId and AuthorId are left as they were, and Updated is set to the current UTC
            // time.
            dbConnection.Execute(
                @"UPDATE public.""UserAbsences"" SET ""UserId"" = :UserId, ""Type"" = :Type, ""StartDate"" = CAST(:StartDate AS date), ""EndDate"" = CAST(:EndDate AS date), ""HoursPerDay"" = :HoursPerDay, ""Comment"" = :Comment, ""Updated"" = timezone('utc'::text, now()) WHERE ""Id"" = :Id",
                item);
        }

        public void Delete(long id)
        {
            using var dbConnection = GetConnection();
            // Deletes by Id alone, with no customer check.
            dbConnection.Execute(@"DELETE FROM public.""UserAbsences"" WHERE ""Id"" = :id", new { id });
        }
    }
}

/*
 * Reads and upserts the last LDAP sync date for a customer, with one schedule row per customer.
 */
using System;
using System.Linq;

using Dapper;

using Storage.Server.Dal;
using Storage.Server.Dal.Import;
using Storage.Server.Dal.Import.Entities;

namespace Storage.Dal.Postgre.Impl.Import;

public sealed class LdapSyncScheduleRepository(IConnectionProvider connectionProvider) : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), ILdapSyncScheduleRepository
{
        public LdapSyncSchedule Get(int customerId)
        {
            using var con = GetConnection();
            // Returns the first matching row, or null when the customer has no schedule yet.
            return con.Query<LdapSyncSchedule>("SELECT \"Id\", \"CustomerId\", \"LastDate\" FROM public.\"LdapSyncSchedule\" WHERE \"CustomerId\"=@customerId",
                new { customerId }).FirstOrDefault();
        }

        public void SetLastDate(LdapSyncSchedule schedule)
        {
            ArgumentNullException.ThrowIfNull(schedule, nameof(schedule));
            using var con = GetConnection();
            // Inserts the row or, if the customer already has one, overwrites only LastDate. ON
            // CONFLICT on CustomerId needs a unique constraint or index on that column. The
            // schedule's Id is neither sent nor updated.
            con.Query("INSERT INTO public.\"LdapSyncSchedule\"(\"CustomerId\", \"LastDate\") VALUES(@customerId, @lastDate) "
                     + " ON CONFLICT (\"CustomerId\") "
                     + " DO UPDATE SET \"LastDate\" = @lastDate; ",
                      new {customerId = schedule.CustomerId, lastDate = schedule.LastDate });
        }
}

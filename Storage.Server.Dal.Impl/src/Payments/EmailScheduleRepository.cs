/*
 * Reads email notification rows that are due and marks a row as sent, using Dapper on the storage
 * server connection. Get returns rows that were never stamped or were stamped at least a day ago,
 * and Update stamps a row with the current UTC time. After an Update, that row drops out of Get's
 * results until a day has passed. Each call opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;

namespace Storage.Server.Dal.Impl.Payments
{
    public sealed class EmailScheduleRepository : RepositoryBase, IEmailScheduleRepository
    {

        public EmailScheduleRepository()
            : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Get Email Schedule
        /// </summary>
        /// <returns>Results</returns>
        public List<LicenseEmailSchedule> Get()
        {
            // In SQL Server, GETUTCDATE()-1 subtracts one day. A row stamped at 10:00 UTC
            // yesterday is returned from 10:00 today onward.
            var getQuery = @"SELECT [Id], [Type], [Timestamp]  FROM [dbo].[EmailNotifications] where [Timestamp] is null or [Timestamp]<=GETUTCDATE()-1";

            using (var cnn = GetConnection())
            {
                return cnn.Query<LicenseEmailSchedule>(getQuery).ToList();

            }
        }

        /// <summary>
        ///     Update sent item meta to db
        /// </summary>
        /// <param name="item">Item</param>
        public void Update(LicenseEmailSchedule item)
        {
            ArgumentNullException.ThrowIfNull(item, nameof(item));

            var query = @"UPDATE [dbo].[EmailNotifications] SET [Timestamp]=GETUTCDATE() WHERE [Id]=@id";

            using (var cnn = this.GetConnection())
            {
                cnn.Execute(query, new { id = item.Id });
            }
        }
    }
}

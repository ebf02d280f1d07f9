/*
 * Reads and writes rows of the EventRecurring table with Dapper, using a connection that
 * RepositoryBase builds from the storage server connection setting. Get returns the first row for
 * an event id, or null. Save inserts when Id is zero and writes the new identity back onto the
 * object; otherwise it updates by Id. Each call opens and disposes its own connection.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Events;
using System;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.Events
{
    public sealed class EventRecurringRepository : RepositoryBase, IEventRecurringRepository
    {
        public EventRecurringRepository() : base(ConstsRepositories.StorageServerConnection) { }
        public EventRecurring? Get(long eventId, ISessionContext? sessionContext = null)
        {
            // The nolock hint reads without shared locks, so the query can see uncommitted
            // changes.
            var sqlText = $@"SELECT [Id],[EventId],[StartDate],[EndDate]
					  ,[Type]
					  ,[Interval]
					   ,[Hours],[Minutes],[Seconds]
					  ,[Duration]
					  ,[DayNumber]
					  ,[MonthNumber]
					  ,[WeekNumber]
					  ,[DayOfWeek],[Count]
				  FROM [dbo].[EventRecurring] with(nolock) WHERE EventId=@eventId";
            using (var connection = GetConnection())
            {
                // FirstOrDefault yields null when no row matches; with no ORDER BY, which row
                // comes back when several share the EventId is not defined.
                return connection.Query<EventRecurring>(sqlText, new { eventId }, commandType: CommandType.Text).FirstOrDefault();
            }
        }
        public EventRecurring Save(EventRecurring data, Storage.Server.Dal.Events.Entities.SaveEventRecurringOptions options, ISessionContext? sessionContext = null)
        {
            // Throws before any connection is opened.
            ArgumentNullException.ThrowIfNull(data);
            // After the insert, @@identity returns the identity value just generated, which
            // ExecuteScalar converts to long.
            var sqlCommandInsert = $@"INSERT INTO [dbo].[EventRecurring]
						   ([StartDate],[EndDate]
						   ,[Interval]
						   ,[Hours],[Minutes],[Seconds]
						   ,[DayNumber]
						   ,[MonthNumber]
						   ,[WeekNumber]
						   ,[DayOfWeek],[Count])
					 VALUES
						   (@StartDate,@EndDate
						   ,@Interval
						   ,@Hours,@Minutes,@Seconds
						   ,@DayNumber
						   ,@MonthNumber
						   ,@WeekNumber
						   ,@DayOfWeek,@Count);
			        select @@identity;";
            var sqlCommandUpdate = $@"UPDATE [dbo].[EventRecurring]
					   SET [StartDate]=@StartDate,[EndDate]=@EndDate
						  ,[Interval] = @Interval
						  ,[Hours] = @Hours,[Minutes] = @Minutes,[Seconds] = @Seconds
						  ,[DayNumber] = @DayNumber
						  ,[MonthNumber] = @MonthNumber
						  ,[WeekNumber] = @WeekNumber
						  ,[DayOfWeek] = @DayOfWeek,[Count]=@Count
					 WHERE Id=@Id";
            var parameters = new { data.Id, data.StartDate, data.EndDate, data.DayNumber, data.DayOfWeek, data.Hours, data.Minutes, data.Seconds
                , data.Interval, data.MonthNumber, data.WeekNumber, data.Count };
            using (var connection = GetConnection())
            {
                // An Id of 0 marks a new record: an Id of 0 becomes, say, 57 after the insert. A
                // nonzero Id runs the update, and the affected-row count is not checked, so an Id
                // with no row changes nothing.
                if (data.Id == 0)
                    data.Id = connection.ExecuteScalar<long>(sqlCommandInsert, parameters, commandType: CommandType.Text);
                else
                    connection.Execute(sqlCommandUpdate, parameters, commandType: CommandType.Text);
            }
            // This is the same instance that was passed in, with Id set after an insert.
            return data;
        }
    }
}

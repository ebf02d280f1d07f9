/*
 * Stores and reads attendance rows for events, each identified in practice by event, contact,
 * start date and end date. Save inserts only when that combination is absent, then runs an update
 * that matches the combination or the Id, so repeat saves of the same attendance overwrite its
 * fields instead of adding rows. GetByEvents filters by a list of event ids and optionally one
 * contact, and the two deletes remove by event or by Id plus contact. Each method opens its own
 * connection from the base class.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Events;

namespace Storage.Server.Dal.Impl.Events
{
    public sealed partial class EventAttendingRepository : RepositoryBase, IEventAttendingRepository
    {
        public EventAttendingRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// A zero Id marks a new row: the guarded insert runs first and its identity becomes
        /// data.Id, then the update runs as well. When the insert is skipped because a row with the
        /// same event, contact and dates exists, that follow-up update is what writes Type and
        /// Description onto the existing row.
        /// </summary>
        public EventAttending Save(EventAttending data, ISessionContext sessionContext = null)
        {
            ArgumentNullException.ThrowIfNull(data, nameof(data));

            const string queryInsert = @"INSERT INTO [dbo].[EventAttending] ([ContactId],  [StartDate], [EndDate], [EventId], [Type],[Description] ) 
SELECT @ContactId ,@StartDate ,@EndDate,@EventId ,@Type,@Description 
 WHERE NOT EXISTS ( SELECT [EventId] FROM [dbo].[EventAttending] ea with(nolock) WHERE ea.[EventId]=@EventId AND ea.[ContactId]=@ContactId 
 AND ea.[StartDate]=@StartDate AND ea.[EndDate]=@EndDate) ;select @@identity; ";
            const string queryUpdate = @"UPDATE [dbo].[EventAttending] 
 SET [ContactId] = @ContactId,[Description]=@Description, [EventId] = @EventId,[StartDate] = @StartDate,[EndDate] = @EndDate,[Type] = @Type
 WHERE ([EventId]=@EventId AND [ContactId]=@ContactId 
 AND [StartDate]=@StartDate AND [EndDate]=@EndDate) OR [Id]=@id";

            // Type is sent as its int value, and the lower-case id feeds the OR [Id]=@id branch of
            // the update.
            var prm            = new
            {
                id        = data.Id,
                StartDate = data.StartDate, data.EndDate, ContactId = data.ContactId, EventId = data.EventId, Type = (int)data.Type,
                Description    = data.Description
            };

            using (var connection = GetConnection())
            {
                if (data.Id == 0)
                {
                    data.Id = connection.ExecuteScalar<long>(queryInsert, prm, commandType: System.Data.CommandType.Text);
                    connection.Execute(queryUpdate, prm, commandType: System.Data.CommandType.Text);
                }
                else
                    connection.Execute(queryUpdate, prm, commandType: System.Data.CommandType.Text);
            }
                
            return data;
        }

        public List<EventAttending> GetByEvents(List<long> ids, long? contactId, ISessionContext sessionContext = null)
        {
            // A null or empty id list returns an empty list without querying, so the IN clause is
            // never empty.
            if (!ids.FastAny())
                return new List<EventAttending>(0);

            var cond = new List<string>(2);

            // Ids are written into the SQL as numbers, so [5, 9] gives [EventId] IN (5,9); only
            // contactId is bound as a parameter.
            if (ids.Any())
                cond.Add("[EventId] IN (" + string.Join(",", ids) + ")");
            if (contactId.HasValue)
                cond.Add("[ContactId]=@contactId");

            string query = @"SELECT [Id]
      ,[EventId], [StartDate], [EndDate], [ContactId], [Type], [Timestamp],[Description]
  FROM [dbo].[EventAttending] with(nolock) " + SqlHelper.GetWhere(cond) + " ";

            using (var connection = GetConnection())
            {
                return connection.Query<EventAttending>(query, new { contactId }, commandType: System.Data.CommandType.Text, buffered: true).ToList();
            }
        }

        public void DeleteByEvent(long eventId)
        {
            const string query = @"DELETE FROM [dbo].[EventAttending]  where [EventId] =@eventId";

            using (var connection = GetConnection())
            {
                connection.Execute(query, new { eventId }, commandType: System.Data.CommandType.Text);
            }
        }

        public void Delete(long id, long contactId, ISessionContext sessionContext = null)
        {
            // Id and ContactId must both match, so a call with another contact's id deletes
            // nothing.
            const string query = @"DELETE FROM [dbo].[EventAttending]  where [Id] =@id AND [ContactId]=@contactId";

            using (var connection = GetConnection())
            {
                connection.Execute(query, new { id, contactId }, commandType: System.Data.CommandType.Text);
            }
        }
    }
}

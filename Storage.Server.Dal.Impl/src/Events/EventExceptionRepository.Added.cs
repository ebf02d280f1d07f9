using Dapper;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal.Events;
using Storage.Server.Dal.Events.Entities;

namespace Storage.Server.Dal.Impl.Events
{
    public sealed partial class EventExceptionRepository
    {
        /// <summary>
        /// Saves every item: new ones (Id 0) are inserted with all fields and get their Id; existing
        /// ones are updated with all fields for <see cref="EventExceptionSaveOptions.Full"/>, or only
        /// their dates for <see cref="EventExceptionSaveOptions.Date"/>.
        /// </summary>
        public void Save(List<EventException> items, EventExceptionSaveOptions options, ISessionContext session = null)
        {
            ArgumentNullException.ThrowIfNull(items, nameof(items));

            const string updateDates = @"UPDATE [dbo].[EventExceptions]
   SET [StartDate] = @StartDate
      ,[EndDate] = @EndDate
 WHERE [Id]=@Id";

            foreach (var item in items)
            {
                if (item.Id == 0L || options.HasFlag(EventExceptionSaveOptions.Full))
                {
                    Save(item, session);
                    continue;
                }

                using var connection = GetConnection();
                connection.Execute(updateDates, new { item.Id, item.StartDate, item.EndDate }, commandType: System.Data.CommandType.Text);
            }
        }

        /// <summary>
        /// Deletes one exception by its Id.
        /// </summary>
        public void DeleteItem(long id, ISessionContext session = null)
        {
            using var connection = GetConnection();
            connection.Execute("DELETE FROM [dbo].[EventExceptions] WHERE [Id]=@id", new { id }, commandType: System.Data.CommandType.Text);
        }
    }
}

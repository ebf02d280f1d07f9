/*
 * Stores event notification rows in one SQL Server table through Dapper, and each method opens its
 * own connection from the base class for a single call. Save inserts only items whose Id is still
 * zero and writes the new identity back into each item, so saving the same list twice does not
 * insert those items again. Get finds a row by hash. Delete removes rows by entity id and type.
 * GetNotifications reads rows of one status dated from the moment of the call onward, and
 * UpdateStatus changes one row's status by Id.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Dal.Notifications;

namespace Storage.Server.Dal.Impl.Notifications;

public sealed partial class EventNotificationRepository : RepositoryBase, IEventNotificationRepository
{
	public EventNotificationRepository() : base(ConstsRepositories.StorageServerConnection)
	{
		
	}

	public List<EventNotification> Save(List<EventNotification> items)
	{

        ArgumentNullException.ThrowIfNull(items);

        // The batch inserts one row and then selects the identity it produced, so ExecuteScalar
        // receives the new key as its single value.
        var sql = @"INSERT INTO [dbo].[EventNotifications] ([Date] ,[EntityId] ,[Hash] ,[Status],[Key] ,[EntityType]) VALUES " +
                " (@Date " +
                " ,@EntityId" +
                " ,@Hash " +
                " ,@Status" +
                " ,@Key" +
                " ,@EntityType); "+
                " SELECT @@identity;";


        using (var dbConnection = GetConnection())
		{
            foreach (var item in items)
            {
                // Both enums are cast to int so that they bind as integer parameters matching the
                // Status and EntityType columns.
                var s = new
                {
                    id = item.Id,
                    item.Date,
                    item.EntityId,
                    item.Hash,
                    Status = (int)item.Status,
                    item.Key,
                    EntityType = (int)item.EntityType
                };
                // Items that already carry a nonzero Id are skipped and left unchanged, so this
                // method never updates an existing row.
                if (item.Id == 0)
                {
                    // The identity is written into the item itself, so the caller's list holds the
                    // new keys once the loop ends.
                    item.Id = dbConnection.ExecuteScalar<long>(sql, s);
                }
                
            }
			return items;

        }
	}

    public EventNotification Get(string hash)
    {
        var sql = "SELECT [Date] ,[EntityId] ,[Hash] ,[Status] ,[Key] ,[EntityType] " +
            "FROM [dbo].[EventNotifications] " +
            "  WHERE [Hash]=@Hash ";


        using (var dbConnection = GetConnection())
        {
            // FirstOrDefault yields null when no row has the hash. The query has no ORDER BY, so
            // when several rows share a hash, which one comes first is not fixed.
            return dbConnection.Query<EventNotification>(sql, new
            {
                hash
            }).ToList().FirstOrDefault();
        }
    }

    public void Delete(long id, EntityTypes entityTypes)
    {
        // The match is on EntityId plus EntityType, not on the row Id, so one call removes every
        // notification for that entity.
        var sql = " DELETE FROM  [dbo].[EventNotifications]  WHERE [EntityId]=@id AND  [EntityType]=@entityType ";

        using (var dbConnection = GetConnection())
        {
             dbConnection.Execute(sql, new
            {
                id,
                entityType = (int)entityTypes
            });
        }
    }

   public List<EventNotification> GetNotifications(EventNotificationStatus status)
    {
        var sql = "SELECT [Id], [Date] ,[EntityId] ,[Hash] ,[Status] ,[Key] ,[EntityType] " +
            "FROM [dbo].[EventNotifications]  " +
            " WHERE [Date]>=@date AND [Status]=@status";


        using (var dbConnection = GetConnection())
        {
            // The lower bound is the current UTC time, so only rows whose Date is at or after the
            // moment of the call are returned.
            return dbConnection.Query<EventNotification>(sql, new
            {
                date = DateTime.UtcNow,
                status = (int)status
            }).ToList();
        }
    }

    public void UpdateStatus(long id, EventNotificationStatus status)
    {
        var sql = "UPDATE  [dbo].[EventNotifications]  SET [Status]=@Status WHERE [Id]=@id ";

        using (var dbConnection = GetConnection())
        {
            // Only the row with this Id changes, and the rows the query yields are discarded.
            dbConnection.Query<EventNotification>(sql, new
            {
                id,
                status = (int)status
            }).ToList();
        }
    }
}

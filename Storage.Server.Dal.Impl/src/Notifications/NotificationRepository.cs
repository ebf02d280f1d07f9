/*
 * Reads and maintains customer notifications and per-user read state across three tables.
 * Notifications holds the messages, NotificationUsers links each message to a user with its own
 * State, and NotificationReads keeps one read date per user. Get pages through a customer's
 * messages newest first. GetUnread joins a user's links to messages newer than a read date, which
 * GetReadDate can supply and UpdateReadDate upserts. MarkAsRead flags every link up to a message
 * id, and DeleteOldNotifications removes old messages together with their links. Each method opens
 * its own connection.
 */
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Notifications;

namespace Storage.Server.Dal.Impl.Notifications;

public sealed partial class NotificationRepository : RepositoryBase, INotificationRepository
{
	public NotificationRepository() : base(ConstsRepositories.StorageServerConnection)
	{
		
	}

    public List<NotificationInfo> Get(User user, int offset, int count)
    {
        ArgumentNullException.ThrowIfNull(user);

        // offset and count are formatted into the SQL text as integers and are not bound as
        // parameters. Because of ORDER BY Id DESC, offset 0 and count 20 return the 20 highest
        // ids. Reads use with(nolock), so rows from uncommitted transactions can appear.
        var sql = @"SELECT  [Id]
							  ,[Title]
							  ,[Text]
							  ,[Message]
							  ,[Type]
							  ,[StartDate]
							  ,[EndDate]
							  ,[CustomerId]
							  ,[State]
							  ,[Timestamp]
						  FROM [dbo].[Notifications] with(nolock) WHERE [CustomerId]=@CustomerId " + $" order BY [Id] desc OFFSET {offset} ROWS FETCH NEXT {count} ROWS ONLY";

        using (var dbConnection = GetConnection())
        {

            return dbConnection.Query<NotificationInfo>(sql, new
            {
                customerId = user.CustomerId
            }).ToList();
        }
    }

    public List<NotificationInfo> GetUnread(User user, DateTime? readDate)
    {
        
        ArgumentNullException.ThrowIfNull(user);

        // Because the join is inner, the Timestamp condition in the ON clause filters rows like a
        // WHERE would. State comes from the user's link, not from the notification.
        var sql = @"SELECT  n.[Id]
							  ,n.[Title]
							  ,n.[Text]
							  ,n.[Message]
							  ,n.[Type]
							  ,n.[StartDate]
							  ,n.[EndDate]
							  ,n.[CustomerId]
							  ,nu.[State]
							  ,nu.[UserId]
							  ,n.[Timestamp]
						  FROM [dbo].[NotificationUsers] nu  with(nolock) 
						   INNER JOIN [dbo].[Notifications] n with(nolock) ON nu.[NotificationId]=n.[Id] AND n.[Timestamp]>@ReadDate
						WHERE nu.UserId=@userId ORDER BY  n.[Id] DESC";

        using (var dbConnection = GetConnection())
        {


            return dbConnection.Query<NotificationInfo>(sql, new
            {
                userId = user.Id,
                readDate = (readDate ?? DateTime.UtcNow.AddMonths(-1))
            }).ToList();
        }
    }

    public DateTime? GetReadDate(User user)
    {
        ArgumentNullException.ThrowIfNull(user);

        var sql = "SELECT [ReadDate]  FROM [dbo].[NotificationReads] with(nolock) WHERE UserId=@userId";

        using (var dbConnection = GetConnection())
        {

            // The result is null when the user has no NotificationReads row yet.
            return dbConnection.ExecuteScalar<DateTime?>(sql, new
            {
                userId = user.Id
            });
        }
    }

    public void MarkAsRead(long userId, long? id, NotificationState state)
    {
        // Every link with NotificationId at or below the given id is updated, so passing 150 also
        // flags 149, 120 and the rest. If id is null, the comparison with NULL matches no row and
        // nothing changes.
        var sql = @"UPDATE [dbo].[NotificationUsers]
					   SET [State] = @State      
					 WHERE [UserId] = @UserId AND [NotificationId]<=@maxid";

        using (var dbConnection = GetConnection())
        {

            dbConnection.Execute(sql, new
            {
                State = 1,
                UserId = userId,
                maxid = (id)
            });
        }
    }

    public void DeleteOldNotifications(DateTime @from)
    {
        // The ids are collected once into a table variable so that both deletes act on the same
        // set. Links are removed before the notifications they point to, and both deletes run
        // inside one transaction. The comparison is <=, so rows stamped exactly at from are
        // deleted too.
        var sql = @"BEGIN TRANSACTION;
DECLARE @idsToDelete TABLE ([Id] BIGINT);
	INSERT INTO @idsToDelete 
		SELECT [Id] FROM [dbo].[Notifications] WHERE [Timestamp] <= @from;
	DELETE FROM [dbo].[NotificationUsers] FROM [dbo].[NotificationUsers] AS [NU] 
	    INNER JOIN @idsToDelete AS [IDE] ON [NU].[NotificationId] = [IDE].[Id];
	DELETE FROM [dbo].[Notifications] FROM [dbo].[Notifications] AS [N] 
	    INNER JOIN @idsToDelete AS [IDE] ON [N].[Id] = [IDE].[Id];
COMMIT TRANSACTION;";

        using (var dbConnection = GetConnection())
        {

            dbConnection.Execute(sql, new
            {
                from = from
            });
        }
    }

    public void UpdateReadDate(Storage.Server.Contracts.Models.User user, DateTime? date)
    {
        ArgumentNullException.ThrowIfNull(user);
        // The insert runs only when the user has no row yet, and the update then sets the date in
        // either case, so the batch acts as an upsert that leaves exactly one date for the user.
        var sql = @"
					INSERT INTO [dbo].[NotificationReads]
						   ([UserId]						   
						   ,[ReadDate])
					 SELECT @UserId ,@ReadDate  WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[NotificationReads] with(nolock) WHERE  [UserId]=@UserId);
					UPDATE [dbo].[NotificationReads] SET [ReadDate]=@ReadDate WHERE [UserId]=@UserId						   
";

        using (var dbConnection = GetConnection())
        {

            dbConnection.Execute(sql, new
            {
                UserId = user.Id,
                ReadDate = date ?? DateTime.UtcNow
            });
        }
    }
}

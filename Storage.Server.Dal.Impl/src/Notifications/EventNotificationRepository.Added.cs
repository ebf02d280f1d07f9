using System.Data;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Dal.Notifications;

namespace Storage.Server.Dal.Impl.Notifications;

public sealed partial class EventNotificationRepository
{


	/// <summary>
	/// A reminder always starts Waiting. On a duplicate Hash the status resets only when the date
	/// actually changed, so rescheduling to the same date keeps a processed status.
	/// </summary>
	public EventNotification SaveReminderTask(EventNotification item)
	{
		ArgumentNullException.ThrowIfNull(item);
		const string sql = @"MERGE [dbo].[EventNotifications] WITH (HOLDLOCK) AS task
			USING (SELECT @Hash AS [Hash]) AS source ON task.[Hash] = source.[Hash]
			WHEN MATCHED THEN UPDATE SET
				[Status] = CASE WHEN task.[Date] <> @Date OR task.[Date] IS NULL THEN @Status ELSE task.[Status] END,
				[Date] = @Date
			WHEN NOT MATCHED THEN INSERT ([Date], [EntityId], [Hash], [Status], [Key], [EntityType])
				VALUES (@Date, @EntityId, @Hash, @Status, @Key, @EntityType)
			OUTPUT INSERTED.[Id];";
		using var connection = GetConnection();
		item.Id = connection.ExecuteScalar<long>(sql, new
		{
			item.Date,
			item.EntityId,
			item.Hash,
			Status = (int)item.Status,
			item.Key,
			EntityType = (int)item.EntityType
		});
		return item;
	}

	public void Delete(List<long> ids, EntityTypes entityTypes)
	{
		if (ids == null || ids.Count == 0) return;
		using var connection = GetConnection();
		connection.Execute("DELETE FROM [dbo].[EventNotifications] WHERE [EntityId] IN (SELECT [Id] FROM @ids) AND [EntityType] = @entityType",
			new { ids = ids.ToLongIds(x => x), entityType = (int)entityTypes }, commandType: CommandType.Text);
	}

	/// <summary>
	/// Takes an update lock on the row. The lock lasts only as long as the statement's own
	/// transaction, since this connection is not the one of the caller's transaction.
	/// </summary>
	public EventNotification? GetByIdForUpdate(long id, ITransactionalSessionContext transaction)
	{
		ArgumentNullException.ThrowIfNull(transaction, nameof(transaction));
		using var connection = GetConnection();
		return connection.QuerySingleOrDefault<EventNotification>(
			"SELECT [Id], [Date], [EntityId], [Hash], [Status], [Key], [EntityType] FROM [dbo].[EventNotifications] WITH (UPDLOCK, ROWLOCK) WHERE [Id] = @id",
			new { id });
	}

	public void UpdateStatuses(List<long> ids, EventNotificationStatus status)
	{
		if (ids == null || ids.Count == 0) return;
		using var connection = GetConnection();
		connection.Execute("UPDATE [dbo].[EventNotifications] SET [Status] = @status WHERE [Id] IN (SELECT [Id] FROM @ids)",
			new { ids = ids.ToLongIds(x => x), status = (int)status }, commandType: CommandType.Text);
	}
}

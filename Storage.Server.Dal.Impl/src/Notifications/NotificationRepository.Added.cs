/*
 * Stores notifications in Notifications and links them to users through NotificationUsers rows,
 * each carrying a read state and a view source. Save inserts notifications and writes their
 * database ids back into the objects, so Link, which reads those ids, has to run on them
 * afterwards. SaveReaction inserts a once-only marker, the notification and its link together in
 * one server-side transaction. GetNotifications and GetCountByStatus read links under the same
 * view source rule, UpdateReadDate and GetReadDate keep one read date per user, and Delete removes
 * links before notifications. Every method opens its own connection and disposes it before
 * returning.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Notifications;
using Storage.Server.Dal.Notifications;
using Storage.Server.Dal.Notifications.Entities;
using NotificationState = Storage.Server.Contracts.Notifications.NotificationState;

namespace Storage.Server.Dal.Impl.Notifications;

public sealed partial class NotificationRepository
{
	/// <summary>
	/// Inserts each notification and writes its new id into NotificationId.
	/// </summary>
	public List<NotificationInfo> Save(List<NotificationInfo> items)
	{
		ArgumentNullException.ThrowIfNull(items);
		// OUTPUT INSERTED.[Id] makes the insert return the new identity as a scalar, which
		// ExecuteScalar reads.
		const string sql = "INSERT INTO [dbo].[Notifications] ([Date], [SourceUserId], [SourceUserName], [Source], [Type], [Json]) OUTPUT INSERTED.[Id] VALUES (@Date, @SourceUserId, @SourceUserName, @Source, @Type, @Json);";
		using var con = GetConnection();
		// One round trip per item with no transaction: if an insert fails, the earlier rows stay
		// inserted and their ids are already written back.
		foreach (var item in items)
		{
			item.NotificationId = con.ExecuteScalar<long>(sql, new
			{
				item.Date,
				item.SourceUserId,
				item.SourceUserName,
				Source = (int)item.Source,
				Type = (int)item.Type,
				item.Json
			});
		}
		// The same list instance comes back, its items mutated in place.
		return items;
	}

	/// <summary>
	/// Links each notification to each target user as unread; returns the ids of the links.
	/// </summary>
	public List<long> Link(List<NotificationInfo> items, List<UserNotificationTarget> targetUsers)
	{
		// Null or empty input on either side returns an empty list without opening a connection.
		if (items == null || targetUsers == null || items.Count == 0 || targetUsers.Count == 0)
		{
			return new List<long>(0);
		}
		const string sql = "INSERT INTO [dbo].[NotificationUsers] ([UserId], [NotificationId], [State], [ViewSource]) OUTPUT INSERTED.[Id] VALUES (@UserId, @NotificationId, @State, @ViewSource);";
		// One link per pair, so for example 3 notifications and 2 users give 6 ids.
		var result = new List<long>(items.Count * targetUsers.Count);
		using var con = GetConnection();
		// Ids come back user by user: for users A, B and notifications 1, 2 the order is A1, A2,
		// B1, B2.
		foreach (var user in targetUsers)
		{
			foreach (var item in items)
			{
				// Uses item.NotificationId as it stands, so the items must already carry database
				// ids, as Save writes them.
				result.Add(con.ExecuteScalar<long>(sql, new { user.UserId, item.NotificationId, State = (int)NotificationState.Unread, ViewSource = (int)user.ViewSource }));
			}
		}
		return result;
	}

	/// <summary>
	/// Records the reply notification once per reaction key: the marker row in EventNotifications
	/// (unique Hash) is written first, and when it already exists nothing is written and null comes back.
	/// </summary>
	public long? SaveReaction(NotificationInfo notification, UserNotificationTarget targetUser, string reactionId, long eventId)
	{
		ArgumentNullException.ThrowIfNull(notification);
		ArgumentNullException.ThrowIfNull(targetUser);
		if (string.IsNullOrWhiteSpace(reactionId))
		{
			throw new ArgumentException("Ключ RSVP-уведомления не задан", nameof(reactionId));
		}
		// XACT_ABORT rolls the whole transaction back on any error, so the marker, the
		// notification and the link are written together or not at all. UPDLOCK with HOLDLOCK
		// keeps the hash range locked until commit, so a concurrent call with the same hash waits,
		// then finds the marker and gets NULL. The final SCOPE_IDENTITY is that of the last
		// insert, the NotificationUsers row.
		const string sql = @"SET XACT_ABORT ON;
BEGIN TRANSACTION;
IF EXISTS (SELECT 1 FROM [dbo].[EventNotifications] WITH (UPDLOCK, HOLDLOCK) WHERE [Hash] = @hash)
BEGIN
	COMMIT TRANSACTION;
	SELECT CAST(NULL AS BIGINT);
	RETURN;
END
INSERT INTO [dbo].[EventNotifications] ([Hash], [Key], [EntityId], [EntityType], [Date], [Status]) VALUES (@hash, 'KLNA-104', @eventId, @markerType, @Date, @markerStatus);
DECLARE @notificationId BIGINT;
INSERT INTO [dbo].[Notifications] ([Date], [SourceUserId], [SourceUserName], [Source], [Type], [Json]) VALUES (@Date, @SourceUserId, @SourceUserName, @source, @type, @Json);
SET @notificationId = SCOPE_IDENTITY();
INSERT INTO [dbo].[NotificationUsers] ([UserId], [NotificationId], [State], [ViewSource]) VALUES (@userId, @notificationId, @state, @viewSource);
COMMIT TRANSACTION;
SELECT CAST(SCOPE_IDENTITY() AS BIGINT);";
		using var con = GetConnection();
		// ExecuteScalar<long?> maps the NULL of the early branch to null.
		return con.ExecuteScalar<long?>(sql, new
		{
			hash = $"KLNA-104:{reactionId}",
			eventId,
			markerType = (int)EventMessageEntityType.Event,
			markerStatus = (int)EventNotificationStatus.Sent,
			notification.Date,
			notification.SourceUserId,
			notification.SourceUserName,
			source = (int)notification.Source,
			type = (int)notification.Type,
			notification.Json,
			userId = targetUser.UserId,
			state = (int)NotificationState.Unread,
			viewSource = (int)targetUser.ViewSource
		});
	}

	/// <summary>
	/// The user's notifications, newest link first. Site is always an allowed view source; a
	/// requested source is allowed beside it.
	/// </summary>
	public IEnumerable<UserNotificationInfo> GetNotifications(GetNotificationsRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);
		var p = new DynamicParameters();
		p.Add("userId", request.UserId);
		// Notifications whose Date has not yet passed in UTC are left out.
		p.Add("nowDate", DateTime.UtcNow);
		p.Add("offset", request.Offset);
		p.Add("count", request.Count);
		// All conditions are joined with AND; each optional filter below is added only when it is
		// set and non-empty.
		var where = new List<string> { "un.[UserId] = @userId", "n.[Date] < @nowDate" };
		if (request.IncludeTypes != null && request.IncludeTypes.Count > 0)
		{
			where.Add("n.[Type] IN @includeTypes");
			// Dapper expands the int array into an IN list.
			p.Add("includeTypes", request.IncludeTypes.Select(x => (int)x).ToArray());
		}
		if (request.ExcludeTypes != null && request.ExcludeTypes.Count > 0)
		{
			where.Add("n.[Type] NOT IN @excludeTypes");
			p.Add("excludeTypes", request.ExcludeTypes.Select(x => (int)x).ToArray());
		}
		if (request.States != null && request.States.Count > 0)
		{
			where.Add("un.[State] IN @states");
			p.Add("states", request.States.Select(x => (int)x).ToArray());
		}
		// Returns only links newer than a known link id.
		if (request.MinIdExclusive.HasValue)
		{
			where.Add("un.[Id] > @minIdExclusive");
			p.Add("minIdExclusive", request.MinIdExclusive.Value);
		}
		if (request.Source != null)
		{
			where.Add("un.[ViewSource] IN @sources");
			// For example a Source of Email gives IN (Site, Email); a Source of Site just repeats
			// the value.
			p.Add("sources", new[] { (int)NotificationSource.Site, (int)request.Source.Value });
		}
		var sql = "SELECT un.[Id], un.[UserId], un.[State], n.[Date], n.[SourceUserId], n.[SourceUserName], n.[Type], n.[Json] " +
		          "FROM [dbo].[Notifications] n with(nolock) JOIN [dbo].[NotificationUsers] un with(nolock) ON n.[Id] = un.[NotificationId] " +
		          "WHERE " + string.Join(" AND ", where) + " ORDER BY un.[Id] DESC OFFSET @offset ROWS FETCH NEXT @count ROWS ONLY";
		using var con = GetConnection();
		// ToList materialises the rows before the connection is disposed.
		return con.Query<UserNotificationInfo>(sql, p).ToList();
	}

	/// <summary>
	/// Updates the user's row and inserts one only when the update touched none.
	/// </summary>
	public void UpdateReadDate(long userId, DateTime date)
	{
		using var con = GetConnection();
		con.Execute(@"UPDATE [dbo].[NotificationReads] SET [ReadDate] = @date WHERE [UserId] = @userId;
IF @@ROWCOUNT = 0 INSERT INTO [dbo].[NotificationReads] ([UserId], [ReadDate]) VALUES (@userId, @date);", new { userId, date });
	}

	/// <summary>
	/// Null when the user has no row in NotificationReads.
	/// </summary>
	public DateTime? GetReadDate(long userId)
	{
		using var con = GetConnection();
		return con.ExecuteScalar<DateTime?>("SELECT [ReadDate] FROM [dbo].[NotificationReads] with(nolock) WHERE [UserId] = @userId", new { userId });
	}

	/// <summary>
	/// Counts the user's links in the state; Site is always an allowed view source beside the requested one.
	/// </summary>
	public long GetCountByStatus(NotificationState state, NotificationSource? source, long userId)
	{
		// Without a source, links of every view source are counted.
		var sql = "SELECT COUNT([Id]) FROM [dbo].[NotificationUsers] with(nolock) WHERE [State] = @state AND [UserId] = @userId";
		if (source != null)
		{
			sql += " AND [ViewSource] IN @sources";
		}
		using var con = GetConnection();
		// sources is always passed, but the SQL reads it only when source is set.
		return con.ExecuteScalar<long>(sql, new
		{
			state = (int)state,
			userId,
			sources = source == null ? Array.Empty<int>() : new[] { (int)NotificationSource.Site, (int)source.Value }
		});
	}

	/// <summary>
	/// Deletes the notifications and their user links.
	/// </summary>
	public void Delete(List<long> ids)
	{
		if (ids == null || ids.Count == 0) return;
		using var con = GetConnection();
		// Links are deleted before the notifications they point to; both statements read the same
		// id table.
		con.Execute("DELETE FROM [dbo].[NotificationUsers] WHERE [NotificationId] IN (SELECT [Id] FROM @ids); DELETE FROM [dbo].[Notifications] WHERE [Id] IN (SELECT [Id] FROM @ids);",
			new { ids = ids.ToLongIds(x => x) });
	}
}

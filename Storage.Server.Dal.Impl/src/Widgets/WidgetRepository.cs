/*
 * Lists widgets and links or unlinks them for one user through the WidgetUsers table. Get returns
 * every widget, marked with the user's id where linked. Add and Remove change only that user's
 * link row.
 */
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Widgets;
using Storage.Server.Dal.Widgets.Entities;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.Widgets;
public sealed class WidgetRepository : RepositoryBase, IWidgetRepository
{
	public WidgetRepository() : base(ConstsRepositories.StorageServerConnection)
	{
	}

	public List<Widget> Get(User user)
	{
		// The user filter sits in the join condition, not in a WHERE clause. Every widget is
		// therefore returned, with UserId null where this user has no link.
		string query = @"SELECT w.[Id]
						  ,w.[Name]
						  ,w.[Type]
						  ,w.[Timestamp]
						  ,w.[IconId]
						  ,wu.UserId
					  FROM [dbo].[Widgets] w with(nolock)
					  LEFT JOIN [dbo].[WidgetUsers] wu with(nolock) on wu.WidgetId=w.Id and wu.UserId=@userId";

		using (IDbConnection connection = GetConnection())
			return connection.Query<Widget>(query, new { userId = user.Id }).ToList();
	}

	public void Add(User user, int widgetId)
	{
		// NOT EXISTS makes adding an existing link a no-op instead of inserting a duplicate row.
		string query = @"INSERT INTO [dbo].[WidgetUsers]
						   ([WidgetId]
						   ,[UserId])
					 SELECT @WidgetId,@UserId WHERE Not exists( SELECT TOP 1 1 FROM [dbo].[WidgetUsers] with(nolock) where [WidgetId]=@WidgetId AND [UserId]=@UserId)";

		using (IDbConnection connection = GetConnection())
			connection.Execute(query, new { userId = user.Id, widgetId });
	}

	public void Remove(User user, int widgetId)
	{
		string query = @"DELETE FROM [dbo].[WidgetUsers] WHERE [WidgetId]=@WidgetId AND [UserId]=@UserId";

		using (IDbConnection connection = GetConnection())
			connection.Execute(query, new { userId = user.Id, widgetId });
	}
}

/*
 * Reads news feeds for a customer or user and manages a user's links to feeds in
 * NewsFeedUserRelations. Each method opens its own connection from the base repository. GetAll and
 * GetSubscriptions key their rows by Id and pass them to FillResult, which builds the filtered
 * top-level list and attaches children to their parent's Nested list. Link and MarkAsRead are the
 * writes.
 */
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.Settings
{
	public sealed class NewsFeedRepository : RepositoryBase, INewsFeedRepository
	{
		public NewsFeedRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// FirstOrDefault yields null when no row has this Id.
		/// </summary>
		public NewsFeed Get(long id)
		{
			string query = @"SELECT  [Id]
						  ,[CustomerId]
						  ,[OwnerId]
						  ,[Type]
						  ,[Title]
						  ,[Description]
						  ,[ExternalId]
						  ,[Json]
						  ,[ImageUrl]
						  ,[Timestamp]
						  ,[HideOnTopicSelection]
					  FROM [dbo].[NewsFeeds] with(nolock) 
					WHERE [Id]=@id";

			using (IDbConnection connection = GetConnection())
				return connection.Query<NewsFeed>(query, new { id }).FirstOrDefault();
		}


		public List<NewsFeed> GetAll(NewsFeedType type, int customerId)
		{
			// The SQL does not filter by type: all of the customer's feeds are read in Order, and
			// FillResult applies the type while nesting.
			string query = $@"SELECT  nf.[Id]
						  ,nf.[CustomerId]
						  ,nf.[OwnerId]
						  ,nf.[Type]
						  ,nf.[Title]
						  ,nf.[Description]
						  ,nf.[ExternalId]
						  ,nf.[Json]
						  ,nf.[ImageUrl]
						  ,nf.[Timestamp]
						  ,nf.[HideOnTopicSelection]
					  FROM [{Schema}].[NewsFeeds] nf WITH(nolock)						 						 
					WHERE nf.[CustomerId] = @{nameof(customerId)} ORDER BY [nf].[Order]";


			Dictionary<long, NewsFeed> dictionary;
			// Rows are keyed by Id so FillResult can look up a feed's owner; a repeated Id makes
			// ToDictionary throw.
			using (IDbConnection connection = GetConnection())
				dictionary = connection.Query<NewsFeed>(query, new { customerId }).ToDictionary((x) => x.Id);

			return FillResult(type, dictionary);
		}


		/// <summary>
		/// Dapper buffers results by default, so the rows are read before the connection is
		/// disposed.
		/// </summary>
		public IEnumerable<NewsFeed> CustomerNewsFeeds(int customerId)
		{
			using (IDbConnection connection = GetConnection())
				return connection.Query<NewsFeed>(
						@"SELECT  nf.[Id]
				,nf.[CustomerId]
				,nf.[OwnerId]
				,nf.[Type]
				,nf.[Title]
				,nf.[Description]
				,nf.[ExternalId]
				,nf.[Json]
				,nf.[ImageUrl]
				,nf.[Timestamp]
				,nf.[HideOnTopicSelection]
			FROM [dbo].[NewsFeeds] nf WITH(nolock)
			WHERE nf.[CustomerId] = @customerId", new { customerId });
		}

		/// <summary>
		/// A child whose type matches while its parent's type does not is promoted to the result;
		/// any other child goes under its parent. Example: A (Id 1, type X) and B (Id 2, owner 1,
		/// type Y). For Y, B is returned and A is dropped unless it passes CheckType. For X, B is
		/// nested in A and A is returned.
		/// </summary>
		private static List<NewsFeed> FillResult(NewsFeedType type, Dictionary<long, NewsFeed> dictionary)
		{
			List<NewsFeed> result = new();

			// A feed with no owner, or whose owner is not among the loaded rows, is kept only if
			// CheckType passes.
			foreach (NewsFeed newsFeed in dictionary.Values)
				if (newsFeed.OwnerId.HasValue && dictionary.ContainsKey(newsFeed.OwnerId.Value))
				{
					NewsFeed parent = dictionary[newsFeed.OwnerId.Value];
					if (parent.Type != type && newsFeed.Type == type)
						result.Add(newsFeed);
					else
					{
						parent.Nested ??= new List<NewsFeed>();
						parent.Nested.Add(newsFeed);
					}
				}
				else if (CheckType(newsFeed, type))
					result.Add(newsFeed);

			return result;
		}

		public List<NewsFeed> GetSubscriptions(NewsFeedType type, User user)
		{
			// The inner join keeps only feeds the user is linked to. The left join adds ReadDate,
			// which is null when the user has no read row.
			string query = @"SELECT  nf.[Id]
						  ,nf.[CustomerId]
						  ,nf.[OwnerId]
						  ,nf.[Type]
						  ,nf.[Title]
						  ,nf.[Description]
						  ,nf.[ExternalId]
						  ,nf.[Json]
						  ,nf.[ImageUrl]
						  ,nf.[Timestamp]
						  ,nf.[HideOnTopicSelection]
						  ,[NFR].[ReadDate]
					  FROM [dbo].[NewsFeeds] nf WITH(nolock)						 
						 INNER JOIN [dbo].[NewsFeedUserRelations] nfur with(nolock) ON nfur.[UserId]=@userId AND nfur.[NewsFeedId]=nf.[Id]
					     LEFT JOIN [dbo].[NewsFeedReads] [NFR] WITH(nolock) ON [NFR].[UserId] = @userId AND [NFR].[NewsFeedId] = [nf].[Id]
					WHERE nf.[CustomerId] = @customerId ORDER BY [nf].[Order]";


			Dictionary<long, NewsFeed> dictionary;
			using (IDbConnection connection = GetConnection())
				dictionary = connection.Query<NewsFeed>(query, new { userId = user.Id, customerId = user.CustomerId })
					.ToDictionary((x) => x.Id);

			return FillResult(type, dictionary);
		}

		/// <summary>
		/// An exact match passes. When All is requested, a feed passes if every bit of its type is
		/// set in All.
		/// </summary>
		private static bool CheckType(NewsFeed newsFeed, NewsFeedType type)
		{
			return type == newsFeed.Type || (type == NewsFeedType.All && type.HasFlag(newsFeed.Type));
		}

		public List<NewsFeed> GetUserSubscriptions(int userId, NewsFeedType? type)
		{
			string query = @"SELECT  nf.[Id]
						  ,nf.[CustomerId]
						  ,nf.[OwnerId]
						  ,nf.[Type]
						  ,nf.[Title]
						  ,nf.[Description]
						  ,nf.[ExternalId]
						  ,nf.[Json]
						  ,nf.[ImageUrl]
						  ,nf.[Timestamp]
						  ,[NFR].[ReadDate]
					  FROM [dbo].[NewsFeedUserRelations] nfur WITH(nolock)
					INNER JOIN [dbo].[NewsFeeds] nf WITH(nolock) ON nf.[Id] = nfur.[NewsFeedId]
					LEFT JOIN [dbo].[NewsFeedReads] [NFR] WITH(nolock) ON [NFR].[UserId] = @userId AND [NFR].[NewsFeedId] = nfur.[NewsFeedId]
				    WHERE  nfur.[UserId] = @userId";

			// A null type adds no filter. All matches feeds sharing any bit with it, and other
			// values require equality.
			if (type is not null)
				if (type == NewsFeedType.All)
					query += " AND (nf.[Type] & @type<>0)";
				else
					query += " AND nf.[Type]=@type";

			query += " ORDER by [Order]";

			// Casting to int? sends the enum as its number and keeps null as null.
			using (IDbConnection connection = GetConnection())
				return connection.Query<NewsFeed>(query, new { userId, type = (int?)type }).ToList();
		}

		public void Link(long userId, List<NewsFeedChange> changes)
		{
			// NOT EXISTS makes adding an existing link a no-op. New links get an empty JSON
			// object.
			string putQuery = @"INSERT INTO [dbo].[NewsFeedUserRelations]
						   ([UserId]
						   ,[NewsFeedId]
						   ,[Json])
					 SELECT @UserId,@NewsFeedId,@Json 
					WHERE Not Exists(SELECT top 1 1 FROM [dbo].[NewsFeedUserRelations] WHERE [UserId]=@UserId AND [NewsFeedId]=@NewsFeedId)						   ";

			string dropQuery = @"DELETE FROM [dbo].[NewsFeedUserRelations] WHERE [UserId]=@UserId AND [NewsFeedId]=@NewsFeedId";
			// Each change runs as its own statement; change types other than Add and Delete are
			// skipped.
			using (IDbConnection connection = GetConnection())
				foreach (NewsFeedChange change in changes)
					switch (change.Type)
					{
						case ChangeType.Add:
							connection.Execute(putQuery, new { userId, newsFeedId = change.Id, json = "{}" });
							break;
						case ChangeType.Delete:
							connection.Execute(dropQuery, new { userId, newsFeedId = change.Id });
							break;
					}
		}

		public List<NewsFeed> Find(List<long> ids, User user)
		{
			// Left joins return every listed feed of the customer. ReadDate joins on the
			// relation's NewsFeedId, so it is null when the user is not linked. Dapper expands IN
			// @ids to one parameter per id.
			string queryCheckById = @"SELECT  nf.[Id]
						  ,nf.[CustomerId]
						  ,nf.[OwnerId]
						  ,nf.[Type]
						  ,nf.[Title]
						  ,nf.[Description]
						  ,nf.[ExternalId]
						  ,nf.[Json]
						  ,nf.[ImageUrl]
						  ,nf.[Timestamp]
						  ,nf.[HideOnTopicSelection]
						  ,[NFR].[ReadDate]
					  FROM [dbo].[NewsFeeds] nf with(nolock) 
					     LEFT JOIN [dbo].[NewsFeedUserRelations] nfur with(nolock) ON nfur.[UserId]=@userId AND nfur.[NewsFeedId]=nf.[Id]
						 LEFT JOIN [dbo].[NewsFeedReads] [NFR] WITH(nolock) ON [NFR].[UserId] = @userId AND [NFR].[NewsFeedId] = nfur.[NewsFeedId]
					  WHERE nf.[CustomerId] = @customerId AND nf.[Id] IN @ids";
			using (IDbConnection connection = GetConnection())
				return connection.Query<NewsFeed>(queryCheckById, new { customerId = user.CustomerId, userId = user.Id, ids }).ToList();
		}

		public void MarkAsRead(List<int> ids, User user, DateTime? readDate)
		{
			using IDbConnection connection = GetConnection();
			// A null readDate becomes the current UTC time. The ids are sent as a BigintIdsTable
			// table-valued parameter with an Id column.
			connection.Execute("NewsFeed_MarkTopicsAsRead",
							   new
							   {
								   userId = user.Id,
								   readDate = readDate ?? DateTime.UtcNow,
								   ids = ids.ToDataTable("Id").AsTableValuedParameter("BigintIdsTable")
							   },
							   commandType: System.Data.CommandType.StoredProcedure);
		}
	}
}

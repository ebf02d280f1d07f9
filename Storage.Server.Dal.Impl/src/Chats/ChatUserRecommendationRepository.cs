/*
 * Reads and writes chat user recommendations in the ChatUserRecommendations table through Dapper,
 * with every method opening and disposing its own connection from GetConnection. Save upserts a
 * batch passed as a table-valued parameter. The read methods return only rows with Enable = 1 and
 * join Contacts, and the paged read also joins Users. The SwitchOff methods never delete rows;
 * they set Enable to 0, which hides the rows from every read. ChatUserRecommendationData is the
 * row shape sent to the table type, and its equality lets Distinct collapse duplicate
 * owner/contact pairs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common.Extensions;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Helpers;

namespace Storage.Server.Dal.Impl.Chats
{
	public sealed class ChatUserRecommendationRepository:RepositoryBase,IChatUserRecommendationRepository
	{
		public ChatUserRecommendationRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		public void Save(List<ChatUserRecommendation> items)
		{
			#region sql cmd

			// The insert adds only pairs of (OwnerId, ContactId) that are not stored yet and
			// records the new Ids in @tableOut. The update then overwrites Name, Enable, UserId
			// and Type on the other matching rows, but only where the stored Enable is not 0. A
			// switched-off row therefore stays off and keeps its old values on a later Save.
			const string sqlCmd = @"
		Declare @tableOut table(Id bigint);

		INSERT INTO [dbo].[ChatUserRecommendations]
				([OwnerId],[Name],[ContactId],[Enable],[UserId],[Type])
				OUTPUT inserted.[Id]
				INTO @tableOut
				SELECT t.[OwnerId],t.[Name],t.[ContactId],t.[Enable],t.[UserId],t.[Type]
				FROM @table t 
				WHERE NOT EXISTS 
					(SELECT Top 1 1 FROM [dbo].[ChatUserRecommendations] cur WITH(NOLOCK) 
			  WHERE t.[OwnerId] =cur.[OwnerId] AND t.[ContactId]=cur.[ContactId])

			UPDATE [dbo].[ChatUserRecommendations] SET [Name]=t.[Name],[Enable]=t.[Enable],[UserId]=t.[UserId],[Type]=t.[Type]
				FROM [dbo].[ChatUserRecommendations] cur WITH(NOLOCK) 
			JOIN @table t ON t.[OwnerId] =cur.[OwnerId] AND t.[ContactId]=cur.[ContactId]
			WHERE cur.Id NOT IN(SELECT Id FROM @tableOut) AND cur.[Enable] <> 0";

			#endregion

			using (var db = GetConnection())
			{
				var parameters = new DynamicParameters();
				// Rows whose UserId equals OwnerId are dropped. The second Distinct uses
				// ChatUserRecommendationData equality, so input (owner 5, contact 9, "A") followed
				// by (5, 9, "B") sends only "A".
				parameters.Add("@table",
					items.Distinct()
						.Where(x=>x.UserId != x.OwnerId)
						.Select(x=>new ChatUserRecommendationData
						{
							Id = x.Id,
							Name = x.Name,
							UserId = x.UserId,
							Enable = x.Enable,
							OwnerId = x.OwnerId,
							ContactId = x.ContactId,
							Type = x.RecommendationType
						})
						.Distinct()
						.ToList()
						.ToDataTable().AsTableValuedParameter("[dbo].[ChatUserRecommendationType]"));
				
				db.Execute(sqlCmd, parameters);
			}
		}

		public List<ChatUserRecommendation> Get(long ownerId, List<long> contactIds)
		{
			// When FastAny finds no ids, this returns null rather than an empty list, so callers
			// must check for null.
			if(!contactIds.FastAny())
				return null;
			
			var idsTable = contactIds
				.Select(x=>new { Id = x })
				.ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

			#region sql cmd

			// cur.[Type] is aliased to RecommendationType so it does not collide with c.[Type],
			// which Dapper maps to the Type property.
			const string sqlCmd = @"SELECT cur.[Id],cur.[OwnerId],cur.[ContactId],cur.[Name],cur.[Enable], cur.[Type] as RecommendationType
				,cur.[UserId],cur.[Timestamp], c.[Jid], c.[Type], c.[Position], c.[Company]
				FROM [dbo].[ChatUserRecommendations] cur with(nolock) 
				JOIN [dbo].[Contacts] c with(nolock) ON c.Id=cur.[ContactId]
				where cur.[OwnerId]=@OwnerId and cur.[Enable]=1 
                  and cur.[ContactId] IN (SELECT [Id] FROM @IdsTable)";

			#endregion

			using (var db = GetConnection())
			{
				return db.Query<ChatUserRecommendation>(sqlCmd,
					new
					{
						OwnerId = ownerId,
						IdsTable = idsTable
                    }).ToList();
			}
		}

		public EnumerablePaging<ChatUserRecommendation> Get(GetPagingRecommendation request)
		{
			using (var db = GetConnection())
			{
				#region sql cmd

				// {0} is where selectFields goes; both strings are handed to ExecPaging. Rows are
				// ordered only by the first character's code: codes between those of Cyrillic 'А'
				// and 'я' keep their value, and any other first character gets its code plus 1000,
				// placing those names after the Cyrillic ones.
				const string sqlCmd = @"SELECT {0} FROM [dbo].[ChatUserRecommendations] cur with(nolock) 
				                          JOIN [dbo].[Contacts] c with(nolock) ON c.[Id]=cur.[ContactId]
                                          LEFT JOIN [dbo].[Users] u ON u.[ContactId] = c.[Id]
				                          where cur.[OwnerId]=@ownerId and cur.[Enable]=1 
                                          order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";

				#endregion

				#region selectFields

				const string selectFields =
					@"cur.[Id],cur.[OwnerId],cur.[ContactId],cur.[Name],cur.[Enable], cur.[Type] as RecommendationType
				                  ,cur.[UserId], cur.[Timestamp], c.[Jid], c.[Type], IsNull(u.[Type], 0) UserType, 
									c.[Email], c.[PhoneNumber], c.[BirthDate] ";

				#endregion
				
				return SqlHelper.ExecPaging<ChatUserRecommendation>(request.Paging, selectFields, sqlCmd, db, new { request.OwnerId });
			}
		}

		public List<ChatUserRecommendation> GetByContact(long contactId)
		{
			return GetByContacts(new List<long>{contactId});
		}
		
		/// <summary>
		/// This query has no owner filter and no empty-list check, so it returns enabled
		/// recommendations from every owner that point at the given contacts.
		/// </summary>
		public List<ChatUserRecommendation> GetByContacts(List<long> contactIds)
		{
			var idsTable = contactIds
				.Select(x=>new { Id = x })
				.ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");

			#region sql cmd

			const string sqlCmd = @"SELECT cur.[Id],cur.[OwnerId],cur.[ContactId],cur.[Name],cur.[Enable], cur.[Type] as RecommendationType,
				cur.[UserId],cur.[Timestamp], c.[Jid], c.[Type], c.[Position], c.[Company]
				FROM [dbo].[ChatUserRecommendations] cur with(nolock) 
				JOIN [dbo].[Contacts] c with(nolock) ON c.Id=cur.[ContactId]
				where cur.[ContactId] IN (SELECT [Id] FROM @IdsTable) 
                  AND cur.[Enable]=1 order by  case when ascii(cur.[Name]) between ascii('А')  and ascii('я') then ascii(cur.[Name])  else ascii(cur.[Name])+1000 end";

			#endregion

			using (var db = GetConnection())
			{
				return db.Query<ChatUserRecommendation>(sqlCmd,
					new
					{
						IdsTable = idsTable
					}).ToList();
			}
		}


		/// <summary>
		/// This renames enabled rows for this user under every owner; disabled rows keep their old
		/// name.
		/// </summary>
		public void UpdateName(long userId, string name)
		{
			#region sql cmd

			const string sqlCmd = @"UPDATE [dbo].[ChatUserRecommendations] SET [Name] = @Name
				where [UserId] = @UserId AND [Enable] = 1 ";

			#endregion

			using (var db = GetConnection())
			{
				db.Execute(sqlCmd, new {UserId = userId, Name = name});
			}
		}

		public void SwitchOff(long ownerId, long contactId)
		{
			SwitchOff(ownerId, new []{contactId});
		}

		/// <summary>
		/// The rows stay in the table with Enable = 0. A later Save will not revive them, because
		/// its insert skips existing pairs and its update skips rows where Enable is 0.
		/// </summary>
		public void SwitchOff(long ownerId, IEnumerable<long> contactIds)
		{
			const string sqlCmd = @"UPDATE [dbo].[ChatUserRecommendations] SET [Enable]=0 
				WHERE [OwnerId]=@OwnerId AND [ContactId] in( SELECT [Id] FROM @IdsTable )";

			var idsTable = contactIds
				.Select(x=>new { Id = x })
				.ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
			using (var db = GetConnection())
			{
				db.Query(sqlCmd, new {IdsTable = idsTable, OwnerId = ownerId});
			}
		}

		/// <summary>
		/// With no owner condition, this disables the given contacts for every owner.
		/// </summary>
		public void SwitchOff(IEnumerable<long> contactIds)
		{
			#region sql cmd

			const string sqlCmd = @"UPDATE [dbo].[ChatUserRecommendations] SET [Enable] = 0 
				WHERE [ContactId]  IN ( SELECT [Id] FROM @IdsTable ) ";

			#endregion

			var idsTable = contactIds
				.Select(x=>new { Id = x })
				.ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
			using (var db = GetConnection())
			{
				db.Query(sqlCmd, new {IdsTable = idsTable});
			}
		}

		/// <summary>
		/// This matches on UserId, not ContactId, so it can disable rows for the same user listed
		/// under different contacts.
		/// </summary>
		public void SwitchOffByUser(long ownerId, IEnumerable<long> userIds)
		{
			#region sql cmd

			const string sqlCmd = @"UPDATE [dbo].[ChatUserRecommendations] SET [Enable]=0 
				WHERE [OwnerId]=@OwnerId AND [UserId] in( SELECT [Id] FROM @IdsTable )";

			#endregion

			var idsTable = userIds
				.Select(x=>new { Id = x })
				.ToDataTable().AsTableValuedParameter("[dbo].[BigintIdsTable]");
			using (var db = GetConnection())
			{
				db.Query(sqlCmd, new {IdsTable = idsTable, OwnerId = ownerId});
			}
		}
	}

	/// <summary>
	/// The row shape passed to [dbo].[ChatUserRecommendationType]; Type carries the source
	/// RecommendationType.
	/// </summary>
	sealed class ChatUserRecommendationData
	{
		public long Id { get; set; }
		public long OwnerId { get; set; }
		public string Name { get; set; }
		public long ContactId { get; set; }
		public bool Enable { get; set; }
		public long? UserId { get; set; }
		public int Type { get; set; }
		
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj))
			{
				return false;
			}

			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			var right = obj as ChatUserRecommendationData;
			if (right == null)
			{
				return false;
			}

			// Identity is only ContactId plus OwnerId, the same key the Save SQL matches on; Id,
			// Name, Enable, UserId and Type are ignored.
			return ContactId == right.ContactId && OwnerId == right.OwnerId;
		}

		public override int GetHashCode()
		{
			// The hash comes from the same two fields as Equals, so equal objects hash alike;
			// ContactId 9 and OwnerId 5 hash the string "9_5".
			return $"{ContactId}_{OwnerId}".GetHashCode();
		}
	}
}

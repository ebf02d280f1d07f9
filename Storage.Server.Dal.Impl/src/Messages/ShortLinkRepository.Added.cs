/*
 * Looks up ShortLinks rows by row Id or by the entities they point to, each call on its own
 * connection with nolock reads.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.Messages
{
	public sealed partial class ShortLinkRepository
	{
		/// <summary>
		/// The link with this row Id, or null.
		/// </summary>
		public ShortLink GetByTechnicalId(long id)
		{
			using (var connection = GetConnection())
			{
				// TOP 1 with FirstOrDefault gives null when no row has this Id.
				return connection.Query<ShortLink>(
					@"SELECT TOP 1 [Id],[UserId],[EntityId],[EntityType],[Uid],[Url] FROM [dbo].[ShortLinks] with(nolock) WHERE [Id]=@id",
					new { id }, commandType: CommandType.Text).FirstOrDefault();
			}
		}

		/// <summary>
		/// Links of the given entities of one type; empty for no ids.
		/// </summary>
		public ICollection<ShortLink> GetByEntityIds(EntityTypes entityType, ICollection<long> entityIds)
		{
			// Null or empty ids return a shared empty array without a query.
			if (entityIds == null || entityIds.Count == 0)
			{
				return Array.Empty<ShortLink>();
			}

			using (var connection = GetConnection())
			{
				// The entity type goes as its int value, and the ids go as a table parameter built
				// by ToLongIds.
				return connection.Query<ShortLink>(
					@"SELECT [Id],[UserId],[EntityId],[EntityType],[Uid],[Url] FROM [dbo].[ShortLinks] AS entity with(nolock) WHERE entity.[EntityType]=@entityType AND entity.[EntityId] IN (SELECT [Id] FROM @entityIds)",
					new { entityType = (int)entityType, entityIds = entityIds.ToLongIds(x => x) }, commandType: CommandType.Text).ToArray();
			}
		}
	}
}

/*
 * Stores and looks up short links in dbo.ShortLinks. Each link ties a Uid and a Url to a user and
 * to an entity, identified by an entity id and an EntityTypes value. Save decides between insert
 * and update from the item's Id and writes the new identity back onto the same object. The lookups
 * query by entity, by Url or by Uid, and Delete removes a link by Id. Every call uses its own
 * short-lived connection.
 */
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.Messages
{
	public sealed partial class ShortLinkRepository : RepositoryBase, IShortLinkRepository
	{
		public ShortLinkRepository()
			: base(ConstsRepositories.StorageServerConnection)
		{
		}

		public ShortLink Save(ShortLink item)
		{
			// The row is inserted only when no row already has this Uid, and @@identity then
			// returns the new key in the same batch.
			var insertStr = @"INSERT INTO [dbo].[ShortLinks]
				   ([UserId]
				   ,[EntityId],[EntityType]
				   ,[Uid],[Url]			   
				   )
			 SELECT 
				  @UserId
				   ,@EntityId,@EntityType
				   ,@Uid,@Url WHERE not exists(SELECT top 1 1 FROM [dbo].[ShortLinks] WHERE [Uid]=@Uid);
					select @@identity;";
			// An update changes only UserId and Url. The entity columns and Uid set at insert time
			// are left as they were.
			var updateStr = @"UPDATE [dbo].[ShortLinks] SET [UserId]=@UserId,[Url]=@Url  WHERE [Id]=@Id";
			ArgumentNullException.ThrowIfNull(item, nameof(item));
			using (var conn = GetConnection())
			{
                // An explicit Hash on the item takes priority. Otherwise one is computed from the
                // Url by StringHelper.GetSha1Hash.
                string hash = item.Hash ?? StringHelper.GetSha1Hash(item.Url);
                // An Id of 0 marks a link that has not been stored yet. Any other Id is treated as
                // an existing row to update.
                if (item.Id == 0)
				{
					item.Id = conn.ExecuteScalar<long>(insertStr, new { item.Id, item.EntityId, item.EntityType, item.UserId, item.Uid, item.Url, Hash = hash }, commandType: CommandType.Text);
				}
				else conn.Execute(updateStr, new { item.Id, item.EntityId, item.EntityType, item.UserId, item.Uid, item.Url, Hash = hash }, commandType: CommandType.Text);
			}
			return item;
		}

		public ICollection<ShortLink> GetById(long entityId, EntityTypes entityTypes)
		{
			using (var connection = GetConnection())
			{
				var param = new DynamicParameters();
				// The enum is passed as its integer value to match the EntityType column.
				param.Add("@entityType", (int)entityTypes);
				param.Add("@entityId", entityId);
				return connection.Query<ShortLink>(
					@"SELECT [Id],[UserId],[EntityId],[EntityType],[Uid],[Url] FROM [dbo].[ShortLinks] AS entity with(nolock)  WHERE entity.[EntityId]=@entityId AND entity.[EntityType]=@entityType",
					 param, commandType: CommandType.Text).ToArray();

			}
		}

		public ShortLink GetByUrl(string url)
		{
			var sql = @"SELECT [Id],[UserId],[EntityId],[EntityType],[Uid],[Url] FROM [dbo].[ShortLinks] AS entity with(nolock)  WHERE entity.[Url]=@url";
			using (var connection = GetConnection())
			{
				var param = new DynamicParameters();
				param.Add("@url", url);
				// Returns the first link with an exactly matching Url, or null when there is none.
				return connection.Query<ShortLink>(sql, param, commandType: CommandType.Text)
					.FirstOrDefault();
			}
		}

		public ShortLink GetByUid(string uid)
		{
			// The case-sensitive collation makes uids that differ only in letter case match
			// different rows, for example "aB1" and "ab1".
			var sql = @"SELECT [Id],[UserId],[EntityId],[EntityType],[Uid],[Url] FROM [dbo].[ShortLinks] AS entity with(nolock)  WHERE entity.[Uid]=@uid COLLATE Latin1_General_CS_AS";
			using (var connection = GetConnection())
			{
				var param = new DynamicParameters();
				param.Add("@uid", uid);
				return connection.Query<ShortLink>(sql, param, commandType: CommandType.Text)
					.FirstOrDefault();
			}
		}

		public void Delete(long id)
		{
            using (var connection = GetConnection())
            {
                var param = new DynamicParameters();
                param.Add("@id", (int)id);
				connection.ExecuteScalar(@"DELETE FROM [dbo].[ShortLinks] WHERE [Id]=@id", param, commandType: CommandType.Text);
            }
        }
	}
}

/*
 * Stores and looks up short-link rows in the ShortLinks table, keyed by a technical Id and queried
 * by owning entity, URL or Uid. Save chooses between insert and update by whether the item already
 * has an Id. It returns null when an insert is refused by a conflict. Every method opens and
 * disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Messages;

public sealed class ShortLinkRepository : RepositoryBase, IShortLinkRepository
{
	public ShortLinkRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	public ShortLink Save(ShortLink item)
	{
		ArgumentNullException.ThrowIfNull(item);

		var hash = item.Hash ?? StringHelper.GetSha1Hash(item.Url);

		using (var connection = GetConnection())
		{
			var parameters = new
			{
				item.Id,
				item.EntityId,
				EntityType = (int)item.EntityType,
				item.UserId,
				item.Uid,
				item.Url,
				Hash = hash
			};

			// An Id of 0 marks an unsaved link. ON CONFLICT DO NOTHING with RETURNING yields no
			// row when a unique constraint is hit, so ExecuteScalar returns null and Save returns
			// null instead of the item.
			if (item.Id == 0)
			{
				//insert new
				var insertedId = connection.ExecuteScalar<long?>(
					"INSERT INTO public.\"ShortLinks\"(\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\") " +
					"VALUES(:UserId,:EntityId,:EntityType,:Uid,:Url) " +
					"ON CONFLICT DO NOTHING " +
					"RETURNING \"Id\";",
					parameters, commandType: CommandType.Text);
				if(!insertedId.HasValue)
					return null;
				// The generated Id is written back onto the caller's object, which is then
				// returned.
				item.Id = insertedId.Value;
			}
			else
			{
				// Only UserId and Url change, while EntityId, EntityType and Uid keep their stored
				// values. An Id that matches no row updates nothing and raises no error.
				connection.Execute(
					"UPDATE public.\"ShortLinks\" " +
					"SET \"UserId\"=:UserId,\"Url\"=:Url " +
					"WHERE \"Id\"=:Id"
					, parameters, commandType: CommandType.Text);
			}
		}

		return item;
	}

	/// <summary>
	/// Filters by owning entity id and type rather than by link Id, so the result may hold several
	/// links or none.
	/// </summary>
	public ICollection<ShortLink> GetById(long entityId, EntityTypes entityTypes)
	{
		using (var connection = GetConnection())
		{
			var parameters = new DynamicParameters();

			parameters.Add(":entityType", (int)entityTypes);
			parameters.Add(":entityId", entityId);

			return connection.Query<ShortLink>(
				"SELECT \"Id\",\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\" " +
				"FROM public.\"ShortLinks\" AS entity " +
				"WHERE entity.\"EntityId\"=:entityId AND entity.\"EntityType\"=:entityType", parameters, commandType: CommandType.Text).ToArray();
		}
	}

	public ShortLink GetByUrl(string url)
	{
		using (var connection = GetConnection())
		{
			var parameters = new DynamicParameters();
			parameters.Add(":url", url);

			// FirstOrDefault gives null when no link has this URL; if several match, the database
			// decides which one comes first.
			return connection.Query<ShortLink>(
				"SELECT \"Id\",\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\" " +
				"FROM public.\"ShortLinks\" AS entity " +
				"WHERE entity.\"Url\"=:url", parameters, commandType: CommandType.Text).FirstOrDefault();
		}
	}

	public ShortLink GetByUid(string uid)
	{
		using (var connection = GetConnection())
		{
			var parameters = new DynamicParameters();
			parameters.Add(":uid", uid);

			return connection.Query<ShortLink>(
				"SELECT \"Id\",\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\" " +
				"FROM public.\"ShortLinks\" AS entity " +
				"WHERE entity.\"Uid\"=:uid", parameters, commandType: CommandType.Text).FirstOrDefault();
		}
	}

	public ShortLink GetByTechnicalId(long id)
	{
		using (var connection = GetConnection())
		{
			return connection.Query<ShortLink>(
				"SELECT \"Id\",\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\" " +
				"FROM public.\"ShortLinks\" WHERE \"Id\"=:id LIMIT 1", new { id }).FirstOrDefault();
		}
	}

	public ICollection<ShortLink> GetByEntityIds(EntityTypes entityType, ICollection<long> entityIds)
	{
		// Returns early without opening a connection. Otherwise the ids are copied to an array so
		// they bind as one parameter for = ANY.
		if (entityIds == null || entityIds.Count == 0)
		{
			return Array.Empty<ShortLink>();
		}

		using (var connection = GetConnection())
		{
			return connection.Query<ShortLink>(
				"SELECT \"Id\",\"UserId\",\"EntityId\",\"EntityType\",\"Uid\",\"Url\" " +
				"FROM public.\"ShortLinks\" " +
				"WHERE \"EntityType\"=:entityType AND \"EntityId\" = ANY(:entityIds)", 
				new { 
					entityType = (int)entityType,
					entityIds = entityIds.ToArray()
				}).ToArray();
		}
	}

	public void Delete(long id)
	{
		using (var connection = GetConnection())
		{
			var parameters = new DynamicParameters();
			parameters.Add(":id", (int)id);

			connection.Execute("DELETE FROM public.\"ShortLinks\" WHERE \"Id\"=:id", parameters, commandType: CommandType.Text);
		}
	}
}

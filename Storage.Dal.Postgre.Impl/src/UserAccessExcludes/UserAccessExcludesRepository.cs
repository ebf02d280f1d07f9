/*
 * Records, lists and removes excluded entity ids per user and entity type in PostgreSQL. Get and
 * Remove build their WHERE clause from GetCondition, which inlines the entity ids as literals and
 * binds the user and type as parameters. Both callers always pass a user and a type, so those two
 * conditions are always present, and ids narrow them only when some are supplied.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.UserAccessExcludes;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Helpers;

namespace Storage.Dal.Postgre.Impl.UserAccessExcludes
{
	public sealed class UserAccessExcludesRepository : RepositoryBase, IUserAccessExcludesRepository
	{
		public UserAccessExcludesRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		public List<long> Save(List<long> entityIds, EntityTypes entityTypes, User user)
		{
			// Null ids or a null user return a new empty list and write nothing.
			if (entityIds == null || user == null)
				return new List<long>(0);

			var query = $"INSERT INTO public.\"UserAccessExcludes\" (\"UserId\", \"EntityType\", \"EntityId\") SELECT :UserId, :EntityType, :EntityId RETURNING \"Id\";";

			using (var dapperConnection = GetConnection())
			{
				// Each id, repeated ones included, is sent as its own INSERT in a separate round
				// trip, and the returned Id is discarded.
				foreach (var entityId in entityIds)
				{
					var param = new
					{
						UserId = user.Id,
						EntityType = (int)entityTypes,
						EntityId = entityId
					};

					dapperConnection.ExecuteScalar<long>(query, param);
				}

				// Returns the input list itself, not the ids of the inserted rows.
				return entityIds;
			}
		}

		/// <summary>
		/// With null or empty entityIds the filter is on user and type alone, so every excluded id
		/// for them is returned. For ids [3, 9] the conditions are "EntityId" in (3,9), "UserId" =
		/// :UserId and "EntityType" = :EntityType, joined with AND.
		/// </summary>
		public List<long> Get(long userId, EntityTypes type, List<long> entityIds)
		{
			var condition = GetCondition(userId, type, entityIds);
			var where = (condition == null) ? null : SqlHelper.GetWhere(condition, " AND ");
			var param = new
			{
				UserId = userId,
				EntityType = (int)type
			};
			var query = "SELECT \"EntityId\" FROM public.\"UserAccessExcludes\" " + where + "; ";

			using (var dapperConnection = GetConnection())
				return dapperConnection.Query<long>(query, param).ToList();
		}

        public void RemoveByIds(List<long> ids)
        {
            // Returning early avoids sending IN (), which PostgreSQL rejects as a syntax error.
            if (ids == null || ids.Count == 0)
                return;

            var query = $"DELETE FROM public.\"UserAccessExcludes\" WHERE \"Id\" IN ({string.Join(",", ids)});";

            using var dapperConnection = GetConnection();
            dapperConnection.Execute(query);
        }

        public void Remove(long userId, EntityTypes type, List<long> entityIds)
		{
			// As in Get, null or empty entityIds remove every row for the user and type.
			var condition = GetCondition(userId, type, entityIds);
			var where = (condition == null) ? null : SqlHelper.GetWhere(condition, " AND ");
			var query = "DELETE FROM public.\"UserAccessExcludes\" " + where + "; ";
			var param = new
			{
				UserId = userId,
				EntityType = (int)type
			};

            using var dapperConnection = GetConnection();
            dapperConnection.Execute(query, param);
        }

		private static List<string> GetCondition(long? userId = null, EntityTypes? type = null, List<long> entityIds = null)
		{
			var condition = new List<string>();

			// The ids are longs, so joining them gives plain numeric literals inside the IN list.
			if (entityIds.FastAny())
				condition.Add("\"EntityId\" in (" + string.Join(",", entityIds) + ")");

			if (userId.HasValue)
				condition.Add("\"UserId\" = :UserId");

			if (type.HasValue)
				condition.Add("\"EntityType\" = :EntityType");

			return condition;
		}
	}
}

/*
 * Manages PostgreSQL rows that give a role an access Type on an entity identified by EntityId and
 * EntityType; the role is stored as RoleId and exposed as PrincipalId. Save upserts a batch inside
 * one anonymous PL/pgSQL block, and the readers filter by owner, role, entity or a combination,
 * with one of them joining role names. Id lists are joined with commas into IN clauses in the SQL
 * text, while the entity type goes in as a bind parameter. Methods given an empty list return an
 * empty result or false without touching the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Entities;

namespace Storage.Dal.Postgre.Impl.Auth
{
	public sealed class RoleAccessRightsRepository : RepositoryBase, IRoleAccessRightsRepository
	{
		public RoleAccessRightsRepository(IConnectionProvider connectionProvider) :
			base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Null input gives null output, and an empty list is returned as is; otherwise the same
		/// list is returned after the write.
		/// </summary>
		public List<RoleAccessRight> Save(List<RoleAccessRight> items)
		{
			if (items == null)
				return null;

			if (!items.FastAny())
				return items;

			List<string> queries = new List<string>();
			foreach (RoleAccessRight item in items)
			{
				// Checked for each item while the text is built, so a missing OwnerId anywhere
				// throws BadRequest before any SQL runs.
				if (!item.OwnerId.HasValue)
				{
					throw new ApiException(ApiStatusCode.BadRequest, "Owner id can not be null");
				}

                int type = (int) item.Type;
				// For each item, inserts a row when none has the same RoleId, EntityId and
				// EntityType, then updates Type on that row. OwnerId is written only by the
				// insert, so an existing row keeps its owner. For example, PrincipalId 3 on
				// EntityId 40 with an existing row changes only Type.
				var query =
					" INSERT INTO public.\"RoleAccessRights\" (\"RoleId\", \"EntityId\", \"EntityType\", \"Type\",\"OwnerId\") " +
					$" SELECT {item.PrincipalId}, {item.EntityId},{item.EntityType}, {type},{item.OwnerId}" +
					$" WHERE NOT EXISTS(SELECT \"RoleId\" FROM public.\"RoleAccessRights\" as ua WHERE ua.\"RoleId\" = {item.PrincipalId} AND ua.\"EntityId\" =  {item.EntityId} AND ua.\"EntityType\" = {item.EntityType});" +
					" UPDATE public.\"RoleAccessRights\" " +
					$"SET \"RoleId\" = {item.PrincipalId}, \"EntityId\" ={item.EntityId}, \"EntityType\" = {item.EntityType}, \"Type\" = {type}" +
					$" WHERE \"RoleId\" = {item.PrincipalId} AND \"EntityId\" =  {item.EntityId} AND \"EntityType\" = {item.EntityType};";

				queries.Add(query);
			}

			if (queries.FastAny())
			{
				// A DO block runs as one statement, so all upserts succeed or fail together. It
				// cannot take bind parameters, so every value is written into the text.
				const string begin = "DO $$ BEGIN ";
				const string end = " END $$;";

				using var connection = GetConnection();
				var massive = begin + string.Join(Environment.NewLine , queries) + end;
				var execute = connection.Execute(massive, null, null, null, System.Data.CommandType.Text);
			}

			return items;
		}

		/// <summary>
		/// RoleId is aliased to PrincipalId so Dapper maps it onto the model's property.
		/// </summary>
		public List<RoleAccessRight> GetByOwner(long ownerId,EntityTypes type)
		{
			const string query =
				" SELECT \"RoleId\" as PrincipalId,\"EntityId\",\"EntityType\",\"Type\",\"Timestamp\",\"OwnerId\" " +
				" FROM public.\"RoleAccessRights\" " +
				" where \"OwnerId\" = :ownerId and \"EntityType\"=:Type";
			
			using var connection = GetConnection();
			return connection.Query<RoleAccessRight>(
				query,
				new { ownerId,type},
				commandType: System.Data.CommandType.Text).AsList();
		}
		
		public List<RoleAccessRight> GetByRole(ICollection<long> roleIds,EntityTypes type)
		{
			if (!roleIds.FastAny())
				return new List<RoleAccessRight>(0);
				
			var founded = string.Join(",", roleIds);
			const string queryIn =
				" SELECT \"RoleId\" as PrincipalId,\"EntityId\",\"EntityType\",\"Type\",\"Timestamp\",\"OwnerId\" " +
				" FROM public.\"RoleAccessRights\" " +
				" where \"RoleId\" IN (@founded) and \"EntityType\"=:Type";

			var query = queryIn.Replace("@founded", founded);

			using var connection = GetConnection();
			return connection.Query<RoleAccessRight>(query, 
				new { type }).AsList();
		}

		/// <summary>
		/// Returns an empty list when either list is empty. Otherwise it returns rows whose role
		/// and entity both appear in the lists, with the type sent as its integer value.
		/// </summary>
		public async Task<IEnumerable<RoleAccessRight>> GetAsync(ICollection<long> roleIds,EntityTypes type,
			ICollection<long> entityIds, ISessionContext context = null)
		{
			if (!entityIds.FastAny() || !roleIds.FastAny())
				return new List<RoleAccessRight>(0);

			var entities = string.Join(",", entityIds);
			var roles = string.Join(",", roleIds);

			var query =
				" SELECT  \"RoleId\" as PrincipalId,\"EntityId\",\"EntityType\",\"Type\",\"Timestamp\",\"OwnerId\" " +
				$" FROM public.\"RoleAccessRights\" " +
				$" where \"RoleId\" IN ({roles}) AND \"EntityId\" IN ({entities}) and \"EntityType\"=:Type ";
			

			using var connection = await GetConnectionAsync().ConfigureAwait(false);

			var response = await connection.QueryAsync<RoleAccessRight>(query,
				new { type = (int)type}, commandType: System.Data.CommandType.Text).ConfigureAwait(false);
			return response;
		}
		
		/// <summary>
		/// The LEFT JOIN keeps access rights whose role row is missing, with RoleType and Name left
		/// null. Dapper buffers by default, so the rows are read before the connection is disposed.
		/// </summary>
		public IEnumerable<RoleAccessRight> GetByEntityIds(EntityTypes entityType,ICollection<long> entityIds)
		{
			if (!entityIds.FastAny())
				return Array.Empty<RoleAccessRight>();

			var query = 
					$"SELECT\n" +
					$"\t\t\t\t\t    rar.\"RoleId\" AS PrincipalId,\n" +
					$"\t\t\t\t\t    rar.\"EntityId\",\n" +
					$"\t\t\t\t\t    rar.\"EntityType\",\n" +
					$"\t\t\t\t\t    rar.\"Type\",\n" +
					$"\t\t\t\t\t    rar.\"Timestamp\",\n" +
					$"\t\t\t\t\t    rar.\"OwnerId\",\n" +
					$"\t\t\t\t\t    r.\"Type\" AS RoleType,\n" +
					$"\t\t\t\t\t    r.\"Name\" AS \"Name\" \n" +
					$"\t\t\t\t\tFROM\n" +
					$"\t\t\t\t\t    public.\"RoleAccessRights\" AS rar\n" +
					$"\t\t\t\t\t        LEFT JOIN \"Roles\" r ON r.\"Id\" = rar.\"RoleId\" \n" +
					$"\t\t\t\t\tWHERE\n" +
					$"\t\t\t\t\t    rar.\"EntityType\" = :entityType AND rar.\"EntityId\" IN ({string.Join(",",entityIds)})";
			
			using var connection = GetConnection();
			return connection.Query<RoleAccessRight>(query, new{entityType = (int) entityType});
		}

		/// <summary>
		/// Reuses the batch query with a one-element list.
		/// </summary>
		public IEnumerable<RoleAccessRight> GetByEntityId(EntityTypes entityType, long entityId)
		{
			return GetByEntityIds(entityType, new List<long>() { entityId});
		}

		/// <summary>
		/// Returns only the role Ids for the entity, and the list may be empty.
		/// </summary>
		public List<long> GetRolesByEntity(long entityId, EntityTypes entityType)
		{
			using (var connection = GetConnection())
			{
				return connection.Query<long>($"SELECT \"RoleId\" FROM public.\"RoleAccessRights\" WHERE \"EntityId\" = :id AND \"EntityType\" = :type", new{ id = entityId, type = entityType}).AsList();
			}
		}

		/// <summary>
		/// Returns true when at least one row was deleted; an empty list returns false without
		/// running a query.
		/// </summary>
		public bool Delete(EntityTypes entityType, ICollection<long> entityIds)
		{
			var strings = entityIds.ToArray();
			if (!strings.FastAny())
			{
				return false;
			}
			var ids = string.Join(",", strings);

			var query =
				$" DELETE FROM public.\"RoleAccessRights\" WHERE \"EntityType\" = :entityType AND \"EntityId\" IN ({ids})";

			using var connection = GetConnection();
			return connection.Execute(query, new {entityType}, commandType: System.Data.CommandType.Text) > 0;
		}

		/// <summary>
		/// Removes the listed roles' rights on this one entity only, with the same return rule as
		/// the other Delete.
		/// </summary>
		public bool Delete(EntityTypes entityType, long entityId, ICollection<long> roleIds)
		{
			var strings = roleIds.ToArray();
			if (!strings.FastAny())
			{
				return false;
			}
			var ids = string.Join(",", strings);

			var query =
				$" DELETE FROM public.\"RoleAccessRights\" " +
				$" WHERE \"RoleId\" IN ({ids}) " +
				$" AND \"EntityId\" = :entityId AND \"EntityType\" = :entityType";

			using var connection = GetConnection();
			return connection.Execute(query, new {entityType, entityId}) > 0;
		}
	}
}

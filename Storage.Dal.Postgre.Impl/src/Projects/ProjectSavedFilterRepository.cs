/*
 * Reads and writes rows of the PostgreSQL "ProjectSavedFilters" table through Dapper. Each method
 * opens its own connection from GetConnection, runs one statement with named ":param"
 * placeholders, and disposes the connection before returning. Only Get and GetAvailable filter by
 * CustomerId; the other methods key on Id or OwnerId alone.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;

// ReSharper disable StringLiteralTypo
namespace Storage.Dal.Postgre.Impl.Projects
{
	public sealed class ProjectSavedFilterRepository : RepositoryBase, IProjectSavedFilterRepository
	{
		/// <summary>
		/// The trailing space lets callers append a WHERE clause directly, and Dapper maps the
		/// listed columns onto the entity by name.
		/// </summary>
		private const string Select = "SELECT \"Id\",\"CustomerId\",\"OwnerId\",\"ProjectIds\",\"Name\",\"Query\",\"Filters\",\"Visibility\",\"Order\",\"Created\",\"Updated\" FROM public.\"ProjectSavedFilters\" ";

		#region ctor

		public ProjectSavedFilterRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		#endregion

		#region Implementation of IProjectSavedFilterRepository

		public ProjectSavedFilterEntity Get(long id, int customerId)
		{
			using (IDbConnection connection = GetConnection())
			{
				return connection.QueryFirstOrDefault<ProjectSavedFilterEntity>(
					 Select + "WHERE \"Id\" = :id AND \"CustomerId\" = :customerId",
					 new { id, customerId });
			}
		}

		/// <summary>
		/// Returns the owner's own filters plus filters by other owners with Visibility 1, sorted
		/// by Order, then Name, then Id. With a projectId, own filters match when ProjectIds
		/// contains it or is NULL, but shared filters must list it explicitly. For example, with
		/// projectId 7, an own filter with NULL ProjectIds is returned, while another owner's
		/// shared filter with NULL ProjectIds is not.
		/// </summary>
		public List<ProjectSavedFilterEntity> GetAvailable(int customerId, long ownerId, long? projectId)
		{
			string ownWhere = "\"OwnerId\" = :ownerId";
			string orWhere = "\"Visibility\" = 1 AND \"OwnerId\" <> :ownerId";
			if (projectId.HasValue)
			{
				ownWhere += " AND (\"ProjectIds\" @> ARRAY[:projectId]::bigint[] OR \"ProjectIds\" IS NULL)";
				orWhere += " AND \"ProjectIds\" @> ARRAY[:projectId]::bigint[]";
			}

			string sql = Select
				+ "WHERE \"CustomerId\" = :customerId"
				+ $" AND (({ownWhere}) OR ({orWhere}))"
				+ " ORDER BY \"Order\", \"Name\", \"Id\"";

			using (IDbConnection connection = GetConnection())
			{
				return connection
					.Query<ProjectSavedFilterEntity>(sql, new { customerId, ownerId, projectId = projectId ?? default })
					.ToList();
			}
		}

		public int CountByOwner(long ownerId)
		{
			using (IDbConnection connection = GetConnection())
			{
				return connection.ExecuteScalar<int>(
					 "SELECT COUNT(1) FROM public.\"ProjectSavedFilters\" WHERE \"OwnerId\" = :ownerId",
					 new { ownerId });
			}
		}

		/// <summary>
		/// Compares names case-insensitively through lower(), so "Sales" and "sales" clash. Rows
		/// whose Id equals excludeId are skipped, which lets an update check a name against every
		/// row except the one being edited.
		/// </summary>
		public bool ExistsByName(long ownerId, string name, long excludeId)
		{
			using (IDbConnection connection = GetConnection())
			{
				return connection.ExecuteScalar<bool>(
					 "SELECT EXISTS (" +
					 "SELECT 1 FROM public.\"ProjectSavedFilters\" " +
					 "WHERE \"OwnerId\" = :ownerId AND lower(\"Name\") = lower(:name) AND \"Id\" <> :excludeId)",
					 new { ownerId, name, excludeId });
			}
		}

		/// <summary>
		/// Id, Created and Updated are not written here; RETURNING hands back the Id the database
		/// assigns.
		/// </summary>
		public long Insert(ProjectSavedFilterEntity item)
		{
			using (IDbConnection connection = GetConnection())
			{
				return connection.ExecuteScalar<long>(
					 "INSERT INTO public.\"ProjectSavedFilters\" " +
					 "(\"CustomerId\",\"OwnerId\",\"ProjectIds\",\"Name\",\"Query\",\"Filters\",\"Visibility\",\"Order\") " +
					 "VALUES (:CustomerId,:OwnerId,:ProjectIds,:Name,:Query,:Filters,:Visibility,:Order) RETURNING \"Id\"",
					 item);
			}
		}

		/// <summary>
		/// CustomerId and OwnerId are left unchanged. Updated is stamped on the server with the
		/// current UTC time.
		/// </summary>
		public void Update(ProjectSavedFilterEntity item)
		{
			using (IDbConnection connection = GetConnection())
			{
				connection.Execute(
					 "UPDATE public.\"ProjectSavedFilters\" SET " +
					 "\"ProjectIds\" = :ProjectIds, \"Name\" = :Name, \"Query\" = :Query, \"Filters\" = :Filters, " +
					 "\"Visibility\" = :Visibility, \"Order\" = :Order, \"Updated\" = timezone('utc'::text, now()) " +
					 "WHERE \"Id\" = :Id",
					 item);
			}
		}

		public void Delete(long id)
		{
			using (IDbConnection connection = GetConnection())
			{
				connection.Execute("DELETE FROM public.\"ProjectSavedFilters\" WHERE \"Id\" = :id", new { id });
			}
		}
		#endregion
	}
}

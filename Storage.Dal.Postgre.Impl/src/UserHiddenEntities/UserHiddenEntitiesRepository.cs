/*
 * Stores and reads records that mark an entity of a given type as hidden for a user, in the
 * PostgreSQL table UserHiddenEntities, through Dapper. Each method opens its own connection from
 * the base class and builds its WHERE clause with GetCondition, which adds one equality per
 * supplied value, joined by SqlHelper.GetWhere with AND. The parameter objects passed to Dapper
 * must carry properties whose names match the named placeholders those conditions use.
 */
using Dapper;
using Npgsql;
using Storage.Server.Contracts;
using Storage.Server.Contracts.UserHiddenEntity;
using Storage.Server.Dal;
using Storage.Server.Dal.UserHiddenEntities;
using System.Data;

namespace Storage.Dal.Postgre.Impl.UserHiddenEntities
{
	/// <summary>
	/// Репозиторий сущностей скрытые для пользователя
	/// </summary>
	public sealed class UserHiddenEntitiesRepository : RepositoryBase, IUserHiddenEntitiesRepository
	{
		/// <summary>
		/// Shared by Get and GetByEntity; only these three columns are read, so Dapper fills just
		/// the matching properties of each mapped object.
		/// </summary>
		private readonly string _select =
			@"select ""UserId"", ""EntityId"", ""EntityType"" from public.""UserHiddenEntities"" ";

		/// <summary>
		/// Создает репозиторий с указанной строкой подключения к базе данных.
		/// </summary>
		/// <param name="connectionProvider">Класс, предоставляющий соединения к БД</param>
		public UserHiddenEntitiesRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// INSERT ... SELECT with RETURNING "Id" yields one row with one column, which
		/// ExecuteScalar reads back as the new row's key.
		/// </summary>
		public long Save(UserHiddenEntitiy item)
		{
			// A null item is rejected before any connection is opened.
			ArgumentNullException.ThrowIfNull(item);
			string query = $@"INSERT INTO public.""UserHiddenEntities"" (""UserId"", ""EntityType"", ""EntityId"") SELECT :UserId, :EntityType, :EntityId RETURNING ""Id"";";
			var param = new
			{
				UserId = item.UserId,
				EntityType = (int)item.EntityType,
				EntityId = item.EntityId
			};

			using IDbConnection db = GetConnection();
			var res = db.ExecuteScalar<long>(query, param, commandType: CommandType.Text);
			return res;

		}

		public UserHiddenEntitiy Get(long id)
		{
			// Only the Id condition is produced, so the query filters on "Id" alone.
			List<string> conditions = GetCondition(id: id);
			string query = $@"{_select} {SqlHelper.GetWhere(conditions, " AND ")} ;";

			using IDbConnection db = GetConnection();
			// FirstOrDefault returns null when no row matches.
			var res = db.Query<UserHiddenEntitiy>(query, new { id }, commandType: CommandType.Text)
				.FirstOrDefault();
			return res;
		}

		/// <summary>
		/// Filters on user, entity type and entity id together and returns every matching row, or
		/// an empty list when none match.
		/// </summary>
		public List<UserHiddenEntitiy> GetByEntity(EntityTypes type, long entityId, long userId)
		{
			List<string> conditions = GetCondition(null, userId, type, entityId);
			string cond = conditions == null ? null : SqlHelper.GetWhere(conditions, " AND ");

			var    query  =  $"{_select} {cond} ;";
			// EntityType is cast to int to match the integer placeholder; property names line up
			// with :UserId, :EntityType and :EntityId.
			var    param  = new { UserId = userId, EntityType = (int)type, EntityId = entityId };
			using  var db = GetConnection();
			
			var res = db.Query<UserHiddenEntitiy>(query, param, commandType: CommandType.Text)
				.ToList();

			return res;
		}

		/// <summary>
		/// Returns the subset of entityIds hidden for this user and type, for example ids [3, 7, 9]
		/// with a row only for 7 give [7].
		/// </summary>
		public List<long>  GetIdsByEntityIds(List<long> entityIds, EntityTypes type, long userId)
		{
			ArgumentNullException.ThrowIfNull(entityIds);
			var conditions = GetCondition(null, userId, type);
			// unnest expands the array parameter into a set so IN can test membership; an empty
			// list gives an empty set and no rows.
			conditions.Add(@"""EntityId"" IN (SELECT unnest(:EntityIds))");
			string cond     = SqlHelper.GetWhere(conditions, " AND ");
			var    query    = $@"SELECT ""EntityId"" FROM public.""UserHiddenEntities"" {cond} ;";
			var    param    = new { UserId = userId, EntityType = (int)type, EntityIds = entityIds };

			using  var db   = GetConnection();
			
			var res = db.Query<long>(query, param, commandType: CommandType.Text)
				.ToList();

			return res;
		}

		/// <summary>
		/// Deletes by primary key; a missing id deletes nothing and raises no error.
		/// </summary>
		public void           Remove(long id)
		{
			List<string> conditions = GetCondition(id: id);
			string       query      = $@"DELETE FROM public.""UserHiddenEntities"" {SqlHelper.GetWhere(conditions, " AND ")} ;";

			using IDbConnection db  = GetConnection();
			db.Execute(query, new { id }, commandType: CommandType.Text);
		}

		/// <summary>
		/// Deletes every row matching the user, type and entity, which may be more than one if
		/// duplicates were saved.
		/// </summary>
		public void Remove(EntityTypes type, long entityId, long userId)
		{
			List<string> conditions = GetCondition(null, userId, type, entityId);
			string cond             = conditions == null ? null : SqlHelper.GetWhere(conditions, " AND ");

			var    query            = $@"DELETE FROM public.""UserHiddenEntities"" {cond} ;";
			var    param            = new { UserId = userId, EntityType = (int)type, EntityId = entityId };

			using  var db = GetConnection();
				db.Execute(query, param, commandType: CommandType.Text);
		
		}

		/// <summary>
		/// Conditions are added in the fixed order Id, UserId, EntityType, EntityId and a null
		/// argument is skipped, so GetCondition(null, 5, type, 9) gives three conditions.
		/// </summary>
		private static List<string> GetCondition(long? id = null, long? userId = null, EntityTypes? type = null, long? entityId = null)
		{
			var conditions = new List<string>();
			if(id.HasValue)
				conditions.Add(@"""Id"" = :Id");
			if(userId.HasValue)
				conditions.Add(@"""UserId"" = :UserId");
			if(type.HasValue)
				conditions.Add(@"""EntityType"" = :EntityType");
			if(entityId.HasValue)
				conditions.Add(@"""EntityId"" = :EntityId");
			return conditions;
		}
	}
}

/*
 * Reads and writes rows of the PostgreSQL "FlexibleTables" table through Dapper. Each method opens
 * its own connection from the base class and disposes it when it returns. Lookups come in three
 * forms: by a plain id list; by an id list joined to project links, optionally with the user's
 * access level; and by a request whose filters build the WHERE clause and which limits results to
 * tables the user owns or reaches through direct or project rights. Save inserts or updates
 * depending on whether Id is zero. Delete removes a table with its field values, links, rights and
 * project attributes in one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using Storage.Server.Contracts.FlexibleTable;

namespace Storage.Dal.Postgre.Impl.FlexibleTables
{
	/// <summary>
	/// Репозиторий БД для работы с гибкими таблицами
	/// </summary>
	public sealed class FlexibleTableRepository : RepositoryBase, IFlexibleTableRepository
	{
		/// <summary>
		/// The base class receives the storage server connection name, so GetConnection in every
		/// method targets that database.
		/// </summary>
		public FlexibleTableRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{

		}
		
		/// <summary>
		/// Метод получения гибких таблиц по идентификаторам <paramref name="ids"/>
		/// </summary>
		/// <param name="ids">Список идентификаторов таблиц</param>
		/// <returns>Найденные в БД таблицы</returns>
		public List<FlexibleTable> Get(List<long> ids)
		{
			// An empty id list returns an empty list without a round trip, and keeps the IN clause
			// from becoming an empty "IN ()".
			if (!ids.FastAny())
			{
				return new List<FlexibleTable>(0);
			}
			// The ids are written into the SQL as a literal list, e.g. [3, 7] becomes WHERE "Id"
			// IN (3,7).
			var sql = Select + " WHERE \"Id\" IN (" + $"{string.Join(",", ids)}" + ");";
			using var connection = GetConnection();
			var result = connection.Query<FlexibleTable>(sql, commandType: System.Data.CommandType.Text).ToList();
			return result;
		}

		/// <summary>
		/// Метод получения гибких таблиц по идентификаторам <paramref name="ids"/>
		/// </summary>
		/// <param name="ids">Список идентификаторов таблиц</param>
		/// <param name="userId">Идентификатор пользователя для которого формируем список гибких таблиц учитывая его права</param>
		/// <returns>Найденные в БД таблицы</returns>
		public List<FlexibleTable> GetWithAccess(List<long> ids, long userId, bool includeAccessType = false)
		{
			if (!ids.FastAny())
			{
				return new List<FlexibleTable>(0);
			}
            // Joins the user's own rights row for this table. It is appended only when
            // includeAccessType is true, because only then does the select list read
            // direct."Type".
            var joinAcl = $@"LEFT JOIN public.""UserAccessRights"" direct ON direct.""UserId"" = :UserId AND ""EntityType"" = {(int) EntityTypes.FlexibleTable} AND direct.""EntityId"" = ft.""Id"" ";
			// AccessType is the larger of the Owner value (when the user owns the table) and the
			// direct right's type, or 0 if neither applies. Rows come through
			// ProjectFlexibleTableLinks, so a table linked to two projects appears twice, each
			// with its own Order, and an unlinked table is not returned.
			var sql = "SELECT ft.\"Id\", ft.\"Name\",ft.\"CustomerId\",ft.\"Description\",ft.\"OwnerId\",ft.\"Type\",ft.\"Status\", ft.\"State\", ft.\"Color\", pftl.\"Order\", ft.\"DeleteUserId\",ft.\"Updated\" " +
			                   (includeAccessType ? $@",GREATEST( CASE WHEN ft.""OwnerId"" = :UserId THEN {(int) AccessType.Owner} ELSE 0 END, COALESCE(direct.""Type"", 0) ) AS ""AccessType"" " : string.Empty) + @" FROM public.""FlexibleTables"" ft 
            JOIN public.""ProjectFlexibleTableLinks"" pftl ON pftl.""TableId"" = ft.""Id"" "
						+ (includeAccessType ? joinAcl : string.Empty) + 
            " where pftl.\"TableId\" IN (SELECT unnest(:Ids));";
			using var connection = GetConnection();
			// UserId is bound even when the rights join is left out. Ids go as an array that
			// unnest expands in SQL.
			var result = connection.Query<FlexibleTable>(sql, new {Ids = ids, UserId = userId}, commandType: System.Data.CommandType.Text)
					.ToList();
			return result;
		}

        /// <summary>
        /// Метод получения гибких таблиц по запросу <paramref name="request"/>
        /// </summary>
        /// <param name="request">Тело запроса(идентификаторы таблиц)</param>
        /// <returns>Найденные в БД таблицы</returns>
        public List<FlexibleTable> Get(FlexibleTableRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            
            var p = new DynamicParameters();
            // GetCondition adds its filter values to p, so it must run before the query is sent.
            // UserId is then taken from the request's OwnerId and used as the viewing user.
            var condition = GetCondition(request, p);
            p.Add("UserId", request.OwnerId);

            // The lateral subquery yields has_access = 1 when any project linked to the table is
            // owned by the user or has a project rights row for them. LIMIT 1 keeps at most one
            // row, so the LEFT JOIN does not duplicate tables.
            var usersAccessJoin = $@"LEFT JOIN LATERAL (
            SELECT 1 as has_access
            FROM public.""ProjectFlexibleTableLinks"" link
            LEFT JOIN public.""UserAccessRights"" uar ON link.""ProjectId"" = uar.""EntityId"" AND uar.""UserId"" = :UserId AND uar.""EntityType"" = {(int) EntityTypes.Project}
            LEFT JOIN public.""Projects"" p ON p.""Id"" = link.""ProjectId""
            where link.""TableId"" = ft.""Id"" AND (p.""OwnerId"" = :UserId OR uar.""EntityId"" IS NOT NULL)
            LIMIT 1
        ) proj ON TRUE ";
            
            // A table is returned if the user owns it. Unless the mode is OnlyOwner, a direct
            // rights row also counts, and WithAllAccesses further accepts project access through
            // proj. OnlyOwner turns the middle branch into FALSE AND ..., leaving ownership alone.
            // The ownership term is joined with AND to the condition list, which is never empty
            // because GetCondition always adds a State term.
            var sql = $@"SELECT ft.*, GREATEST( " +
                      $@" CASE WHEN ft.""OwnerId"" = :UserId THEN {(int) AccessType.Owner} ELSE 0 END, " +
                      $@" COALESCE(direct.""Type"", 0) ) AS ""AccessType"" " +
                      $@" FROM public.""FlexibleTables"" ft " +
                      $@" LEFT JOIN public.""UserAccessRights"" direct " +
                      $@" ON direct.""UserId"" = :UserId " +
                      $@" AND direct.""EntityType"" = {(int) EntityTypes.FlexibleTable} " +
                      $@" AND direct.""EntityId"" = ft.""Id"" " +
                      $@" {(request.FlexibleTableRequestIncludeAcccessType == FlexibleTableRequestIncludeAcccessType.WithAllAccesses ? usersAccessJoin : string.Empty)} " + 
                      $@" {SqlHelper.GetWhere(condition, " AND ")} " + 
                      $@" AND (ft.""OwnerId"" = :UserId " +
                      $@" OR ({(request.FlexibleTableRequestIncludeAcccessType != FlexibleTableRequestIncludeAcccessType.OnlyOwner ? "TRUE" : "FALSE")} AND direct.""EntityId"" IS NOT NULL " +
                      $@" {(request.FlexibleTableRequestIncludeAcccessType == FlexibleTableRequestIncludeAcccessType.WithAllAccesses ? "OR proj.has_access IS NOT NULL" : string.Empty)}) " +
                         $@");";
            
            using var connection = GetConnection();
            var result = connection.Query<FlexibleTable>(sql, p, commandType: System.Data.CommandType.Text).ToList();
            return result;
        }

		/// <summary>
		/// Метод получения информации о кастомных таблицах которые прикреплены к заданному проекту по его идентификатору <paramref name="projectId"/>
		/// </summary>
		/// <param name="projectId">Идентификатор проекта</param>
		/// <returns>Данные о кастомных таблицах</returns>
		public List<FlexibleTable> GetByProjectId(long projectId)
		{
			// Returns one row per link of the project, carrying that link's Order. No ORDER BY is
			// applied.
			const string sql = "SELECT ft.\"Id\", ft.\"Name\",ft.\"CustomerId\",ft.\"Description\",ft.\"OwnerId\",ft.\"Type\",ft.\"Status\", ft.\"State\", ft.\"Color\", pftl.\"Order\", ft.\"DeleteUserId\",ft.\"Updated\" FROM public.\"FlexibleTables\" ft JOIN public.\"ProjectFlexibleTableLinks\" pftl ON pftl.\"TableId\" = ft.\"Id\" where pftl.\"ProjectId\" = :ProjectId ;";
			using var connection = GetConnection();
			var result = connection.Query<FlexibleTable>(sql, new { ProjectId = projectId }, commandType: System.Data.CommandType.Text).ToList();
			return result;
		}

		/// <summary>
		/// Метод создания новой таблицы <paramref name="item"/> в БД
		/// </summary>
		/// <param name="item">Данные новой таблицы </param>
		/// <returns>Созданная таблица с заполненным полем ID</returns>
		public FlexibleTable Save(FlexibleTable item)
		{
			ArgumentNullException.ThrowIfNull(item);
			using var connection = GetConnection();
			// The same parameter object serves both branches; the INSERT does not use Id.
			var p = new {item.Id, item.Name, item.CustomerId, item.Description, item.OwnerId, item.Type, item.Color, item.Status};
			// Id 0 marks a table that is not yet stored.
			if (item.Id == 0)
			{
				const string sql = @" INSERT INTO public.""FlexibleTables"" 
 (""Name"",""CustomerId"",""Description"",""OwnerId"",""Type"",""Color"", ""Status"") 
 SELECT :Name,:CustomerId,:Description,:OwnerId,:Type,:Color, :Status 
 RETURNING *;";
				// RETURNING * maps the inserted row back, so the returned object carries the Id
				// and defaults set by the database rather than the caller's instance.
				item = connection.Query<FlexibleTable>(sql, p, commandType: System.Data.CommandType.Text).FirstOrDefault();
			}
			else
			{
				// The database sets Updated to now(), but the caller's item is returned as passed,
				// so its Updated value is not refreshed. State is not touched here.
				const string sql = @"UPDATE public.""FlexibleTables"" SET ""Name"" = :Name ,""CustomerId"" = :CustomerId,""Description""=:Description ,""OwnerId"" = :OwnerId, ""Updated""=now(), ""Status"" =:Status ,""Type"" = :Type ,""Color"" = :Color WHERE ""Id""=:Id";
				connection.Execute(sql, p, commandType: System.Data.CommandType.Text);
			}

			return item;
		}

		/// <summary>
		/// Метод для обновления данных таблицы <paramref name="item"/>
		/// </summary>
		/// <param name="item">Данные новой таблицы </param>
		/// <returns>Созданная таблица с заполненным полем ID</returns>
		public FlexibleTable UpdateTable(FlexibleTable item)
		{
			ArgumentNullException.ThrowIfNull(item);
			// Unlike Save, this leaves CustomerId and OwnerId unchanged.
			const string sql = @"update public.""FlexibleTables"" SET ""Name"" = :Name, ""Description""=:Description, ""Updated""=now(), ""Type"" = :Type, ""Status"" = :Status, ""Color"" = :Color WHERE ""Id"" = :Id ;";
			using (var connection = GetConnection())
			{
				var p = new {item.Id, item.Name, item.Description, item.Type, item.Status, item.Color};
				connection.Execute(sql, p, commandType: System.Data.CommandType.Text);
			}

			return item;
		}

		public FlexibleTable ChangeStatus(long tableId, int newStatus, long? userId)
		{
			// RETURNING * gives the row after the change; FirstOrDefault yields null when no table
			// has this id.
			const string sql = @"update public.""FlexibleTables"" SET ""Status"" = :Status, ""Updated""=now()  WHERE ""Id"" = :Id RETURNING *;";
			using var connection = GetConnection();
			var p = new {Id = tableId, Status = newStatus};
			var result = connection.Query<FlexibleTable>(sql, p, commandType: System.Data.CommandType.Text).FirstOrDefault();
			return result;
		}

        public FlexibleTable ChangeState(List<long> ids, FlexibleTableState newState, long? userId)
        {
            // Two statements run in one batch. Tables get the new State and DeleteUserId, which is
            // written for any state change. Their project links get the same State.
            const string sql = @"update public.""FlexibleTables"" SET ""State"" = :State, ""Updated""=now(), ""DeleteUserId""=:UserId  WHERE ""Id"" IN (SELECT unnest(:Ids)) RETURNING *;" 
                               + @"UPDATE public.""ProjectFlexibleTableLinks""  set ""State"" = :State WHERE ""TableId"" IN (SELECT unnest(:Ids)) ;";
            using var connection = GetConnection();
            var p = new {Ids = ids, UserId = userId, State = (int) newState};
            // Only the first result set is read, so this is one of the updated table rows, or null
            // when no id matched.
            var result = connection.Query<FlexibleTable>(sql, p, commandType: System.Data.CommandType.Text).FirstOrDefault();
            return result;
        }

		/// <summary>
		/// Метод удаления таблицы с идентификатором <paramref name="id"/>
		/// </summary>
		/// <param name="id">Идентификатор таблицы</param>
		public void Delete(long id)
		{
			// Deletes the table row, its typed value tables, entity rows and field definitions,
			// the user and role rights of type FlexibleTable, and its project links. The last
			// statement uses data-modifying CTEs. It removes FlexibleTableField project attributes
			// whose Name is the table id as text, then their links, task values and options, all
			// keyed on the ids that deleted_attributes returns.
			var sql =
				 @"DELETE FROM public.""FlexibleTables"" WHERE ""Id"" = :Id; " +
				"DELETE FROM public.\"FlexibleFieldBigInt\" WHERE \"TableId\" = :Id; " +
				"DELETE FROM public.\"FlexibleFieldBit\" WHERE \"TableId\" = :Id; " +
				"DELETE FROM public.\"FlexibleFieldDate\" WHERE \"TableId\" = :Id; " +
				"DELETE FROM public.\"FlexibleFieldFloat\" WHERE \"TableId\" = :Id; " +
				"DELETE FROM public.\"FlexibleFieldInt\" WHERE \"TableId\" = :Id; " +
				"DELETE FROM public.\"FlexibleFieldString\" WHERE \"TableId\" = :Id; " +
				"DELETE FROM public.\"FlexibleTableEntity\" WHERE \"TableId\" = :Id; " +
				"DELETE FROM public.\"FlexibleTableFields\" WHERE \"TableId\" = :Id; " +
				"DELETE FROM public.\"UserAccessRights\" WHERE \"EntityType\" = :Type AND \"EntityId\" = :Id; " +
				"DELETE FROM public.\"RoleAccessRights\" WHERE \"EntityType\" = :Type AND \"EntityId\" = :Id; " +
				"DELETE from public.\"ProjectFlexibleTableLinks\" where \"TableId\" =:Id; " +
                 $"WITH deleted_attributes AS (DELETE FROM public.\"ProjectAttributes\" " +
                 $" WHERE \"ValueType\" = { (int) EntityJoiningTypes.FlexibleTableField } AND \"Name\" = :Id::text RETURNING \"Id\")," +
				 $" del_links AS (DELETE FROM public.\"ProjectAttributeLinks\" WHERE \"AttributeId\" IN (SELECT \"Id\" FROM deleted_attributes))," +
                 $" del_values AS (DELETE FROM public.\"ProjectTaskAttributeValues\" WHERE \"AttributeId\" IN (SELECT \"Id\" FROM deleted_attributes))," +
                 $" del_opt as (DELETE FROM public.\"ProjectAttributeOptions\" WHERE \"AttributeId\" IN (SELECT \"Id\" FROM deleted_attributes)) " +
				 $"DELETE FROM public.\"ProjectTaskAttributeValues\" WHERE \"AttributeId\" IN (SELECT \"Id\" FROM deleted_attributes); ";
			using var connection = GetConnection();
			// Type is an enum, which Dapper sends as its underlying integer. The query result is
			// not used.
			connection.Query<FlexibleTable>(sql, new {Id = id, Type = EntityTypes.FlexibleTable }, commandType: System.Data.CommandType.Text);
		}

        /// <summary>
        /// Builds the WHERE terms for Get(FlexibleTableRequest) and registers each term's parameter
        /// in p under the name the term uses.
        /// </summary>
        private static List<string> GetCondition(FlexibleTableRequest request, DynamicParameters p)
        {
            var condition = new List<string>();
            if (request.Ids.FastAny())
            {
                p.Add("Ids", request.Ids);
                condition.Add("ft.\"Id\" IN (SELECT unnest(:Ids))");
            }
            if (request.Type != null)
            {
                p.Add("Type", request.Type.Value);
                condition.Add("ft.\"Type\"=:Type");
            }
            if (request.Status != null)
            {
                p.Add("Status", request.Status.Value);
                condition.Add("ft.\"Status\"=:Status");
            }
            if (request.State != null)
            {
                p.Add("State", request.State.Value);
                condition.Add("ft.\"State\"=:State");
            }
            else
            {
                // Without an explicit State filter, deleted tables are excluded by default.
                p.Add("State", (int) FlexibleTableState.Deleted);
                condition.Add("ft.\"State\" != :State");
            }
            return condition;
        }
        
        /// <summary>
        /// Column list without a WHERE clause; Get(List&lt;long&gt;) appends its own.
        /// </summary>
        private const string Select = $@"SELECT ""Id"",""Name"",""CustomerId"",""Description"",""OwnerId"",""Type"",""Status"",""State"",""Color"",""DeleteUserId"",""Updated"" FROM public.""FlexibleTables""";
	}
}
